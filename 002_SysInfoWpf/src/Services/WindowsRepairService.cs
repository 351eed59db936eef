using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace SysInfoWpf.Services
{
    public class WifiSavedProfile
    {
        public string Ssid { get; set; }
        public string Password { get; set; }
        public string SecurityType { get; set; }
        /// <summary>
        /// Display fallback only; SecurityType itself is left unchanged.
        /// </summary>
        public string Security => !string.IsNullOrWhiteSpace(SecurityType) ? SecurityType : "WPA2/WPA3";
        public string PasswordDisplay => !string.IsNullOrWhiteSpace(Password) ? Password : "(Mạng mở / Không có mật khẩu)";
    }

    public sealed class WindowsLicenseInfo
    {
        public string BiosProductKey { get; set; } = "";
        public string ActivationStatus { get; set; } = "Đang kiểm tra...";
        public string LicenseChannel { get; set; } = "";
        public RepairParsers.WinLicenseState State { get; set; } = RepairParsers.WinLicenseState.Unknown;
        /// <summary>
        /// Keys shorter than 20 chars count as absent.
        /// </summary>
        public bool HasBiosKey => !string.IsNullOrWhiteSpace(BiosProductKey) && BiosProductKey.Length >= 20;
        public string BiosProductKeyMasked => SecretRedactor.MaskProductKey(BiosProductKey);
        public bool Permanent { get; set; }
        /// <summary>
        /// Requires both the Licensed state and the Permanent flag.
        /// </summary>
        public bool IsPermanentlyActivated => State == RepairParsers.WinLicenseState.Licensed && Permanent;
    }

    public sealed class PowerStorageTweaksInfo
    {
        public bool IsHibernateEnabled { get; set; }
        public long HiberfilSizeBytes { get; set; }
        /// <summary>
        /// A size of zero or below shows as "0 GB".
        /// </summary>
        public string HiberfileSizeDisplay => HiberfilSizeBytes > 0 ? StorageToolsService.FormatBytes(HiberfilSizeBytes) : "0 GB";
        public bool IsFastStartupEnabled { get; set; }
        public bool IsFastStartupEffective { get; set; }
        public bool IsUltimatePerformanceActive { get; set; }
        public bool IsTelemetryDisabled { get; set; }
        public RepairParsers.HiberFile HiberFile { get; set; } = RepairParsers.HiberFile.Unknown;
    }

    public sealed class ContextMenuItem
    {
        public string RegistryPath { get; set; }
        public string KeyName { get; set; }
        /// <summary>
        /// A leading '-' marks a disabled entry, and CleanName strips every leading dash.
        /// </summary>
        public string CleanName => KeyName?.TrimStart('-') ?? "";
        public string TargetLocation { get; set; }
        public string ClsidOrCommand { get; set; }
        public bool IsEnabled => !(KeyName ?? "").StartsWith("-");
        public string StatusDisplay => IsEnabled ? "Đang bật" : "Đã tắt";
        /// <summary>
        /// Keeps the dash so the path addresses the key as stored.
        /// </summary>
        public string FullKeyPath => RegistryPath + "\\" + KeyName;
    }
}

namespace SysInfoWpf.Services
{
    /// <summary>
    /// The jobs of the tools window's Repair page that read or change Windows: saved Wi-Fi
    /// passwords (netsh), freeing RAM, the icon cache, the minidump list, the licence and BIOS
    /// key, the TPM, the right-click menu's shell extensions, and the output encoding of the
    /// console tools the page runs. Readers of tool text are pure so they can be checked alone.
    /// </summary>
    public static class WindowsRepairService
    {
        // ───────────── saved Wi-Fi profiles (netsh wlan) ─────────────

        /// <summary>Profile names of "netsh wlan show profiles" (every "label : name" line), each once.</summary>
        public static List<string> ParseProfileNames(string? text)
        {
            var names = new List<string>();
            foreach (var (_, val) in NetshPairs(text))
                if (val.Length > 0 && !names.Contains(val)) names.Add(val);
            return names;
        }

