/*
 * Builds a code-only WPF window that lets the user pick one of four symptoms, runs a read-only
 * diagnosis off the UI thread, shows the resulting plan, and after confirmation runs the repair
 * and shows the re-diagnosed state. Selecting a list item calls Diagnose, which stores the
 * returned RepairPlan in _plan. Fix reads that plan, asks for confirmation, runs
 * SymptomRepairService.Execute while streaming log lines into the log box, and then replaces _plan
 * with the report's After plan. Both flows share the _busy flag, which disables the list and
 * buttons through UpdateButtons and cancels closing the window.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SysInfoWpf.Services;

namespace SysInfoWpf.Views;

/// <summary>
/// Sửa theo triệu chứng: cửa sổ chẩn đoán + sửa 4 triệu chứng phổ biến.
///
/// Trình tự trên mọi luồng sửa: chẩn đoán (chỉ đọc) → liệt kê việc sẽ làm → xác nhận →
/// chạy → chẩn đoán LẠI. Không cho đóng cửa sổ khi đang chạy.
/// </summary>
internal sealed class SymptomRepairWindow : Window
{
    // ── Theme, tự lấy từ ThemeManager (cùng phong cách các cửa sổ trong app) ─
    private readonly Brush _fg, _sub, _warn, _ok, _card, _line, _accent;

    /// <summary>
    /// Returns the English text when LanguageManager.IsEnglish is true and the Vietnamese text
    /// otherwise; the window's labels and messages all go through it.
    /// </summary>
    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    /// <summary>
    /// Holds one ListBoxItem per entry in Order, with its Symptom stored in Tag; the selection
    /// handler and Preselect read the symptom back from Tag.
    /// </summary>
    private readonly ListBox _list = new();
    private readonly TextBlock _title = new();
    private readonly TextBlock _gate = new();
    private readonly TextBlock _status = new();
    /// <summary>
    /// Cleared at the start of every diagnosis and rebuilt by ShowPlan whenever a new plan arrives.
    /// </summary>
    private readonly StackPanel _detail = new();
    /// <summary>
    /// Receives the progress lines of a repair run and is cleared at the start of each Fix.
    /// </summary>
    private readonly TextBox _log = new();
    private readonly Button _btnDiag, _btnFix, _btnWu;

    /// <summary>
    /// Latest diagnosed plan. It is null while a diagnosis runs or after one fails, and
    /// UpdateButtons uses that to disable both Diagnose again and Fix.
    /// </summary>
    private RepairPlan _plan;
    /// <summary>
    /// True while a diagnosis or repair task is running; it blocks new selections, re-entry into
    /// Fix, and closing the window.
    /// </summary>
    private bool _busy;

    /// <summary>Hành động mở trang Windows Update của app; nếu chưa gán, cửa sổ chỉ
    /// hướng dẫn người dùng tự mở trang đó.</summary>
    public Action OpenWindowsUpdatePage { get; set; }

    /// <summary>Preselect a specific symptom in the list once the window has loaded.</summary>
    public void Preselect(SysInfoWpf.Services.Symptom s)
    {
        // Selection is deferred to Loaded. Setting SelectedItem there raises SelectionChanged,
        // which starts a diagnosis for that symptom.
        Loaded += (_, _) =>
        {
            // Items are matched by the Symptom in each item's Tag; if no item matches, nothing is
            // selected.
            foreach (var o in _list.Items)
                if (o is ListBoxItem li && li.Tag is SysInfoWpf.Services.Symptom k && k == s)
                {
                    _list.SelectedItem = li;
                    li.BringIntoView();
                    break;
                }
        };
    }

    /// <summary>
    /// Fixed display order of the menu; the constructor builds exactly one list item for each
    /// entry.
    /// </summary>
    private static readonly Symptom[] Order =
    {
        Symptom.WindowsUpdate, Symptom.WindowsSearch, Symptom.MicrosoftStore, Symptom.Runtimes,
    };

    public SymptomRepairWindow(Window owner)
    {
        // Brushes are chosen once from the theme during construction, so a theme change while the
        // window is open does not recolor it.
        bool dark = ThemeManager.IsDark;
        var bg = B(dark ? "#1E1E2A" : "#FFFFFF");
        _card = B(dark ? "#262633" : "#F4F5F7");
        _line = B(dark ? "#3A3A4A" : "#D1D5DB");
        _accent = B(dark ? "#3B82F6" : "#2563EB");
        _fg = B(dark ? "#ECECEC" : "#1A1A1A");
        _sub = B(dark ? "#9AA0AA" : "#6B7280");
        _warn = B(dark ? "#F59E0B" : "#B45309");
        _ok = B(dark ? "#34D399" : "#047857");

        Owner = owner;
        Title = L("Sửa theo triệu chứng", "Fix by symptom");
        Width = 900; Height = 640; MinWidth = 640; MinHeight = 480;
        WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
        Background = bg;
        ShowInTaskbar = false;

        // Two columns hold a fixed 280-unit symptom list and a details area that takes the rest of
        // the width. Two rows hold the content and an auto-sized button bar that spans both
        // columns.
        var root = new Grid { Margin = new Thickness(16) };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // ── menu 4 triệu chứng ────────────────────────────────────────────
        _list.Background = _card; _list.BorderBrush = _line;
        _list.Margin = new Thickness(0, 0, 12, 0);
        foreach (var s in Order)
        {
            var item = new ListBoxItem
            {
                Content = new StackPanel
                {
                    Margin = new Thickness(4, 6, 4, 6),
                    Children =
                    {
                        new TextBlock { Text = SymptomName(s), Foreground = _fg,
                                        FontWeight = FontWeights.SemiBold, FontSize = 13.5,
                                        TextWrapping = TextWrapping.Wrap },
                        new TextBlock { Text = Hint(s), Foreground = _sub, FontSize = 11.5,
                                        TextWrapping = TextWrapping.Wrap },
                    }
                },
                Tag = s,
            };
            _list.Items.Add(item);
        }
        ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Disabled);
        // Selection changes are ignored while a task runs, so a new diagnosis cannot start on top
        // of one already running.
        _list.SelectionChanged += (_, _) => { if (!_busy && _list.SelectedItem is ListBoxItem li && li.Tag is Symptom s) Diagnose(s); };
        root.Children.Add(_list);

        // ── bảng trạng thái + nhật ký ─────────────────────────────────────
        var right = new Grid();
        right.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        right.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        // Right panel rows: the title sized to its content, a scrolling detail area that takes the
        // remaining height, and a fixed 150-unit log box.
        right.RowDefinitions.Add(new RowDefinition { Height = new GridLength(150) });

        _title.Foreground = _fg; _title.FontSize = 16; _title.FontWeight = FontWeights.Bold;
        _title.TextWrapping = TextWrapping.Wrap;
        _title.Text = L("Chọn một triệu chứng bên trái để chẩn đoán (chỉ đọc, chưa thay đổi gì).",
                        "Pick a symptom on the left to diagnose (read-only, nothing changed yet).");
        right.Children.Add(_title);

        var scroll = new ScrollViewer
        {
            Content = _detail, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(0, 8, 0, 8),
        };
        Grid.SetRow(scroll, 1);
        right.Children.Add(scroll);

        _log.IsReadOnly = true; _log.TextWrapping = TextWrapping.Wrap;
        _log.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        _log.Background = _card; _log.Foreground = _fg; _log.BorderBrush = _line;
        _log.FontFamily = new FontFamily("Consolas, Segoe UI");
        _log.FontSize = 12;
        Grid.SetRow(_log, 2);
        right.Children.Add(_log);

        Grid.SetColumn(right, 1);
        root.Children.Add(right);

        // ── nút ───────────────────────────────────────────────────────────
        var buttons = new DockPanel { Margin = new Thickness(0, 12, 0, 0), LastChildFill = true };
        var bar = new StackPanel { Orientation = Orientation.Horizontal };
        // Re-runs the diagnosis for the kind of the current plan; without a plan it does nothing,
        // and UpdateButtons keeps the button disabled in that case.
        _btnDiag = Btn(L("Chẩn đoán lại", "Diagnose again"), _card, _line, (_, _) => { if (_plan != null) Diagnose(_plan.Kind); });
        _btnFix = Btn(L("Sửa…", "Fix…"), _accent, _accent, (_, _) => Fix());
        _btnFix.Foreground = Brushes.White;
        _btnFix.FontWeight = FontWeights.SemiBold;
        _btnWu = Btn(L("Mở trang Windows Update", "Open Windows Update page"), _card, _line,
                     (_, _) => OpenWu());
        bar.Children.Add(_btnDiag);
        bar.Children.Add(_btnFix);
        bar.Children.Add(_btnWu);
        bar.Children.Add(Btn(L("Đóng", "Close"), _card, _line, (_, _) => Close()));
        // The bar is docked right and added first, so the status text added last fills the
        // remaining width on the left through LastChildFill.
        DockPanel.SetDock(bar, Dock.Right);
        buttons.Children.Add(bar);
        _status.Foreground = _sub;
        _status.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        _status.TextWrapping = TextWrapping.Wrap;
        buttons.Children.Add(_status);
        Grid.SetRow(buttons, 1);
        Grid.SetColumnSpan(buttons, 2);
        root.Children.Add(buttons);

        Content = root;

        // Closing is cancelled while _busy is set, so the window cannot close in the middle of a
        // diagnosis or repair.
        Closing += (_, e) => { if (_busy) e.Cancel = true; };
        // Initial state has no plan, so Diagnose again and Fix start disabled and the Windows
        // Update button starts collapsed.
        UpdateButtons();
    }

    // ══════════════════════════════════════════════════════════════════════
    //  Chẩn đoán
    // ══════════════════════════════════════════════════════════════════════

    private static string SymptomName(Symptom s) => s switch
    {
        Symptom.WindowsUpdate => L("Windows Update lỗi / kẹt tải", "Windows Update fails / stuck downloading"),
        Symptom.WindowsSearch => L("Tìm kiếm Windows không ra kết quả", "Windows Search finds nothing"),
        Symptom.MicrosoftStore => L("Microsoft Store không mở / không tải được", "Microsoft Store won't open / download"),
        _ => L("Game / phần mềm báo thiếu DLL (VC++, DirectX)", "Games / apps report missing DLLs (VC++, DirectX)"),
    };

    /// <summary>
    /// Returns the hint line for each symptom. As in SymptomName, the default branch covers
    /// Runtimes and any other value.
    /// </summary>
    private static string Hint(Symptom s) => s switch
    {
        Symptom.WindowsUpdate => L("Đặt lại thành phần Windows Update. Từ chối nếu EVVOVO đang khoá Windows Update.",
                                   "Reset Windows Update components. Refused while EVVOVO is blocking Windows Update."),
        Symptom.WindowsSearch => L("Sửa dịch vụ Windows Search và dựng lại chỉ mục.",
                                   "Repair the Windows Search service and rebuild the index."),
        Symptom.MicrosoftStore => L("Chạy wsreset và đăng ký lại gói Store cho tài khoản hiện tại.",
                                    "Run wsreset and re-register the Store package for the current account."),
        _ => L("Tìm VC++ 2015–2022 (x64/x86) và DirectX June 2010; chỉ cài từ máy chủ Microsoft, có kiểm chữ ký.",
               "Check VC++ 2015–2022 (x64/x86) and DirectX June 2010; installs only from Microsoft servers, signature checked."),
    };

    /// <summary>
    /// Declared async void because UI events start it. SymptomRepairService.Diagnose runs on the
    /// thread pool, and the method resumes on the UI thread after the await to update controls.
    /// Clearing _plan first keeps Fix disabled until the new plan arrives.
    /// </summary>
    private async void Diagnose(Symptom kind)
    {
        _busy = true;
        _plan = null;
        UpdateButtons();
        _title.Text = SymptomName(kind);
        _detail.Children.Clear();
        _status.Foreground = _sub;
        _status.Text = L("Đang chẩn đoán (chỉ đọc)…", "Diagnosing (read-only)…");
        AppTelemetryService.TrackFeature("symptom." + kind);

        RepairPlan plan = null;
        string err = null;
        try
        {
            plan = await Task.Run(() => SymptomRepairService.Diagnose(kind));
        }
        catch (Exception ex)
        {
            err = ex.Message;
            Diag.Log("SymptomRepair", "Error", "Diagnose " + kind, ex);
        }
        // _busy is cleared on both the success path and the exception path, before the result is
        // inspected.
        _busy = false;

        // A null plan is treated as a failure whether it came from an exception or from a null
        // return value.
        if (plan == null)
        {
            _status.Text = L("Chẩn đoán lỗi: " + err, "Diagnosis failed: " + err);
            UpdateButtons();
            return;
        }

        _plan = plan;
        ShowPlan(plan);
        // When the plan cannot run, the status shows the gate's explanation instead of the prompt
        // to press Fix.
        _status.Text = plan.CanRun
            ? L("Đã chẩn đoán. Bấm \"Sửa…\" để xem lại và xác nhận.", "Diagnosed. Press \"Fix…\" to review and confirm.")
            : SymptomEngine.GateMessage(plan.Gate);
        UpdateButtons();
    }

    /// <summary>
    /// Rebuilds the detail panel with up to three sections: the findings, which are always shown; a
    /// Not run reason when CanRun is false; and the numbered steps when there are any and the gate
    /// is not NothingToDo.
    /// </summary>
    private void ShowPlan(RepairPlan p)
    {
        _detail.Children.Clear();

        Section(L("Tình trạng hiện tại", "Current state"));
        foreach (var f in p.Findings) Line("• " + f, _fg);

        if (!p.CanRun)
        {
            Section(L("Không chạy", "Not run"));
            // NothingToDo is shown in the success color and every other blocking gate in the
            // warning color.
            Line(SymptomEngine.GateMessage(p.Gate), p.Gate == RepairGate.NothingToDo ? _ok : _warn);
        }

        if (p.Steps.Count > 0 && p.Gate != RepairGate.NothingToDo)
        {
            Section(L("Việc sẽ làm khi bấm Sửa", "What Fix will do"));
            int i = 1;
            // Numbering starts at 1, so steps A and B appear as "1. A" and "2. B", the same
            // numbering the Fix confirmation uses.
            foreach (var s in p.Steps) Line($"{i++}. {s}", _sub);
        }
    }

    /// <summary>
    /// Section adds a bold heading in the accent color; Line below adds an indented entry in the
    /// given brush that wraps.
    /// </summary>
    private void Section(string text) => _detail.Children.Add(new TextBlock
    {
        Text = text, Foreground = _accent, FontWeight = FontWeights.Bold,
        FontSize = 12.5, Margin = new Thickness(0, 10, 0, 4),
    });

    private void Line(string text, Brush fg) => _detail.Children.Add(new TextBlock
    {
        Text = text, Foreground = fg, FontSize = 12.5, TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(6, 1, 0, 1),
    });

    // ══════════════════════════════════════════════════════════════════════
    //  Sửa
    // ══════════════════════════════════════════════════════════════════════

    private async void Fix()
    {
        // Works on a local copy of _plan, so the plan shown in the confirmation is the same one
        // that gets executed even though _plan is replaced later.
        var plan = _plan;
        // Re-checks for a missing or blocked plan and for a running task, independently of whether
        // the button is enabled.
        if (plan == null || !plan.CanRun || _busy) return;

        // Liệt kê chính xác việc sẽ làm + xác nhận.
        string steps = string.Join("\n", plan.Steps.Select((s, i) => $"{i + 1}. {s}"));
        string msg = L($"{SymptomName(plan.Kind)}\n\nEVVOVO sẽ làm:\n{steps}\n\nTiếp tục?",
                       $"{SymptomName(plan.Kind)}\n\nEVVOVO will:\n{steps}\n\nContinue?");
        // Only an explicit Yes continues; any other answer returns with nothing changed.
        if (AppDialog.Show(this, msg, Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        _busy = true;
        UpdateButtons();
        _log.Clear();
        _status.Text = L("Đang thực hiện…", "Working…");

        RepairReport report = null;
        string err = null;
        try
        {
            // Execute runs on a thread pool thread, so each progress line is posted to the UI
            // dispatcher before the log box is touched. BeginInvoke queues the update without
            // waiting for it.
            report = await Task.Run(() => SymptomRepairService.Execute(plan, s =>
                Dispatcher.BeginInvoke(() => { _log.AppendText(s + Environment.NewLine); _log.ScrollToEnd(); })));
        }
        catch (Exception ex)
        {
            err = ex.Message;
            Diag.Log("SymptomRepair", "Error", "Execute " + plan.Kind, ex);
        }
        _busy = false;

        if (report == null)
        {
            _status.Text = L("Lỗi: " + err, "Error: " + err);
            UpdateButtons();
            return;
        }

        // When a post-repair plan exists, it replaces _plan so the details, buttons and Diagnose
        // again all reflect the re-diagnosed state.
        if (report.After != null)
        {
            _plan = report.After;
            ShowPlan(report.After);
        }

        // Status is chosen in three tiers: a run that did not happen shows the gate message (using
        // Ok when there is no After plan), a verified run shows success plus a restart notice when
        // RebootNeeded is set, and an unverified run points to the log. For example, Ran=true,
        // Verified=true and RebootNeeded=false give "Fixed and re-verified: OK."
        _status.Text = !report.Ran
            ? SymptomEngine.GateMessage(report.After?.Gate ?? RepairGate.Ok)
            : report.Verified
                ? (report.RebootNeeded
                    ? L("Đã sửa và xác minh. Cần khởi động lại máy để hoàn tất.", "Fixed and verified. Restart the PC to finish.")
                    : L("Đã sửa và xác minh lại: ổn.", "Fixed and re-verified: OK."))
                : L("Đã chạy nhưng xác minh chưa ổn. Xem nhật ký bên trên.", "Ran, but verification is not OK. See the log above.");
        // Only a verified run gets the success color; results that were not run or not verified
        // both use the warning color.
        _status.Foreground = report.Verified ? _ok : _warn;
        UpdateButtons();
    }

    // ══════════════════════════════════════════════════════════════════════
    //  Windows Update
    // ══════════════════════════════════════════════════════════════════════

    private void OpenWu()
    {
        // Uses the action supplied by the host when it is set; otherwise the method only shows an
        // informational dialog.
        if (OpenWindowsUpdatePage != null)
        {
            OpenWindowsUpdatePage();
            return;
        }
        AppDialog.Show(this,
            L("Mở EVVOVO → Công cụ → Windows Update để xem và mở khoá Windows Update.",
              "Open EVVOVO → Tools → Windows Update to review and unblock Windows Update."),
            Title, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    // ══════════════════════════════════════════════════════════════════════
    //  UI helpers
    // ══════════════════════════════════════════════════════════════════════

    private void UpdateButtons()
    {
        _btnDiag.IsEnabled = !_busy && _plan != null;
        _btnFix.IsEnabled = !_busy && _plan != null && _plan.CanRun;
        // The button is shown only for the four Windows Update gates and StorePolicyBlocked; any
        // other gate, or having no plan, collapses it.
        bool wu = _plan != null && (_plan.Gate == RepairGate.WuLockedByEvvovo
            || _plan.Gate == RepairGate.WuPausedByEvvovo || _plan.Gate == RepairGate.WuServiceDisabled
            || _plan.Gate == RepairGate.WuLockUnknown || _plan.Gate == RepairGate.StorePolicyBlocked);
        _btnWu.Visibility = wu ? Visibility.Visible : Visibility.Collapsed;
        // Disabling the list while busy also blocks mouse selection, which backs up the _busy
        // check in the SelectionChanged handler.
        _list.IsEnabled = !_busy;
    }

    /// <summary>
    /// Creates a themed button with the shared text color, padding and left margin, and wires up
    /// the given click handler.
    /// </summary>
    private Button Btn(string text, Brush bg, Brush border, RoutedEventHandler click)
    {
        var b = new Button
        {
            Content = text, Background = bg, Foreground = _fg, BorderBrush = border,
            BorderThickness = new Thickness(1), Padding = new Thickness(12, 6, 12, 6),
            FontSize = 13, Margin = new Thickness(8, 0, 0, 0), Cursor = System.Windows.Input.Cursors.Hand,
        };
        b.Click += click;
        return b;
    }

    /// <summary>
    /// Parses a "#RRGGBB" string through ColorConverter and wraps the result in a new
    /// SolidColorBrush.
    /// </summary>
    private static SolidColorBrush B(string hex) => new((Color)ColorConverter.ConvertFromString(hex));
}
