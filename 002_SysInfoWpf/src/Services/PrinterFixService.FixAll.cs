using System.IO;
using System.Text;
using Microsoft.Win32;
using static SysInfoWpf.Services.PrinterFixAllPlan;

namespace SysInfoWpf.Services;

/// <summary>
/// "Fix all" (PrinterFixAllPlan): the facts read from this machine through the service's readers,
/// each plan step run through the service member that does it, and the undo log of the steps done.
/// </summary>
public static partial class PrinterFixService
{
    private const string PointAndPrintKey = PrinterPolicyKey + @"\PointAndPrint";

    /// <summary>The four RPC / Point and Print values of the shared-printer step, and the value it sets.</summary>
    public static readonly (string Key, string Name, int Value)[] ShareRpcItems =
    {
        (PrintRoot, "RpcAuthnLevelPrivacyEnabled", 0),
        (PointAndPrintKey, "RestrictDriverInstallationToAdministrators", 0),
        (PointAndPrintKey, "NoWarningNoElevationOnInstall", 1),
        (PointAndPrintKey, "UpdatePromptSettings", 2),
    };

    /// <summary>
    /// Services that the LAN-sharing step starts. MpsSvc is the Windows Firewall service, which the
    /// firewall rules of that step need.
    /// </summary>
    private static readonly string[] LanServiceNames = { "LanmanWorkstation", "LanmanServer", "MpsSvc" };

    /// <summary>What one run works on: the queues read with the facts, the drivers offered for
    /// removal, and the undo entries of the steps done.</summary>
    public sealed class FixAllRun
    {
        public List<PrinterQueueInfo> Queues = new();
        /// <summary>
        /// Driver names are compared without regard to case.
        /// </summary>
        public HashSet<string> ApprovedDrivers = new(StringComparer.OrdinalIgnoreCase);
        public List<UndoEntry> Undo = new();
    }

    private static string FixAllUndoFile => Path.Combine(BackupDir, "PrinterFixAllUndo.txt");

    /// <summary>
    /// A CAPT queue here is a local, non-virtual Canon CAPT printer on a USB port or with no port
    /// name.
    /// </summary>
    private static bool IsCaptQueue(PrinterQueueInfo q) => !q.IsVirtual && !q.IsNetwork
        && PrinterFixCore.IsCanonCaptPrinter(q.Name, q.DriverName)
        && (string.IsNullOrWhiteSpace(q.PortName) || q.PortName.StartsWith("USB", StringComparison.OrdinalIgnoreCase));

    /// <summary>LegacyDefaultPrinterMode of the signed-in user ("" when unset).</summary>
    private static string LegacyDefaultMode()
    {
        try
        {
            using var k = OpenUserSubKey(DefaultModeKey, false);
            return Convert.ToString(k?.GetValue("LegacyDefaultPrinterMode")) ?? "";
        }
        catch (Exception ex) { Diag.Silent("Printer.LegacyDefault", ex); return ""; }
    }

