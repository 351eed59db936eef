using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SysInfoWpf.Controls.Wizard;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Office;

namespace SysInfoWpf.Views;

/// <summary>
/// Office manager: the constructor that builds the window in code (Install, Tools and Inspect
/// tabs, with the uninstall page over the Tools view) and the small helpers the Tools tab calls.
/// </summary>
internal sealed partial class OfficeManagerWindow : Window
{
    /// <summary>Builds the window. <paramref name="args"/> is the install plan a host edits
    /// through the pick page (the New PC setup passes its Office options); null opens the wizard
    /// on the saved preferences.</summary>
    public OfficeManagerWindow(Window? owner, IDictionary<string, string>? args)
    {
        if (owner != null) Owner = owner;
        Title = L("Quản lý Office", "Office Manager");
        Width = 1040; Height = 760; MinWidth = 820; MinHeight = 560;
        WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
        SetResourceReference(BackgroundProperty, "WindowBgBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");

        _fg = Res("TextBrush", "#1F1F1F");
        _sub = Res("TextMutedBrush", "#6B6B6B");
        _warn = Res("WarnBrush", "#B45309");
        _ok = Res("OkBrush", "#15803D");
        _err = Res("ErrBrush", "#B91C1C");
        _card = Res("SurfaceBrush", "#FFFFFF");
        _line = Res("LineBrush", "#E0E0E0");
        _accent = Res("AccentBrush", "#2563EB");
        _accentSoft = Res("AccentSoftBrush", "#DBEAFE");
        // Light text means a dark theme. The fallback #1F1F1F has R = 31, so it counts as light.
        bool dark = ((SolidColorBrush)_fg).Color.R > 128;

        _detector = new OfficeDetectService();
        _os64 = Environment.Is64BitOperatingSystem;
        // Null when no plan is handed in; the parts test _plan for null ("not attached").
        _plan = args!;
        _meter = new OfficeDownloadMeter();
        _meterClock = new Stopwatch();
        // The four flow steps share one index across these arrays, and their dots are numbered 1
        // to 4.
        _flowDone = new bool[4];
        _flowDots = new Border[4];
        _flowNums = new TextBlock[4];
        _flowNames = new TextBlock[4];
        for (int i = 0; i < 4; i++)
        {
            _flowNums[i] = new TextBlock { Text = (i + 1).ToString(), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            // A corner radius of 11 on a 22 × 22 border draws a circle.
            _flowDots[i] = new Border { Width = 22, Height = 22, CornerRadius = new CornerRadius(11), Background = _line, Child = _flowNums[i] };
            _flowNames[i] = new TextBlock();
        }

        // ---- Install tab controls ----
        _steps = new StepHeader();
        _prodChips = new ChipBar();
        _products = new PickCardGrid();
        _appGrid = new PickCardGrid();
        _existing = Wrap();
        _conflicts = Wrap(_warn);
        _productNote = Wrap(_sub);
        _configError = Wrap(_err);
        _lang = new ComboBox();
        _arch = new ComboBox();
        _deployChannel = new ComboBox();
        _volume = new CheckBox { Content = L("Bản số lượng lớn (Volume)", "Volume license edition") };
        _keepCache = new CheckBox { Content = L("Giữ bộ cài đã tải", "Keep the downloaded setup files") };
        _downloadOnly = new CheckBox { Content = L("Chỉ tải, không cài", "Download only, don't install") };
        _desktopLnk = new CheckBox { Content = L("Tạo lối tắt ngoài Desktop", "Create desktop shortcuts") };
        _addOns = new Dictionary<string, CheckBox>();
        foreach (var l in OfficeConfigXml.AllowedLanguages)
            _lang.Items.Add(Item(l == "MatchOS" ? L("Theo Windows", "Same as Windows") : l == "vi-vn" ? "Tiếng Việt" : "English", l));
        _arch.Items.Add(Item(L("Tự chọn", "Automatic"), OfficeArch.Auto));
        _arch.Items.Add(Item("64-bit", OfficeArch.X64));
        _arch.Items.Add(Item("32-bit", OfficeArch.X86));
        foreach (var ch in OfficeConfigXml.DeployChannels) _deployChannel.Items.Add(Item(ch, ch));
        foreach (var a in OfficeCatalog.AddOns)
            _addOns[a] = new CheckBox { Content = a == "proofing" ? L("Công cụ soát lỗi", "Proofing tools") : a == "visio" ? "Visio" : "Project", Margin = new Thickness(0, 4, 0, 4) };
        _cacheDir = new TextBox();
        _diskInfo = Wrap(_sub);
        _archHint = Wrap(_sub);
        _reviewSize = Wrap();
        _reviewWarnText = Wrap(_warn);
        _btnPortal = Btn(L("Trang tải của Microsoft", "Microsoft's download page"), _card, _line, (_, _) => OpenPortal());
        var countText = new TextBlock();
        var namesText = new TextBlock { Foreground = _sub };
        _bar = new SelectionBar(countText, namesText);
        _sumProduct = Wrap(); _sumApps = Wrap(); _sumArch = Wrap(); _sumLang = Wrap(); _sumChannel = Wrap(); _sumSize = Wrap();
        _review = new ReviewPage();
        _runPage = new ProgressPage();
        _pRun = new StackPanel();
        _pResult = new StackPanel();
        _stageRows = new Dictionary<OfficeStage, TextBlock>();
        _bar3 = new ProgressBar { Height = 6, Maximum = 100, Margin = new Thickness(0, 8, 0, 8) };
        _bytes = Wrap(_sub);
        _dlLine = Wrap();
        _instLine = Wrap();
        _log = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 160, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        _techLog = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 160, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Visibility = Visibility.Collapsed };
        _resultLines = new StackPanel();
        _errTitle = Wrap(_err); _errTitle.FontWeight = FontWeights.SemiBold;
        _errCause = Wrap(); _errFix = Wrap(_sub);
        var errBody = new StackPanel();
        errBody.Children.Add(_errTitle); errBody.Children.Add(_errCause); errBody.Children.Add(_errFix);
        _errBox = new Border { Child = errBody, Padding = new Thickness(12), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), BorderBrush = _err, Visibility = Visibility.Collapsed };
        _btnWord = Btn(L("Mở Word", "Open Word"), _card, _line, (_, _) => OpenWord());
        _status = Wrap(_sub);

