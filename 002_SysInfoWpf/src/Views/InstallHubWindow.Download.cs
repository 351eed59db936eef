/*
 * Downloads direct-installer apps ahead of their install turn and shows that work on the hub's
 * progress panel. DownloadPhaseAsync builds a DownloadFirstPlan from the queued items and drives
 * DownloadOneAsync for each. FlowChanged turns flow status changes into item notes and failures,
 * and FlowFinish later writes the install outcome back onto the flow item. KickPrefetch separately
 * starts background prefetches during installs; both paths share _prefetched, so an app fetched
 * once is not fetched again until FlowFinish clears it. The rest builds the progress card and the
 * not-elevated warnings.
 */
using SysInfoWpf.Controls.Wizard;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using SysInfoWpf.Services;
using SysInfoWpf.Services.SoftwareCenter;
using SysInfoWpf.Services.SoftwareCenter.Install;

namespace SysInfoWpf.Views;

internal sealed partial class InstallHubWindow
{
    private async Task DownloadPhaseAsync()
    {
        // Only items still Queued at this moment enter the plan, and the list is materialized so
        // later state changes don't alter it.
        var queued = _queue.Where(x => x.State == ItemState.Queued).ToList();
        // When a new-PC flow exists, the items are only registered with it and no download runs
        // here; keys it already has are skipped, so repeated calls add no duplicates.
        if (NewPcFlow != null)
        {
            foreach (var a in queued)
                if (NewPcFlow.Find(FlowKey(a)) == null)
                    NewPcFlow.Add(FlowKey(a), a.Name, KindOf(a));
            return;
        }
        // A fresh plan per call replaces any previous one held in _flow.
        _flow = new DownloadFirstPlan();
        foreach (var a in queued) _flow.Add(FlowKey(a), a.Name, KindOf(a));
        // With no installer, or no item of the Direct kind, there is nothing to prefetch, so the
        // plan starts at once.
        if (_installer == null || !queued.Any(x => KindOf(x) == FlowKind.Direct))
        {
            _flow.Start();
            return;
        }
        // The token source is shared with KickPrefetch, so cancelling it reaches both kinds of
        // download.
        _prefetchCts ??= new CancellationTokenSource();
        // The flag is raised around the whole download and cleared in finally, even when
        // DownloadOneAsync throws OperationCanceledException on a user cancel; each change is
        // followed by a repaint.
        _downloadPhase = true;
        PaintProgress(false);
        try
        {
            // Each flow item id is mapped back to its AppItem for DownloadOneAsync, and status
            // changes come back through FlowChanged.
            await DownloadFirstPlan.DownloadAllAsync(_flow,
                (fi, ct) => DownloadOneAsync(FlowAppItem(fi.Id), ct),
                FlowChanged, _prefetchCts.Token, 3);
        }
        finally
        {
            _downloadPhase = false;
            PaintProgress(false);
        }
    }

