using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SysInfoWpf.Services;
using SysInfoWpf.Services.AutoUpdate;
using SysInfoWpf.Services.SoftwareCenter;
using SysInfoWpf.Services.SoftwareCenter.History;
using SysInfoWpf.Services.SoftwareCenter.Install;

namespace SysInfoWpf.Views
{
    // Hàng đợi & cài từng phần mềm của InstallHubWindow — phần nặng của luồng (winget/trực tiếp).
    sealed partial class InstallHubWindow
    {
        // máy nào đang cài/gỡ (vượt tab): chờ xong, không chạy hai cái cùng lúc
        private async Task RunOneGated(AppItem a)
        {
            // Shows the item as running with a wait note while another job holds the machine gate.
            if (_machineGate.CurrentCount == 0) { _running = a; a.State = ItemState.Running; a.Progress = new WingetProgress(WingetPhase.Preparing); a.GateNote = L("Chờ phần mềm đang gỡ xong rồi mới cài (không chạy hai trình cài / gỡ cùng lúc)…", "Waiting for the uninstall in progress to finish (installers and uninstallers never run at the same time)…"); PaintCard(a); UpdateOverall(); }
            bool stopped = false;
            // Linked to ItemToken so Stop cancels the wait; the field holds the source only while
            // waiting and is cleared before it is disposed.
            using (_gateCts = CancellationTokenSource.CreateLinkedTokenSource(ItemToken))
            { try { await _machineGate.WaitAsync(_gateCts.Token); } catch (OperationCanceledException) { stopped = true; } finally { _gateCts = null; } }
            // GateNote is non-empty only when the gate wait above was shown; the item goes back to
            // Queued so the state check in RunOneCore lets it run.
            bool wasBusy = a.GateNote.Length > 0; a.GateNote = ""; if (wasBusy) { _running = null; a.State = ItemState.Queued; }
            // Stopped before the gate was taken, so there is nothing to release; Max keeps the
            // queue total from going below zero.
            if (stopped) { a.State = ItemState.Idle; _queueTotal = Math.Max(0, _queueTotal - 1); _batch.Remove(a); JobFinish(a); PaintCard(a); UpdateOverall(); return; }
            // A null result means the lock is held elsewhere; the loop below polls every 2 seconds
            // until it is free or the item is stopped.
            var machineLock = InstallLock.TryAcquire();
            if (machineLock == null)
            {
                _running = a; a.State = ItemState.Running; a.Progress = new WingetProgress(WingetPhase.Preparing);
                a.GateNote = L("Chờ trình cài khác trên máy (VD tự cập nhật nền) chạy xong rồi mới cài…", "Waiting for another installer on this PC (e.g. background update) to finish…"); PaintCard(a); UpdateOverall();
                using (_gateCts = CancellationTokenSource.CreateLinkedTokenSource(ItemToken))
                { try { while ((machineLock = InstallLock.TryAcquire()) == null) await Task.Delay(2000, _gateCts.Token); } catch (OperationCanceledException) { stopped = true; } finally { _gateCts = null; } }
                a.GateNote = ""; _running = null;
                // Unlike the stop path above, the gate is held at this point, so it must be
                // released before leaving.
                if (stopped) { _machineGate.Release(); a.State = ItemState.Idle; _queueTotal = Math.Max(0, _queueTotal - 1); _batch.Remove(a); JobFinish(a); PaintCard(a); UpdateOverall(); return; }
                a.State = ItemState.Queued;
            }
            // Lock and gate are released even if RunOneCore throws, the lock first.
            try { await RunOneCore(a); }
            finally { machineLock?.Dispose(); _machineGate.Release(); }
        }

