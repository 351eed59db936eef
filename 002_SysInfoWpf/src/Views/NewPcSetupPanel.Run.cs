/*
 * Runs the new-PC setup batch. RunAsync builds a plan from the selected tasks, from retry
 * candidates, or from a resumed checkpoint, and saves a checkpoint. It then downloads installers
 * first through DownloadFirstAsync and hands the plan to NewPcRunLogic.RunPlanAsync, whose step
 * callbacks set CurrentTask and StepIndex, repaint, and re-save the checkpoint. Every update goes
 * out through Changed, which raises RunChanged and rebuilds the plan view; wizard cards get their
 * state through ReportCard. AskNetwork fills _offlineSkip, which DownloadFirstAsync and RunAsync
 * read and RunAsync clears at the end. Stopping is cooperative: StopRequested sets _stop, cancels
 * downloads and may end the running installer, while a one-second timer shows or hides the
 * stuck-installer banner.
 */
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using SysInfoWpf.Controls.Wizard;
using SysInfoWpf.Services;
using SysInfoWpf.Services.NewPc;
using SysInfoWpf.Services.SoftwareCenter.Install;
using SysInfoWpf.Services.Wizard;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;

namespace SysInfoWpf.Views;

/// <summary>"Máy mới" — bảng điều phối.</summary>
internal sealed partial class NewPcSetupPanel : UserControl, IWizardFlow
{
    /// <summary>Flow tải-trước-cài của lượt đang chạy.</summary>
    internal DownloadFirstPlan Flow { get; private set; }
    /// <summary>Mục đang chạy (null giữa 2 mục) + vị trí "n/total" của nó.</summary>
    internal NewPcTask CurrentTask { get; private set; }
    /// <summary>
    /// StepIndex and StepTotal hold the n and total passed to the step-start callback of
    /// RunPlanAsync. Before the first step, StepIndex is 0 and StepTotal is the plan size.
    /// </summary>
    internal int StepIndex { get; private set; }
    internal int StepTotal { get; private set; }
    /// <summary>Lúc bắt đầu lượt chạy hiện tại (UTC).</summary>
    internal DateTime RunStartedUtc { get; private set; }
    /// <summary>
    /// True only when the plan has a Runtime-stage task and Windows reports a pending reboot at the
    /// moment the run starts.
    /// </summary>
    internal bool RebootPendingWarn { get; private set; }
    /// <summary>
    /// Raised by Changed on every progress update, just before the plan view is rebuilt.
    /// </summary>
    internal event Action RunChanged;

