/*
 * Fields and constructor of a WPF window that lets the user pick catalog apps and install, update
 * or uninstall them in batches. The constructor creates the controls held in these fields, wires
 * their events to methods defined elsewhere in the class (OnNav, Render, RenderStates, GoNav,
 * ConfirmAndRun and others), then nests them: a left menu rail beside a root grid of header,
 * navigation or step row, overlapping content pages, and a bottom status strip. Several fields are
 * state that other methods share, such as selection signatures, install jobs, uninstall scan
 * results, caches keyed by id, semaphores and dispatcher timers for search debounce, catalog sync,
 * installed-app watching and menu repainting. Catalog loading does not start in the constructor;
 * it starts from the Loaded handler, and the Closed handlers stop timers and release background
 * work.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using SysInfoWpf.Controls;
using SysInfoWpf.Controls.Wizard;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Ai;
using SysInfoWpf.Services.AutoUpdate;
using SysInfoWpf.Services.BrowserExt;
using SysInfoWpf.Services.SoftwareCenter;
using SysInfoWpf.Services.SoftwareCenter.Install;
using SysInfoWpf.Services.Uninstall;
using Button = System.Windows.Controls.Button;
using UserControl = System.Windows.Controls.UserControl;
using UninstallEntry = SysInfoWpf.Services.UninstallEntry;

namespace SysInfoWpf.Views;

/// <summary>
/// Store ứng dụng: menu danh mục bên trái, lưới thẻ bên phải, phát hiện đã cài, bản mới,
/// chọn nhiều để cài / gỡ hàng loạt.
/// </summary>
internal sealed partial class InstallHubWindow : Window
{
    private Dictionary<AppItem, bool> _avWriteBefore = new();
    /// <summary>
    /// Runs at Background priority, so its ticks wait behind input and rendering; its period comes
    /// from HubCatalogSyncLogic.PeriodicEvery.
    /// </summary>
    private DispatcherTimer _syncTimer = new(DispatcherPriority.Background) { Interval = HubCatalogSyncLogic.PeriodicEvery };
    /// <summary>
    /// Five-second Background-priority timer, separate from the periodic sync timer above.
    /// </summary>
    private DispatcherTimer _syncResume = new(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(5) };
    private List<AppItem> _apps = new();
    private SoftwareDetectService _detector = new();
    private SoftwareInstallService _installer = new();
    private string _catalogSource = "";
    private List<AppItem> _updates = new();
    private HashSet<LicenseLabel> _lic = new();
    /// <summary>
    /// Search debounce: every TextChanged stops and restarts it, so Render runs once, 250 ms after
    /// the last keystroke; typing "abc" quickly renders once, not three times.
    /// </summary>
    private DispatcherTimer _searchTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private Queue<AppItem> _queue = new();
    private System.Windows.Controls.ListBox _nav = new();
    private TextBlock _pageTitle = new();
    private TextBlock _pageSub = new();
    private System.Windows.Controls.TextBox _query = new();
    private TextBlock _queryHint = new();
    private Grid _searchWrap = new() { Width = 320, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// The card grid works in chunks of 48 cards, and no cell is narrower than CardCell.
    /// </summary>
    private PickCardGrid _grid = new() { Chunk = 48, MinCell = CardCell };
    private Grid _appsPage = new();
    private Grid _cardsHost = new();
    /// <summary>
    /// Stretches its content in both directions so the hosted view fills the space left by the busy
    /// note.
    /// </summary>
    private ContentControl _officeHost = new()
    {
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        VerticalContentAlignment = VerticalAlignment.Stretch
    };
    private DockPanel _officeWrap = new();
    private TextBlock _selInfo = new();
    private string _navKey = "";
    private string _status = "";
    private System.Windows.Controls.ComboBox _sort = new() { MinWidth = 170, HorizontalAlignment = HorizontalAlignment.Left };
    private HubStartTiming _startTiming = new();
    private ColumnDefinition _sideCol = new() { Width = new GridLength(SideWide) };
    private DispatcherTimer _navTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private string _wingetTech = "";
    private string _wingetBootstrapError = "";
    /// <summary>
    /// Read from the "hub.nav_open" preference with a default of false; if HubPrefs is null, the
    /// null-conditional chain also yields false.
    /// </summary>
    private bool _appsOpen = HubPrefs?.Get<bool>("hub.nav_open", false) ?? false;
    private string _appsKey = "";
    private string _navCountSig = "";
    private HashSet<AppItem> _aiOnly = new();
    private WrapPanel _licBar = new();
    /// <summary>
    /// Created with a count of 1 and a maximum of 1, so at most one caller can hold it at a time
    /// and others wait.
    /// </summary>
    private SemaphoreSlim _machineGate = new(1, 1);
    private string _installLocale = "";
    private List<AppItem> _shownList = new();
    private Dictionary<string, DeepTarget> _unSnap = new();
    private TextBlock _dockTitle = new();
    private ColumnDefinition _dockCol = new() { Width = new GridLength(320) };
    private TranslateTransform _dockSlide = new();
    private StackPanel _dockQueue = new();
    private StackPanel _pickPlan = new() { Margin = new(18, 16, 18, 16) };
    private StackPanel _planList = new();
    private TextBlock _planCount = new()
    {
        FontSize = 13, FontWeight = FontWeights.Bold, Foreground = Brushes.White,
        HorizontalAlignment = HorizontalAlignment.Center
    };
    private TextBlock _planSize = new() { FontSize = 17, FontWeight = FontWeights.Bold, Margin = new(0, 2, 0, 0) };
    private TextBlock _planSizeNote = new() { FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new(0, 2, 0, 0) };
    private TextBlock _planEmpty = new() { FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new(0, 4, 0, 4) };
    private Border _planTerms = new() { Margin = new(0, 14, 0, 0) };
    private string _extBrowseSlug = "";
    /// <summary>
    /// All the extension dictionaries and sets below use ordinal comparison, so their keys match
    /// case-sensitively and byte for byte.
    /// </summary>
    private Dictionary<string, ExtBrowseState> _extBrowse = new(StringComparer.Ordinal);
    private Dictionary<string, ExtWebItem> _extWebPicked = new(StringComparer.Ordinal);
    private Dictionary<string, string> _extInstPicked = new(StringComparer.Ordinal);
    private HashSet<string> _extShownCat = new(StringComparer.Ordinal);
    private Dictionary<string, ExtWebItem> _extShownWeb = new(StringComparer.Ordinal);
    private Dictionary<string, ExtWebItem> _extShownBrowse = new(StringComparer.Ordinal);
    private Dictionary<string, string> _extShownInst = new(StringComparer.Ordinal);
    /// <summary>
    /// Each bulk-action button is keyed by a pair of a flag and an ExtTarget, so each combination
    /// maps to one button.
    /// </summary>
    private Dictionary<(bool, ExtTarget), Button> _extBulkBtns = new();
    private List<UIElement> _extBulkMore = new();
    private string _extBusyText = "";
    private string _extGroup = "";
    private HashSet<string> _extPicked = new(StringComparer.Ordinal);
    private ContentControl _extEnableHost = new();
    private string _extDetailNoteText = "";
    private List<ExtWebItem> _extWebItems = new();
    /// <summary>
    /// Starts at DateTime.MinValue, so any elapsed-time check against it counts the first call as
    /// long overdue.
    /// </summary>
    private DateTime _extWebLastCall = DateTime.MinValue;
    private List<(Button, Button)> _viewToggles = new();
    private StackPanel _histList = new();
    private WrapPanel _histChips = new() { Margin = new(0, 6, 0, 4) };
    private WrapPanel _histRangeChips = new() { Margin = new(0, 0, 0, 4) };
    private StackPanel _histStats = new();
    private TextBlock _histStatus = new();
    /// <summary>
    /// Internal delegate, not a method, so other code in the assembly can replace the loader; by
    /// default it loads the store from InstallJobStore.DefaultPath.
    /// </summary>
    internal Func<InstallJobStore> HistoryLoad = () => InstallJobStore.Load(InstallJobStore.DefaultPath);
    private HubInstalledWatch _instWatch = new();
    /// <summary>
    /// Background-priority timer whose period comes from HubInstalledWatch.TickEvery.
    /// </summary>
    private DispatcherTimer _instTimer = new(DispatcherPriority.Background) { Interval = HubInstalledWatch.TickEvery };
    private InstallJobStore _jobs = new();
    private Dictionary<AppItem, InstallJob> _jobOf = new();
    private Dictionary<InstallJob, int> _jobsUnsynced = new();
    private HashSet<InstallJob> _jobsDirty = new();
    private InstallJobSaveQueue _jobSaver = new();
    /// <summary>
    /// Keyed case-insensitively, so ids that differ only in letter case share an entry.
    /// </summary>
    private Dictionary<string, string> _launchOf = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, List<Action>> _launchWait = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Single-slot semaphore, like _machineGate, that lets one holder in at a time.
    /// </summary>
    private SemaphoreSlim _launchGate = new(1, 1);
    private HashSet<Action> _launchRepaint = new();
    private Border _newPcPlanHost = new();
    private StackPanel _dockSel = new();
    private AutoUpdateStore _au = new();
    /// <summary>
    /// Pins are keyed case-insensitively by id.
    /// </summary>
    private Dictionary<string, WingetPin> _auPins = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<AppItem, TextBlock> _policyTag = new();
    private HashSet<AppItem> _prefetching = new();
    private HashSet<AppItem> _prefetched = new();
    private HashSet<AppItem> _newPcDl = new();
    private List<AppItem> _batch = new();
    private TextBlock _pTitle = new();
    private TextBlock _pSub = new();
    private TextBlock _pPct = new();
    private Border _pIcon = new();
    private TextBlock _pBig = new();
    /// <summary>
    /// Maximum is 100, so Value is read as a percentage.
    /// </summary>
    private System.Windows.Controls.ProgressBar _pBar = new() { Height = 6, Maximum = 100 };
    private StackPanel _qList = new();
    private bool _pDetailOpen = true;
    private StackPanel _pNotices = new();
    private StackPanel _pNow = new();
    private ContentControl _pAdminHost = new();
    private ContentControl _reviewAdminHost = new();
    private Dictionary<AppItem, Border> _failRows = new();
    private Dictionary<string, AppItem> _extItems = new(StringComparer.Ordinal);
    private List<ExtWebItem> _allWebItems = new();
    private Dictionary<string, AppItem> _webItems = new(StringComparer.Ordinal);
    private Dictionary<string, AppItem> _featItems = new(StringComparer.Ordinal);
    private Dictionary<string, Border> _extRowOf = new(StringComparer.Ordinal);
    private StackPanel _selList = new();
    private TextBlock _selHead = new();
    private TextBlock _selNotes = new();
    private StackPanel _selNotices = new();
    private System.Windows.Controls.CheckBox _agree = new();
    private System.Windows.Controls.ComboBox _lang = new() { MinWidth = 130, FontSize = 12.5 };
    private string _agreeSig = "";
    private string _selSig = "";
    private string _selStateSig = "";
    private Dictionary<AppItem, Border> _selRows = new();
    private StackPanel _detailBody = new();
    private Border _wingetPill = new();
    private TextBlock _wingetPillText = new();
    private TextBlock _statusText = new();
    private Ellipse _statusDot = new()
    {
        Width = 8, Height = 8, VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 1, 8, 0)
    };
    /// <summary>
    /// Caches the Task rather than its result, keyed case-insensitively, so callers asking about
    /// the same id can await one shared lookup.
    /// </summary>
    private Dictionary<string, Task<WingetShowInfo>> _termsCache = new(StringComparer.OrdinalIgnoreCase);
    private StackPanel _unLeftList = new();
    private TextBlock _unStatus = new();
    private TextBlock _unLeftHead = new();
    private TextBlock _unInfo = new();
    private System.Windows.Controls.ComboBox _unSort = new() { Width = 190, VerticalAlignment = VerticalAlignment.Center };
    private WrapPanel _unLevelChips = new() { Margin = new(0, 6, 0, 6) };
    private List<InstalledApp> _unApps = new();
    private Dictionary<InstalledApp, PickCardItem> _unItemOf = new();
    /// <summary>
    /// The uninstall leftover scan starts at the Moderate level and scanning is on by default.
    /// </summary>
    private LeftoverLevel _unLevel = LeftoverLevel.Moderate;
    private bool _unScan = true;
    private Dictionary<InstalledApp, (string, List<RelatedTarget>)> _unRel = new();
    private List<UnLeft> _unLeft = new();
    private List<string> _unBackups = new();
    /// <summary>
    /// Internal delegates, so the installed-app loader and the still-installed check can be
    /// swapped; by default they call LoadInstalledApps and UninstallEngine.StillThere.
    /// </summary>
    internal Func<(List<InstalledApp>, Dictionary<string, DateTime>)> UninstallLoad = LoadInstalledApps;
    internal Func<UninstallEntry, bool> UnStillThere = UninstallEngine.StillThere;
    private string _unSkipName = "";
    private List<Action> _unLeftSync = new();
    private Dictionary<InstalledApp, List<Border>> _unLogos = new();
    private HashSet<AppItem> _pinnedRun = new();
    private Grid _pickLayer = new();
    private ChipBar _chipBar = new();
    /// <summary>
    /// The step header, review page and progress page all start collapsed.
    /// </summary>
    private StepHeader _stepBar = new() { Visibility = Visibility.Collapsed };
    private ReviewPage _reviewWiz = new() { Visibility = Visibility.Collapsed };
    private ProgressPage _runWiz = new() { Visibility = Visibility.Collapsed };
    private TextBlock _pickNames = new();

    public InstallHubWindow(Window owner)
    {
        TrackCurrent();
        // Prefers the application's main window as owner when it exists, is not this window and
        // has loaded; otherwise keeps the passed owner, which may be null.
        owner = Application.Current?.MainWindow is { } mw && !ReferenceEquals(mw, this) && mw.IsLoaded
            ? mw : owner;
        Owner = owner;
        Title = L("Cài phần mềm", "Install Software");
        FitWorkArea(SystemParameters.WorkArea.Width, SystemParameters.WorkArea.Height);
        // With no owner, the window centres on the screen, because CenterOwner needs an owner.
        WindowStartupLocation = owner is not null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
        ShowInTaskbar = false;
        SetResourceReference(BackgroundProperty, "WindowBgBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");
        if (Application.Current?.TryFindResource("UiFont") is FontFamily uiFont) FontFamily = uiFont;
        // Merges LookResources into the window's resources, so the keys passed to
        // SetResourceReference below can be found from this window.
        Resources.MergedDictionaries.Add(LookResources());

        _wingetPill.Child = _wingetPillText;
        _wingetPill.CornerRadius = new(10);
        _wingetPill.Padding = new(10, 2, 10, 3);
        _wingetPill.VerticalAlignment = VerticalAlignment.Center;
        _wingetPillText.FontSize = 11.5;
        _wingetPillText.FontWeight = FontWeights.SemiBold;
        _wingetCard = _wingetPill;  // tương thích ngược: "card" nay là viên trạng thái

        _nav.BorderThickness = new(0);
        _nav.Background = Brushes.Transparent;
        _nav.Padding = new(0);
        // Menu rows take their container style from the "HubNavItem" resource; horizontal
        // scrolling is turned off so long names trim instead of scrolling sideways.
        _nav.SetResourceReference(ItemsControl.ItemContainerStyleProperty, "HubNavItem");
        ScrollViewer.SetHorizontalScrollBarVisibility(_nav, ScrollBarVisibility.Disabled);
        AutomationProperties.SetName(_nav, L("Menu trang", "Page menu"));
        // Every selection change in the menu goes to OnNav.
        _nav.SelectionChanged += (_, _) => OnNav();
        // Bấm vào nơi TRỐNG (không phải hàng nào) → quay lại đầu danh sách menu.
        bool? downKey = null;
        // Hit-tests the press point and walks up the visual tree; a ListBoxItem ancestor means the
        // press was on a row.
        _nav.PreviewMouseLeftButtonDown += (_, e) =>
            downKey = (VisualTreeHelper.HitTest(_nav,
                e.GetPosition(_nav)).VisualHit as DependencyObject)?.FindAncestor<System.Windows.Controls.ListBoxItem>() != null;
        _nav.PreviewMouseLeftButtonUp += (_, e) =>
        {
            // A null value, meaning no press was seen in the list, also returns here, so a stray
            // release is ignored.
            if (downKey != false) return;  // mousedown trên hàng → không phải bấm vào nơi trống
            // Tests again at the release point, so a drag that starts in empty space but ends on a
            // row does not count as a click on empty space.
            bool onRow = (VisualTreeHelper.HitTest(_nav,
                e.GetPosition(_nav)).VisualHit as DependencyObject)?.FindAncestor<System.Windows.Controls.ListBoxItem>() != null;
            if (onRow) return;
            if (_sideBlocked()) return;        // đang cài → không trả về menu
            if (_page == 0) return;            // đang ở danh sách rồi
            // On page 3 with no detail pane, removes every child of _extPage, walking backward so
            // each removal does not shift the indexes still to visit; the count then ends at 0,
            // the next line is skipped and GoNav runs.
            if (_page == 3 && _detail is null) { for (int i = _extPage.Children.Count - 1; i >= 0; i--) _extPage.Children.RemoveAt(i); }
            // On page 3 while extension content is still shown, going back only clears that
            // content and stays on the page.
            if (_page == 3 && _extPage.Children.Count > 0) { ExtClearOnBack(); return; }
            GoNav("");
        };
        // Handles the keys before the ListBox sees them.
        _nav.PreviewKeyDown += (_, e) =>
        {
            // →/← trên tên loại đóng/mở con (chuẩn Explorer).
            if (_nav.SelectedItem is NavEntry ne && ne.Key == "")
            {
                // Marking the key handled stops the ListBox from also moving the selection with
                // the same arrow press.
                if (e.Key == Key.Right) { ToggleAppsBranch(true); e.Handled = true; }
                else if (e.Key == Key.Left) { ToggleAppsBranch(false); e.Handled = true; }
            }
        };
        // Logo + tên phía trên menu trái
            var mast = new DockPanel { Margin = new(6, 2, 0, 10) };
            var logo = Logo();
            DockPanel.SetDock(logo, Dock.Left);
            mast.Children.Add(logo);
            mast.Children.Add(new TextBlock
            {
                Text = L("Cài phần mềm", "Install Software"), FontSize = 15.5, FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis
            });
            // Masthead docked on top; _nav, added last, fills the remaining height because a
            // DockPanel stretches its last child by default.
            var rail = new DockPanel { Margin = new(10, 14, 10, 10) };
            DockPanel.SetDock(mast, Dock.Top);
            rail.Children.Add(mast);
            rail.Children.Add(_nav);
            // Only the right edge gets a 1 px line, dividing the rail from the content.
            var railBox = new Border { Child = rail, BorderThickness = new(0, 0, 1, 0) };
            railBox.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            railBox.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            // Mỗi tick: vẽ lại trạng thái bận ở menu, tự đóng khi việc chạy nền đã cạn.
            _navTimer.Tick += (_, _) => { PaintNavBusy(); CloseIfDrainedInBackground(); };
            // ==== phía phải: tìm kiếm + tiêu đề/phụ đề ====
            var top = new Grid();
            // Row 0 is sized to its content; row 1 takes the remaining height and holds the card
            // screen, review page and run page in one shared cell, where they overlap.
            top.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            top.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            var head = new DockPanel();
            var searchWrap = _searchWrap;  // ô nhập + gợi ý
            _query.Padding = new(6, 0, 6, 0);
            _query.FontSize = 13.5;
            _query.VerticalContentAlignment = VerticalAlignment.Center;
            _query.BorderThickness = new(0);
            _query.Background = Brushes.Transparent;
            _query.MinHeight = 0;
            _query.ToolTip = L("Lọc các ứng dụng trong danh mục.", "Filter apps in the catalog.");
            // The hint shows just while the box is empty; stopping then starting the timer
            // restarts the 250 ms wait.
            _query.TextChanged += (_, _) => { _queryHint.Visibility = _query.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed; _searchTimer.Stop(); _searchTimer.Start(); };
            _searchTimer.Tick += (_, _) =>
            {
                // Stopped first, so one burst of typing gives one render.
                _searchTimer.Stop();
                // The menu is rebuilt before rendering whenever some app is paused and not
                // installed.
                if (_apps.Any(b => b.Paused && !b.IsInstalled)) BuildNav();
                Render();
            };
            // Escape clears the text, which raises TextChanged and so goes through the same
            // debounce.
            _query.KeyDown += (_, e) => { if (e.Key == Key.Escape) _query.Text = ""; };
            _queryHint.Text = L("Tìm trong danh mục…", "Search the catalog…");
            // The hint sits on top of the text box in the same cell; turning off hit testing lets
            // clicks reach the box underneath.
            _queryHint.IsHitTestVisible = false;
            _queryHint.Margin = new(9, 0, 0, 0);
            _queryHint.VerticalAlignment = VerticalAlignment.Center;
            _queryHint.FontSize = 13;
            Muted(_queryHint);
            searchWrap.Children.Add(_query);
            searchWrap.Children.Add(_queryHint);
            // NaN means automatic width, replacing the 320 from the field initializer; the fixed
            // 320 width moves to the outer searchBox.
            searchWrap.Width = double.NaN;
            var glass = new System.Windows.Shapes.Path { Width = 15, Height = 15 };
            glass.Stretch = Stretch.Uniform;
            glass.VerticalAlignment = VerticalAlignment.Center;
            glass.StrokeThickness = 2.2;
            glass.StrokeStartLineCap = PenLineCap.Round;
            glass.StrokeEndLineCap = PenLineCap.Round;
            // A circle of radius 7.5 centred at (10.5, 10.5), drawn as two half arcs, plus a
            // handle from (16, 16) to (21.5, 21.5); uniform stretch scales it into the 15 by 15
            // box.
            glass.Data = Geometry.Parse("M10.5,3 A7.5,7.5 0 1 1 10.5,18 A7.5,7.5 0 1 1 10.5,3 Z M16,16 L21.5,21.5");
            glass.SetResourceReference(Shape.StrokeProperty, "TextMutedBrush");
            var searchInner = new Grid();
            // Three columns: the glass at its natural width, the input taking the remaining space,
            // and the AI search button at its natural width.
            searchInner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            searchInner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            searchInner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            searchInner.Children.Add(glass);
            Grid.SetColumn(searchWrap, 1);
            searchInner.Children.Add(searchWrap);
            var searchBox = new Border
            {
                Child = searchInner, Width = 320, Height = 40,
                CornerRadius = new(12), BorderThickness = new(1),
                Padding = new(12, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.IBeam
            };
            searchBox.SetResourceReference(Border.BackgroundProperty, "HubCardBrush");
            // Border colour follows focus first, then hover, then idle; the background changes
            // only with keyboard focus.
            void GlassLook()
            {
                searchBox.SetResourceReference(Border.BorderBrushProperty, _query.IsKeyboardFocusWithin ? "AccentBrush" :
                    searchBox.IsMouseOver ? "TextMutedBrush" : "LineBrush");
                searchBox.SetResourceReference(Border.BackgroundProperty, _query.IsKeyboardFocusWithin ? "SurfaceBrush" : "HubCardBrush");
            }
            GlassLook();
            searchBox.MouseEnter += (_, _) => GlassLook();
            searchBox.MouseLeave += (_, _) => GlassLook();
            _query.GotKeyboardFocus += (_, _) => GlassLook();
            _query.LostKeyboardFocus += (_, _) => GlassLook();
            // A click anywhere on the box focuses the input, matching the I-beam cursor shown over
            // the whole box.
            searchBox.MouseLeftButtonDown += (_, _) => _query.Focus();
            _searchBox = searchBox;
            DockPanel.SetDock(searchBox, Dock.Right);
            head.Children.Add(searchBox);
            var aiSearch = new AiSearchBox(_query, _queryHint, searchInner, new(12),
                new(-13, -1, -9, -1), searchBox, 60, null);
            aiSearch.Button.Margin = new(6, 0, 0, 0);
            Grid.SetColumn(aiSearch.Button, 2);
            searchInner.Children.Add(aiSearch.Button);
            // The AI search callback restarts the debounce only when the trimmed query has text,
            // so a query of only spaces does not re-render.
            AiSearchHook.Attach(this, () => { if (_query.Text.Trim().Length > 0) _searchTimer.Start(); });
            var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 16, 0) };
            _pageTitle.FontSize = 24;
            _pageTitle.FontWeight = FontWeights.Bold;
            _pageTitle.TextTrimming = TextTrimming.CharacterEllipsis;
            _pageSub.FontSize = 13;
            _pageSub.TextWrapping = TextWrapping.Wrap;
            _pageSub.TextTrimming = TextTrimming.CharacterEllipsis;
            _pageSub.MaxHeight = 36;        // tối đa hai dòng
            _pageSub.Margin = new(0, 2, 0, 0);
            _pageSub.SetResourceReference(TextBlock.ForegroundProperty, "HubSubTextBrush");
            titles.Children.Add(_pageTitle);
            titles.Children.Add(_pageSub);
            head.Children.Add(titles);
            var header = new Border { Child = head, Padding = new(22, 10, 22, 10) };
            _header = header;

            _cardsHost.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _cardsHost.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            // Exposes the grid's panel, scroll viewer and empty-state parts through the fields the
            // other methods use.
            _cards = _grid.Panel;
            _cardsScroll = _grid.Scroll;
            _emptyBox = _grid.EmptyBox;
            _emptyText = _grid.EmptyText;
            _sort.Items.Add(L("Gợi ý", "Suggested"));
            _sort.Items.Add(L("Tên A → Z", "Name A → Z"));
            _sort.Items.Add(L("Tên Z → A", "Name Z → A"));
            // The saved index is clamped to the item range before the cast: a stored 5 with three
            // items becomes 2, a negative value becomes 0, and a missing HubPrefs gives 0.
            _sort.SelectedIndex = (int)Math.Clamp(HubPrefs?.Get<long>("hub.sort", 0) ?? 0, 0, _sort.Items.Count - 1);
            _sort.FontSize = 12.5;
            _sort.ToolTip = L("Gợi ý: có bản mới lên đầu, rồi đến chưa cài, đã cài xếp cuối.", "Suggested: updates first, then not installed, installed last.");
            AutomationProperties.SetName(_sort, L("Sắp xếp", "Sort"));
            // SelectedIndex is -1 when nothing is selected, so Math.Max stores 0 instead of a
            // negative index.
            _sort.SelectionChanged += (_, _) => { HubPrefs?.Set<long>("hub.sort", Math.Max(0, _sort.SelectedIndex)); Render(); };
            var hostStack = new StackPanel { Margin = new(0, 10, 0, 0) };
            hostStack.Children.Add(BuildPopularBanner());
            hostStack.Children.Add(BuildPendingBar());
            _cardsHost.Children.Add(hostStack);
            // The card grid goes in row 1, under the stack of the popular banner and pending bar
            // in row 0.
            Grid.SetRow(_grid, 1);
            _cardsHost.Children.Add(_grid);
            // These buttons go into the grid's empty-state area and start collapsed.
            var emptyBtns = _grid.EmptyExtras;
            _btnStore = new Button
            {
                Content = L("Mở App Installer trên Microsoft Store", "Open App Installer in Microsoft Store"),
                Margin = new(0, 14, 0, 0), HorizontalAlignment = HorizontalAlignment.Center, Visibility = Visibility.Collapsed
            };
            _btnStore.SetResourceReference(StyleProperty, "PrimaryButton");
            _btnStore.Click += (_, _) => OpenStore();
            emptyBtns.Children.Add(_btnStore);
            _btnSearchAll = new Button
            {
                Content = L("Tìm trong tất cả (gồm tiện ích)", "Search everything (incl. extensions)"),
                Margin = new(0, 14, 0, 0), HorizontalAlignment = HorizontalAlignment.Center, Visibility = Visibility.Collapsed
            };
            _btnSearchAll.SetResourceReference(StyleProperty, "PrimaryButton");
            _btnSearchAll.Click += (_, _) => GoNav("");
            emptyBtns.Children.Add(_btnSearchAll);
            _btnRetryLoad = new Button
            {
                Content = L("Thử lại", "Try again"),
                Margin = new(0, 14, 0, 0), HorizontalAlignment = HorizontalAlignment.Center, Visibility = Visibility.Collapsed
            };
            _btnRetryLoad.SetResourceReference(StyleProperty, "PrimaryButton");
            // The _loading check keeps a second click during a load from starting another one;
            // force: true asks for a fresh load.
            _btnRetryLoad.Click += async (_, _) => { if (!_loading) await StartSafeAsync(force: true); };
            emptyBtns.Children.Add(_btnRetryLoad);
            _btnClearSearch = _grid.ClearSearch;
            // Clearing the grid's search empties the query, which in turn triggers the debounced
            // render, then returns focus to the input.
            _grid.ClearSearchRequested += () => { _query.Text = ""; _query.Focus(); };
            // The history page spans both rows of the cards host, so it overlaps the banner and
            // the grid.
            var histPage = BuildHistoryPage();          // lịch sử
            Grid.SetRow(histPage, 0);
            Grid.SetRowSpan(histPage, 2);
            _cardsHost.Children.Add(histPage);
            _detail = BuildDetailPane();
            _selPanel = BuildSelectionPanel();
            _progressBox = BuildProgressPanel();
            _btnSelectAll = new Button { Content = L("Chọn tất cả", "Select all") };
            _btnSelectAll.SetResourceReference(StyleProperty, "HubBtnSoft");
            _btnSelectAll.Click += (_, _) =>
            {
                // Selects visible items that are selectable and either not installed or have an
                // update; installed items with no update stay unselected.
                foreach (var a in Visible().Where(c => c.Selectable && (!c.IsInstalled || c.HasUpdate))) a.Selected = true;
                RenderStates();
            };
            _btnClear = new Button { Content = L("Bỏ chọn", "Clear") };
            _btnClear.SetResourceReference(StyleProperty, "HubBtnSoft");
            // Unselects every item; if the detail pane shows a selectable item it is dropped too,
            // then states and the detail pane are repainted.
            _btnClear.Click += (_, _) => { foreach (var a in AllItems()) a.Selected = false; if (_detailFor?.Selectable == true) _detailFor = null; RenderStates(); PaintDetail(); };
            _btnNewPc = new Button { Content = L("Thiết lập máy mới…", "New PC setup…"),
                ToolTip = L("Mở trang Thiết lập máy mới (ngay trong cửa sổ này) với bộ phần mềm cơ bản chọn sẵn (danh sách do EVVOVO chọn, cập nhật từ máy chủ). Chưa cài gì: bạn xem lại, bỏ bớt hoặc thêm rồi mới bấm Cài.",
                    "Opens the New PC setup page (in this window) with the basic app set pre-selected (list chosen by EVVOVO, updated from the server). Nothing is installed yet: review, remove or add apps, then press Install.") };
            _btnNewPc.SetResourceReference(StyleProperty, "HubBtnSoft");
            _btnNewPc.Click += (_, _) => OneClickNewPc();
            _btnGo = new Button { MinWidth = 170, MinHeight = 38, VerticalAlignment = VerticalAlignment.Center, IsEnabled = false };
            _btnGo.SetResourceReference(StyleProperty, "HubBtnMain");
            _btnGo.Click += (_, _) => ConfirmAndRun();
            _btnRemove = new Button { Content = L("Gỡ sạch", "Uninstall"),
                ToolTip = L("Gỡ ứng dụng đã chọn (đã cài trên máy), rồi quét thư mục / registry / lối tắt còn sót để bạn chọn xoá.",
                    "Uninstall the selected installed apps, then scan for leftover folders / registry keys / shortcuts for you to delete.") };
            _btnRemove.SetResourceReference(StyleProperty, "HubBtnSoft");
            ActionGlyph.Set(_btnRemove, "\uE74D");                      // thùng rác
            _btnRemove.Click += (_, _) => ConfirmRemove();
            _btnPopular = new Button
            {
                ToolTip = L("Chọn các phần mềm phổ biến (theo danh mục đã ký) chưa cài hoặc có bản mới. Chỉ chọn, chưa cài.",
                    "Selects the popular apps (from the signed catalog) that are not installed or have an update. Only selects, does not install.")
            };
            _btnPopular.SetResourceReference(StyleProperty, "HubBtnSoft");
            _btnPopular.Click += (_, _) =>
            {
                // Marks each item from PopularPick as selected without installing anything, then
                // repaints.
                foreach (var w in PopularPick()) w.Selected = true;
                RenderStates();
            };
            _goHint = new TextBlock
            {
                FontSize = 12.5, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Right,
                Margin = new(0, 6, 0, 0), Visibility = Visibility.Collapsed,
                Text = L("Tick ô “Tôi đồng ý” ở trên để bật nút Cài.", "Tick “I accept” above to enable Install.")
            };
            _goHint.SetResourceReference(TextBlock.ForegroundProperty, "WarnBrush");
            _selInfo.VerticalAlignment = VerticalAlignment.Center;
            _selInfo.FontSize = 13;
            _selInfo.FontWeight = FontWeights.SemiBold;
            _selInfo.TextTrimming = TextTrimming.CharacterEllipsis;
            WireAgree();
            var agreeText = new TextBlock { TextWrapping = TextWrapping.Wrap };
            _agree.Content = agreeText;
            _termsBox = new Border
            {
                Child = _agree,
                CornerRadius = new(14), BorderThickness = new(1),
                Padding = new(14, 6, 14, 12), Margin = new(0, 0, 0, 10)
            };
            // Size changes of the terms box go to TermsSizeChanged.
            _termsBox.SizeChanged += TermsSizeChanged;
            _termsBox.SetResourceReference(Border.BorderBrushProperty, "HubOkPanelBorderBrush");
            _termsBox.SetResourceReference(Border.BackgroundProperty, "HubOkPanelBg");
            _footer = BuildPickFooter();

            BuildDock();
            // The apps page and the office wrapper share the pick layer's single cell, so they
            // overlap.
            var cardScreen = _pickLayer;
            cardScreen.Children.Add(_appsPage);
            var officeBusyNote = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap, FontSize = 13.5,
                Text = L("Đang cài / gỡ ứng dụng (xem mục có vòng quay ở menu trái). Chờ xong, hoặc bấm Dừng tất cả ở trang đó, rồi mới cài / gỡ Office.",
                    "Apps are being installed / uninstalled (see the spinning item in the left menu). Wait for it to finish, or press Stop all on that page, before installing / removing Office.")
            };
            officeBusyNote.SetResourceReference(TextBlock.ForegroundProperty, "WarnBrush");
            _officeBusyNote = new Border { Child = officeBusyNote, CornerRadius = new(8), Padding = new(14, 10, 14, 10),
                Margin = new(16, 0, 16, 8), Visibility = Visibility.Collapsed };
            _officeBusyNote.SetResourceReference(Border.BackgroundProperty, "WarnBgBrush");
            // The busy note docks on top and the office host, added last, fills the rest.
            DockPanel.SetDock(_officeBusyNote, Dock.Top);
            _officeWrap.Children.Add(_officeBusyNote);
            _officeWrap.Children.Add(_officeHost);
            // The office area starts hidden.
            _officeWrap.Visibility = Visibility.Collapsed;
            _officeHost.Margin = new(8, 0, 8, 0);
            cardScreen.Children.Add(_officeWrap);
            Grid.SetRow(cardScreen, 1);
            top.Children.Add(cardScreen);
            var reviewPage = BuildReviewPage();
            Grid.SetRow(reviewPage, 1);
            top.Children.Add(reviewPage);
            var runPage = BuildRunPage();
            Grid.SetRow(runPage, 1);
            top.Children.Add(runPage);
            // The installed-app watch and the catalog sync are set up after all three pages have
            // been added to top, which is passed to the sync setup.
            InitInstalledWatch();
            InitCatalogSync(top);

            // Four rows: header, navigation or step bar, content that takes the spare height, and
            // the status strip.
            var root = new Grid();
            root.SetResourceReference(System.Windows.Controls.Panel.BackgroundProperty, "HubCanvasBrush");
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // step bar
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // nội dung
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // dải ghi chú
            root.Children.Add(header);
            // The navigation row and the step bar both sit in row 1 and overlap there.
            var navRow = BuildNavRow();
            Grid.SetRow(navRow, 1);
            root.Children.Add(navRow);
            var stepBar = BuildStepBar();
            Grid.SetRow(stepBar, 1);
            root.Children.Add(stepBar);
            Grid.SetRow(top, 2);
            root.Children.Add(top);
            var statusBar = _statusBar = BuildStatusBar();  // dải ghi chú mỏng ở đáy
            Grid.SetRow(statusBar, 3);
            root.Children.Add(statusBar);
            // Outer grid: the rail in the _sideCol column, whose width starts at SideWide, and the
            // root grid in the star column.
            var wrap = new Grid();
            wrap.ColumnDefinitions.Add(_sideCol);
            wrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            wrap.Children.Add(railBox);
            Grid.SetColumn(root, 1);
            wrap.Children.Add(root);
            Content = wrap;
            // Each resize of the window calls FitTotalWork.
            SizeChanged += (_, _) => FitTotalWork();
            // The menu and step bar are painted once the whole tree is assigned to Content.
            BuildNav();
            PaintSteps();
            Closing += OnClosing;
            _navTimer.Start();
            // Giữ máy thức khi còn việc cài / gỡ.
            var awake = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            awake.Tick += (_, _) => InstallAwakeGuard.Set(AnyWorkBusy);
            // Compact layout, the chevron of the apps entry, and the keep-awake release on close.
            var scope = new WindowScope { owner = this, awake = awake, searchBox = searchBox };
            SizeChanged += scope.OnWindowSizeChanged;
            _nav.PreviewMouseLeftButtonDown += scope.OnNavMouseDown;
            _nav.PreviewMouseLeftButtonUp += scope.OnNavMouseUp;
            // Errors from stopping the timer or releasing the guard are logged and swallowed, so
            // the rest of the close handlers still run.
            Closed += (s, e) => { try { scope.OnClosed(s, e); } catch (Exception ex) { Diag.Silent("InstallHub.AwakeGuard.Stop", ex); } };
            // Started after its Closed cleanup is attached.
            awake.Start();
            Closed += (_, _) =>
            {
                // Snapshots both lists with ToList, then calls ClearBackground on each item still
                // marked BgPending.
                foreach (var it in _apps.Concat(_batch).ToList()) if (it.BgPending) ClearBackground(it);
                _searchTimer.Stop();
                _navTimer.Stop();
                // An error while closing the Office view is logged and swallowed, and the field is
                // cleared anyway.
                try { _office?.Close(); } catch (Exception ex) { Diag.Silent("InstallHub.CloseOffice", ex); }
                _office = null;
            };
            // Loading starts once the window has loaded: the timing mark first, then WatchHwFacts,
            // then StartSafeAsync without forcing a reload.
            Loaded += async (_, _) => { _startTiming.Mark("loaded"); WatchHwFacts(); await StartSafeAsync(force: false); };
            ContentRendered += (_, _) => _startTiming.Mark("rendered");  // nội dung đã thể hiện trên màn hình
            // Placed last, so the "ctor" mark records the end of setup; the "loaded" and
            // "rendered" marks come later from the event handlers.
            _startTiming.Mark("ctor");
    }
}