        private async Task RunOneCore(AppItem a)
        {
            // Only an item left Queued by RunOneGated runs; anything else returns, and the gate is
            // still released by the caller.
            if (a.State != ItemState.Queued) return;
            SnapshotShortcuts();
            _runDoneMark = _queueDone; // mốc đếm cho ước lượng thời gian
            a.ExitCode = null; a.Fallback = null; a.DirectError = null;
            // Office deployment running in this window or elsewhere fails the item rather than
            // running two installers together.
            if ((_office?.IsBusy ?? false) || OfficeDeployService.IsOfficeBusy)
            {
                a.State = ItemState.Failed; a.ResultOk = false; a.SetResult(() => OfficeBusyText);
                _queueDone++; JobFinish(a); PaintCard(a); UpdateOverall(); return;
            }
            if (SkipIfHiddenAtStart(a)) return;
            // tự cập nhật nền đang cài cùng món: báo lỗi, không chạy hai trình cài cùng lúc
            if (AutoUpdateSession.AutoJobRunning(InstallJobStore.Load(JobsPath), a.Id, PidAlive, DateTime.UtcNow, Environment.ProcessId))
            {
                a.State = ItemState.Failed; a.ResultOk = false; a.SetResult(() => L("Phần mềm này đang được tự cập nhật nền. Chờ vài phút rồi thử lại.", "This app is being updated in the background. Wait a few minutes, then try again."));
                _queueDone++; JobFinish(a); PaintCard(a); UpdateOverall(); return;
            }
            // bấm Dừng giữa lúc đợi gate/khóa: huỷ ngay, không kéo installer/download chạy tiếp
            if (ItemStopped) { MarkStopped(a); await FinishItem(a); return; }
            // gỡ: hiện tiến trình rồi gỡ
            if (a.Remove)
            {
                _running = a; a.State = ItemState.Running; a.Progress = new WingetProgress(WingetPhase.Preparing);
                JobPhase(a, JobState.Installing);
                PaintCard(a); UpdateOverall();
                await RemoveApp(a);
                await FinishItem(a);
                return;
            }
            // danh mục đã hết hạn: không cài
            if (!a.CanInstall)
            {
                a.State = ItemState.Failed; a.ResultOk = false; a.SetResult(() => L("Danh mục đã hết hạn. Mở lại cửa sổ để tải danh mục mới.", "The catalog expired. Reopen this window to refresh it."));
                _queueDone++; JobFinish(a); PaintCard(a); UpdateOverall();
                return;
            }

            _running = a;
            a.State = ItemState.Running;
            a.Progress = new WingetProgress(WingetPhase.Preparing);
            a.Unverified = false; a.HwSkip = false;
            // Resets per-run fields so a re-queued item shows nothing from its last run.
            a.DirectStage = null; ClearBackground(a); a.DirectDetail = ""; a.Notice = InstallNotice.None; a.RebootWarn = false; a.Watch = null; a.FlowNote = ""; a.MovedAt = DateTime.UtcNow; a.MoveSig = ""; a.DialogHint = false;
            a.AdminWarn = HubListLogic.NeedsAdminWarn(ElevationService.IsElevated, a.Catalog?.DirectVersion?.Type == InstallerType.Msi, a.Catalog?.ApprovedScope);
            var flow = FlowNow; var flowItem = flow?.Find(FlowKey(a)); if (flowItem != null) flow!.Set(flowItem, FlowStatus.Installing, "", "");
            JobPhase(a, JobState.PreCheck);
            KickPrefetch();
            PaintCard(a); UpdateOverall();

            if (a.Direct)
            {
                var r = await RunDirect(a);
                // trình cài sập: thử lại 1 lần sau 5 s
                if (a.State == ItemState.Failed && r != null && InstallExitTable.IsCrashExit(r.ExitCode) && !ItemStopped)
                {
                    // The uint cast prints negative codes as 8 hex digits, e.g. -1 becomes
                    // FFFFFFFF.
                    Diag.Log("InstallHub", "Warn", "direct " + a.Name + " trinh cai sap (exit 0x" + ((uint)r.ExitCode!.Value).ToString("X8") + ") -> tu thu lai 1 lan sau " + 5000 + " ms");
                    // Clears the crashed run's result so the second RunDirect starts from a clean
                    // card.
                    a.State = ItemState.Running; a.ResultOk = false; a.Result = ""; a.ExitCode = null; a.DirectError = null;
                    a.Progress = new WingetProgress(WingetPhase.Preparing); a.DirectStage = null; a.Notice = InstallNotice.None; a.Watch = null;
                    a.DirectDetail = L("Trình cài bị sập — tự thử lại sau 5 giây", "The installer crashed — retrying in 5 seconds"); PaintCard(a); UpdateOverall();
                    // Cancellation is swallowed; ItemStopped is checked on the next lines.
                    try { await Task.Delay(5000, ItemToken); } catch (OperationCanceledException) { }
                    a.DirectDetail = "";
                    if (ItemStopped) { MarkStopped(a); await FinishItem(a); return; }
                    r = await RunDirect(a);
                }
                // cài trực tiếp lỗi -> thử bản kế qua winget/Store
                if (_hasWinget && a.Catalog?.NextVersion is { } nextV && HubWorkLogic.TryNextVersion(a.State == ItemState.Failed, ItemStopped, true, r?.Error, a.ExitCode))
                {
                    // The catalog entry is swapped to the next version only for this attempt; the
                    // finally puts the first package back, whether winget succeeded, failed or
                    // threw.
                    var firstPkg = a.Catalog;
                    Diag.Log("InstallHub", "Warn", "direct " + a.Name + " loi (" + (r?.Error).ToString() + ", exit " + a.ExitCode + ") -> thu ban ke " + (nextV.Store ? "Store" : "WinGet") + " " + nextV.Id + " " + nextV.ApprovedVersion);
                    a.Catalog = nextV;
                    try
                    {
                        a.State = ItemState.Running; a.ResultOk = false; a.Result = ""; a.ExitCode = null; a.DirectError = null;
                        a.Unverified = false; a.HwSkip = false; a.Progress = new WingetProgress(WingetPhase.Preparing); a.DirectStage = null; a.Notice = InstallNotice.None; a.Watch = null; a.DirectDetail = "";
                        PaintCard(a); UpdateOverall();
                        await RunWinget(a);
                        if (a.State == ItemState.Done && a.ResultOk)
                        {
                            var (nVi, nEn) = HubWorkLogic.NextVersionNote(nextV.Store);
                            a.AppendResult(() => " · " + L(nVi, nEn));
                        }
                        Diag.Log("InstallHub", "Info", "ban ke " + a.Name + ": " + a.State + " ok=" + a.ResultOk);
                        await FinishItem(a);
                    }
                    finally { a.Catalog = firstPkg; }
                    // FinishItem already ran inside the try, so returning here keeps it from
                    // running a second time below.
                    return;
                }
                await FinishItem(a);
                return;
            }

            await RunWinget(a);
            await FinishItem(a);
        }

