/*
 * Defines the plain data types that printer diagnosis, repair and driver installs pass around, and
 * the steps that run a downloaded driver package. RunPackageAsync either extracts a bundle to find
 * its INF folder or hands an installer to RunFamilyAsync, which tries quiet switches first and
 * then the vendor's window. Every launch ends in RunInstallerAsync, which reserves int.MinValue
 * for the user's Cancel and int.MinValue+1 (-2147483647) for a timeout, so callers can tell these
 * from real exit codes. Device and driver work goes through pnputil or PowerShell scripts whose
 * tagged output lines ExitLine parses. AttachDriverAsync registers a driver name and then binds or
 * creates a queue through AttachQueueAsync.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using SysInfoWpf.Services.Printers;

namespace SysInfoWpf.Services;

public static partial class PrinterFixService
{
    #region Messages + elevated script plumbing

    static readonly object _userSidLock = new();
    /// <summary>
    /// How long WSD pairing is given: four minutes.
    /// </summary>
    public static readonly TimeSpan WsdPairTimeout = TimeSpan.FromMinutes(4);

    /// <summary>
    /// Registry triples of relative key path, value name and integer value: guest access turned on
    /// (1) in both the service and policy keys, and security signing not required (0).
    /// </summary>
    public static readonly (string Key, string Name, int Value)[] GuestShareItems =
    {
        ("SYSTEM\\CurrentControlSet\\Services\\LanmanWorkstation\\Parameters", "AllowInsecureGuestAuth", 1),
        ("SOFTWARE\\Policies\\Microsoft\\Windows\\LanmanWorkstation", "AllowInsecureGuestAuth", 1),
        ("SYSTEM\\CurrentControlSet\\Services\\LanmanWorkstation\\Parameters", "RequireSecuritySignature", 0),
    };

    /// <summary>
    /// Service names, given by their short service names, that scanning relies on.
    /// </summary>
    public static readonly string[] ScannerDependencyServices = { "RpcSs", "PlugPlay", "ShellHWDetection" };

    /// <summary>
    /// One HttpClient, built once by NewDriverHttp and shared by every driver download for the life
    /// of the process.
    /// </summary>
    static readonly HttpClient DriverHttp = NewDriverHttp();
    /// <summary>
    /// A semaphore with one permit, so only one holder at a time can pass it.
    /// </summary>
    static readonly SemaphoreSlim InstallGate = new(1, 1);
    /// <summary>
    /// The silent-install limit (15 min) is shorter than the interactive one (20 min), because a
    /// window can sit waiting for a person.
    /// </summary>
    static readonly TimeSpan SilentTimeout = TimeSpan.FromMinutes(15);
    static readonly TimeSpan InteractiveTimeout = TimeSpan.FromMinutes(20);

    /// <summary>
    /// Result of a CAPT repair pass: lists of what was fixed, not fixed or left to the user, plus
    /// each queue moved to a new port with its old port.
    /// </summary>
    public sealed class CaptFixResult
    {
        public bool NeedSpoolerRestart;
        public bool Found;
        public string? UsbPortListBackup;
        public List<string> Fixed = new();
        public List<string> NotFixed = new();
        public List<string> Manual = new();
        public List<(string Queue, string Driver, string OldPort)> PortChanges = new();
    }

    /// <summary>
    /// One print queue as diagnosis sees it, with its status flags and the jobs waiting in it.
    /// </summary>
    public sealed class PrinterQueueInfo
    {
        public string? Name;
        public bool IsDefault;
        public int QueueStatusFlags;
        public bool WorkOffline;
        public bool IsPaused;
        public bool IsVirtual;
        public bool IsNetwork;
        public bool IsLocal;
        public string DriverName = "";
        public string PortName = "";
        public List<PrinterJobInfo> Jobs = new();
    }

    public sealed class PrinterJobInfo
    {
        public int Id;
        public int StatusFlags;
        public DateTime Submitted;
        public double AgeMinutes;
        public string DocumentName = "";
    }

    /// <summary>
    /// A port's address, protocol and SNMP settings; Found stays false when the port could not be
    /// read.
    /// </summary>
    public sealed class PrinterPortInfo
    {
        public bool IsWsd;
        public int PortNumber;
        public int Protocol;
        public bool SnmpEnabled;
        public bool Found;
        public string Name = "";
        public string HostAddress = "";
    }

    public sealed class SpoolerInfo
    {
        public bool Running;
        public string StartType = "";
        /// <summary>
        /// Starts at -1, a value no real file count can take, until something fills it in.
        /// </summary>
        public int SpoolFileCount = -1;
    }

    public sealed class PrinterDriverInfo
    {
        public bool InUse;
        public string Name = "";
        public string Environment = "";
        public string Version = "";
    }

    public sealed class PrinterEventEntry
    {
        public DateTime Time;
        public int EventId;
        public string Source = "";
        public string MessageVn = "";
        public string RawMessage = "";
    }

    /// <summary>
    /// Everything gathered for one printer's diagnosis, with the issues found from it.
    /// </summary>
    public sealed class PrinterDiagnosis
    {
        public PrinterQueueInfo? Queue;
        public SpoolerInfo? Spooler;
        public PrinterPortInfo? Port;
        public PrinterDiscovery.DiscoveryResult? Discovery;
        public bool NoDefaultPrinterAnywhere;
        public List<PrinterFixCore.PrinterIssue> Issues = new();
    }

    sealed class WmiPrinterRow
    {
        public bool IsDefault;
        public bool WorkOffline;
        public bool IsNetwork;
        public bool IsLocal;
        public int PrinterState;
        public string DriverName = "";
        public string PortName = "";
    }

    /// <summary>
    /// Data read once and reused across several diagnoses: the queue list, the spooler state and a
    /// pair of nullable firewall flags.
    /// </summary>
    public sealed class DiagnoseShared
    {
        public List<PrinterQueueInfo>? Queues;
        public SpoolerInfo? Spooler;
        public Tuple<bool?, bool?>? Firewall;
    }

    /// <summary>
    /// What a network printer install needs: the IP, the protocols to try, the planned driver, and
    /// progress/cancel hooks; IppPath defaults to "/ipp/print".
    /// </summary>
    public sealed class NetInstallRequest
    {
        public bool Raw9100;
        public bool Ipp631;
        public bool Lpd515;
        public bool Wsd;
        public PrinterNetScanLogic.DriverPlan? Plan;
        public IProgress<string>? Progress;
        public CancellationToken Cancel;
        public string Ip = "";
        public string Manufacturer = "";
        public string Model = "";
        public string IppPath = "/ipp/print";
        public string QueueName = "";
    }

    public sealed class NetInstallResult
    {
        public bool Ok;
        public bool NeedVendorDriver;
        public bool WuBlocked;
        public bool ViaWsd;
        public bool Canceled;
        public string QueueName = "";
        public string DriverUsed = "";
        public string Message = "";
    }

    public sealed class CrashAnalysis
    {
        public PrinterSpoolerLogic.Component? Culprit;
        /// <summary>
        /// True only when a culprit was named, it is not built in, and it is a print processor or a
        /// port monitor; a null culprit gives false.
        /// </summary>
        public bool CanIsolate => Culprit != null && !Culprit.BuiltIn &&
            (Culprit.Kind == PrinterSpoolerLogic.PartKind.PrintProcessor || Culprit.Kind == PrinterSpoolerLogic.PartKind.PortMonitor);
        public List<PrinterSpoolerLogic.Crash> Crashes = new();
        public List<PrinterSpoolerLogic.Component> ThirdParty = new();
        public string Report = "";
    }

    public sealed class DriverInstallResult
    {
        public bool FromMirror;
        public bool Downloaded;
        public bool RebootNeeded;
        public int ExitCode;
        public bool VerifyFailed;
        public bool ViaWindowsUpdate;
        /// <summary>
        /// Error starts at InstallFailed, so a result reads as Ok only once a step sets Error to
        /// None.
        /// </summary>
        public bool Ok => Error == PrinterDriverError.None;
        public PrinterDriverError Error = PrinterDriverError.InstallFailed;
        public string Message = "";
    }

    /// <summary>
    /// Outcome of one package run: an exit code or sentinel, the extracted INF folder if any, and
    /// an error.
    /// </summary>
    sealed class PackageStep
    {
        public int Code;
        public string? InfDir;
        public PrinterDriverError Err;
    }

    #endregion

    #region Network installer/verify

    /// <summary>
    /// Runs one downloaded driver package. <see cref="PackageStep.Code"/> carries the installer's exit code
    /// (<see cref="int.MinValue"/> = cancelled, <see cref="int.MinValue"/>+1 = timed out); a bundle that
    /// holds an INF is extracted and its folder returned in <see cref="PackageStep.InfDir"/>.
    /// </summary>
    static async Task<PackageStep> RunPackageAsync(PrinterDriver d, string file, FileStream locked, string work,
        IProgress<string>? progress, CancellationToken ct)
    {
        // Every bundle is extracted into the "x" subfolder of the work folder.
        var step = new PackageStep();
        string dir = Path.Combine(work, "x");
        // Catalog kinds that carry an INF are extracted, not run; any other kind falls through to
        // be launched as an installer.
        if (d.Kind == "zip_inf" || d.Kind == "exe_sfx_inf")
        {
            Directory.CreateDirectory(dir);
            progress?.Report(L("Đang giải nén gói driver…", "Extracting the driver package…"));
            step.Err = PrinterDriverCatalog.ExtractZip(file, dir);
            if (step.Err == PrinterDriverError.UnsafeArchive && d.Kind == "exe_sfx_inf")   // not a Zip — a plain SFX
            {
                // Catalog arguments with a {dir} placeholder win: "-x {dir}" becomes "-x
                // <work>\x". Without one, arguments come from sniffing the file's family, and null
                // means no known way to extract it.
                string? args = d.SilentArgs.Contains("{dir}")
                    ? d.SilentArgs.Replace("{dir}", dir)
                    : PrinterInstallerSniff.SfxExtractArgs(PrinterInstallerSniff.Detect(locked), dir);
                if (args == null) { step.Err = PrinterDriverError.Unsupported; return step; }      //   nothing to run it with
                step.Code = await RunInstallerAsync(file, args, work, SilentTimeout, ct).ConfigureAwait(false);
                // Err is set to None and the sentinel stays in Code, so the caller reads the
                // cancel or timeout from Code, not as an extraction error.
                if (step.Code is int.MinValue or -2147483647) { step.Err = PrinterDriverError.None; return step; }   //   cancelled / timed out
                // The extractor's own exit code is dropped (Code 0), and success is judged only by
                // whether an INF landed in the folder.
                step.Code = 0; step.Err = HasInf(dir) ? PrinterDriverError.None : PrinterDriverError.NoInf;
            }
            // InfDir is set only on success, so a null InfDir with an error tells the caller there
            // is nothing to add.
            if (step.Err == PrinterDriverError.None) step.InfDir = dir;
            return step;
        }
        // A catalog-pinned silent switch beats a file sniff.
        if (d.SilentArgs.Length > 0)
        {
            step.Code = await RunSilentThenInteractiveAsync((file, d.SilentArgs), (file, ""), work, progress, ct).ConfigureAwait(false);
            return step;
        }
        // Sniffs the open stream to find the installer's family, such as MSI or a kind of
        // self-extractor.
        PrinterInstallerSniff.Family fam = PrinterInstallerSniff.Detect(locked);
        Diag.Log("PrinterDriver", "Info", $"sniff {d.Id}: {fam}");
        if (PrinterInstallerSniff.IsSfx(fam))
        {
            Directory.CreateDirectory(dir);
            progress?.Report(L("Đang giải nén gói driver…", "Extracting the driver package…"));
            bool extracted;
            if (fam == PrinterInstallerSniff.Family.ZipSfx)
            {
                var unzip = PrinterDriverCatalog.ExtractZip(file, dir);
                // NoInf still counts as extracted, because the folder is then searched for an
                // inner installer.
                extracted = unzip == PrinterDriverError.None || unzip == PrinterDriverError.NoInf;
            }
            else
            {
                int ext = await RunInstallerAsync(file, PrinterInstallerSniff.SfxExtractArgs(fam, dir),
                    work, SilentTimeout, ct).ConfigureAwait(false);
                if (ext == int.MinValue) { step.Code = ext; return step; }                            // the user's Cancel
                // Only a failed extract when the folder is really empty and the extractor did not time out.
                if (ext != -2147483647 && !Directory.EnumerateFileSystemEntries(dir).Any()) { step.Code = ext; return step; }
                // Any non-zero exit, including a timeout that left files behind, leaves extracted
                // false, so neither the INF check nor the inner search runs.
                extracted = ext == 0;
            }
            // If the folder holds an INF, the caller adds it through pnputil; nothing is run here.
            if (extracted && HasInf(dir)) { step.InfDir = dir; return step; }   //   the ordinary bundle
            // No bundled .inf → find the installer inside the folder and run that.
            string? inner = extracted ? PrinterInstallerSniff.FindInnerInstaller(Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)
                    .Select(f => Path.GetRelativePath(dir, f))) : null;
            // An inner installer found in the extracted tree is run in its place.
            if (inner != null)
            {
                string innerPath = Path.Combine(dir, inner);
                var innerFam = PrinterInstallerSniff.Detect(innerPath);
                // A nested self-extractor is run as Unknown instead of being extracted again, so
                // extraction never goes more than one level deep.
                if (PrinterInstallerSniff.IsSfx(innerFam)) innerFam = PrinterInstallerSniff.Family.Unknown;
                Diag.Log("PrinterDriver", "Info", $"sniff inner {d.Id}: {inner} {innerFam}");
                // The inner installer runs from its own folder, so files it looks for beside
                // itself are found.
                step.Code = await RunFamilyAsync(innerFam, innerPath, Path.GetDirectoryName(innerPath), progress, ct).ConfigureAwait(false);
                return step;
            }
            // With no inner installer the outer file itself is run below as Unknown.
            fam = PrinterInstallerSniff.Family.Unknown;
        }
        if (fam == PrinterInstallerSniff.Family.Msi)
        {
            // Copy the buffered payload to `driver.msi` so the installer engine sees an .msi name.
            string msi = Path.Combine(work, "driver.msi");
            // FileMode.CreateNew throws if driver.msi already exists in the work folder, so an old
            // file is never overwritten.
            await using (var dst = new FileStream(msi, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // Rewinds before copying and again afterwards, so a later reader of the shared
                // stream starts at byte 0.
                locked.Position = 0;
                await locked.CopyToAsync(dst, ct).ConfigureAwait(false);
            }
            locked.Position = 0;
            // Held open with FileShare.Read while the installer runs: others can read the copy but
            // cannot open it for writing.
            await using var reopen = new FileStream(msi, FileMode.Open, FileAccess.Read, FileShare.Read);
            step.Code = await RunFamilyAsync(fam, msi, work, progress, ct).ConfigureAwait(false);
        }
        else step.Code = await RunFamilyAsync(fam, file, work, progress, ct).ConfigureAwait(false);
        return step;
    }

    /// <summary>Whether a folder holds an INF somewhere under it (the bundled case of an extract).</summary>
    static bool HasInf(string dir) => Directory.Exists(dir) && Directory.EnumerateFiles(dir, "*.inf", SearchOption.AllDirectories).Any();

    /// <summary>
    /// Runs an installer by its sniffed <see cref="PrinterInstallerSniff.Family"/>: quiet switches first —
    /// escalating to the vendor's own window when that attempt fails.
    /// </summary>
    static Task<int> RunFamilyAsync(PrinterInstallerSniff.Family fam, string file, string? workDir,
        IProgress<string>? progress, CancellationToken ct)
    {
        (string Exe, string Args)? silent = PrinterInstallerSniff.Silent(fam, file, Msiexec);
        (string Exe, string Args) ui = PrinterInstallerSniff.Interactive(fam, file, Msiexec);
        // A family with no quiet switches goes straight to the vendor's window.
        if (silent == null) return RunInteractiveAsync(ui, workDir, progress, ct);
        progress?.Report(L("Đang cài driver (chạy ngầm, " + PrinterInstallerSniff.Name(fam) + ")…",
            "Installing the driver (silent, " + PrinterInstallerSniff.Name(fam) + ")…"));
        return RunSilentThenInteractiveAsync(silent.Value, ui, workDir, progress, ct);
    }

    /// <summary>Quiet attempt; if it dies on a code the interactive window resolves better, show the window.</summary>
    static async Task<int> RunSilentThenInteractiveAsync((string Exe, string Args) silent, (string Exe, string Args) ui,
        string? workDir, IProgress<string>? progress, CancellationToken ct)
    {
        progress?.Report(L("Đang cài driver (chạy ngầm)…", "Installing the driver (silent)…"));
        // Each attempt gets its own timeout; the shared token also cancels it.
        int code = await RunInstallerAsync(silent.Exe, silent.Args, workDir, SilentTimeout, ct).ConfigureAwait(false);
        Diag.Log("PrinterDriver", "Info", "silent exit " + code);
        // Only exit codes that RetryInteractive accepts lead to the window; any other code,
        // success included, is returned as is.
        if (!PrinterInstallerSniff.RetryInteractive(code)) return code;
        progress?.Report(code == -2147483647
            ? L("Cài ngầm treo quá hạn — mở bộ cài có giao diện…", "Silent install timed out — opening the installer window…")
            : L($"Cài ngầm không thành công (mã {code}) — mở bộ cài có giao diện…", $"Silent install failed (code {code}) — opening the installer window…"));
        // Passes null progress so the window's generic message does not replace the reason just
        // reported.
        return await RunInteractiveAsync(ui, workDir, null, ct).ConfigureAwait(false);
    }

    // Shown while the vendor's own window is in front; the 20-minute timeout is the safety net for a window nobody answers.
    static Task<int> RunInteractiveAsync((string Exe, string Args) ui, string? workDir, IProgress<string>? progress,
        CancellationToken ct)
    {
        progress?.Report(L("Đã mở bộ cài của hãng — bấm theo hướng dẫn trên bộ cài.", "Vendor installer opened — follow its steps."));
        // Uses the 20-minute limit, not the 15-minute silent one.
        return RunInstallerAsync(ui.Exe, ui.Args, workDir, InteractiveTimeout, ct);
    }

    /// <summary>
    /// Adds every INF under <paramref name="dir"/> to the driver store with `pnputil /add-driver /subdirs /install`
    /// and returns the exit code it printed (-1 when none was found).
    /// </summary>
    static async Task<int> PnpAddDriverAsync(string id, string dir)
    {
        (int code, string? outp, var _) = await RunPsAsync(
            "$pn = Join-Path $env:SystemRoot 'Sysnative\\pnputil.exe'; if (-not (Test-Path $pn)) { $pn = Join-Path $env:SystemRoot 'System32\\pnputil.exe' }\n" +
            "$o = & $pn /add-driver (Join-Path " + PsQ(dir) + " '*.inf') /subdirs /install 2>&1 | Out-String\n" +
            "Write-Output $o; Write-Output ('EXIT:' + $LASTEXITCODE)", 600_000).ConfigureAwait(false);
        // -1 when the script printed no EXIT: line, for example when PowerShell itself failed
        // before the last line.
        int rc = ExitLine(outp);
        Diag.Log("PrinterDriver", "Info", $"pnputil {id}: exit {rc} {Tail(outp ?? "", 400)}");
        return rc;
    }

    // The last `EXIT:<code>` line a tagged script printed — -1 when absent / not numeric
    // (so a caller can tell "I didn't get an exit code" from a real one).
    static int ExitLine(string? outp, string tag = "EXIT:") =>
        int.TryParse((outp ?? "").Split('\n').Select(l => l.Trim())
            .LastOrDefault(l => l.StartsWith(tag, StringComparison.Ordinal))?[tag.Length..], out int rc) ? rc : -1;

    /// <summary>
    /// `pnputil /scan-devices` (the system-wide rescan), then read the device's Device Manager
    /// problem code about 3 s after the scan. -1 when the id is unusable or no code was read.
    /// </summary>
    static async Task<int> ScanDevicesAndReadProblemAsync(string instanceId)
    {
        // The instance id is pasted into script text, so ids with quotes, backticks or line breaks
        // are refused and the script only rescans.
        bool idOk = !string.IsNullOrWhiteSpace(instanceId) && instanceId.IndexOfAny(new[] { '"', '\'', '`', '\r', '\n' }) < 0;
        (int _, string? outp, var _) = await RunPsAsync(
            "$pn = Join-Path $env:SystemRoot 'Sysnative\\pnputil.exe'; if (-not (Test-Path $pn)) { $pn = Join-Path $env:SystemRoot 'System32\\pnputil.exe' }\n" +
            "& $pn /scan-devices 2>&1 | Out-Null\n" +
            (idOk
                ? "Start-Sleep -Seconds 3\n$d = Get-PnpDevice -InstanceId " + PsQ(instanceId) + " -ErrorAction SilentlyContinue\n" +
                  "if ($d) { Write-Output ('CM:' + [int]$d.ConfigManagerErrorCode) }\n"
                : "") +
            "'END'", 180_000).ConfigureAwait(false);
        // ConfigManagerErrorCode 0 means Device Manager reports no problem. With an unusable id no
        // CM: line is asked for, so -1 is returned without parsing.
        int rc = idOk ? ExitLine(outp, "CM:") : -1;
        Diag.Log("PrinterDriver", "Info", $"scanner verify {instanceId}: CM {rc}");
        return rc;
    }

    /// <summary>
    /// Removes the device (`pnputil /remove-device`) and rescans, so Windows enumerates it fresh.
    /// Returns (ok, message).
    /// </summary>
    public static async Task<Tuple<bool, string>> ResetPnpDeviceAsync(string instanceId)
    {
        // Removing a device needs an elevated process; otherwise the catalog's NotElevated text is
        // returned.
        if (!ElevationService.IsElevated)
            return Tuple.Create(false, PrinterDriverCatalog.ErrorText(PrinterDriverError.NotElevated));
        // Same character filter as the scan, since the id goes into the script as text.
        if (string.IsNullOrWhiteSpace(instanceId) || instanceId.IndexOfAny(new[] { '"', '\'', '`', '\r', '\n' }) >= 0)
            return Tuple.Create(false, L("Mã thiết bị không hợp lệ.", "Invalid device ID."));
        (int _, string? outp, var _) = await RunPsAsync(
            "$pn = Join-Path $env:SystemRoot 'Sysnative\\pnputil.exe'; if (-not (Test-Path $pn)) { $pn = Join-Path $env:SystemRoot 'System32\\pnputil.exe' }\n" +
            "$o = & $pn /remove-device " + PsQ(instanceId) + " 2>&1 | Out-String; $r = $LASTEXITCODE\n" +
            "$o += & $pn /scan-devices 2>&1 | Out-String\n" +
            "Write-Output $o; Write-Output ('EXIT:' + $r)", 180_000).ConfigureAwait(false);
        // Parses the same way ExitLine does; [5..] cuts the five-character "EXIT:" tag. The script
        // saves $r before the rescan, so this is the remove-device exit code.
        int rc = int.TryParse((outp ?? "").Split('\n').Select(l => l.Trim())
            .LastOrDefault(l => l.StartsWith("EXIT:", StringComparison.Ordinal))?[5..], out int v) ? v : -1;
        Diag.Log("PrinterDriver", "Info", $"reset device {instanceId}: exit {rc} {Tail(outp ?? "", 400)}");
        // 3010 is the Windows code for success with a restart needed, so it counts as success like
        // 0.
        return rc is 0 or 3010
            ? Tuple.Create(true, L("Đã gỡ và quét lại thiết bị.", "Removed and re-scanned the device."))
            : Tuple.Create(false, L($"Gỡ / quét lại thiết bị không thành công (mã {rc}).", $"Could not remove / re-scan the device (code {rc})."));
    }

    /// <summary>
    /// A user-facing line for an installer exit code: the printer-fix catalog's text when it has one,
    /// otherwise the generic causes kept here — the cause plus what to do next.
    /// </summary>
    static string InstallExitText(int code)
    {
        // X8 shows negative codes in two's complement: -1 becomes 0xFFFFFFFF and 1603 becomes
        // 0x00000643.
        string hex = "0x" + code.ToString("X8");
        // A catalog rule wins over the built-in texts below, but only when it has both languages;
        // its hint is added only if the hint also has both.
        PrinterFixRule? rule = PrinterDriverCatalog.FixFor(PrinterDriverCatalogService.Fixes, code);
        if (rule != null && rule.Vi.Length > 0 && rule.En.Length > 0)
            return L(rule.Vi, rule.En) + (rule.HintVi.Length > 0 && rule.HintEn.Length > 0 ? " " + L(rule.HintVi, rule.HintEn) : "") + " (" + hex + ")";
        // 1618 means another Windows Installer session holds the engine; 1602 and 1223 are both
        // cancellations.
        if (code == 1618) return L("Windows Installer đang bận với bản cài khác (mã 1618).", "Windows Installer is busy with another install (code 1618).");
        if (code == 1602 || code == 1223) return L($"Bộ cài bị huỷ (mã {code}).", $"The installer was cancelled (code {code}).");
        if (code == 1603) return L("Bộ cài lỗi nghiêm trọng (mã 1603) — thường do driver cũ xung đột hoặc máy đang chờ khởi động lại.", "Fatal installer error (code 1603) — usually a conflicting old driver or a pending restart.");
        if (code == 5) return L("Bị từ chối quyền khi cài (mã 5).", "Access denied during install (code 5).");
        // Signature or policy blocks are checked after the fixed codes, and anything left gets the
        // generic text with decimal and hex.
        if (PrinterDriverCatalog.IsSignatureBlockExit(code))
            return L("Windows chặn driver (chữ ký / chính sách, mã " + hex + ").", "Windows blocked the driver (signature / policy, code " + hex + ").");
        return L($"Bộ cài thoát mã {code} ({hex}).", $"Installer exited with code {code} ({hex}).");
    }

    /// <summary>Wait (bounded) for the Windows Installer engine to be free again.</summary>
    static async Task<bool> WaitMsiIdleAsync(TimeSpan max, CancellationToken ct)
    {
        var env = new WindowsInstallEnvironment();
        // The deadline uses UTC so clock changes cannot stretch or cut it.
        DateTime until = DateTime.UtcNow + max;
        while (env.MsiBusy())
        {
            // Gives up with false at the deadline or on cancel; a cancel during the 3-second delay
            // instead throws OperationCanceledException from Task.Delay.
            if (DateTime.UtcNow > until || ct.IsCancellationRequested) return false;
            await Task.Delay(3000, ct).ConfigureAwait(false);
        }
        // Returns true at once when the engine is already free.
        return true;
    }

    static DriverInstallResult Fail(DriverInstallResult r, PrinterDriverError e, string log, string? message = null)
    {
        // Without a message the catalog's text for the error is used; the same instance is
        // returned so callers can write "return Fail(...)".
        r.Error = e; r.Message = message ?? PrinterDriverCatalog.ErrorText(e);
        Diag.Log("PrinterDriver", "Info", "fail: " + e + " " + log);
        return r;
    }

    /// <summary>
    /// Runs an installer and waits, honouring the shared cancellation token and the timeout. On Cancel or
    /// timeout the child is killed and a code no caller mistakes for a driver exit is returned.
    /// </summary>
    static async Task<int> RunInstallerAsync(string file, string? args, string? workDir, TimeSpan timeout, CancellationToken ct)
    {
        // An already-cancelled token returns the Cancel sentinel without starting anything.
        if (ct.IsCancellationRequested) return int.MinValue;
        // Launched through the shell, so no output is captured and the exit code is the only
        // result.
        var psi = new ProcessStartInfo(file, args ?? "") { UseShellExecute = true, WorkingDirectory = workDir };
        using Process? p = Process.Start(psi);
        // Process.Start returns null when no new process was started; -1 then stands for that.
        if (p == null) return -1;
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        try { await p.WaitForExitAsync(cts.Token).ConfigureAwait(false); return p.ExitCode; }
        catch (OperationCanceledException)
        {
            // Kill(true) ends the whole process tree; errors when the process has already exited
            // or cannot be killed are ignored.
            try { p.Kill(true); } catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
            return ct.IsCancellationRequested ? int.MinValue : -2147483647;   // user's Cancel vs our own timeout
        }
    }

    /// <summary>Registers one of the catalog's INF driver names as a printer driver, then binds the queue to it.</summary>
    static async Task<(bool, string)> AttachDriverAsync(PrinterDriver d, DetectedPrinter? t)
    {
        // When the plan attaches no queue, success is returned with an empty message.
        if (!PrinterDriverAutoPlan.AttachesQueue(d, t)) return (true, "");
        // The script tries the INF names in order, adds each if not yet registered, prints
        // OK:<name> for the first that works, then stops. With names "A","B" where "A" fails, it
        // prints OK:B and drv becomes "B".
        string drv = (await RunPsAsync("$names = @(" + string.Join(",", d.InfDriverNames.Select(PsQ)) + ")\n" +
            "foreach ($n in $names) { try { if (-not (Get-PrinterDriver -Name $n -ErrorAction SilentlyContinue)) { Add-PrinterDriver -Name $n -ErrorAction Stop }; Write-Output ('OK:' + $n); break } catch { } }\n'END'", 240_000)
            .ConfigureAwait(false)).Item2?.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("OK:", StringComparison.Ordinal))?[3..].Trim() ?? "";
        // No OK: line means no name could be registered.
        if (drv.Length == 0)
            return (false, L("Chưa đăng ký được tên driver máy in (Add-PrinterDriver).",
                "Could not register the printer driver name (Add-PrinterDriver)."));
        // The driver is now registered, so the result is success even if the queue binding below
        // reports a problem in its message.
        string msg = await AttachQueueAsync(drv, t).ConfigureAwait(false);
        return (true, msg);
    }

    /// <summary>Bind the live queue of a detected printer to its installed driver.</summary>
    static async Task<string> AttachQueueAsync(string drv, DetectedPrinter? t)
    {
        // With no detected printer, only the registered driver is reported.
        if (t == null) return L("Driver “" + drv + "” đã sẵn sàng.", "Driver “" + drv + "” is ready.");
        if (t.QueueName.Length > 0)
        {
            // The names are compared without case, and a queue already on this driver is left
            // alone.
            if (string.Equals(t.CurrentDriver, drv, StringComparison.OrdinalIgnoreCase))
                return L("Máy in “" + t.QueueName + "” đã dùng driver này.", "Printer “" + t.QueueName + "” already uses this driver.");
            (int rc, string? o, string? e) = await RunPsAsync("Set-Printer -Name " + PsQ(t.QueueName) + " -DriverName " + PsQ(drv) + "\n'ok'", 120_000).ConfigureAwait(false);
            // On failure the error stream is shown when it has text, otherwise the output, cut
            // down by Tail to 200.
            return rc == 0 ? L("Đã gắn driver vào máy in “" + t.QueueName + "”.", "Driver attached to printer “" + t.QueueName + "”.")
                           : (L($"Chưa gắn được driver vào “{t.QueueName}”: ", $"Could not attach the driver to “{t.QueueName}”: ") + Tail(e.Length > 0 ? e : o, 200));
        }
        // A network printer with no queue yet gets a new queue through the network install, with
        // IPP turned off and the plan pinned to the driver just registered.
        if (t.Ip.Length > 0 && (t.Raw9100 || t.Lpd515))
        {
            // Name the queue the same way the manual IP path does, off the live existing-queue list.
            var queues = await GetExistingQueuesForNetScanAsync().ConfigureAwait(false);
            return (await InstallNetworkPrinterAsync(new NetInstallRequest
            {
                Ip = t.Ip, Manufacturer = t.Brand, Model = t.Model,
                Raw9100 = t.Raw9100, Ipp631 = false, Lpd515 = t.Lpd515, Wsd = t.Wsd, IppPath = t.IppPath,
                QueueName = PrinterNetScanLogic.QueueName(t.Brand, t.Model, t.Ip, queues.Select(q => q.Name)),
                Plan = new PrinterNetScanLogic.DriverPlan { Kind = PrinterNetScanLogic.DriverPlanKind.Installed, InstalledMatches = new List<string> { drv }, Label = drv },
            }).ConfigureAwait(false)).Message;
        }
        // Otherwise only the driver is staged, for a USB printer that Windows sets up when it is
        // connected.
        return L("Driver “" + drv + "” đã sẵn sàng — Windows tự tạo máy in khi cắm USB.",
            "Driver “" + drv + "” is ready — Windows creates the printer when USB is connected.");
    }

    #endregion
}
