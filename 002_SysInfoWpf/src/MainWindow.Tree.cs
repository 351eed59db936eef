/*
 * Sets up the main window. The constructor wires the UI, three timers and several static event
 * subscriptions, and pairs most of them with a Closed handler that stops or unsubscribes them,
 * then starts LoadAsync on Loaded. BuildTree rebuilds the navigation tree from translated titles
 * and refills the title, icon and description maps. ApplyToolbarDensity trims toolbar labels in
 * width steps, and a loading overlay with a forward-only progress bar keeps MainRoot disabled
 * until HideOverlayAsync enables it. Language and settings changes flow through
 * ApplyLanguageTexts, BuildTree and ShowPage to redraw the current page.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using SysInfoWpf.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SysInfoWpf.Models;
using SysInfoWpf.Services;
using SysInfoWpf.Views;

namespace SysInfoWpf;

public partial class MainWindow : Window
{
    private string _autoReason = "";
    private DateTime _lastAutoAt = DateTime.MinValue;
    private readonly Services.StorageSignature.RefreshThrottle _autoThrottle = new();

    // ====== Màn hình đích đang dùng để hiện sát cạnh (các cửa sổ phụ GPU/RAM nhìn theo) ======
    private nint _fitMonitor = IntPtr.Zero;
    private double _waW = double.PositiveInfinity;
    private double _waH = double.PositiveInfinity;
    private long _glanceByMetricAt = -4_611_686_018_427_387_904L;

    /// <summary>
    /// Each tab gets NotifyLanguageChanged when the language switches, so its texts follow the new
    /// language.
    /// </summary>
    public ObservableCollection<GpuTabViewModel> GpuTabs { get; } = [];
    private int _stoSelectedDisk = -1;

    private readonly Dictionary<int, BenchMemo> _benchCache = new();

    private DateTime _spotClosedAt = DateTime.MinValue;

    // ====== RAM view (CPU-Z style) ======
    private int _ramSel = -1;

    private bool _sponsorIsHouse = true;
    private long _lastAdClickTick = -100_000;

    private int _noticePopupShownId = -1;

    private string _brandName = AppTelemetryService.DefaultAppName;
    /// <summary>
    /// Every info row; after a language switch each one is notified, and a non-empty list is one
    /// condition for redrawing the page.
    /// </summary>
    private List<InfoRow> _all = new();

    /// <summary>Chỉ các dòng "đang sống" — đúng cái cần đẩy FormatValue lại mỗi tick.</summary>
    private List<InfoRow> _liveRows = new();
    /// <summary>
    /// Current page key; the search debounce and language switches both redraw this page, and
    /// BuildTree reselects it.
    /// </summary>
    private string _page = "sum";
    private readonly Dictionary<string, PageCacheEntry> _pageCache = new();
    /// <summary>
    /// The Tick handler stops the timer before calling ShowPage, so each start gives one redraw 250
    /// ms later.
    /// </summary>
    private readonly DispatcherTimer _searchTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(250)
    };



    /// <summary>
    /// Keyed by navigation key and cleared and refilled by every BuildTree call, so they always
    /// hold the current language.
    /// </summary>
    private readonly Dictionary<string, string> _titles = new();
    private readonly Dictionary<string, string> _icons = new();
    private readonly Dictionary<string, string> _descs = new();

    /// <summary>
    /// Calls OnGlanceTimerTick every 1.5 s and is stopped when the window closes.
    /// </summary>
    private readonly DispatcherTimer _glance = new()
    {
        Interval = TimeSpan.FromMilliseconds(1500)
    };

    private readonly DispatcherTimer _tagTimer = new()
    {
        Interval = TimeSpan.FromSeconds(2)
    };

    /// <summary>
    /// The tick handler skips refreshing while loading, minimized or hidden.
    /// </summary>
    private readonly DispatcherTimer _batTimer = new()
    {
        Interval = TimeSpan.FromSeconds(3)
    };

    /// <summary>
    /// One permit, so at most one holder at a time.
    /// </summary>
    private readonly SemaphoreSlim _batGate = new(1, 1);

    /// <summary>
    /// Starts at -1 because computed levels are 0 to 4, so the first ApplyToolbarDensity call
    /// always applies.
    /// </summary>
    private int _toolbarLevel = -1;

    public MainWindow()
    {
        // Measures both the XAML load time and the time until Loaded; both figures are logged in
        // the Loaded handler below.
        var swCtor = System.Diagnostics.Stopwatch.StartNew();
        InitializeComponent();
        long tXaml = swCtor.ElapsedMilliseconds;
        InitWorkspaceScroll();
        Loaded += (_, _) => InitNavSnap();
        Loaded += (_, _) => SysInfoWpf.Services.Diag.Log("Perf", "Info",
            $"MainWindow: InitializeComponent (XAML) = {tXaml} ms, tới sự kiện Loaded = {swCtor.ElapsedMilliseconds} ms");
        ApplyMainScale();
        PreviewKeyDown += MainWindow_PreviewScaleKeyDown;
        InstallMainSpotlight();
        SizeChanged += (_, _) => ApplyToolbarDensity();
        InitRamView();
        InitGpuModule();
        // Stays disabled until HideOverlayAsync enables it again.
        MainRoot.IsEnabled = false; // khoá nền khi overlay còn hiện
        Ui.FitToWorkArea(this);
        _searchTimer.Tick += (_, _) =>
        {
            _searchTimer.Stop();
            ShowPage(_page);
        };
        // With no key given, BuildTree selects the first child of the first root, the "sum" page.
        BuildTree();
        ChkDark.IsChecked = ThemeManager.IsDark;
        UpdateQuickThemeButton();
        ThemeManager.Changed += OnThemeChanged;
        Closed += (_, _) => ThemeManager.Changed -= OnThemeChanged;
        ApplyLanguageTexts();
        LanguageManager.LanguageChanged += OnLanguageChanged;
        AppSettings.Changed += OnAppSettingsChanged;
        Closed += (_, _) =>
        {
            LanguageManager.LanguageChanged -= OnLanguageChanged;
            AppSettings.Changed -= OnAppSettingsChanged;
        };

        _glance.Tick += (_, _) => OnGlanceTimerTick();
        Closed += (_, _) => _glance.Stop();
        Closed += (_, _) =>
        {
            SetSensorsFast(false);
            SensorsPage?.Stop();
        };

        _tagTimer.Tick += (_, _) => ResetTagBadge();
        Closed += (_, _) => _tagTimer.Stop();

        // BeginInvoke queues the shutdown behind the Closed event, so the handlers registered
        // after this one still run first.
        Closed += (_, _) => Dispatcher.BeginInvoke(new Action(() =>
        {
            try { Application.Current?.Shutdown(); }
            catch (Exception ex) { SysInfoWpf.Services.Diag.Silent("MainWindow.Shutdown", ex); }
        }));

        // The async lambda awaits the battery refresh without blocking the dispatcher; the guard
        // avoids work while loading or when nothing is visible.
        _batTimer.Tick += async (_, _) =>
        {
            if (_loading || WindowState == WindowState.Minimized
                || !IsVisible) return;
            await RefreshBatteryAsync(false);
        };
        Closed += (_, _) => _batTimer.Stop();

        SystemMetricService.Updated += OnSystemMetricsUpdated;
        Closed += (_, _) => SystemMetricService.Updated -= OnSystemMetricsUpdated;
        // Minimizing, restoring, hiding or showing the window each re-evaluates the sampling
        // policy.
        StateChanged += (_, _) => UpdateSamplingPolicy();
        IsVisibleChanged += (_, _) => UpdateSamplingPolicy();
        Closed += (_, _) => SystemMetricService.SetPowerSaving(false); // reset lại Bình thường
        Closed += (_, _) =>
        {
            BatteryTestPage.Shutdown();
            SystemMetricService.Shutdown();
        };
        Closed += (_, _) => UnhookRemoteEvents();

        Closed += (_, _) => AppTelemetryService.Shutdown();

        Closed += (_, _) =>
        {
            try { _benchCts?.Cancel(); } catch (Exception ex) { SysInfoWpf.Services.Diag.Silent("MainWindow.Catch", ex); }
        };

        Loaded += async (_, _) =>
        {
            await LoadAsync();
        };


    }

    private static string Tr(string key) => LanguageManager.T(key);
    /// <summary>
    /// Children are searched before roots, so for "sum" or "pwr", which exist as both root and
    /// child, the child node is returned. A null or unknown key gives null.
    /// </summary>
    private static NavNode? FindNav(List<NavNode> nodes, string? key)
    {
        if (key is null)
            return null;
        foreach (var s in nodes)
        foreach (var c in s.Children)
            if (c.Key == key)
                return c;
        foreach (var s in nodes)
            if (s.Key == key)
                return s;
        return null;
    }

    // Menu
    private void BuildTree(string? selectKey = null)
    {
        // Registers a node and all its descendants; the first title and icon seen for a key win,
        // so for "sum" the root title is kept until the override below.
        void Reg(NavNode n)
        {
            if (!_titles.ContainsKey(n.Key)) _titles[n.Key] = n.Title;
            if (!_icons.ContainsKey(n.Key)) _icons[n.Key] = n.Icon;
            foreach (var k in n.Children) Reg(k);
        }

        var roots = new List<NavNode>
        {
            MakeNode(Tr("nav.computer"), "sum", "pc", MakeNode(Tr("nav.sum"), "sum", "dash"), MakeNode(Tr("nav.dmi"), "dmi", "dmi")),
            MakeNode(Tr("nav.pwr"), "pwr", "bat", MakeNode(Tr("nav.pwr"), "pwr", "bat"), MakeNode(Tr("nav.pwrtest"), "pwrtest", "volt")),
            MakeNode(Tr("nav.mb"), "mb", "board",
                MakeNode(Tr("nav.cpu"), "cpu", "cpu"),
                MakeNode(Tr("nav.ai"), "ai", "cpu"), MakeNode(Tr("nav.gpu"), "gpu", "gpu"),
                MakeNode(Tr("nav.ram"), "ram", "ram"), MakeNode(Tr("nav.sto"), "sto", "disk"),
                MakeNode(Tr("nav.disp"), "disp", "disp")),
            MakeNode(Tr("nav.sens"), "sens", "temp"),
            MakeNode(Tr("nav.os"), "os", "os"),
            MakeNode(Tr("nav.mm"), "mm", "audio"),
            MakeNode(Tr("nav.net"), "net", "net"),
            MakeNode(Tr("nav.per"), "per", "usb")
        };
        // Cleared first because Reg never overwrites, so titles from the previous language would
        // otherwise remain.
        _titles.Clear();
        _icons.Clear();
        _descs.Clear();
        foreach (var r in roots) Reg(r);
        // Replaces the titles Reg kept from the root nodes, e.g. "sum" gets nav.sum instead of
        // nav.computer.
        _titles["sum"] = Tr("nav.sum");
        _titles["mb"] = Tr("nav.mbpage");
        _titles["sto"] = Tr("nav.sto");
        _titles["stogrp"] = Tr("nav.sto");
        // Descriptions are loaded for a fixed key list; only keys that match a root or its direct
        // children reach a node below.
        foreach (var k in new[] { "sum","dmi","pwr","pwrsaver","pwrtest","sens","part","mb","cpu","ai","ram","gpu","os","disp","mm","sto","net","per","diag" }) _descs[k] = Tr("desc." + k);

        foreach (var r in roots)
        {
            if (_descs.TryGetValue(r.Key, out var rd)) r.Description = rd;
            foreach (var c in r.Children)
                if (_descs.TryGetValue(c.Key, out var cd)) c.Description = cd;
        }
        // Setting IsSelected after ItemsSource selects the requested page, or falls back to the
        // first child of the first root when the key is not found.
        Tree.ItemsSource = roots;
        (FindNav(roots, selectKey) ?? roots[0].Children[0]).IsSelected = true;
    }

    /// <summary>
    /// Toggles between the two languages the app knows.
    /// </summary>
    private void BtnLang_Click(object sender, RoutedEventArgs e) => LanguageSwitch.Request(LanguageManager.IsEnglish ? "vi" : "en");

    private void ApplyToolbarDensity(bool force = false, double width = 0)
    {
        // Prefers an explicit width, then ActualWidth, then the requested Width before the first
        // layout.
        var w = width > 0 ? width : (ActualWidth > 0 ? ActualWidth : Width);
        // Example: at 1000 px the level is 2, so the refresh and dark-mode labels vanish, the
        // scale button collapses, web test uses its short label and the search box is 140 px wide.
        // Only 900 to 919 px gives level 3.
        int lv = w >= 1400 ? 0 : w >= 1150 ? 1 : w >= 920 ? 2 : w >= 900 ? 3 : 4;
        // Unchanged levels return early; force is used after a language switch, because the labels
        // must be rewritten even at the same level.
        if (!force && lv == _toolbarLevel) return;
        _toolbarLevel = lv;
        try
        {
            // The tooltip is always set, so the button still explains itself when only its icon
            // shows.
            BtnRefresh.Content = lv >= 1 ? (object?)null : Tr("btn.refresh");
            BtnRefresh.ToolTip = Tr("btn.refresh");
            BtnScale.Visibility = lv >= 2 ? Visibility.Collapsed : Visibility.Visible;
            BtnStress.Content = lv >= 3 ? (object?)null : Tr("btn.stress");
            BtnStress.ToolTip = Tr("btn.stress");
            BtnWebTest.Content = lv >= 4 ? (object?)null : (lv >= 2 ? Tr("btn.webtest.short") : Tr("btn.webtest"));
            BtnTools.Content = lv >= 3 ? "⚒" : L("Công cụ ▾", "Tools ▾");
            ApplyInstallButtonText(lv);
            TxtBtnSettings.Visibility = lv >= 3 ? Visibility.Collapsed : Visibility.Visible;
            TxtBtnSettingsIcon.Margin = lv >= 3
                ? new Thickness(0)
                : new Thickness(0, 0, 8, 0);
            SearchBox.Width = (lv == 0 ? 188 : lv <= 2 ? 140 : lv == 3 ? 115 : 100);
            BrandText.Visibility = Visibility.Collapsed;
            ChkDark.Content = lv >= 2 ? null : Tr("btn.dark");
            // From level 2 the credit line shrinks to the symbol, while the tooltip keeps the full
            // text.
            RunCopyPrefix.Text = lv >= 2 ? "© " : LanguageManager.Translate("© Bản quyền thuộc về ");
            RunCopyName.Text = lv >= 2 ? "" : "Nguyễn Văn Minh";
            RunCopySep.Text = lv >= 2 ? "" : " • ";
            TxtCopyright.ToolTip = LanguageManager.Translate("© Bản quyền thuộc về Nguyễn Văn Minh • vendor.example");
        }
        catch (Exception ex) { SysInfoWpf.Services.Diag.Silent("MainWindow.ToolbarDensity", ex); }
    }

    /// <summary>
    /// Sets the full-width labels first; the forced ApplyToolbarDensity call near the end then
    /// trims them for the current width, so that call must stay after these assignments.
    /// </summary>
    private void ApplyLanguageTexts()
    {
        UpdateQuickLangButton();
        BtnRefresh.Content = Tr("btn.refresh");
        BtnStress.Content = Tr("btn.stress");
        BtnWebTest.Content = Tr("btn.webtest");
        BtnWebTest.ToolTip = Tr("btn.webtest.tip");
        ChkDark.Content = Tr("btn.dark");
        ChkDark.ToolTip = Tr("btn.dark.tip");
        BtnLang.ToolTip = Tr("btn.lang.tip");
        TxtSearch.ToolTip = Tr("search.tip");
        BtnClearSearch.ToolTip = Tr("search.clear.tip");
        TxtNavHeader.Text = Tr("nav.header");
        BtnNoticeClose.ToolTip = Tr("sponsor.close");
        TxtBtnSettings.Text = Tr("btn.settings");
        BtnSettings.ToolTip = Tr("btn.settings");
        TxtBenchDrive.Text = L("Ổ đĩa", "Drive");
        TxtBenchSize.Text = L("Dung lượng test (MB)", "Test size (MB)");
        BtnBenchAll.Content = L("Đo tất cả", "Run all");
        BtnBenchRead.Content = TxtBenchRead.Text = L("Đọc", "Read");
        BtnBenchWrite.Content = TxtBenchWrite.Text = L("Ghi", "Write");
        BtnBenchSuite.Content = L("Bộ đo ổ đĩa", "Disk suite");
        // Brand + quyền + quảng bá + cập nhật
        if (AppTelemetryService.Current is { } t) ApplyRemoteConfig(t);
        ApplyBrand(_brandName);
        RefreshUpdateBadge();
        ApplyBatHeaderTexts();
        ApplyToolbarDensity(force: true);
        if (AppTelemetryService.Current == null) ApplySponsor(null);
        // Elevation decides whether the admin tag or the restart banner shows; the null checks
        // keep the call from throwing if those controls are not present.
        bool elevated = ElevationService.IsElevated;
        TxtAdmin.Text = elevated ? Tr("status.admin") : "";
        TxtAdmin.Visibility = elevated ? Visibility.Visible : Visibility.Collapsed;
        TxtAdmin.ToolTip = elevated ? Tr("elev.admin") : Tr("elev.banner");
        if (ElevationBanner != null) ElevationBanner.Visibility = elevated ? Visibility.Collapsed : Visibility.Visible;
        if (TxtElevationBanner != null) TxtElevationBanner.Text = Tr("elev.banner");
        if (BtnElevationRestart != null) BtnElevationRestart.Content = Tr("elev.restart");
        // The status is replaced only while it still shows the ready message in either language,
        // so other statuses survive a language switch.
        if (TxtStatus.Text == LanguageManager.Get("status.ready", "vi")
            || TxtStatus.Text == LanguageManager.Get("status.ready", "en"))
            TxtStatus.Text = Tr("status.ready");
        // The active language label is bold and accent-coloured, and the other is normal weight
        // and muted.
        bool en = LanguageManager.IsEnglish;
        TxtLangVi.FontWeight = en ? FontWeights.Normal : FontWeights.Bold;
        TxtLangEn.FontWeight = en ? FontWeights.Bold : FontWeights.Normal;
        TxtLangVi.SetResourceReference(TextBlock.ForegroundProperty,
            en ? "TextMutedBrush" : "AccentDarkBrush");
        TxtLangEn.SetResourceReference(TextBlock.ForegroundProperty,
            en ? "AccentDarkBrush" : "TextMutedBrush");
    }

    private void BtnElevationRestart_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A successful elevated restart shuts down this instance; a failed one leaves it
            // running and reports that it is still at standard rights.
            if (ElevationService.RestartElevated())
            {
                try { Application.Current.Shutdown(); } catch { }
            }
            else if (TxtStatus != null)
                TxtStatus.Text = Tr("elev.stillstandard");
        }
        catch (Exception ex) { SysInfoWpf.Services.Diag.Silent("MainWindow.ElevationRestart", ex); }
    }


    /// <summary>
    /// Work is queued on the window's dispatcher, so it runs on the UI thread whichever thread
    /// raises Changed.
    /// </summary>
    private void OnAppSettingsChanged()
    {
        try
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                ApplyMainScale();
                var rc = AppTelemetryService.Current;
                if (rc != null) ApplyUpdate(rc.Update);
                RefreshUpdateBadge();
            }));
        }
        catch (Exception ex) { SysInfoWpf.Services.Diag.Silent("MainWindow.Catch", ex); }
    }

    /// <summary>
    /// Cached sources and HUD values are nulled so they are rebuilt in the new language, and
    /// BuildTree(_page) reselects the open page.
    /// </summary>
    private void OnLanguageChanged()
    {
        ApplyLanguageTexts();
        _stoSource = null; _ramSource = null;
        _hudDual = null; _hudBat = null;
        if (_all != null)
            foreach (var item in _all) item.NotifyLanguageChanged();
        foreach (var t in GpuTabs) t.NotifyLanguageChanged();
        BuildTree(_page);
        UpdateGlance();
        ToolsI18n.Apply(this, LanguageManager.IsEnglish);
        // Deferred at Loaded priority so the redraw runs after the rebuilt tree is laid out;
        // ToolsI18n runs again afterwards to cover the redrawn content.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (IsLoaded && !_loading && _all.Count > 0)
                ShowPage(_page);
            if (_ramSel >= 0 && RamOverlay.Visibility == Visibility.Visible)
                ShowRamDetail(_ramSel);
            ToolsI18n.Apply(this, LanguageManager.IsEnglish);
        }), DispatcherPriority.Loaded);
    }


    /// <summary>
    /// Example: 10 gives the driver step, 40 the CPU and board step, 80 the sensors step and 100 or
    /// more the ready step.
    /// </summary>
    private static string StepFor(double pct) =>
        pct >= 100 ? StepReady : pct < 25 ? StepDriver : pct < 60 ? StepCpuBoard : StepSensors;

    /// <summary>
    /// Event hooks, version text and logo are set up once per window; the bar, target and texts are
    /// reset on every call.
    /// </summary>
    private void ShowOverlay(bool firstRun)
    {
        if (!_overlayHooked)
        {
            _overlayHooked = true;
            LoadBar.ValueChanged += (_, e) => TxtLoadPct.Text = ((int)Math.Round(e.NewValue)) + " %";
            TxtLoadVer.Text = "v" + AppTelemetryService.AppVersion() + "  ·  vendor.example";
            try
            {
                var dec = BitmapDecoder.Create(new Uri("pack://application:,,,/app.ico"),
                    BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                // Uses the widest frame of the icon file for the loading logo.
                LoadLogo.Source = dec.Frames.OrderByDescending(f => f.PixelWidth).First();
            }
            catch (Exception ex) { SysInfoWpf.Services.Diag.Silent("Main.LoadLogo", ex); }
        }
        // The running animation is cleared first; otherwise it would keep holding the value and
        // the reset to 0 would not show.
        LoadBar.BeginAnimation(RangeBase.ValueProperty, null);
        LoadBar.Value = 0;
        // Resetting the target lets SetProgress move the bar forward again from zero.
        _progTarget = 0;
        TxtLoadSub.Text = LanguageManager.Translate(firstRun
            ? "Đang chuẩn bị dữ liệu phần cứng"
            : "Đang làm mới dữ liệu phần cứng");
        TxtLoadStep.Text = LanguageManager.Translate(StepDriver);
        LoadingOverlay.BeginAnimation(UIElement.OpacityProperty, null);
        LoadingOverlay.Opacity = 1;
        LoadingOverlay.Visibility = Visibility.Visible;
        MainRoot.IsEnabled = false;
    }


    /// <summary>
    /// The step text always updates, but the bar only moves forward: with a target of 60, a call
    /// with 40 changes the text and leaves the bar. A call with 100 always animates.
    /// </summary>
    private void SetProgress(double pct, string? step = null)
    {
        pct = Math.Max(0, Math.Min(100, pct));
        TxtLoadStep.Text = LanguageManager.Translate(step ?? StepFor(pct));
        if (pct <= _progTarget && pct < 100) return;
        _progTarget = pct;
        LoadBar.BeginAnimation(RangeBase.ValueProperty,
            new System.Windows.Media.Animation.DoubleAnimation(pct, TimeSpan.FromMilliseconds(250))
            { EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } });
    }

    /// <summary>
    /// Waits 150 ms after the final bar animation starts, then fades the overlay over 250 ms while
    /// the main content is enabled at once.
    /// </summary>
    private async Task HideOverlayAsync()
    {
        SetProgress(100, StepReady);
        await Task.Delay(150);
        var fade = new System.Windows.Media.Animation.DoubleAnimation(0, TimeSpan.FromMilliseconds(250));
        // Collapses the overlay when the fade ends and removes the animation, so opacity returns
        // to its set value for the next ShowOverlay.
        fade.Completed += (_, _) =>
        {
            LoadingOverlay.Visibility = Visibility.Collapsed;
            LoadingOverlay.BeginAnimation(UIElement.OpacityProperty, null);
        };
        LoadingOverlay.BeginAnimation(UIElement.OpacityProperty, fade);
        MainRoot.IsEnabled = true;
    }


}
