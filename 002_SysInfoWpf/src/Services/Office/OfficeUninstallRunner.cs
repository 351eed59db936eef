/*
 * Runs an Office removal request from start to finish. It refuses to act without confirmation,
 * re-reads the installed Office, and stops if any Office app is open. Otherwise it executes the
 * plan from OfficeUninstallLogic in three fixed groups: one ODT /configure run covering every
 * Microsoft item, then each registered uninstaller, then each Store package through PowerShell.
 * Every external run goes through RunStep, which records the exit code and reboot need and keeps
 * only the first error. If anything was attempted, it re-reads the PC to fill Remaining, and in
 * deep mode with no error and nothing left it lets a host that also implements
 * IOfficeLeftoverCleaner clean leftovers.
 */
using System.IO;
using System.Text;

namespace SysInfoWpf.Services.Office;

/// <summary>
/// Chạy việc GỠ Office:
///   1. Đọc lại máy. Đang mở app Office  → dừng, bắt lưu bài trước
///   2. Bản của Microsoft            → gỡ bằng ODT  /configure remove:
///   3. còn lại (EXE)                   → chạy bộ gỡ đã đăng ký, kiểm chữ ký Microsoft khi cần
///   4. Microsoft Store (MSIX)       → Remove-AppxPackage
///   5. Đọc lại máy → báo các sản phẩm vẫn còn.
///      Chỉ khi chọn "Gỡ sạch", không lỗi và không còn sản phẩm nào: dọn phần còn sót
///      (nếu máy chủ hỗ trợ dọn).
///
/// Quy tắc: Chưa xác nhận → dừng, không động vào máy.
/// </summary>
public sealed class OfficeUninstallRunner
{
    private readonly IOfficeInventoryReader _inventory;
    private readonly IOdtProvider _odt;
    private readonly IOfficeUninstallHost _host;
    /// <summary>
    /// Passed with _system32 to ParseUninstallString, which decides whether a registered uninstall
    /// string may be run; a null result makes the item a logged skip.
    /// </summary>
    private readonly IReadOnlyList<string> _allowedRoots;
    private readonly string _system32;
    private readonly string _powershell;

    public OfficeUninstallRunner(IOfficeInventoryReader inventory, IOdtProvider odt, IOfficeUninstallHost host,
                                 IReadOnlyList<string> allowedRoots, string system32)
    {
        _inventory = inventory;
        _odt = odt;
        _host = host;
        _allowedRoots = allowedRoots;
        _system32 = system32;
        // Store removal always starts this exact path under the given system32 folder, never a
        // powershell.exe found elsewhere.
        _powershell = Path.Combine(system32, "WindowsPowerShell", "v1.0", "powershell.exe");
    }