    private async Task<DownloadFirstPlan.StepResult> DownloadOneAsync(AppItem a, CancellationToken ct)
    {
        // An item that left the queue is reported as cancelled, unless it belongs to a new-PC
        // download, which runs for items that are not Queued.
        if (a.State != ItemState.Queued && !_newPcDl.Contains(a))
            return new DownloadFirstPlan.StepResult(FlowStatus.Cancelled, "Đã bỏ khỏi hàng đợi", "Removed from the queue");
        // A file already fetched by KickPrefetch or an earlier call counts as downloaded, and no
        // new request is made.
        if (IsPrefetched(a)) return new DownloadFirstPlan.StepResult(FlowStatus.Downloaded, "", "");
        var req = DirectRequest(a);
        // The request is built as for an install and marked PrefetchOnly; success is recorded in
        // _prefetched rather than as an item state.
        req.PrefetchOnly = true;
        // Tiến độ hiện ở "Đang tải" (FlowNote). Không đụng FlowStatus.Installing
        // để tách bạch với pha cài sau này.
        var prog = new Progress<SoftwareInstallProgress>(p =>
        {
            // Late reports that arrive after the item left the queue are dropped, so its note is
            // not rewritten.
            if (a.State != ItemState.Queued && !_newPcDl.Contains(a)) return;
            // _flowNoteAt is one field shared by all items, so Downloading reports from every
            // parallel download together pass at most once per 400 ms; Verifying and other stages
            // always pass and reset the timer. Example: reports at 0, 150 and 450 ms paint at 0
            // and 450.
            if (DateTime.UtcNow - _flowNoteAt < TimeSpan.FromMilliseconds(400)
                && p.Stage == SoftwareInstallStage.Downloading) return;   // đỡ rung bảng
            _flowNoteAt = DateTime.UtcNow;
            // Byte counts are shown only when the total is known and above zero; a missing done
            // count shows as 0.
            a.FlowNote = p.Stage == SoftwareInstallStage.Downloading && p.BytesTotal is > 0
                ? L("Đang tải · " + Size(p.BytesDone ?? 0) + " / " + Size(p.BytesTotal.Value),
                    "Downloading · " + Size(p.BytesDone ?? 0) + " / " + Size(p.BytesTotal.Value))
                : p.Stage == SoftwareInstallStage.Verifying
                    ? L("Đang kiểm tra tệp an toàn…", "Checking the file is safe…")
                    : L("Đang tải…", "Downloading…");
            PaintProgress(false);
        });
        var sw = Stopwatch.StartNew();
        // InstallAsync runs on a pool thread, while the Progress instance posts its callback to
        // the context captured when it was created.
        var r = await Task.Run(() => _installer!.InstallAsync(req, prog, ct));
        Diag.Log("InstallHub", "Info", $"tai truoc: {a.Name} {r?.Error} {sw.ElapsedMilliseconds} ms");
        // A null result counts as a download failure with the generic run error text.
        if (r == null)
        {
            var (vN, eN) = LanguageManager.Both(() => RunErrorText);
            return new DownloadFirstPlan.StepResult(FlowStatus.DownloadFailed, vN, eN);
        }
        if (r.Error == SoftwareInstallError.None)
        {
            // Recording success makes IsPrefetched skip a second fetch until FlowFinish removes
            // the item; the source host is kept for display.
            _prefetched.Add(a);
            a.DownloadHost = DownloadSourceText.Host(r.UsedUrl);
            return new DownloadFirstPlan.StepResult(FlowStatus.Downloaded, "", "");
        }
        // A user cancel is rethrown instead of being reported as a failed step.
        if (r.Error == SoftwareInstallError.UserCancelled) throw new OperationCanceledException();
        // DirectError keeps the reason on the item; every other error becomes DownloadFailed with
        // localized text, and the technical log is written.
        a.DirectError = r.Error;
        var (vi, en) = LanguageManager.Both(() => SoftwareCenterText.Error(r.Error));
        Diag.Log("InstallHub", "Warn", "tai truoc loi " + a.Name + " " + r.Error + ": " + r.TechLog);
        return new DownloadFirstPlan.StepResult(FlowStatus.DownloadFailed, vi, en);
    }

    private bool IsPrefetched(AppItem? a) => a != null && _prefetched.Contains(a);

    /// <summary>
    /// Runs on each status change of a flow item; ids with no matching AppItem are ignored, and
    /// statuses other than the three handled only trigger a repaint.
    /// </summary>
    private void FlowChanged(FlowItem fi)
    {
        var a = FlowAppItem(fi.Id);
        if (a == null) return;
        switch (fi.Status)
        {
            case FlowStatus.Downloading:
                a.FlowNote = L("Đang tải…", "Downloading…");
                break;
            case FlowStatus.Downloaded:
                a.FlowNote = L("Đã tải và kiểm tra · chờ tới lượt cài", "Downloaded and verified · waiting to install");
                break;
            case FlowStatus.DownloadFailed:
                // Mục đã rời hàng đợi thì đừng ghi đè trạng thái đã có.
                if (a.State == ItemState.Queued)
                {
                    a.FlowNote = "";
                    // The failure counts as a finished queue item: _queueDone goes up and
                    // JobFinish and PaintCard run once, since a second DownloadFailed finds the
                    // item no longer Queued.
                    a.State = ItemState.Failed;
                    a.ResultOk = false;
                    a.SetResult(() => L("Tải lỗi: " + fi.ReasonVi, "Download failed: " + fi.ReasonEn));
                    _queueDone++;
                    JobFinish(a);
                    PaintCard(a);
                }
                break;
        }
        PaintProgress(false);
    }