    /// <summary>Reads the plan's facts; the run keeps the queues and removable drivers they came from.</summary>
    public static async Task<(Facts Facts, FixAllRun Run)> ReadFixAllFactsAsync()
    {
        // Queues are read once and kept in the run, so the steps act on the same queues the facts
        // counted.
        var run = new FixAllRun { Queues = await GetQueuesAsync() };
        // Only the drivers offered here can be removed later by the UnusedDrivers step.
        run.ApprovedDrivers.UnionWith(await GetRemovableUnusedDriversAsync());
        int crashes = (await GetSpoolerCrashesAsync()).Count;
        // Called with false here. The GhostShares step calls it with true.
        int ghosts = (await CleanGhostConnectionsAsync(false)).Item3.Count;
        var q = run.Queues;
        // The synchronous readers run on the thread pool so the calling thread is not blocked.
        var f = await Task.Run(() =>
        {
            var spooler = GetSpoolerInfo();
            return new Facts
            {
                PausedOrOffline = q.Count(x => !x.IsVirtual && (x.IsPaused || x.WorkOffline)),
                StuckJobs = q.Sum(x => x.Jobs.Count(j => PrinterFixCore.IsStuckJob(j.StatusFlags, j.AgeMinutes))),
                HasCanonCapt = q.Any(IsCaptQueue),
                UsesSharing = UsesPrinterSharing(),
                ShareRpcAlreadySet = ShareRpcSet(),
                AnyNetworkPrinter = q.Any(x => x.IsNetwork),
                DiscoveryServicesDown = PrinterDiscovery.DiscoveryServiceNames.Count(n =>
                {
                    var st = GetServiceState(n);
                    return DiscoveryServiceBroken(st.Item1, st.Item2);
                }),
                GhostShares = ghosts,
                GhostPorts = GetGhostTcpPorts().Count,
                UnusedDrivers = run.ApprovedDrivers.Count,
                RealPrinters = q.Count(x => !x.IsVirtual),
                WindowsManagesDefault = LegacyDefaultMode() != "1",
                MscmsMissing = MscmsMissing(),
                LanServicesDown = LanServicesDown(),
                FirewallSharingOff = FirewallSharingOff(),
                GuestSmbNeeded = GuestSmbNeeded(),
                CsrServers = crashes > 0 ? CsrServerCount() : 0,
                IsolationPolicyOff = GetDriverIsolationPolicy() == 0,
                SpoolerCrashes = crashes,
                SpoolerRunning = spooler.Running,
                SpoolerAutomatic = IsAuto(spooler.StartType),
                RpcRunning = GetServiceState("RpcSs").Item1,
                SpoolFolderOk = SpoolFolderOk(),
                HasDefault = q.Any(x => x.IsDefault),
            };
        });
        return (f, run);
    }

    /// <summary>True when the four values of the shared-printer step already hold the values it sets.</summary>
    public static bool ShareRpcSet() => ShareRpcItems.All(i => RegInt(i.Key, i.Name) == i.Value);

    /// <summary>The plan of the “Sửa lỗi máy in chia sẻ LAN” button: the sharing step of “Fix all”
    /// (with its own why/risk text) and the spooler restart that follows it.</summary>
    public static List<Step> ShareRpcPlan(bool alreadySet) =>
        Build(new Facts { UsesSharing = true, ShareRpcAlreadySet = alreadySet })
            .Where(s => s.Id is StepId.ShareRpc or StepId.RestartSpooler).ToList();

    /// <summary>
    /// The result is ok only when every part is ok. An empty list is ok, with empty text.
    /// </summary>
    private static Tuple<bool, string> Joined(IEnumerable<Tuple<bool, string>> parts)
    {
        var list = parts.ToList();
        return Tuple.Create(list.All(r => r.Item1), string.Join("\n", list.Select(r => (r.Item1 ? "✓ " : "✗ ") + r.Item2)));
    }

    /// <summary>
    /// A null old value is stored as "".
    /// </summary>
    private static void AddUndo(FixAllRun run, string kind, string target, string? old)
        => run.Undo.Add(new UndoEntry { Kind = kind, Target = target, Old = old ?? "" });

    /// <summary>Starts a service, first setting it to Automatic (undo logged) when it is Disabled or <paramref name="auto"/> asks.</summary>
    private static async Task<Tuple<bool, string>> StartServiceLoggedAsync(FixAllRun run, string name, bool auto)
    {
        var old = GetServiceState(name).Item2;
        // A Disabled service is always switched to Automatic first, because a disabled service
        // cannot be started.
        if ((auto && !IsAuto(old)) || IsDisabled(old))
        {
            // An undo entry is written only when ScStartArg recognises the old mode. Otherwise the
            // change stays with no undo.
            if (await SetServiceStartModeAsync(name, "Auto")) { if (ScStartArg(old) != null) AddUndo(run, UndoService, name, old); }
            else return Tuple.Create(false, name + L(": không đặt được Automatic", ": could not set Automatic"));
        }
        return await Task.Run(() => StartServiceWait(name));
    }