    private async Task DownloadFirstAsync(List<NewPcTask> plan)
    {
        // A new flow replaces any earlier one and is published on Hub.NewPcFlow; RunAsync sets
        // that back to null in its finally block.
        var flow = Flow = new DownloadFirstPlan();
        var byId = new Dictionary<string, NewPcTask>(StringComparer.OrdinalIgnoreCase);
        // Only tasks with a wingetId that were not postponed for being offline are downloaded. Ids
        // compare case-insensitively, so two tasks naming the same package download it once and
        // the first task owns it.
        foreach (var t in plan.Where(t => t.Options.ContainsKey("wingetId") && !_offlineSkip.Contains(t.Id)))
        {
            var id = t.Options["wingetId"];
            if (byId.ContainsKey(id)) continue;
            byId[id] = t;
            var app = Hub.NewPcApp(id);
            // An app whose hub entry is Direct is downloaded as Packaged; any other app, including
            // one the hub does not know (null), gets the Runtime kind.
            flow.Add(id, L(t.Vi, t.En), app?.Direct == true ? FlowKind.Packaged : FlowKind.Runtime);
        }
        Hub.NewPcFlow = flow;
        Changed();
        // The message is shown only when at least one item actually needs downloading.
        if (flow.DownloadTotal > 0)
            Say("Đang tải trước các bộ cài — tải hết rồi mới cài lần lượt.",
                "Downloading the installers first — everything downloads, then installs one by one.");
        // The linked token lets both Stop (through _dlCts) and a run abort (through _abort) cancel
        // the downloads.
        await DownloadFirstPlan.DownloadAllAsync(flow, (fi, ct) => Hub.NewPcDownloadAsync(fi.Id, ct),
            // Tải lỗi thì ghi đỏ ngay ở mục đó.
            fi =>
            {
                // A failed download only matters here if it maps back to one of this plan's tasks.
                if (fi.Status == FlowStatus.DownloadFailed && byId.TryGetValue(fi.Id, out var t))
                {
                    // Có bản dự phòng thì mục không bị kết lỗi lúc tải: lúc cài sẽ thử bản dự phòng.
                    if (Hub.NewPcApp(fi.Id)?.HasNext == true)
                        Say($"{t.Vi}: tải thẳng lỗi ({fi.ReasonVi}) — lúc cài sẽ thử bản dự phòng qua winget.",
                            $"{t.En}: direct download failed ({fi.ReasonEn}) — the install step will try the winget fallback.");
                    else
                    {
                        // Không có bản dự phòng: ghi lỗi và bỏ mục khỏi plan.
                        t.Set(NewPcState.Failed,
                            "tải lỗi: " + fi.ReasonVi, "download failed: " + fi.ReasonEn);
                        // Removing the task from the plan means RunPlanAsync never tries to
                        // install it; it keeps its Failed state for the summary.
                        plan.Remove(t);
                        Paint(t);
                    }
                }
                Changed();
            }, (_dlCts = CancellationTokenSource.CreateLinkedTokenSource(_abort.Token)).Token);
        // Disposed and cleared as soon as downloading ends, so a later Stop during installs skips
        // the _dlCts cancel.
        _dlCts.Dispose();
        _dlCts = null;
        // Nút Dừng / đóng cửa sổ huỷ tải → không được bắt đầu cài.
        if (flow is { Phase: FlowPhase.Done, Items: { } items } && items.Any(i => i.Status == FlowStatus.Cancelled))
            _stop = true;
    }

    /// <summary>The plan or its rules changed: tells the hub as any progress update does.</summary>
    private void HubStateChanged() => Changed();

    /// <summary>
    /// ended is true only for the last Changed in RunAsync, after the run is over.
    /// </summary>
    private void Changed(bool ended = false)
    {
        RunChanged?.Invoke();
        UpdatePlanView(BuildPlanView(ended));
    }

    private bool AskNetwork()
    {
        // The postponed list is rebuilt on each call. The method returns true right away when a
        // network is available or when no task needs one.
        _offlineSkip.Clear();
        if (NetworkInterface.GetIsNetworkAvailable()) return true;
        var batch = CurrentPlan().Where(NeedsNetwork).ToList();
        if (batch.Count == 0) return true;
        // In unattended mode no dialog is shown; network tasks are postponed directly. Cancel in
        // the dialog returns false.
        if (!Unattended)
        {
            // At most four names are listed; with six items the text reads "A, B, C, D, …".
            var names = string.Join(", ", batch.Take(4).Select(t => L(t.Vi, t.En)))
                      + (batch.Count > 4 ? ", …" : "");
            if (!AppDialog.Confirm(Hub,
                    L($"Máy đang không có mạng. {batch.Count} mục cần tải từ mạng ({names}) sẽ được hoãn ở lượt này; các mục còn lại vẫn chạy.\n\nKết nối mạng rồi bấm Thử lại để chạy các mục bị hoãn.",
                      $"This PC is offline. {batch.Count} items that need to download ({names}) will be postponed in this run; the rest still run.\n\nConnect to a network, then press Retry to run the postponed items."),
                    L("Không có mạng", "No network"),
                    L("Chạy phần không cần mạng", "Run the offline part"),
                    L("Huỷ", "Cancel"), MessageBoxImage.Warning))
                return false;
        }
        // These ids make DownloadFirstAsync skip the tasks, and RunAsync puts an
        // OfflineSkipExecutor in front of the regular executors for them.
        foreach (var t in batch) _offlineSkip.Add(t.Id);
        Say($"Không có mạng: hoãn {batch.Count} mục cần tải, chạy các mục còn lại.",
            $"Offline: {batch.Count} items that need to download are postponed, running the rest.");
        return true;
    }