        // winget chạy 1 app; thử lại 1 lần nếu lỗi (trừ vài mã lỗi không nên thử lại)
        private async Task RunWinget(AppItem a)
        {
            // thử cài theo bản đã ghim trước
            if (await TryWingetPinned(a)) return;
            // bấm Dừng lúc đang chờ: không khởi winget nữa; MarkStopped ghi ngay lịch sử dừng
            if (ItemStopped) { MarkStopped(a); return; }
            // The retry below always passes true for this argument, whatever a.Reinstall is.
            var (r, seen) = await WingetTry(a, a.Reinstall);
            // lỗi có thể sửa: thử lại 1 lần
            if (!WingetOk(r, seen) && r != null && !Unfixable(r) && !WingetOk(r, true) && HubListLogic.ClassifyWinget(r.TimedOut, r.ExitCode, seen) != WingetOutcome.Done)
            {
                // Retries only a result that is not ok, not unfixable and not classified Done;
                // three codes below are never retried.
                Diag.Log("InstallHub", "Warn", a.Action + " " + a.Id + " lan 1 exit " + r.ExitCode + ": " + WingetLogic.Tail(r.Out + "\n" + r.Err, 4));
                // vài mã lỗi không thử lại
                if (r.ExitCode is not (unchecked((int)0x8A150101) or unchecked((int)0x8A150103) or unchecked((int)0x8A150111)))
                {
                    // thời gian chờ trước khi thử lại tuỳ mã thoát
                    int retryDelay = InstallExitTable.WingetRetryDelayMs(r.ExitCode, r.Started, r.TimedOut);
                    // Only delays other than the 3000 ms default are logged.
                    if (retryDelay != 3000) Diag.Log("InstallHub", "Warn", a.Action + " " + a.Id + " exit 0x" + ((uint)r.ExitCode).ToString("X8") + " -> tu thu lai 1 lan sau " + retryDelay + " ms");
                    // Cancellation is swallowed here; the Stop check right after handles it.
                    try { await Task.Delay(retryDelay, ItemToken); } catch (OperationCanceledException) { }
                    // bấm Dừng lúc chờ: huỷ ngay, không chạy winget lần 2
                    if (ItemStopped) { MarkStopped(a); return; }
                    (r, seen) = await WingetTry(a, true);
                }
            }
            if (r != null)
            {
                // An exit code is kept only when the process started and did not time out;
                // otherwise it stays null.
                a.ExitCode = r.Started && !r.TimedOut ? r.ExitCode : null;
                bool reboot = HubListLogic.IsRebootExit(r.ExitCode);
                // exit 0 mà chưa thấy trên máy: cho 1 nhịp chờ (trình cài còn ghi registry sau khi exit).
                if (!seen && HubListLogic.ClassifyWinget(r.TimedOut, r.ExitCode, false) == WingetOutcome.Unverified)
                    seen = await SeenOnPc(a);
                // Each late try waits 5 seconds: if WingetLateVerifyTries returns 3, verification
                // can add up to 15 seconds. The loop stops early once the app is seen, on Stop or
                // on force close.
                if (!seen && HubListLogic.ClassifyWinget(r.TimedOut, r.ExitCode, false) == WingetOutcome.Unverified)
                    for (int late = 0; late < HubListLogic.WingetLateVerifyTries(a.Catalog?.Detection?.Kind ?? default, r.ExitCode) && !seen && !_stopAsked && !_forceClose; late++)
                    { await Task.Delay(5000); seen = await SeenOnPc(a); }
                // Classified again with the final seen value, so a late sighting turns Unverified
                // into Done.
                switch (HubListLogic.ClassifyWinget(r.TimedOut, r.ExitCode, seen))
                {
                    case WingetOutcome.Done:
                        a.State = ItemState.Done; a.ResultOk = true; a.VerifyReboot = reboot;
                        a.SetResult(() => reboot ? L("Đã cài · cần khởi động lại máy", "Installed · restart the PC")
                            : r.ExitCode == unchecked((int)0x8A15002B) ? L("Đã có bản đã duyệt · không cần cập nhật", "Approved version already installed · no update needed")
                            : a.Reinstall ? L("Đã cài lại", "Reinstalled")
                            : a.Action == WingetAction.Upgrade ? L("Đã cập nhật", "Updated") : L("Đã cài xong", "Installed"));
                        if (a.Fallback is { } fb) a.AppendResult(() => " · " + L(fb.Note.Vi, fb.Note.En));
                        break;
                    // Order matters: a live background tree is followed first, then a hardware
                    // mismatch counts as done, and only then is the item reported unverified.
                    case WingetOutcome.Unverified:
                        // trình cài còn tiến trình sống -> xếp nền tiếp tục theo dõi, không bắt cài lại
                        if (EnterBackground(a, r)) { a.VerifyReboot = reboot; }
                        else if (HwSkipResult(a))
                        { a.State = ItemState.Done; a.VerifyReboot = reboot; Diag.Log("InstallHub", "Info", a.Action + " " + a.Id + " exit " + r.ExitCode + ": may khong co phan cung " + string.Join(",", a.Catalog?.HwVendor ?? Array.Empty<string>())); }
                        else
                        {
                            // chưa thấy trên máy: báo chưa xác minh
                            a.State = ItemState.Done; a.ResultOk = false; a.Unverified = true; a.VerifyReboot = reboot;
                            a.SetResult(() => UnverifiedResult(a, UnverifiedTextBi));
                            Diag.Log("InstallHub", "Warn", a.Action + " " + a.Id + " exit " + r.ExitCode + " nhung chua thay tren may (elevated=" + ElevationService.IsElevated + ")");
                        }
                        break;
                    default: // exit != 0 (hoặc timeout): thất bại thật do trình cài
                        // trình cài từ chối nhưng máy đã có cùng phần mềm -> coi như xong
                        if (a.Action != WingetAction.Uninstall && r.Started && !r.TimedOut && HubListLogic.IsInstallerRefusal(r.ExitCode))
                        {
                            // Looks at the PC again; the name/publisher search for the same
                            // product runs off the UI thread and only when the app was not seen.
                            bool seenAlt = seen || await SeenOnPc(a);
                            string? sameProduct = seenAlt ? null : await Task.Run(() => AppIconFetcher.FindSameProduct(a.Name, a.Catalog?.Name, Pub(a)));
                            // Counts as done only when RefusedButPresent agrees; otherwise it
                            // falls through to the failure below.
                            if (HubListLogic.RefusedButPresent(r.ExitCode, seenAlt, sameProduct != null))
                            {
                                a.State = ItemState.Done; a.ResultOk = true;
                                var (pVi, pEn) = HubListLogic.SameProductPresentText;
                                a.SetResult(() => L(pVi, pEn));
                                Diag.Log("InstallHub", "Info", a.Action + " " + a.Id + " exit " + r.ExitCode + ": may da co " + (sameProduct ?? a.Name));
                                break;
                            }
                        }
                        a.State = ItemState.Failed; a.ResultOk = false;
                        a.SetResult(() =>
                        {
                            // Store: lý do riêng của mã Store trước
                            if (a.Catalog?.Store == true && r.Started && !r.TimedOut &&
                                StoreInstall.DescribeExit(r.ExitCode, r.Out + "\n" + r.Err) is (var vi, var en))
                                return L(vi, en);
                            // A Store-specific reason, when one is found, takes precedence over
                            // the admin and generic messages.
                            return NeedsAdminFail(r) ? SoftwareCenterText.NeedsAdmin
                                : FriendlyFail(WingetLogic.DescribeExit(a.Action, r));
                        });
                        Diag.Log("InstallHub", "Warn", a.Action + " " + a.Id + " exit " + r.ExitCode + ": " + WingetLogic.Tail(r.Out + "\n" + r.Err, 4));
                        break;
                }
                // cây tiến trình còn lại: đã giao cho chờ nền thì giữ, không thì dọn
                if (!ReferenceEquals(a.BgTree, r.Leftover)) r.Leftover?.Dispose();
            }
        }

