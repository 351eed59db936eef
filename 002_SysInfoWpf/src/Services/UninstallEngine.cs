using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;
using SysInfoWpf.Services.Uninstall;

namespace SysInfoWpf.Services;

/// <summary>
/// The Windows side of uninstalling: reads the Uninstall registry entries, builds and runs their
/// uninstall commands, finds what runs from an install folder, and scans / removes leftovers. The
/// decisions themselves are in <see cref="UninstallLogic"/>, <see cref="DeepScanner"/>,
/// <see cref="DeepGuard"/> and <see cref="DeepCleaner"/>.
/// </summary>
internal static class UninstallEngine
{
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private static readonly string[] RunKeys =
    {
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce",
    };

    // ---------------------------------------------------------------- registry entries

    /// <summary>Every entry with a DisplayName under HKLM (64- and 32-bit views) and HKCU.</summary>
    public static List<UninstallEntry> ListAll()
    {
        var list = new List<UninstallEntry>();
        foreach (var (hive, view) in new[]
                 {
                     (RegistryHive.LocalMachine, RegistryView.Registry64),
                     (RegistryHive.LocalMachine, RegistryView.Registry32),
                     (RegistryHive.CurrentUser, RegistryView.Registry64),
                 })
        {
            // On a 32-bit Windows both HKLM views are the same key: read it once.
            if (view == RegistryView.Registry32 && !Environment.Is64BitOperatingSystem) continue;
            try
            {
                using var root = RegistryKey.OpenBaseKey(hive, view);
                using var un = root.OpenSubKey(UninstallKey, false);
                if (un == null) continue;
                foreach (var kn in un.GetSubKeyNames())
                {
                    try
                    {
                        using var k = un.OpenSubKey(kn, false);
                        var e = k == null ? null : Read(k, kn, hive, view);
                        if (e != null) list.Add(e);
                    }
                    catch (Exception ex) { Diag.Silent("UninstallEngine.entry " + kn, ex); }
                }
            }
            catch (Exception ex) { Diag.Silent("UninstallEngine.ListAll " + hive + " " + view, ex); }
        }
        return list;
    }