        // Every OfficeStage value gets a row in enum order, and _stageRows keeps it by stage for
        // later updates.
        foreach (OfficeStage s in Enum.GetValues(typeof(OfficeStage)))
        {
            var row = Wrap(_sub); row.Text = "○ " + StageName(s);
            _stageRows[s] = row; _pRun.Children.Add(row);
        }
        _pRun.Children.Add(_dlLine); _pRun.Children.Add(_instLine); _pRun.Children.Add(_bar3); _pRun.Children.Add(_bytes);
        _pResult.Children.Add(_resultLines); _pResult.Children.Add(_errBox); _pResult.Children.Add(_btnWord);
        _runPage.Body.Children.Add(_pRun);
        _runPage.Body.Children.Add(_pResult);
        _runPage.Body.Children.Add(_log);
        _runPage.Body.Children.Add(_techLog);
        _runPage.StopRequested += CancelRun;
        // Retry and Start on the review page run the same install entry point.
        _runPage.RetryRequested += StartInstall;
        _runPage.DoneRequested += () => Show(OfficeWizardStep.Pick);
        _review.BackRequested += GoBack;
        _review.StartRequested += StartInstall;
        // Primary is "Review & Options" (its text is set by Refresh); Install Now sits beside it.
        _bar.Primary.Click += (_, _) => GoNext();
        _btnQuick = Btn(L("Cài ngay", "Install Now"), _accent, _accent, (_, _) => QuickInstall());
        _btnQuick.Foreground = Brushes.White;
        _btnQuick.MinHeight = 38;
        // Index 0 puts Install Now ahead of the Primary button.
        _bar.Buttons.Children.Insert(0, _btnQuick);
        _reviewWarn = new Border { Child = _reviewWarnText, Padding = new Thickness(12), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), BorderBrush = _warn, Visibility = Visibility.Collapsed };

        var options = new StackPanel();
        options.Children.Add(BuildSummary());
        options.Children.Add(Row(L("Ngôn ngữ", "Language"), Wrap(_sub), _lang));
        options.Children.Add(Row(L("Kiến trúc", "Architecture"), ArchDesc(), _arch));
        options.Children.Add(Row(L("Kênh cập nhật", "Update channel"), Wrap(_sub), _deployChannel));
        var cacheRow = new DockPanel();
        var browse = Btn(L("Chọn…", "Browse…"), _card, _line, (_, _) => BrowseDir());
        DockPanel.SetDock(browse, Dock.Right);
        // The DockPanel's last child fills the rest, so the browse button is docked first and the
        // text box takes the remaining width.
        cacheRow.Children.Add(browse); cacheRow.Children.Add(_cacheDir);
        options.Children.Add(Row(L("Thư mục tải", "Download folder"), _diskInfo, cacheRow));
        foreach (var cb in new[] { _volume, _keepCache, _downloadOnly, _desktopLnk }) { cb.Margin = new Thickness(0, 4, 0, 4); options.Children.Add(cb); }
        foreach (var cb in _addOns.Values) options.Children.Add(cb);
        options.Children.Add(_reviewSize);
        options.Children.Add(_reviewWarn);
        options.Children.Add(_configError);
        options.Children.Add(_btnPortal);
        _review.OptionsHost.Content = options;

        var pick = new StackPanel();
        pick.Children.Add(_existing);
        pick.Children.Add(_prodChips);
        pick.Children.Add(_products);
        pick.Children.Add(_productNote);
        pick.Children.Add(_conflicts);
        pick.Children.Add(_appGrid);
        pick.Children.Add(_bar);
        _pickPage = pick;
        PassWheel(_products);
        PassWheel(_appGrid);

        var install = new Grid();
        install.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        install.RowDefinitions.Add(new RowDefinition());
        install.Children.Add(_steps);
        var pages = new Grid();
        // The pick page sits in a Grid inside the scroll view, so DetachPlanContent can take it
        // out of its Panel parent.
        pages.Children.Add(Scroll(new Grid { Children = { _pickPage } }));
        pages.Children.Add(_review);
        pages.Children.Add(_runPage);
        Grid.SetRow(pages, 1);
        install.Children.Add(pages);

        // ---- Tools tab controls ----
        _toolsNote = Wrap(_sub);
        _toolsStatus = Wrap(_sub);
        _channel = new ComboBox();
        _addinList = new StackPanel();
        _toolChips = new ChipBar();
        _toolGrid = new PickCardGrid();
        _toolChipNote = new TextBlock { TextWrapping = TextWrapping.Wrap };
        _toolDetail = new ContentControl();
        _toolItems = new Dictionary<string, PickCardItem>();
        _toolGroups = new List<(string Id, string Vi, string En, string ViNote, string EnNote)>();
        _wfFont = new TextBox(); _wfSize = new TextBox(); _wfLine = new TextBox();
        _wfTop = new TextBox(); _wfBottom = new TextBox(); _wfLeft = new TextBox(); _wfRight = new TextBox();
        _wfPreview = Wrap(_sub); _wfStatus = Wrap(_sub);
        _rollVer = new TextBox();
        _langPick = new ComboBox();
        _langNote = new TextBlock { TextWrapping = TextWrapping.Wrap };
        _stVersion = Wrap(); _stChannel = Wrap(); _stArch = Wrap(); _stLang = Wrap(); _stUpdates = Wrap(); _stLicense = Wrap();

        // ---- Uninstall page controls ----
        _planList = new StackPanel();
        _unListInfo = Wrap(_sub);
        _modeStd = new RadioButton { Content = L("Gỡ thường", "Standard removal"), IsChecked = true, GroupName = "officeUnMode" };
        _modeDeep = new RadioButton { Content = L("Gỡ sạch", "Full removal"), GroupName = "officeUnMode" };
        _deepConfirm = new CheckBox { Content = L("Tôi hiểu, gỡ sạch Office", "I understand, remove Office completely") };
        _deepPst = Wrap(_warn);
        // BuildUninstallTab fills and styles the border; _deepPst goes into its terms panel.
        _deepWarn = new Border { Visibility = Visibility.Collapsed };

        // ---- Inspect tab controls ----
        _invInfo = Wrap(_sub);
        _invLicense = Wrap();
        // Inventory rows are field-only records, so each row shows its ToString (name · version · platform).
        _invGrid = new ListView { MinHeight = 200, Margin = new Thickness(0, 8, 0, 0) };
        var inspect = new StackPanel();
        inspect.Children.Add(_invInfo);
        inspect.Children.Add(_invLicense);
        inspect.Children.Add(_invGrid);
        _btnInspect = Btn(L("Đọc lại", "Read Again"), _card, _line, async (_, _) => await LoadInventoryAsync(true));
        _btnInspect.HorizontalAlignment = HorizontalAlignment.Left;
        _btnInspect.Margin = new Thickness(0, 10, 0, 0);
        inspect.Children.Add(_btnInspect);

        // ---- Tabs ----
        // The uninstall page is built first: the Tools tab lays it over its own scroll view
        // (ShowUninstall), so it has no tab of its own.
        _tabs = new TabControl { Margin = new Thickness(0, 8, 0, 0) };
        BuildUninstallTab();
        _tabInstall = new TabItem { Header = L("Cài đặt", "Install"), Content = install };
        _tabTools = new TabItem { Header = L("Công cụ", "Tools"), Content = BuildToolsTab() };
        _tabInspect = new TabItem { Header = L("Kiểm tra", "Inspect"), Content = Scroll(inspect) };
        _tabs.Items.Add(_tabInstall);
        _tabs.Items.Add(_tabTools);
        _tabs.Items.Add(_tabInspect);
        // The dark flag comes from the text brush read above.
        StyleTabs(dark);

        // ---- Window layout: title, tabs, status and close ----
        var root = new Grid { Margin = new Thickness(20, 12, 20, 12) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The header reuses Title, so it follows the same language choice.
        root.Children.Add(new TextBlock { Text = Title, FontSize = 20, FontWeight = FontWeights.SemiBold });
        Grid.SetRow(_tabs, 1);
        root.Children.Add(_tabs);
        var foot = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        _btnClose = Btn(L("Đóng", "Close"), _card, _line, (_, _) => Close());
        DockPanel.SetDock(_btnClose, Dock.Right);
        foot.Children.Add(_btnClose);
        // The status line is added last so it fills the space left of the Close button.
        foot.Children.Add(_status);
        Grid.SetRow(foot, 2);
        root.Children.Add(foot);
        Content = root;

        // Products and language/architecture are filled before the first Show, so the pick page
        // never paints empty lists.
        FillProducts();
        SelectLangArch();
        Show(OfficeWizardStep.Pick);
        // Office reads start only once the window is loaded, so the window appears before slow
        // detection work.
        Loaded += async (_, _) => await StartReadsAsync();
    }

    /// <summary>A theme brush by key, or the given colour when the theme has none.</summary>
    private static Brush Res(string key, string fallback)
        => Application.Current?.TryFindResource(key) as SolidColorBrush ?? B(fallback);

    private TextBlock Wrap(Brush? fg = null) => new() { TextWrapping = TextWrapping.Wrap, Foreground = fg ?? _fg, Margin = new Thickness(0, 2, 0, 2) };

    /// <summary>Runs a Click-to-Run settings change off the UI thread and reports it on the
    /// tools status line. The job returns false when it had nothing to do.</summary>
    private async void UpdatesBusy((string Vi, string En) busy, Func<bool> job)
    {
        // Only one Click-to-Run job runs at a time. A second request is reported and dropped.
        if (SayIfBusy()) return;
        // The busy flag is set before the await and cleared in finally, so a failing job cannot
        // leave the tools locked.
        _c2rBusy = true; PaintTools(false);
        ToolsSay(busy.Vi, busy.En, _sub);
        try
        {
            // The job runs on the thread pool. The continuation returns to the UI thread, so
            // ToolsSay can touch controls.
            if (await Task.Run(job))
                ToolsSay("Đã gửi yêu cầu cho Office. Làm theo cửa sổ của Microsoft.", "Sent to Office. Follow Microsoft's window.", _ok);
            else
                ToolsSay("Chưa chọn giá trị hợp lệ.", "Nothing valid is selected.", _warn);
        }
        catch (Exception ex)
        {
            Diag.Log("OfficeTools", "Warn", "updates", ex);
            ToolsSay("Không làm được: " + Err(ex), "Failed: " + Err(ex), _err);
        }
        finally { _c2rBusy = false; PaintTools(false); }
    }

    /// <summary>Remembers the picked language and repaints Add / Remove from what Office has
    /// installed (PaintToolsMore).</summary>
    private void RefreshLangControls()
    {
        // A selection without a string tag leaves the saved preference unchanged.
        if (_langPick.SelectedTag is string pick) Prefs.Set("office.tools.lang_pick", pick);
        PaintTools(false);
    }

    /// <summary>
    /// Only the exact kind "FullRepair" asks for a full repair. Any other kind gets the lighter
    /// one.
    /// </summary>
    private void RunRepair(string kind) => Repair(kind == "FullRepair");

    /// <summary>Starts an Office app from the Office folder; the Safe Mode cards pass /safe.</summary>
    private void Start(string exe, string args)
    {
        // Safe Mode has its own path. Any other argument goes straight to the executable.
        if (args == "/safe") { OpenSafeMode(exe); return; }
        var dir = OfficeDeployService.Office16Dir();
        // When the Office folder cannot be found, nothing starts and no message is shown. The
        // Process handle is disposed at once, and the started app keeps running.
        try { if (dir != null) Process.Start(new ProcessStartInfo(Path.Combine(dir, exe), args) { UseShellExecute = true })?.Dispose(); }
        catch (Exception ex) { Diag.Log("OfficeTools", "Warn", "start " + exe, ex); ToolsSay("Không mở được: " + Err(ex), "Could not open: " + Err(ex), _err); }
    }

    /// <summary>Flips Office's automatic updates from the state the registry holds now.</summary>
    private void RunOfficeUpdate(string what, string offText, string onText)
    {
        bool on;
        try
        {
            using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Office\ClickToRun\Configuration");
            // A missing key or value reaches UpdatesOn as null.
            on = OfficeToolsLogic.UpdatesOn(k?.GetValue("UpdatesEnabled"));
        }
        catch (Exception ex) { Diag.Silent("OfficeTools." + what, ex); on = true; }
        SetAutoUpdates(!on);
    }

    /// <summary>
    /// Only "pdf" selects PDF conversion. Every other kind gets the other conversion.
    /// </summary>
    private void RunConvert(string kind) => ConvertDocs(kind == "pdf");

    /// <summary>Office build numbers as typed in the rollback box (16.0.xxxxx.yyyyy).</summary>
    private static class Ver
    {
        public static bool TryParse(string? s, out Version? v)
        {
            v = null;
            // Version.TryParse runs only after IsBuild accepts the text. On failure v stays null.
            return OfficeToolsLogic.IsBuild(s) && Version.TryParse(s!.Trim(), out v);
        }
    }
}