        // Trình cài chạy xong nhưng chưa thấy phần mềm mà còn tiến trình nền sống: chuyển sang chờ cài nền thay vì báo lỗi ngay.
        private bool EnterBackground(AppItem a, ProcResult r)
        {
            var pids = r.Leftover?.Alive() ?? Array.Empty<string>();
            // True only for removals.
            bool hasTree = a.Remove || a.Action == WingetAction.Uninstall;
            // An exit code is passed only for a run that started and did not time out.
            if (!HubListLogic.EnterBackgroundWait(hasTree, r.Started && !r.TimedOut ? r.ExitCode : null, false, pids.Count)) return false;
            // Cancels and disposes any earlier background watch before the new tree is stored, so
            // an earlier tree is never left undisposed.
            ClearBackground(a);
            a.State = ItemState.Done; a.ResultOk = false; a.Unverified = true; a.BgPending = true;
            a.BgTree = r.Leftover;
            a.SetResult(() => L(HubListLogic.BackgroundText.Vi, HubListLogic.BackgroundText.En));
            Diag.Log("InstallHub", "Info", a.Action + " " + a.Id + " exit 0, chua thay tren may, con tien trinh nen: " + string.Join(",", pids) + " -> cho cai nen");
            return true;
        }
        private static void ClearBackground(AppItem a)
        {
            // Cancel on a disposed source throws ObjectDisposedException, which is ignored here.
            try { a.BgStop?.Cancel(); } catch (ObjectDisposedException) { }
            a.BgStop = null; a.BgTree?.Dispose(); a.BgTree = null; a.BgPending = false;
        }