    /// <summary>Runs ONE plan step through the service member that does it: (ok, what was done).</summary>
    public static async Task<Tuple<bool, string>> RunFixAllStepAsync(StepId id, FixAllRun run)
    {
        // Virtual and nameless queues are skipped by the queue-state and default-printer steps.
        var real = run.Queues.Where(q => !q.IsVirtual && !string.IsNullOrWhiteSpace(q.Name)).ToList();
        switch (id)
        {
            case StepId.SpoolerService:
            {
                // RPC is started first, because the spooler depends on it. A failure here is
                // reported but does not stop the spooler start.
                var rpc = await Task.Run(() => StartServiceWait("RpcSs"));
                return Joined(new[] { rpc, await StartServiceLoggedAsync(run, "Spooler", true) });
            }
            case StepId.QueueState:
            {
                var parts = new List<Tuple<bool, string>>();
                foreach (var q in real.Where(q => q.IsPaused || q.WorkOffline))
                {
                    parts.Add(await ResumeQueueAsync(q.Name!));
                    // Offline queues are resumed and also set back online.
                    if (q.WorkOffline) parts.Add(await Task.Run(() => TrySetWorkOnline(q.Name!)));
                }
                return Joined(parts);
            }
            case StepId.StuckJobs:
            {
                var parts = new List<Tuple<bool, string>>();
                // Stuck jobs are cancelled in every queue that was read, virtual ones included,
                // using the same test the StuckJobs fact used.
                foreach (var q in run.Queues)
                    foreach (var j in q.Jobs.Where(j => PrinterFixCore.IsStuckJob(j.StatusFlags, j.AgeMinutes)))
                        parts.Add(await CancelJobAsync(q.Name!, j.Id));
                return Joined(parts);
            }
            case StepId.SpoolFolder:
                return await FixSpoolFolderAsync();
            case StepId.Mscms:
            {
                var (ok, text) = await Task.Run(CopyMscmsToDriverFolders);
                return Tuple.Create(ok, text.TrimStart('✓', '✗', ' '));
            }
            case StepId.CanonCapt:
            {
                var r = await FixCanonCaptAsync(run.Queues);
                AddCaptUndo(run, r);
                var lines = r.Fixed.Select(x => "✓ " + x).Concat(r.NotFixed.Select(x => "✗ " + x)).Concat(r.Manual.Select(x => "• " + x));
                // Manual items (•) are listed but do not make the step fail. Only NotFixed entries
                // do.
                return Tuple.Create(r.NotFixed.Count == 0, string.Join("\n", lines));
            }
            case StepId.ShareRpc:
                return await Task.Run(() => SetShareRpc(run));
            case StepId.LanSharing:
            {
                var parts = new List<Tuple<bool, string>>();
                foreach (var n in LanServiceNames) parts.Add(await StartServiceLoggedAsync(run, n, false));
                // The group is named by its resource string so it matches on any Windows display
                // language. Only rules with an Any, Private or Domain profile are enabled.
                var (c, _, e) = await RunPsAsync("Get-NetFirewallRule -Group '@FirewallAPI.dll,-28502' | Where-Object { [string]$_.Profile -match 'Any|Private|Domain' } | Enable-NetFirewallRule", 60000);
                parts.Add(Tuple.Create(c == 0, c == 0 ? L("Đã bật luật tường lửa Chia sẻ tệp & máy in", "Enabled the File and Printer Sharing firewall rules") : Tail(e, 200)));
                return Joined(parts);
            }
            case StepId.GuestSmb:
            {
                var r = await Task.Run(() => SetGuestShareAccess(true));
                // Guest access needs no old value, because its undo simply turns it off again.
                if (r.Item1) AddUndo(run, UndoGuestSmb, "", "");
                return r;
            }
            case StepId.Discovery:
            {
                // Old start modes are logged before the fix, and only for services for which
                // DiscoveryTargetMode returns a mode.
                foreach (var n in PrinterDiscovery.DiscoveryServiceNames)
                {
                    var old = GetServiceState(n).Item2;
                    if (DiscoveryTargetMode(n, old) != null) AddUndo(run, UndoService, n, old);
                }
                var lines = await FixDiscoveryServicesAsync();
                // The step is ok only when every line starts with ✓.
                return Tuple.Create(lines.All(l => l.StartsWith("✓")), string.Join("\n", lines));
            }
            case StepId.GhostShares:
            {
                var r = await CleanGhostConnectionsAsync(true);
                // The backup file is named on the report's last line.
                var last = r.Item2.Split('\n').Last().Trim();
                var file = last.Substring(last.LastIndexOf(": ", StringComparison.Ordinal) + 2);
                if (File.Exists(file)) AddUndo(run, UndoRegFile, file, "");
                return Tuple.Create(r.Item1, r.Item2);
            }
            case StepId.CsrCache:
                return RegFileLogged(run, await ClearCsrCacheAsync());
            case StepId.DriverIsolation:
            {
                var r = ClearDriverIsolationPolicy();
                // Item3 is the old policy value. When it is null there is nothing to restore, so
                // no undo is logged.
                if (r.Item1 && r.Item3 != null) AddUndo(run, UndoIsolationPolicy, IsolationPolicyValue, r.Item3);
                return Tuple.Create(r.Item1, r.Item2);
            }
            case StepId.GhostPorts:
                return RegFileLogged(run, await RemoveGhostTcpPortsAsync());
            case StepId.UnusedDrivers:
            {
                var parts = new List<Tuple<bool, string>>();
                // Drivers are listed again now, but only those approved when the facts were read,
                // and that pass the StaleDriverMonths test, are removed.
                foreach (var d in await GetUnusedPrinterDriversAsync())
                    if (ShouldRemoveDriver(d.Name, d.Version, run.ApprovedDrivers, StaleDriverMonths))
                        parts.Add(await RemovePrinterDriverAsync(d.Name));
                return parts.Count > 0 ? Joined(parts)
                    : Tuple.Create(true, L($"Không gỡ driver nào (driver mới hơn {StaleDriverMonths} tháng được giữ lại)", $"No driver removed (drivers newer than {StaleDriverMonths} months are kept)"));
            }
            case StepId.DefaultPrinter:
            {
                if (run.Queues.Any(q => q.IsDefault))   // as the HasDefault fact reads it
                {
                    // When a default printer exists, the step only turns off Windows' default
                    // management. The old mode ("" when unset) goes into the undo log.
                    var old = LegacyDefaultMode();
                    if (!SetLegacyDefaultPrinterMode())
                        return Tuple.Create(false, L("Không ghi được LegacyDefaultPrinterMode", "Could not write LegacyDefaultPrinterMode"));
                    AddUndo(run, UndoLegacyDefault, "LegacyDefaultPrinterMode", old);
                    return Tuple.Create(true, L("Đã tắt “Windows quản lý máy in mặc định”", "Turned off “Let Windows manage my default printer”"));
                }
                // With no default printer, one of the real queues is picked instead. A null pick
                // means none is ready.
                var pick = PickFallbackDefault(real.Select(q => new QueueCandidate
                {
                    Name = q.Name!, IsNetwork = q.IsNetwork, WorkOffline = q.WorkOffline, IsPaused = q.IsPaused, StatusFlags = q.QueueStatusFlags,
                }));
                return pick == null
                    ? Tuple.Create(false, L("Không có máy in nào sẵn sàng để đặt làm mặc định", "No ready printer to set as default"))
                    : await SetDefaultPrinterAsync(pick);
            }
            case StepId.RestartSpooler:
                return await RestartSpoolerAsync();
            default:
                // An ms-settings: URI opens only through the shell (ShellLaunch.Open takes http/https alone).
                try
                {
                    // The Process object is disposed at once. The settings app is not waited for.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:troubleshoot") { UseShellExecute = true })?.Dispose();
                    return Tuple.Create(true, L("Đã mở Trình khắc phục sự cố của Windows: chọn “Máy in”", "Opened the Windows troubleshooters: pick “Printer”"));
                }
                catch (Exception ex)
                {
                    Diag.Silent("Printer.Troubleshooter", ex);
                    return Tuple.Create(false, L("Không mở được Trình khắc phục sự cố của Windows", "Could not open the Windows troubleshooters"));
                }
        }
    }