    /// <summary>
    /// Clearing _prefetched means a requeued item downloads again. Items missing from the flow, or
    /// whose download already failed, keep their flow status.
    /// </summary>
    private void FlowFinish(AppItem a)
    {
        a.FlowNote = "";
        _prefetched.Remove(a);
        var flow = FlowNow;
        var fi = flow?.Find(FlowKey(a));
        if (fi == null || fi.Status == FlowStatus.DownloadFailed) return;
        // When FinalFlowStatus returns Cancelled, this chooses MarkStopped over the
        // removed-from-queue text.
        bool stopped = a.State == ItemState.Failed && HubListLogic.IsCancelExit(a.ExitCode);
        var s = HubWorkLogic.FinalFlowStatus(a.State == ItemState.Done, a.State == ItemState.Failed, a.ResultOk, a.ExitCode);
        switch (s)
        {
            // The item's result text is passed as both language reasons.
            case FlowStatus.InstallFailed: flow!.Set(fi, FlowStatus.InstallFailed, a.Result, a.Result); break;
            case FlowStatus.Cancelled:
                if (stopped) flow!.MarkStopped(fi, "Đã dừng theo yêu cầu", "Stopped on request");
                else flow!.Set(fi, FlowStatus.Cancelled, "Đã bỏ khỏi hàng đợi", "Removed from the queue");
                break;
            default: flow!.Set(fi, s, "", ""); break;
        }
    }

    /// <summary>
    /// A no-op when either the item or the current flow is missing; otherwise HubWorkLogic.Requeue
    /// puts the item back into the flow.
    /// </summary>
    private void FlowAppend(AppItem? item)
    {
        var f = FlowNow;
        if (item == null || f == null) return;
        HubWorkLogic.Requeue(f, FlowKey(item), item.Name, KindOf(item));
        PaintProgress(false);
    }

    /// <summary>
    /// Main tải app 1 máy mới lúc máy sau đang cài — cùng engine, dòng riêng.
    /// </summary>
    internal async Task<DownloadFirstPlan.StepResult> NewPcDownloadAsync(string id, CancellationToken ct)
    {
        // Items that aren't catalog apps with a direct installer, aren't selectable, or have no
        // installer available report Downloaded at once, so the new-PC flow moves on without
        // fetching them.
        var a = FlowAppItem(id);
        if (a?.Catalog is not CatalogApp || !a.Direct || _installer == null || !a.Selectable)
            return new DownloadFirstPlan.StepResult(FlowStatus.Downloaded, "", "");
        // _newPcDl lets DownloadOneAsync and its progress callback work on an item that is not
        // Queued; finally removes it and clears the note even on failure or cancel.
        _newPcDl.Add(a);
        try { return await DownloadOneAsync(a, ct); }
        finally { _newPcDl.Remove(a); a.FlowNote = ""; }
    }

    private void KickPrefetch()
    {
        // Nothing starts without an installer or when the parallel-download setting is off.
        if (_installer == null || !AppSettings.InstallParallelDownload) return;
        _prefetchCts ??= new CancellationTokenSource();
        var ct = _prefetchCts.Token;
        // Removed items and ones already fetching or fetched are skipped. Take fills the free
        // slots: with one prefetch in flight it starts up to two more, and Math.Max keeps it at
        // zero when three or more are running.
        foreach (var a in _queue
                     .Where(x => x.State == ItemState.Queued && x.Direct && !x.Remove
                                 && !_prefetching.Contains(x) && !IsPrefetched(x))
                     .Take(Math.Max(0, 3 - _prefetching.Count)).ToList())
        {
            _prefetching.Add(a);
            var req = DirectRequest(a);
            req.PrefetchOnly = true;
            var name = a.Name;
            var sw = Stopwatch.StartNew();
            Diag.Log("InstallHub", "Info", $"tai san bat dau: {name} t={DateTime.Now:HH:mm:ss.fff}");
            // These requests report no progress. The continuation runs on the synchronization
            // context current at this call (FromCurrentSynchronizationContext throws if there is
            // none), so the shared sets are updated there.
            Task.Run(() => _installer.InstallAsync(req, null, ct))
                .ContinueWith(t =>
                {
                    _prefetching.Remove(a);
                    // A faulted or cancelled task yields no result and is treated like a failure,
                    // so the item is not marked prefetched.
                    var r = t.Status == TaskStatus.RanToCompletion ? t.Result : null;
                    if (r != null && r.Error == SoftwareInstallError.None)
                    {
                        _prefetched.Add(a);
                        a.DownloadHost = DownloadSourceText.Host(r.UsedUrl);
                    }
                    Diag.Log("InstallHub", "Info", $"tai san xong: {name} {r?.Error ?? (object)t.Status} {sw.ElapsedMilliseconds} ms");
                    // Each completion refills the freed slot while apps are busy and the token has
                    // not been cancelled.
                    if (!ct.IsCancellationRequested && AppsBusy) KickPrefetch();
                }, CancellationToken.None, TaskContinuationOptions.None,
                TaskScheduler.FromCurrentSynchronizationContext());   // tải ngầm xen lượt cài suốt pha cài
        }
    }

