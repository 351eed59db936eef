using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SysInfo.Services;
using SysInfoWpf.Services;

namespace SysInfoWpf.Views;

/// <summary>
/// The "pwrtest" page of the main window: runs a battery drain (or charge) test with
/// BatteryTestEngine down to a chosen stop level, shows its live status, each completed 1 % step
/// and the running averages (time per 1 %, power), lets a load profile be chosen, lists earlier
/// tests as the history table (bh.*: a test cut short by a crash is moved from its recovery file
/// into that list as interrupted), and opens the Windows battery report (powercfg /batteryreport).
/// </summary>
public sealed class BatteryTestView : UserControl
{
    /// <summary>
    /// Picks the Vietnamese or English text by LanguageManager at the moment of the call, so texts
    /// set in the constructor keep the language the view was built in.
    /// </summary>
    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    /// <summary>
    /// Owned by this view: it is disposed only in Shutdown, and every engine event below is routed
    /// through Post.
    /// </summary>
    private readonly BatteryTestEngine _engine = new();
    private readonly ComboBox _stopAt = new() { Width = 90, Margin = new Thickness(8, 0, 12, 0) };
    private readonly ComboBox _profile = new() { MinWidth = 220, Margin = new Thickness(8, 0, 12, 0) };
    private readonly CheckBox _cpuLoad = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
    private readonly Button _start = new() { Padding = new Thickness(14, 5, 14, 5), Margin = new Thickness(0, 0, 6, 0) };
    private readonly Button _stop = new() { Padding = new Thickness(14, 5, 14, 5), IsEnabled = false };
    private readonly TextBlock _status = new() { Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap, FontSize = 14 };
    private readonly TextBlock _detail = new() { Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap };
    private readonly ListBox _steps = new() { Margin = new Thickness(0, 10, 0, 0), MinHeight = 160, BorderThickness = new Thickness(1) };
    private readonly TextBlock _kpi = new() { Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// The steps of the current run only, in the order they were measured; StartAsync clears it,
    /// and ShowKpi averages over it.
    /// </summary>
    private readonly List<BatteryStepInfo> _done = new();
    private readonly Grid _history = new() { Margin = new Thickness(0, 4, 0, 0) };
    /// <summary>
    /// Set by Shutdown; once true, Post queues nothing more to the dispatcher.
    /// </summary>
    private bool _shut;

    public BatteryTestView()
    {
        // The item index is the stop level StartAsync reads: 0 → 20, 1 → 10, 2 → 5. A new level
        // has to be added both here and in that switch.
        foreach (var p in new[] { 20, 10, 5 }) _stopAt.Items.Add(p + "%");
        _stopAt.SelectedIndex = 0;
        // First entry: no profile (manual load); then the profiles in enum order.
        _profile.Items.Add(new ComboBoxItem { Content = L("Tự chọn (không profile)", "Manual (no profile)") });
        // Each profile item carries its BatteryTestProfile in Tag. The manual item has no Tag, so
        // StartAsync passes a null profile for it.
        foreach (var info in BatteryProfiles.List)
            _profile.Items.Add(new ComboBoxItem { Content = BatteryProfiles.DisplayName(info.Profile), Tag = info.Profile,
                                                  ToolTip = BatteryProfiles.DetailsText(info.Profile) });
        _profile.SelectedIndex = 0;
        _cpuLoad.Content = L("Thêm tải CPU", "Add CPU load");
        _start.Content = L("Bắt đầu đo", "Start test");
        _stop.Content = L("Dừng", "Stop");
        _status.Text = L("Rút sạc rồi bấm Bắt đầu đo để đo thời lượng pin theo từng 1%.",
                         "Unplug the charger, then press Start test to time the battery 1 % at a time.");
        // Resource references rather than fixed brushes, so these controls follow a theme change.
        _detail.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
        _steps.SetResourceReference(Control.BorderBrushProperty, "LineBrush");
        _steps.SetResourceReference(Control.BackgroundProperty, "SurfaceBrush");
        _history.SetResourceReference(Panel.BackgroundProperty, "SurfaceBrush");

        var bar = new StackPanel { Orientation = Orientation.Horizontal };
        bar.Children.Add(new TextBlock { Text = L("Dừng ở mức", "Stop at"), VerticalAlignment = VerticalAlignment.Center });
        bar.Children.Add(_stopAt);
        bar.Children.Add(new TextBlock { Text = LanguageManager.T("bt.profile.title"), VerticalAlignment = VerticalAlignment.Center });
        bar.Children.Add(_profile);
        bar.Children.Add(_cpuLoad);
        bar.Children.Add(_start);
        bar.Children.Add(_stop);
        var root = new DockPanel { Margin = new Thickness(4) };
        var top = new StackPanel();
        top.Children.Add(bar);
        top.Children.Add(_status);
        top.Children.Add(_detail);
        top.Children.Add(_kpi);
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        var past = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        past.Children.Add(new TextBlock { Text = LanguageManager.T("bh.title"), FontWeight = FontWeights.SemiBold });
        past.Children.Add(new ScrollViewer { Content = _history, MaxHeight = 180, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto });
        DockPanel.SetDock(past, Dock.Bottom);
        root.Children.Add(past);
        // _steps is added last and is not docked, so it fills the space left between the top block
        // and the history at the bottom.
        root.Children.Add(_steps);
        Content = root;

        // Both handlers catch their own exceptions inside StartAsync and StopAsync, so nothing
        // escapes these async lambdas.
        _start.Click += async (_, _) => await StartAsync();
        _stop.Click += async (_, _) => await StopAsync();
        // Every engine event goes through Post to the dispatcher, so the handlers can touch
        // controls whatever thread raises the event.
        _engine.Tick += t => Post(() => ShowTick(t));
        _engine.StepCompleted += s => Post(() =>
        {
            // The newest step goes on top of the list, while _done keeps the measured order for
            // the averages.
            _steps.Items.Insert(0, s.StepText + "   " + s.DurationText + (s.IsWarning ? "   ⚠" : ""));
            _done.Add(s);
            ShowKpi();
        });
        _engine.Notice += n => Post(() => _detail.Text = n ?? "");
        _engine.Stopped += (reason, msg) => Post(() =>
        {
            SetRunning(false);
            _status.Text = L("Đã dừng", "Stopped") + (string.IsNullOrEmpty(msg) ? "" : ": " + msg);
            // Reloading makes the finished session appear and drops its "running" health text.
            LoadHistory();
        });
        _engine.OnAutoStopped += (banner, _) => Post(() => _status.Text = banner);

        // The recovery file is imported before the first LoadHistory, so an interrupted test is
        // already in the first table shown.
        ImportInterrupted();
        LoadHistory();
    }

    /// <summary>
    /// A test that the app or Windows cut short left its recovery file behind: its session goes
    /// into the history as interrupted, then the file is removed.
    /// </summary>
    private static void ImportInterrupted()
    {
        try
        {
            var rec = BatteryReportService.LoadRecovery();
            // Null means there is no recovery file to import.
            if (rec == null) return;
            // A recovery file without a session is simply deleted.
            if (rec.Session is { } s)
            {
                s.Status = BatterySessionStatus.Interrupted;
                // The end time is only filled when missing: the last update if one was recorded,
                // else start plus elapsed. For example, a start at 10:00 with ElapsedSec 5400
                // gives 11:30.
                s.EndTime ??= s.LastUpdate != default ? s.LastUpdate : s.StartTime.AddSeconds(s.ElapsedSec);
                // A stop reason already stored in the file is kept.
                s.StopReason ??= "Ứng dụng bị đóng / máy tắt đột ngột trong lúc test";
                // On a failed save it returns before DeleteRecovery, so the file stays and the
                // import is tried again the next time the view is built.
                if (!BatteryReportService.SaveSession(s, out var err)) { Diag.Log("BatteryTest", "Warn", "Lưu phiên bị ngắt lỗi: " + err, null); return; }
            }
            BatteryReportService.DeleteRecovery();
        }
        catch (Exception ex) { Diag.Silent("BatteryTestView.ImportInterrupted", ex); }
    }

    /// <summary>
    /// The history table: a header of bh.col.* and one BatteryHistoryRow per session (newest
    /// first), each with "Xem chi tiết" and "Xóa"; bh.empty when there is none.
    /// </summary>
    private void LoadHistory()
    {
        try
        {
            // The table is rebuilt from nothing on every call. Columns are made once, but rows and
            // cells are cleared each time.
            _history.Children.Clear();
            _history.RowDefinitions.Clear();
            string[] heads = { "bh.col.datetime", "bh.col.duration", "bh.col.drop", "bh.col.rate", "bh.col.design",
                               "bh.col.full", "bh.col.wear", "bh.col.health", "bh.col.actions" };
            if (_history.ColumnDefinitions.Count == 0)
                foreach (var _ in heads) _history.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            AddHistoryRow(heads.Select(k => new TextBlock { Text = LanguageManager.T(k), FontWeight = FontWeights.SemiBold, Margin = new Thickness(6, 4, 10, 4) }));
            // The session the engine runs right now counts as running even when its stored status
            // says otherwise.
            string? runningId = _engine.IsRunning ? _engine.SessionId : null;
            var rows = BatteryReportService.LoadHistory().Select(s => BatteryHistoryRows.Row(s, runningId)).ToList();
            if (rows.Count == 0)
            {
                var empty = new TextBlock { Text = LanguageManager.T("bh.empty"), Margin = new Thickness(6, 4, 6, 4), TextWrapping = TextWrapping.Wrap };
                // The empty note spans every column instead of sitting in the first one.
                Grid.SetColumnSpan(empty, heads.Length);
                AddHistoryRow(new[] { empty });
            }
            foreach (var r in rows)
            {
                var view = new Button { Content = r.ViewText, Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 6, 0) };
                // r is the foreach variable, which is fresh for each iteration, so each button
                // acts on its own row.
                view.Click += (_, _) => AppDialog.Show(Window.GetWindow(this), BatteryHistoryRows.Detail(r.Session), LanguageManager.T("bh.detail.title"),
                    MessageBoxButton.OK, MessageBoxImage.Information);
                var del = new Button { Content = r.DeleteText, Padding = new Thickness(8, 2, 8, 2) };
                del.Click += (_, _) => DeleteHistoryRow(r);
                var acts = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 2, 6, 2) };
                acts.Children.Add(view);
                acts.Children.Add(del);
                // Eight text cells plus the actions make nine, one per entry of heads, and in the
                // same order. A column added to heads needs a cell here.
                AddHistoryRow(new[] { r.StartText, r.DurationText, r.DropText, r.RateText, r.DesignText, r.FullText, r.WearText, r.HealthText }
                    .Select(t => (FrameworkElement)new TextBlock { Text = t, Margin = new Thickness(6, 4, 10, 4), VerticalAlignment = VerticalAlignment.Center })
                    .Append(acts));
            }
        }
        catch (Exception ex) { Diag.Silent("BatteryTestView.LoadHistory", ex); }
    }

    private void AddHistoryRow(IEnumerable<FrameworkElement> cells)
    {
        // The new row goes below the existing ones. Its cells fill the columns from 0 in the order
        // they are given.
        int row = _history.RowDefinitions.Count;
        _history.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        int col = 0;
        foreach (var c in cells)
        {
            Grid.SetRow(c, row);
            Grid.SetColumn(c, col++);
            _history.Children.Add(c);
        }
    }

    /// <summary>"Xóa": asks first (the running session is refused), then deletes and reloads the table.</summary>
    private void DeleteHistoryRow(BatteryHistoryRow r)
    {
        var owner = Window.GetWindow(this);
        // The running id is read at click time, so a row built before a test started is still
        // refused once that test runs.
        bool deleted = BatteryHistoryRows.Delete(r, _engine.IsRunning ? _engine.SessionId : null,
            refused => AppDialog.Show(owner, refused, LanguageManager.T("bh.err.title"), MessageBoxButton.OK, MessageBoxImage.Warning),
            ask => AppDialog.Show(owner, ask, LanguageManager.T("bh.confirm.title"), MessageBoxButton.YesNo, MessageBoxImage.Warning,
                MessageBoxResult.No) == MessageBoxResult.Yes);
        // The table is reloaded only when something was actually deleted.
        if (deleted) LoadHistory();
    }

    private void Post(Action a)
    {
        // _shut is checked when an action is queued, not when it runs.
        if (_shut) return;
        try { Dispatcher.BeginInvoke(a); } catch (Exception ex) { Diag.Silent("BatteryTestView.Post", ex); }
    }

    private void SetRunning(bool on)
    {
        // Every option is locked while a test runs, so the settings of a run cannot change
        // halfway.
        _start.IsEnabled = !on;
        _stop.IsEnabled = on;
        _stopAt.IsEnabled = !on;
        _cpuLoad.IsEnabled = !on;
        _profile.IsEnabled = !on;
    }

    private void ShowTick(BatteryTickInfo t)
    {
        _status.Text = $"{t.Percent}%   ·   {BatteryTestEngine.FormatClock(t.Elapsed)}   ·   {_engine.StatusText}";
        _detail.Text = _engine.EstimatedFinishLabel + _engine.EstimatedFinishString + "   ·   " + _engine.DrainRateString;
    }

    // Average time per 1 % and average power over the steps measured so far in this run.
    private void ShowKpi()
    {
        // Every step of this run is passed, charge and partial ones included, together with the
        // engine's current charging state.
        var k = BatteryKpi.Compute(_done.Select(x => (x.IsCharge, x.IsPartial, x.DeltaPercent, x.Duration.TotalSeconds, x.RateKnown, x.RateMW)),
                                   _engine.IsCharging);
        _kpi.Text = $"{k.SpeedLabel}: {k.SpeedValue}   ·   {k.PowerLabel}: {k.PowerValue}   ·   {k.PowerSub}";
    }

    private async Task StartAsync()
    {
        try
        {
            // Any index other than 1 or 2, including -1 with nothing selected, gives 20.
            int stop = _stopAt.SelectedIndex switch { 1 => 10, 2 => 5, _ => 20 };
            // The controls are locked before the await, so a second click cannot start another
            // run.
            SetRunning(true);
            _steps.Items.Clear();
            _done.Clear();
            _kpi.Text = "";
            // A non-null result means the engine refused to start. Its text is shown and the
            // controls are unlocked again.
            var err = await _engine.StartAsync(new BatteryTestOptions { StopAtPercent = stop, CpuLoadEnabled = _cpuLoad.IsChecked == true,
                                                                 Profile = (_profile.SelectedItem as ComboBoxItem)?.Tag as BatteryTestProfile? });
            if (err != null)
            {
                SetRunning(false);
                _status.Text = err;
            }
        }
        catch (Exception ex)
        {
            SetRunning(false);
            _status.Text = Diag.UserReason(ex);
            Diag.Log("BatteryTest", "Warn", "Không bắt đầu được: " + Diag.Reason(ex), ex);
        }
    }

    private async Task StopAsync()
    {
        try { await _engine.StopAsync(); }
        catch (Exception ex) { Diag.Silent("BatteryTestView.Stop", ex); }
        // This runs even when StopAsync throws, so the Start button never stays disabled.
        SetRunning(false);
    }

    /// <summary>Creates the Windows battery report (powercfg /batteryreport) and opens it (translated when the UI is Vietnamese).</summary>
    public async Task OpenWindowsReportAsync()
    {
        try
        {
            var dir = Path.Combine(AppPaths.Local, "reports");
            Directory.CreateDirectory(dir);
            // A fixed file name: each report overwrites the previous one.
            var file = Path.Combine(dir, "battery-report.html");
            var code = await Task.Run(() =>
            {
                // The output path is quoted because the local app folder may contain spaces.
                using var p = Process.Start(new ProcessStartInfo("powercfg.exe", "/batteryreport /output \"" + file + "\"")
                { UseShellExecute = false, CreateNoWindow = true });
                if (p == null) return -1;
                // It waits at most 30 s. A process still running after that is reported as -1,
                // which counts as failure.
                p.WaitForExit(30_000);
                return p.HasExited ? p.ExitCode : -1;
            });
            // Both a zero exit code and an existing file are needed before the report is opened.
            if (code == 0 && File.Exists(file))
            {
                // In Vietnamese the report's state/source cells and their column heads are translated first.
                if (!LanguageManager.IsEnglish)
                    await Task.Run(() => File.WriteAllText(file, WinBatteryReportI18n.ToVietnamese(File.ReadAllText(file)), System.Text.Encoding.UTF8));
                ShellLaunch.Open(file);
            }
            else AppDialog.Show(Window.GetWindow(this), L("Không tạo được báo cáo pin của Windows.", "Could not create the Windows battery report."),
                "EVVOVO", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            Diag.Log("BatteryTest", "Warn", "Báo cáo pin Windows lỗi: " + Diag.Reason(ex), ex);
            AppDialog.Show(Window.GetWindow(this), Diag.UserReason(ex), "EVVOVO", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>Stops a running test when the main window closes.</summary>
    public void Shutdown()
    {
        // _shut is set before disposing, so callbacks the engine raises while it stops are
        // dropped.
        _shut = true;
        try { _engine.Dispose(); } catch (Exception ex) { Diag.Silent("BatteryTestView.Shutdown", ex); }
    }
}

/// <summary>
/// Texts of the battery test history (bh.*): one BatteryHistoryRow per session, the "Xem chi tiết"
/// fields, and the "Xóa" rules. runningId is the engine's session while a test runs, else null.
/// </summary>
internal static class BatteryHistoryRows
{
    private static string T(string key, params object?[] args) => LanguageManager.T(key, args);
    private static string N0(long x) => x.ToString("N0", LanguageManager.Culture);

    /// <summary>
    /// A session counts as running when its stored status says so or when it is the engine's
    /// current session.
    /// </summary>
    private static bool Running(BatterySession s, string? runningId) =>
        s.Status == BatterySessionStatus.Running || s.Id == runningId;

    internal static BatteryHistoryRow Row(BatterySession s, string? runningId)
    {
        string na = T("bh.na");
        bool running = Running(s, runningId);
        return new BatteryHistoryRow
        {
            Session = s,
            StartText = s.StartTime.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture),
            DurationText = BatteryTestEngine.FormatClock(TimeSpan.FromSeconds(s.ElapsedSec)),
            DropText = s.DropPercent + "%" + (s.DropMWh is long d ? " / " + N0(d) + " mWh" : ""),
            RateText = s.AvgRateMW is long mw ? N0(mw) + " mW" : na,
            DesignText = s.DesignCapacityMWh > 0 ? N0(s.DesignCapacityMWh) + " mWh" : na,
            FullText = s.FullChargeCapacityMWh > 0 ? N0(s.FullChargeCapacityMWh) + " mWh" : na,
            WearText = s.WearPercent is double w ? w.ToString("0.0", LanguageManager.Culture) + "%" : na,
            HealthText = T("bh.health." + (running ? "running" : s.HealthCode)),
            ViewText = T("bh.act.view"),
            DeleteText = T("bh.act.delete"),
            CanDelete = !running,
        };
    }

    /// <summary>The bh.detail.* fields, one a line.</summary>
    internal static string Detail(BatterySession s)
    {
        string na = T("bh.na");
        // The session that reached its stop level is the one the strings call Completed.
        string status = s.Status == BatterySessionStatus.TargetReached ? "Completed" : s.Status.ToString();
        return string.Join("\n",
            T("bh.detail.device") + ": " + (string.IsNullOrEmpty(s.DeviceName) ? na : s.DeviceName),
            T("bh.detail.start") + ": " + s.StartTime.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture),
            T("bh.detail.end") + ": " + (s.EndTime is DateTime e ? e.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture) : na),
            T("bh.detail.levels") + ": " + s.StartPercent + "% → " + s.EndPercent + "%",
            T("bh.detail.stop") + ": " + s.TargetText,
            T("bh.detail.profile") + ": " + s.ProfileNameText,
            T("bh.detail.steps") + ": " + s.Steps.Count,
            T("bh.detail.warnings") + ": " + s.WarningCount,
            T("bh.detail.status") + ": " + T("bh.status." + status),
            T("bh.detail.reason") + ": " + (string.IsNullOrEmpty(s.StopReason) ? na : s.StopReason));
    }

    /// <summary>
    /// "Xóa": the running session is refused (bh.err.running through refuse); otherwise confirm is
    /// asked bh.confirm.delete first, then the session is deleted. True when it was deleted.
    /// </summary>
    internal static bool Delete(BatteryHistoryRow r, string? runningId, Action<string> refuse, Func<string, bool> confirm)
    {
        // The running check is repeated, because the row may have been built before a test
        // started.
        if (!r.CanDelete || Running(r.Session, runningId)) { refuse(T("bh.err.running")); return false; }
        // && means the session is deleted only after the user confirms.
        return confirm(T("bh.confirm.delete", r.StartText)) && BatteryReportService.DeleteSession(r.Session.Id);
    }
}