    private static UninstallEntry? Read(RegistryKey k, string keyName, RegistryHive hive, RegistryView view)
    {
        string S(string n) => k.GetValue(n) switch { string s => s.Trim(), null => "", var o => o.ToString() ?? "" };
        int I(string n) => k.GetValue(n) switch { int i => i, string s when int.TryParse(s, out var v) => v, _ => 0 };
        var name = S("DisplayName");
        if (name.Length == 0) return null;
        return new UninstallEntry
        {
            Name = name, Publisher = S("Publisher"), Version = S("DisplayVersion"),
            Location = S("InstallLocation").Trim('"'), KeyName = keyName,
            Uninstall = S("UninstallString"), Quiet = S("QuietUninstallString"),
            DisplayIcon = S("DisplayIcon"), InstallDate = S("InstallDate"),
            ParentKey = S("ParentKeyName"), ReleaseType = S("ReleaseType"), ModifyPath = S("ModifyPath"),
            SizeKb = I("EstimatedSize"), SystemComponent = I("SystemComponent"),
            NoRemove = I("NoRemove") == 1, WindowsInstaller = I("WindowsInstaller") == 1,
            KeyWritten = LastWrite(k), Hive = hive, View = view,
        };
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegQueryInfoKeyW(Microsoft.Win32.SafeHandles.SafeRegistryHandle hKey, IntPtr cls, IntPtr clsLen,
        IntPtr reserved, IntPtr subKeys, IntPtr maxSubKeyLen, IntPtr maxClassLen, IntPtr values, IntPtr maxValueNameLen,
        IntPtr maxValueLen, IntPtr securityDescriptor, out long lastWriteTime);

    /// <summary>The key's last write time (local), or null.</summary>
    private static DateTime? LastWrite(RegistryKey k)
    {
        try
        {
            return RegQueryInfoKeyW(k.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                       IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, out var ft) == 0
                ? DateTime.FromFileTime(ft) : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>The entry whose cleaned name matches <paramref name="name"/> (or <paramref name="altName"/>):
    /// an exact cleaned name first, then one name starting with the other. Null when none.</summary>
    public static UninstallEntry? Find(string name, string? altName = null)
    {
        var wanted = new[] { name, altName }.Select(n => DeepMatch.Norm(CleanName(n ?? "")))
            .Where(n => n.Length >= 3).Distinct().ToList();
        if (wanted.Count == 0) return null;
        var all = ListAll();
        return all.FirstOrDefault(e => wanted.Contains(DeepMatch.Norm(CleanName(e.Name))))
            ?? all.FirstOrDefault(e =>
            {
                var n = DeepMatch.Norm(CleanName(e.Name));
                return n.Length >= 4 && wanted.Any(w => w.Length >= 4 && (n.StartsWith(w, StringComparison.Ordinal) || w.StartsWith(n, StringComparison.Ordinal)));
            });
    }

    /// <summary>A display name without its version, bitness and bracketed parts.</summary>
    public static string CleanName(string name) => DeepMatch.Clean(name);

    /// <summary>True while the entry's key is still in the registry.</summary>
    public static bool StillThere(UninstallEntry e)
    {
        if (e == null || string.IsNullOrEmpty(e.KeyName)) return false;
        try
        {
            using var root = RegistryKey.OpenBaseKey(e.Hive, e.View);
            using var k = root.OpenSubKey(e.KeyPath, false);
            return k != null;
        }
        catch (Exception ex) { Diag.Silent("UninstallEngine.StillThere", ex); return true; }
    }

    /// <summary>When the install folder was created; null when there is none.</summary>
    public static DateTime? FolderCreated(UninstallEntry e)
    {
        try
        {
            var d = (e?.Location ?? "").Trim().Trim('"');
            return d.Length > 3 && Directory.Exists(d) ? Directory.GetCreationTime(d) : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>An MSI product removed through msiexec.</summary>
    public static bool IsMsi(UninstallEntry e)
    {
        var cmd = UninstallLogic.MsiFallback(e.Uninstall, e.WindowsInstaller, e.KeyName);
        return UninstallLogic.IsMsi(UninstallLogic.MsiGuidOf(e.KeyName, cmd), cmd);
    }

    /// <summary>Last run time per executable from the Prefetch folder, keyed by the upper-case file
    /// name. Null when the folder can't be read (it needs administrator rights).</summary>
    public static Dictionary<string, DateTime>? PrefetchIndex()
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Prefetch");
            var index = new Dictionary<string, DateTime>(StringComparer.Ordinal);
            foreach (var f in Directory.EnumerateFiles(dir, "*.pf"))
            {
                // "CHROME.EXE-1A2B3C4D.pf" → "CHROME.EXE"
                var n = Path.GetFileNameWithoutExtension(f);
                var dash = n.LastIndexOf('-');
                if (dash <= 0) continue;
                var exe = n[..dash].ToUpperInvariant();
                var t = File.GetLastWriteTime(f);
                if (!index.TryGetValue(exe, out var old) || t > old) index[exe] = t;
            }
            return index;
        }
        catch (Exception ex) { Diag.Silent("UninstallEngine.Prefetch", ex); return null; }
    }

    // ---------------------------------------------------------------- commands

    /// <summary>The executable and its arguments of a stored command line.</summary>
    private static (string Exe, string Args) Split(string cmd)
    {
        var c = Environment.ExpandEnvironmentVariables((cmd ?? "").Trim());
        if (c.Length == 0) return ("", "");
        var exe = UninstallLogic.ExePart(c);
        int cut;
        if (c.StartsWith("\""))
        {
            var end = c.IndexOf('"', 1);
            cut = end > 0 ? end + 1 : c.Length;
        }
        else
        {
            var at = c.IndexOf(exe, StringComparison.OrdinalIgnoreCase);
            cut = at >= 0 ? at + exe.Length : c.Length;
        }
        return (exe, cut < c.Length ? c[cut..].Trim() : "");
    }

    /// <summary>"nsis", "inno" or "burn" from the uninstaller's own bytes; "" when unknown.</summary>
    private static string InstallerKind(string exe)
    {
        try
        {
            if (!File.Exists(exe)) return "";
            using var fs = File.OpenRead(exe);
            var buf = new byte[Math.Min(fs.Length, 4 * 1024 * 1024)];
            int n = fs.Read(buf, 0, buf.Length);
            var text = System.Text.Encoding.ASCII.GetString(buf, 0, n);
            if (text.Contains("Nullsoft", StringComparison.Ordinal) || text.Contains("NSIS", StringComparison.Ordinal)) return "nsis";
            if (text.Contains("Inno Setup", StringComparison.Ordinal)) return "inno";
            if (text.Contains(".wixburn", StringComparison.Ordinal)) return "burn";
        }
        catch (Exception ex) { Diag.Silent("UninstallEngine.Kind", ex); }
        return "";
    }

    /// <summary>The silent command of an entry, or null when no silent form is known.</summary>
    public static (string, string)? SilentCommand(UninstallEntry e)
    {
        if (e == null) return null;
        var uninstall = UninstallLogic.MsiFallback(e.Uninstall, e.WindowsInstaller, e.KeyName);
        var (exe, args) = Split(uninstall);
        var (qExe, qArgs) = Split(e.Quiet);
        return UninstallLogic.SilentFor(UninstallLogic.MsiGuidOf(e.KeyName, uninstall), uninstall, qExe, qArgs,
            exe, args, File.Exists, InstallerKind, Environment.SystemDirectory, UninstallLogic.IsInnoKey(e.KeyName));
    }

    /// <summary>The command the uninstall flow tries first: the silent one.</summary>
    public static (string exe, string args)? BuildCommand(UninstallEntry e) => SilentCommand(e);

    /// <summary>The entry's own (visible) uninstaller, or null when it can't be launched.</summary>
    public static (string, string)? InteractiveCommand(UninstallEntry e)
    {
        if (e == null) return null;
        var uninstall = UninstallLogic.MsiFallback(e.Uninstall, e.WindowsInstaller, e.KeyName);
        var (exe, args) = Split(uninstall);
        return UninstallLogic.InteractiveFor(UninstallLogic.MsiGuidOf(e.KeyName, uninstall), uninstall, exe, args,
            File.Exists, Environment.SystemDirectory);
    }

    /// <summary>The program's install folder; "" when none is safe. With <paramref name="json"/> set the
    /// uninstaller is shared by several entries, so its folder is not taken as the program's.</summary>
    public static string GuessInstallDir(UninstallEntry e, bool json)
    {
        if (e == null) return "";
        var env = DeepSystem.Env();
        var exe = json || (e.Uninstall ?? "").Contains("msiexec", StringComparison.OrdinalIgnoreCase)
            ? "" : UninstallLogic.ExePart(e.Uninstall);
        var dir = UninstallLogic.GuessInstallDir(e.Location, exe, d => DeepGuard.FolderAllowed(d, env, true));
        if (dir.Length == 0)
        {
            // A stale DisplayIcon still names the program's own executable.
            var icon = UninstallLogic.ExeFromIcon(e.DisplayIcon);
            var d = icon.Length > 0 ? Path.GetDirectoryName(icon) ?? "" : "";
            if (d.Length > 0 && DeepGuard.FolderAllowed(d, env, true)) dir = d;
        }
        return dir.TrimEnd('\\');
    }

    // ---------------------------------------------------------------- running

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint pid);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Process32FirstW(IntPtr snap, ref PROCESSENTRY32W e);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Process32NextW(IntPtr snap, ref PROCESSENTRY32W e);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr h);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PROCESSENTRY32W
    {
        public uint dwSize, cntUsage, th32ProcessID;
        public IntPtr th32DefaultHeapID;
        public uint th32ModuleID, cntThreads, th32ParentProcessID;
        public int pcPriClassBase;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szExeFile;
    }

    /// <summary>Every process with its parent and image path (the file name when the path can't be read).</summary>
    private static List<ProcInfo> Processes()
    {
        var list = new List<ProcInfo>();
        var snap = CreateToolhelp32Snapshot(0x2, 0);
        if (snap == IntPtr.Zero || snap == new IntPtr(-1)) return list;
        try
        {
            var pe = new PROCESSENTRY32W { dwSize = (uint)Marshal.SizeOf<PROCESSENTRY32W>() };
            for (bool ok = Process32FirstW(snap, ref pe); ok; ok = Process32NextW(snap, ref pe))
            {
                string image = pe.szExeFile ?? "";
                try { using var p = Process.GetProcessById((int)pe.th32ProcessID); image = p.MainModule?.FileName ?? image; }
                catch (Exception) { }
                list.Add(new ProcInfo((int)pe.th32ProcessID, (int)pe.th32ParentProcessID, image));
            }
        }
        finally { CloseHandle(snap); }
        return list;
    }

    private static IEnumerable<string> TempDirs()
    {
        var t = Path.GetTempPath().TrimEnd('\\');
        var w = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp");
        return new[] { t, w };
    }

    /// <summary>
    /// Runs one uninstaller and waits for it and every process it started (an uninstaller that copies
    /// itself to Temp and relaunches). Elevates unless the entry is per-user or the program already
    /// runs elevated. <paramref name="skip"/> ends the uninstaller; <paramref name="gone"/> ends the
    /// wait early once the program is gone.
    /// </summary>
    public static RunResult Run(string exe, string args, CancellationToken ct, int timeoutSec,
        CancellationToken skip, Func<bool>? gone, bool perUser)
    {
        var baseline = new HashSet<int>(Processes().Select(p => p.Pid));
        Process? proc;
        try
        {
            var psi = new ProcessStartInfo(exe, args ?? "") { UseShellExecute = true };
            if (!perUser && !ElevationService.IsElevated) psi.Verb = "runas";
            proc = Process.Start(psi);
            if (proc == null) return new RunResult(RunStop.StartFailed, -1, exe);
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            return new RunResult(RunStop.UacDeclined, 1223);
        }
        catch (Exception ex)
        {
            Diag.Log("Uninstall", "Warn", "start " + exe, ex);
            return new RunResult(RunStop.StartFailed, -1, ex.Message);
        }

        using (proc)
        {
            var tracked = new HashSet<int> { proc.Id };
            var until = DateTime.UtcNow.AddSeconds(timeoutSec);
            int self = Environment.ProcessId;
            int exit = 0;
            bool exited = false;
            while (true)
            {
                if (ct.IsCancellationRequested) return new RunResult(RunStop.Cancelled, 0);
                if (skip.IsCancellationRequested)
                {
                    try { if (!proc.HasExited) proc.Kill(true); } catch (Exception ex) { Diag.Silent("Uninstall.skip", ex); }
                    return new RunResult(RunStop.Skipped, 0);
                }
                if (DateTime.UtcNow > until) return new RunResult(RunStop.Timeout, 0);
                if (gone != null)
                {
                    try { if (gone()) return new RunResult(RunStop.Completed, 0); } catch (Exception ex) { Diag.Silent("Uninstall.gone", ex); }
                }
                if (!exited && proc.WaitForExit(500))
                {
                    exited = true;
                    try { exit = proc.ExitCode; } catch (Exception) { exit = 0; }
                }
                if (exited)
                {
                    // Its children (the copy in Temp that does the real work) are waited for too.
                    if (!ProcessWatchLogic.AnyWaitable(Processes(), tracked, baseline, TempDirs(), self))
                        return new RunResult(RunStop.Completed, exit);
                    Thread.Sleep(500);
                }
                else ProcessWatchLogic.Grow(Processes(), tracked);
            }
        }
    }

    /// <summary>Waits until no uninstaller helper (NSIS Au_/Un_A, Inno _iu*, or a process named
    /// <paramref name="name"/>) runs. False on timeout or cancel.</summary>
    public static bool WaitUninstallers(string? name, int timeoutSec, CancellationToken ct)
    {
        var until = DateTime.UtcNow.AddSeconds(timeoutSec);
        bool Busy() => Process.GetProcesses().Any(p =>
        {
            using (p)
            {
                var n = p.ProcessName;
                return n.StartsWith("Au_", StringComparison.OrdinalIgnoreCase) || n.StartsWith("Un_A", StringComparison.OrdinalIgnoreCase)
                    || n.StartsWith("_iu", StringComparison.OrdinalIgnoreCase)
                    || (!string.IsNullOrEmpty(name) && string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            }
        });
        while (Busy())
        {
            if (ct.IsCancellationRequested || DateTime.UtcNow > until) return false;
            Thread.Sleep(500);
        }
        return true;
    }

    // ---------------------------------------------------------------- related processes

    /// <summary>Processes, services, scheduled tasks and startup entries whose executable lies in
    /// <paramref name="dir"/>. Startup names are "root\key|value", root being HKLM64, HKLM32 or HKCU.</summary>
    public static List<RelatedTarget> FindRelated(string dir)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(dir)) return new();
            var env = DeepSystem.Env();
            var sys = DeepSystem.ReadSystem(firewall: false);
            var startup = new List<(string name, string cmd)>();
            foreach (var root in new[] { "HKLM64", "HKLM32", "HKCU" })
                foreach (var key in RunKeys)
                {
                    try
                    {
                        var (hive, view) = RealDeepReg.Map(root);
                        using var b = RegistryKey.OpenBaseKey(hive, view);
                        using var k = b.OpenSubKey(key, false);
                        foreach (var v in k?.GetValueNames() ?? Array.Empty<string>())
                            if (k!.GetValue(v) is string cmd)
                                startup.Add((root + @"\" + key + "|" + v, cmd));
                    }
                    catch (Exception ex) { Diag.Silent("UninstallEngine.Run " + root, ex); }
                }
            var procs = Processes().Where(p => Path.IsPathFullyQualified(p.Image))
                .Select(p => (p.Pid, Path.GetFileNameWithoutExtension(p.Image), p.Image));
            return RelatedTargets.Pick(dir.TrimEnd('\\'), DeepGuard.FolderAllowed(dir, env, true), env.WindowsDir,
                Environment.ProcessPath ?? "", procs,
                sys.Services.Select(s => (s.Name, s.Image)), sys.Tasks.Select(t => (t.Name, t.Command)), startup);
        }
        catch (Exception ex) { Diag.Log("Uninstall", "Warn", "related " + dir, ex); return new(); }
    }

    /// <summary>Stops the given processes, services and scheduled tasks (startup entries are left
    /// alone). Returns how many were stopped.</summary>
    public static int StopRelated(List<RelatedTarget> targets)
    {
        int n = 0;
        foreach (var t in targets ?? new())
        {
            try
            {
                switch (t.Kind)
                {
                    case RelatedKind.Process:
                        using (var p = Process.GetProcessById(t.Pid))
                        {
                            // Only the very process that was found: a reused pid with another image is left alone.
                            var img = "";
                            try { img = p.MainModule?.FileName ?? ""; } catch (Exception) { }
                            if (img.Length > 0 && !string.Equals(img, t.Path, StringComparison.OrdinalIgnoreCase)) break;
                            p.Kill(true);
                            p.WaitForExit(5000);
                            n++;
                        }
                        break;
                    case RelatedKind.Service:
                        if (Hidden("sc.exe", "stop \"" + t.Name + "\"") == 0) n++;
                        break;
                    case RelatedKind.Task:
                        if (Hidden("schtasks.exe", "/End /TN \"" + t.Name + "\"") == 0) n++;
                        break;
                }
            }
            catch (Exception ex) { Diag.Silent("UninstallEngine.Stop " + t.Name, ex); }
        }
        return n;
    }

    private static int Hidden(string exe, string args)
    {
        using var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true });
        if (p == null) return -1;
        if (!p.WaitForExit(30000)) { try { p.Kill(); } catch (Exception) { } return -1; }
        return p.ExitCode;
    }

    // ---------------------------------------------------------------- leftovers

    /// <summary>
    /// The plain leftovers of a removed program: its install folder, its uninstall key if still
    /// there, and the services, tasks and startup entries that ran from its folder. The deep scan
    /// (<see cref="DeepSystem.Scan"/>) adds the rest.
    /// </summary>
    public static List<Leftover> Scan(UninstallEntry e, string dir, LeftoverLevel level, IEnumerable<RelatedTarget>? related = null)
    {
        var list = new List<Leftover>();
        if (e == null || level == LeftoverLevel.None) return list;
        var env = DeepSystem.Env();
        try
        {
            var d = (dir ?? "").Trim().Trim('"').TrimEnd('\\');
            if (d.Length > 0 && Directory.Exists(d) && DeepGuard.FolderAllowed(d, env, true))
            {
                var cat = LeftoverRules.Classify(d);
                list.Add(new Leftover { Kind = LeftoverKind.Folder, Name = Path.GetFileName(d), Path = d, Category = cat,
                    Sure = true, Checked = LeftoverRules.PreTick(true, cat) });
            }
            if (StillThere(e))
                list.Add(new Leftover { Kind = LeftoverKind.Registry, Name = e.KeyName, Path = e.KeyPath,
                    Hive = e.Hive, View = e.View, Category = LeftoverCategory.Program });
            foreach (var r in related ?? Enumerable.Empty<RelatedTarget>())
            {
                switch (r.Kind)
                {
                    case RelatedKind.Service:
                        list.Add(new Leftover { Kind = LeftoverKind.Service, Name = r.Name, Path = r.Path, Category = LeftoverCategory.Program });
                        break;
                    case RelatedKind.Task:
                        list.Add(new Leftover { Kind = LeftoverKind.Task, Name = r.Name, Path = r.Path, Category = LeftoverCategory.Program });
                        break;
                    case RelatedKind.Startup:
                        int cut = r.Name.IndexOf('\\');
                        var (sh, sv) = RealDeepReg.Map(cut > 0 ? r.Name[..cut] : "");
                        list.Add(new Leftover
                        {
                            Kind = LeftoverKind.Startup, Name = r.Name[(cut + 1)..], Path = r.Path,
                            Hive = sh, View = sv, Category = LeftoverCategory.Program,
                        });
                        break;
                }
            }
        }
        catch (Exception ex) { Diag.Log("Uninstall", "Warn", "leftover scan " + e.Name, ex); }
        return list;
    }

    /// <summary>A plain leftover as the deep cleaner's item, so every removal goes through one
    /// guarded, backed-up path.</summary>
    public static DeepItem ToDeep(Leftover l)
    {
        if (l.Deep is DeepItem d) { d.Checked = l.Checked; return d; }
        var root = RealDeepReg.RootOf(l.Hive, l.View);
        return l.Kind switch
        {
            LeftoverKind.Registry => new DeepItem { Kind = DeepKind.Registry, Root = root, Path = l.Path, Checked = l.Checked, Why = DeepWhy.OwnUninstallKey },
            LeftoverKind.Service => new DeepItem { Kind = DeepKind.Service, Name = l.Name, Target = l.Path, Checked = l.Checked, Why = DeepWhy.PointsInto },
            LeftoverKind.Task => new DeepItem { Kind = DeepKind.Task, Name = l.Name, Target = l.Path, Checked = l.Checked, Why = DeepWhy.PointsInto },
            LeftoverKind.Startup => new DeepItem
            {
                Kind = DeepKind.Startup, Root = RealDeepReg.RootOf(l.Hive, l.View),
                Path = l.Name.Split('|')[0], Value = l.Name.Contains('|') ? l.Name[(l.Name.IndexOf('|') + 1)..] : "",
                Target = l.Path, Checked = l.Checked, Why = DeepWhy.PointsInto,
            },
            LeftoverKind.Shortcut => new DeepItem { Kind = DeepKind.Shortcut, Path = l.Path, Checked = l.Checked, Why = DeepWhy.PointsInto },
            _ => new DeepItem { Kind = DeepKind.Folder, Path = l.Path, Checked = l.Checked, Why = DeepWhy.InstallDir },
        };
    }

    /// <summary>Removes the chosen leftovers (backed up first, see <see cref="DeepCleaner.Clean"/>).
    /// Returns how many went, the errors, and the backup folder ("" when nothing was backed up).</summary>
    public static (int Cleaned, List<string> Errors, string BackupDir) Clean(IEnumerable<Leftover> items, string appName)
    {
        try
        {
            var res = DeepCleaner.Clean((items ?? Enumerable.Empty<Leftover>()).Where(l => l.Checked).Select(ToDeep).ToList(), appName);
            return (res.Done.Total, res.Errors, res.BackupDir);
        }
        catch (Exception ex)
        {
            Diag.Log("Uninstall", "Warn", "clean " + appName, ex);
            return (0, new List<string> { Diag.UserReason(ex) }, "");
        }
    }

    /// <summary>Backup folders still waiting for an undo.</summary>
    public static List<string> PendingUndoBackups()
    {
        try { return UninstallUndoStore.List().Select(u => u.Dir).Where(DeepCleaner.IsDeepBackup).ToList(); }
        catch (Exception ex) { Diag.Silent("UninstallEngine.Pending", ex); return new(); }
    }
}
