using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace SysInfoWpf.Services;

/// <summary>
/// EVVOVO's control of Windows Update (the OS side; the rules live in WindowsUpdateAuthority and
/// WuOpenPlanner):
///   • Hard block: policies (no automatic updates, no Windows Update access, no connection to
///     Windows Update, no feature upgrade) and the wuauserv / UsoSvc / WaaSMedicSvc services disabled.
///     Microsoft Store stops getting apps too.
///   • Soft block ("keep Microsoft Store"): policies only (no automatic updates, the Settings page's
///     Windows Update access off, no feature upgrade); the services stay as they are.
///   • Every value and service start type is captured once, before EVVOVO's first write, under
///     HKLM\SOFTWARE\EVVOVO\WuControl\Backup ("Captured"=1 only after the capture finished), so the
///     undo puts the PC back exactly as it was.
///   • The Guard (turned on from Tools → Windows Update): a SYSTEM scheduled task running
///     "--guard-update" every 30 minutes that re-applies the block when Windows (or another tool)
///     turned it back on.
///   • Feature version pin (TargetReleaseVersion), with its own backup.
/// Admin only; all writes go to the 64-bit registry view.
/// </summary>
internal static class WindowsUpdateControlService
{
    const string WuPol = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate";
    const string AuPol = WuPol + @"\AU";
    const string UxSettings = @"SOFTWARE\Microsoft\WindowsUpdate\UX\Settings";
    const string Root = @"SOFTWARE\EVVOVO\WuControl";
    const string BackupKey = Root + @"\Backup";
    const string FeatureKey = Root + @"\Feature";
    const string ServicesRoot = @"SYSTEM\CurrentControlSet\Services";
    public const string GuardTaskName = @"EVVOVO\WuGuard";

    /// <summary>(key, value, data) written by the soft block.</summary>
    static readonly (string Key, string Name, int Data)[] SoftValues =
    {
        (AuPol, "NoAutoUpdate", 1),
        (WuPol, "SetDisableUXWUAccess", 1),
        (WuPol, "DisableOSUpgrade", 1),
    };

    /// <summary>Added on top of <see cref="SoftValues"/> by the hard block.</summary>
    static readonly (string Key, string Name, int Data)[] HardExtraValues =
    {
        (WuPol, "DoNotConnectToWindowsUpdateInternetLocations", 1),
        (WuPol, "DisableWindowsUpdateAccess", 1),
    };

    /// <summary>Services the hard block disables (the main ones and WindowsUpdateAuthority.ExtraServices),
    /// with the start type Windows ships (used when no backup says otherwise).</summary>
    static readonly (string Name, int DefaultStart)[] HardServices = new[]
    {
        ("wuauserv", WindowsUpdateAuthority.DefaultServiceStart),
        ("UsoSvc", 2),
        ("WaaSMedicSvc", 3),
    }.Concat(WindowsUpdateAuthority.ExtraServices.Select(n => (n, WindowsUpdateAuthority.DefaultServiceStart))).ToArray();

    static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;
    static RegistryKey Hklm() => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

    // ── Read ────────────────────────────────────────────────────────────────

    /// <summary>What Read() found. true = the lock trace is present.</summary>
    public sealed class WuState
    {
        public bool AutoPolicyOff { get; init; }
        public bool DisableOsUpgrade { get; init; }
        public bool DoNotConnect { get; init; }
        public bool WuAccessBlocked { get; init; }
        public bool UxAccessOff { get; init; }
        public bool ServiceDisabled { get; init; }
        public bool BitsDisabled { get; init; }
        public bool UsoDisabled { get; init; }
        public bool MedicDisabled { get; init; }
        /// <summary>A legacy pause (PauseUpdatesExpiryTime years ahead) is still set.</summary>
        public bool SoftPaused { get; init; }
        /// <summary>EVVOVO's backup exists and was taken by the hard block.</summary>
        public bool HardBackup { get; init; }
        /// <summary>EVVOVO's backup exists and was taken by the soft block.</summary>
        public bool SoftBackup { get; init; }
        public bool GuardEnabled { get; init; }

        public bool HardBlocked => AutoPolicyOff && DoNotConnect && WuAccessBlocked && ServiceDisabled;
        public bool StoreFriendlyBlocked => AutoPolicyOff && UxAccessOff && !WuAccessBlocked && !DoNotConnect && !ServiceDisabled;
        public bool Blocked => HardBlocked || StoreFriendlyBlocked;
        /// <summary>Microsoft Store can still reach its servers.</summary>
        public bool StoreAllowed => !WuAccessBlocked && !DoNotConnect && !ServiceDisabled;
        /// <summary>A block that is only half there: EVVOVO's hard block no longer complete, or lock
        /// traces that make neither block.</summary>
        public bool HardPartial => (HardBackup && !HardBlocked)
            || (!Blocked && (AutoPolicyOff || DoNotConnect || WuAccessBlocked || ServiceDisabled || UsoDisabled));
        public bool TrulyOpen => WindowsUpdateAuthority.IsTrulyOpen(AutoPolicyOff, DisableOsUpgrade, DoNotConnect,
            WuAccessBlocked, ServiceDisabled, UsoDisabled, MedicDisabled, SoftPaused, HardBackup || SoftBackup);
    }