        private void MarkVerifiedLater(AppItem a)
        {
            a.ResultOk = true; a.Unverified = false;
            a.SetResult(() => L("Đã cài xong · đã xác minh lại trên máy", "Installed · verified on this PC"));
            a.IconLoaded = false; LoadIcon(a);
            // Finds the latest unverified job for this id or slug and saves only that record.
            var j = HubQueueLogic.LatestUnverified(_jobs.Jobs, a.Id, a.Package?.Slug);
            if (j != null)
            {
                HubQueueLogic.MarkReverified(j);
                _jobs.Upsert(j); SaveJobs(new[] { j });
            }
        }

        // exit 0 mà chưa thấy trên máy vì máy không có phần cứng của hãng -> coi như xong, báo rõ lý do.
        private static bool HwSkipResult(AppItem a)
        {
            // Removals never count as a hardware skip.
            if (a.Remove || a.Action == WingetAction.Uninstall) return false;
            if (!a.HwMismatch) return false;
            // A hardware mismatch counts as success, with the reason shown instead of an
            // unverified note.
            a.ResultOk = true; a.Unverified = false; a.HwSkip = true;
            var (vi, en) = HwVendorLogic.NoHardwareText(a.Catalog?.HwVendor);
            a.SetResult(() => L(vi, en));
            return true;
        }

