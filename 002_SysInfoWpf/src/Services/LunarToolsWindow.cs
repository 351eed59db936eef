/*
 * Hosts one shared window that holds a set of calendar and utility pages behind a left navigation
 * rail. Open creates the instance on first use, loads the theme once, selects a tab and brings the
 * window forward. The constructor registers each tab's page builder through AddNav, and Show
 * builds a page lazily the first time it is shown and caches it in _built. Width changes collapse
 * the rail to icons and raise NarrowChanged when the content area crosses a threshold. Activation
 * throws away the cached reminder pages when the reminder store has been written since _dataStamp
 * was recorded.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WpfButton = System.Windows.Controls.Button;
using WpfGrid = System.Windows.Controls.Grid;
using WpfKeyboard = System.Windows.Input.Keyboard;
using WpfStyle = System.Windows.Style;
using WpfTextBox = System.Windows.Controls.TextBox;

namespace SysInfoWpf.Services;

public sealed partial class LunarToolsWindow : Window
{
    /// <summary>
    /// The only instance; the Closed handler clears it, so the next Open builds a new window
    /// instead of reusing a closed one.
    /// </summary>
    static LunarToolsWindow? _inst;
    /// <summary>
    /// Set before ThemeManager.Load runs, so a load that throws is logged once and never retried.
    /// </summary>
    static bool _themeLoaded;

    /// <summary>Open (or focus) a single shared tools window and jump to one tab.</summary>
    public static void Open(Tab tab)
    {
        // Every failure here is logged through Diag.Silent and swallowed, so callers of Open never
        // see an exception.
        try
        {
            if (!_themeLoaded)
            {
                _themeLoaded = true;
                try { ThemeManager.Load(); } catch (Exception ex) { Diag.Silent("LunarTools.Theme", ex); }
            }
            if (_inst == null)
            {
                _inst = new LunarToolsWindow();
                _inst.Closed += (_, _) => _inst = null;
            }
            // Selecting before Show means the page content is already in place when the window
            // first appears.
            _inst.Select(tab);
            if (!_inst.IsVisible) _inst.Show();
            // A minimized window is restored first, so that Activate brings up a window the user
            // can see.
            if (_inst.WindowState == WindowState.Minimized)
                _inst.WindowState = WindowState.Normal;
            _inst.Activate();
        }
        catch (Exception ex) { Diag.Silent("LunarTools.Open", ex); }
    }

    /// <summary>
    /// Evaluated at each call, so text built earlier keeps the language that was active when it was
    /// built.
    /// </summary>
    static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;
    static bool En => LanguageManager.IsEnglish;

    // ---------- shared plumbing ---------------------------------------

    event Action<bool>? NarrowChanged;
    /// <summary>
    /// _nav holds the rail's radio buttons, _builders maps each tab to its page factory, and _built
    /// caches each page after its first build.
    /// </summary>
    readonly StackPanel _nav = new();
    readonly Dictionary<Tab, RadioButton> _navItems = new();
    readonly ContentControl _host = new();
    readonly Dictionary<Tab, Func<UIElement>> _builders = new();
    readonly Dictionary<Tab, UIElement> _built = new();
    DatePicker? _dayPicker;
    Tab _current;

    // ---------- page state --------------------------------------------

    LunarReminderData? _data;
    /// <summary>
    /// Compared with LunarReminderStore.LastWrite in the Activated handler to detect writes made
    /// outside this window.
    /// </summary>
    DateTime _dataStamp;
    LunarReminder? _editing;
    WpfTextBox? _title, _year, _note;
    ComboBox? _kind, _day, _month, _repeat, _hour, _minute;
    RadioButton? _lunar, _solar;
    CheckBox? _leap;
    TextBlock? _preview, _status, _formTitle;
    WpfButton? _btnDelete;
    WpfTextBox? _dreamBox;
    int _prayerPick;
    Popup? _search;
    bool _voiceHooked;
    Action? _voiceNote;
    StackPanel? _customList;
    StackPanel? _customForm;
    CustomReminder? _customEditing;
    Action? _upcomingRefresh;
    DispatcherTimer? _upcomingTimer;
    bool _viAsked;
    static bool _installingVoice;
    const string UploadTag = "upload";
    Action? _libraryRefresh;
    StackPanel _list = new();
    List<(int value, CheckBox box)> _before = new();
    readonly List<Action> _soundRefresh = new();

    /// <summary>
    /// Declares user32's keybd_event, which synthesizes a key press or release.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "keybd_event")]
    static extern void keybd_event(byte vk, byte scan, uint flags, nuint extra);

    /// <summary>
    /// The date is applied only if the Day page's builder assigned _dayPicker during Open;
    /// otherwise it is ignored. The time of day is dropped.
    /// </summary>
    public static void OpenDay(DateTime d)
    {
        Open(Tab.Day);
        if (_inst?._dayPicker is { } dp) dp.SelectedDate = d.Date;
    }

    /// <summary>
    /// Rail widths in device-independent pixels for the full and icon-only layouts.
    /// </summary>
    const double NavWide = 264, NavCompact = 64;
    readonly ColumnDefinition _navCol = new() { Width = new GridLength(NavWide) };
    readonly List<FrameworkElement> _navLabels = new();
    bool _narrow;

    /// <summary>
    /// Private, so Open is the only way to get an instance.
    /// </summary>
    LunarToolsWindow()
    {
        var ver = AppTelemetryService.AppVersion();
        Title = L("Lịch vạn niên · Tiện ích — EVVOVO " + ver, "Perpetual Calendar · Tools — EVVOVO " + ver);
        Width = 1180; Height = 780;
        MinWidth = 560; MinHeight = 460;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // When the look dictionary fails to load, the failure is only logged; the style lookups
        // below use TryFindResource, so controls fall back to default styling.
        try { Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("pack://application:,,,/Themes/ToolsLook.xaml") }); }
        catch (Exception ex) { Diag.Silent("LunarTools.Look", ex); }
        // Resource references rather than fixed brushes, so the window follows any later change to
        // the named brushes.
        SetResourceReference(BackgroundProperty, "WindowBgBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");
        if (TryFindResource("UiFont") is FontFamily f) FontFamily = f;
        FontSize = 14;
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;
        TextOptions.SetTextRenderingMode(this, TextRenderingMode.ClearType);

        try
        {
            // Uses the executable's own icon as the window icon; any failure is swallowed and
            // leaves the default icon.
            var exe = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(exe))
            {
                using var ico = System.Drawing.Icon.ExtractAssociatedIcon(exe);
                if (ico != null)
                {
                    Icon = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                        ico.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                }
            }
        }
        catch { }

        // Fluent Win11 titlebar
        SourceInitialized += (_, _) =>
        {
            // Runs on SourceInitialized, the first point where the window has a native handle.
            try { Win11Chrome.Apply(this); }
            catch (Exception ex) { Diag.Silent("LunarTools.Chrome", ex); }
        };

        // Two columns: the rail, whose width ApplyWidth changes, and the page host, which takes
        // the rest.
        var root = new WpfGrid();
        root.ColumnDefinitions.Add(_navCol);
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // ---- left navigation ----
        var navHost = new Border { BorderThickness = new Thickness(0, 0, 1, 0) };
        navHost.SetResourceReference(Border.BackgroundProperty, "SidebarBgBrush");
        navHost.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        var navDock = new DockPanel { Margin = new Thickness(14, 14, 14, 10) };
        navHost.Child = navDock;

        // Brand header — the app's own .ico beside the name
        var brand = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 0, 0, 14) };
        var brandLogo = new System.Windows.Controls.Image { Width = 38, Height = 38, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
        try { brandLogo.Source = new BitmapImage(new Uri("pack://application:,,,/app.ico")); }
        catch { }
        RenderOptions.SetBitmapScalingMode(brandLogo, BitmapScalingMode.HighQuality);
        brand.Children.Add(brandLogo);
        var brandText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        brandText.Children.Add(Tb(L("Lịch vạn niên", "Perpetual Calendar"), 16, true, "TextBrush"));
        brandText.Children.Add(Tb(L("EVVOVO · Âm dương lịch Việt Nam", "EVVOVO · Vietnamese lunar calendar"), 12, brush: "TextMutedBrush"));
        ((TextBlock)brandText.Children[0]).FontWeight = FontWeights.Bold;
        brand.Children.Add(brandText);
        // Only the text is registered as a label, so in compact mode the logo stays and the name
        // collapses.
        _navLabels.Add(brandText);
        DockPanel.SetDock(brand, Dock.Top);
        navDock.Children.Add(brand);

        // The footer is docked before the scroller is added because a DockPanel's last child fills
        // the remaining space.
        var footer = BuildFooter(ver);
        DockPanel.SetDock(footer, Dock.Bottom);
        navDock.Children.Add(footer);

        navDock.Children.Add(new ScrollViewer
        {
            Content = _nav, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        });

        root.Children.Add(navHost);

        Grid.SetColumn(_host, 1);
        root.Children.Add(_host);
        Content = root;

        // The order of these calls is the order of the rail items. Nothing is built here, and no
        // item is checked until Open calls Select.
        AddNav(Tab.Day, "\uE787", L("Xem ngày", "Day details"), BuildDay);
        AddNav(Tab.Reminders, "\uEA8F", L("Nhắc ngày giỗ, sinh nhật", "Reminders"), BuildReminders);
        AddNav(Tab.Health, "\uEB51", L("Nhắc nhở & sức khỏe", "Reminders & health"), BuildHealth);
        AddNav(Tab.Convert, "\uE8AB", L("Đổi ngày âm ↔ dương", "Lunar ↔ solar"), BuildConvert);
        AddNav(Tab.Count, "\uE8EF", L("Đếm ngày", "Date calculator"), BuildCount);
        AddNav(Tab.Age, "\uE77B", L("Xem tuổi làm nhà, cưới", "Age check"), BuildAge);
        AddNav(Tab.Couple, "\uE716", L("Xem hợp tuổi", "Compatibility"), BuildCouple);
        AddNav(Tab.GoodDays, "\uE734", L("Tìm ngày tốt", "Find good days"), BuildGoodDays);
        AddNav(Tab.Prayers, "\uE8F1", L("Văn khấn", "Prayers"), BuildPrayers);
        AddNav(Tab.Dreams, "\uE708", L("Sổ mơ", "Dream book"), BuildDreams);
        AddNav(Tab.Cast, "\uE9CE", L("Gieo quẻ", "Fortune casting"), BuildCast);
        AddNav(Tab.Numerology, "\uE7BE", L("Thần số học", "Numerology"), BuildNumerology);
        AddNav(Tab.Units, "\uED5E", L("Đổi đơn vị", "Unit converter"), BuildUnits);
        AddNav(Tab.Look, "\uE790", L("Giao diện, màu sắc", "Look & colors"), BuildLook);

        // A tunneling preview event catches Ctrl+K even while a child text box has focus. The
        // exact modifier comparison means Ctrl+Shift+K does not open the search.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.K && WpfKeyboard.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
                ShowSearch();
            }
        };

        // Runs on every resize, including the first layout pass; NarrowChanged fires only when the
        // narrow state flips.
        SizeChanged += (_, e) => ApplyWidth(e.NewSize.Width);

        HealthSound.Warm();
        // A closed combo box would swallow the mouse wheel.
        // Forward it to the page's own ScrollViewer.
        AddHandler(PreviewMouseWheelEvent, new MouseWheelEventHandler(ForwardWheel), handledEventsToo: true);
        // reminders may be changed outside this window — pick up outside changes
        Activated += (_, _) =>
        {
            // Only runs once reminder data has been loaded. The cached Reminders and Health pages
            // are dropped so they rebuild from fresh data: the visible one right away through
            // Show, and the other on its next visit.
            if (_data != null && LunarReminderStore.LastWrite() != _dataStamp)
            {
                _data = null;
                _built.Remove(Tab.Reminders); _built.Remove(Tab.Health);
                _customEditing = null;
                if (_current == Tab.Reminders || _current == Tab.Health)
                    Show(_current);
            }
        };
    }

    /// <summary>
    /// Registered at window level on the tunneling preview event, so it runs before the combo box
    /// gets the wheel. Example: wheeling over a closed combo inside a page's ScrollViewer marks the
    /// event handled, so the selection does not change. A new MouseWheel event with the same delta
    /// is then raised on the nearest enclosing ScrollViewer.
    /// </summary>
    static void ForwardWheel(object sender, MouseWheelEventArgs e)
    {
        if (e.Handled || e.OriginalSource is not DependencyObject src) return;
        ComboBox? cb = FindAncestor<ComboBox>(src);
        // an open dropdown still scrolls its own item list
        if (cb == null || cb.IsDropDownOpen) return;
        e.Handled = true;
        // When no ScrollViewer encloses the combo, the wheel is still consumed and nothing
        // scrolls.
        ScrollViewer? outer = FindAncestor<ScrollViewer>(VisualTreeHelper.GetParent(cb));
        outer?.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
        {
            RoutedEvent = MouseWheelEvent,
            Source = outer
        });
    }

    /// <summary>
    /// Returns d itself when it is already a T, and null at the top of the tree. It walks visual
    /// parents for visuals and logical parents for other elements, such as text content elements
    /// that have no visual parent.
    /// </summary>
    static T? FindAncestor<T>(DependencyObject d) where T : DependencyObject
    {
        while (d != null && d is not T)
            d = d is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(d)
                : LogicalTreeHelper.GetParent(d);
        return d as T;
    }

    /// <summary>
    /// All items share one GroupName, so checking one unchecks the rest. The tooltip repeats the
    /// text so it stays readable when compact mode hides the label.
    /// </summary>
    void AddNav(Tab tab, string glyph, string text, Func<UIElement> build)
    {
        _builders[tab] = build;
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        var icon = new TextBlock
        {
            Text = glyph,
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 17,
            Width = 20,
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        icon.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
        var label = new TextBlock { Text = text, TextTrimming = TextTrimming.CharacterEllipsis };
        if (TryFindResource("NavText") is WpfStyle ns) label.Style = ns;
        _navLabels.Add(label);
        row.Children.Add(icon);
        row.Children.Add(label);
        var item = new System.Windows.Controls.RadioButton { Content = row, GroupName = "lunar_nav", ToolTip = text };
        if (TryFindResource("NavItem") is WpfStyle s) item.Style = s;
        item.Checked += (_, _) => Show(tab);
        _navItems[tab] = item;
        _nav.Children.Add(item);
    }

    /// <summary>
    /// Setting IsChecked to true on an item that is already checked raises no Checked event, so in
    /// that case Show is called directly.
    /// </summary>
    void Select(Tab t)
    {
        // A tab that was never registered with AddNav is ignored.
        if (!_navItems.TryGetValue(t, out var item)) return;
        if (item.IsChecked == true) Show(t);   // the Checked handler won't fire again
        else item.IsChecked = true;
    }

    /// <summary>
    /// _current is updated before the build, so it names t even when the builder throws; in that
    /// case nothing is cached and _host keeps the previous page.
    /// </summary>
    void Show(Tab t)
    {
        try
        {
            _current = t;
            if (!_built.TryGetValue(t, out var el))
            {
                el = _builders[t]();
                _built[t] = el;
            }
            _host.Content = el;
        }
        catch (Exception ex) { Diag.Silent("LunarTools.Show." + t, ex); }
    }

    /// <summary>
    /// Example: at w=1000 the rail stays at 264, leaving 736 for content, which is under 780, so
    /// the layout is narrow. At w=850 the rail compacts to 64, leaving 786, so it is not narrow.
    /// </summary>
    void ApplyWidth(double w)
    {
        bool compact = w < 880;
        _navCol.Width = new GridLength(compact ? NavCompact : NavWide);
        foreach (var l in _navLabels) l.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        bool narrow = w - (compact ? NavCompact : NavWide) < 780;
        if (narrow != _narrow) { _narrow = narrow; NarrowChanged?.Invoke(narrow); }
    }

    // ---------- common UI bits ----------------------------------------

    static TextBlock Tb(string s, double size = 13.5, bool bold = false,
        string brush = "TextBrush", Thickness? m = null)
    {
        // bold maps to SemiBold; callers that need full Bold set FontWeight afterwards, as the
        // brand title does.
        var t = new TextBlock { Text = s, FontSize = size, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            TextWrapping = TextWrapping.Wrap, Margin = m ?? new Thickness(0) };
        t.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return t;
    }

    /// <summary>
    /// Padding and Margin are set as local values after the TCard style, and local values take
    /// precedence over the style's setters.
    /// </summary>
    Border Card(UIElement child, string? title = null, Thickness? m = null)
    {
        UIElement content = child;
        if (title != null)
        {
            var sp = new StackPanel();
            var label = new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
            if (TryFindResource("CardTitle2") is WpfStyle ts) label.Style = ts;
            label.Margin = new Thickness(0, 0, 0, 12);
            sp.Children.Add(label);
            sp.Children.Add(child);
            content = sp;
        }
        var c = new Border { Child = content };
        if (TryFindResource("TCard") is WpfStyle cs) c.Style = cs;
        c.Padding = new Thickness(18, 16, 18, 16);
        c.Margin = m ?? new Thickness(0, 0, 0, 14);
        return c;
    }

    /// <summary>Label + control row. Unlabelled controls keep their own width instead of stretching.</summary>
    static FrameworkElement Field(string label, FrameworkElement control, double minWidth = 0)
    {
        // The label column has a fixed width of 156, so labels in stacked rows line up. Blank
        // labels leave the column empty.
        var grid = new WpfGrid { Margin = new Thickness(0, 0, 0, 12) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(156) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        if (!string.IsNullOrWhiteSpace(label))
        {
            var l = Tb(label, 14, m: new Thickness(0, 0, 14, 0));
            // Multi-line controls (wrap panels and multi-line text boxes) get a top-aligned label
            // with a 4-pixel offset so it sits beside the first line.
            l.VerticalAlignment = (control is WrapPanel || (control is WpfTextBox tb0 && tb0.AcceptsReturn))
                ? VerticalAlignment.Top : VerticalAlignment.Center;
            if (l.VerticalAlignment == VerticalAlignment.Top) l.Margin = new Thickness(0, 4, 14, 0);
            grid.Children.Add(l);
        }
        // Stretching controls other than text boxes and wrap panels are pinned left, so they keep
        // their natural width instead of filling the row.
        if (control.HorizontalAlignment == HorizontalAlignment.Stretch && control is not WpfTextBox
            && control is not WrapPanel)
            control.HorizontalAlignment = HorizontalAlignment.Left;
        // A text box without an explicit width stretches with the row, but only up to 460.
        if (control is WpfTextBox tb && double.IsNaN(tb.Width))
        {
            // textboxes still deserve a sane width — but inside the row, not forever
            tb.MaxWidth = 460;
            tb.HorizontalAlignment = HorizontalAlignment.Stretch;
        }
        else if (!double.IsNaN(control.Width))
        {
            control.HorizontalAlignment = HorizontalAlignment.Left;
        }
        Grid.SetColumn(control, 1);
        grid.Children.Add(control);
        return grid;
    }

    static StackPanel Fields(params UIElement[] items)
    {
        var sp = new StackPanel();
        foreach (var i in items) sp.Children.Add(i);
        return sp;
    }

    /// <summary>
    /// The margin is reapplied as a local value so it wins over the button style's setter.
    /// </summary>
    Button Btn(string s, Action act, bool primary = false)
    {
        var b = new WpfButton { Content = s, Margin = new Thickness(0, 0, 8, 0), MinWidth = 88 };
        if (TryFindResource(primary ? "BtnMain" : "BtnSoft") is WpfStyle st) b.Style = st;
        b.Margin = new Thickness(0, 0, 8, 0);
        b.Click += (_, _) => act();
        return b;
    }

    FrameworkElement SwitchRow(string title, string desc, bool on, Action<bool> changed,
        Thickness? m = null)
    {
        var row = new DockPanel { Margin = m ?? new Thickness(0, 0, 0, 12) };
        var sw = new ToggleButton { IsChecked = on, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 0, 0, 0), ToolTip = title };
        if (TryFindResource("Switch") is WpfStyle st) sw.Style = st;
        // Click rather than Checked, so changed runs on user toggles but not when IsChecked is set
        // in code.
        sw.Click += (_, _) => changed(sw.IsChecked == true);
        DockPanel.SetDock(sw, Dock.Right);
        row.Children.Add(sw);
        var col = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        col.Children.Add(Tb(title, 14, true));
        if (!string.IsNullOrEmpty(desc))
        {
            var d = new TextBlock { Text = desc, Margin = new Thickness(0, 2, 0, 0) };
            // The description uses the Muted style when one is found; otherwise it falls back to
            // plain wrapping text.
            bool muted = TryFindResource("Muted") is WpfStyle ms;
            if (muted) d.Style = (WpfStyle)TryFindResource("Muted")!;
            else d.TextWrapping = TextWrapping.Wrap;
            col.Children.Add(d);
        }
        row.Children.Add(col);
        return row;
    }

    /// <summary>
    /// Reuses an existing window whose type is named MainWindow when it is the application's main
    /// window. Otherwise it starts the same executable again through the shell. Failures are only
    /// logged.
    /// </summary>
    void OpenMainApp()
    {
        try
        {
            if (Application.Current?.MainWindow is { } w && w != this
                && w is not LunarToolsWindow && w.GetType().Name == "MainWindow")
            {
                if (!w.IsVisible) w.Show();
                if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
                w.Activate();
                return;
            }
            var exe = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(exe))
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe) { UseShellExecute = true });
        }
        catch (Exception ex) { Diag.Silent("LunarTools.OpenMain", ex); }
    }

}
