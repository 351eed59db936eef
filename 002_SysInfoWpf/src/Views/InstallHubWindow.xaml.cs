/*
 * Runs the install hub's queue of uninstall, winget and direct-download jobs for AppItem entries,
 * and checks each one after it runs. ConfirmRemove queues the selected installed items as removals
 * and calls RunQueue when nothing is running. WingetTry and RunDirect run one item's installer on
 * the thread pool. Each uses a CancellationTokenSource linked to ItemToken and kept in _wingetCts
 * or _directCts while it runs. FinishItem counts the item as done, re-reads its installed state,
 * applies post-install settings, clears _running and repaints. StopItem sets _stopAsked and
 * cancels _itemStop; ItemStopped and ItemToken read that state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using SysInfoWpf.Services;
using SysInfoWpf.Services.SoftwareCenter;
using SysInfoWpf.Services.SoftwareCenter.Install;

namespace SysInfoWpf.Views
{
    internal sealed partial class InstallHubWindow : Window
    {
        /// <summary>
        /// Returns early when CanNewPc rejects, with tell: true. Otherwise it navigates to the
        /// "*newpc" view first, then asks _newPc, if set, to take the pending profile.
        /// </summary>
        private void OneClickNewPc() { if (!CanNewPc(tell: true)) return; GoNav("*newpc"); _newPc?.TakePendingProfile(); }

        private void ConfirmRemove()
        {
            // Only items that are selected, selectable and currently installed can be removed;
            // others are ignored silently.
            var removable = AllItems().Where(a => a.Selected && a.Selectable && a.IsInstalled).ToList();
            // Does nothing on an empty selection or while LoadBlocks is true, so no dialog is
            // shown.
            if (removable.Count == 0 || LoadBlocks) return;
            if (BlockedByOffice()) return;

            var names = string.Join("\n", removable.Select(a => "• " + a.Name));
            // Both language versions embed the count and the bullet list; L picks the text to
            // show.
            string msg = L($"Gỡ {removable.Count} ứng dụng:\n{names}\n\nEVVOVO thử gỡ tự động (im lặng) trước; không được thì mở trình gỡ của chính phần mềm. Gỡ xong, EVVOVO quét thư mục, khóa registry và lối tắt còn sót để bạn chọn xoá (thư mục vào Thùng rác, registry được sao lưu .reg). Nếu không tự gỡ được, EVVOVO mở Cài đặt > Ứng dụng để bạn gỡ tay.",
                $"Uninstall {removable.Count} apps:\n{names}\n\nEVVOVO tries a silent uninstall first; if that fails it opens the app's own uninstaller. Afterwards EVVOVO scans for leftover folders, registry keys and shortcuts for you to delete (folders go to the Recycle Bin, registry keys are backed up as .reg). If it cannot uninstall, EVVOVO opens Settings > Apps so you can remove it by hand.");
            // Any answer other than Yes, including closing the dialog, leaves every item
            // untouched.
            if (AppDialog.Show(this, msg, L("Gỡ sạch", "Uninstall"),
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // Counters and the batch are reset only when the hub is idle. For example, after an
            // earlier run ends with total = done = 3, queueing 2 removals shows 0 of 2 instead of
            // 3 of 5. When items are still queued, the new ones are added to the running totals.
            if (_running == null && _queue.Count == 0) { _queueTotal = _queueDone = 0; _batch.Clear(); if (!_draining) _flow = null; }

            foreach (var a in removable)
            {
                // Clears leftovers from any earlier run so an old result or progress does not
                // show. Remove = true with Reinstall = false marks the job as an uninstall.
                a.Selected = false;
                a.Remove = true;
                a.Reinstall = false;
                a.Locale = null;
                a.State = ItemState.Queued;
                a.Result = "";
                a.Progress = default;
                a.VerifyReboot = false;
                _queue.Enqueue(a);
                // Each enqueue adds one to _queueTotal; FinishItem adds one to _queueDone for each
                // finished item.
                _queueTotal++;
                JobQueued(a);
                // The check keeps an item from appearing twice in _batch.
                if (!_batch.Contains(a)) _batch.Add(a);
            }
            RenderStates();
            SetStep(HubStep.Run);
            UpdateOverall();
            // An item that is already running is not started a second time here.
            if (_running == null) RunQueue();
        }

        /// <summary>
        /// Returns a null result when the installer never ran (a stop was asked or an exception was
        /// thrown). verified is true only when InstallRun reports WingetVerify.Verified.
        /// </summary>
        private async Task<(ProcResult? r, bool verified)> WingetTry(AppItem a, bool force)
        {
            try
            {
                // Checked before any process starts, so a stop asked between queued items costs no
                // winget call.
                if (ItemStopped)
                {
                    MarkStopped(a);
                    return (null, false);
                }
                string? id0 = a.Catalog?.Id;
                // Without _itemStop, ItemToken is CancellationToken.None, so only _wingetCts can
                // cancel this run.
                if (_itemStop == null) Diag.Log("InstallHub", "Warn", "winget " + a.Id + ": khong co token Dung cua muc (chi huy qua _wingetCts)");
                using CancellationTokenSource cts = _wingetCts = CancellationTokenSource.CreateLinkedTokenSource(ItemToken);
                try
                {
                    // Covers a stop that was asked while _itemStop was missing or disposed; the
                    // linked token would not see that stop on its own.
                    if (_stopAsked) cts.Cancel();
                    string wl = a.Locale ?? "";
                    // An empty or missing catalog id falls back to the item's own Id.
                    string wid = (id0 != null && id0.Length > 0) ? id0 : a.Id;
                    // The whole call (approved version, architecture, scope, store source, accepted
                    // terms, progress and --force) goes through InstallRun.
                    var run = new InstallRun { wid = wid, locale = wl, cts = cts, job = new InstallProgressJob { app = a, owner = this, force = force } };
                    // InstallRun.Run runs on the thread pool; its fallback flag is stored on the
                    // item for later display.
                    var (res, verify, fb) = await Task.Run(run.Run);
                    a.Fallback = fb;
                    return (res, verify == WingetVerify.Verified);
                }
                finally { _wingetCts = null; }
            }
            catch (Exception ex)
            {
                Diag.Log("InstallHub", "Error", a.Action + " " + a.Id, ex);
                a.State = ItemState.Failed; a.ResultOk = false;
                a.SetResult(() => RunErrorText);
                return (null, false);
            }
        }

        /// <summary>
        /// RunErrorText is a property, so L is called anew on each read. SetResult gets a lambda
        /// rather than a fixed string.
        /// </summary>
        private static string RunErrorText => L("Không chạy được trình cài trên máy này (chi tiết đã ghi vào nhật ký chẩn đoán). Khởi động lại máy rồi thử lại; nếu vẫn lỗi, mở trang chính thức để tải bản cài.",
                        "Could not run the installer on this PC (details written to the diagnostic log). Restart the PC and try again; if it still fails, open the official website to get the installer.");

        /// <summary>
        /// Success needs all four conditions: a result, a verified install, no timeout, and an exit
        /// code in a fixed set of four (0 and three others). For example, exit code 0 with verified
        /// false is not a success.
        /// </summary>
        private static bool WingetOk(ProcResult? r, bool verified)
        {
            return r != null && verified && !r.TimedOut
                   && (r.ExitCode == 0 || r.ExitCode == -1978334967 || r.ExitCode == 1641 || r.ExitCode == 3010);
        }

        /// <summary>
        /// True when the result is treated as final: a timeout, a cancel exit, one of the listed
        /// codes, a Store or no-force-retry code, or an elevation failure.
        /// </summary>
        private static bool Unfixable(ProcResult r)
        {
            return r.TimedOut || HubListLogic.IsCancelExit(r.ExitCode)
                || r.ExitCode is -1978335212 or -1978334971 or -1978334969 or -1978334964 or -1978334961 or -1978334957
                || StoreInstall.Unfixable(r.ExitCode) || HubListLogic.NoForceRetry(r.ExitCode) || NeedsAdminFail(r);
        }

        /// <summary>
        /// Only a process that started, finished in time, was not cancelled and returned non-zero
        /// is tested. Stdout and stderr are joined with a newline for the elevation check.
        /// </summary>
        private static bool NeedsAdminFail(ProcResult r) =>
            r != null && r.Started && !r.TimedOut && !HubListLogic.IsCancelExit(r.ExitCode) && r.ExitCode != 0
            && SoftwareCenterText.IsElevationFailure(ElevationService.IsElevated, r.ExitCode, r.Out + "\n" + r.Err);

        private async Task FinishItem(AppItem a)
        {
            // Counts every finished item, failed ones included, against _queueTotal.
            _queueDone++;
            // Remove both reports and clears pinned status, so the next run of this item is not
            // treated as pinned.
            bool pinnedRun = _pinnedRun.Remove(a);

            JobPhase(a, JobState.VerifyingInstalled);
            // After a success the icon cache and flags are reset, so the LoadIcon call further
            // down fetches the icon again.
            if (a.State == ItemState.Done)
            {
                AppIconFetcher.ResetInstalled();
                a.IconLoaded = false;
                a.IconTask = null;
            }
            await RefreshOne(a);
            // Direct or pinned installs may finish detached from their process, so detection is
            // retried every 5 s. For example, n = 3 waits up to 15 s longer. The retries stop
            // early once Installed is set, or on a stop or force close.
            if (!a.Remove && (a.Direct || pinnedRun) && a.State == ItemState.Done && a.ResultOk && !a.VerifySkip)
            {
                int wtries = 0;
                int n = HubListLogic.DetachedVerifyTries(a.Catalog?.DirectVersion?.Kind ?? default);
                while (wtries < n && string.IsNullOrEmpty(a.Installed) && !_stopAsked && !_forceClose)
                {
                    await Task.Delay(5000);
                    await RefreshOne(a);
                    wtries++;
                }
            }
            // If the item is still not found but HwSkipResult holds, the success stands and the
            // case is only logged.
            if (!a.Remove && (a.Direct || pinnedRun) && a.State == ItemState.Done && a.ResultOk && !a.VerifySkip
                && string.IsNullOrEmpty(a.Installed) && HwSkipResult(a))
            {
                Diag.Log("InstallHub", "Info", "direct/pinned " + a.Id + " xong, khong thay tren may: may khong co phan cung " + string.Join(",", a.Catalog?.HwVendor ?? Array.Empty<string>()));
            }
            else if (!a.Remove && (a.Direct || pinnedRun) && a.State == ItemState.Done && a.ResultOk && !a.VerifySkip && string.IsNullOrEmpty(a.Installed))
            {
                // An item that claimed success but cannot be found becomes unverified and not OK.
                // The message depends on elevation and the approved scope.
                a.ResultOk = false;
                a.Unverified = true;
                a.SetResult(() => HubListLogic.UnverifiedNeedsAdmin(ElevationService.IsElevated, a.Catalog?.ApprovedScope)
                    ? UnverifiedResult(a, default)
                    : SoftwareCenterText.Error(SoftwareInstallError.NotDetectedAfterInstall));
                Diag.Log("InstallHub", "Warn", "direct/pinned " + a.Id + " xong nhung chua thay tren may (elevated=" + ElevationService.IsElevated + ")");
            }
            // VerifySkip applies to one run only; it is cleared so the next run checks again.
            a.VerifySkip = false;
            await EnsureDesktopShortcut(a);

            // Post-install settings apply only to successful, non-removal winget installs that are
            // not waiting in the background.
            if (!a.Remove && a.State == ItemState.Done && !a.Direct && !a.BgPending)
            {
                var pi = a.Catalog?.PostInstall;
                if (pi != null)
                {
                    string idv = a.Id;
                    // PostInstallSetup.Apply runs on the thread pool with the id copied to a
                    // local. Any outcome outside the three named ones is shown as "could not
                    // apply".
                    PostInstallSetup.Outcome o = await Task.Run(() => PostInstallSetup.Apply(idv, pi));
                    if (o == PostInstallSetup.Outcome.Applied) a.AppendResult(() => L(" · đã đặt cấu hình mặc định", " · default settings applied"));
                    else if (o == PostInstallSetup.Outcome.KeptExisting) a.AppendResult(() => L(" · giữ cấu hình đang có", " · existing settings kept"));
                    else if (o == PostInstallSetup.Outcome.NotFound) a.AppendResult(() => L(" · không tìm thấy thư mục cài để đặt cấu hình", " · install folder not found to apply settings"));
                    else a.AppendResult(() => L(" · không đặt được cấu hình mặc định", " · could not apply default settings"));
                }
            }

            // _running is cleared before the final paint. From then on RunDirect's progress
            // callback ignores late reports for this item.
            _running = null;
            JobFinish(a);
            if (!a.IconLoaded) LoadIcon(a);
            PaintCard(a);
            UpdateOverall();

            // Items still finishing in the background are handed to WatchBackground after the card
            // is painted.
            if (a.BgPending) WatchBackground(a);
        }

        /// <summary>
        /// Returns the installer's result, or null when an exception is thrown. The item's State,
        /// ResultOk and result text are set here, before FinishItem.
        /// </summary>
        private async Task<SoftwareInstallResult?> RunDirect(AppItem a)
        {
            bool installing = false;
            // Progress<T> posts each report to the SynchronizationContext captured when it is
            // constructed.
            var progress = new Progress<SoftwareInstallProgress>(p =>
            {
                // Set before the _running check so the MSI decision further down still knows
                // installing began.
                if (p.Stage == SoftwareInstallStage.Installing) installing = true;

                // Reports that arrive after the item stopped being the running one change nothing.
                if (!ReferenceEquals(_running, a)) return;
                a.DirectStage = p.Stage;
                // RebootPending only raises RebootWarn and leaves the notice, watch and detail as
                // they were.
                if (p.Notice == InstallNotice.RebootPending)
                {
                    a.RebootWarn = true;
                }
                else
                {
                    a.Notice = p.Notice;
                    a.StalledMin = p.StalledMinutes;
                    if (p.Watch != null) a.Watch = p.Watch;
                    // The detail text changes only when a watch or notice comes with the report.
                    // Outside the download and install stages it is cleared.
                    a.DirectDetail = p.Watch != null || p.Notice != InstallNotice.None
                        ? L(p.DetailVi, p.DetailEn) : a.DirectDetail;
                    if (p.Stage is not (SoftwareInstallStage.Downloading or SoftwareInstallStage.Installing))
                        a.DirectDetail = "";
                }
                double? pct = null;
                // Needs a positive total, otherwise the percent stays null. For example, 30 MB of
                // 120 MB gives 25; the value is capped at 100.
                if (p.BytesDone is long got && p.BytesTotal is long tot && tot > 0) pct = Math.Min(100, got * 100.0 / tot);
                a.Progress = p.Stage switch
                {
                    SoftwareInstallStage.Downloading => new WingetProgress(WingetPhase.Downloading, pct, p.BytesDone ?? 0, p.BytesTotal ?? 0),
                    SoftwareInstallStage.Installing or SoftwareInstallStage.Applied or SoftwareInstallStage.Verified
                        => new WingetProgress(WingetPhase.Installing, null, 0, 0),
                    _ => new WingetProgress(WingetPhase.Preparing, null, 0, 0),
                };
                // Throttled so fast download reports do not repaint the card each time.
                if (!ProgressPaintDue(a, p.Notice != InstallNotice.None || p.Watch != null)) return;
                JobProgress(a);
                PaintCard(a);
                UpdateOverall();
            });

            SoftwareInstallResult? r;
            try
            {
                // A pinned request takes priority over the catalog's direct package.
                var req = _pinnedReq ?? DirectRequest(a);
                using CancellationTokenSource cts = _directCts = CancellationTokenSource.CreateLinkedTokenSource(ItemToken);
                try
                {
                    r = await Task.Run(() => _installer.InstallAsync(req, progress, cts.Token));
                }
                finally { _directCts = null; }
            }
            catch (Exception ex)
            {
                Diag.Log("InstallHub", "Error", "direct " + a.Name, ex);
                a.State = ItemState.Failed; a.ResultOk = false;
                a.SetResult(() => RunErrorText);
                return null;
            }
            a.ExitCode = HubListLogic.DirectExitCode(r?.ExitCode, r?.Error);
            a.DirectError = r?.Error;
            string? host = DownloadSourceText.Host(r?.UsedUrl);
            if (!string.IsNullOrEmpty(host)) a.DownloadHost = host;

            // Classify receives ItemStopped, so a stop changes how a result is classified.
            if (SoftwareInstallQueue.Classify(r, ItemStopped) == QueueState.Done)
            {
                a.State = ItemState.Done;
                a.ResultOk = true;
                // An extracted path or a needed reboot makes FinishItem skip its detection wait
                // and its unverified marking.
                a.VerifySkip = r!.InstalledPath.Length > 0 || r.RebootRequired;
                a.VerifyReboot = r.RebootRequired;
                // The message is chosen in this order: the installer's own text, the extract path,
                // a newer copy already present, a reboot, an update, a reinstall, a plain install.
                a.SetResult(() => r!.MessageVi.Length > 0 ? L(r.MessageVi, r.MessageEn)
                       : r.InstalledPath.Length > 0 ? L("Đã giải nén vào " + r.InstalledPath, "Extracted to " + r.InstalledPath)
                       : r.AlreadyNewer ? L("Đã có sẵn (máy đã có bản mới hơn)", "Already present (a newer version is installed)")
                       : r.RebootRequired ? L("Đã cài · cần khởi động lại máy", "Installed · restart the PC")
                       : a.HasUpdate ? L("Đã cập nhật", "Updated")
                       : a.Reinstall ? L("Đã cài lại", "Reinstalled")
                       : L("Đã cài xong", "Installed"));
            }
            else
            {
                var req = _pinnedReq?.Version ?? a.Catalog!.DirectVersion;
                // A stopped MSI may still be completing, so the item is left Done but unverified.
                // VerifySkip stops FinishItem from marking it again.
                if (HubListLogic.NeedsVerifyAfterKill(req?.Type == InstallerType.Msi, installing, r?.Error ?? SoftwareInstallError.InstallerFailed))
                {
                    a.State = ItemState.Done; a.ResultOk = false; a.Unverified = true; a.VerifySkip = true;
                    a.SetResult(() => L("Đã dừng trình cài MSI; Windows Installer có thể vẫn đang hoàn tất — chờ một lát rồi bấm \"Thử kiểm tra lại\".",
                                        "The MSI installer was stopped; Windows Installer may still be finishing — wait a moment, then press \"Check again\"."));
                    Diag.Log("InstallHub", "Warn", "direct " + a.Name + " MSI " + r?.Error + " -> chua xac minh");
                }
                else if (ItemToken.IsCancellationRequested)
                {
                    MarkStopped(a);
                    Diag.Log("InstallHub", "Info", "direct " + a.Name + " stopped: " + r?.Error);
                }
                else
                {
                    a.State = ItemState.Failed; a.ResultOk = false;
                    // The failure text uses, in order: the installer's message, the admin-needed
                    // text, then FriendlyFail of the described exit code or the error.
                    a.SetResult(() => r?.MessageVi.Length > 0 ? L(r.MessageVi, r.MessageEn)
                        : r?.Error == SoftwareInstallError.InstallerFailed && SoftwareCenterText.IsElevationFailure(ElevationService.IsElevated, r.ExitCode, r.TechLog) ? SoftwareCenterText.NeedsAdmin : FriendlyFail(r?.Error == SoftwareInstallError.InstallerFailed && r.ExitCode is int ec ? InstallerExitText.Describe(ec, LanguageManager.IsEnglish) : SoftwareCenterText.Error(r?.Error ?? SoftwareInstallError.InstallerFailed)));
                    // The installer-type hint is added only to unpinned updates whose type differs
                    // from the installed copy.
                    if (_pinnedReq == null && a.HasUpdate && InstallerMismatch(a))
                        a.AppendResult(() => L(" · Bản trên máy cài bằng kiểu khác (MSI / EXE) nên trình cài mới có thể từ chối: gỡ bản cũ (Gỡ sạch) rồi cài lại.",
                            " · The copy on this PC uses a different installer type (MSI / EXE), so the new installer may refuse it: remove the old copy (Uninstall), then install again."));
                    Diag.Log("InstallHub", "Warn", "direct " + a.Name + " " + (r?.Error) + ": " + r?.TechLog);
                }
            }
            return r;
        }

        /// <summary>
        /// Each call makes a fresh working folder under WorkRoot, named by the first 12 hex digits
        /// of a new GUID, so runs do not share files.
        /// </summary>
        private static SoftwareInstallRequest DirectRequest(AppItem a)
        {
            return new SoftwareInstallRequest
            {
                Package = a.Catalog!.DirectPackage!,
                Version = a.Catalog.DirectVersion,
                WorkDir = Path.Combine(SoftwareCenterService.WorkRoot, Guid.NewGuid().ToString("N")[..12]),
                PortableRoot = SoftwareCenterService.PortableRoot,
                UserConsented = true,
                AcceptedTermsInApp = true,
            };
        }

        /// <summary>
        /// Asks winget about this one id only when winget is present; otherwise it uses no rows.
        /// The detector cache is invalidated so ReadInstalledAsync reads the current state.
        /// </summary>
        private async Task RefreshOne(AppItem a)
        {
            try
            {
                string id = a.Id;
                var (rows, _) = await Task.Run(() => _hasWinget ? AppCenterService.InstalledOne(id) : (new List<WingetRow>(), (ProcResult?)null));
                var map = AppCatalog.IndexInstalled(rows);
                _detector.Invalidate();
                await ReadInstalledAsync(new[] { a }, map, new Dictionary<string, WingetRow>());
                // An item with no remaining update leaves the updates list.
                if (!a.HasUpdate) _updates.Remove(a);
            }
            catch (Exception ex) { Diag.Silent("InstallHub.RefreshOne", ex); }
        }

        private void UpdateOverall()
        {
            PaintProgress(false);
        }

        /// <summary>
        /// For one item in the download phase, repaints are at most one per 100 ms unless forced or
        /// at 100%. For example, a repaint at t = 1000 skips a report at 1050 and repaints at 1120.
        /// A null percent is still throttled.
        /// </summary>
        private bool ProgressPaintDue(AppItem a, bool force = false)
        {
            long now = Environment.TickCount64;
            if (!force && ReferenceEquals(a, _progPaintItem) && a.Progress.Phase == WingetPhase.Downloading
                && !(a.Progress.Percent >= 100) && now - _progPaintAt < 100L) return false;
            // Any other phase clears the tracked item, so the next report always paints.
            _progPaintItem = a.Progress.Phase == WingetPhase.Downloading ? a : null;
            _progPaintAt = now;
            return true;
        }

        private CancellationToken ItemToken
        {
            // Yields None when there is no stop source or it has been disposed.
            get { try { return _itemStop?.Token ?? CancellationToken.None; } catch (ObjectDisposedException) { return CancellationToken.None; } }
        }

        /// <summary>
        /// A cancelled token or an asked stop counts the same, and _forceClose is weighed with
        /// them.
        /// </summary>
        private bool ItemStopped => HubQueueLogic.ShouldNotStartInstaller(
            ItemToken.IsCancellationRequested || _stopAsked, _forceClose);

        private void StopItem()
        {
            // _stopAsked is set only when an item is running, so an idle stop leaves no flag for
            // the next item.
            if (_running != null) _stopAsked = true;
            Diag.Log("InstallHub", "Info", $"Dung muc {_running?.Id}: itemStop={_itemStop != null} winget={_wingetCts != null} direct={_directCts != null} gate={_gateCts != null}");
            // Cancel runs the registered callbacks; their exceptions arrive as an
            // AggregateException and are logged, while a disposed source is ignored.
            try { _itemStop?.Cancel(); }
            catch (ObjectDisposedException) { }
            catch (AggregateException ex) { Diag.Log("InstallHub", "Warn", "Dung muc: callback huy loi", ex); }
        }

        private static string StoppedText => L("Đã dừng theo yêu cầu", "Stopped on request");

        private static void MarkStopped(AppItem a)
        {
            // Keeps an existing cancel failure, with its exit code and text, unchanged.
            if (a.State == ItemState.Failed && HubListLogic.IsCancelExit(a.ExitCode)) return;
            a.State = ItemState.Failed;
            a.ResultOk = false;
            a.Unverified = false;
            // A fixed exit code of 1223 is stored so the stopped state carries a consistent code.
            a.ExitCode = 1223;
            a.SetResult(() => StoppedText);
        }
    }
}
