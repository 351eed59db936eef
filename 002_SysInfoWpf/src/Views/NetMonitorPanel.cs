/*
 * Builds a WPF panel that lists network connection rows per program. The panel has stat cards, a
 * toolbar, quick filter chips, search, sort and time-range options, a warning banner, clickable
 * column headers and a multi-select list. The constructor loads the store, rebuilds saved history
 * into `_rows` and `_vmByKey`, and applies the filter once. After that, a one-second timer calls
 * TickAsync while the panel is loaded and not paused. Every filter and sort change goes through
 * ApplyFilter, which rewrites the default collection view of `_rows`. On unload, a shared static
 * timer takes over lifting expired temporary blocks until a panel loads again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Shapes;
using System.Windows.Threading;
using SysInfoWpf.Controls;
using SysInfoWpf.Services;

namespace SysInfoWpf.Views
{
    /// <summary>
    /// Network Monitor by App — lists local processes that hold network
    /// connections and what they connect to.
    /// </summary>
    public sealed partial class NetMonitorPanel : UserControl
    {
        /// <summary>
        /// Built from the store's known programs and used once in the constructor to restore saved
        /// history into rows.
        /// </summary>
        private readonly NetRecordBook _book;
        /// <summary>
        /// On a first launch (no known programs) this is 45 seconds after construction. Otherwise
        /// it is DateTime.MinValue, so the `DateTime.Now &lt; _learnUntil` check in ApplyFilter is
        /// false from the start.
        /// </summary>
        private readonly DateTime _learnUntil;
        /// <summary>
        /// Polls once a second. It runs only between Loaded and Unloaded, and its Tick skips the
        /// work while `_paused` is true.
        /// </summary>
        private readonly DispatcherTimer _timer;
        private readonly ListBox _list;
        private readonly ComboBox _sort, _range;
        private readonly TextBox _filter;
        private readonly CheckBox _chkLan, _chkScroll, _chkOnline, _chkTitle;
        private readonly Button _btnSync, _btnBlocked, _btnPause, _btnGroup;
        private readonly TextBlock _status;
        private readonly TextBlock _stOpen, _stTotal, _stBlocked, _stNew, _stThreat;
        private readonly TextBlock _bannerText;
        private readonly Border _banner;
        private readonly TextBlock _stSpeed;

        /// <summary>
        /// Checked on every tick. While true, TickAsync is not called, but the timer keeps running.
        /// </summary>
        private bool _paused;

        private string _flash;
        private DateTime _flashUntil;

        private StackPanel _detail;
        /// <summary>
        /// There is only one detail window. Its Closed handler resets this field to null, so the
        /// next ShowDetails builds a fresh one.
        /// </summary>
        private Window _detailWin;
        /// <summary>
        /// The row the detail window shows. It is replaced on each ShowDetails and cleared when the
        /// window closes.
        /// </summary>
        private NetMonitorPanel.RowVm _detailVm;
        /// <summary>
        /// The active quick chip. ApplyFilter snapshots it into the view filter, so changing it has
        /// no effect until ApplyFilter runs again.
        /// </summary>
        private NetMonitorPanel.Quick _quick;
        private bool _busy;

        private bool _descDirty;
        private bool _knownDirty;

        private bool _seeded;

        /// <summary>
        /// The sort path from the last header click. Null means no header sort, and SortByHeader
        /// then falls back to time ascending.
        /// </summary>
        private string _headPath;
        private ListSortDirection _headDir;
        /// <summary>
        /// True only inside SortByColumn. It stops the sort box's SelectionChanged handler from
        /// clearing `_headPath` when the header click itself switches the box to SortByHeader.
        /// </summary>
        private bool _headSorting;

        /// <summary>
        /// These indices must match the order of the items added to `_sort` in the constructor: 6
        /// and 7 are the two speed entries and 8 is "By clicked column".
        /// </summary>
        private const int SortSpeedDesc = 6;
        private const int SortSpeedAsc = 7;
        private const int SortByHeader = 8;

        private int _historySaving;

        /// <summary>
        /// Static, so it is shared by every panel instance, as is the expiry timer below.
        /// </summary>
        private static DateTime _expireRetryAt;
        /// <summary>
        /// Created on the first Unloaded and reused afterwards. It is stopped on each Loaded and
        /// started again on each Unloaded.
        /// </summary>
        private static DispatcherTimer _expTimer;

        private static bool _dryRun;

        /// <summary>Icon font for every action icon in the panel.</summary>
        private const string IconFont = "Segoe Fluent Icons, Segoe MDL2 Assets";

        private Canvas _spark;
        private Polyline _sparkDown, _sparkUp;

        /// <summary>
        /// Chooses the language on every call. Labels built in the constructor therefore keep the
        /// language that was active when the panel was created.
        /// </summary>
        private static string L(string vi, string en) =>
            LanguageManager.IsEnglish ? en : vi;

        private static bool En => LanguageManager.IsEnglish;

        /// <summary>
        /// Null while the panel is not inside a window. ShowDetails checks for this before setting
        /// the owner.
        /// </summary>
        private Window Host => Window.GetWindow(this);

        // ================================================================ State

        private readonly NetMonitorStore _store;
        /// <summary>Read once: blocking needs the app to run as administrator.</summary>
        private readonly bool _admin;
        private readonly DateTime _monStart = DateTime.Now;

        /// <summary>Keys (IP / range) and normalized program paths blocked in the firewall, as last read.</summary>
        private HashSet<string> _fwKeys = new(StringComparer.OrdinalIgnoreCase);
        private HashSet<string> _blockedApps = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>This machine's gateways, DNS servers and own IPs (never blocked).</summary>
        private NetMonitorService.SelfNet _self = new();

        private readonly NetScanDetector _scan = new();
        private NetBadIpList _badIps = NetBadIpList.Empty;
        private DateTime _badIpNext = DateTime.MinValue;

        private Dictionary<string, string> _dns = new(StringComparer.OrdinalIgnoreCase);
        private DateTime _lastDns = DateTime.MinValue, _lastFw = DateTime.MinValue, _lastSave = DateTime.Now;
        private string _ipMix = "";

        /// <summary>
        /// This is the ListBox's ItemsSource. The filter and sort live on its default view, not on
        /// the collection itself, so rows stay in insertion order here.
        /// </summary>
        private readonly ObservableCollection<RowVm> _rows = new();
        /// <summary>
        /// Maps a record key to its row with case-sensitive ordinal comparison. It is filled
        /// together with `_rows` when history is restored.
        /// </summary>
        private readonly Dictionary<string, RowVm> _vmByKey = new(StringComparer.Ordinal);
        private Dictionary<string, int> _fanOut = new(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, (double, double)> _progRate = new(StringComparer.OrdinalIgnoreCase);
        private readonly NetRateTracker _rates = new();
        private readonly NetSpeedHistory _speed = new();

        /// <summary>This session's IP descriptions, lookups in flight and signature checks in flight.</summary>
        private readonly Dictionary<string, string> _descMem = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _pending = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _sigPending = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>At most 4 IP lookups at once.</summary>
        private readonly SemaphoreSlim _lookupGate = new(4, 4);

        /// <summary>
        /// The six quick filter chips. Each chip's Tag holds its Quick value.
        /// </summary>
        private readonly List<ToggleButton> _quickBtns = new();

        /// <summary>Sort path of each column header (null = not sortable), in ColWidths order.</summary>
        private static readonly string?[] HeadPaths =
            { null, "FirstTicks", "Program", "Ip", "Domain", "WebLine", "Port", "Count", "StatusText", "NoteText", null, null };

        // ================================================================ UI

        public NetMonitorPanel()
        {
            // The store must load first, because `_book` and the learning window below both read
            // its known-program set.
            _store = NetMonitorStore.Load();
            _admin = ElevationService.IsElevated;
            _book = new NetRecordBook(_store.Known);
            // Learning (no "new program" marks) runs only on the very first launch, when nothing is known yet.
            _learnUntil = _store.Known.Count == 0 ? DateTime.Now.AddSeconds(45) : DateTime.MinValue;

            // ---- stat cards ----
            var cards = new UniformGrid { Rows = 1, Margin = new Thickness(0, 0, 0, 12) };
            // Each StatCard hands back its value TextBlock through `out`, which assigns the
            // readonly fields during construction.
            cards.Children.Add(StatCard(L("Đang kết nối", "Open now"), "OkBrush", ToolGlyphs.Live, out _stOpen));
            cards.Children.Add(StatCard(L("Tổng số dòng", "Total rows"), "LinkBrush", ToolGlyphs.History, out _stTotal));
            cards.Children.Add(StatCard(L("Đang chặn", "Blocked"), "ErrBrush", ToolGlyphs.Block, out _stBlocked));
            cards.Children.Add(StatCard(L("Chương trình lạ", "New programs"), "WarnBrush", ToolGlyphs.Star, out _stNew));
            cards.Children.Add(StatCard(L("Nguy hiểm", "Dangerous"), "ErrBrush", ToolGlyphs.Warn, out _stThreat));
            // WithSpark wraps only the speed card, giving it a sparkline next to the figures.
            cards.Children.Add(WithSpark(StatCard(L("Tốc độ toàn máy", "Whole-PC speed"), "LinkBrush", ToolGlyphs.Speed, out _stSpeed)));
            // Placeholder text shown until the first speed reading replaces it.
            _stSpeed.Text = "↓ 0 B/s   ↑ 0 B/s";

            // ---- toolbar ----
            var bar = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            bar.Children.Add(ToolBtn(ToolGlyphs.Block, L("Chặn", "Block"), "ErrBrush", OnBlockSelected,
                L("Chặn các IP đang chọn (giữ Ctrl / Shift để chọn nhiều)", "Block the selected IPs (hold Ctrl / Shift for several)")));
            bar.Children.Add(ToolBtn(ToolGlyphs.Unblock, L("Bỏ chặn", "Unblock"), "OkBrush", OnUnblockSelected,
                L("Bỏ chặn các IP đang chọn", "Unblock the selected IPs")));
            // Declared as null first so the click lambda can capture the variable as the menu's
            // PlacementTarget. The assignment finishes before any click can fire.
            Button? btnTemp = null;
            btnTemp = ToolBtn(ToolGlyphs.Block, L("Chặn tạm…", "Temp block…"), "WarnBrush", () =>
            {
                // Each click builds a fresh context menu. Each loop iteration deconstructs its own
                // `d`, so each entry's lambda captures its own duration, for example 15 minutes
                // for the first.
                var m = new ContextMenu { PlacementTarget = btnTemp };
                foreach (var (d, label) in new[] { (TimeSpan.FromMinutes(15), L("15 phút", "15 minutes")),
                                                   (TimeSpan.FromHours(1), L("1 giờ", "1 hour")),
                                                   (TimeSpan.FromHours(8), L("8 giờ", "8 hours")),
                                                   (TimeSpan.FromDays(1), L("24 giờ", "24 hours")) })
                    m.Items.Add(MenuEntry(label, null, () => OnTempBlock(d)));
                // Opening the menu from code places it at its PlacementTarget, the temp-block
                // button.
                m.IsOpen = true;
            }, L("Chặn tạm các IP đang chọn, hết giờ tự bỏ chặn", "Block the selected IPs for a while; they unblock by themselves"));
            bar.Children.Add(btnTemp);
            // An empty string opens the manual block dialog with nothing prefilled; the
            // website-unblock button below does the same.
            bar.Children.Add(ToolBtn(ToolGlyphs.Add, L("Chặn IP / dải…", "Block IP / range…"), "ErrBrush", () => OnManualBlock(""),
                L("Nhập tay IP hoặc dải IP cần chặn", "Type the IPs or ranges to block")));
            // The returned Task is discarded on purpose, so the click handler stays synchronous.
            bar.Children.Add(ToolBtn(ToolGlyphs.Globe, L("Bỏ chặn trang web…", "Unblock website…"), "LinkBrush", () => _ = OnUnblockWebAsync(""),
                L("Tìm IP của trang web và bỏ chặn", "Find a website's IPs and unblock them")));
            bar.Children.Add(BarSep());
            // Kept in a field, unlike the plain toolbar buttons, so other code can reach this
            // button after construction. The same applies to `_btnSync`, `_btnPause` and
            // `_btnGroup`.
            _btnBlocked = ToolBtn(ToolGlyphs.List, L("Danh sách chặn", "Block list"), "TextMutedBrush", OnBlockedList,
                L("Mọi IP, dải IP và chương trình đang chặn", "Every IP, range and program being blocked"));
            bar.Children.Add(_btnBlocked);
            _btnSync = ToolBtn(ToolGlyphs.Sync, L("Đồng bộ", "Sync"), "LinkBrush", OnSync,
                L("Đồng bộ Firewall với danh sách chặn đã lưu", "Sync the Firewall with the saved block list"));
            bar.Children.Add(_btnSync);
            bar.Children.Add(ToolBtn(ToolGlyphs.Note, L("Ghi chú", "Notes"), "OkBrush", OnManageNotes,
                L("Xem và xoá ghi chú IP / dải IP", "View and delete IP / range notes")));
            bar.Children.Add(BarSep());
            _btnPause = ToolBtn(ToolGlyphs.Pause, L("Tạm dừng", "Pause"), "WarnBrush", TogglePause,
                L("Tạm dừng / tiếp tục cập nhật trực tiếp", "Pause / resume live updates"));
            bar.Children.Add(_btnPause);
            _btnGroup = ToolBtn(ToolGlyphs.Group, L("Gộp theo chương trình", "Group by program"), "TextMutedBrush", ToggleGroup,
                L("Gộp các dòng theo chương trình", "Group the rows by program"));
            bar.Children.Add(_btnGroup);

            // ---- quick filters + search + options ----
            var chips = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
            // Each tuple gives the chip's filter value, icon, label and brush resource key. The
            // order here is the order shown on screen.
            foreach (var (q, glyph, text, brush) in new[]
            {
                (Quick.All, ToolGlyphs.All, L("Tất cả", "All"), "TextMutedBrush"),
                (Quick.Threat, ToolGlyphs.Warn, L("Nguy hiểm", "Dangerous"), "ErrBrush"),
                (Quick.Open, ToolGlyphs.Live, L("Đang kết nối", "Open"), "OkBrush"),
                (Quick.Blocked, ToolGlyphs.Block, L("Đã chặn", "Blocked"), "ErrBrush"),
                (Quick.New, ToolGlyphs.Star, L("Chương trình lạ", "New programs"), "WarnBrush"),
                (Quick.Unsigned, ToolGlyphs.Shield, L("Chưa ký số", "Unsigned"), "WarnBrush"),
            })
            {
                // Only the All chip starts checked, which matches an unfiltered first view.
                var b = new ToggleButton
                {
                    Template = ChipTemplate.Value, Content = ChipContent(glyph, text, brush), Tag = q,
                    Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 6, 6), Cursor = Cursors.Hand,
                    IsChecked = q == Quick.All,
                };
                // A click only calls SetQuick; the chip's own toggle state is not read here.
                b.Click += (_, _) => SetQuick(q);
                _quickBtns.Add(b);
                chips.Children.Add(b);
            }

            var opts = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            _filter = new TextBox { Width = 240, Height = 28, Margin = new Thickness(0, 0, 10, 6), VerticalContentAlignment = VerticalAlignment.Center,
                ToolTip = L("Lọc theo chương trình, IP, tên miền, tổ chức, ghi chú…", "Filter by program, IP, domain, owner, note…") };
            // Every keystroke rebuilds the filter and sort and refreshes the view once.
            _filter.TextChanged += (_, _) => ApplyFilter();
            opts.Children.Add(Glyph(ToolGlyphs.Search, 14, "TextMutedBrush"));
            ((FrameworkElement)opts.Children[0]).Margin = new Thickness(0, 0, 6, 6);
            opts.Children.Add(_filter);
            _sort = new ComboBox { Width = 210, Height = 28, Margin = new Thickness(0, 0, 10, 6) };
            // The item order defines the SelectedIndex values that ApplyFilter switches on: 0 time
            // old→new, 1 time new→old, 2 program, 3 IP, 4 most connections, 5 domain, 6 and 7
            // speed, 8 header column.
            foreach (var s in new[] { L("Thời gian (cũ → mới)", "Time (old → new)"), L("Thời gian (mới → cũ)", "Time (new → old)"),
                                      L("Chương trình", "Program"), "IP", L("Nhiều kết nối nhất", "Most connections"),
                                      L("Tên miền", "Domain"), L("Tốc độ (nhanh → chậm)", "Speed (fast → slow)"),
                                      L("Tốc độ (chậm → nhanh)", "Speed (slow → fast)"), L("Theo cột đã bấm", "By clicked column") })
                _sort.Items.Add(s);
            // Index 0 matches ApplyFilter's default case, time ascending.
            _sort.SelectedIndex = 0;
            // A header click selects SortByHeader itself; only a choice made in the box drops the header sort.
            _sort.SelectionChanged += (_, _) => { if (!_headSorting) _headPath = null; ApplyFilter(); };
            opts.Children.Add(_sort);
            _range = new ComboBox { Width = 150, Height = 28, Margin = new Thickness(0, 0, 14, 6) };
            foreach (var s in new[] { L("1 giờ qua", "Last hour"), L("24 giờ qua", "Last 24 hours"),
                                      L("7 ngày qua", "Last 7 days"), L("30 ngày qua", "Last 30 days") })
                _range.Items.Add(s);
            // The default range is the last 24 hours, which is index 1 in BaseFilter's switch.
            _range.SelectedIndex = 1;
            _range.SelectionChanged += (_, _) => ApplyFilter();
            opts.Children.Add(_range);
            // Only the LAN box reapplies the filter on click. The scroll, online lookup and title
            // boxes take effect wherever their IsChecked is read later.
            _chkLan = Chk(L("Hiện IP mạng nội bộ", "Show LAN IPs"), true);
            _chkLan.Click += (_, _) => ApplyFilter();
            _chkScroll = Chk(L("Tự cuộn tới dòng mới", "Scroll to new rows"), true);
            _chkOnline = Chk(L("Tra chủ IP trực tuyến", "Look up IP owners online"), true);
            _chkTitle = Chk(L("Lấy tiêu đề trang web", "Fetch website titles"), false);
            opts.Children.Add(_chkLan); opts.Children.Add(_chkScroll); opts.Children.Add(_chkOnline); opts.Children.Add(_chkTitle);

            // ---- warning banner (click = show the dangerous rows) ----
            _bannerText = new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold };
            // A resource reference, rather than a fixed brush, makes the banner text follow later
            // changes to the TextBrush resource.
            _bannerText.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            _banner = new Border { Child = _bannerText, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 0, 8), Cursor = Cursors.Hand, Visibility = Visibility.Collapsed };
            // A click on the banner switches to the Dangerous quick filter.
            _banner.MouseLeftButtonUp += (_, _) => SetQuick(Quick.Threat);

            // ---- column headers + rows ----
            var head = new Grid { Margin = new Thickness(4, 0, 22, 4) };
            // The title array and HeadPaths are both indexed by `i` and each hold 12 entries, so
            // ColWidths must have exactly that many columns.
            for (int i = 0; i < ColWidths.Length; i++)
            {
                // ParseWidth turns entries like "2*" into star widths and "90" into pixel widths.
                // The rows use the same strings, so headers and cells line up.
                head.ColumnDefinitions.Add(new ColumnDefinition { Width = ParseWidth(ColWidths[i]) });
                var title = new[] { "", L("Thời gian", "Time"), L("Chương trình", "Program"), L("IP · Quốc gia", "IP · Country"),
                                    L("Tên miền · Chủ IP", "Domain · Owner"), L("Trang web", "Website"), L("Cổng", "Port"), "#",
                                    L("Trạng thái", "Status"), L("Ghi chú của tôi", "My note"), "", "" }[i];
                var t = Txt(title, 12, "TextMutedBrush", FontWeights.SemiBold);
                t.TextWrapping = TextWrapping.NoWrap;
                // The Time header gets a left margin of 8, matching the margin of column 1 in the
                // row template.
                t.Margin = new Thickness(i == 1 ? 8 : 0, 0, 6, 0);
                Grid.SetColumn(t, i);
                // The pattern binds only non-null paths, so columns 0, 10 and 11 (stripe, block
                // button, menu) stay unclickable.
                if (HeadPaths[i] is { } path)
                {
                    t.Cursor = Cursors.Hand;
                    t.MouseLeftButtonUp += (_, _) => SortByColumn(path);
                }
                head.Children.Add(t);
            }

            // Extended selection allows Ctrl and Shift multi-select, which SelectedIps and the
            // block actions rely on.
            _list = new ListBox
            {
                ItemsSource = _rows, SelectionMode = SelectionMode.Extended,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                ItemTemplate = RowTemplate(), ContextMenu = new ContextMenu(),
            };
            // With horizontal scrolling off, rows are held to the list's width. Star columns then
            // share the real width, and long text is trimmed with an ellipsis instead of
            // scrolling.
            ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Disabled);
            // Keeps item virtualization on once grouping is turned on, so large row sets still
            // render only visible rows.
            VirtualizingPanel.SetIsVirtualizingWhenGrouping(_list, true);
            // The group header shows the group name followed by its item count in brackets, for
            // example "chrome.exe  (12)".
            _list.GroupStyle.Add(new GroupStyle { HeaderTemplate = (DataTemplate)XamlReader.Parse(
                "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">" +
                "<TextBlock FontWeight=\"SemiBold\" Margin=\"4,8,0,4\"><Run Text=\"{Binding Name, Mode=OneWay}\"/>" +
                "<Run Text=\"  (\"/><Run Text=\"{Binding ItemCount, Mode=OneWay}\"/><Run Text=\")\"/></TextBlock></DataTemplate>") });
            _list.MouseDoubleClick += (_, e) => { if (RowAt(e.OriginalSource) is { } vm) ShowDetails(vm); };
            // A right-click outside any row cancels the menu. On a row, a fresh menu is built each
            // time so it reflects that row's current state.
            _list.ContextMenuOpening += (_, e) =>
            {
                if (RowAt(e.OriginalSource) is not { } vm) { e.Handled = true; return; }
                SelectFor(vm);
                _list.ContextMenu = BuildMenu(vm);
            };
            // Buttons inside a row: block / unblock, note, menu.
            _list.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((_, e) =>
            {
                // The button's DataContext is the row it sits in. Marking the event handled stops
                // the click from also reaching the ListBox.
                if (e.OriginalSource is not Button b || b.DataContext is not RowVm vm) return;
                e.Handled = true;
                // The Tag values are the ones set in RowTemplate: "note" on column 9, "block" on
                // 10 and "menu" on 11.
                switch (b.Tag as string)
                {
                    case "block": QuickToggleBlock(vm); break;
                    case "note": EditNote(vm); break;
                    case "menu":
                        // The menu acts on the selection, so the clicked row is selected first
                        // unless it already belongs to the selection.
                        SelectFor(vm);
                        var m = BuildMenu(vm);
                        m.PlacementTarget = b;
                        m.IsOpen = true;
                        break;
                }
            }));

            _status = Txt("", 12, "TextMutedBrush");
            _status.Margin = new Thickness(0, 8, 0, 0);

            var top = new StackPanel();
            top.Children.Add(cards);
            top.Children.Add(bar);
            top.Children.Add(chips);
            top.Children.Add(opts);
            top.Children.Add(_banner);
            top.Children.Add(head);
            // A DockPanel fills its remaining space with the last child added. `_list` must
            // therefore be added after the docked top block and status line.
            var root = new DockPanel();
            DockPanel.SetDock(top, Dock.Top);
            DockPanel.SetDock(_status, Dock.Bottom);
            root.Children.Add(top);
            root.Children.Add(_status);
            root.Children.Add(_list);
            Content = root;

            // ---- saved history (closed rows of the last 30 days) ----
            foreach (var rec in _book.Restore(_store.History))
            {
                var vm = new RowVm(rec, this);
                _vmByKey[rec.Key] = vm;
                _rows.Add(vm);
            }
            // Applies the filter and the default sort once, before the first poll, so the restored
            // rows appear in time order.
            ApplyFilter();

            // ---- poll ----
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            // An async lambda on the tick. While paused, the tick returns at once and no poll
            // starts.
            _timer.Tick += async (_, _) => { if (!_paused) await TickAsync(); };
            Loaded += (_, _) =>
            {
                // While a panel is open its own scans free expired blocks.
                _expTimer?.Stop();
                _timer.Start();
                // Started without awaiting, so loading does not block the UI thread.
                _ = LoadGeoAsync();
            };
            Unloaded += (_, _) =>
            {
                // Stops polling first so no tick runs during or after the save.
                _timer.Stop();
                SaveAll(true);
                _detailWin?.Close();
                // With the monitor closed, temporary blocks are still lifted on time.
                if (_expTimer == null)
                {
                    _expTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
                    _expTimer.Tick += (_, _) => ExpireTempBlocks();
                }
                _expTimer.Start();
            };
        }

        /// <summary>
        /// Uses invariant culture, so "1.5*" always gives a star width of 1.5 whatever the user's
        /// locale. A value that is not a number throws FormatException.
        /// </summary>
        private static GridLength ParseWidth(string w) => w.EndsWith('*')
            ? new GridLength(double.Parse(w.TrimEnd('*'), CultureInfo.InvariantCulture), GridUnitType.Star)
            : new GridLength(double.Parse(w, CultureInfo.InvariantCulture));

        /// <summary>The row template: one Grid with the ColWidths columns; the row tooltip is a NetRowTip.</summary>
        private static DataTemplate RowTemplate()
        {
            // The row column definitions are built from the same ColWidths strings as the header
            // grid.
            var cols = string.Concat(ColWidths.Select(w => $"<ColumnDefinition Width=\"{w}\"/>"));
            const string Trim = "TextTrimming=\"CharacterEllipsis\"";
            const string Small = "FontSize=\"11.5\" Opacity=\"0.75\"";
            // In this interpolated verbatim string, doubled braces produce literal braces for the
            // binding markup, while single-brace holes insert Small, Trim and IconFont. The `v`
            // namespace names the assembly so the XAML parser can resolve NetRowTip.
            var xaml =
$@"<DataTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"" xmlns:v=""clr-namespace:SysInfoWpf.Views;assembly={typeof(NetRowTip).Assembly.GetName().Name}"">
  <Grid Background=""Transparent"" MinHeight=""40"" TextElement.Foreground=""{{Binding RowBrush}}"">
    <Grid.ToolTip><ToolTip><v:NetRowTip/></ToolTip></Grid.ToolTip>
    <Grid.ColumnDefinitions>{cols}</Grid.ColumnDefinitions>
    <Border Grid.Column=""0"" Background=""{{Binding PillFg}}"" CornerRadius=""2"" Margin=""0,4,0,4""/>
    <StackPanel Grid.Column=""1"" Margin=""8,0,6,0"" VerticalAlignment=""Center"">
      <TextBlock Text=""{{Binding TimeLine1}}""/>
      <TextBlock Text=""{{Binding TimeLine2}}"" {Small}/>
    </StackPanel>
    <DockPanel Grid.Column=""2"" Margin=""0,0,6,0"" VerticalAlignment=""Center"">
      <Image DockPanel.Dock=""Left"" Source=""{{Binding Icon}}"" Width=""20"" Height=""20"" Margin=""0,0,6,0"" VerticalAlignment=""Center""/>
      <StackPanel>
        <TextBlock Text=""{{Binding Program}}"" FontWeight=""SemiBold"" {Trim}/>
        <TextBlock Text=""{{Binding ProgLine2}}"" Foreground=""{{Binding ProgLine2Brush}}"" FontSize=""11.5"" {Trim}/>
        <TextBlock Visibility=""{{Binding ProgSpeedVis}}"" {Small}><Run Text=""{{Binding ProgDown, Mode=OneWay}}""/><Run Text=""  ""/><Run Text=""{{Binding ProgUp, Mode=OneWay}}""/></TextBlock>
      </StackPanel>
    </DockPanel>
    <StackPanel Grid.Column=""3"" Margin=""0,0,6,0"" VerticalAlignment=""Center"">
      <TextBlock Text=""{{Binding Ip}}"" Foreground=""{{Binding IpBrush}}"" {Trim}/>
      <StackPanel Orientation=""Horizontal"">
        <Image Source=""{{Binding Flag}}"" Visibility=""{{Binding FlagVis}}"" Width=""16"" Height=""11"" Margin=""0,0,5,0""/>
        <TextBlock Text=""{{Binding CountryLine}}"" Foreground=""{{Binding CountryBrush}}"" FontSize=""11.5"" {Trim}/>
      </StackPanel>
    </StackPanel>
    <StackPanel Grid.Column=""4"" Margin=""0,0,6,0"" VerticalAlignment=""Center"">
      <TextBlock Text=""{{Binding Domain}}"" {Trim}/>
      <TextBlock Text=""{{Binding OrgLine}}"" {Small} {Trim}/>
    </StackPanel>
    <StackPanel Grid.Column=""5"" Margin=""0,0,6,0"" VerticalAlignment=""Center"">
      <TextBlock Text=""{{Binding WebLine}}"" {Trim}/>
      <TextBlock Text=""{{Binding WebLine2}}"" {Small} {Trim}/>
    </StackPanel>
    <StackPanel Grid.Column=""6"" Margin=""0,0,6,0"" VerticalAlignment=""Center"">
      <TextBlock Text=""{{Binding PortText}}""/>
      <TextBlock Text=""{{Binding PortLine2}}"" {Small} {Trim}/>
    </StackPanel>
    <TextBlock Grid.Column=""7"" Text=""{{Binding CountText}}"" VerticalAlignment=""Center""/>
    <Border Grid.Column=""8"" Background=""{{Binding PillBg}}"" CornerRadius=""11"" Padding=""8,2,8,3"" Margin=""0,0,6,0"" HorizontalAlignment=""Left"" VerticalAlignment=""Center"">
      <TextBlock Text=""{{Binding StatusText}}"" Foreground=""{{Binding PillFg}}"" FontSize=""12"" FontWeight=""SemiBold"" {Trim}/>
    </Border>
    <Button Grid.Column=""9"" Tag=""note"" Background=""Transparent"" BorderThickness=""0"" Padding=""2"" HorizontalContentAlignment=""Left"" VerticalAlignment=""Center"" Cursor=""Hand"">
      <TextBlock Text=""{{Binding NoteCell}}"" Foreground=""{{Binding NoteBrush}}"" FontWeight=""{{Binding NoteWeight}}"" {Trim}/>
    </Button>
    <Button Grid.Column=""10"" Tag=""block"" Content=""{{Binding BlockAction}}"" Foreground=""{{Binding BlockActionBrush}}"" Padding=""6,2,6,2"" Margin=""0,0,4,0"" VerticalAlignment=""Center""/>
    <Button Grid.Column=""11"" Tag=""menu"" Content=""&#xE712;"" FontFamily=""{IconFont}"" Background=""Transparent"" BorderThickness=""0"" VerticalAlignment=""Center""/>
  </Grid>
</DataTemplate>";
            // The template is parsed from text each time this method is called. The constructor
            // calls it once.
            return (DataTemplate)XamlReader.Parse(xaml);
        }

        /// <summary>The row under a mouse event's source, or null outside the rows.</summary>
        private RowVm? RowAt(object source)
            => source is DependencyObject d && ItemsControl.ContainerFromElement(_list, d) is ListBoxItem li ? li.DataContext as RowVm : null;

        /// <summary>A menu opened on a row outside the selection acts on that row alone.</summary>
        private void SelectFor(RowVm vm)
        {
            // If the row is already part of a multi-selection, that selection is kept, so a menu
            // can act on all selected rows.
            if (_list.SelectedItems.Contains(vm)) return;
            _list.SelectedItems.Clear();
            _list.SelectedItem = vm;
        }

        /// <summary>IPs of the selected rows, each once.</summary>
        private List<string> SelectedIps()
            => _list.SelectedItems.OfType<RowVm>().Select(v => v.Ip).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        /// <summary>Search box, LAN box and time range — every filter except the quick chips.</summary>
        private Func<RowVm, bool> BaseFilter()
        {
            // Both the text and the options are read now, so the returned filter reflects the
            // controls at this moment only.
            var text = (_filter.Text ?? "").Trim();
            bool lan = _chkLan.IsChecked == true;
            // Index 3, and any index not listed, uses NetHistory.KeepDays.
            var since = DateTime.Now - (_range.SelectedIndex switch
            {
                0 => TimeSpan.FromHours(1),
                1 => TimeSpan.FromDays(1),
                2 => TimeSpan.FromDays(7),
                _ => TimeSpan.FromDays(NetHistory.KeepDays),
            });
            // Null or empty fields never match, so a row without a domain can match only through
            // its other fields.
            bool Has(string? s) => !string.IsNullOrEmpty(s) && s.Contains(text, StringComparison.OrdinalIgnoreCase);
            // Open rows pass the time check whatever their last activity. For example, under "Last
            // hour" a closed row last seen two hours ago is hidden, but a still-open one stays.
            return v => (v.R.Open || v.R.Last >= since)
                && (lan || !NetMonitorLogic.IsLanIp(v.Ip))
                && (text.Length == 0 || Has(v.Program) || Has(v.Ip) || Has(v.Domain) || Has(v.R.ExePath)
                    || Has(v.OrgLine) || Has(v.Geo) || Has(v.NoteText) || Has(v.WebLine));
        }

        /// <summary>Applies the filters and the chosen sort to the rows' view.</summary>
        private void ApplyFilter()
        {
            // This default view is the one the ListBox displays, because both use `_rows` as their
            // source.
            var view = CollectionViewSource.GetDefaultView(_rows);
            var f = BaseFilter();
            // Local copies fix the quick chip and base filter inside the view filter lambda. A
            // later change needs another ApplyFilter call.
            var q = _quick;
            // DeferRefresh groups the filter and sort changes into a single view refresh when the
            // using block ends.
            using (view.DeferRefresh())
            {
                view.Filter = o => o is RowVm v && f(v) && q switch
                {
                    Quick.Threat => v.Risky,
                    Quick.Open => v.R.Open,
                    Quick.Blocked => v.Blocked,
                    Quick.New => v.R.NewProgram,
                    Quick.Unsigned => v.Unsigned,
                    _ => true,
                };
                var sd = view.SortDescriptions;
                sd.Clear();
                switch (_sort.SelectedIndex)
                {
                    case 1: sd.Add(new SortDescription("FirstTicks", ListSortDirection.Descending)); break;
                    case 2: sd.Add(new SortDescription("Program", ListSortDirection.Ascending)); break;
                    case 3: sd.Add(new SortDescription("Ip", ListSortDirection.Ascending)); break;
                    case 4: sd.Add(new SortDescription("Count", ListSortDirection.Descending)); break;
                    case 5: sd.Add(new SortDescription("Domain", ListSortDirection.Ascending)); break;
                    case SortSpeedDesc: sd.Add(new SortDescription("SpeedDesc", ListSortDirection.Descending)); break;
                    case SortSpeedAsc: sd.Add(new SortDescription("SpeedAsc", ListSortDirection.Ascending)); break;
                    // If no header has been clicked yet, SortByHeader drops through to the default
                    // time-ascending sort.
                    case SortByHeader when _headPath != null: sd.Add(new SortDescription(_headPath, _headDir)); break;
                    default: sd.Add(new SortDescription("FirstTicks", ListSortDirection.Ascending)); break;
                }
            }
            // Passes whether the first-launch learning window is still active.
            UpdateStatus(DateTime.Now < _learnUntil);
        }

        /// <summary>Column header click: sort by it, a second click on the same column reverses.</summary>
        private void SortByColumn(string path)
        {
            // A second click on the same ascending column flips it to descending, and any other
            // click starts ascending. For example, clicking Program three times gives ascending,
            // then descending, then ascending again.
            _headDir = _headPath == path && _headDir == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending;
            _headPath = path;
            _headSorting = true;
            try
            {
                // Setting an index that is already selected raises no SelectionChanged, so
                // ApplyFilter is called directly. Otherwise the index change triggers it, and
                // `_headSorting` keeps `_headPath` alive through that handler.
                if (_sort.SelectedIndex == SortByHeader) ApplyFilter();
                else _sort.SelectedIndex = SortByHeader;
            }
            finally { _headSorting = false; }
        }

        private void ScrollToEnd()
        {
            // Items follows the view's filter and sort, so this scrolls to the last visible row in
            // the current order.
            if (_list.Items.Count > 0) _list.ScrollIntoView(_list.Items[_list.Items.Count - 1]);
        }

        /// <summary>Opens (or reuses) the detail window for one row.</summary>
        private void ShowDetails(RowVm vm)
        {
            // Set before the window check, so a reused window switches to the new row.
            _detailVm = vm;
            if (_detailWin == null)
            {
                _detail = new StackPanel { Margin = new Thickness(18) };
                _detailWin = new Window
                {
                    Title = L("Chi tiết kết nối", "Connection details"), Width = 780, Height = 760,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Content = new ScrollViewer { Content = _detail, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
                };
                // The detail window gets an owner and icon only when the panel is hosted in a
                // window.
                if (Host is { } h) { _detailWin.Owner = h; _detailWin.Icon = h.Icon; }
                _detailWin.SetResourceReference(Window.BackgroundProperty, "WindowBgBrush");
                // Clearing both fields on close makes the next ShowDetails create a new window,
                // not use a closed one.
                _detailWin.Closed += (_, _) => { _detailWin = null; _detailVm = null; };
                _detailWin.Show();
            }
            // Runs for both a newly created and a reused window.
            ShowDetail();
            _detailWin?.Activate();
        }

        /// <summary>Same program on both records (names compare ignoring case, as the per-program totals do).</summary>
        private static bool SameProgram(NetRecord a, NetRecord b)
            => string.Equals(a.Program, b.Program, StringComparison.OrdinalIgnoreCase);

        private void OpenUrl(string url)
        {
            // ShellLaunch.Open reports failure by returning false, which is shown to the user as a
            // warning with the URL.
            if (!ShellLaunch.Open(url)) Warn(L("Không mở được: ", "Couldn't open: ") + url);
        }

        /// <summary>
        /// Async void, so it returns at the first await. The success message or warning appears
        /// once the clipboard attempt finishes.
        /// </summary>
        private async void CopyText(string text)
        {
            if (await SafeClipboard.TrySetTextAsync(text)) Flash(L("Đã copy: ", "Copied: ") + text);
            else Warn(L("Không copy được vào bộ nhớ tạm.", "Couldn't copy to the clipboard."));
        }

        /// <summary>Detail-window buttons act on that row's IP / range, whatever the selection.</summary>
        private void BlockIp(RowVm vm) => BlockRange(vm, vm.Ip);

        private void BlockRange(RowVm vm, string key)
        {
            // Blocking needs administrator rights. When EnsureAdmin fails, nothing further
            // happens.
            if (!EnsureAdmin()) return;
            // A key that ParseTarget cannot read as an IP or range is dropped silently. Otherwise
            // the single target goes to ConfirmAndBlock together with an empty second list.
            if (NetMonitorLogic.ParseTarget(key) is { } t) ConfirmAndBlock(new List<NetBlockTarget> { t }, new List<string>());
        }
    }
}