    /// <summary>
    /// Builds the progress card: a five-row grid with the big percentage and icon beside the title
    /// and subtitle, then the bar, notices and current item, the action buttons, and the queue
    /// list. The reboot banner and admin-warning host sit above the grid, and the card starts
    /// collapsed.
    /// </summary>
    private Border BuildProgressPanel()
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        _pIcon.Width = 32; _pIcon.Height = 32; _pIcon.CornerRadius = new CornerRadius(8);
        _pIcon.Margin = new Thickness(0, 0, 10, 0); _pIcon.VerticalAlignment = VerticalAlignment.Center;
        _pIcon.SetResourceReference(Border.BackgroundProperty, "AccentSoftBrush");
        _pBig.FontSize = 44; _pBig.FontWeight = FontWeights.Bold; _pBig.VerticalAlignment = VerticalAlignment.Center;
        _pBig.Margin = new Thickness(0, 0, 18, 0);
        _pBig.SetResourceReference(TextBlock.ForegroundProperty, "HubAccentTextBrush");
        g.Children.Add(new StackPanel { Orientation = Orientation.Horizontal,
            Children = { _pBig, _pIcon } });

        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        _pTitle.FontSize = 16; _pTitle.FontWeight = FontWeights.Bold; _pTitle.TextWrapping = TextWrapping.Wrap;
        stack.Children.Add(_pTitle);
        _pSub.FontSize = 13; _pSub.Margin = new Thickness(0, 2, 0, 0); _pSub.TextWrapping = TextWrapping.Wrap;
        _pSub.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
        stack.Children.Add(_pSub);
        Grid.SetColumn(stack, 1);
        g.Children.Add(stack);

        _pPct.FontSize = 15; _pPct.FontWeight = FontWeights.SemiBold;

        _btnStop = _runWiz.Stop;   // Dừng nằm ở thanh chung của wizard
        // Only the tooltip and the StopRequested handler are set here; StopQueue(true) does the
        // stopping.
        _btnStop.ToolTip = L("Bỏ các ứng dụng đang chờ và dừng ứng dụng đang cài (đang tải thì hủy tải; trình cài đang chạy thì bị đóng hẳn). Trình cài bị dừng giữa chừng có thể để lại bản cài dở — kiểm tra lại hoặc cài lại sau.",
            "Drop the waiting apps and stop the app being installed (a download is cancelled; a running installer is closed). An installer stopped midway may leave a partial install — check again or reinstall later.");
        _runWiz.StopRequested += () => StopQueue(true);