    /// <summary>Báo thẻ (repaint vòng timeline Máy mới) từ tiến trình mục đang chạy.</summary>
    private void ReportTask(NewPcTask t)
    {
        // Only reports while a wizard progress reporter exists, and always as a non-final report.
        if (t is not null && _wizProgress is not null) ReportCard(CardIdOf(t), false);
    }

    // Tiến độ bước đổi thành hiện trạng thẻ thuật sĩ.
    private void ReportCard(string cardId, bool final)
    {
        // Cards that are not part of this run are never reported.
        if (_wizProgress is null || !_runCards.Contains(cardId)) return;
        var ts = CardTasks(cardId);
        if (ts.Count == 0) return;
        // A card is reported as Skipped only if every one of its steps was already done before the
        // run and is still done.
        if (ts.All(t => _doneBefore.Contains(t.Id)) && NewPcRunLogic.AllDone(ts)) // xong từ trước → bỏ qua
        {
            _wizProgress.Report(new(cardId, WizardItemKind.Skipped,
                L("Đã có, bỏ qua", "Already there, skipped")));
            return;
        }
        var kind = NewPcRunLogic.CardKind(ts.Select(KindOf).ToList());
        // Thẻ một bước → ghi trạng thái bước đó; thẻ nhiều bước hiện tên bước kèm trạng thái.
        if (final && kind is WizardItemKind.Pending or WizardItemKind.Running)
            return;
        // The step whose status is shown is the single step, else the running step, else the first
        // step whose kind matches the card's kind. If none is found the text is empty.
        var sn = ts.Count == 1 ? ts[0]
               : ts.FirstOrDefault(t => t.State == NewPcState.Running) ?? ts.FirstOrDefault(t => KindOf(t) == kind);
        var st = sn is null ? "" : ts.Count == 1 ? StatusText(sn) : L(sn.Vi, sn.En) + " · " + StatusText(sn);
        _wizProgress.Report(new(cardId, kind, st));
    }

    /// <summary>Các bước gom dưới một thẻ thuật sĩ (đang chọn ở _job, hoặc lấy qua _items).</summary>
    private List<NewPcTask> CardTasks(string cardId)
    {
        // Steps of the current job come first. If there are none, the card item's own tasks are
        // used: the selected ones, or the first owned task when none is selected, so the card
        // still has one step to show.
        var ts = _job.Where(t => CardIdOf(t) == cardId).ToList();
        if (ts.Count == 0 && _items.TryGetValue(cardId, out var item))
        {
            var owned = TasksOf(item).ToList();
            ts = owned.Where(t => t.Selected).ToList();
            if (ts.Count == 0 && owned.Count > 0) ts.Add(owned[0]);
        }
        return ts;
    }

    /// <summary>Lời tổng kết theo thẻ; không có thẻ thì tổng kết theo bước.</summary>
    private (string Vi, string En) RunSummary()
    {
        // With no wizard reporter or no run cards, the summary falls back to counting steps.
        if (_wizProgress is null || _runCards.Count == 0)
            return NewPcRunLogic.Summary(_job);
        // The wording is the Apply kind only when the job is non-empty and NewPcWording classifies
        // it as Apply.
        return NewPcRunLogic.CardSummary(NewPcRunLogic.TallyCards(_runCards.Select(CardTasks)!, _cancelled, _doneBefore, _stop),
            _job.Count > 0 && NewPcWording.KindOf(_job) == NewPcPlanKind.Apply);
    }

    /// <summary>Phân loại một bước cho hiện trạng thẻ — logic thuần, xem NewPcRunLogic.CardKindOf.</summary>
    private WizardItemKind KindOf(NewPcTask t) => NewPcRunLogic.CardKindOf(t, _cancelled);

