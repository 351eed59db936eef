using System.IO;
using System.Runtime.InteropServices;
using SysInfoWpf.Models;

namespace SysInfoWpf.Services.Partition;

/// <summary>
/// The safety gates checked before partition changes are applied: power (PreflightRules),
/// running shadow copies / backups, BitLocker on the volumes touched (suspend and resume),
/// disk health and temperature, and the dirty bit of the volumes on the disks touched.
/// </summary>
public static class DiskPartitionSafetyGuard
{
    [StructLayout(LayoutKind.Sequential)]
    private struct SYSTEM_POWER_STATUS
    {
        public byte ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
        public int BatteryLifeTime, BatteryFullLifeTime;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemPowerStatus(out SYSTEM_POWER_STATUS s);

    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    /// <summary>The "Hot" level of the disk page (DiskViewModel.TempHotFrom), kept here so the guard does not need the page's view model.</summary>
    private const double HotFromC = 70.0;

    /// <summary>Letters whose BitLocker protection this program suspended and must resume.</summary>
    private static string SuspendedPath => Path.Combine(AppPaths.Common, "bitlocker_suspended.txt");

    /// <summary>(has a battery, on AC power, battery percent or -1 when unknown).</summary>
    public static (bool HasBattery, bool Charging, int Percent) Power()
    {
        try
        {
            if (!GetSystemPowerStatus(out var s)) return (false, true, -1);
            bool noBattery = (s.BatteryFlag & 128) != 0 || s.BatteryFlag == 255 && s.BatteryLifePercent == 255;
            int pct = s.BatteryLifePercent == 255 ? -1 : s.BatteryLifePercent;
            return (!noBattery, s.ACLineStatus == 1, pct);
        }
        catch (Exception ex) { Diag.Silent("SafetyGuard.Power", ex); return (false, true, -1); }
    }

    /// <summary>Health (Bad blocks, Caution warns) and temperature (hot warns) of the physical disk.</summary>
    public static List<GateResult> HealthAndThermal(DiskLayout d, IReadOnlyList<DiskDriveInfo>? drives)
    {
        var list = new List<GateResult>();
        var drive = drives?.FirstOrDefault(x => x.Index == d.Number);
        if (drive == null) return list;
        if (drive.HealthStatus == DiskHealthStatus.Bad)
            list.Add(new GateResult { Level = GateLevel.Block, Hard = true, Gate = "health", Title = L($"Ổ {d.Number} đang hỏng (S.M.A.R.T: Bad)", $"Disk {d.Number} is failing (S.M.A.R.T: Bad)"),
                Detail = L("Sao lưu dữ liệu sang ổ khác trước - ghi nhiều lên ổ hỏng có thể làm mất dữ liệu.", "Back up the data to another drive first - heavy writes to a failing drive can lose data.") });
        else if (drive.HealthStatus == DiskHealthStatus.Caution)
            list.Add(new GateResult { Level = GateLevel.Warn, Gate = "health", Title = L($"Ổ {d.Number}: sức khỏe Cần chú ý", $"Disk {d.Number}: health Caution"),
                Detail = L("Nên sao lưu dữ liệu trước khi thay đổi phân vùng.", "Back up the data before changing partitions.") });
        if (drive.TemperatureC is double t && t >= HotFromC)
            list.Add(new GateResult { Level = GateLevel.Warn, Gate = "thermal", Title = L($"Ổ {d.Number} đang nóng ({t:0} °C)", $"Disk {d.Number} is hot ({t:0} °C)"),
                Detail = L("Để ổ nguội bớt trước khi dời nhiều dữ liệu.", "Let the drive cool down before moving a lot of data.") });
        return list;
    }

    /// <summary>true = the volume's dirty bit is set, false = clean, null = could not be read (fsutil).</summary>
    public static bool? IsDirty(char letter)
    {
        int code = DiskPartitionManagerService.Run("fsutil.exe", $"dirty query {char.ToUpperInvariant(letter)}:", out string o);
        if (code != 0 || o.Length == 0) return null;
        if (o.Contains("NOT Dirty", StringComparison.OrdinalIgnoreCase) || o.Contains("KHÔNG", StringComparison.OrdinalIgnoreCase)) return false;
        if (o.Contains("Dirty", StringComparison.OrdinalIgnoreCase)) return true;
        return null;
    }