    static int? Dword(RegistryKey hk, string key, string name)
    {
        using var k = hk.OpenSubKey(key);
        return k?.GetValue(name) is int i ? i : null;
    }

    static int? ServiceStart(RegistryKey hk, string svc) => Dword(hk, ServicesRoot + "\\" + svc, "Start");

    /// <summary>Reads the current Windows Update lock state. Throws when the registry cannot be read.</summary>
    public static WuState Read()
    {
        using var hk = Hklm();
        var mode = BackupMode(hk);
        return new WuState
        {
            AutoPolicyOff = Dword(hk, AuPol, "NoAutoUpdate") == 1,
            DisableOsUpgrade = Dword(hk, WuPol, "DisableOSUpgrade") == 1,
            DoNotConnect = Dword(hk, WuPol, "DoNotConnectToWindowsUpdateInternetLocations") == 1,
            WuAccessBlocked = Dword(hk, WuPol, "DisableWindowsUpdateAccess") == 1,
            UxAccessOff = Dword(hk, WuPol, "SetDisableUXWUAccess") == 1,
            ServiceDisabled = ServiceStart(hk, "wuauserv") == 4,
            BitsDisabled = ServiceStart(hk, "BITS") == 4,
            UsoDisabled = ServiceStart(hk, "UsoSvc") == 4,
            MedicDisabled = ServiceStart(hk, "WaaSMedicSvc") == 4,
            SoftPaused = LegacyPause(hk),
            HardBackup = mode == "hard",
            SoftBackup = mode == "soft",
            GuardEnabled = GuardExists(),
        };
    }

