/*
 * Repairs the printing setup and installs printer or scanner drivers. CleanGhostConnectionsAsync
 * compares the current user's saved printer connections in the registry with the printers Windows
 * lists, backs up and deletes the leftovers, then restarts the Spooler. EnablePrintLoggingAsync
 * turns on the print event log and the PrintNotify service. Driver installs run InstallDeviceAsync
 * → InstallPrinterDriverAsync (preflight, one attempt, at most one retry) → InstallOnceAsync,
 * which finds a download link, downloads from each source in turn, checks the file on a held-open
 * handle, runs the package and checks the result. InstallGate lets one attempt run at a time, each
 * in a fresh admin-only folder that is deleted afterwards, and Windows Update is tried when the
 * plan allows it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;
using SysInfoWpf.Services.Printers;
using SysInfoWpf.Services.SoftwareCenter.Install;

namespace SysInfoWpf.Services;

/// <summary>
/// Printer repair tools: ghost shared-printer connections, print logging, plus downloading
/// and installing a printer driver for the detected device (vendor page, then the EVVOVO
/// mirror, then Windows Update). Pure rules come from PrinterSpoolerLogic and PrinterDriverCatalog.
/// </summary>
public static partial class PrinterFixService
{
    /// <summary>
    /// Built from Environment.SystemDirectory on each access, so it names the msiexec in the system
    /// folder instead of a bare file name.
    /// </summary>
    private static string Msiexec => System.IO.Path.Combine(System.Environment.SystemDirectory, "msiexec.exe");

    /// <summary>
    /// The user-scope connection list under HKCU belongs to where the app RUNS - elevated
    /// EVVOVO is a different admin account on a split-token box. Never delete in another
    /// user's hive; say what was NOT done.
    /// </summary>
    public static async Task<Tuple<bool, string, List<string>>> CleanGhostConnectionsAsync(bool apply)
    {
        // A non-null SID here means HKCU is not the signed-in user's hive, so the method returns
        // success with an explanatory note and an empty list, reading and deleting nothing.
        if (OtherInteractiveUserSid() != null)
        {
            return Tuple.Create(true,
                L("• Không kiểm tra máy in chia sẻ “ma”: EVVOVO đang chạy bằng tài khoản admin khác với người đang đăng nhập.",
                  "• Ghost shared printers not checked: EVVOVO is running under a different admin account than the signed-in user."),
                new List<string>());
        }

        // Each subkey under Printers\Connections is one saved connection; a missing key gives an
        // empty array, so the count check below returns early.
        var keys = new List<string>();
        using (var conns = Registry.CurrentUser.OpenSubKey(@"Printers\Connections"))
            keys.AddRange(conns?.GetSubKeyNames() ?? System.Array.Empty<string>());
        if (keys.Count == 0)
            return Tuple.Create(true, L("✓ Không có kết nối máy in chia sẻ nào.", "✓ No shared-printer connections."), new List<string>());

        // Windows' own printer list, one name per line, with a 60-second limit; Item1 is treated
        // as the exit code, Item2 as the output and Item3 as the error text.
        var names = await RunPsAsync("Get-Printer | ForEach-Object { $_.Name }", 60000);
        // Without a reliable installed list every connection would look like a ghost, so any
        // failure stops before the comparison.
        if (names.Item1 != 0)
            return Tuple.Create(false,
                L("✗ Không đọc được danh sách máy in của Windows - không dọn gì. ", "✗ Could not read Windows' printer list - nothing removed. ")
                + Tail(names.Item3, 200), new List<string>());
        // Splitting on both CR and LF with RemoveEmptyEntries handles CRLF output: "A\r\nB\r\n"
        // gives ["A", "B"] with no blank entries, and each name is trimmed.
        var installed = names.Item2.Split(['\r', '\n'], System.StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToList();

        // The keys with no match in the installed list; this same list is returned to the caller
        // in every later branch.
        var ghosts = PrinterSpoolerLogic.GhostConnections(keys, installed);
        if (ghosts.Count == 0)
            return Tuple.Create(true, L($"✓ {keys.Count} kết nối máy in chia sẻ đều hợp lệ - không có máy in “ma”.",
                                        $"✓ All {keys.Count} shared-printer connections are valid - no ghost printers."), ghosts);

        var sb = new StringBuilder(L($"Máy in chia sẻ “ma” (còn trong registry, Windows không liệt kê): {ghosts.Count}\n",
                                     $"Ghost shared printers (in the registry, not listed by Windows): {ghosts.Count}\n"));
        // Key names are shown through ConnectionToUnc so the report reads as share paths, not
        // registry names.
        foreach (var g in ghosts) sb.AppendLine("  • " + PrinterSpoolerLogic.ConnectionToUnc(g));
        // Dry run: with apply false the ghosts are listed and the registry is left unchanged.
        if (!apply) return Tuple.Create(true, sb.ToString().TrimEnd(), ghosts);

        // Never delete without a restorable backup
        Directory.CreateDirectory(BackupDir);
        // A second-resolution timestamp gives each run its own backup; the /y below overwrites if
        // a name repeats within the same second.
        var file = Path.Combine(BackupDir, "PrinterConnections_" + System.DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".reg");
        var exp = await RunCmdAsync("reg export \"HKCU\\Printers\\Connections\" \"" + file + "\" /y", 30000);
        // If the export fails, no deletion is attempted; the ghost list is still returned, with ok
        // false.
        if (exp.Item1 != 0)
            return Tuple.Create(false, L("✗ Không sao lưu được - KHÔNG xóa. ", "✗ Backup failed - nothing removed. ") + Tail(exp.Item3, 200), ghosts);

        // ok becomes false if any single deletion throws, but the loop goes on, so one bad key
        // does not block the others.
        bool ok = true;
        foreach (var g in ghosts)
        {
            // throwOnMissingSubKey is false, so a key that is already gone counts as removed and
            // does not raise an error.
            try { Registry.CurrentUser.DeleteSubKeyTree(@"Printers\Connections\" + g, false); sb.AppendLine(L("✓ Đã gỡ ", "✓ Removed ") + PrinterSpoolerLogic.ConnectionToUnc(g)); }
            catch (System.Exception ex) { ok = false; sb.AppendLine("✗ " + PrinterSpoolerLogic.ConnectionToUnc(g) + ": " + ex.Message); }
        }

        // Restart Spooler so the in-memory cache forgets the ghosts
        var rs = await RestartSpoolerAsync();
        // The Spooler restart is reported, but only the registry deletions decide ok.
        sb.AppendLine((rs.Item1 ? "✓ " : "✗ ") + L("Khởi động lại Spooler: ", "Restart Spooler: ") + rs.Item2);
        // The .reg path comes last so the user can find it and restore by importing that file.
        sb.Append(L("Sao lưu (nhấp đúp để trả lại): ", "Backup (double-click to restore): ") + file);
        return Tuple.Create(ok, sb.ToString(), ghosts);
    }

    /// <summary>Turn on the PrintService/Operational log so "recent errors" has data from now on.</summary>
    public static async Task<Tuple<bool, string>> EnablePrintLoggingAsync()
    {
        // Collects one line per step; the two steps are reported separately even when the first
        // one fails.
        var sb = new StringBuilder();
        // /e:true enables the log
        var wev = await RunCmdAsync("wevtutil sl Microsoft-Windows-PrintService/Operational /e:true", 30000);
        // On failure, stdout and stderr are joined and passed through Tail with 200 to keep the
        // message short.
        sb.AppendLine(wev.Item1 == 0 ? L("✓ Đã bật nhật ký PrintService/Operational - mục “Xem lỗi gần đây” sẽ có lịch sử in từ giờ", "✓ Enabled the PrintService/Operational log - “Recent errors” will have print history from now on")
                                     : L("✗ Không bật được nhật ký in: ", "✗ Could not enable the print log: ") + Tail(wev.Item2 + " " + wev.Item3, 200));
        // Switch events fire through PrintNotify: restore its Windows default (manual start) - if it is
        // still disabled after that, say so instead of claiming success
        var cfgSvc = await RunCmdAsync("sc.exe config PrintNotify start= demand", 30000);
        // StartServiceWait blocks, so it runs through Task.Run to keep this method asynchronous.
        var notifyStart = await Task.Run(() => StartServiceWait("PrintNotify", 15));
        // The failure detail shows the start error first; only when the service did start is the
        // sc.exe output shown, since the config step is then the one that failed.
        sb.Append(cfgSvc.Item1 == 0 && notifyStart.Item1
            ? L("✓ Dịch vụ PrintNotify: chạy khi cần (mặc định của Windows), đang chạy", "✓ PrintNotify service: manual start (Windows default), running")
            : L("✗ PrintNotify: ", "✗ PrintNotify: ") + (notifyStart.Item1 ? Tail(cfgSvc.Item2 + " " + cfgSvc.Item3, 200) : notifyStart.Item2));
        // Overall success needs all three: the log enabled, PrintNotify set to demand start, and
        // the service running.
        return Tuple.Create(wev.Item1 == 0 && cfgSvc.Item1 == 0 && notifyStart.Item1, sb.ToString());
    }

    // One handler for the driver downloads: a fixed User-Agent that does not announce the
    // machine's Windows version, and never follow a redirect.
    private static HttpClient NewDriverHttp()
    {
        // With redirects off, a 3xx response comes back to the caller instead of being followed,
        // so a download never moves to a host that was not checked; no decompression keeps the
        // bytes exactly as served for hashing.
        var http = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.None,
            ConnectTimeout = System.TimeSpan.FromSeconds(30)
        });
        // The whole request may take 30 minutes for large packages, while connecting alone is
        // capped at 30 seconds.
        http.Timeout = System.TimeSpan.FromMinutes(30);
        // TryAddWithoutValidation sets the header exactly as written.
        http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "EVVOVO-Installer/1");
        return http;
    }

    /// <summary>
    /// The per-device driver channel: the catalog driver first, then Windows Update when the
    /// plan allows it (no catalog entry, or the catalog driver failed).
    /// </summary>
    public static async Task<DriverInstallResult> InstallDeviceAsync(PrinterDriver d, DetectedPrinter target,
        System.IProgress<string> progress, System.Threading.CancellationToken ct)
    {
        // A null driver means no catalog entry: res stays null, and ShouldTryWu then decides
        // between returning Unsupported and moving on to Windows Update.
        var res = d != null
            ? await InstallPrinterDriverAsync(d, target, progress, ct).ConfigureAwait(false)
            : null;
        // A hung WU scan must not survive Stop — bail before reporting either.
        if (ct.IsCancellationRequested || !PrinterDriverAutoPlan.ShouldTryWu(target, d != null, res?.Error ?? PrinterDriverError.Unsupported, res?.VerifyFailed ?? false))
            return res ?? new DriverInstallResult { Error = PrinterDriverError.Unsupported,
                Message = L("Danh mục chưa có driver cho thiết bị này.", "The catalog has no driver for this device.") };
        // The fallback notice is shown only when a catalog driver was actually tried and failed.
        if (res != null)
            progress?.Report(L("Driver danh mục không cài được — thử Windows Update…",
                               "The catalog driver could not be installed — trying Windows Update…"));
        var wu = await Printers.PrinterWuDriverService.TryInstallAsync(target, progress, ct).ConfigureAwait(false);
        // The restart note is appended to the Windows Update text used by every result below.
        var wuMsg = wu.Message + (wu.RebootNeeded ? " " + L("Cần khởi động lại máy.", "Restart required.") : "");
        // A Windows Update success wins, but Downloaded still records whether the catalog attempt
        // fetched a file.
        if (wu.Ok)
            return new DriverInstallResult
            {
                Error = PrinterDriverError.None, ViaWindowsUpdate = true, RebootNeeded = wu.RebootNeeded,
                Downloaded = res?.Downloaded ?? false, Message = wuMsg
            };
        // With no catalog attempt, the failure becomes Cancelled if Stop was pressed during the
        // scan, otherwise NoDriverAvailable.
        if (res == null)
            return new DriverInstallResult
            {
                Error = ct.IsCancellationRequested ? PrinterDriverError.Cancelled : PrinterDriverError.NoDriverAvailable,
                ViaWindowsUpdate = true, Message = wuMsg
            };
        // Both channels failed: the catalog result keeps its error and exit code, and the Windows
        // Update message is appended to its text.
        res.Message += " " + L("Windows Update: ", "Windows Update: ") + wuMsg;
        return res;
    }

    /// <summary>
    /// Runs one install attempt, asks the catalog whether that error deserves a retry and of which
    /// kind, does the matching repair or wait, and retries once. For example, a busy Windows
    /// Installer gives WaitMsiThenRetry: wait up to 10 minutes, then run a second InstallOnceAsync.
    /// On final failure the message is rebuilt from both attempts. Telemetry is sent once in
    /// finally, with the final outcome.
    /// </summary>
    public static async Task<DriverInstallResult> InstallPrinterDriverAsync(PrinterDriver d, DetectedPrinter target,
        System.IProgress<string> progress, System.Threading.CancellationToken ct)
    {
        // Declared outside the try so finally sees the last result, or null if an exception came
        // before any result.
        DriverInstallResult res = null;
        // Scanner drivers follow a different path: no spooler preflight and no spooler repair
        // before a retry.
        var scanner = PrinterDriverAutoPlan.ForScanner(d, target);
        try
        {
            // Preflight runs only for an elevated, non-scanner catalog driver; without elevation,
            // InstallOnceAsync returns NotElevated before any work.
            if (d != null && ElevationService.IsElevated && !scanner)
                await PrepareDriverInstallAsync(progress, ct).ConfigureAwait(false);
            res = await InstallOnceAsync(d, target, progress, ct).ConfigureAwait(false);
            // A failed scanner verification is never retried; otherwise RetryAfter maps the error
            // and exit code, together with the catalog service's Fixes, to a retry kind.
            var retry = res.VerifyFailed ? PrinterDriverCatalog.RetryKind.None
                : PrinterDriverCatalog.RetryAfter(res.Error, res.ExitCode, PrinterDriverCatalogService.Fixes);
            // Spooler repairs do not help a scanner: retry it plainly instead.
            if (scanner && retry == PrinterDriverCatalog.RetryKind.RepairThenRetry)
                retry = PrinterDriverCatalog.RetryKind.Retry;
            if (retry == PrinterDriverCatalog.RetryKind.None || ct.IsCancellationRequested)
            {
                // Only an InstallFailed whose exit code IsSignatureBlockExit recognises gets the
                // Windows Update block reason appended.
                if (res.Error == PrinterDriverError.InstallFailed && PrinterDriverCatalog.IsSignatureBlockExit(res.ExitCode))
                    res.Message += " " + GetWuDriverBlockReason();
                return res;
            }
            // Kept because the retry below replaces res, and the final failure text quotes this
            // first error.
            var first = res.Message;
            if (retry == PrinterDriverCatalog.RetryKind.RepairThenRetry)
            {
                progress?.Report(L("Cài lỗi — đang tự sửa (Print Spooler, thành phần in của Windows, mscms.dll, driver cũ cùng tên bị xung đột) rồi cài lại…",
                                   "Install failed — repairing (Print Spooler, Windows print components, mscms.dll, conflicting old driver of the same name), then retrying…"));
                // The driver's INF names are passed so the repair can deal with an old driver of
                // the same name.
                await FixDriverInstallAsync(d.InfDriverNames).ConfigureAwait(false);
            }
            else if (retry == PrinterDriverCatalog.RetryKind.WaitMsiThenRetry)
            {
                progress?.Report(L("Windows Installer đang bận — chờ bản cài khác xong rồi cài lại…",
                                   "Windows Installer is busy — waiting for the other install, then retrying…"));
                // Waits longer here (10 minutes) than the 5-minute preflight wait, since a busy
                // installer already made the first attempt fail.
                await WaitMsiIdleAsync(System.TimeSpan.FromMinutes(10), ct).ConfigureAwait(false);
            }
            else if (res.Error == PrinterDriverError.Network)
                progress?.Report(L("Lỗi mạng — đang thử tải lại…", "Network error — retrying the download…"));
            else
                progress?.Report(L("Cài lỗi — đang thử cài lại…", "Install failed — retrying…"));
            // Saved because the second InstallOnceAsync builds a fresh result object.
            var downloadedBefore = res.Downloaded;
            res = await InstallOnceAsync(d, target, progress, ct).ConfigureAwait(false);
            res.Downloaded |= downloadedBefore;   // first attempt may have downloaded before failing
            // A success after the retry says so in its message; a cancelled retry keeps its own
            // short message.
            if (res.Ok)
                res.Message += " " + L("(đã tự sửa lỗi rồi cài lại)", "(repaired automatically, then retried)");
            else if (res.Error != PrinterDriverError.Cancelled)
            {
                // The rebuilt text names the package, the second error, what was tried and the
                // first error, then adds the Windows Update block reason and a pending-restart
                // note when either applies.
                var wuReason = GetWuDriverBlockReason();
                res.Message = (retry == PrinterDriverCatalog.RetryKind.RepairThenRetry
                                  ? L($"Không cài được {d.Title}: {res.Message} Đã tự sửa Spooler / thành phần in / mscms.dll / driver cũ xung đột và cài lại 1 lần nhưng vẫn lỗi (lần đầu: {first}).",
                                      $"Could not install {d.Title}: {res.Message} Repaired Spooler / print components / mscms.dll / conflicting old driver and retried once, still failing (first try: {first}).")
                                  : L($"Không cài được {d.Title}: {res.Message} Đã thử lại 1 lần nhưng vẫn lỗi (lần đầu: {first}).",
                                      $"Could not install {d.Title}: {res.Message} Retried once, still failing (first try: {first}).")) +
                              (string.IsNullOrWhiteSpace(wuReason) ? "" : " " + wuReason) +
                              (WindowsInstallEnvironment.RebootPendingNow() ? " " + L("Máy đang chờ khởi động lại — cần khởi động lại trước khi cài.", "This PC has a pending restart — restart before installing.") : "") +
                              " " + L("Thử: khởi động lại máy rồi bấm cài lại, hoặc chạy Máy in › Sửa tất cả.",
                                      "Try: restart the PC and install again, or run Printers › Fix all.");
            }
            return res;
        }
        finally
        {
            // One "install attempt": counted after retries, with the final outcome
            if (d != null && res != null && res.Error != PrinterDriverError.Cancelled
                && res.Error != PrinterDriverError.NotElevated)
                AppTelemetryService.TrackPrinterDriver(d.Id, res.Downloaded, res.FromMirror, res.Ok);
        }
    }

    /// <summary>
    /// Cheap, safe preflight before spending the network and time: Spooler on, a missing
    /// mscms.dll restored, and another Windows Installer waited out. Never touches the
    /// driver store here.
    /// </summary>
    private static async Task PrepareDriverInstallAsync(System.IProgress<string> progress, System.Threading.CancellationToken ct)
    {
        // Preflight order: the Spooler is set to start automatically before it is started, so it
        // also comes back after a reboot.
        progress?.Report(L("Đang chuẩn bị (Print Spooler, mscms.dll)…", "Preparing (Print Spooler, mscms.dll)…"));
        await SetSpoolerAutomaticAsync().ConfigureAwait(false);
        await StartSpoolerAsync().ConfigureAwait(false);
        // The copy only runs when mscms.dll is missing, on the thread pool because it blocks.
        if (MscmsMissing())
            await Task.Run(CopyMscmsToDriverFolders).ConfigureAwait(false);
        // The token is passed to WaitMsiIdleAsync so Stop can end the wait.
        if (new WindowsInstallEnvironment().MsiBusy())
        {
            progress?.Report(L("Đang chờ bản cài khác của Windows xong…", "Waiting for another Windows install to finish…"));
            await WaitMsiIdleAsync(System.TimeSpan.FromMinutes(5), ct).ConfigureAwait(false);
        }
    }

    /// <summary>One full attempt: resolve → download (mirror fallback for our own manifest) → verify → package.</summary>
    private static async Task<DriverInstallResult> InstallOnceAsync(PrinterDriver d, DetectedPrinter target,
        System.IProgress<string> progress, System.Threading.CancellationToken ct)
    {
        // A fresh result for each call; InstallPrinterDriverAsync carries Downloaded across
        // attempts itself.
        var res = new DriverInstallResult();
        // Checked before taking the gate: a null driver gives Unsupported and no elevation gives
        // NotElevated, both with the catalog's standard text and without creating a folder.
        if (d == null) { res.Error = PrinterDriverError.Unsupported; res.Message = PrinterDriverCatalog.ErrorText(res.Error); return res; }
        if (!ElevationService.IsElevated) { res.Error = PrinterDriverError.NotElevated; res.Message = PrinterDriverCatalog.ErrorText(res.Error); return res; }

        // Admin-only work folder (an installer in a user-writable folder could be edited
        // before it runs elevated). A random subfolder per attempt, so the retry never
        // collides with its own previous leftovers.
        var work = Path.Combine(AdminWorkDir.Under("printer-driver"), System.Guid.NewGuid().ToString("N"));
        // Local flags that finally and the verify step read after the stages below.
        var downloaded = false;
        var viaInf = false;
        // CurrentCount 0 means another attempt holds InstallGate; the notice appears before the
        // wait so the progress text does not stall silently.
        if (InstallGate.CurrentCount == 0)
            progress?.Report(L("Đang chờ lượt cài driver khác xong…", "Waiting for another driver install to finish…"));
        // This return comes before the try, so the finally that releases the gate does not run for
        // a wait that never took it.
        try { await InstallGate.WaitAsync(ct).ConfigureAwait(false); }
        catch (System.OperationCanceledException) { return Fail(res, PrinterDriverError.Cancelled, "cancel", null); }
        try
        {
            // The parent must be admin-only and the attempt folder newly created; otherwise
            // nothing is downloaded.
            if (!AdminWorkDir.Ensure(Path.GetDirectoryName(work)) || !AdminWorkDir.CreateFresh(work))
                return Fail(res, PrinterDriverError.InstallFailed, "work dir not admin-only: " + work, null);

            // Stage 1: where the vendor file actually lives
            string fileUrl = null;
            // For "direct", the page URL is the file itself, used only if its host is in
            // FileHosts; otherwise fileUrl is empty and only the mirror remains.
            if (d.Resolve != null && d.Resolve.Type == "direct")
                fileUrl = SoftwareCenter.SoftwareCatalogParser.HostAllowed(d.Resolve.Page, d.Resolve.FileHosts) ? d.Resolve.Page : "";
            else if (d.Resolve != null)
            {
                progress?.Report(L("Đang tìm link tải trên trang hãng…", "Finding the download link on the vendor page…"));
                // Page fetches are limited to the vendor page's own host, in IDN form.
                var rh = new List<string> { new System.Uri(d.Resolve.Page).IdnHost };
                var (rc, page) = await PrinterDriverCatalog.GetPageAsync(DriverHttp, d.Resolve.Page, rh, ct).ConfigureAwait(false);
                fileUrl = rc == PrinterDriverError.None
                    ? PrinterDriverCatalog.ExtractResolvedLink(page, d.Resolve.Page, d.Resolve.FileHosts, d.Resolve.Want) : "";
                // One hop when the first page only names the OS-tailored page (ExtractResolvedLink
                // returns "" rather than guessing a wrong-OS link from it)
                var hop = rc == PrinterDriverError.None && fileUrl.Length == 0
                    ? PrinterDriverCatalog.NextResolvePage(page, d.Resolve.Page, d.Resolve.Want) : "";
                // At most one extra page is fetched; a second indirection is not followed.
                if (hop.Length > 0)
                {
                    (rc, page) = await PrinterDriverCatalog.GetPageAsync(DriverHttp, hop, rh, ct).ConfigureAwait(false);
                    fileUrl = rc == PrinterDriverError.None
                        ? PrinterDriverCatalog.ExtractResolvedLink(page, hop, d.Resolve.FileHosts, d.Resolve.Want) : "";
                }
                // No vendor link and no mirror: fail with the page's error, or NoLink when the
                // page loaded but held no usable link.
                if (fileUrl.Length == 0 && d.MirrorUrl.Length == 0)
                    return Fail(res, rc == PrinterDriverError.None ? PrinterDriverError.NoLink : rc, "resolve " + d.Id, null);
            }
            // zip_inf packages are saved as .zip and every other Kind as .exe, under a fixed name
            // inside the attempt folder.
            var ext = d.Kind == "zip_inf" ? ".zip" : ".exe";
            var file = Path.Combine(work, "driver" + ext);

            // Stage 2: download from each source in turn, moving on only when the error allows it
            var err = PrinterDriverError.NoLink;
            // Sources gives the ordered candidates from the driver and the resolved link, each
            // with its own headers and a flag that marks the mirror.
            foreach (var (url, headers, mirror) in PrinterDriverCatalog.Sources(d, fileUrl))
            {
                progress?.Report(mirror ? L("Tải từ máy chủ EVVOVO (dự phòng)…", "Downloading from the EVVOVO server (fallback)…")
                                        : L("Đang tải driver từ trang hãng…", "Downloading the driver from the vendor…"));
                // A partial file from the previous source is removed first; an IOException here is
                // ignored.
                try { File.Delete(file); } catch (IOException) { }
                // p is a fraction: 0.42 is shown as 42%.
                var dlProgress = new System.Progress<double>(p => progress?.Report(L($"Đang tải… {p * 100:0}%", $"Downloading… {p * 100:0}%")));
                // PinApplies decides whether d.Size is enforced for this source; 0 is passed
                // otherwise.
                err = await PrinterDriverCatalog.DownloadAsync(DriverHttp, url, headers, file,
                    PrinterDriverCatalog.PinApplies(d, mirror) ? d.Size : 0, dlProgress, ct).ConfigureAwait(false);
                Diag.Log("PrinterDriver", "Info", $"download {d.Id} {(mirror ? "mirror" : "vendor")} {url}: {err}");
                res.FromMirror = mirror;   // set BEFORE gates so the "bad file" counter sees the right channel
                // Stops on success, or on an error that ShouldTryMirror rejects; err then holds
                // the last source's result.
                if (err == PrinterDriverError.None || !PrinterDriverCatalog.ShouldTryMirror(err)) break;
            }
            // downloaded is set only here; finally copies it into res even when a later stage
            // fails.
            if (err != PrinterDriverError.None) return Fail(res, err, "download " + d.Id, null);
            downloaded = true;

            // Stage 3: verify size+sha256 + signature.
            // One shared read handle for hashing, the gates, and the launch: nothing can swap
            // the file between verification and execution.
            progress?.Report(L("Đang kiểm tra chữ ký và mã SHA-256…", "Checking signature and SHA-256…"));
            using (var locked = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Lowercase hex of the SHA-256 over the whole stream, for comparison with the
                // catalog value.
                var sha = Convert.ToHexString(SHA256.HashData(locked)).ToLowerInvariant();
                // The signature is read only when the driver requires a signer; sig is null
                // otherwise.
                var sig = d.NeedsSigner ? new WindowsInstallHost().CheckSignature(file) : null;
                // CheckFile compares hash, length and signer with the catalog entry; FromMirror is
                // passed with them.
                err = PrinterDriverCatalog.CheckFile(d, sha, locked.Length, sig, res.FromMirror);
                if (err != PrinterDriverError.None)
                {
                    Diag.Log("PrinterDriver", "Warn", $"gate {d.Id}: {err} sha={sha} signer={sig?.Subject}");
                    return Fail(res, err, "gate " + d.Id, null);
                }

                // Stage 4: package-specific install command
                var step = await RunPackageAsync(d, file, locked, work, progress, ct).ConfigureAwait(false);
                if (step.Err != PrinterDriverError.None) return Fail(res, step.Err, "package " + d.Id, null);
                // RunPackageAsync marks special outcomes: int.MinValue means cancelled and
                // int.MinValue + 1 means the InteractiveTimeout limit was hit.
                if (step.Code == int.MinValue) return Fail(res, PrinterDriverError.Cancelled, "cancel", null);
                if (step.Code == int.MinValue + 1) return Fail(res, PrinterDriverError.InstallFailed, "timeout",
                    L($"Bộ cài chạy quá {InteractiveTimeout.TotalMinutes:0} phút — đã dừng.", $"The installer ran longer than {InteractiveTimeout.TotalMinutes:0} minutes — stopped."));
                // A non-null InfDir means the package yielded INF files; pnputil adds them and its
                // exit code replaces the step's.
                if (step.InfDir != null)
                {
                    viaInf = true;
                    progress?.Report(L("Đang nạp driver vào Windows (pnputil)…", "Adding the driver to Windows (pnputil)…"));
                    step.Code = await PnpAddDriverAsync(d.Id, step.InfDir).ConfigureAwait(false);
                    if (step.Code == 259)
                    {
                        // STILL_ACTIVE from the helper is treated as success
                        step.Code = 0;
                    }
                }
                // RebootCode decides which codes mean success with a restart needed; such codes do
                // not fail the attempt.
                res.RebootNeeded = PrinterInstallerSniff.RebootCode(step.Code);
                if (step.Code != 0 && !res.RebootNeeded)
                {
                    // Set only on this path, so RetryAfter and IsSignatureBlockExit see real
                    // installer exit codes.
                    res.ExitCode = step.Code;   // carries the exit code into RetryAfter
                    return Fail(res, PrinterDriverError.InstallFailed,
                        (viaInf ? "pnputil " : "exe exit ") + step.Code, InstallExitText(step.Code));
                }
            }
            // Scanners get an extra check after the installer runs.
            if (PrinterDriverAutoPlan.ForScanner(d, target))
            {
                progress?.Report(L("Đang quét lại thiết bị và kiểm tra máy scan…", "Re-scanning devices and checking the scanner…"));
                // Problem code 28 after a device rescan means the driver is still absent;
                // VerifyFailed stops the retry and lets InstallDeviceAsync move on to Windows
                // Update.
                if (await ScanDevicesAndReadProblemAsync(target?.PnpId).ConfigureAwait(false) == 28)
                {
                    res.VerifyFailed = true;
                    return Fail(res, PrinterDriverError.InstallFailed, "verify code 28",
                        L("Đã chạy bộ cài " + d.Title + " nhưng máy scan vẫn chưa có driver (Code 28).",
                          "Ran the " + d.Title + " installer but the scanner still has no driver (Code 28)."));
                }
            }
            // extra text always goes into the message; a failed attach only fails INF packages,
            // since an exe installer may add its driver in its own way.
            var (attached, extra) = await AttachDriverAsync(d, target).ConfigureAwait(false);
            // An INF package that pnputil accepted but that left no printer driver behind has not worked
            if (!attached && viaInf)
                return Fail(res, PrinterDriverError.InstallFailed, "verify printer driver", extra);

            // Success text names the source channel and adds the attach note and a restart note
            // when they apply.
            res.Error = PrinterDriverError.None;
            var src = res.FromMirror ? L("nguồn: máy chủ EVVOVO", "source: EVVOVO server") : L("nguồn: trang hãng", "source: vendor");
            res.Message = L($"Đã cài {d.Title} ({src}).", $"Installed {d.Title} ({src}).")
                          + (extra.Length > 0 ? " " + extra : "")
                          + (res.RebootNeeded ? " " + L("Cần khởi động lại máy.", "Restart required.") : "");
            Diag.Log("PrinterDriver", "Info", $"installed {d.Id} mirror={res.FromMirror} reboot={res.RebootNeeded}");
            return res;
        }
        catch (System.OperationCanceledException) { return Fail(res, PrinterDriverError.Cancelled, "cancel", null); }
        catch (System.Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
                                              || ex is HttpRequestException || ex is Win32Exception)
        {
            // Only I/O, access, HTTP and Win32 errors become InstallFailed with the exception
            // text; other exception types propagate, and finally still runs.
            Diag.Log("PrinterDriver", "Warn", $"install {d.Id}: {Diag.Reason(ex)}", ex);
            return Fail(res, PrinterDriverError.InstallFailed, ex.Message, L("Lỗi: ", "Error: ") + ex.Message);
        }
        finally
        {
            // Runs on every exit after the gate is taken, so Downloaded is recorded, the folder
            // removed and the gate released even on failure.
            res.Downloaded = downloaded;
            DeleteWorkDir(work);
            InstallGate.Release();
        }
    }

    /// <summary>
    /// Deletes the attempt folder with up to three tries two seconds apart, then sweeps sibling
    /// folders created more than a day ago. Errors are logged through Diag.Silent or ignored, never
    /// thrown, since this runs inside InstallOnceAsync's finally.
    /// </summary>
    private static void DeleteWorkDir(string work)
    {
        for (var n = 0; n < 3; n++)
        {
            // break runs after a successful delete or when the folder is already gone; a catch
            // moves on to the next try.
            try { if (Directory.Exists(work)) Directory.Delete(work, recursive: true); break; }
            catch (System.Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // An installer may still hold the file once its process is gone for a beat
                if (n == 2) Diag.Silent("PrinterDriver.Cleanup", ex);
                else System.Threading.Thread.Sleep(2000);
            }
        }
        // workdir is ours and admin-owned: expire abandoned ones older than a day
        try
        {
            // The sweep covers every attempt folder under the shared parent, including ones left
            // by runs that ended early.
            var parent = Path.GetDirectoryName(work);
            if (!Directory.Exists(parent)) return;   // listing a just-deleted parent would crash here
            // Folders created over 24 hours ago are removed one by one; a failed delete is ignored
            // so one locked folder does not stop the sweep.
            foreach (var dir in Directory.EnumerateDirectories(parent))
                if (Directory.GetCreationTimeUtc(dir) < System.DateTime.UtcNow.AddDays(-1))
                    try { Directory.Delete(dir, recursive: true); } catch (System.Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
        }
        catch (System.Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { Diag.Silent("PrinterDriver.Cleanup", ex); }
    }

}