    /// <summary>A hard gate for each lettered volume of the disk whose dirty bit is set (Action "chkdsk:X").</summary>
    public static List<GateResult> DirtyGates(DiskLayout d)
    {
        var list = new List<GateResult>();
        foreach (var p in d.Parts.Where(p => p.Letter != 0 && p.Kind != PartKind.Unallocated))
            if (IsDirty(p.Letter) == true)
                list.Add(new GateResult { Level = GateLevel.Block, Hard = true, Gate = "dirty", Action = "chkdsk:" + char.ToUpperInvariant(p.Letter),
                    Title = L($"Ổ {p.Letter}: đang bị đánh dấu lỗi (dirty)", $"Drive {p.Letter}: is marked dirty"),
                    Detail = L($"Chạy 'chkdsk {p.Letter}: /f' rồi bấm Kiểm tra lại.", $"Run 'chkdsk {p.Letter}: /f', then click Check again.") });
        return list;
    }

    /// <summary>BitLocker state of a volume (Get-BitLockerVolume); Unknown when it cannot be read.</summary>
    public static BitLockerState BitLocker(char letter)
    {
        var st = new BitLockerState { Letter = char.ToUpperInvariant(letter) };
        var r = DiskPartitionManagerService.RunPs($"$v=Get-BitLockerVolume -MountPoint '{st.Letter}:' -ErrorAction Stop; " +
            "'' + [int]$v.VolumeStatus + '|' + [int]$v.ProtectionStatus + '|' + [int]$v.LockStatus", 60_000);
        var parts = r.Output.Trim().Split('|');
        if (r.Code != 0 || parts.Length < 3) { st.Unknown = true; return st; }
        // VolumeStatus: 0 FullyDecrypted, 1 FullyEncrypted, 2 EncryptionInProgress, 3 DecryptionInProgress...
        st.Conversion = int.TryParse(parts[0], out var c) ? c : -1;
        st.Protection = int.TryParse(parts[1], out var p) ? p : -1;
        st.Locked = parts[2] == "1";
        return st;
    }

    /// <summary>
    /// All gates before applying: power, shadow copies / backups in progress, BitLocker on every
    /// lettered volume the queue touches (Action "bitlocker-suspend:X" offers the suspend button).
    /// Windows RE state is captured when the queue touches a Recovery partition, so it can be
    /// restored afterwards.
    /// </summary>
    public static List<GateResult> RunPreflightSafetyCheck(IEnumerable<DiskLayout> disks, IList<PartitionOperation> ops, bool bootMode)
    {
        var list = new List<GateResult> { PreflightRules.PowerVerdict(Power()) };
        var busy = new List<string>();
        try
        {
            foreach (var name in new[] { "vssadmin", "wbadmin", "wbengine", "srtasks", "rstrui" })
                if (System.Diagnostics.Process.GetProcessesByName(name).Length > 0) busy.Add(name);
        }
        catch (Exception ex) { Diag.Silent("SafetyGuard.Vss", ex); }
        bool vss = DiskPartitionManagerService.Run("sc.exe", "query VSS", out var sc) == 0 && sc.Contains("RUNNING", StringComparison.OrdinalIgnoreCase);
        list.Add(PreflightRules.VssVerdict(busy, vss));

        var all = disks.ToList();
        var letters = new HashSet<char>();
        foreach (var o in ops)
        {
            var d = all.FirstOrDefault(x => x.Number == o.DiskNumber);
            var p = d?.Parts.FirstOrDefault(x => x.PartitionNumber == o.PartitionNumber && x.Kind != PartKind.Unallocated);
            if (p?.Letter is char l && l != 0) letters.Add(char.ToUpperInvariant(l));
            if (o.OldLetter != 0) letters.Add(char.ToUpperInvariant(o.OldLetter));
        }
        foreach (var l in letters)
        {
            var st = BitLocker(l);
            if (!st.MaybeEncrypted) continue;
            bool suspended = st.Protection == 0 && !st.Locked && !st.Unknown;
            if (suspended) continue;
            list.Add(new GateResult
            {
                Level = GateLevel.Block, Hard = true, Gate = "bitlocker", Action = "bitlocker-suspend:" + l,
                Title = L($"Ổ {l}: đang bật BitLocker", $"Drive {l}: has BitLocker on"),
                Detail = st.Unknown
                    ? L("Không đọc được trạng thái BitLocker - coi như đang mã hóa. Tạm dừng BitLocker trước.", "Could not read the BitLocker state - treated as encrypted. Suspend BitLocker first.")
                    : L("Tạm dừng bảo vệ BitLocker trước khi thay đổi phân vùng (dữ liệu vẫn mã hóa; app tự bật lại sau).", "Suspend BitLocker protection before changing partitions (data stays encrypted; the app resumes it afterwards)."),
            });
        }
        bool touchesRecovery = ops.Any(o => o.Kind == OpKind.ExtendPastRecovery || o.FileSystem == "RECOVERY"
            || all.Any(d => d.Number == o.DiskNumber && d.Parts.Any(p => p.PartitionNumber == o.PartitionNumber && p.Kind == PartKind.Recovery)));
        if (touchesRecovery)
            try { WinReGuard.Capture(); } catch (Exception ex) { Diag.Silent("SafetyGuard.WinRE", ex); }
        return list;
    }

