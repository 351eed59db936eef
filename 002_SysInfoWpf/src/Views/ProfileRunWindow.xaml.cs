/*
 * Builds a window that opens one profile file once, in its constructor, and shows its name,
 * integrity verdict, contents and session options. The Run button is gated by Refresh, which
 * combines the `_starting` flag, the open result's CanRun and, for a modified file, the
 * acknowledgement checkbox. StartAsync may first create a restore point. It then stores a pending
 * run with ProfileService.SetPending, closes this window and opens the NewPc setup view. If that
 * view fails to open, the pending run is taken back. In unattended mode the same StartAsync is
 * queued after load, so automatic starts pass the same gate as clicks.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using SysInfoWpf.Services;
using SysInfoWpf.Services.NewPc;
using SysInfoWpf.Services.Profiles;

namespace SysInfoWpf.Views;

/// <summary>
/// "Run profile": takeover screen for running one approved profile. Opens, verifies and
/// summarizes the file, then hands the run to InstallHubWindow.NewPc — which already
/// checks what this PC has, shows installed/update/not-applicable, the one-time terms gate
/// and the reboot flow. Nothing is installed until the user confirms there:
/// no installation action is simulated here.
/// </summary>
sealed class ProfileRunWindow : Window
{
    /// <summary>
    /// Chooses the text when it is called, so every label is fixed in the language active at
    /// construction time. Switching language later leaves already built text unchanged.
    /// </summary>
    static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    readonly string _path;
    readonly bool _unattended;
    /// <summary>
    /// Computed once in the constructor and read everywhere else. Edits made to the file after the
    /// window opens are not seen.
    /// </summary>
    readonly ProfileOpenResult _open;

    readonly CheckBox _restore = new() { Margin = new Thickness(0, 4, 0, 4) };
    /// <summary>
    /// Shown and wired only for a Modified file. For every other status, Refresh ignores its
    /// IsChecked.
    /// </summary>
    readonly CheckBox _ackModified = new() { Margin = new Thickness(0, 6, 0, 2), FontWeight = FontWeights.SemiBold };
    readonly TextBlock _status = ProfileUi.Text(string.Empty, 12.5, secondary: true);
    readonly Button _run;
    /// <summary>
    /// True only while StartAsync runs, so a second click or the unattended auto-start cannot begin
    /// a second hand-off. The finally block resets it.
    /// </summary>
    bool _starting;

    public static void Show(Window? owner, string path, bool unattended)
    {
        var w = new ProfileRunWindow(path, unattended);
        // WPF throws when Owner is set to a window that has not been shown, so a hidden owner is
        // skipped and this window stands alone.
        if (owner is not null && owner.IsVisible) w.Owner = owner;
        w.Show();
        w.Activate();
    }

    private ProfileRunWindow(string path, bool unattended)
    {
        _path = path;
        _unattended = unattended;
        _open = ProfileService.Open(path);

        Title = L("Chạy hồ sơ", "Run profile");
        Width = 640; Height = 640; MinWidth = 480; MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ProfileUi.Style(this);

        var body = new StackPanel { Margin = new Thickness(20, 16, 20, 8) };
        body.Children.Add(ProfileUi.Text(L("Chạy hồ sơ", "Run profile"), 20, bold: true));
        // Falls back to an empty line when path is null.
        body.Children.Add(ProfileUi.Text(path ?? "", 12, secondary: true));

        var p = _open.Profile;
        var unfinishedRun = false;
        if (p is not null)
        {
            body.Children.Add(ProfileUi.Text(p.Name, 16, bold: true));
            if (p.Description.Length > 0) body.Children.Add(ProfileUi.Text(p.Description, 13));
            // A default CreatedUtc (year 1) fails the year check, so no creation date is appended
            // to the counts.
            body.Children.Add(ProfileUi.Text(
                ProfileUi.Counts(p) + (p.CreatedUtc.Year > 2000
                    ? L($" · tạo {p.CreatedUtc.ToLocalTime():dd/MM/yyyy}", $" · created {p.CreatedUtc.ToLocalTime():yyyy-MM-dd}")
                    : ""),
                12.5, secondary: true));

            // Resume cue: if this exact profile was mid-run, say so here
            // rather than making someone guess from the per-item rows below.
            var run = ProfileRunState.Load(ProfileRunState.DefaultPath);
            var checkpoint = NewPcCheckpoint.Load(NewPcCheckpoint.DefaultPath);
            // All three must hold: a saved run state exists, it matches this profile, and the
            // checkpoint still has pending items. A missing checkpoint gives null from
            // `?.HasPending`, so the result is false.
            unfinishedRun = run is not null && run.Matches(p) && checkpoint?.HasPending == true;
            if (unfinishedRun)
            {
                // Counts checkpoint items whose State IsDone reports finished. For example, 3
                // finished out of 5 items shows "3/5".
                var done = checkpoint!.Items.Count(i => NewPcRunLogic.IsDone(i.State));
                body.Children.Add(ProfileUi.Box(ProfileUi.Text(L(
                    $"Có phiên dở của hồ sơ này: {done}/{checkpoint.Items.Count} mục đã xong. Chạy tiếp sẽ không cài lại các mục đã xong.",
                    $"There is an unfinished session of this profile: {done}/{checkpoint.Items.Count} items done. Continuing will not reinstall finished items."), 13, bold: true)));
            }
        }

        var verify = new StackPanel();
        // Ok and NoIntegrity add a single line. Modified adds the diff plus the acknowledgement
        // box. Any other status shows a cannot-run heading with the open result's reason.
        switch (_open.Status)
        {
            case ProfileOpenStatus.Ok:
                verify.Children.Add(ProfileUi.Text(
                    L("Mã kiểm toàn vẹn khớp: hồ sơ chưa bị thay đổi sau khi tạo.", "Integrity hash matches: the profile has not changed since it was created."), 13));
                break;
            case ProfileOpenStatus.NoIntegrity:
                verify.Children.Add(ProfileUi.Text(L(_open.ReasonVi, _open.ReasonEn), 13, bold: true));
                break;
            case ProfileOpenStatus.Modified:
                verify.Children.Add(ProfileUi.Text(
                    L("Hồ sơ đã bị thay đổi sau khi tạo. Các mục khác với lúc tạo:",
                      "The profile was changed after it was created. Items that differ from when it was created:"), 13, bold: true));
                foreach (var d in _open.Diff)
                    verify.Children.Add(ProfileUi.Text("• " + L(d.Vi, d.En), 13));
                // An empty diff still leaves the acknowledgement box in place, so Run stays
                // blocked until it is ticked.
                if (_open.Diff.Count == 0)
                    verify.Children.Add(ProfileUi.Text(L("(không xác định được mục — mã kiểm từng mục cũng bị sửa)", "(items cannot be identified — the per-item hashes were changed too)"), 13, secondary: true));
                _ackModified.Content = L("Tôi đã xem các thay đổi và vẫn muốn chạy hồ sơ này",
                    "I have reviewed the changes and still want to run this profile");
                // Both events call Refresh so the Run button follows the box in either direction.
                _ackModified.Checked += (_, _) => Refresh();
                _ackModified.Unchecked += (_, _) => Refresh();
                verify.Children.Add(_ackModified);
                break;
            default:
                verify.Children.Add(ProfileUi.Text(L("Không chạy được hồ sơ này", "This profile cannot be run"), 13, bold: true));
                verify.Children.Add(ProfileUi.Text(L(_open.ReasonVi, _open.ReasonEn), 13));
                break;
        }
        body.Children.Add(ProfileUi.Box(verify));

        if (p is not null)
        {
            var summary = new StackPanel();
            summary.Children.Add(ProfileUi.Text(L("Nội dung hồ sơ", "Profile contents"), 13, bold: true));
            foreach (var s in p.Software)
                summary.Children.Add(ProfileUi.Text("• " + s.Id + (s.Version == "latest"
                    ? L(" (mới nhất)", " (latest)") : $" ({s.Version})"), 13));
            if (p.Office is not null)
            {
                summary.Children.Add(ProfileUi.Text($"• Office: {p.Office.Product} · {string.Join(", ", p.Office.Apps)} · {string.Join(", ", p.Office.Languages)} · {p.Office.Arch}", 13));
                summary.Children.Add(ProfileUi.Text(L($"{Profile.OfficeLicense.Vi}.", $"{Profile.OfficeLicense.En}."), 13, bold: true));
            }
            foreach (var s in p.Settings)
                summary.Children.Add(ProfileUi.Text("• " + s.Id, 13));
            summary.Children.Add(ProfileUi.Text(
                L("Bước tiếp theo đối chiếu từng mục với máy này (Đã có / Sẽ cài / Sẽ cập nhật / Không áp dụng được) và duyệt điều khoản một lần trước khi chạy.",
                  "The next step checks each item against this PC (Already installed / Will install / Will update / Not applicable) and asks you to accept the terms once before running."), 12, secondary: true));
            body.Children.Add(ProfileUi.Box(summary));

            var opts = new StackPanel();
            // A null delegate means restore points are unsupported. The checkbox is then disabled
            // and unchecked, and a note appears only if the profile asked for one.
            var restoreSupported = ProfileService.CreateRestorePoint is not null;
            _restore.Content = L("Tạo điểm khôi phục trước khi chạy", "Create a restore point before running");
            // The default follows the profile's session setting, but only when a restore point can
            // actually be made.
            _restore.IsChecked = p.Session.RestorePoint && restoreSupported;
            _restore.IsEnabled = restoreSupported;
            opts.Children.Add(_restore);
            if (!restoreSupported && p.Session.RestorePoint)
                opts.Children.Add(ProfileUi.Text(L("Bản EVVOVO này chưa có chức năng tạo điểm khôi phục — bước này sẽ bỏ qua.",
                    "This EVVOVO version cannot create restore points yet — this step will be skipped."), 12, secondary: true));
            opts.Children.Add(ProfileUi.Text(p.Session.AutoRestart
                ? L("Hồ sơ đề xuất khởi động lại cuối phiên khi cần. EVVOVO không tự khởi động lại: chỉ hiện nút để bạn bấm.",
                    "The profile suggests restarting at the end when needed. EVVOVO never restarts on its own: it only shows a button for you to click.")
                : L("Không tự khởi động lại máy. Cuối phiên, nếu cần, EVVOVO hiện nút để bạn bấm.",
                    "The PC is never restarted automatically. At the end, if needed, EVVOVO shows a button for you to click."), 12, secondary: true));
            body.Children.Add(ProfileUi.Box(opts));
        }

        var root = new DockPanel();
        var footer = new DockPanel { LastChildFill = true, Margin = new Thickness(20, 8, 20, 14) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        // The label becomes Continue when an unfinished session of this profile was found. The
        // returned task is dropped because StartAsync catches its own exceptions.
        _run = ProfileUi.Btn(unfinishedRun ? L("Chạy tiếp", "Continue") : L("Chạy hồ sơ", "Run profile"), true, () => StartAsync());
        buttons.Children.Add(ProfileUi.Btn(L("Đóng", "Close"), false, Close));
        buttons.Children.Add(_run);
        // Buttons are docked right and added before `_status`, so with LastChildFill the status
        // text takes the remaining width.
        DockPanel.SetDock(buttons, Dock.Right);
        footer.Children.Add(buttons);
        footer.Children.Add(_status);
        // The footer is added before the ScrollViewer so that the scroll area, as the last child,
        // fills the space above the footer.
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        root.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
        // Sets the initial enabled state now that `_run` exists.
        Refresh();

        // Scheduled use: an approved profile may name this view, but whether anything runs
        // still hangs on the same gate as the GUI — Modified/NoIntegrity never autostarts.
        if (_unattended && _open.Status is ProfileOpenStatus.Ok or ProfileOpenStatus.Unapproved)
            Loaded += (_, _) => Dispatcher.BeginInvoke(new Action(() => { _ = StartAsync(); }));
    }

    private void Refresh()
    {
        // For example, a Modified file with CanRun true stays disabled until `_ackModified` is
        // ticked. An Ok file needs only CanRun and no start in progress.
        _run.IsEnabled = !_starting && _open.CanRun &&
            (_open.Status != ProfileOpenStatus.Modified || _ackModified.IsChecked == true);
    }

    private async Task StartAsync()
    {
        // Re-checking the button state makes the unattended auto-start obey the same gate as a
        // click. If CanRun is false, it simply returns.
        if (!_run.IsEnabled || _starting) return;
        _starting = true;
        // Disables Run for the duration of the attempt.
        Refresh();
        var p = _open.Profile!;
        try
        {
            if (_restore.IsChecked == true && ProfileService.CreateRestorePoint is { } create)
            {
                _status.Text = L("Đang tạo điểm khôi phục…", "Creating a restore point…");
                // The restore point description is "EVVOVO - " followed by the profile name. The
                // delegate returns success plus an error text in each language.
                var (ok, errorVi, errorEn) = await create("EVVOVO - " + p.Name);
                if (!ok)
                {
                    var go = AppDialog.Show(this, L(
                        "Không tạo được điểm khôi phục: " + errorVi + "\n\nVẫn chạy hồ sơ?",
                        "Could not create a restore point: " + errorEn + "\n\nRun the profile anyway?"),
                        Title, MessageBoxButton.YesNo, MessageBoxImage.Warning);
                    // Declining clears the status line and stops; the finally block still
                    // re-enables the button.
                    if (go != MessageBoxResult.Yes) { _status.Text = string.Empty; return; }
                }
            }

            // Hand off: pending run first, then a fresh NewPc view that consumes it. Its
            // own sign → install → verify flow is the one and only place anything is installed.
            ProfileService.SetPending(new(p, _path, _unattended));
            // The owner is captured before Close, falling back to the application's main window
            // when this window had none.
            var owner = Owner ?? Application.Current?.MainWindow;
            Close();
            // If the setup view does not open, the stored run is removed so it is not picked up by
            // a later NewPc view.
            if (!InstallHubWindow.OpenNewPcSetup(owner))
                ProfileService.TakePending();
        }
        catch (Exception ex)
        {
            // Any exception during the restore point or the hand-off is logged and summarised in
            // the status line. The window may already be closed if the failure came after Close.
            Diag.Log("Profile", "Error", "start", ex);
            _status.Text = L("Không bắt đầu được: " + Diag.UserReason(ex), "Could not start: " + Diag.UserReason(ex));
        }
        finally
        {
            _starting = false;
            // After Close the window is no longer loaded, so the button state is left alone.
            // Otherwise Refresh restores Run once `_starting` is false.
            if (IsLoaded) Refresh();
        }
    }
}