        /// <summary>A profile from "netsh wlan show profile name=… key=clear": the first
        /// authentication line and the key content (English or Vietnamese labels).</summary>
        public static WifiSavedProfile ParseProfileDetail(string ssid, string? text)
        {
            var p = new WifiSavedProfile { Ssid = ssid, Password = "", SecurityType = "" };
            foreach (var (key, val) in NetshPairs(text))
            {
                if ((key == "authentication" || key == "xác thực") && p.SecurityType.Length == 0) p.SecurityType = val;
                else if (key == "key content" || key.StartsWith("nội dung khóa") || key.StartsWith("nội dung khoá")) p.Password = val;
            }
            return p;
        }

        private static IEnumerable<(string Key, string Val)> NetshPairs(string? text)
        {
            foreach (var line0 in (text ?? "").Split('\n'))
            {
                var line = line0.Trim('\r', ' ', '\t');
                int c = line.IndexOf(" : ", StringComparison.Ordinal);
                if (c <= 0) continue;
                yield return (line.Substring(0, c).Trim().ToLowerInvariant(), line.Substring(c + 3).Trim());
            }
        }

        /// <summary>Every saved Wi-Fi profile with its security and key (the keys need Administrator).</summary>
        public static List<WifiSavedProfile> GetSavedWifiProfiles()
        {
            var list = new List<WifiSavedProfile>();
            foreach (var name in ParseProfileNames(Netsh("wlan show profiles")))
                list.Add(ParseProfileDetail(name, Netsh("wlan show profile name=\"" + name.Replace("\"", "") + "\" key=clear")));
            return list;
        }

        /// <summary>netsh's output, decoded as OutputEncodingOf decodes it (the console's OEM code page).</summary>
        private static string Netsh(string args)
        {
            try
            {
                var psi = new ProcessStartInfo("netsh.exe", args)
                {
                    UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true,
                    StandardOutputEncoding = OutputEncodingOf("netsh.exe"),
                };
                using var p = Process.Start(psi)!;
                return ProcUtil.Read(p, 15000, out _);
            }
            catch (Exception ex) { Diag.Log("WindowsRepair", "Warn", "netsh " + args + ": " + Diag.Reason(ex), ex); return ""; }
        }

        // ───────────── RAM, icon cache, Explorer ─────────────

        [DllImport("psapi.dll")]
        private static extern bool EmptyWorkingSet(IntPtr process);

        /// <summary>Trims the working set of every process that can be opened: how many were
        /// trimmed, how many were not, and the memory available before and after.</summary>
        public static (int Trimmed, int Skipped, long AvailableBefore, long AvailableAfter) FreeRam()
        {
            long before = RamTurboEngine.GetSystemMemory().Available;
            int trimmed = 0, skipped = 0;
            foreach (var p in Process.GetProcesses())
                using (p)
                {
                    // Protected and exited processes cannot be opened; they are only counted.
                    try { if (EmptyWorkingSet(p.Handle)) trimmed++; else skipped++; }
                    catch (Exception) { skipped++; }
                }
            return (trimmed, skipped, before, RamTurboEngine.GetSystemMemory().Available);
        }

        /// <summary>Closes Explorer, deletes this user's icon and thumbnail cache files, then starts
        /// Explorer again (it rebuilds them). Returns how many files were deleted.</summary>
        public static int RebuildIconCache()
        {
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var files = new List<string> { Path.Combine(local, "IconCache.db") };
            var dir = Path.Combine(local, "Microsoft", "Windows", "Explorer");
            if (Directory.Exists(dir))
            {
                files.AddRange(Directory.GetFiles(dir, "iconcache_*.db"));
                files.AddRange(Directory.GetFiles(dir, "thumbcache_*.db"));
            }
            StopExplorer();
            int deleted = 0;
            foreach (var f in files)
                try { if (File.Exists(f)) { File.Delete(f); deleted++; } }
                catch (Exception ex) { Diag.Silent("WindowsRepair.IconCache", ex); }
            StartExplorer();
            return deleted;
        }

        /// <summary>Closes Explorer and starts it again, so shell changes take effect.</summary>
        public static void RestartExplorer()
        {
            StopExplorer();
            StartExplorer();
        }