    /// <summary>Suspends BitLocker on a volume for <paramref name="rebootCount"/> restarts; "" on success, else the error.</summary>
    public static string SuspendBitLocker(char letter, int rebootCount)
    {
        var l = char.ToUpperInvariant(letter);
        var r = DiskPartitionManagerService.RunPs($"Suspend-BitLocker -MountPoint '{l}:' -RebootCount {Math.Max(0, rebootCount)} -ErrorAction Stop | Out-Null", 120_000);
        if (r.Code != 0) return r.Error.Length > 0 ? r.Error : "Suspend-BitLocker mã " + r.Code;
        try { Directory.CreateDirectory(AppPaths.Common); File.AppendAllText(SuspendedPath, l + Environment.NewLine); }
        catch (Exception ex) { Diag.Silent("SafetyGuard.Suspend", ex); }
        return "";
    }

    /// <summary>Resumes BitLocker on every volume this program suspended.</summary>
    public static void ResumePendingBitLocker(Action<string> log)
    {
        try
        {
            if (!File.Exists(SuspendedPath)) return;
            var letters = File.ReadAllLines(SuspendedPath).Select(x => x.Trim()).Where(x => x.Length == 1).Distinct().ToList();
            File.Delete(SuspendedPath);
            foreach (var l in letters)
            {
                var r = DiskPartitionManagerService.RunPs($"Resume-BitLocker -MountPoint '{l}:' -ErrorAction Stop | Out-Null", 120_000);
                log(r.Code == 0 ? $"✓ Đã bật lại BitLocker ổ {l}:" : $"⚠ Chưa bật lại được BitLocker ổ {l}: {r.Error} - bật lại trong Control Panel → BitLocker.");
            }
        }
        catch (Exception ex) { log("⚠ Bật lại BitLocker lỗi: " + ex.Message); }
    }

    /// <summary>Recovery passwords of a volume: (protector id, 48-digit password).</summary>
    public static List<(string Id, string Password)> RecoveryKeys(char letter)
    {
        var list = new List<(string, string)>();
        var r = DiskPartitionManagerService.RunPs($"@((Get-BitLockerVolume -MountPoint '{char.ToUpperInvariant(letter)}:' -ErrorAction Stop).KeyProtector | " +
            "Where-Object { $_.RecoveryPassword } | ForEach-Object { $_.KeyProtectorId + '|' + $_.RecoveryPassword })", 60_000);
        if (r.Code != 0) return list;
        foreach (var line in r.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var p = line.Trim().Split('|');
            if (p.Length == 2) list.Add((p[0], p[1]));
        }
        return list;
    }
}