        var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        _btnRetry = new Button { Padding = new Thickness(12, 4, 12, 5), FontSize = 13, Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        _btnRetry.SetResourceReference(FrameworkElement.StyleProperty, "HubBtnMain");
        _btnRetry.ToolTip = L("Chọn lại mọi mục tải lỗi / cài lỗi — tick đồng ý rồi bấm Cài.",
            "Selects every item that failed to download or install again — tick to accept, then press Install.");
        _btnRetry.Click += (_, _) =>
        {
            // Retry reselects every batch item that RetryCandidate accepts and returns to the
            // Review step, where the user confirms again.
            foreach (var a in _batch.Where(RetryCandidate)) a.Selected = true;
            RenderStates();
            SetStep(HubStep.Review);
        };
        actions.Children.Add(_btnRetry);
        _btnDetail = new Button { Padding = new Thickness(12, 4, 12, 5), FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
        _btnDetail.SetResourceReference(FrameworkElement.StyleProperty, "HubBtnSoft");
        // Marks the detail state as the user's choice and resets _batchSig before repainting.
        _btnDetail.Click += (_, _) => { _pDetailOpen = !_pDetailOpen; _pDetailUser = true; _batchSig = null; PaintProgress(false); };
        actions.Children.Add(_btnDetail);
        Grid.SetRow(actions, 3); Grid.SetColumnSpan(actions, 3);
        g.Children.Add(actions);

        _pNotices.Margin = new Thickness(0, 10, 0, 0);
        _pNow.Margin = new Thickness(0, 10, 0, 0);
        var info = new StackPanel();
        info.Children.Add(_pNotices);
        info.Children.Add(_pNow);
        Grid.SetRow(info, 2); Grid.SetColumnSpan(info, 3);
        g.Children.Add(info);

        _pBar.Margin = new Thickness(0, 10, 0, 0);
        _pBar.Template = RoundBarTemplate();
        _pBar.SetResourceReference(Control.ForegroundProperty, "HubAccentBrush");
        _pBar.SetResourceReference(Control.BackgroundProperty, "LineBrush");
        System.Windows.Automation.AutomationProperties.SetName(_pBar, L("Tiến độ cả hàng đợi", "Overall queue progress"));
        Grid.SetRow(_pBar, 1); Grid.SetColumnSpan(_pBar, 3);
        g.Children.Add(_pBar);

        _qList.Margin = new Thickness(0, 8, 0, 0);
        _pScroll = new ScrollViewer { Content = _qList, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        Grid.SetRow(_pScroll, 4); Grid.SetColumnSpan(_pScroll, 3);
        g.Children.Add(_pScroll);

        _rebootBanner = BuildRebootBanner();
        var outer = new StackPanel { Children = { _rebootBanner, _pAdminHost, g } };
        // Khung cảnh báo admin; nội dung sinh ở PaintAdminWarns.
        var p = Panel(outer, new Thickness(12, 0, 12, 12));
        p.Padding = new Thickness(20, 16, 20, 16);
        p.CornerRadius = new CornerRadius(16);
        p.Visibility = Visibility.Collapsed;
        return p;
    }

    /// <summary>Khóa nhóm UAC theo loại trình cài, phạm vi cài và Store.</summary>
    private static (InstallerType? t, string sc, bool store) ScopeKey(AppItem? a)
    {
        // A direct version's own scope wins when it is non-empty, else the approved scope is used,
        // and direct versions never count as Store. Without a catalog entry the key has no type,
        // an empty scope and no Store flag.
        var c = a?.Catalog;
        if (c is null) return (null, "", false);
        if (c.DirectVersion != null) return (c.DirectVersion.Type, c.DirectVersion.Scope is { Length: > 0 } s ? s : c.ApprovedScope, false);
        return (c.ApprovedWinget?.Type, c.ApprovedScope, c.Store);
    }

    private void PaintAdminWarns()
    {
        // Two not-elevated warnings are kept: one for the picked items on the review step, and one
        // for the batch on the progress card. When elevated, both counts are zero.
        var admin = ElevationService.IsElevated;
        var uacDenied = AppsBusy;
        var rem = admin ? 0 : HubListLogic.MachineWideCount(Picked().Select(ScopeKey));
        // The signature joins the count and AppsBusy; for example, 2 machine-wide items while busy
        // give "2:True". It is empty when no warning is due, and content is rebuilt only when it
        // changes, so repeated paints leave the shown warning alone.
        var sigR = HubListLogic.ShowNotElevatedBatchWarn(admin, rem) ? $"{rem}:{uacDenied}" : "";
        if (sigR != _reviewAdminSig)
        {
            _reviewAdminSig = sigR;
            _reviewAdminHost.Content = sigR.Length > 0 ? AdminBatchWarn(rem, uacDenied) : null;
            _reviewAdminHost.Visibility = sigR.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        // This count covers the whole batch except removed items rather than the current picks, so
        // it has its own signature field.
        var remP = admin ? 0 : HubListLogic.MachineWideCount(_batch.Where(x => !x.Remove).Select(ScopeKey));
        var sigP = HubListLogic.ShowNotElevatedBatchWarn(admin, remP) ? $"{remP}:{uacDenied}" : "";
        if (sigP != _pAdminSig)
        {
            _pAdminSig = sigP;
            _pAdminHost.Content = sigP.Length > 0 ? AdminBatchWarn(remP, uacDenied) : null;
            _pAdminHost.Visibility = sigP.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