        private static void StopExplorer()
        {
            foreach (var p in SessionExplorers())
                using (p)
                    try { p.Kill(); p.WaitForExit(5000); }
                    catch (Exception ex) { Diag.Silent("WindowsRepair.StopExplorer", ex); }
        }

        /// <summary>The Explorer processes of this session: other signed-in users keep their shell.</summary>
        private static List<Process> SessionExplorers()
        {
            int session = Process.GetCurrentProcess().SessionId;
            var mine = new List<Process>();
            foreach (var p in Process.GetProcessesByName("explorer"))
                if (p.SessionId == session) mine.Add(p); else p.Dispose();
            return mine;
        }

        /// <summary>Windows usually brings the shell back by itself; else it is started at the user's level.</summary>
        private static void StartExplorer()
        {
            for (int i = 0; i < 6; i++)
            {
                Thread.Sleep(500);
                var running = SessionExplorers();
                foreach (var p in running) p.Dispose();
                if (running.Count > 0) return;
            }
            var exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
            if (!ShellLaunch.RunAsUser(exe, ""))
                Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true })?.Dispose();
        }

        // ───────────── blue screens (minidumps) ─────────────

        /// <summary>
        /// The minidumps newest first, each with the bug-check code and driver of the System log's
        /// bug-check event (1001) that names its file, else, since with the default automatic
        /// memory dump the event names MEMORY.DMP, of the one naming no listed minidump that was
        /// logged nearest the dump's time, within half an hour. An event's properties are the code
        /// text ("0x0000007e (0x…, …)"), the dump path and the report id; a driver shows only where
        /// the event names a .sys file.
        /// </summary>
        public static List<BsodCrashItem> BuildCrashList(IEnumerable<(string Path, DateTime Time)> dumps, IEnumerable<(DateTime Time, IReadOnlyList<string> Props)> bugCheckEvents)
        {
            var files = dumps.OrderByDescending(d => d.Time).ToList();
            var names = new HashSet<string>(files.Select(d => FileOf(d.Path)), StringComparer.OrdinalIgnoreCase);
            var events = new List<(DateTime Time, string File, string Code, string Driver)>();
            foreach (var (time, e) in bugCheckEvents)
            {
                if (e == null || e.Count < 2) continue;
                var code = e[0].Trim().Split(' ', '(')[0];
                var driver = string.Join(" ", e).Split(' ', '(', ')', ',', '\\').FirstOrDefault(t => t.EndsWith(".sys", StringComparison.OrdinalIgnoreCase)) ?? "";
                events.Add((time, FileOf(e[1]), code, driver));
            }
            return files.Select(d =>
            {
                var file = FileOf(d.Path);
                var ev = events.FirstOrDefault(x => string.Equals(x.File, file, StringComparison.OrdinalIgnoreCase));
                if (ev.Code == null)
                    ev = events.Where(x => !names.Contains(x.File) && Math.Abs((x.Time - d.Time).TotalMinutes) <= 30)
                        .OrderBy(x => Math.Abs((x.Time - d.Time).Ticks)).FirstOrDefault();
                return new BsodCrashItem
                {
                    FileName = file, FilePath = d.Path, CrashTime = d.Time,
                    BugCheckCode = string.IsNullOrEmpty(ev.Code) ? "?" : ev.Code, CausedByDriver = ev.Driver ?? "",
                };
            }).ToList();
        }

        private static string FileOf(string? path) => Path.GetFileName((path ?? "").Trim().Replace('\\', '/'));

        /// <summary>The files of %SystemRoot%\Minidump (reading it needs Administrator) matched with
        /// the System log's bug-check events.</summary>
        public static List<BsodCrashItem> GetBsodCrashes()
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Minidump");
            var dumps = Directory.Exists(dir)
                ? Directory.GetFiles(dir, "*.dmp").Select(f => (f, File.GetLastWriteTime(f))).ToList()
                : new List<(string, DateTime)>();
            var events = new List<(DateTime, IReadOnlyList<string>)>();
            if (dumps.Count > 0)
                try
                {
                    var query = new EventLogQuery("System", PathType.LogName,
                        "*[System[(EventID=1001) and Provider[@Name='Microsoft-Windows-WER-SystemErrorReporting' or @Name='BugCheck']]]")
                    { ReverseDirection = true };
                    using var reader = new EventLogReader(query);
                    for (EventRecord? r; events.Count < 200 && (r = reader.ReadEvent()) != null;)
                        using (r) events.Add((r.TimeCreated ?? DateTime.MinValue, r.Properties.Select(x => Convert.ToString(x.Value, CultureInfo.InvariantCulture) ?? "").ToList()));
                }
                catch (Exception ex) { Diag.Silent("WindowsRepair.BugCheckEvents", ex); }
            return BuildCrashList(dumps, events);
        }

        // ───────────── Windows licence and BIOS key ─────────────

        /// <summary>The licence to show among Windows' licensing entries that hold a key
        /// (RepairParsers.PickLicenseIndex): its state, channel, and whether it is permanent (no
        /// grace time left); the BIOS (OA3) key as read.</summary>
        public static WindowsLicenseInfo LicenseFrom(IReadOnlyList<(uint Status, string Channel, long GraceMinutes)> products, string? biosKey)
        {
            var info = new WindowsLicenseInfo { BiosProductKey = (biosKey ?? "").Trim() };
            int i = RepairParsers.PickLicenseIndex(products.Select(p => p.Status).ToList());
            if (i < 0) { info.ActivationStatus = "Không tìm thấy bản quyền Windows (Not found)"; return info; }
            var p = products[i];
            info.State = RepairParsers.StateOf(p.Status);
            info.ActivationStatus = RepairParsers.LicenseStatusLabel(p.Status);
            info.LicenseChannel = p.Channel ?? "";
            info.Permanent = p.GraceMinutes == 0;
            return info;
        }

        /// <summary>Windows' licence and BIOS key from WMI, read as Collector's OS page reads them.</summary>
        public static WindowsLicenseInfo GetWindowsLicenseInfo()
        {
            var rows = Wmi.Query("SoftwareLicensingProduct", @"root\cimv2",
                "ApplicationID='55c92734-d682-4d71-983e-d6ec3f16059f' AND PartialProductKey IS NOT NULL", "License");
            var products = rows.Select(o => ((uint)Math.Max(0L, Math.Min(uint.MaxValue, o.L("LicenseStatus"))),
                o.S("ProductKeyChannel"), o.Has("GracePeriodRemaining") ? o.L("GracePeriodRemaining") : -1L)).ToList();
            var bios = Wmi.First("SoftwareLicensingService", @"root\cimv2", null, "License")?.S("OA3xOriginalProductKey");
            return LicenseFrom(products, bios);
        }

        // ───────────── TPM ─────────────

        /// <summary>The verdict of a Win32_Tpm row (null: no TPM) from its spec version, the
        /// enabled / activated / owned flags (absent: unknown) and the maker's version.</summary>
        public static TpmStatus TpmFrom(WmiObj? tpm)
        {
            if (tpm == null) return TpmStatus.FromParts(false, "", null, null, null, "");
            bool? Flag(string n) => tpm.Has(n) ? tpm.B(n) : null;
            return TpmStatus.FromParts(true, tpm.S("SpecVersion"), Flag("IsEnabled_InitialValue"),
                Flag("IsActivated_InitialValue"), Flag("IsOwned_InitialValue"), tpm.S("ManufacturerVersion"));
        }

        /// <summary>Reads Win32_Tpm, which only answers an Administrator.</summary>
        public static TpmStatus GetTpmStatus()
        {
            if (!ElevationService.IsElevated)
                return TpmStatus.FromUnavailable(LanguageManager.IsEnglish ? "run as Administrator to read the TPM" : "cần chạy với quyền Administrator");
            return TpmFrom(Wmi.First("Win32_Tpm", @"root\cimv2\Security\MicrosoftTpm", null, "TPM"));
        }

        // ───────────── right-click menu (shell extension handlers) ─────────────

        /// <summary>The keys (under HKEY_CLASSES_ROOT) whose handlers fill the right-click menu.</summary>
        private static readonly string[] MenuHandlerKeys =
        {
            @"*\shellex\ContextMenuHandlers", @"AllFilesystemObjects\shellex\ContextMenuHandlers",
            @"Directory\shellex\ContextMenuHandlers", @"Directory\Background\shellex\ContextMenuHandlers",
            @"Folder\shellex\ContextMenuHandlers", @"Drive\shellex\ContextMenuHandlers",
        };

        private const string ClassesRoot = @"HKEY_CLASSES_ROOT\";

        /// <summary>Every handler of the usual keys, disabled ones ("-" name) included, with the DLL
        /// that its CLSID (the key's name or default value) resolves to.</summary>
        public static List<ContextMenuItem> GetContextMenuItems()
        {
            var list = new List<ContextMenuItem>();
            foreach (var path in MenuHandlerKeys)
                try
                {
                    using var k = Registry.ClassesRoot.OpenSubKey(path);
                    if (k == null) continue;
                    foreach (var name in k.GetSubKeyNames())
                    {
                        string value;
                        using (var h = k.OpenSubKey(name)) value = h?.GetValue("") as string ?? "";
                        var clsid = Guid.TryParse(name.TrimStart('-'), out _) ? name.TrimStart('-') : value;
                        list.Add(new ContextMenuItem { RegistryPath = ClassesRoot + path, KeyName = name, ClsidOrCommand = clsid, TargetLocation = DllOf(clsid) });
                    }
                }
                catch (Exception ex) { Diag.Silent("WindowsRepair.ContextMenu", ex); }
            return list;
        }

        private static string DllOf(string clsid)
        {
            if (!Guid.TryParse(clsid, out _)) return "";
            using var k = Registry.ClassesRoot.OpenSubKey(@"CLSID\" + clsid.Trim() + @"\InprocServer32");
            return Environment.ExpandEnvironmentVariables(k?.GetValue("") as string ?? "");
        }

        /// <summary>The name that switches a handler: a leading "-" disables it, the clean name enables it.</summary>
        public static string ToggledKeyName(ContextMenuItem item) => item.IsEnabled ? "-" + item.KeyName : item.CleanName;

        /// <summary>Disables or enables a handler by renaming its key (copied, then the old one
        /// deleted); Explorer applies it after a restart.</summary>
        public static void ToggleContextMenuItem(ContextMenuItem item)
        {
            var parentPath = item.RegistryPath.StartsWith(ClassesRoot, StringComparison.OrdinalIgnoreCase) ? item.RegistryPath.Substring(ClassesRoot.Length) : item.RegistryPath;
            var newName = ToggledKeyName(item);
            using var parent = Registry.ClassesRoot.OpenSubKey(parentPath, true) ?? throw new InvalidOperationException(item.RegistryPath);
            using (var src = parent.OpenSubKey(item.KeyName) ?? throw new InvalidOperationException(item.FullKeyPath))
            using (var dst = parent.CreateSubKey(newName, true))
                CopyKey(src, dst);
            parent.DeleteSubKeyTree(item.KeyName);
            item.KeyName = newName;
        }

        private static void CopyKey(RegistryKey src, RegistryKey dst)
        {
            foreach (var n in src.GetValueNames())
                dst.SetValue(n, src.GetValue(n, "", RegistryValueOptions.DoNotExpandEnvironmentNames)!, src.GetValueKind(n));
            foreach (var sub in src.GetSubKeyNames())
                using (var s = src.OpenSubKey(sub)!)
                using (var d = dst.CreateSubKey(sub, true))
                    CopyKey(s, d);
        }

        // ───────────── console tool output ─────────────

        /// <summary>How a console tool's redirected output is decoded: SFC writes UTF-16, the
        /// others (cscript, netsh, DISM, pnputil...) the console's OEM code page.</summary>
        public static Encoding OutputEncodingOf(string exe)
            => string.Equals(Path.GetFileNameWithoutExtension((exe ?? "").Replace('\\', '/')), "sfc", StringComparison.OrdinalIgnoreCase)
                ? Encoding.Unicode : ProcUtil.OemEncoding();
    }
}