    /// <summary>Logs the CAPT step's undo: the Usbportlist backup, and each moved queue as driver|old port.</summary>
    public static void AddCaptUndo(FixAllRun run, CaptFixResult r)
    {
        if (r.UsbPortListBackup != null) AddUndo(run, UndoRegFile, r.UsbPortListBackup, "");
        // Each entry is stored as driver|oldPort. Undo splits at the last '|', so a port name must
        // not contain '|'.
        foreach (var (queue, driver, oldPort) in r.PortChanges)
            AddUndo(run, UndoCaptQueue, queue, driver + "|" + oldPort);
    }

    private static Tuple<bool, string> RegFileLogged(FixAllRun run, Tuple<bool, string, string?> r)
    {
        if (r.Item3 != null) AddUndo(run, UndoRegFile, r.Item3, "");
        return Tuple.Create(r.Item1, r.Item2);
    }

    private static Tuple<bool, string> SetShareRpc(FixAllRun run)
    {
        var parts = new List<Tuple<bool, string>>();
        foreach (var (key, name, value) in ShareRpcItems)
            try
            {
                using var k = Registry.LocalMachine.CreateSubKey(key, true);
                var old = k.GetValue(name);
                k.SetValue(name, value, RegistryValueKind.DWord);
                AddUndo(run, UndoShareRpc, key + "|" + name, old == null ? "<none>" : Convert.ToString(old));
                parts.Add(Tuple.Create(true, name + " = " + value));
            }
            catch (Exception ex) { parts.Add(Tuple.Create(false, name + ": " + ex.Message)); }
        return Joined(parts);
    }