        // Rút gọn lỗi thô winget: tiêu đề ngắn (< 24 ký tự) kèm mã thì thêm gợi ý thử lại / trang hãng.
        private static string FriendlyFail(string described)
        {
            // Example: headline "Install failed" (14 characters) with a code in detail gets the
            // retry hint; a headline of 24 or more characters is returned alone. The detail is
            // dropped either way.
            var (headline, detail) = InstallHistoryLogic.SplitCode(described);
            return headline.Length < 24 && detail.Length > 0
                ? headline + L(" Thử lại; nếu vẫn lỗi, mở trang hãng để tải bản cài.", " Try again; if it still fails, open the publisher's site to get the installer.")
                : headline;
        }

        private static (string Vi, string En) UnverifiedTextBi =>
            ("Đã chạy trình cài nhưng chưa thấy phần mềm trên máy — bấm \"Thử kiểm tra lại\" hoặc thử cài lại.",
             "The installer ran, but the app is not on this PC yet — press \"Check again\" or try reinstalling.");

        // thông báo chưa xác minh theo quyền quản trị và phạm vi cài đã duyệt
        private static string UnverifiedResult(AppItem a, (string Vi, string En) normal)
        {
            var (vi, en) = HubListLogic.UnverifiedMessage(ElevationService.IsElevated, a.Catalog?.ApprovedScope, normal);
            return L(vi, en);
        }

        // Phần mềm đã có trên máy chưa (sau khi cài).
        private async Task<bool> SeenOnPc(AppItem a)
        {
            AppIconFetcher.ResetInstalled(); // cùng phiên cài đặt này phải thấy bản vừa cài, không snapshot cũ
            string? n1 = a.Name, n2 = a.Catalog?.Name, pub = Pub(a);
            // theo quy tắc nhận diện của danh mục trước, rồi tìm theo tên/hãng
            var rule = a.Catalog?.Detection;
            return await Task.Run(() => {
                SoftwareDetectResult? byRule = null;
                if (rule != null)
                {
                    // The detector cache is invalidated before detecting; a failure is logged
                    // quietly and leaves byRule null.
                    try { _detector.Invalidate(); byRule = _detector.Detect(null, rule); } catch (Exception ex) { Diag.Silent("InstallHub.SeenOnPc", ex); }
                }
                // The name/publisher search is passed as a lambda so it runs only if
                // SeenAfterInstall calls it.
                return HubListLogic.SeenAfterInstall(byRule, rule?.Detect, () => AppIconFetcher.FindInstalled(n1, n2, pub).Item1 != null);
            });
        }

        /// <summary>
        /// Empty when the catalog has no detection publisher.
        /// </summary>
        private static string Pub(AppItem a) => a.Catalog?.Detection?.Detect?.Publisher ?? "";

        // "Thử kiểm tra lại": soi lại máy sau 3 giây; thấy rồi thì đánh dấu đã xác minh.
        private async Task Recheck(AppItem a)
        {
            // Prevents overlapping rechecks and runs only for unverified items while apps are not
            // busy.
            if (a.Rechecking || !a.Unverified || AppsBusy) return;
            a.Rechecking = true; PaintProgress(true);
            try
            {
                await Task.Delay(3000);
                await RefreshOne(a);
                // SeenOnPc runs only if the refreshed state does not already show the app
                // installed.
                bool found = a.IsInstalled || await SeenOnPc(a);
                if (found)
                {
                    ClearBackground(a);
                    MarkVerifiedLater(a);
                }
                else if (!a.BgPending)
                    a.SetResult(() => L("Vẫn chưa thấy phần mềm trên máy. Thử cài lại, hoặc mở trang chính thức để tải bản cài.",
                        "The app is still not on this PC. Try reinstalling, or open the official website to get the installer."));
            }
            catch (Exception ex) { Diag.Log("InstallHub", "Warn", "recheck " + a.Id, ex); }
            finally
            {
                // Restores the card and progress even when the recheck throws.
                a.Rechecking = false;
                PaintCard(a);
                PaintProgress(!AppsBusy); RenderStates();
            }
        }
    }
}