    static bool LegacyPause(RegistryKey hk)
    {
        using var k = hk.OpenSubKey(UxSettings);
        var v = k?.GetValue("PauseUpdatesExpiryTime") as string;
        return DateTime.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var until)
               && until > DateTime.UtcNow.AddYears(2);
    }

    /// <summary>"hard", "soft", "" (a backup of unknown mode) or null (no backup).</summary>
    static string? BackupMode(RegistryKey hk)
    {
        using var k = hk.OpenSubKey(BackupKey);
        return k == null ? null : Convert.ToString(k.GetValue("Mode")) ?? "";
    }

    /// <summary>State of EVVOVO's Windows Update backup: None, Present, or Broken (capture not
    /// finished, or unreadable).</summary>
    public static WuOpenPlanner.BackupState ReadQa98BackupState()
    {
        try
        {
            using var hk = Hklm();
            using var k = hk.OpenSubKey(BackupKey);
            return WuOpenPlanner.ClassifyBackup(k != null, k?.GetValue("Captured") is int c && c == 1, false);
        }
        catch (Exception ex)
        {
            Diag.Silent("WuControl.BackupState", ex);
            return WuOpenPlanner.ClassifyBackup(false, false, true);
        }
    }

    /// <summary>Whether the PC is run by an organisation (domain, MDM enrolment, a real WSUS server).</summary>
    public static WuOpenPlanner.Management DetectManagement()
    {
        bool? domain = null, mdm = null, wsus = null;
        try
        {
            using var s = new ManagementObjectSearcher(@"root\cimv2", "SELECT PartOfDomain FROM Win32_ComputerSystem");
            foreach (var o in s.Get()) domain = o["PartOfDomain"] is bool b && b;
        }
        catch (Exception ex) { Diag.Silent("WuControl.Domain", ex); }
        try
        {
            using var hk = Hklm();
            using var en = hk.OpenSubKey(@"SOFTWARE\Microsoft\Enrollments");
            mdm = false;
            foreach (var name in en?.GetSubKeyNames() ?? Array.Empty<string>())
            {
                using var e = en!.OpenSubKey(name);
                if (e != null && WuOpenPlanner.IsActiveMdmEnrollment(e.GetValue("EnrollmentState"), e.GetValue("ProviderID"))) mdm = true;
            }
            using var wu = hk.OpenSubKey(WuPol);
            var server = Convert.ToString(wu?.GetValue("WUServer")) ?? "";
            wsus = server.Trim().Length > 0 && Dword(hk, AuPol, "UseWUServer") == 1;
        }
        catch (Exception ex) { Diag.Silent("WuControl.Mdm", ex); }
        return WuOpenPlanner.ClassifyManagement(domain, mdm, wsus);
    }

    // ── Cross-check, other blocking tools, advice ───────────────────────────

    static string HostsPath => Path.Combine(Environment.SystemDirectory, "drivers", "etc", "hosts");

    /// <summary>Folders of the Windows Update tasks that WindowsUpdateAuthority.DefaultDisabledTasks names,
    /// read as this PC has them.</summary>
    static readonly string[] WuTaskFolders = WindowsUpdateAuthority.DefaultDisabledTasks.Select(t => t[1..t.LastIndexOf('\\')]).Distinct().ToArray();

    /// <summary>A trace of another blocking tool. Kind: "task" (task path), "service" (name), "ifeo"
    /// (update program with a Debugger value), "hosts" (the line), "policy" (key|value).</summary>
    public sealed record ForeignTrace(string Kind, string Name);

    public static string Describe(ForeignTrace t) => t.Kind switch
    {
        "task" => L("Tác vụ ", "Task ") + t.Name,
        "service" => L("Dịch vụ ", "Service ") + t.Name,
        "ifeo" => "IFEO Debugger " + t.Name,
        "hosts" => "hosts: " + t.Name,
        _ => L("Chính sách ", "Policy ") + t.Name.Replace('|', '\\'),
    };

    /// <summary>The lines of a hosts text that send a Windows Update server to a loopback address.</summary>
    internal static List<string> HostsBlockLines(string text) =>
        text.Split('\n').Select(l => l.TrimEnd('\r')).Where(WindowsUpdateAuthority.IsUpdateHostsBlockLine).ToList();

    /// <summary>The hosts text with those lines commented out.</summary>
    internal static string CommentOutHostsBlocks(string text) =>
        string.Join("\n", text.Split('\n').Select(l => WindowsUpdateAuthority.IsUpdateHostsBlockLine(l) ? "# " + l : l));

    /// <summary>A scheduled task of another blocking tool: by its name or by the program it runs.</summary>
    internal static bool IsForeignTask(string name, string command)
    {
        var exe = (command ?? "").Trim().Trim('"');
        return WindowsUpdateAuthority.IsForeignBlockerName(name)
            || WindowsUpdateAuthority.IsForeignBlockerName(exe[(exe.LastIndexOfAny(new[] { '\\', '/' }) + 1)..]);
    }

    /// <summary>Traces of other blocking tools still in force: tasks not disabled and services not
    /// disabled whose names match, a Debugger on an update program, hosts lines, and update policies
    /// EVVOVO's block and its driver block do not write (read only on a PC verified as not managed:
    /// otherwise they may be the organisation's).</summary>
    public static List<ForeignTrace> ReadForeignTraces()
    {
        var list = new List<ForeignTrace>();
        var sys = Uninstall.DeepSystem.ReadSystem(firewall: false);
        var tasks = Path.Combine(Environment.SystemDirectory, "Tasks");
        foreach (var t in sys.Tasks.Where(t => IsForeignTask(t.Name, t.Command)))
        {
            bool? on = null;
            try { on = WindowsUpdateAuthority.ParseTaskEnabled(File.ReadAllText(tasks + t.Name)); }
            catch (Exception ex) { Diag.Silent("WuControl.ForeignTask", ex); }
            if (on != false) list.Add(new ForeignTrace("task", t.Name));
        }
        using var hk = Hklm();
        foreach (var s in sys.Services.Where(s => WindowsUpdateAuthority.IsForeignBlockerName(s.Name) || WindowsUpdateAuthority.IsForeignBlockerName(s.DisplayName)))
            if (ServiceStart(hk, s.Name) != 4) list.Add(new ForeignTrace("service", s.Name));
        foreach (var exe in WindowsUpdateAuthority.IfeoTargets)
        {
            using var k = hk.OpenSubKey(DefenderLogic.IfeoRoot + "\\" + exe);
            if (k?.GetValue("Debugger") is string d && d.Trim().Length > 0) list.Add(new ForeignTrace("ifeo", exe));
        }
        try { list.AddRange(HostsBlockLines(File.ReadAllText(HostsPath)).Select(l => new ForeignTrace("hosts", l.Trim()))); }
        catch (Exception ex) { Diag.Silent("WuControl.Hosts", ex); }
        if (DetectManagement() == WuOpenPlanner.Management.NotManaged)
            foreach (var (key, names) in new[] { (WuPol, WindowsUpdateAuthority.ForeignPolicyValuesWu), (AuPol, WindowsUpdateAuthority.ForeignPolicyValuesAu) })
            {
                using var k = hk.OpenSubKey(key);
                foreach (var n in names)
                    if (k?.GetValue(n) != null && !AllValues.Any(v => v.Key == key && v.Name == n) && $@"HKLM\{key}\{n}" != DriverBlockVerify.WuExcludeKey) list.Add(new ForeignTrace("policy", key + "|" + n));
            }
        return list;
    }

    /// <summary>Disables each trace (task disabled, service disabled and stopped, Debugger removed,
    /// hosts lines commented out, policy value removed) and reports each.</summary>
    static void DisableForeign(IEnumerable<ForeignTrace> traces, IProgress<string>? progress)
    {
        using var hk = Hklm();
        bool hostsDone = false;
        foreach (var t in traces)
        {
            bool ok = true;
            try
            {
                switch (t.Kind)
                {
                    case "task":
                        var r = Run("schtasks.exe", "/Change", "/TN", t.Name, "/Disable");
                        ok = r.Started && r.ExitCode == 0;
                        break;
                    case "service":
                        ok = SetServiceStart(hk, t.Name, 4);
                        Run("sc.exe", "stop", t.Name);
                        break;
                    case "ifeo":
                        using (var k = hk.OpenSubKey(DefenderLogic.IfeoRoot + "\\" + t.Name, true)) k?.DeleteValue("Debugger", false);
                        break;
                    case "hosts":
                        if (!hostsDone) File.WriteAllText(HostsPath, CommentOutHostsBlocks(File.ReadAllText(HostsPath)));
                        hostsDone = true;
                        break;
                    case "policy":
                        var i = t.Name.IndexOf('|');
                        using (var k = hk.OpenSubKey(t.Name[..i], true)) k?.DeleteValue(t.Name[(i + 1)..], false);
                        break;
                }
            }
            catch (Exception ex) { ok = false; Diag.Silent("WuControl.Foreign." + t.Kind, ex); }
            progress?.Report((ok ? "✔ " : "✖ ") + L("Vô hiệu hóa: ", "Disable: ") + Describe(t));
        }
    }

    /// <summary>EVVOVO's block no longer reads as the mode its backup was taken in (what the Guard
    /// re-applies).</summary>
    internal static bool Drifted(WuState s) => s.HardBackup ? !s.HardBlocked : s.SoftBackup && !s.StoreFriendlyBlocked;

    /// <summary>WindowsUpdateAuthority.Recommend for a state: partial = the hard-partial state or a
    /// drifted block; the saved Store choice = the backup's mode.</summary>
    internal static WindowsUpdateAuthority.Advice Advise(WuState s, int foreignCount, bool isAdmin) =>
        WindowsUpdateAuthority.Recommend(isAdmin, s.Blocked, s.HardPartial || Drifted(s), s.GuardEnabled,
            s.HardBackup || s.SoftBackup, s.HardBackup ? false : s.SoftBackup ? true : null,
            s.WuAccessBlocked, s.DoNotConnect, s.ServiceDisabled, s.SoftPaused, foreignCount);

    /// <summary>What the cross-check read: the state, the backup, Windows Update's tasks, the other
    /// tools' traces, one line per value read, and the six layers (true = applied as the chosen mode
    /// says: EVVOVO's backup mode, or open without one; null = nothing known).</summary>
    public sealed class WuCheck
    {
        public WuState State { get; init; } = new();
        public WuOpenPlanner.BackupState Backup { get; init; }
        public List<ForeignTrace> Foreign { get; init; } = new();
        public int TasksKnown { get; init; }
        /// <summary>Windows Update tasks found disabled that count as a lock trace.</summary>
        public int TasksDisabled { get; init; }
        public List<string> Lines { get; init; } = new();

        bool Block => State.HardBackup || State.SoftBackup;
        bool ForeignTasks => Foreign.Any(f => f.Kind == "task");
        public bool Drifted => WindowsUpdateControlService.Drifted(State);
        public bool Partial => State.HardPartial || Drifted;
        public bool LockTrace => WindowsUpdateAuthority.HasLockTrace(State.AutoPolicyOff, State.DisableOsUpgrade, State.DoNotConnect,
            State.WuAccessBlocked, State.ServiceDisabled, State.UsoDisabled, State.MedicDisabled, State.SoftPaused,
            Block, TasksDisabled, Foreign.Count);
        public WindowsUpdateAuthority.Advice Advice(bool isAdmin) => Advise(State, Foreign.Count, isAdmin);

        public bool Policy => State.HardBackup
            ? State.AutoPolicyOff && State.UxAccessOff && State.DisableOsUpgrade && State.DoNotConnect && State.WuAccessBlocked
            : State.SoftBackup
                ? State.AutoPolicyOff && State.UxAccessOff && State.DisableOsUpgrade && !State.DoNotConnect && !State.WuAccessBlocked
                : !State.AutoPolicyOff && !State.UxAccessOff && !State.DisableOsUpgrade && !State.DoNotConnect && !State.WuAccessBlocked && !Foreign.Any(f => f.Kind == "policy");
        public bool Orchestration => State.HardBackup
            ? State.ServiceDisabled && State.UsoDisabled
            : !State.ServiceDisabled && !State.UsoDisabled && !State.MedicDisabled && !State.BitsDisabled;
        public bool? Tasks => TasksKnown == 0 && !ForeignTasks ? null : !ForeignTasks && (Block || TasksDisabled == 0);
        public bool Store => State.HardBackup ? !State.StoreAllowed : State.StoreAllowed;
        public bool Guard => State.GuardEnabled == Block;
        public bool BackupOk => Backup == WuOpenPlanner.BackupState.Present ? Block : Backup == WuOpenPlanner.BackupState.None && !State.Blocked;
    }

    /// <summary>Reads everything the cross-check shows ("Kiểm tra lại").</summary>
    public static WuCheck Check()
    {
        var s = Read();
        var backup = ReadQa98BackupState();
        var lines = new List<string>();
        int known = 0, disabled = 0;
        using (var hk = Hklm())
        {
            foreach (var (key, name, _) in AllValues)
                lines.Add($@"HKLM\{key}\{name} = {Dword(hk, key, name)?.ToString(CultureInfo.InvariantCulture) ?? "—"}");
            foreach (var svc in HardServices.Select(h => h.Name).Append("BITS"))
                lines.Add($"{svc}: Start = {ServiceStart(hk, svc)?.ToString(CultureInfo.InvariantCulture) ?? "—"}");
            using (var ux = hk.OpenSubKey(UxSettings))
                lines.Add($@"HKLM\{UxSettings}\PauseUpdatesExpiryTime = {ux?.GetValue("PauseUpdatesExpiryTime") ?? "—"}{(s.SoftPaused ? "  (Pause)" : "")}");
            lines.Add($@"HKLM\{BackupKey}: {backup}, Mode = {BackupMode(hk) ?? "—"}");
        }
        lines.Add($"{GuardTaskName}: {(s.GuardEnabled ? L("có", "present") : L("không có", "absent"))}");
        var root = Path.Combine(Environment.SystemDirectory, "Tasks");
        foreach (var dir in WuTaskFolders)
        {
            try
            {
                var full = Path.Combine(root, dir);
                if (!Directory.Exists(full)) continue;
                foreach (var f in Directory.EnumerateFiles(full))
                {
                    var on = WindowsUpdateAuthority.ParseTaskEnabled(File.ReadAllText(f));
                    if (on == null) continue;
                    known++;
                    if (on == false && WindowsUpdateAuthority.CountsAsTaskLockTrace(f[root.Length..], s.HardBackup)) disabled++;
                    lines.Add($"{f[root.Length..]}: {(on == true ? "Enabled" : "Disabled")}");
                }
            }
            catch (Exception ex) { Diag.Silent("WuControl.Tasks", ex); }
        }
        var foreign = ReadForeignTraces();
        lines.AddRange(foreign.Select(t => L("Phần mềm chặn khác · ", "Other blocking tool · ") + Describe(t)));
        return new WuCheck { State = s, Backup = backup, Foreign = foreign, TasksKnown = known, TasksDisabled = disabled, Lines = lines };
    }

    /// <summary>Runs the advice's action. The other tools' traces are disabled first; FinishBlock and
    /// ReapplyBlock then block again in the advice's Store mode and turn the Guard on when it is off;
    /// ForceOpen opens through <see cref="TakeControlAsync"/> with the intent the backup calls for.</summary>
    public static async Task<string> RunAdviceAsync(WindowsUpdateAuthority.Advice advice, WuCheck check, IProgress<string>? progress)
    {
        await Task.Run(() => DisableForeign(check.Foreign, progress));
        if (advice.Plan == WindowsUpdateAuthority.Plan.ForceOpen)
        {
            var intent = WuOpenPlanner.IntentFor(await Task.Run(ReadQa98BackupState));
            var r = await TakeControlAsync(true, false, progress, null, intent, false);
            return (r.Success && !r.Partial ? "✔ " : "✖ ") + r.Message;
        }
        bool ok = await (advice.AllowStore ? BlockSoftAsync() : BlockHardAsync());
        if (!check.State.GuardEnabled) await EnableGuardAsync();
        return ok ? L("✔ Đã chặn lại", "✔ Blocked again") + (advice.AllowStore ? L(" (giữ Store).", " (Store kept).") : L(" (chặn cứng).", " (hard)."))
                  : L("✖ Chặn chưa đọc lại đủ các lớp.", "✖ The block does not read back in full.");
    }

    // ── Backup ──────────────────────────────────────────────────────────────

    static IEnumerable<(string Key, string Name, int Data)> AllValues => SoftValues.Concat(HardExtraValues);

    /// <summary>Captures every value and service start the blocks touch, once. "Captured" is
    /// written last, so an interrupted capture reads as Broken and is never restored from.</summary>
    static void EnsureBackup(RegistryKey hk, string mode)
    {
        using (var existing = hk.OpenSubKey(BackupKey, true))
        {
            if (existing != null)
            {
                existing.SetValue("Mode", mode, RegistryValueKind.String);
                return;
            }
        }
        using var k = hk.CreateSubKey(BackupKey, true);
        foreach (var (key, name, _) in AllValues)
        {
            var v = Dword(hk, key, name);
            k.SetValue(key + "|" + name, v.HasValue ? v.Value.ToString(CultureInfo.InvariantCulture) : "absent", RegistryValueKind.String);
        }
        foreach (var (svc, _) in HardServices)
        {
            var v = ServiceStart(hk, svc);
            k.SetValue("svc|" + svc, v.HasValue ? v.Value.ToString(CultureInfo.InvariantCulture) : "absent", RegistryValueKind.String);
        }
        k.SetValue("Mode", mode, RegistryValueKind.String);
        k.SetValue("Captured", 1, RegistryValueKind.DWord);
    }

    static void SetDword(RegistryKey hk, string key, string name, int? data)
    {
        if (data.HasValue)
        {
            using var k = hk.CreateSubKey(key, true);
            k.SetValue(name, data.Value, RegistryValueKind.DWord);
        }
        else
        {
            using var k = hk.OpenSubKey(key, true);
            k?.DeleteValue(name, false);
        }
    }

    /// <summary>Sets a service's start type; false when the service is protected or missing.</summary>
    static bool SetServiceStart(RegistryKey hk, string svc, int start)
    {
        try
        {
            using var k = hk.OpenSubKey(ServicesRoot + "\\" + svc, true);
            if (k == null) return false;
            k.SetValue("Start", start, RegistryValueKind.DWord);
            return true;
        }
        catch (Exception ex)
        {
            // WaaSMedicSvc refuses even administrators on recent builds; the read-back reports it.
            Diag.Silent("WuControl.Service." + svc, ex);
            return false;
        }
    }

    /// <summary>Puts back every value and start type from the backup, then deletes the backup.
    /// Throws when the backup is missing or not fully captured.</summary>
    static void RestoreBackup(RegistryKey hk)
    {
        using (var k = hk.OpenSubKey(BackupKey) ?? throw new InvalidOperationException(WuOpenPlanner.StopMessage(WuOpenPlanner.Action.StopNoBackup)))
        {
            if (k.GetValue("Captured") is not int c || c != 1)
                throw new InvalidOperationException(WuOpenPlanner.StopMessage(WuOpenPlanner.Action.StopBackupBroken));
            foreach (var (key, name, _) in AllValues)
            {
                var saved = Convert.ToString(k.GetValue(key + "|" + name));
                SetDword(hk, key, name, int.TryParse(saved, out var v) ? v : null);
            }
            foreach (var (svc, def) in HardServices)
            {
                var saved = k.GetValue("svc|" + svc) as string;
                // A backup taken before this service was locked has no entry: only a disabled start goes back to Windows'.
                if (saved == null ? ServiceStart(hk, svc) == 4 : saved != "absent") SetServiceStart(hk, svc, int.TryParse(saved, out var v) ? v : def);
            }
        }
        hk.DeleteSubKeyTree(BackupKey, false);
    }

    /// <summary>Removes the block values and gives the services their Windows start types
    /// (the repair path, used when EVVOVO holds no backup).</summary>
    static void OpenAll(RegistryKey hk, bool services)
    {
        foreach (var (key, name, _) in AllValues) SetDword(hk, key, name, null);
        using (var ux = hk.OpenSubKey(UxSettings, true))
            if (ux != null && LegacyPause(hk))
                foreach (var n in new[] { "PauseUpdatesExpiryTime", "PauseFeatureUpdatesEndTime", "PauseQualityUpdatesEndTime", "PauseUpdatesStartTime", "PauseFeatureUpdatesStartTime", "PauseQualityUpdatesStartTime" })
                    ux.DeleteValue(n, false);
        if (!services) return;
        foreach (var (svc, def) in HardServices)
            if (ServiceStart(hk, svc) == 4) SetServiceStart(hk, svc, def);
        if (ServiceStart(hk, "BITS") == 4) SetServiceStart(hk, "BITS", 3);
    }

    // ── Block / unblock ─────────────────────────────────────────────────────

    static void ApplyBlock(RegistryKey hk, bool hard)
    {
        foreach (var (key, name, data) in SoftValues) SetDword(hk, key, name, data);
        if (hard)
        {
            foreach (var (key, name, data) in HardExtraValues) SetDword(hk, key, name, data);
            foreach (var (svc, _) in HardServices) SetServiceStart(hk, svc, 4);
            Run("sc.exe", "stop", "wuauserv");
            Run("sc.exe", "stop", "UsoSvc");
        }
        else
        {
            // Switching from hard to soft: the hard-only values and services go back.
            foreach (var (key, name, _) in HardExtraValues) SetDword(hk, key, name, null);
            foreach (var (svc, def) in HardServices)
                if (ServiceStart(hk, svc) == 4) SetServiceStart(hk, svc, def);
        }
    }

    static async Task<bool> BlockAsync(bool hard)
    {
        await Task.Run(() =>
        {
            using var hk = Hklm();
            if (ReadQa98BackupState() == WuOpenPlanner.BackupState.Broken)
                throw new InvalidOperationException(WuOpenPlanner.StopMessage(WuOpenPlanner.Action.StopBackupBroken));
            EnsureBackup(hk, hard ? "hard" : "soft");
            ApplyBlock(hk, hard);
        });
        var s = Read();
        return hard ? s.HardBlocked : s.StoreFriendlyBlocked;
    }

    /// <summary>Hard block (Store included). True when it reads back as blocked.</summary>
    public static Task<bool> BlockHardAsync() => BlockAsync(true);

    /// <summary>Block that keeps Microsoft Store working. True when it reads back.</summary>
    public static Task<bool> BlockSoftAsync() => BlockAsync(false);

    /// <summary>Turns Windows Update back on: EVVOVO's backup is restored when there is one,
    /// otherwise the block values are removed and services get their Windows start types (also when
    /// only an old Pause or a disabled BITS is left, which go too).
    /// The Guard is removed unless <paramref name="keepGuard"/>. True when it reads back open.</summary>
    public static async Task<bool> UnblockHardAsync(bool keepGuard)
    {
        if (!keepGuard) await DisableGuardAsync();
        await Task.Run(() =>
        {
            using var hk = Hklm();
            var state = ReadQa98BackupState();
            if (state == WuOpenPlanner.BackupState.Present) RestoreBackup(hk);
            else if (state == WuOpenPlanner.BackupState.Broken)
                throw new InvalidOperationException(WuOpenPlanner.StopMessage(WuOpenPlanner.Action.StopBackupBroken));
            var s = Read();
            if (s.Blocked || s.AutoPolicyOff || s.ServiceDisabled || s.SoftPaused || s.BitsDisabled) OpenAll(hk, true);
        });
        var after = Read();
        return !after.Blocked && !after.AutoPolicyOff && !after.ServiceDisabled && !after.HardBackup && !after.SoftPaused && !after.BitsDisabled;
    }

    /// <summary>Result of <see cref="TakeControlAsync"/>.</summary>
    public sealed class TakeControlResult
    {
        public bool Success { get; init; }
        /// <summary>Done, but a lock trace that is not EVVOVO's is still there.</summary>
        public bool Partial { get; init; }
        public WuOpenPlanner.Action Action { get; init; }
        public string Message { get; init; } = "";
    }

    /// <summary>
    /// One orchestration for the Windows Update page and the restore button: decides with
    /// WuOpenPlanner.Plan (backup state, management) and then undoes EVVOVO's changes
    /// (<see cref="WuOpenPlanner.Intent.UndoEvvovo"/>) or repairs Windows Update
    /// (<see cref="WuOpenPlanner.Intent.RepairWindowsUpdate"/>: block values removed, services
    /// reset when <paramref name="takeoverServices"/>, then blocked again when
    /// <paramref name="blockUpdates"/>). A Stop decision changes nothing and says why.
    /// <paramref name="qa98BackupExists"/> overrides the backup read (null = read it);
    /// <paramref name="resumeMode"/> marks a run resumed after a restart (logged).
    /// </summary>
    public static async Task<TakeControlResult> TakeControlAsync(bool takeoverServices, bool blockUpdates,
        IProgress<string>? progress, bool? qa98BackupExists, WuOpenPlanner.Intent intent, bool resumeMode)
    {
        var backup = qa98BackupExists switch
        {
            true => WuOpenPlanner.BackupState.Present,
            false => WuOpenPlanner.BackupState.None,
            null => await Task.Run(ReadQa98BackupState),
        };
        // Management only matters for the repair path; undoing EVVOVO's own change is always allowed.
        var management = intent == WuOpenPlanner.Intent.RepairWindowsUpdate
            ? await Task.Run(DetectManagement) : WuOpenPlanner.Management.NotManaged;
        var decision = WuOpenPlanner.Plan(intent, backup, true, management);
        Diag.Log("WuControl", "Info", $"TakeControl intent={intent} backup={backup} mgmt={management} → {decision}{(resumeMode ? " (resume)" : "")}");
        if (WuOpenPlanner.IsStop(decision))
            return new TakeControlResult { Success = false, Action = decision, Message = WuOpenPlanner.StopMessage(decision) };

        await WuOpenPlanner.RunAsync(decision,
            undo: async () =>
            {
                progress?.Report(L("Đang hoàn tác thay đổi của EVVOVO…", "Undoing EVVOVO's changes…"));
                await DisableGuardAsync();
                await Task.Run(() => { using var hk = Hklm(); RestoreBackup(hk); });
            },
            repair: async () =>
            {
                progress?.Report(L("Đang mở lại Windows Update…", "Re-opening Windows Update…"));
                await Task.Run(() => { using var hk = Hklm(); OpenAll(hk, takeoverServices); });
                if (blockUpdates)
                {
                    progress?.Report(L("Đang chặn lại theo EVVOVO…", "Blocking again under EVVOVO…"));
                    await BlockAsync(takeoverServices);
                }
            });

        var after = await Task.Run(Read);
        bool partial = !blockUpdates || decision == WuOpenPlanner.Action.Undo ? !after.TrulyOpen : after.HardPartial;
        return new TakeControlResult
        {
            Success = true,
            Partial = partial,
            Action = decision,
            Message = partial
                ? L("Đã xong phần của EVVOVO, nhưng Windows Update vẫn còn dấu vết chặn khác.", "EVVOVO's part is done, but Windows Update still has other block traces.")
                : L("Xong.", "Done."),
        };
    }

    // ── Guard ───────────────────────────────────────────────────────────────

    /// <summary>Runs schtasks and sc; tests pass their own.</summary>
    internal static IProcRunner Runner = new RealProcRunner();

    static ProcResult Run(string file, params string[] args) => Runner.Run(file, args, 60_000);

    static bool GuardExists()
    {
        var r = Run("schtasks.exe", "/Query", "/TN", GuardTaskName);
        return r.Started && r.ExitCode == 0;
    }

    /// <summary>Creates (or replaces) the SYSTEM task that runs this exe with --guard-update every 30 minutes.</summary>
    public static Task EnableGuardAsync() => Task.Run(() =>
    {
        var exe = Environment.ProcessPath ?? throw new InvalidOperationException("ProcessPath");
        var r = Run("schtasks.exe", "/Create", "/TN", GuardTaskName, "/TR", "\"" + exe + "\" --guard-update",
            "/SC", "MINUTE", "/MO", "30", "/RU", "SYSTEM", "/RL", "HIGHEST", "/F");
        if (!r.Started || r.ExitCode != 0)
            throw new InvalidOperationException(L("Không tạo được tác vụ Guard: ", "Could not create the Guard task: ") + (r.Err ?? "").Trim());
    });

    /// <summary>Deletes the Guard task; no task is not an error.</summary>
    public static Task DisableGuardAsync() => Task.Run(() =>
    {
        if (!GuardExists()) return;
        var r = Run("schtasks.exe", "/Delete", "/TN", GuardTaskName, "/F");
        if (!r.Started || r.ExitCode != 0)
            throw new InvalidOperationException(L("Không xóa được tác vụ Guard: ", "Could not delete the Guard task: ") + (r.Err ?? "").Trim());
    });

    /// <summary>The --guard-update run: re-applies EVVOVO's block when it drifted. 0 = the block holds
    /// (or EVVOVO holds no block, the Guard then removes itself), 1 = it could not be re-applied.</summary>
    public static async Task<int> GuardReapplyAsync()
    {
        string? mode;
        using (var hk = Hklm()) mode = BackupMode(hk);
        if (mode is not ("hard" or "soft"))
        {
            if (mode == null) await DisableGuardAsync();
            return mode == null ? 0 : 1;
        }
        bool hard = mode == "hard";
        var s = Read();
        if (!Drifted(s)) return 0;
        Diag.Log("WuControl", "Warn", "Guard: block drifted, re-applying (" + mode + ")");
        await Task.Run(() => { using var hk = Hklm(); ApplyBlock(hk, hard); });
        var after = Read();
        return (hard ? after.HardBlocked : after.StoreFriendlyBlocked) ? 0 : 1;
    }

    // ── Feature version pin ─────────────────────────────────────────────────

    static readonly string[] FeatureValues = { "TargetReleaseVersion", "TargetReleaseVersionInfo", "ProductVersion" };

    /// <summary>Whether EVVOVO pinned the Windows version (its feature backup exists).</summary>
    public static bool HasQa98FeatureBackup()
    {
        using var hk = Hklm();
        using var k = hk.OpenSubKey(FeatureKey);
        return k != null;
    }

    /// <summary>Pins Windows to a feature release (e.g. "23H2") of <paramref name="productVersion"/>
    /// ("Windows 11"; null = this PC's, from its build), keeping the previous values.</summary>
    public static void LockFeatureVersion(string release, string? productVersion = null)
    {
        productVersion ??= Environment.OSVersion.Version.Build >= 22000 ? "Windows 11" : "Windows 10";
        using var hk = Hklm();
        if (hk.OpenSubKey(FeatureKey) is not { } existing)
        {
            using var b = hk.CreateSubKey(FeatureKey, true);
            using var wu = hk.OpenSubKey(WuPol);
            foreach (var n in FeatureValues)
                b.SetValue(n, wu?.GetValue(n) is { } v ? Convert.ToString(v, CultureInfo.InvariantCulture) ?? "" : "\0absent", RegistryValueKind.String);
        }
        else existing.Dispose();
        using var w = hk.CreateSubKey(WuPol, true);
        w.SetValue("TargetReleaseVersion", 1, RegistryValueKind.DWord);
        w.SetValue("TargetReleaseVersionInfo", release, RegistryValueKind.String);
        w.SetValue("ProductVersion", productVersion, RegistryValueKind.String);
    }

    /// <summary>Lifts EVVOVO's version pin, putting back what was there before.</summary>
    public static void UnlockFeatureVersion()
    {
        using var hk = Hklm();
        using (var b = hk.OpenSubKey(FeatureKey))
        using (var w = hk.CreateSubKey(WuPol, true))
        {
            foreach (var n in FeatureValues)
            {
                var saved = b?.GetValue(n) as string;
                if (saved == null || saved == "\0absent") w.DeleteValue(n, false);
                else if (n == "TargetReleaseVersion" && int.TryParse(saved, out var i)) w.SetValue(n, i, RegistryValueKind.DWord);
                else w.SetValue(n, saved, RegistryValueKind.String);
            }
        }
        hk.DeleteSubKeyTree(FeatureKey, false);
    }
}
