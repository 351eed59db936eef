using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using SysInfoWpf.Controls;
using SysInfoWpf.Services;
using SysInfoWpf.Services.SoftwareCenter;
using SysInfoWpf.Services.SoftwareCenter.Install;

namespace SysInfoWpf.Views;

internal sealed partial class InstallHubWindow : Window
{
    // ELEVATION note: Notice box with a "Reopen as administrator" button,
    // disabled while a batch is running.
    private Border AdminBatchWarn(int n, bool busy)
    {
        var (title, body) = HubListLogic.NotElevatedBatchText(n);
        var retry = new Button
        {
            Content = L("Mở lại bằng quyền quản trị", "Reopen as administrator"),
            Padding = new Thickness(12, 4, 12, 5), Margin = new Thickness(0, 8, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left, IsEnabled = !busy};
        retry.SetResourceReference(StyleProperty, "HubBtnMain");
        retry.ToolTip = busy ? L("Đang cài — chờ xong hoặc bấm “Dừng tất cả” rồi mới mở lại.",
            "Installing — wait for it to finish or press “Stop all” before reopening.") : L(
            "Đóng EVVOVO và mở lại với quyền quản trị (Windows sẽ hỏi UAC). Các mục đã chọn cần chọn lại.",
            "Closes EVVOVO and reopens it as administrator (Windows will ask via UAC). You will need to select the apps again.");
        // Without this, a disabled button shows no tooltip, and the busy explanation would never
        // appear.
        ToolTipService.SetShowOnDisabled(retry, true);
        retry.Click += (_, _) => RestartAsAdmin();
        var card = Notice(true, "", L(title, body), retry);
        card.Margin = new Thickness(0, 0, 0, 10);
        return card;
    }

    // Relaunch elevated first, and shut down ONLY on confirmed success — a
    // declined UAC prompt must not take the working window with it.
    private void RestartAsAdmin()
    {
        // The button is disabled while busy, but the busy state can change after the last repaint,
        // so the guard is repeated here.
        if (AppsBusy) return;
        try
        {
            // Shutdown runs only when the relaunch reports success. A declined or failed UAC
            // prompt leaves this window open with its selections.
            if (ElevationService.RestartElevated())
            {
                // The elevated copy has already started by now, so an error while closing this one
                // is ignored rather than logged as a failed elevation.
                try { Application.Current.Shutdown(); }
                catch (Exception) { }
            }
        }
        catch (Exception ex) { Diag.Silent("InstallHub.Elevate", ex); }
    }

    // Failed or unverified items the user can pick again — not removals, and
    // not items still finishing in the background.
    private static bool RetryCandidate(AppItem x) =>
        x.State == ItemState.Failed || (x.State == ItemState.Done && !x.ResultOk)
        ? x.Selectable && !x.Remove && !x.BgPending
        : false;

    // Repaints the progress card, its buttons and the notices from the batch state.
    private void PaintProgress(bool done = false)
    {
        // True while an item is running or still queued.
        bool active = _running != null || _queue.Count > 0;
        // Progress card: shown whenever the batch holds anything, summary included.
        _progressBox.Visibility = _batch.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        _btnStop.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        _btnStop.IsEnabled = active;
        // The Office host is locked while the batch or the uninstall wizard runs,
        // or while Office work is busy. One function per rule: HubListLogic.Conflict.
        bool busy = HubListLogic.Conflict(true, active || _unWiz?.IsRunning == true,
                                          (_office?.IsBusy ?? false) || OfficeDeployService.IsOfficeBusy)
                    == HubConflict.AppsBusy;
        _officeHost.IsEnabled = !busy;
        _officeBusyNote.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;

        // Failed cards on screen → offer ONE second pass over exactly those, so
        // the user never re-picks 30 apps to re-try 2.
        int retryable = _batch.Count(RetryCandidate);
        _btnRetry.Visibility = !active && retryable > 0 ? Visibility.Visible : Visibility.Collapsed;
        _btnRetry.Content = L($"Thử lại các mục lỗi ({retryable})", $"Retry failed items ({retryable})");
        // The bar and the retry button are never visible together. Once the batch is idle with
        // retryable items, the bar gives way to the button.
        _pBar.Visibility = !active && retryable > 0 ? Visibility.Collapsed : Visibility.Visible;
        // Repaint the queue list only when something in it could have changed:
        // each item's state, result and notes, plus the busy/done/detail/download flags.
        var batchSig = string.Join("|", _batch.Select(x => $"{x.Id}:{x.State}:{x.ResultOk}:{x.Unverified}:{x.BgPending}:{x.Rechecking}:{x.Result}:{x.FlowNote}:{x.GateNote}"))
                       + AppsBusy + done + _pDetailOpen + _downloadPhase;
        // The signature acts only as a change detector. Clearing it to null elsewhere forces the
        // next repaint to rebuild the list.
        if (batchSig != _batchSig) { _batchSig = batchSig; PaintQueueList(); }
        // Restart banner: once the batch is over and an item needs a reboot,
        // unless the user already chose "Để sau" for this same outcome.
        bool endsReboot = !active
            && _batch.Any(x => x.State == ItemState.Done && x.VerifyReboot);
        // "Later" stores the batch signature at that moment. The banner comes back as soon as the
        // signature differs, so any change to an item, the busy/done flags, the detail toggle or
        // the download phase shows it again.
        _rebootBanner.Visibility = endsReboot && _rebootLaterSig != _batchSig
            ? Visibility.Visible : Visibility.Collapsed;
        // Whole-queue toggle: when the batch has more than one item or something
        // has failed.
        bool tried = _batch.Count > 1 || _batch.Any(x => x.State == ItemState.Failed
                     || (x.State == ItemState.Done && !x.ResultOk));
        _btnDetail.Visibility = tried ? Visibility.Visible : Visibility.Collapsed;
        _btnDetail.Content = _pDetailOpen ? L("Thu gọn", "Collapse")
            : L($"Xem cả hàng đợi ({_batch.Count})", $"Show whole queue ({_batch.Count})");
        // The whole bottom row hides when neither button has anything to show.
        ((FrameworkElement)_btnDetail.Parent).Visibility =
            _btnRetry.Visibility == Visibility.Visible || _btnDetail.Visibility == Visibility.Visible
            ? Visibility.Visible : Visibility.Collapsed;

        PaintDock();
        PaintRunHead(active);
        PaintAdminWarns();
        PaintNotices(active);
        PaintStatusBar();
        TickElapsed();

        // The plan is read once so the title choice below and BusyHead see the same plan.
        DownloadFirstPlan? plan = FlowForBatch;
        // A remove-only batch reads as a removal in its summary.
        bool removeOnly = _batch.Count > 0 && _batch.All(x => x.Remove);
        // A "done" repaint forces the summary even if the queue still looks active.
        if (done || !active)
        {
            var okN   = _batch.Count(a => a.State == ItemState.Done && a.ResultOk);
            var failN = _batch.Count(a => a.State == ItemState.Failed);
            var backN = _batch.Count(a => a.State == ItemState.Done && !a.ResultOk && a.BgPending);
            // Background items are counted apart from unverified ones. For example, 5 done-not-ok
            // items with 2 still in the background give 3 unverified and 2 background.
            var unvN  = _batch.Count(a => a.State == ItemState.Done && !a.ResultOk) - backN;
            // Verified installs that still need a restart are named in the summary.
            var rebootN = _batch.Count(a => a.State == ItemState.Done && a.ResultOk && a.VerifyReboot);
            // A download-first plan supplies its own summary unless every item is a removal, in
            // which case the counts are used.
            _pTitle.Text = plan != null && !removeOnly && plan.Items.Count > 0
                ? L(plan.Summary().Item1, plan.Summary().Item2)
                : L($"Xong: {okN} thành công", $"Done: {okN} succeeded")
                  + (failN > 0 ? L($", {failN} lỗi", $", {failN} failed") : "")
                  + (unvN > 0 ? L($", {unvN} chưa xác minh", $", {unvN} unverified") : "")
                  + (backN > 0 ? L($", {backN} đang cài nền", $", {backN} installing in the background") : "");
            // backN is left out of the failure test, so a batch whose only loose ends run in the
            // background still reads as finished, with a background note added.
            _pSub.Text = retryable > 0
                ? L($"{retryable} ứng dụng chưa cài được. Bấm “Thử lại các mục lỗi”, hoặc xem lý do trên từng thẻ.",
                    $"{retryable} apps could not be installed. Press “Retry failed items”, or see the reason on each card.")
                : (failN + unvN == 0
                    ? (_batch.All(a => a.Remove)
                        ? L("Đã gỡ xong. Kết quả từng ứng dụng ghi trên thẻ.", "Uninstall finished. Each app's result is on its card.")
                        : L("Đã cài xong. Kết quả từng ứng dụng ghi trên thẻ.", "Installation finished. Each app's result is on its card."))
                      + (rebootN > 0 ? L($" {rebootN} ứng dụng cần khởi động lại máy.", $" {rebootN} apps need a restart.") : "")
                      + (backN > 0 ? L($" {backN} ứng dụng đang tải / cài nền — EVVOVO tự kiểm lại mỗi phút.", $" {backN} apps are downloading / installing in the background — EVVOVO checks again every minute.") : "")
                    : (removeOnly
                        ? L("Nguyên nhân và cách xử lý ghi ngay trong thẻ bên dưới. Xử lý xong, chọn lại ứng dụng đó rồi bấm Gỡ sạch.",
                            "The reason and fix are in the cards below. After fixing, select the app again and press Uninstall.")
                        : L("Nguyên nhân và cách xử lý ghi ngay trong thẻ bên dưới. Xử lý xong, chọn lại ứng dụng đó rồi bấm cài.",
                            "The reason and fix are in the cards below. After fixing, select the app again and install.")));
            _pIcon.Visibility = Visibility.Visible;
            _pBig.Visibility  = Visibility.Collapsed;
            // An all-clean batch turns the card green.
            bool clean = failN + unvN + backN == 0 && _batch.Count > 0;
            _progressBox.SetResourceReference(Border.BackgroundProperty, clean ? "HubOkPanelBg" : "HubCardBrush");
            _progressBox.SetResourceReference(Border.BorderBrushProperty, clean ? "HubOkPanelBorderBrush" : "HubCardBorderBrush");
            // The icon turns to a warning only for hard failures. Unverified or background items
            // keep the OK icon, even though the card is not green.
            SetIcon(null, failN == 0 ? "OkBrush" : "WarnBrush");
            Animate(100);
        }
        else
        {
            // Taken once so every check below refers to the same item, even if the field changes
            // during this repaint.
            var running = _running;
            _pIcon.Visibility = Visibility.Collapsed;
            _pBig.Visibility  = Visibility.Visible;
            _progressBox.SetResourceReference(Border.BackgroundProperty, "HubCardBrush");
            _progressBox.SetResourceReference(Border.BorderBrushProperty, "HubCardBorderBrush");
            // ONE place decides the busy title for planned, install-only and
            // removal batches (BusyHead).
            var (busyTitle, busySub, pct) = BusyHead();
            _pTitle.Text = busyTitle;
            _pSub.Text   = busySub;
            Animate(pct);
            // The queue can be active with nothing running yet, between items. In that case there
            // is no step or percent to show.
            if (running == null) return;
            // The single reading of what this app is doing and how far along,
            // shared with the running row in the queue list.
            var (step, rp) = RunStep(running);
            _pPct.Text = rp is { } p ? $"{p:0}%" : "";
            // First entry to this app's row: rebuild the list so the row exists.
            if (!ReferenceEquals(_qRunFor, running))
            {
                // Clearing the signature makes the next comparison differ as well, so the list is
                // rebuilt again on the following repaint.
                _batchSig = null;
                PaintQueueList();
            }
            // Checked again because only the rebuild can create the running row. If it still
            // belongs to another item, the row fields are left alone.
            if (ReferenceEquals(_qRunFor, running))
            {
                _qRunStep.Text = step;
                _qRunPct.Text = _pPct.Text;
                // With no reported percent the row bar is hidden and its value is reset to 0.
                _qRunBar.Visibility = rp is { } _rp ? Visibility.Visible : Visibility.Collapsed;
                _qRunBar.Value = rp ?? 0;
            }
        }
    }

    // Title, subtitle and overall 0-100 for the busy progress card.
    private (string Title, string Sub, double Pct) BusyHead()
    {
        // This guards the divisions below. With _queueTotal at 0, progress becomes _queueDone ×
        // 100 / 1.
        int total = Math.Max(1, _queueTotal);
        int queued = _queue.Count(q => q.State == ItemState.Queued);
        bool removing = _batch.Count > 0 && _batch.All(x => x.Remove);
        var plan = FlowForBatch;
        if (plan != null && !removing && plan.Items.Count > 0)
        {
            // Download failures are still a REMAINING action (retry / wait) —
            // they must not vanish when the phase flips to Installing.
            int dlFail = plan.DownloadFailed;
            // Download failures are appended only in the install phase. During downloading they
            // are already passed into the phase text.
            string fail2 = dlFail > 0 ? L($" · {dlFail} tải lỗi (xem thẻ đỏ)", $" · {dlFail} download failed (see red card)") : "";
            if (plan.Phase == FlowPhase.Downloading)
            {
                var (viet, eng) = DownloadFirstPlan.DownloadPhaseText(plan.DownloadDone, plan.DownloadTotal, dlFail, plan.Items.Count, cardHint: true);
                // Download progress counts finished files, for example 3 of 8 → 37.5.
                return (L("Đang tải", "Downloading"), L(viet, eng),
                        plan.DownloadDone * 100.0 / Math.Max(1, plan.DownloadTotal));
            }

            // Only the NewPcFlow plan can report more pending installs than the local queue holds.
            // Taking the larger value keeps the waiting count from shrinking too early.
            if (NewPcFlow != null && ReferenceEquals(plan, NewPcFlow))
                queued = Math.Max(queued, plan.PendingInstall);
            var (viet2, eng2) = plan.InstallLine(queued);
            return (L("Đang cài đặt", "Installing"), L(viet2, eng2) + fail2,
                    plan.InstallProcessed * 100.0 / Math.Max(1, plan.InstallTotal));
        }

        bool dl = _running != null && _running.Progress.Phase == WingetPhase.Downloading;
        return (removing ? L("Đang gỡ", "Uninstalling") : dl ? L("Đang tải", "Downloading") : L("Đang cài đặt", "Installing"),
                L($"Xong {_queueDone}/{total} · {queued} đang chờ", $"{_queueDone}/{total} done · {queued} waiting"),
                _queueDone * 100.0 / total);
    }

    // One step line for the running app, phase by phase, plus its percent when
    // the installer reports one. Direct vendor downloads and Microsoft Store
    // installs each get their own wording.
    private (string Step, double? Pct) RunStep(AppItem a)
    {
        // A gate note replaces every phase line and suppresses the percent.
        if (a.GateNote.Length > 0) return (a.GateNote, null);
        if (a.Uninstalling)
            return (L("Gỡ im lặng trước; nếu hiện cửa sổ trình gỡ, hãy làm theo cửa sổ đó",
                      "Silent uninstall first; if an uninstaller window appears, follow it"), null);

        var progress = a.Progress;
        UpdateSpeed(a, progress);
        bool store = a.Catalog?.Store ?? false;
        // The default phase means the installer has not yet reported anything.
        bool starting = progress.Phase == default(WingetPhase);
        string step;
        if (progress.Phase == WingetPhase.Downloading && progress.BytesTotal > 0)
        {
            step = L("Đang tải · " + Size(progress.BytesDone) + " / " + Size(progress.BytesTotal),
                     "Downloading · " + Size(progress.BytesDone) + " / " + Size(progress.BytesTotal));
            // Speed and ETA appear only above 1 KiB/s. This avoids dividing by a zero rate and
            // avoids huge estimates from a trickle.
            if (_bps > 1024)
            {
                step += L(" · " + Size((long)_bps) + "/giây", " · " + Size((long)_bps) + "/s");
                // Example: 50 MiB left at 2 MiB/s gives 25 seconds.
                double secondsLeft = (progress.BytesTotal - progress.BytesDone) / _bps;
                // An estimate under one second is left off.
                if (secondsLeft >= 1)
                    step += L(" · còn khoảng " + Eta(secondsLeft), " · about " + Eta(secondsLeft) + " left");
            }
        }
        else if (a.Direct && progress.Phase == WingetPhase.Installing && a.DirectDetail.Length > 0)
            step = a.DirectDetail;
        else if (a.Direct && starting && a.DirectStage == SoftwareInstallStage.Verifying)
            step = L("Đang kiểm tra tệp an toàn…", "Checking the file is safe…");
        else if (a.Direct && a.DirectStage == SoftwareInstallStage.VerifyingInstall)
            step = L("Đang kiểm chứng phần mềm trên máy…", "Verifying the app on this PC…");
        else if (a.Direct && starting)
            step = L("Đang chuẩn bị tải từ nhà phát hành…", "Preparing the download from the publisher…");
        else if (store)
            step = progress.Phase == WingetPhase.Installing
                ? L("Microsoft Store đang cài (có thể mất vài phút)…", "Microsoft Store is installing (may take a few minutes)…")
                : L("Đang kết nối Microsoft Store…", "Connecting to Microsoft Store…");
        else
            step = progress.Phase switch
            {
                WingetPhase.Downloading => L("Đang kết nối máy chủ của nhà phát hành…", "Connecting to the publisher's server…"),
                WingetPhase.Installing => progress.Percent.HasValue
                    ? L("Đang cài đặt…", "Installing…")
                    : L("Đã tải và kiểm tra an toàn · đang cài (trình cài không báo %)", "Downloaded and safety-checked · installing (no % reported)"),
                _ => L("Đang tìm phần mềm…", "Finding the app…"),
            };
        return (step, progress.Percent);
    }

    // Notice cards for the running item: stalled installer, waiting dialog,
    // busy Windows Installer, admin prompt, pending restart. Rebuilt only when
    // their inputs change.
    private void PaintNotices(bool active)
    {
        // When the batch is idle the signature is empty. That clears the notices once and then
        // skips further repaints while it stays idle.
        var a = active ? _running : null;
        var sig = a == null ? "" : $"{a.Id}:{a.RebootWarn}:{a.Notice}:{a.StalledMin}:{a.DialogHint}:{a.AdminWarn}";
        // Rebuilding on every progress tick would recreate the buttons under the cursor, so cards
        // change only when an input in the signature changes.
        if (sig == _runNoticeSig) return;
        _runNoticeSig = sig;
        _pNotices.Children.Clear();

        // Mutually exclusive with the hints below: the watchdog's own ask.
        if (a != null && a.Notice == InstallNotice.Stalled)
        {
            var (viet, eng) = InstallWatchText.Stalled(a.StalledMin);
            var snooze = new Button
            {
                Content = L("Chờ thêm", "Wait longer"),
                Padding = new Thickness(12, 4, 12, 5), Margin = new Thickness(0, 0, 8, 0),
                ToolTip = L("Ẩn cảnh báo thêm vài phút. Tới 20 phút mà trình cài vẫn đứng yên thì EVVOVO tự dừng.",
                            "Hide this warning for a few more minutes. If the installer is still stuck at 20 minutes, EVVOVO stops it.")};
            snooze.SetResourceReference(StyleProperty, "HubBtnMain");
            // Clearing Notice changes the signature, so the repaint removes the stalled card
            // immediately.
            snooze.Click += (_, _) => { a.Watch?.Snooze(DateTime.UtcNow); a.Notice = InstallNotice.None; PaintProgress(); };
            var stop = new Button {
                Content = L("Dừng cài", "Stop install"),
                Padding = new Thickness(12, 4, 12, 5),
                ToolTip = L("Kết thúc trình cài này (cả các tiến trình con) rồi cài tiếp mục sau.",
                            "End this installer (and its child processes), then continue with the next item.")};
            stop.SetResourceReference(StyleProperty, "HubBtnSoft");
            stop.Click += (_, _) => StopCurrent();
            var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            actions.Children.Add(snooze);
            actions.Children.Add(stop);
            _pNotices.Children.Add(Notice(true, L(viet, eng),
                L("Thường chỉ cần chờ thêm. Trình cài cũng có thể đang mở một hộp thoại chờ bạn — kiểm tra cửa sổ trình cài / thanh tác vụ. Nếu vẫn đứng yên lâu, bấm “Dừng cài” để chuyển sang ứng dụng tiếp theo.",
                  "Usually it just needs more time. The installer may also be showing a dialog waiting for you — check the installer window / taskbar. If it stays stuck, press “Stop install” to move on to the next app."), actions));
        }
        else if (a != null && a.DialogHint)
        {
            // The body depends on elevation, so the same dialog hint reads differently when
            // already running as administrator.
            var (vt, et) = HubListLogic.DialogHintTitle;
            var (vb, eb) = HubListLogic.DialogHintBody(ElevationService.IsElevated);
            _pNotices.Children.Add(Notice(true, L(vt, et), L(vb, eb), null));
        }
        else if (a != null && a.Notice == InstallNotice.MsiBusy)
        {
            var (viet, eng) = InstallWatchText.MsiBusy;
            _pNotices.Children.Add(Notice(false, L(viet, eng), L(
                "EVVOVO tự cài tiếp khi Windows Installer rảnh.",
                "EVVOVO continues automatically once Windows Installer is free."), null));
        }
        // Admin prompt note, unless the dialog hint already speaks for it.
        if (a?.AdminWarn == true && !a.DialogHint)
        {
            // This can appear alongside the stalled or MSI-busy card. Only the dialog hint
            // suppresses it.
            var (vt, et) = HubListLogic.AdminWarnTitle;
            var (vb, eb) = HubListLogic.AdminWarnBody;
            _pNotices.Children.Add(Notice(false, L(vt, et), L(vb, eb), null));
        }
        // Restart pending: installers may hang until the PC restarts.
        if (a != null && a.RebootWarn)
        {
            // This is independent of the cards above and can stack with any of them.
            var (viet, eng) = InstallWatchText.RebootPending;
            _pNotices.Children.Add(Notice(true, L(viet, eng), L(
                "Bộ cài có thể chờ rất lâu hoặc không phản hồi khi máy đang chờ khởi động lại.",
                "Installers may wait a long time or stop responding while the PC is waiting for a restart."), null));
        }
        _pNotices.Visibility = _pNotices.Children.Count > 0
            ? Visibility.Visible : Visibility.Collapsed;
    }

    // Restart offer — never restarts the PC by itself. "Để sau" hides it until
    // the batch outcome changes, so the app stays usable.
    private Border BuildRebootBanner()
    {
        var now = new Button {
            Content = L("Khởi động lại ngay", "Restart now"),
            Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 8, 0)};
        now.SetResourceReference(StyleProperty, "HubBtnMain");
        now.Click += (_, _) => RestartNow();
        var later = new Button {
            Content = L("Để sau", "Later"),
            Padding = new Thickness(12, 5, 12, 5)};
        later.SetResourceReference(StyleProperty, "HubBtnSoft");
        // Only the current signature is stored. No timer is involved, so the banner returns only
        // through a later repaint.
        later.Click += (_, _) => { _rebootLaterSig = _batchSig; _rebootBanner.Visibility = Visibility.Collapsed; };
        var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        actions.Children.Add(now);
        actions.Children.Add(later);
        var banner = Notice(true,
            L("Một số phần mềm cần khởi động lại để hoàn tất", "Some apps need a restart to finish"),
            L("Lưu công việc đang mở trước khi khởi động lại. EVVOVO không tự khởi động lại máy.",
              "Save your open work before restarting. EVVOVO never restarts the PC on its own."), actions);
        banner.Margin = new Thickness(0, 0, 0, 12);
        // The banner starts hidden. PaintProgress alone decides when it is shown.
        banner.Visibility = Visibility.Collapsed;
        return banner;
    }
}
