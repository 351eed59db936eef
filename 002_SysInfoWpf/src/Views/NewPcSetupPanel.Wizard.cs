using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SysInfoWpf.Services;
using SysInfoWpf.Services.NewPc;
using SysInfoWpf.Services.Profiles;

namespace SysInfoWpf.Views;

/// <summary>Thiết lập PC mới: duyệt một kế hoạch rồi chạy tuần tự.</summary>
internal sealed partial class NewPcSetupPanel : UserControl, SysInfoWpf.Controls.Wizard.IWizardFlow
{
    /// <summary>
    /// Hộp thoại xem trước bắt buộc của hồ sơ: nói rõ sẽ cài những gì (lấy trạng thái trên chính máy này),
    /// hiện điều khoản của từng gói phải cài và bắt đồng ý, rồi mới chạy.
    /// Trả true khi được tiếp tục.
    /// </summary>
    private bool ReviewProfile(Profile p, bool unattended)
    {
        // Reset first, so a cancelled dialog leaves the profile not agreed.
        _profileAgreed = false;
        bool network = System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();
        var preview = ProfilePlanLogic.Preview(p, Facts, id =>
        {
            // Group rows are skipped and ids match case-insensitively. An unknown id yields null.
            NewPcTask? t = Tasks.FirstOrDefault(x => !x.IsGroup &&
                string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
            return t == null ? null : ((string, string)?)(t.Vi, t.En);
        }, network, ProfileService.DirectCached, SettingAlreadyDone);

        var win = new Window
        {
            Owner = Hub,
            Title = L("Hồ sơ: " + p.Name, "Profile: " + p.Name),
            Width = Math.Min(760, Math.Max(480, ActualWidth - 40)),
            Height = Math.Min(680, Math.Max(400, ActualHeight - 40)),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false
        };
        ProfileUi.Style(win);

        var stack = new StackPanel { Margin = new Thickness(16, 12, 16, 8) };
        stack.Children.Add(ProfileUi.Text(L("Xem trước trên máy này", "Preview on this PC"), 16, true));
        if (_profileNote is { } n)
        {
            stack.Children.Add(ProfileUi.Text(L(n.Vi, n.En), 12.5, true));
            // The note is shown once, then cleared.
            _profileNote = null;
        }
        if (!network)
            stack.Children.Add(ProfileUi.Text(L("Máy đang không có mạng: chỉ gói tải thẳng có sẵn trong cache bộ cài mới cài được.",
                "This PC is offline: only direct-download packages already in the installer cache can be installed."), 12.5, true));
        // Rows are grouped by state, in the enum order of the state.
        foreach (var grp in preview.GroupBy(x => x.State).OrderBy(g => g.Key))
        {
            stack.Children.Add(ProfileUi.Text($"{ProfileUi.StateName(grp.Key)} ({grp.Count()})", 13.5, true));
            foreach (ProfilePreviewRow r in grp)
            {
                string why = L(r.ReasonVi, r.ReasonEn);
                stack.Children.Add(ProfileUi.Text("• " + L(r.NameVi, r.NameEn) + (why.Length > 0 ? " — " + why : ""), 12.5));
            }
        }
        if (p.Office != null)
            stack.Children.Add(ProfileUi.Text(L(Profile.OfficeLicense.Vi + ".", Profile.OfficeLicense.En + "."), 12.5, true));

        // Điều khoản của gói sẽ cài: gói nào không được tick đồng ý thì bỏ khỏi phiên này, còn lại vẫn chạy.
        List<string> termsIds = TermsIds();
        var termsChecks = new List<(string WingetId, CheckBox Box)>();
        if (termsIds.Count > 0)
        {
            stack.Children.Add(ProfileUi.Text(L("Điều khoản của phần mềm sẽ cài", "Terms of the apps to install"), 16, true));
            stack.Children.Add(ProfileUi.Text(L(
                "Điều khoản thuộc từng nhà phát hành; tick từng gói bạn đồng ý. Gói không tick sẽ bỏ khỏi phiên này. Sau bước này phiên chạy không hỏi lại.",
                "Terms belong to each publisher; tick each package you accept. Unticked packages are dropped from this session. After this step the session does not ask again."), 12, false, true));
            foreach (string id in termsIds)
            {
                InstallHubWindow.NewPcAppInfo info = Hub.NewPcApp(id);
                string name = info == null ? id : L(info.NameVi, info.NameEn);
                FrameworkElement? card = Hub.NewPcTermsCard(id, () => { });
                if (card != null) stack.Children.Add(card);
                var cb = new CheckBox { Content = L("Tôi đồng ý điều khoản của " + name, "I accept the terms of " + name), FontWeight = FontWeights.SemiBold, Margin = new Thickness(4, 4, 0, 10) };
                stack.Children.Add(cb);
                termsChecks.Add((id, cb));
            }
        }

        var bar = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(16, 8, 16, 12) };
        var cancel = ProfileUi.Btn(L("Hủy", "Cancel"), false);
        // IsCancel lets Esc close the dialog as a cancel.
        cancel.IsCancel = true;
        var go = ProfileUi.Btn(unattended ? L("Đồng ý và chạy", "Accept and run") : L("Đồng ý và xem lại", "Accept and review"), true, () => win.DialogResult = true);
        bar.Children.Add(cancel);
        bar.Children.Add(go);

        var dock = new DockPanel();
        DockPanel.SetDock(bar, Dock.Bottom);
        dock.Children.Add(bar);
        dock.Children.Add(new System.Windows.Controls.ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        win.Content = dock;

        if (win.ShowDialog() != true) return false;

        // Gói không tick điều khoản: bỏ chọn, không cài.
        foreach (var drop in termsChecks.Where(x => x.Box.IsChecked != true))
        {
            // Dropped packages are also marked Touched. A package with no matching task is skipped
            // silently.
            NewPcTask? t = NewPcPlan.FindByPackage(Tasks, drop.WingetId);
            if (t != null) { t.Selected = false; t.Touched = true; }
        }
        // True when at least one package was ticked. A profile with no terms packages leaves this
        // false.
        _profileAgreed = termsChecks.Any(x => x.Box.IsChecked == true);
        return true;
    }

    /// <summary>Lượt chạy hồ sơ vừa dứt: tổng kết đã xong / thiếu / còn chờ khởi động lại.</summary>
    private void ProfileSummary()
    {
        ProfileService.PendingRun? run = _profileRun;
        if (run == null) return;
        (string st, string en) = NewPcRunLogic.Summary(_job);
        var jobs = SysInfoWpf.Services.SoftwareCenter.Install.InstallJobStore.Load(SysInfoWpf.Services.SoftwareCenter.Install.InstallJobStore.DefaultPath).Jobs;
        // Counts only jobs tagged with this profile's source and created since this run started.
        ProfilePlanLogic.JobCounts counts = ProfilePlanLogic.CountJobs(jobs, ProfilePlanLogic.JobSource(run.Profile.Name), _profileStartUtc);
        (string s, string e) = ProfilePlanLogic.JobSummary(counts);
        // A reboot is needed if either the job store or any task state says so.
        bool pendingReboot = counts.PendingReboot || _job.Any(t => t.State == NewPcState.NeedsReboot);
        bool keep = NewPcRunLogic.HasPending(_job);
        // The resume checkpoint survives only while items are pending. Otherwise it is cleared
        // before the summary shows, so reopening the profile starts fresh.
        if (!keep) ProfileRunState.Clear(ProfileRunState.DefaultPath);
        ProfileService.ActiveJobSource = null;
        _profileRun = null;

        var win = new Window
        {
            Owner = Hub,
            Title = L("Tổng kết hồ sơ: " + run.Profile.Name, "Profile summary: " + run.Profile.Name),
            Width = 620, SizeToContent = SizeToContent.Height,
            MaxHeight = Math.Max(400, ActualHeight - 40),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false
        };
        ProfileUi.Style(win);
        var stack = new StackPanel { Margin = new Thickness(16, 12, 16, 8) };
        stack.Children.Add(ProfileUi.Text(L("Hồ sơ " + run.Profile.Name, "Profile " + run.Profile.Name), 16, true));
        stack.Children.Add(ProfileUi.Text(L(st, en), 13, true));
        stack.Children.Add(ProfileUi.Text(L(s, e), 12.5));
        foreach (NewPcTask t in _job.Where(t => !NewPcRunLogic.IsDone(t.State)))
            stack.Children.Add(ProfileUi.Text($"• {L(t.Vi, t.En)}: {StateName(t.State)}" +
                (L(t.ReasonVi, t.ReasonEn) is { Length: > 0 } w ? " — " + w : ""), 12.5));
        if (keep) stack.Children.Add(ProfileUi.Text(L("Còn mục chưa xong: mở lại hồ sơ này để chạy tiếp đúng các mục còn lại.",
            "Some items are not finished: reopen this profile to continue with the remaining items."), 12.5, false, true));
        if (pendingReboot) stack.Children.Add(ProfileUi.Text(L("Cần khởi động lại để hoàn tất. EVVOVO không tự khởi động lại.",
            "A restart is needed to finish. EVVOVO does not restart on its own."), 12.5, true));
        var bar = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(16, 8, 16, 12) };
        if (pendingReboot) bar.Children.Add(ProfileUi.Btn(L("Khởi động lại để hoàn tất", "Restart to finish"), false, () =>
        {
            if (AppDialog.Show(win, L("Khởi động lại máy ngay? Hãy lưu công việc đang mở.",
                "Restart the PC now? Save any open work first."), win.Title,
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // The full path under the system directory avoids running another shutdown.exe found
            // on PATH. "/r /t 5" restarts after 5 seconds. A failure is only logged.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                System.IO.Path.Combine(Environment.SystemDirectory, "shutdown.exe"), "/r /t 5") { UseShellExecute = false, CreateNoWindow = true }); }
            catch (Exception ex) { SysInfoWpf.Services.Diag.Log("Profile", "Warn", "restart", ex); }
        }));
        var ok = ProfileUi.Btn(L("Đóng", "Close"), true, () => win.Close());
        // IsCancel makes Esc close the summary too.
        ok.IsCancel = true;
        bar.Children.Add(ok);
        var dock = new DockPanel();
        DockPanel.SetDock(bar, Dock.Bottom);
        dock.Children.Add(bar);
        dock.Children.Add(new System.Windows.Controls.ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        win.Content = dock;
        // Say comes before ShowDialog because the modal dialog blocks until closed.
        Say(st, en);
        win.ShowDialog();
    }

    /// <summary>Ảnh chụp bước đang chạy dở, để mở lại Hub là thấy tiếp đúng chỗ đang chạy.</summary>
    private static string CheckpointPath => NewPcCheckpoint.DefaultPath;

    /// <summary>Lắp bộ chạy tuần tự và khôi phục ảnh chụp nếu có.</summary>
    private void AttachRunner()
    {
        Host.RunFinished += () =>
        {
            // Đồng bộ lại từ các mục mà không ghi lựa chọn vào máy.
            _quiet = true;
            // The finally clears the quiet flag even if the sync throws.
            try { SyncFromItems(); } finally { _quiet = false; }
            QueueRefresh();
        };
        // Đóng khi còn mục đang chạy: bật cờ dừng và huỷ luôn mục đang chạy.
        Closing += (_, _) =>
        {
            if (!Busy) return;
            // Both flags are set so the runner stops at the next step, and _abort cancels the step
            // in progress.
            _closing = _stop = true;
            _abort?.Cancel();
        };
        // Any later change to a task's selection drops that step's checkpoint mark.
        SelectionChanged += InvalidateCheckpoint;

        // Có tiến dở: áp tik của từng bước rồi soi thực tế trên máy —
        // mục đã xong mà máy xác nhận đúng trạng thái thì giữ "Đã xong"; máy khác đi thì tính lại.
        var cp = NewPcCheckpoint.Load(CheckpointPath);
        // With no checkpoint or nothing pending, the panel starts fresh and Resumed stays false.
        if (cp == null || !cp.HasPending) return;
        Resumed = true;
        _resume = cp;
        cp.ApplyTo(Tasks);
        // Chỉ đọc máy ở các mục checkpoint đánh dấu xong; mục chưa xong thì tính lại luôn.
        foreach (NewPcTask t in Tasks.Where(t => t.Toggle && !t.IsGroup &&
                 cp.Find(t.Id) is { } i && (!NewPcRunLogic.IsDone(i.State) || LiveMatches(t) == false)).ToList())
            ToggleRecalc(t);
        SyncBatteryPick();
        foreach (NewPcTask t in Tasks) t.Touched = true;
        PaintAll();
        // For example, 3 done items out of 8 in the checkpoint shows "3/8".
        int done = cp.Items.Count(i => NewPcRunLogic.IsDone(i.State));
        Say($"Tiếp tục kế hoạch đã duyệt: {done}/{cp.Items.Count} mục đã xong. Bấm Chạy thiết lập để chạy tiếp các mục còn lại.",
            $"Resuming the approved plan: {done}/{cp.Items.Count} items done. Click Run setup to continue with the rest.");
    }

    /// <summary>Trạng thái hiện trên máy của một toggle có khớp giá trị muốn không; null khi không đọc được.</summary>
    private bool? LiveMatches(NewPcTask t)
    {
        // Null when the task is not a toggle, when its id is in _toggleBlock, or when ToggleNow
        // cannot read it.
        bool? now = t != null && t.Toggle && !_toggleBlock.ContainsKey(t.Id) ? ToggleNow(t) : null;
        return now == null ? null : now.Value == t!.WantOn;
    }

    /// <summary>Người dùng vừa đổi một mục thì bỏ dấu bước đó trên ảnh chụp.</summary>
    private void InvalidateCheckpoint(NewPcTask? t)
    {
        // Changes made while a run is busy do not invalidate the checkpoint.
        if (t == null || t.IsGroup || Busy) return;
        if (_resume?.Invalidate(t) == true) _resume.Save(CheckpointPath);
        // Bản trên đĩa cũng bỏ dấu.
        if (File.Exists(CheckpointPath) && NewPcCheckpoint.Load(CheckpointPath) is { } onDisk && onDisk.Invalidate(t))
            onDisk.Save(CheckpointPath);
    }

    private async Task RunWizardAsync(IReadOnlyList<SysInfoWpf.Controls.Wizard.PickCardItem> picked, IProgress<SysInfoWpf.Services.Wizard.WizardItemState> progress, CancellationToken ct)
    {
        // A second run request while busy is ignored.
        if (Busy) return;
        List<string> terms = TermsIds();
        // The consent signature covers the terms packages. It is empty when there are none.
        _consentSig = terms.Count > 0 ? Hub.NewPcSignature(terms) : "";
        // Mục đã chọn (kể cả tiện ích trình duyệt) mà lượt trước đã chạy thì đặt lại trạng thái để chạy lại.
        foreach (NewPcTask t in Tasks.Where(t => t.Selected && !t.IsGroup).Concat(
            _bext.Select(x => x.Task).Where(t => t.Selected)).Distinct())
            if (NewPcRunLogic.RetryReset(t, _job.Contains(t),
                _swBase.TryGetValue(t.Id, out var wb) ? wb.State : null) is NewPcState reset)
                t.Set(reset);
        _runCards.Clear();
        foreach (SysInfoWpf.Controls.Wizard.PickCardItem p in picked) _runCards.Add(p.Id);
        _wizProgress = progress;
        try
        {
            // Offline cancel still reports every picked card, so none is left shown as pending.
            if (!AskNetwork()) { Say("Đã hủy lượt chạy: máy đang không có mạng.", "Run cancelled: this PC is offline."); foreach (SysInfoWpf.Controls.Wizard.PickCardItem p in picked) ReportCard(p.Id, true); return; }
            // The antivirus decision is made before RunAsync, so deferred rows are known when the
            // run starts.
            AskAntivirus();
            // The token can fire on another thread, so StopRequested is marshalled to the
            // dispatcher. Disposing the registration after the run keeps a late cancel from
            // stopping a later run.
            using (var reg = ct.Register(() => Dispatcher.BeginInvoke(new Action(StopRequested))))
            {
                await RunAsync(false);
            }
            foreach (SysInfoWpf.Controls.Wizard.PickCardItem p in picked) ReportCard(p.Id, true);
        }
        finally { _wizProgress = null; }
    }

    /// <summary>True only for an unattended session (profile / task scheduler) — the one path that must not prompt.</summary>
    private bool Unattended => _profileRun?.Unattended == true;

    /// <summary>
    /// An antivirus is a real-time tamper guard: installing it mid-run can block the installs that follow.
    /// Warn and let the user defer it. Unattended, nobody can answer the prompt, so it is deferred.
    /// </summary>
    private void AskAntivirus()
    {
        // Cleared on every run, so a deferral from the previous run does not carry over.
        _avDeclined.Clear();
        _avUnattended = false;
        var av = CurrentPlan().Where(NewPcOrder.IsRealtimeAntivirus).ToList();
        if (av.Count == 0) return;
        if (Unattended)
        {
            // Nobody is there to allow what the antivirus blocks: postpone it and say so.
            _avUnattended = true;
            foreach (NewPcTask a in av) _avDeclined.Add(a.Id);
            Say("Phiên tự chạy: hoãn cài phần mềm diệt virus (nó có thể chặn EVVOVO khi không có ai cho phép) — cài tay sau khi phiên xong.",
                "Unattended session: the antivirus install is postponed (it may block EVVOVO with nobody there to allow it) — install it yourself after the session.");
            return;
        }
        (string vi, string en) = SysInfoWpf.Services.SoftwareCenter.AntivirusLogic.WarnText(av.Select(t => L(t.Vi, t.En)));
        (string title, string titleEn) = SysInfoWpf.Services.SoftwareCenter.AntivirusLogic.WarnTitle;
        // Confirm true means install the antivirus as planned. Cancel only defers the antivirus
        // rows; the run itself still goes ahead.
        if (AppDialog.Confirm(Hub, L(vi, en), L(title, titleEn), L("Tiếp tục", "Continue"), L("Huỷ", "Cancel"), MessageBoxImage.Warning)) return;
        foreach (NewPcTask t in av) _avDeclined.Add(t.Id);
    }

    /// <summary>
    /// Does this plan row actually need the network? Every winget install and every Microsoft Office
    /// install/update downloads. A setting-only row does not: those run on a machine with no network
    /// at all, which must still be able to finish.
    /// </summary>
    private bool NeedsNetwork(NewPcTask t)
    {
        if (t == null || t.IsGroup) return false;
        if (t.Stage == NewPcStage.Office) return true;
        // A direct-download package already in the installer cache needs no network.
        return NewPcOrder.IsInstall(t) && !NewPcBrowserExt.IsChild(t)
            && t.Options.TryGetValue("wingetId", out var onlyId)
            && (!(Hub.NewPcApp(onlyId)?.Direct ?? false) || !ProfileService.DirectCached(onlyId));
    }
}