    private void StopRequested()
    {
        // Does nothing when no run is in progress.
        if (!Busy) return;
        _stop = true;
        _dlCts?.Cancel();
        // The Office cancel source may already be disposed; that exception is ignored so the stop
        // still goes on.
        try { _officeStop?.Cancel(); } catch (ObjectDisposedException) { }
        Say("Đang dừng: mục đang chạy sẽ chạy xong, các mục chưa bắt đầu sẽ bị hủy.",
            "Stopping: the running item will finish, items not yet started will be cancelled.");
        var cur = CurrentTask;
        var installId = RunningInstallId();
        // The dialog only appears when the current task is one the hub reports as still
        // installing.
        if (cur is null || installId is null) return;
        // Trình cài có thể đứng ở hộp thoại: hỏi có kết thúc nó ngay không.
        var label = L(cur.Vi, cur.En);
        // No is the default answer, so simply dismissing the dialog waits for the installer to
        // finish.
        if (AppDialog.Show(Hub,
                L($"{label} vẫn đang cài. Kết thúc trình cài ngay (cả các tiến trình con) để dừng hẳn?\n\nChọn Không để chờ mục này chạy xong rồi mới dừng.",
                  $"{label} is still installing. End the installer now (and its child processes) to stop right away?\n\nChoose No to let this item finish first."),
                Title, MessageBoxButton.YesNo, MessageBoxImage.Question,
                MessageBoxResult.No) == MessageBoxResult.Yes)
            EndRunningInstaller();
        else
            Say($"Đang dừng: chờ {label} cài xong. Nếu trình cài đứng yên, bấm “Kết thúc trình cài”.",
                $"Stopping: waiting for {label} to finish. If the installer is stuck, press “End installer”.");
    }

    /// <summary>Id winget của mục đang cài trong lượt hiện tại.</summary>
    private string RunningInstallId()
    {
        var cur = CurrentTask;
        // Returns the wingetId only while the hub reports that package as installing; otherwise it
        // returns null.
        return cur is not null && cur.Options.TryGetValue("wingetId", out var wid) && Hub.NewPcInstalling(wid) ? wid : null;
    }

    /// <summary>Kết thúc trình cài đang kẹt ở hộp thoại (cả các tiến trình con).</summary>
    private void EndRunningInstaller()
    {
        var cur = CurrentTask;
        var installId = RunningInstallId();
        // If the hub cannot end the installer, the method returns without a message.
        if (cur is null || installId is null || !Hub.NewPcEndInstaller(installId)) return;
        Say($"Đang kết thúc trình cài của {cur.Vi}…", $"Ending the installer of {cur.En}…");
        // Repaints the banner right away instead of waiting for the next timer tick.
        PaintStuck();
    }

    /// <summary>Khung cảnh báo: trình cài có thể đang chờ ở một hộp thoại — nhắc trả lời
    /// hộp thoại hoặc bấm Kết thúc trình cài. Ẩn sẵn; chỉ hiện khi mục đang cài cần.</summary>
    private Border StuckBanner()
    {
        // The banner is built once and kept in _stuckBanner, which PaintStuck shows or hides.
        var (titleVi, titleEn) = HubListLogic.DialogHintTitle;
        var (nowVi, nowEn) = HubListLogic.DialogHintBody(ElevationService.IsElevated);
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = L(titleVi, titleEn),
            FontWeight = FontWeights.SemiBold, FontSize = 13.5, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock
        {
            Text = L(nowVi + " Không thấy hộp thoại nào thì bấm “Kết thúc trình cài” để chuyển sang mục tiếp theo.",
                nowEn + " If there is no dialog, press “End installer” to move on to the next item."),
            FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new(0, 4, 0, 0),
        });
        // This button does the same as the stop dialog's Yes: it calls EndRunningInstaller.
        var end = new Button { Content = L("Kết thúc trình cài", "End installer"),
            Padding = new(12, 4, 12, 5), Margin = new(0, 8, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            ToolTip = L("Kết thúc trình cài này (cả các tiến trình con). Mục được ghi Đã dừng, còn Thử lại được.",
                "End this installer (and its child processes). The item is marked Stopped and can be retried.") };
        end.SetResourceReference(StyleProperty, "HubBtnSoft");
        end.Click += (_, __) => EndRunningInstaller();
        panel.Children.Add(end);
        // The banner starts collapsed; only PaintStuck makes it visible.
        var banner = new Border { CornerRadius = new(10), Padding = new(12, 10, 12, 12),
            Margin = new(24, 0, 24, 12), BorderThickness = new(1), Child = panel,
            Visibility = Visibility.Collapsed };
        banner.SetResourceReference(BackgroundProperty, "WarnBgBrush");
        banner.SetResourceReference(BorderBrushProperty, "WarnBrush");
        return _stuckBanner = banner;
    }