    /// <summary>Adds this run's undo entries to the saved undo log.</summary>
    public static void SaveFixAllUndo(FixAllRun run)
    {
        try
        {
            var old = File.Exists(FixAllUndoFile) ? File.ReadAllText(FixAllUndoFile) : "";
            // The new entries are merged into the saved log, not written over it, so earlier runs
            // stay undoable. A write failure is only logged.
            File.WriteAllText(FixAllUndoFile, MergeUndo(old, run.Undo));
        }
        catch (Exception ex) { Diag.Log("Printer", "Warn", "fix-all undo log: " + Diag.Reason(ex)); }
    }

    /// <summary>Undoes the saved fix-all changes, newest first; the entries whose undo failed stay in the log.</summary>
    public static async Task<Tuple<bool, string>> UndoFixAllAsync()
    {
        // A missing log file counts as empty.
        var entries = ParseUndo(File.Exists(FixAllUndoFile) ? File.ReadAllText(FixAllUndoFile) : "");
        if (entries.Count == 0) return Tuple.Create(false, L("Chưa có gì để hoàn tác.", "Nothing to undo."));
        var ok = new List<bool>();
        var sb = new StringBuilder();
        foreach (var e in entries)
        {
            bool done;
            // An exception counts as a failed undo, and the remaining entries still run.
            try { done = await UndoOneAsync(e); }
            catch (Exception ex) { Diag.Silent("Printer.FixAllUndo", ex); done = false; }
            ok.Add(done);
            sb.AppendLine((done ? "✓ " : "✗ ") + e.Kind + " " + e.Target + (e.Old.Length > 0 ? " → " + e.Old : ""));
        }
        // Only the failed entries are written back, so a retry undoes just those.
        File.WriteAllText(FixAllUndoFile, KeepFailedUndo(entries, ok));
        return Tuple.Create(ok.All(x => x), sb.ToString().TrimEnd());
    }

    private static async Task<bool> UndoOneAsync(UndoEntry e)
    {
        switch (e.Kind)
        {
            case UndoService: return await SetServiceStartModeAsync(e.Target, e.Old);
            case UndoLegacyDefault: return RestoreLegacyDefaultPrinterMode(e.Old);
            case UndoRegFile: return await ImportBackupRegAsync(e.Target);
            case UndoGuestSmb: return SetGuestShareAccess(false).Item1;
            case UndoIsolationPolicy: return RestoreDriverIsolationPolicy(e.Old);
            case UndoCaptQueue:
            {
                var cut = e.Old.LastIndexOf('|');
                // Driver is the text before the last '|' and the old port is the text after it. An
                // entry without '|' fails.
                return cut >= 0 && (await RestoreQueuePortAsync(e.Target, e.Old[..cut], e.Old[(cut + 1)..])).Item1;
            }
            case UndoShareRpc:
            {
                var cut = e.Target.LastIndexOf('|');
                if (cut < 0) return false;
                using var k = Registry.LocalMachine.CreateSubKey(e.Target[..cut], true);
                if (e.Old == "<none>") k.DeleteValue(e.Target[(cut + 1)..], false);
                else k.SetValue(e.Target[(cut + 1)..], int.Parse(e.Old), RegistryValueKind.DWord);
                return true;
            }
            // Unknown kinds fail, so they stay in the log.
            default: return false;
        }
    }
}