    public async Task<OfficeUninstallResult> RunAsync(OfficeUninstallRequest request, IProgress<OfficeUninstallProgress>? progress, CancellationToken ct)
    {
        var result = new OfficeUninstallResult();
        var log = new StringBuilder();

        // Tech text reaches the shared log only when non-empty, so plain status messages are shown
        // but not logged.
        void Report(OfficeUninstallStage st, string vi, string en, string tech = "")
        {
            if (tech.Length > 0) log.AppendLine(tech);
            progress?.Report(new OfficeUninstallProgress { Stage = st, DetailVi = vi, DetailEn = en, TechLine = tech });
        }
        // Keeps the first error: if result.Error is already set, err is ignored but the stage and
        // messages are still reported. It also copies the log into TechLog so early returns carry
        // what was logged so far.
        OfficeUninstallResult Done(OfficeErrorCode err, OfficeUninstallStage st, string vi, string en)
        {
            if (result.Error == OfficeErrorCode.None) result.Error = err;
            Report(st, vi, en);
            result.TechLog = log.ToString();
            return result;
        }

        // A null or unconfirmed request returns before the inventory is read, so nothing on the PC
        // is touched.
        if (request is null || !request.UserConfirmed)
            return Done(OfficeErrorCode.Cancelled, OfficeUninstallStage.Cancelled,
                "Chưa xác nhận gỡ. Không thay đổi gì.",
                "Removal not confirmed. Nothing was changed.");

        if (request.Mode == OfficeUninstallMode.DeepOfficial && !request.DeepConfirmed)
            return Done(OfficeErrorCode.Cancelled, OfficeUninstallStage.Cancelled,
                "Gỡ sạch cần xác nhận riêng (đã sao lưu dữ liệu). Không thay đổi gì.",
                "Deep removal needs a separate confirmation (data backed up). Nothing was changed.");

        // Null entries are dropped; if none remain the run fails as InvalidConfig rather than
        // Cancelled.
        var selected = request.Products.Where(p => p is not null).ToList();
        if (selected.Count == 0)
            return Done(OfficeErrorCode.InvalidConfig, OfficeUninstallStage.Failed,
                "Chưa chọn sản phẩm Office nào để gỡ.",
                "No Office product selected for removal.");

        // ---- 1) Đọc lại máy + kiểm tra app đang mở --------------------------------
        Report(OfficeUninstallStage.CheckOffice, "Đang đọc Office trên máy", "Reading Office on this PC");
        OfficeInventory inv = _inventory.ReadInventory();
        Report(OfficeUninstallStage.CheckRunningApps, "Đang kiểm tra ứng dụng Office đang mở", "Checking for open Office apps");
        // A null inventory does not block the run; only a non-empty RunningApps list stops it,
        // naming each app in both languages.
        if (inv?.RunningApps is { Count: > 0 } apps)
            return Done(OfficeErrorCode.OfficeAppsRunning, OfficeUninstallStage.Failed,
                "Đang mở: " + string.Join(", ", apps) + ". Hãy lưu bài và tự đóng các ứng dụng này rồi thử lại.",
                "Still open: " + string.Join(", ", apps) + ". Save your work, close these apps, then try again.");

        // ---- 2) Lập kế hoạch  riêng ODT (Microsoft) / MSIX Store / EXE ----------
        IReadOnlyList<OfficeUninstallPlanItem> plan = OfficeUninstallLogic.Plan(request.Mode, selected);
        var attempted = new List<OfficeInstalledProduct>();

        try
        {
            // NotSupported items are only logged and never added to attempted, so they do not
            // trigger the leftover check.
            foreach (var skip in plan.Where(i => i.Method == OfficeUninstallMethod.NotSupported))
                log.AppendLine($"skip (NotSupported): {skip.Product.Source} {skip.Product.Id}");

            // ============================== A) ODT (Microsoft) ==============================
            var odtItems = plan.Where(i => i.Method == OfficeUninstallMethod.OdtRemove).Select(i => i.Product).ToList();
            // All ODT items share one XML and one tool run, so a single exit code covers them all.
            if (odtItems.Count > 0)
            {
                ct.ThrowIfCancellationRequested();
                Report(OfficeUninstallStage.PrepareTool, "Đang chuẩn bị công cụ gỡ của Microsoft", "Preparing Microsoft's removal tool");
                string workDir = string.IsNullOrWhiteSpace(request.WorkDir)
                    ? Path.Combine(Path.GetTempPath(), "EVVOVO", "OfficeUninstall") : request.WorkDir;
                Directory.CreateDirectory(workDir);

                var odtProgress = new Progress<OfficeProgress>(p =>
                    Report(OfficeUninstallStage.PrepareTool,
                           "Đang tải và kiểm tra công cụ gỡ của Microsoft",
                           "Downloading and checking Microsoft's removal tool", p.TechLine ?? ""));
                string odtExe = await _odt.EnsureOdtAsync(workDir, odtProgress, ct).ConfigureAwait(false);
                // An empty path or missing file returns at once, so EXE and Store items are not
                // tried and no leftover check runs.
                if (string.IsNullOrWhiteSpace(odtExe) || !File.Exists(odtExe))
                    return Done(OfficeErrorCode.BadFile, OfficeUninstallStage.Failed,
                        "Không tải được công cụ gỡ của Microsoft.",
                        "Could not download Microsoft's removal tool.");

                string xmlPath = Path.Combine(workDir, "evvovo-remove.xml");
                // UTF8Encoding(false) writes no byte-order mark; the deep flag is passed so the
                // XML reflects the chosen mode.
                File.WriteAllText(xmlPath, OfficeUninstallLogic.BuildRemoveXml(odtItems, request.Mode == OfficeUninstallMode.DeepOfficial), new UTF8Encoding(false));

                ct.ThrowIfCancellationRequested();
                Report(OfficeUninstallStage.Uninstalling, "Đang gỡ Office", "Removing Office",
                       "ODT /configure remove: " + string.Join(",", odtItems.Select(p => p.Id)));
                // Items are recorded before the run, so even a failing tool still leads to the
                // leftover check.
                attempted.AddRange(odtItems);
                await RunStep(odtExe, new[] { "/configure", xmlPath }, OfficeErrorCode.OdtFailed, result, log).ConfigureAwait(false);
            }

            // ============================== B) bản từ EXE (Visio/Project...) ==============================
            foreach (var item in plan.Where(i => i.Method == OfficeUninstallMethod.RegisteredUninstaller))
            {
                ct.ThrowIfCancellationRequested();
                // A null command means the string was not accepted; the item is skipped without
                // setting any error.
                OfficeUninstallCommand cmd = OfficeUninstallLogic.ParseUninstallString(item.Product.UninstallString, _allowedRoots, _system32);
                if (cmd is null)
                {
                    log.AppendLine($"skip (unsafe uninstall string): {item.Product.Id}");
                    continue;
                }
                // An unsigned file sets BadSignature only if no earlier error exists, then the
                // loop moves on to the next item.
                if (cmd.NeedsMicrosoftSignature && !_host.IsMicrosoftSigned(cmd.FileName))
                {
                    log.AppendLine($"skip (not Microsoft-signed): {cmd.FileName}");
                    if (result.Error == OfficeErrorCode.None) result.Error = OfficeErrorCode.BadSignature;
                    continue;
                }

                Report(OfficeUninstallStage.Uninstalling, "Đang gỡ " + item.Product.DisplayName, "Removing " + item.Product.DisplayName,
                       cmd.FileName + " " + string.Join(" ", cmd.Args));
                attempted.Add(item.Product);
                // Failures of registered uninstallers map to Unknown, unlike the OdtFailed code
                // used for the ODT run.
                await RunStep(cmd.FileName, cmd.Args, OfficeErrorCode.Unknown, result, log).ConfigureAwait(false);
            }

            // ============================== C) Store (MSIX) Remove-AppxPackage ==============================
            foreach (var item in plan.Where(i => i.Method == OfficeUninstallMethod.StoreUninstall))
            {
                ct.ThrowIfCancellationRequested();
                Report(OfficeUninstallStage.Uninstalling, "Đang gỡ " + item.Product.DisplayName + " (Microsoft Store)",
                       "Removing " + item.Product.DisplayName + " (Microsoft Store)",
                       "Remove-AppxPackage " + OfficeUninstallLogic.StorePackageName(item.Product.Id));
                attempted.Add(item.Product);
                // Store failures also map to Unknown. Store and EXE items are handled one at a
                // time, each with its own exit code.
                await RunStep(_powershell, OfficeUninstallLogic.StoreRemoveArgs(item.Product.Id), OfficeErrorCode.Unknown, result, log).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Hủy  giữ nguyên các bước đã xong
            result.Error = OfficeErrorCode.Cancelled;
            // Unlike the other handlers, this overwrites any earlier error. The leftover check
            // below still runs if something was attempted, but the final summary message is
            // skipped.
            Report(OfficeUninstallStage.Cancelled, "Đã huỷ. Các bước đã chạy xong vẫn giữ nguyên kết quả.", "Cancelled. Steps that already finished keep their result.");
        }
        catch (OfficeException ex)
        {
            // The exception's Tech text is preferred for the log, falling back to MessageEn; the
            // reported stage follows the exception's own code.
            log.AppendLine($"odt: {ex.Code}: {ex.Tech ?? ex.MessageEn}");
            if (result.Error == OfficeErrorCode.None) result.Error = ex.Code;
            Report(ex.Code == OfficeErrorCode.Cancelled ? OfficeUninstallStage.Cancelled : OfficeUninstallStage.Failed, ex.MessageVi, ex.MessageEn);
        }
        catch (ArgumentException ax)
        {
            // No progress message is sent here; the argument failure shows only in the log and the
            // error code.
            log.AppendLine("config: " + ax.Message);
            if (result.Error == OfficeErrorCode.None) result.Error = OfficeErrorCode.InvalidConfig;
        }

        // ---- 6) Đọc lại  xem còn sót không ----------------------------------------
        if (attempted.Count > 0)
        {
            Report(OfficeUninstallStage.CheckLeftovers, "Đang đọc lại máy để tìm phần còn sót", "Re-reading the PC for leftovers");
            OfficeInventory after;
            // A throwing inventory read is turned into an inventory carrying the message, so the
            // result is still returned.
            try { after = _inventory.ReadInventory(); }
            catch (Exception ex) { after = new OfficeInventory { Error = ex.Message }; }
            if (after is null || !string.IsNullOrEmpty(after.Error))
                log.AppendLine("leftover check failed: " + after?.Error);
            // Remaining is computed even when the re-read failed or is null; the failure shows
            // only as the log line above.
            result.Remaining = OfficeUninstallLogic.Remaining(attempted, after);

            // Gỡ sạch khi không lỗi và KHÔNG còn sản phẩm nào thì dọn phần còn sót nếu
            // máy chủ hỗ trợ dọn. Lỗi dọn không làm hỏng kết quả gỡ.
            bool cleanable = request.Mode == OfficeUninstallMode.DeepOfficial
                && result.Error == OfficeErrorCode.None
                && after is not null
                && string.IsNullOrEmpty(after.Error)
                && after.Products.Count == 0;
            // Example: DeepOfficial, no error, a successful re-read and zero products gives
            // cleanable true. Even then, cleaning happens only if the host also implements
            // IOfficeLeftoverCleaner.
            if (cleanable && _host is IOfficeLeftoverCleaner cleaner)
            {
                Report(OfficeUninstallStage.CheckLeftovers, "Đang dọn phần còn sót của Office và shortcut", "Cleaning Office leftovers and shortcuts");
                try
                {
                    var (removed, notRemoved) = cleaner.CleanOfficeLeftovers();
                    result.LeftoversRemoved = removed;
                    // A null list of failed items becomes empty so the Count below cannot throw.
                    result.LeftoversFailed = notRemoved ?? Array.Empty<string>();
                    log.AppendLine($"leftovers cleaned={removed} failed={result.LeftoversFailed.Count}");
                    foreach (var f in result.LeftoversFailed) log.AppendLine("  clean failed: " + f);
                }
                catch (Exception ex)
                {
                    // Lỗi dọn chỉ ghi log  không đổi báo cáo "Đã gỡ xong".
                    log.AppendLine("leftover clean error: " + ex.Message);
                }
            }
        }

        // Set by RunStep from any step's exit code, even when that step's other results were fine.
        if (result.RebootRequired)
            Report(OfficeUninstallStage.RebootRequired, "Cần khởi động lại máy để hoàn tất gỡ.", "Restart the PC to finish removal.");

        // Refreshed here so the returned log includes the leftover and cleanup lines.
        result.TechLog = log.ToString();

        // Cancelled returns without a summary message, since the cancel handler already reported
        // one.
        if (result.Error == OfficeErrorCode.Cancelled)
            return result;

        // Reached when every item was a NotSupported or unaccepted-string skip. A signature skip
        // instead sets BadSignature and falls to the next branch.
        if (attempted.Count == 0 && result.Error == OfficeErrorCode.None)
        {
            result.Error = OfficeErrorCode.InvalidConfig;
            Report(OfficeUninstallStage.Failed, "Không gỡ tự động được mục nào. Hãy tự gỡ trong Cài đặt > Ứng dụng > Ứng dụng đã cài.", "Nothing could be removed automatically. Remove it yourself in Settings > Apps > Installed apps.");
        }
        else if (result.Error != OfficeErrorCode.None)
            Report(OfficeUninstallStage.Failed, "Gỡ chưa thành công hết. Xem danh sách còn sót.", "Removal did not fully succeed. See what is left.");
        else if (result.Remaining.Count > 0)
            Report(OfficeUninstallStage.Done, "Bộ gỡ đã chạy xong nhưng vẫn còn sản phẩm trên máy.", "The uninstaller finished but some products are still on this PC.");
        else
            Report(OfficeUninstallStage.Done, "Đã gỡ xong.", "Removal finished.");
        return result;
    }

    /// <summary>
    /// Shared by all three groups. ExitCode is overwritten on each call, so it holds the last
    /// tool's code while Error holds the first failure.
    /// </summary>
    private async Task RunStep(string file, IReadOnlyList<string> args, OfficeErrorCode onFail, OfficeUninstallResult result, StringBuilder log)
    {
        int code = await _host.RunHiddenAsync(file, args).ConfigureAwait(false);
        // Marks that at least one external tool returned an exit code, whatever that code means.
        result.ToolFinished = true;
        result.ExitCode = code;
        log.AppendLine($"exit {code}: {Path.GetFileName(file)}");
        // Whether a code counts as success and whether it needs a restart are decided entirely by
        // ExitMeaning.
        var (ok, needsReboot) = OfficeUninstallLogic.ExitMeaning(code);
        if (needsReboot) result.RebootRequired = true;
        if (!ok && result.Error == OfficeErrorCode.None) result.Error = onFail;
    }
}