    private void StartWatch()
    {
        // Any earlier timer is stopped before it is replaced, so only the new one keeps
        // repainting.
        _watchTick?.Stop();
        _watchTick = new() { Interval = TimeSpan.FromSeconds(1) };
        _watchTick.Tick += (_, __) => PaintStuck();
        _watchTick.Start();
    }
    private void StopWatch()
    {
        _watchTick?.Stop();
        _watchTick = null;
        // One last paint after the timer stops. In RunAsync this runs after SetBusy(false).
        PaintStuck();
    }

    private void PaintStuck()
    {
        if (_stuckBanner is null) return;
        // The banner shows only while busy, while a task is being installed, and while the hub
        // hints that its installer waits at a dialog.
        var id = Busy ? RunningInstallId() : null;
        var show = id is not null && Hub.NewPcDialogHint(id);
        var vis = show ? Visibility.Visible : Visibility.Collapsed;
        // Visibility is only assigned when it actually changes.
        if (_stuckBanner.Visibility != vis) _stuckBanner.Visibility = vis;
    }

    // --- Chạy -------------------------------------------------------------------------------
    private async Task RunAsync(bool retry)
    {
        // Guards against a second run starting while one is in progress.
        if (Busy) return;
        AppTelemetryService.TrackFeature(retry ? "newpc.retry" : "newpc.run");
        List<NewPcTask> plan;
        if (retry)
        {
            // On retry, skipped candidates go back to Pending so they run again; other candidates
            // keep their state.
            var candidates = NewPcRunLogic.RetryCandidates(_job, _cancelled);
            foreach (var t in candidates.Where(t => t.State == NewPcState.Skipped)) t.Set(NewPcState.Pending);
            plan = PlanOrder(candidates);
        }
        else
        {
            // A resume checkpoint is applied once to the selected tasks and then discarded.
            if (_resume is not null)
            {
                foreach (var t in Tasks.Where(t => t.Selected && !t.IsGroup))
                {
                    var ck = _resume.Find(t.Id);
                    if (ck is not null && NewPcRunLogic.IsDone(ck.State))
                    {
                        // A toggle task keeps a checkpointed done state only if the live system
                        // still matches. Otherwise it is recalculated, and a Success becomes
                        // Pending so it runs again.
                        if (NewPcRunLogic.KeepDoneFromCheckpoint(t, ck, t.Toggle ? LiveMatches(t) : true))
                            t.Set(ck.State, ck.ReasonVi, ck.ReasonEn);
                        else if (t.Toggle)
                        {
                            ToggleRecalc(t);
                            if (t.State == NewPcState.Success) t.Set(NewPcState.Pending);
                        }
                    }
                }
                _resume = null;
            }
            EnforcePowerRule();
            // Selected non-group tasks, de-duplicated by id case-insensitively; the first one
            // wins.
            _job = Tasks.Where(t => t.Selected && !t.IsGroup)
                        .GroupBy(t => t.Id, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
            plan = PlanOrder(_job);
        }
        // An empty plan returns before any busy state, timer or checkpoint is set up.
        if (plan.Count == 0) return;

        // Cards whose steps were all done before the run are reported now, so they show Skipped
        // from the start.
        _doneBefore = NewPcRunLogic.DoneBefore(_job, plan);
        foreach (var id in _runCards.ToList())
        {
            var ts = _job.Where(t => CardIdOf(t) == id).ToList();
            if (ts.Count > 0 && ts.All(t => _doneBefore.Contains(t.Id))) ReportCard(id, false);
        }
        _cancelled.Clear();
        _stop = false;
        // A fresh abort source for each run; it is disposed in finally.
        _abort = new();
        SetBusy(true);
        StartWatch();
        try
        {
            // The checkpoint is saved before any step runs, so an interrupted run can be resumed.
            var cp = NewPcCheckpoint.From(_job);
            cp.Save(CheckpointPath);

            var log = new Progress<string>(s => { if (!string.IsNullOrWhiteSpace(s)) Say(s, s); });
            // Approved states from the checkpoint are restored, so finished or half-finished
            // approvals are not redone.
            foreach (var t in plan) cp.RestoreApproved(t); // ô đã duyệt (dở/xong) giữ lại, không làm lại từ đầu

            RunStartedUtc = DateTime.UtcNow;
            _runSw.Restart();
            CurrentTask = null;
            StepIndex = 0;
            StepTotal = plan.Count;
            RebootPendingWarn = plan.Any(t => t.Stage == NewPcStage.Runtime)
                                && WindowsInstallEnvironment.RebootPendingNow();
            if (RebootPendingWarn)
            {
                var (wv, we) = SysInfoWpf.Services.SoftwareCenter.Install.InstallWatchText.RebootPending;
                Say(wv, we);
            }
            await DownloadFirstAsync(plan);
            // Only when tasks were postponed is an OfflineSkipExecutor placed ahead of the regular
            // executors.
            var executors = _offlineSkip.Count > 0
                ? new INewPcExecutor[] { new OfflineSkipExecutor(_offlineSkip) }.Concat(Executors).ToList()
                : Executors;
            // The first callback fires when a step starts, the second when it ends. The end
            // callback re-saves the checkpoint, including the cancelled set, after every step.
            await NewPcRunLogic.RunPlanAsync(plan, _job, executors,
                () => _stop, () => _closing, _cancelled, (t, n, total) =>
                {
                    CurrentTask = t;
                    StepIndex = n;
                    StepTotal = total;
                    Paint(t); // đánh dấu mục vừa vào ngay (không chờ xong)
                    Say($"Đang chạy {n}/{total}: {t.Vi}", $"Running {n}/{total}: {t.En}");
                    Changed();
                }, t =>
                {
                    Paint(t);
                    NewPcCheckpoint.From(_job, _cancelled).Save(CheckpointPath);
                    Changed();
                }, log, _abort.Token, _rules.ToList());
            // Runs after every step of the plan has been processed.
            await VerifyPowerFinalAsync();
        }
        catch (Exception ex) // mọi lỗi khác: mục đang chạy không được để mãi "Đang làm"
        {
            // On any error, every task still Running gets a state derived from the exception, so
            // none stays "in progress" for good.
            Diag.Log("NewPc", "Error", "run", ex);
            foreach (var t in _job.Where(t => t.State == NewPcState.Running))
            {
                var r = NewPcRunLogic.FromException(ex);
                t.Set(r.State, r.ReasonVi, r.ReasonEn);
            }
        }
        finally
        {
            // Cleanup always runs. Finish sits in its own try, so an error there is logged
            // silently and the final Changed(true) still fires.
            _dlCts?.Dispose();
            _dlCts = null;
            _abort.Dispose(); _abort = null;
            _offlineSkip.Clear();
            CurrentTask = null;
            Hub.NewPcFlow = null;
            SetBusy(false);
            StopWatch();
            try { Finish(); }
            catch (Exception ex) { Diag.Silent("NewPc.finish", ex); }
            finally { Changed(true); }
        }
    }
}
