/*
 * Builds a modal WPF dialog that lists installed Plug and Play devices, either as a tree modeled
 * on Windows Device Manager and grouped by category, or as a flat grid that allows multiple
 * selection, so the user can block or unblock driver updates per device. The caller supplies the
 * device list and two async callbacks that do the actual block and unblock. The window only awaits
 * those callbacks, sets each device's IsBlocked flag after a callback succeeds, and redraws its
 * views. Every search, category or toggle change runs through ApplyFilter, which narrows the Row
 * wrappers and feeds the same result to both the grid and a freshly rebuilt tree. A shared _busy
 * flag keeps scanning and toggling from overlapping, and the static ShowDialogOn scans first,
 * wires admin-checked callbacks and reports afterwards whether anything changed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using SysInfoWpf.Controls;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Ai;

namespace SysInfoWpf.Views;

/// <summary>
/// Fluent Windows–style Device Manager & Driver Block management dialog.
/// Matches Windows Device Manager layout — a left-aligned tree/list containing all installed hardware
/// with classifications (Monitors, Network, Sound, Display), showing device icons, hardware IDs,
/// and providing inline Block/Unblock buttons, right-click context actions (Properties, Copy ID, etc).
/// </summary>
public sealed class DriverDevicePickerWindow : Window
{
    /// <summary>
    /// The constructor stores the caller's list reference, not a copy, and ScanAsync clears and
    /// refills that same list in place, so Devices and the caller both see the latest scan and the
    /// latest IsBlocked flags.
    /// </summary>
    private readonly List<PnpDeviceItem> _all;
    /// <summary>
    /// Block and unblock actions injected by the caller; they may throw, and the toggle methods
    /// catch the exception and show its message in an alert.
    /// </summary>
    private readonly Func<PnpDeviceItem, Task> _block;
    private readonly Func<PnpDeviceItem, Task> _unblock;

    private readonly TextBox _search;
    private readonly ComboBox _category;
    private readonly CheckBox _chkHideSystem;
    private readonly RadioButton _rbTreeMode;
    private readonly RadioButton _rbListMode;
    private readonly Button _scan;
    private readonly TextBlock _status;
    private readonly TreeView _tree;
    private readonly ListView _list;
    private readonly TextBlock _empty;
    /// <summary>
    /// One Row wrapper per entry in _all, in the same order, rebuilt by BuildRows after each scan;
    /// ApplyFilter filters these rows, so a device only appears once its Row exists.
    /// </summary>
    private readonly List<Row> _rows = new();

    /// <summary>
    /// Set while a scan or a toggle is running; ScanAsync, ToggleSingleDeviceAsync and
    /// ToggleSelectedRowsAsync each return early while it is set, and each clears it in a finally
    /// block.
    /// </summary>
    private bool _busy;
    private bool _startInTreeMode;

    /// <summary>
    /// The first lambda gives the helper a key string per row (hardware ID and name joined by '|'),
    /// and the second gives the text built by SemanticRank.Text from name, manufacturer and class
    /// display.
    /// </summary>
    private readonly AiListAssist<Row> _ai = new("driver.devices", r => r.Device.HardwareId + "|" + r.Device.Name,
        r => Services.AiSearch.SemanticRank.Text(r.Device.Name, r.Device.Manufacturer, r.Device.DeviceClassDisplay));

    public DriverDevicePickerWindow(Window owner, List<PnpDeviceItem> devices,
        Func<PnpDeviceItem, Task> blockAsync, Func<PnpDeviceItem, Task> unblockAsync, bool startInDeviceManagerMode = true)
    {
        Owner = owner;
        // A null device list is replaced with an empty one, which makes the Loaded handler start a
        // scan instead of showing nothing.
        _all = devices ?? new List<PnpDeviceItem>();
        _block = blockAsync;
        _unblock = unblockAsync;
        // Read only when the two radio buttons are created, to decide which of them starts
        // checked.
        _startInTreeMode = startInDeviceManagerMode;

        Title = "EVVOVO — Trình quản lý thiết bị & Chặn cập nhật Driver (Device Manager)";
        Width = 1020; Height = 680; MinWidth = 780; MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // The application font is applied only when the resource exists; otherwise the window
        // keeps its default font.
        if (Application.Current?.TryFindResource("UiFont") is FontFamily ui) FontFamily = ui;

        // ── Content panel ──
        var content = new DockPanel { Margin = new Thickness(18, 6, 18, 14) };

        // --- Toolbar & Controls (top) ---
        var toolbar = new Border
        {
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0, 0, 0, 10),
        };
        // SetResourceReference keeps the brush tied to the resource key, so a theme swap that
        // replaces the brush updates the toolbar without rebuilding it.
        toolbar.SetResourceReference(Border.BackgroundProperty, "Surface2Brush");
        toolbar.SetResourceReference(Border.BorderBrushProperty, "LineBrush");

        var controlsBar = new StackPanel();

        // Row 1: Tree / List toggle view
        var viewRow = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };

        // System tool shortcut
        var openDm = new Button { Content = "Mở Device Manager của Windows (devmgmt.msc)", Padding = new Thickness(12, 5, 12, 5), VerticalAlignment = VerticalAlignment.Center };
        if (Application.Current?.TryFindResource("BtnSoft") is Style soft) openDm.Style = soft;
        openDm.Click += (_, _) =>
        {
            // An .msc file is not an executable, so it has to be launched through the shell
            // association; any launch failure is turned into a warning dialog instead of escaping
            // the click handler.
            try { Process.Start(new ProcessStartInfo("devmgmt.msc") { UseShellExecute = true }); }
            catch (Exception ex) { AppDialog.Show(this, L("Không mở được Trình quản lý thiết bị của Windows: ", "Could not open Windows Device Manager: ") + Diag.UserReason(ex), "Driver", MessageBoxButton.OK, MessageBoxImage.Warning); }
        };
        // The button is docked right and added before the radio panel, so the radio panel, as the
        // last child, fills the remaining width.
        DockPanel.SetDock(openDm, Dock.Right);
        viewRow.Children.Add(openDm);

        var radioStack = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        var modeLabel = new TextBlock { Text = "Chế độ hiển thị:", FontWeight = FontWeights.Bold, FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
        modeLabel.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");

        _rbTreeMode = new RadioButton { Content = "🌳 Giả lập Device Manager (Cây phân cấp thiết bị)", IsChecked = _startInTreeMode, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 16, 0), VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.Hand };
        _rbListMode = new RadioButton { Content = "📋 Xem theo bảng danh sách phẳng (List View)", IsChecked = !_startInTreeMode, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 16, 0), VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.Hand };
        _chkHideSystem = new CheckBox { Content = "Ẩn nhánh Thiết bị hệ thống cơ bản (chỉ hiện GPU, Audio, Mạng, Ngoại vi...)", IsChecked = false, VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.Hand };

        // Both radios share a parent and therefore one group, so checking one unchecks the other;
        // SwitchViewMode reads only the tree radio's state. The handlers are attached after
        // IsChecked was set, so they do not fire during construction.
        _rbTreeMode.Checked += (_, _) => SwitchViewMode();
        _rbListMode.Checked += (_, _) => SwitchViewMode();
        // Click fires after the check state has flipped, so ApplyFilter reads the new value.
        _chkHideSystem.Click += (_, _) => ApplyFilter();

        radioStack.Children.Add(modeLabel);
        radioStack.Children.Add(_rbTreeMode);
        radioStack.Children.Add(_rbListMode);
        radioStack.Children.Add(_chkHideSystem);
        viewRow.Children.Add(radioStack);
        controlsBar.Children.Add(viewRow);

        // Row 2: Search, Filter, Scan
        var searchRow = new Grid();
        // The search box takes all remaining width in the star column, while the category box and
        // the scan button size to their content.
        searchRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        searchRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        searchRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        _search = new TextBox { Height = 34, Padding = new Thickness(10, 6, 10, 6), FontSize = 12.5, VerticalContentAlignment = VerticalAlignment.Center, ToolTip = "Nhập tên thiết bị (VD: NVIDIA, Realtek, Intel Wi-Fi, Touchpad) hoặc mã Hardware ID để lọc nhanh" };
        // Every keystroke reruns the whole filter, including a full rebuild of the tree.
        _search.TextChanged += (_, _) => ApplyFilter();

        _category = new ComboBox { Height = 34, Margin = new Thickness(8, 0, 0, 0), MinWidth = 210, SelectedIndex = 0, VerticalContentAlignment = VerticalAlignment.Center };
        // The order of these entries is significant: ApplyFilter maps SelectedIndex 1–7 to fixed
        // device classes and 0 to no filter, so reordering or inserting an entry requires changing
        // those index checks too.
        foreach (var cat in new[] { "Tất cả nhóm thiết bị", "Card màn hình (Display / GPU)", "Âm thanh (Sound & Audio)", "Mạng & Wi-Fi (Network)", "Touchpad, Chuột & Bàn phím", "Bluetooth & Không dây", "Camera & Bảo mật vân tay", "Chỉ hiện thiết bị ĐANG CHẶN" })
            _category.Items.Add(cat);
        // Index 0 is applied again now that the items exist, and before SelectionChanged is
        // attached, so this selection does not trigger a filter pass.
        _category.SelectedIndex = 0;
        _category.SelectionChanged += (_, _) => ApplyFilter();

        _scan = new Button { Content = "Quét lại thiết bị", Height = 34, MinWidth = 120, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(14, 6, 14, 6) };
        if (Application.Current?.TryFindResource("BtnMain") is Style btnMain) _scan.Style = btnMain;
        // ScanAsync handles its own exceptions, so awaiting it inside an async void handler does
        // not surface errors to the dispatcher.
        _scan.Click += async (_, _) => await ScanAsync();

        Grid.SetColumn(_category, 1);
        Grid.SetColumn(_scan, 2);

        searchRow.Children.Add(_search);
        searchRow.Children.Add(_category);
        searchRow.Children.Add(_scan);
        controlsBar.Children.Add(searchRow);

        toolbar.Child = controlsBar;
        DockPanel.SetDock(toolbar, Dock.Top);
        content.Children.Add(toolbar);

        // --- Inline actions & Status Bar (Bottom) ---
        var bottomBar = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };

        var btnBlock = new Button { Content = "Chặn / Bỏ chặn thiết bị đang chọn", MinHeight = 36, Padding = new Thickness(18, 6, 18, 6), Margin = new Thickness(8, 0, 0, 0) };
        if (Application.Current?.TryFindResource("BtnMain") is Style toggleSty) btnBlock.Style = toggleSty;
        // The bottom button follows the current view: one tree device in tree mode, every selected
        // row in list mode.
        btnBlock.Click += async (_, _) => await ToggleActiveSelectionAsync();

        var btnCopyId = new Button { Content = "Chép Hardware ID", MinHeight = 36, Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(8, 0, 0, 0) };
        if (Application.Current?.TryFindResource("BtnSoft") is Style copySty) btnCopyId.Style = copySty;
        btnCopyId.Click += (_, _) => CopyActiveHardwareId();

        var btnProps = new Button { Content = "Chi tiết Driver", MinHeight = 36, Padding = new Thickness(14, 6, 14, 6) };
        if (Application.Current?.TryFindResource("BtnSoft") is Style propSty) btnProps.Style = propSty;
        btnProps.Click += (_, _) => ShowActiveDeviceProperties();

        // The children are added as properties, copy, then block, so the block button ends up
        // rightmost.
        var buttonStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        buttonStack.Children.Add(btnProps);
        buttonStack.Children.Add(btnCopyId);
        buttonStack.Children.Add(btnBlock);
        DockPanel.SetDock(buttonStack, Dock.Right);
        bottomBar.Children.Add(buttonStack);

        _status = new TextBlock { FontSize = 12.5, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        _status.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
        // Added last, so the status text fills the width left of the buttons and is cut with an
        // ellipsis when too long.
        bottomBar.Children.Add(_status);

        DockPanel.SetDock(bottomBar, Dock.Bottom);
        content.Children.Add(bottomBar);

        // ── Main list/tree container ──
        var mainBorder = new Border
        {
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            ClipToBounds = true
        };
        mainBorder.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        mainBorder.SetResourceReference(Border.BorderBrushProperty, "LineBrush");

        // 1. Tree View (Device Manager Mode)
        _tree = new TreeView
        {
            BorderThickness = new Thickness(0),
            Background = System.Windows.Media.Brushes.Transparent,
            Padding = new Thickness(8, 8, 8, 8)
        };
        _tree.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        ScrollViewer.SetHorizontalScrollBarVisibility(_tree, ScrollBarVisibility.Auto);

        // 2. List View (Flat List Mode)
        var gridView = new GridView { AllowsColumnReorder = true };

        // Status text and colour come from Row.StatusText and Row.StatusBrush through the cell
        // template.
        gridView.Columns.Add(new GridViewColumn
        {
            Header = "Trạng thái",
            Width = 125,
            CellTemplate = BuildStatusCellTemplate()
        });

        gridView.Columns.Add(new GridViewColumn
        {
            Header = "Tên thiết bị phần cứng",
            Width = 300,
            CellTemplate = BuildNameCellTemplate()
        });

        // DisplayMemberBinding paths are plain strings that must match Row property names;
        // renaming a Row property leaves the column blank without a compile error.
        gridView.Columns.Add(new GridViewColumn
        {
            Header = "Nhóm",
            Width = 155,
            DisplayMemberBinding = new Binding("ClassDisplay")
        });

        gridView.Columns.Add(new GridViewColumn
        {
            Header = "Hãng & Phiên bản Driver",
            Width = 200,
            DisplayMemberBinding = new Binding("DriverInfo")
        });

        gridView.Columns.Add(new GridViewColumn
        {
            Header = "Mã Hardware ID",
            Width = 220,
            DisplayMemberBinding = new Binding("HardwareId")
        });

        // Extended selection is what lets ToggleSelectedRowsAsync act on several rows at once; the
        // list starts collapsed and SwitchViewMode in the Loaded handler sets the real visibility.
        _list = new ListView
        {
            View = gridView,
            SelectionMode = SelectionMode.Extended,
            BorderThickness = new Thickness(0),
            Background = System.Windows.Media.Brushes.Transparent,
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
            Visibility = Visibility.Collapsed
        };
        _list.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Auto);
        // Only the visible rows get containers, which keeps a long device list cheap to scroll and
        // to refill.
        VirtualizingPanel.SetIsVirtualizing(_list, true);

        // Shared ContextMenu for both views
        var sharedCtx = BuildSharedContextMenu();
        // A single menu instance serves both views; its Opened handler asks
        // GetPrimarySelectedDevice, which looks at whichever view is active.
        _tree.ContextMenu = sharedCtx;
        _list.ContextMenu = sharedCtx;

        // Preview right-click selection in ListView
        _list.PreviewMouseRightButtonDown += (_, e) =>
        {
            // Makes the row under the pointer the selection before the menu opens; if that row is
            // already selected, a multi-row selection is left intact so the menu can act on all of
            // it.
            if (e.OriginalSource is DependencyObject d && FindAncestor<ListViewItem>(d) is ListViewItem lvi)
            {
                if (!lvi.IsSelected) { _list.SelectedItems.Clear(); lvi.IsSelected = true; }
                lvi.Focus();
            }
        };

        // Mouse Double Click on List to toggle block
        _list.MouseDoubleClick += async (_, e) =>
        {
            // Only a double-click that lands on a row toggles; clicks on headers or empty space
            // are ignored, and the toggle covers every selected row.
            if (e.OriginalSource is DependencyObject d && FindAncestor<ListViewItem>(d) is ListViewItem)
            {
                await ToggleSelectedRowsAsync();
            }
        };

        // Preview right-click selection in TreeView
        _tree.PreviewMouseRightButtonDown += (_, e) =>
        {
            // Selecting the node under the pointer before the menu opens makes the shared menu act
            // on the node that was right-clicked rather than on an earlier selection.
            if (e.OriginalSource is DependencyObject d && FindAncestor<TreeViewItem>(d) is TreeViewItem tvi)
            {
                tvi.IsSelected = true;
                tvi.Focus();
            }
        };

        // Empty search state
        _empty = new TextBlock
        {
            Text = "Không tìm thấy thiết bị nào khớp bộ lọc. Hãy thử đổi từ khóa hoặc bấm 'Quét lại thiết bị'.",
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 13,
            Visibility = Visibility.Collapsed
        };
        _empty.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");

        // All three children share one grid cell, and visibility decides what shows; _empty is
        // added last, so it draws over an empty tree or list.
        var viewGrid = new Grid();
        viewGrid.Children.Add(_tree);
        viewGrid.Children.Add(_list);
        viewGrid.Children.Add(_empty);

        mainBorder.Child = viewGrid;
        content.Children.Add(mainBorder);

        Content = content;

        FluentShell.Apply(this, "\uE72E", "Trình quản lý thiết bị & Chặn cập nhật Driver (Device Manager)",
            "Bấm trực tiếp nút trên dòng, nhấp đúp hoặc Chuột phải vào thiết bị để Chặn / Mở khóa cập nhật driver tức thì.", true, true, "AccentBrush");

        Loaded += async (_, _) =>
        {
            // Visibility is set first, then the data is loaded: with no devices passed in a scan
            // runs; otherwise rows must be built before ApplyFilter, because the filter reads
            // _rows.
            SwitchViewMode();
            _search.Focus();
            if (_all.Count == 0) await ScanAsync();
            else { BuildRows(); ApplyFilter(); }
        };
    }

    /// <summary>Devices that finished installed-device scan (includes Blocked flag after toggles).</summary>
    public List<PnpDeviceItem> Devices => _all;

    // ══════════════════════════════════════════════════════════════════════════════════════════
    //  TEMPLATES & Layout builders
    // ══════════════════════════════════════════════════════════════════════════════════════════

    private static DataTemplate BuildNameCellTemplate()
    {
        // Builds the grid's name cell in code as a horizontal panel holding an 18-pixel icon bound
        // to Row.Icon and semibold text bound to Row.Name.
        var template = new DataTemplate();
        var panelFactory = new FrameworkElementFactory(typeof(StackPanel));
        panelFactory.SetValue(StackPanel.OrientationProperty, System.Windows.Controls.Orientation.Horizontal);
        panelFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 3, 2, 3));

        var imgFactory = new FrameworkElementFactory(typeof(System.Windows.Controls.Image));
        imgFactory.SetValue(FrameworkElement.WidthProperty, 18.0);
        imgFactory.SetValue(FrameworkElement.HeightProperty, 18.0);
        imgFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0));
        imgFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        imgFactory.SetBinding(System.Windows.Controls.Image.SourceProperty, new Binding("Icon"));
        panelFactory.AppendChild(imgFactory);

        var textFactory = new FrameworkElementFactory(typeof(TextBlock));
        textFactory.SetBinding(TextBlock.TextProperty, new Binding("Name"));
        textFactory.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        textFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        panelFactory.AppendChild(textFactory);

        template.VisualTree = panelFactory;
        return template;
    }

    private static DataTemplate BuildStatusCellTemplate()
    {
        var template = new DataTemplate();
        // A single bold text element whose text and foreground both bind to the row, so
        // Row.Refresh recolours it after a toggle.
        var textFactory = new FrameworkElementFactory(typeof(TextBlock));
        textFactory.SetBinding(TextBlock.TextProperty, new Binding("StatusText"));
        textFactory.SetBinding(TextBlock.ForegroundProperty, new Binding("StatusBrush"));
        textFactory.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
        textFactory.SetValue(TextBlock.FontSizeProperty, 11.5);
        textFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);

        template.VisualTree = textFactory;
        return template;
    }

    private ContextMenu BuildSharedContextMenu()
    {
        // The menu items are created once; the Opened handler below rewrites their state on every
        // opening.
        var ctx = new ContextMenu();

        var miToggle = new MenuItem { Header = "🛑 Chặn cập nhật driver cho thiết bị này", FontWeight = FontWeights.SemiBold };
        var miProps = new MenuItem { Header = "🔎 Xem thuộc tính chi tiết Driver (Properties)..." };
        var miCopyId = new MenuItem { Header = "📋 Sao chép mã Hardware ID" };
        var miCopyAllIds = new MenuItem { Header = "📋 Sao chép toàn bộ danh sách Hardware IDs" };

        miToggle.Click += async (_, _) => await ToggleActiveSelectionAsync();
        miProps.Click += (_, _) => ShowActiveDeviceProperties();
        miCopyId.Click += (_, _) => CopyActiveHardwareId();
        // Copies every hardware ID of the selected device, one per line; it does nothing when the
        // device has no ID list, and a clipboard exception is swallowed, leaving the status text
        // unchanged.
        miCopyAllIds.Click += (_, _) =>
        {
            var dev = GetPrimarySelectedDevice();
            if (dev != null && dev.AllHardwareIds != null && dev.AllHardwareIds.Count > 0)
            {
                try
                {
                    System.Windows.Clipboard.SetText(string.Join(Environment.NewLine, dev.AllHardwareIds));
                    _status.Text = $"Đã sao chép {dev.AllHardwareIds.Count} mã Hardware ID của {dev.Name}.";
                }
                catch { }
            }
        };

        ctx.Items.Add(miToggle);
        ctx.Items.Add(new Separator());
        ctx.Items.Add(miProps);
        ctx.Items.Add(miCopyId);
        ctx.Items.Add(miCopyAllIds);

        // The state is recomputed on each opening because the selection may have changed since the
        // last one; with nothing selected, all four items are disabled and the first shows a
        // prompt.
        ctx.Opened += (_, _) =>
        {
            var dev = GetPrimarySelectedDevice();
            if (dev == null)
            {
                miToggle.Header = "Hãy bấm chọn một thiết bị phần cứng";
                miToggle.IsEnabled = miProps.IsEnabled = miCopyId.IsEnabled = miCopyAllIds.IsEnabled = false;
                return;
            }

            miToggle.IsEnabled = miProps.IsEnabled = miCopyId.IsEnabled = miCopyAllIds.IsEnabled = true;
            // The header names the device and offers the opposite of its current state, so a
            // blocked device offers unblocking.
            miToggle.Header = dev.IsBlocked
                ? "✅ Mở khóa cập nhật driver cho: " + dev.Name
                : "🛑 Chặn cập nhật driver cho: " + dev.Name;
        };

        return ctx;
    }

    private void SwitchViewMode()
    {
        // Guards against being called before both views exist; the two views are never visible
        // together.
        if (_tree == null || _list == null) return;
        bool isTree = _rbTreeMode.IsChecked == true;
        _tree.Visibility = isTree ? Visibility.Visible : Visibility.Collapsed;
        _list.Visibility = isTree ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Walks up from d until an element of type T is found, preferring the visual parent and
    /// falling back to the logical parent; it returns d itself if it already is a T, and null once
    /// the top is reached without a match.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? d) where T : DependencyObject
    {
        while (d != null && d is not T)
        {
            d = System.Windows.Media.VisualTreeHelper.GetParent(d) ?? LogicalTreeHelper.GetParent(d);
        }
        return d as T;
    }

    /// <summary>Gets the primary selected device regardless of view mode.</summary>
    private PnpDeviceItem? GetPrimarySelectedDevice()
    {
        // In tree mode only device nodes carry a PnpDeviceItem in Tag; the root and category nodes
        // have no Tag, so selecting them yields null. In list mode the first selected row counts
        // as primary.
        if (_rbTreeMode.IsChecked == true)
        {
            if (_tree.SelectedItem is TreeViewItem tvi && tvi.Tag is PnpDeviceItem d)
                return d;
            return null;
        }
        return (_list.SelectedItem as Row)?.Device;
    }

    /// <summary>Returns the rows selected in the list view.</summary>
    private List<Row> SelectedRows()
    {
        // The cast holds because the list's ItemsSource is only ever set to Row sequences in
        // ApplyFilter.
        return _list.SelectedItems.Cast<Row>().ToList();
    }

    /// <summary>
    /// A binding adapter over PnpDeviceItem whose properties are all computed from Device on every
    /// read; after IsBlocked changes, Refresh raises PropertyChanged with a null name, which WPF
    /// treats as every property changing, so bound cells re-read their values.
    /// </summary>
    private sealed class Row : INotifyPropertyChanged
    {
        public PnpDeviceItem Device { get; }
        public Row(PnpDeviceItem d) => Device = d;
        public string Name => Device.Name;
        public string ClassDisplay => Device.DeviceClassDisplay;
        public string Manufacturer => !string.IsNullOrWhiteSpace(Device.Manufacturer) ? Device.Manufacturer : "—";
        /// <summary>
        /// Example: manufacturer "Maker" and version "1.2" give "Maker · v1.2"; a blank version
        /// gives just "Maker"; a blank manufacturer with no version gives "—".
        /// </summary>
        public string DriverInfo => !string.IsNullOrWhiteSpace(Device.DriverVersion)
            ? Manufacturer + " · v" + Device.DriverVersion
            : Manufacturer;
        public string HardwareId => Device.HardwareId;
        public System.Windows.Media.ImageSource? Icon => Icons.Get(Device.IconKey);
        public bool IsBlocked => Device.IsBlocked;

        public string StatusText => Device.IsBlocked ? "ĐÃ CHẶN UPDATE" : "Đang mở";
        /// <summary>
        /// Red for blocked and green otherwise, matching the colours used for the tree's status
        /// badges.
        /// </summary>
        public System.Windows.Media.Brush StatusBrush => Device.IsBlocked
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68)) // Red
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 185, 129)); // Green

        public string ActionText => Device.IsBlocked ? "Bỏ chặn" : "Chặn update";

        public event PropertyChangedEventHandler? PropertyChanged;
        public void Refresh() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
    }

    private void BuildRows()
    {
        // Replaces every wrapper, so any Row reference held from before a rebuild no longer
        // belongs to _rows.
        _rows.Clear();
        foreach (var d in _all) _rows.Add(new Row(d));
    }

    private async Task ScanAsync()
    {
        // A second scan, or a scan during a toggle, is ignored; the scan button stays disabled
        // until the finally block runs.
        if (_busy) return;
        _busy = true;
        _scan.IsEnabled = false;
        _status.Text = "Đang quét cây thiết bị phần cứng & thông tin chữ ký Driver qua WMI PnP...";
        try
        {
            var devices = await DriverBlockService.ScanInstalledDevicesAsync();
            // Cleared only after the scan returned, so a failed scan keeps the previous list on
            // screen; a null result leaves the list empty.
            _all.Clear();
            if (devices != null) _all.AddRange(devices);
            
            BuildRows();
            ApplyFilter();
        }
        catch (Exception ex)
        {
            // The error goes to the status line rather than a dialog, and the previous rows stay
            // visible.
            _status.Text = L("Lỗi khi quét thiết bị: ", "Could not scan devices: ") + Diag.UserReason(ex);
        }
        finally
        {
            _busy = false;
            _scan.IsEnabled = true;
        }
    }

    private void ApplyFilter()
    {
        // Event handlers such as TextChanged can fire while the constructor is still assigning
        // fields, so the filter does nothing until all of them exist.
        if (_list == null || _tree == null || _category == null || _search == null) return;

        // The query is trimmed and lower-cased once; each field is lower-cased the same way below,
        // which makes the substring match case-insensitive.
        var q = (_search.Text ?? "").Trim().ToLowerInvariant();
        int cat = _category.SelectedIndex;
        bool hideSys = _chkHideSystem.IsChecked == true;

        // Stage 1 — cheap, synchronous substring/category filter.
        var baseline = _rows.Where(r =>
        {
            var dev = r.Device;
            var c = dev.DeviceClass ?? "";

            if (hideSys)
            {
                // The hide toggle removes five system-level classes by exact, case-sensitive class
                // name.
                if (c == "System" || c == "Volume" || c == "VolumeSnapshot" || c == "SoftwareDevice" || c == "Computer")
                    return false;
            }

            // The index maps to classes: 1 Display, 2 Audio, 3 Network, 4 any of Touchpad, Mouse,
            // Keyboard or HIDClass, 5 Bluetooth, 6 Camera or Biometric, and 7 ignores class and
            // keeps only blocked devices; index 0 keeps everything.
            if (cat == 1 && c != "Display") return false;
            if (cat == 2 && c != "Audio") return false;
            if (cat == 3 && c != "Network") return false;
            if (cat == 4 && c != "Touchpad" && c != "Mouse" && c != "Keyboard" && c != "HIDClass") return false;
            if (cat == 5 && c != "Bluetooth") return false;
            if (cat == 6 && c != "Camera" && c != "Biometric") return false;
            if (cat == 7 && !dev.IsBlocked) return false;

            return true;
        });
        // Stage 2 — search (local substring first, then AI semantic rerank on the rest).
        var filtered = _ai.Apply(
            _rows,
            baseline,
            r =>
            {
                var dev = r.Device;
                // An empty query keeps every row that passed stage 1; otherwise a row matches if
                // any of five null-safe fields contains the query, so a partial hardware ID such
                // as "vid_" matches regardless of case.
                if (q.Length == 0) return true;
                if ((dev.Name ?? "").ToLowerInvariant().Contains(q)) return true;
                if ((dev.Manufacturer ?? "").ToLowerInvariant().Contains(q)) return true;
                if ((dev.HardwareId ?? "").ToLowerInvariant().Contains(q)) return true;
                if ((dev.DeviceClassDisplay ?? "").ToLowerInvariant().Contains(q)) return true;
                if ((dev.DriverVersion ?? "").ToLowerInvariant().Contains(q)) return true;
                return false;
            },
            _search.Text,
            () => ApplyFilter());
        // The same result feeds both views, so the list and the tree always show the same set of
        // devices whichever one is visible.
        _list.ItemsSource = filtered;

        // Category folders are fully expanded whenever a search or a specific category is active,
        // so matches are never hidden inside collapsed folders.
        BuildDeviceManagerTree(filtered.Select(r => r.Device).ToList(), expandAll: q.Length > 0 || cat > 0);

        _empty.Visibility = filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // The blocked count covers all scanned devices, not only the filtered ones, so the status
        // line can read, for example, 12/140 shown with 3 blocked overall.
        int blockedCount = _all.Count(d => d.IsBlocked);
        _status.Text = $"Đang hiển thị {filtered.Count}/{_all.Count} thiết bị phần cứng  ·  Đang chặn cập nhật: {blockedCount} thiết bị  ·  Chuột phải hoặc bấm nút để Chặn / Bỏ chặn.";
    }

    // ══════════════════════════════════════════════════════════════════════════════════════════
    //  WINDOWS DEVICE MANAGER TREE REPLICA
    // ══════════════════════════════════════════════════════════════════════════════════════════

    private void BuildDeviceManagerTree(List<PnpDeviceItem> devices, bool expandAll)
    {
        // The tree is rebuilt from scratch on every filter pass, so expansion changes and the tree
        // selection do not survive a search keystroke or a toggle; with no devices the tree stays
        // empty and the empty-state text takes over.
        _tree.Items.Clear();
        if (devices == null || devices.Count == 0) return;

        // Top root node: This PC
        string machineName = Environment.MachineName;

        var rootHeader = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(2, 3, 2, 3) };
        rootHeader.Children.Add(new System.Windows.Controls.Image { Width = 20, Height = 20, Margin = new Thickness(0, 0, 8, 0), Source = Icons.Get("pc") });
        var rootTitle = new TextBlock { Text = $"{machineName} (Máy tính của bạn — {devices.Count} thiết bị)", FontWeight = FontWeights.Bold, FontSize = 13.5, VerticalAlignment = VerticalAlignment.Center };
        rootHeader.Children.Add(rootTitle);
        var pcNode = new TreeViewItem { Header = rootHeader, IsExpanded = true };

        // Category folders (Grouped by DeviceManagerCategory)
        var groups = devices.GroupBy(d => d.DeviceManagerCategory ?? "Other devices")
                            .OrderBy(g => CategorySortOrder(g.Key))
                            .ThenBy(g => g.Key);

        foreach (var grp in groups)
        {
            string catName = grp.Key;
            // The folder icon is taken from the group's first device in input order.
            var firstDev = grp.First();
            int catCount = grp.Count();
            int blockedInCat = grp.Count(d => d.IsBlocked);

            var catHeader = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(2, 3, 2, 3) };
            catHeader.Children.Add(new System.Windows.Controls.Image { Width = 18, Height = 18, Margin = new Thickness(0, 0, 8, 0), Source = Icons.Get(firstDev.IconKey) });
            var catTitle = new TextBlock { Text = $"{catName} ({catCount})", FontWeight = FontWeights.SemiBold, FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
            catHeader.Children.Add(catTitle);

            // The red badge appears only on folders that contain at least one blocked device.
            if (blockedInCat > 0)
            {
                var badgeBorder = new Border { CornerRadius = new CornerRadius(4), Padding = new Thickness(6, 1, 6, 1), Margin = new Thickness(8, 0, 0, 0), Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(40, 239, 68, 68)), VerticalAlignment = VerticalAlignment.Center };
                var badgeText = new TextBlock { Text = $"Đã chặn {blockedInCat}", FontSize = 11, FontWeight = FontWeights.Bold, Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68)) };
                badgeBorder.Child = badgeText;
                catHeader.Children.Add(badgeBorder);
            }

            // A folder opens when expansion is forced, when it holds a blocked device, or when its
            // first device belongs to one of five commonly changed classes; the rest start
            // collapsed.
            bool shouldExpand = expandAll || blockedInCat > 0 ||
                                firstDev.DeviceClass == "Display" ||
                                firstDev.DeviceClass == "Audio" ||
                                firstDev.DeviceClass == "Network" ||
                                firstDev.DeviceClass == "Touchpad" ||
                                firstDev.DeviceClass == "Bluetooth";

            var catNode = new TreeViewItem { Header = catHeader, IsExpanded = shouldExpand };

            // Individual Devices list inside category
            var items = grp.OrderBy(d => d.Name);
            foreach (var dev in items)
            {
                var deviceNode = CreateDeviceTreeNode(dev);
                catNode.Items.Add(deviceNode);
            }

            pcNode.Items.Add(catNode);
        }

        _tree.Items.Add(pcNode);
    }

    /// <summary>
    /// Builds one device row for the tree from the device's state at build time; because the
    /// visuals are not bound, a toggle shows up only after ApplyFilter rebuilds the tree.
    /// </summary>
    private TreeViewItem CreateDeviceTreeNode(PnpDeviceItem dev)
    {
        var grid = new Grid { Margin = new Thickness(2, 2, 6, 2) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // Icon
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // Device Name
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // Status badge
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // Action Button

        var icon = new System.Windows.Controls.Image { Width = 17, Height = 17, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center, Source = Icons.Get(dev.IconKey) };
        Grid.SetColumn(icon, 0);
        grid.Children.Add(icon);

        var namePanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var nameText = new TextBlock
        {
            Text = dev.Name,
            FontWeight = dev.IsBlocked ? FontWeights.Bold : FontWeights.Normal,
            FontSize = 12.8,
            VerticalAlignment = VerticalAlignment.Center
        };
        if (dev.IsBlocked)
            nameText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68));

        namePanel.Children.Add(nameText);

        // Show driver version, or the manufacturer when no version is known
        string driverInfo = !string.IsNullOrWhiteSpace(dev.DriverVersion) ? "  ·  v" + dev.DriverVersion
                          : !string.IsNullOrWhiteSpace(dev.Manufacturer) ? "  ·  " + dev.Manufacturer : "";

        if (!string.IsNullOrEmpty(driverInfo))
        {
            var infoText = new TextBlock
            {
                Text = driverInfo,
                FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 10, 0)
            };
            infoText.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            namePanel.Children.Add(infoText);
        }

        Grid.SetColumn(namePanel, 1);
        grid.Children.Add(namePanel);

        // Status indicator label (Red for blocked, green for unblocked)
        var statusBorder = new Border { CornerRadius = new CornerRadius(4), Padding = new Thickness(7, 2, 7, 2), Margin = new Thickness(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        statusBorder.Background = dev.IsBlocked
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(40, 239, 68, 68)) // Light red bg
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(32, 16, 185, 129)); // Light green bg

        var statusText = new TextBlock
        {
            Text = dev.IsBlocked ? "🛑 ĐÃ CHẶN UPDATE" : "Đang mở",
            FontSize = 11,
            FontWeight = FontWeights.Bold,
            Foreground = dev.IsBlocked
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68))
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 185, 129))
        };
        statusBorder.Child = statusText;
        Grid.SetColumn(statusBorder, 2);
        grid.Children.Add(statusBorder);

        // Call-to-action block/unblock inline button
        var btn = new Button
        {
            Content = dev.IsBlocked ? "Bỏ chặn" : "Chặn driver",
            Padding = new Thickness(10, 3, 10, 3),
            MinHeight = 25,
            FontSize = 11.5,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = Cursors.Hand
        };
        // The softer style marks the unblock action and the main style marks the block action.
        if (Application.Current?.TryFindResource(dev.IsBlocked ? "BtnSoft" : "BtnMain") is Style sty)
            btn.Style = sty;

        // The click acts on this node's device directly, regardless of which node is selected.
        btn.Click += async (_, e) =>
        {
            e.Handled = true; // Stop tree selection change
            await ToggleSingleDeviceAsync(dev);
        };

        Grid.SetColumn(btn, 3);
        grid.Children.Add(btn);

        // Tag is what GetPrimarySelectedDevice reads to map a selected node back to its device.
        var item = new TreeViewItem { Header = grid, Tag = dev, ToolTip = $"{dev.Name}\n{dev.ManufacturerAndDriver}\n{dev.HardwareIdDisplay}\n(Nhấp đúp hoặc Chuột phải để Chặn / Mở khóa cập nhật driver)" };

        // Double-clicking a device node toggles it; marking the event handled keeps the
        // double-click from being handled again further up the tree.
        item.MouseDoubleClick += async (_, e) =>
        {
            e.Handled = true;
            await ToggleSingleDeviceAsync(dev);
        };

        return item;
    }

    /// <summary>
    /// Matches category name prefixes case-insensitively; names with no listed prefix get 20, which
    /// places them after "Human…" (14) and before "System…" (25), so system devices always sort
    /// last.
    /// </summary>
    private static int CategorySortOrder(string cat)
    {
        if (cat.StartsWith("Display", StringComparison.OrdinalIgnoreCase)) return 1;
        if (cat.StartsWith("Sound", StringComparison.OrdinalIgnoreCase)) return 2;
        if (cat.StartsWith("Network", StringComparison.OrdinalIgnoreCase)) return 3;
        if (cat.StartsWith("Mice", StringComparison.OrdinalIgnoreCase)) return 4;
        if (cat.StartsWith("Keyboards", StringComparison.OrdinalIgnoreCase)) return 5;
        if (cat.StartsWith("Bluetooth", StringComparison.OrdinalIgnoreCase)) return 6;
        if (cat.StartsWith("Cameras", StringComparison.OrdinalIgnoreCase)) return 7;
        if (cat.StartsWith("Biometric", StringComparison.OrdinalIgnoreCase)) return 8;
        if (cat.StartsWith("Monitors", StringComparison.OrdinalIgnoreCase)) return 9;
        if (cat.StartsWith("Disk", StringComparison.OrdinalIgnoreCase)) return 10;
        if (cat.StartsWith("Processors", StringComparison.OrdinalIgnoreCase)) return 11;
        if (cat.StartsWith("Batteries", StringComparison.OrdinalIgnoreCase)) return 12;
        if (cat.StartsWith("Universal", StringComparison.OrdinalIgnoreCase)) return 13;
        if (cat.StartsWith("Human", StringComparison.OrdinalIgnoreCase)) return 14;
        if (cat.StartsWith("System", StringComparison.OrdinalIgnoreCase)) return 25;
        return 20;
    }

    // ══════════════════════════════════════════════════════════════════════════════════════════
    //  Actions Handlers
    // ══════════════════════════════════════════════════════════════════════════════════════════

    private async Task ToggleActiveSelectionAsync()
    {
        // Tree mode toggles only the selected device node; list mode toggles every selected row.
        if (_rbTreeMode.IsChecked == true)
        {
            var dev = GetPrimarySelectedDevice();
            if (dev == null)
            {
                _status.Text = "Hãy bấm chọn một thiết bị trong cây Device Manager trước.";
                return;
            }
            await ToggleSingleDeviceAsync(dev);
        }
        else
        {
            await ToggleSelectedRowsAsync();
        }
    }

    private async Task ToggleSingleDeviceAsync(PnpDeviceItem dev)
    {
        // A call while another operation is running is dropped without any message.
        if (_busy || dev == null) return;
        // Without a hardware ID there is nothing to block, so an alert is shown and neither
        // callback runs.
        if (string.IsNullOrWhiteSpace(dev.HardwareId))
        {
            ToolsWindow.ShowFluentAlert(this, "Không có Hardware ID", "Thiết bị ảo", "Thiết bị này không có mã Hardware ID vật lý để chặn.", true);
            return;
        }

        // The action is the opposite of the current flag, which is changed only after the callback
        // finished without throwing.
        bool doBlock = !dev.IsBlocked;
        _busy = true;

        try
        {
            if (doBlock)
                await _block(dev);
            else
                await _unblock(dev);

            dev.IsBlocked = doBlock;
            // Ensure linked collection row synchronization
            var linkedRows = _rows.Where(x => x.Device == dev || string.Equals(x.HardwareId, dev.HardwareId, StringComparison.OrdinalIgnoreCase)).ToList();
            foreach (var r in linkedRows)
            {
                r.Device.IsBlocked = doBlock;
                r.Refresh();
            }

            ApplyFilter();
            _status.Text = doBlock
                ? $"✓ Đã CHẶN cập nhật driver cho: {dev.Name} ({dev.HardwareId})"
                : $"✓ Đã MỞ KHÓA cập nhật driver cho: {dev.Name}";
        }
        catch (Exception ex)
        {
            // On failure the device's flag is left as it was, and the exception message is shown.
            ToolsWindow.ShowFluentAlert(this, "Không thể ghi chính sách chặn Driver", "Cần quyền Administrator", ex.Message, true);
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task ToggleSelectedRowsAsync()
    {
        if (_busy) return;
        var rows = SelectedRows();
        if (rows.Count == 0)
        {
            _status.Text = "Hãy chọn ít nhất 1 thiết bị trong danh sách.";
            return;
        }

        // In a mixed selection blocking wins: with A blocked and B and C open, B and C get blocked
        // and A is left alone; only a selection where every row is blocked gets unblocked.
        bool doBlock = rows.Any(r => !r.IsBlocked);
        var targets = (doBlock ? rows.Where(r => !r.IsBlocked) : rows.Where(r => r.IsBlocked)).Where(r => !string.IsNullOrWhiteSpace(r.HardwareId)).ToList();
        // Rows without a hardware ID are skipped; if none remain, the method returns silently.
        if (targets.Count == 0) return;

        _busy = true;
        try
        {
            // Devices are processed one at a time, and each row's flag changes only after its own
            // callback completes, so an exception stops the loop with earlier rows already
            // switched.
            foreach (var r in targets)
            {
                if (doBlock)
                    await _block(r.Device);
                else
                    await _unblock(r.Device);
                r.Device.IsBlocked = doBlock;
                r.Refresh();
            }
            ApplyFilter();
            _status.Text = doBlock
                ? $"✓ Đã CHẶN cập nhật driver cho {targets.Count} thiết bị."
                : $"✓ Đã MỞ KHÓA cập nhật driver cho {targets.Count} thiết bị.";
        }
        catch (Exception ex)
        {
            ToolsWindow.ShowFluentAlert(this, "Lỗi khi ghi chính sách", "Quyền Administrator", ex.Message, true);
        }
        finally
        {
            _busy = false;
        }
    }

    private void CopyActiveHardwareId()
    {
        var dev = GetPrimarySelectedDevice();
        // Both a missing selection and a blank ID only produce a status hint.
        if (dev == null || string.IsNullOrWhiteSpace(dev.HardwareId))
        {
            _status.Text = "Hãy chọn một thiết bị để sao chép Hardware ID.";
            return;
        }
        try
        {
            System.Windows.Clipboard.SetText(dev.HardwareId);
            _status.Text = "Đã sao chép Hardware ID: " + dev.HardwareId;
        }
        catch { /* clipboard busy */ }
    }

    private void ShowActiveDeviceProperties()
    {
        var dev = GetPrimarySelectedDevice();
        if (dev == null)
        {
            _status.Text = "Hãy chọn một thiết bị để xem thuộc tính chi tiết.";
            return;
        }

        // Joining with a newline and a bullet lets every further ID continue the "  • " prefix
        // placed before the first; with no ID list, only the primary HardwareId is shown.
        string allIds = dev.AllHardwareIds != null && dev.AllHardwareIds.Count > 0
           ? string.Join("\n  • ", dev.AllHardwareIds)
           : dev.HardwareId;

        string details = $"• Tên thiết bị: {dev.Name}\n" +
                         $"• Nhóm phần cứng: {dev.DeviceManagerCategory}\n" +
                         $"• Nhà sản xuất / Cung cấp: {(string.IsNullOrWhiteSpace(dev.Manufacturer) ? "Không rõ" : dev.Manufacturer)}\n" +
                         $"• Phiên bản Driver hiện tại: {(string.IsNullOrWhiteSpace(dev.DriverVersion) ? "Mặc định Windows" : dev.DriverVersion)}\n" +
                         $"• Ngày phát hành Driver: {(string.IsNullOrWhiteSpace(dev.DriverDate) ? "—" : dev.DriverDate)}\n" +
                         $"• Trạng thái hoạt động PnP: {dev.DeviceStatus}\n" +
                         $"• Trạng thái khóa cập nhật: {(dev.IsBlocked ? "ĐANG CHẶN CẬP NHẬT (DenyDeviceIDs = 1, Retroactive = 0)" : "Đang cho phép Windows Update cập nhật")}\n\n" +
                         $"Danh sách mã định danh phần cứng (Hardware IDs):\n  • {allIds}";

        ToolsWindow.ShowFluentAlert(this, "Thuộc tính Thiết bị & Driver (Properties)", dev.Name, details, false);
    }

    /// <summary>
    /// Picks the English text when LanguageManager.IsEnglish is set, otherwise the Vietnamese text.
    /// </summary>
    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    /// <summary>Scans devices behind a wait cursor, then opens the device/driver manager dialog.</summary>
    public static async void ShowDialogOn(Window owner, bool startInTreeMode = true, Action? onChanged = null)
    {
        // The static flag stops a second dialog from starting while one is scanning or open; it is
        // cleared only in the outer finally block.
        if (_opening) return;
        _opening = true;
        try
        {
            List<PnpDeviceItem> devices;
            // The owner's previous cursor is restored even if the scan throws.
            var prev = owner?.Cursor;
            if (owner != null) owner.Cursor = Cursors.Wait;
            try { devices = await DriverBlockService.ScanInstalledDevicesAsync(); }
            finally { if (owner != null) owner.Cursor = prev; }

            // Both callbacks capture this flag and set it only after a write completes, so
            // onChanged runs after the dialog closes only if at least one block or unblock
            // succeeded.
            bool changed = false;
            var win = new DriverDevicePickerWindow(owner!, devices,
                async d =>
                {
                    // Each callback checks for admin rights first and throws if they are missing;
                    // the window's toggle methods catch that exception and show its message, and
                    // Task.Run keeps the write off the UI thread.
                    if (!ElevationService.RequireAdmin())
                        throw new UnauthorizedAccessException("Tính năng này cần quyền Quản trị — bấm nút 'Khởi động lại với quyền Admin' ở banner trên cùng.");
                    await Task.Run(() => DriverBlockService.BlockDeviceHardwareId(d.HardwareId, d.Name, d.DeviceClassDisplay));
                    changed = true;
                },
                async d =>
                {
                    if (!ElevationService.RequireAdmin())
                        throw new UnauthorizedAccessException("Tính năng này cần quyền Quản trị — bấm nút 'Khởi động lại với quyền Admin' ở banner trên cùng.");
                    await Task.Run(() => DriverBlockService.UnblockDeviceHardwareId(d.HardwareId));
                    changed = true;
                }, startInTreeMode);
            // ShowDialog blocks here until the user closes the window, so the changed flag is
            // final when it is read.
            win.ShowDialog();
            if (changed) onChanged?.Invoke();
        }
        catch (Exception ex)
        {
            // Failures from the initial scan or from building the window are shown as a warning
            // instead of escaping this async void method.
            AppDialog.Show(owner, L("Không mở được trình quản lý thiết bị: ", "Could not open the device manager: ") + Diag.UserReason(ex), "Driver", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { _opening = false; }
    }
    /// <summary>
    /// Static, so it is shared by every call to ShowDialogOn.
    /// </summary>
    private static bool _opening;
}
