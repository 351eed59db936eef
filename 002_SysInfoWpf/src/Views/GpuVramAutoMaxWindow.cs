/*
 * Runs a long write-and-verify torture test on the discrete GPU's dedicated memory and shows it
 * live in a single-instance WPF window. ConfirmAndRun shows a warning, then creates or reactivates
 * the window, and StartTest launches a background worker around GpuVramDevice.Run plus a sensor
 * thread that publishes temperature, power, memory-clock and load snapshots. A 100 ms
 * DispatcherTimer drives Tick, which reads the shared GpuVramLive counters, samples bandwidth
 * every 500 ms and repaints the ring, phase text, stat tiles and block map. The worker posts its
 * RunStats to Finish on the UI thread, which drops results from another run, stops the timer and
 * sensors and paints the verdict. The ring, cell map and chart are custom FrameworkElements that
 * look up theme brushes each time they render.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using SysInfoWpf.Services;

namespace SysInfoWpf.Views;

/// <summary>
/// GPU-VRAM-AutoMax — technician torture test for the dedicated memory of the
/// discrete GPU. <see cref="GpuVramDevice"/> allocates nearly all free VRAM and
/// runs compute-shader write / verify passes on it; this window shows the live
/// progress, a per-block map, the bandwidth over time, GPU sensors and the
/// final verdict.
/// </summary>
public sealed class GpuVramAutoMaxWindow : Window
{
    // ── identity ───────────────────────────────────────────────────────────
    private long _luid;
    /// <summary>
    /// Filled once by PickGpu from the constructor; _luid stays 0 when no adapter was picked, and
    /// StartTest refuses to run in that case.
    /// </summary>
    private string _gpuName = "";
    private GpuBurnInCore.GpuVendor _vendor;
    /// <summary>
    /// Dedicated VRAM in bytes as reported by the adapter list; it sizes the cell map and the
    /// subtitle, and 0 makes the map fall back to 64 placeholder cells.
    /// </summary>
    private long _gpuVram;

    // ── live state ─────────────────────────────────────────────────────────
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Progress object for the current run: the worker writes its counters and the UI thread only
    /// reads them. A new one is made by every StartTest, so its reference also identifies the run
    /// that Finish accepts.
    /// </summary>
    private GpuVramLive? _live;
    /// <summary>
    /// Set by Finish; while non-null, RefreshStats takes the allocated size from the final stats
    /// instead of the live counter.
    /// </summary>
    private GpuVramAutoMax.RunStats? _final;
    /// <summary>
    /// Kept so StartTest can refuse to start while a previous worker thread is still alive.
    /// </summary>
    private Thread? _worker;
    /// <summary>
    /// UI-thread flag, true from StartTest until Finish of the same run; it decides whether the
    /// Stop button stops or restarts.
    /// </summary>
    private bool _running;
    private readonly DispatcherTimer _ui;

    /// <summary>
    /// Byte-counter baseline and the time it was taken; Tick turns the growth of BytesMoved between
    /// two chart samples into GB/s.
    /// </summary>
    private long _lastBytes;
    private long _lastTick;
    private long _lastChartTick;

    // ── sensors ────────────────────────────────────────────────────────────
    // Temperature / power come from GpuInfoService, the memory clock only from
    // a clock sensor named "GPU Memory" on this GPU (NVML as NVIDIA fallback),
    // and the load from the 3D engine-utilisation counter.
    private volatile SensorSnap? _sensor;
    /// <summary>
    /// The sensor thread publishes a whole new SensorSnap roughly once a second by swapping the
    /// volatile reference, so RefreshStats always reads one consistent sample.
    /// </summary>
    private Thread? _sensorThread;
    /// <summary>
    /// Loop flag for the sensor thread. Finish and Shutdown clear it; StartSensors sets it again
    /// and reuses a thread that is still alive instead of starting a second one.
    /// </summary>
    private volatile bool _sensorRun;

    /// <summary>
    /// One sample of the four readings; a null field means that reading was unavailable and its
    /// tile shows a dash.
    /// </summary>
    private sealed class SensorSnap
    {
        public double? Temp, Power, MemMhz, Load;
        /// <summary>
        /// Which source ResolveVramLoad picked for Load; it is shown as the load tile's subline.
        /// </summary>
        public GpuVendorTelemetry.Source LoadSrc;
    }

    // ── widgets ────────────────────────────────────────────────────────────
    private readonly TextBlock _title, _sub, _chip;
    private readonly Border _chipBox;
    private readonly VramRing _ring;
    private readonly TextBlock _phase;
    private readonly VramCellMap _map;
    private readonly VramBandwidthChart _chart;
    private readonly Border _verdictBox;
    private readonly TextBlock _verdict, _verdictSum, _verdictWhy;
    private readonly Button _stop, _close;
    /// <summary>
    /// Ten tiles, added to a 5×2 UniformGrid by BuildLayout in exactly this order.
    /// </summary>
    private readonly StatTile _tVram, _tRead, _tWrite, _tRounds, _tErr, _tTime, _tTemp, _tMem, _tPower, _tLoad;

    /// <summary>
    /// Invariant culture keeps a dot as decimal separator in every number shown, whatever the
    /// user's locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // One map cell per 64 MB block, at most 4096 cells.
    private const long BlockBytes = 64L * 1024 * 1024;
    /// <summary>
    /// Caps the map size: with 64 MB blocks, 8 GB of VRAM gives 128 cells and 24 GB gives 384, so
    /// the 4096-cell cap only applies from 256 GB up.
    /// </summary>
    private const long MaxCells = 4096;

    /// <summary>
    /// Returns the English text when LanguageManager is set to English, otherwise the Vietnamese
    /// one; every user-facing string in the window passes through it.
    /// </summary>
    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    // ── lifetime ───────────────────────────────────────────────────────────
    // Single instance; the static field is cleared in Closed.
    private static GpuVramAutoMaxWindow? _open;

    /// <summary>
    /// Public entry point; it always goes through the warning dialog.
    /// </summary>
    public static void Open(Window owner) => ConfirmAndRun(owner);

    /// <summary>
    /// Shows the warning; on Yes opens the window (or re-activates the open one)
    /// and starts the test.
    /// </summary>
    public static void ConfirmAndRun(Window owner)
    {
        // Returns early unless the dialog result is Yes, so declining leaves any open window and
        // its run untouched.
        if (AppDialog.Show(owner,
                L("🔴 NGUY HIỂM — VRAM Auto-Max chiếm GẦN HẾT bộ nhớ đồ họa (VRAM) và ép băng thông bộ nhớ GPU chạy tối đa. Đây là torture test, chỉ dành cho KỸ THUẬT, người dùng thông thường không cần chạy.\n\nTrước khi chạy:\n• Bắt buộc CẮM SẠC.\n• Đặt máy nơi THOÁNG KHÍ, không che quạt / khe tản nhiệt.\n• ĐÓNG game / ứng dụng 3D và LƯU công việc — màn hình có thể giật / đen thoáng qua (TDR, driver tự khởi động lại).\n\nChạy nóng kéo dài có thể làm GIẢM TUỔI THỌ linh kiện. Bấm Dừng để ngắt bất cứ lúc nào.\n\nBấm Đồng ý để chạy ngay.",
                    "🔴 DANGER — VRAM Auto-Max takes NEARLY ALL graphics memory (VRAM) and drives GPU memory bandwidth to the maximum. This is a torture test for TECHNICIANS only; regular users do not need it.\n\nBefore running:\n• Plug in the CHARGER.\n• Place the machine somewhere WELL VENTILATED; do not block fans / vents.\n• CLOSE games / 3D apps and SAVE your work — the screen may briefly stutter / go black (TDR, the driver restarts itself).\n\nRunning hot for a long time can SHORTEN component life. Press Stop to abort at any time.\n\nPress Agree to start now."),
                L("Cảnh báo — VRAM Auto-Max (chỉ kỹ thuật)", "Warning — VRAM Auto-Max (technicians only)"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // Only one window exists at a time: a second call brings the open one forward and restarts
        // the test only if it is idle.
        if (_open != null)
        {
            _open.Activate();
            if (!_open._running) _open.StartTest();
            return;
        }
        // The Closed handler clears the static instance before Shutdown cancels the worker and
        // stops the timer, so the next ConfirmAndRun creates a fresh window.
        var w = new GpuVramAutoMaxWindow { Owner = owner };
        _open = w;
        w.Closed += (_, _) => { _open = null; w.Shutdown(); };
        // Starting on Loaded rather than in the constructor means the widgets already have sizes
        // when the first Tick repaints them.
        w.Loaded += (_, _) => w.StartTest();
        w.Show();
    }

    // ── construction ───────────────────────────────────────────────────────
    private GpuVramAutoMaxWindow()
    {
        // 100 ms interval gives the 10 Hz repaint; the timer is created stopped and only started
        // by StartTest.
        _ui = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };

        _title = new TextBlock { FontSize = 21, FontWeight = FontWeights.Bold };
        _sub = new TextBlock { FontSize = 13, Margin = new Thickness(0, 2, 0, 0), TextWrapping = TextWrapping.Wrap };
        _chip = new TextBlock { FontSize = 12, FontWeight = FontWeights.SemiBold };
        _chipBox = new Border
        {
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(12, 5, 12, 5),
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center,
        };

        _ring = new VramRing { Width = 190, Height = 190 };
        _phase = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 10, 0, 0), FontSize = 12.5, MaxWidth = 230,
        };
        _map = new VramCellMap { Margin = new Thickness(0, 10, 0, 0) };
        _chart = new VramBandwidthChart { Height = 150, Margin = new Thickness(0, 8, 0, 0) };

        _verdictBox = new Border
        {
            CornerRadius = new CornerRadius(8), Padding = new Thickness(18, 14, 18, 14),
            BorderThickness = new Thickness(1.5), Margin = new Thickness(0, 0, 0, 14),
            Visibility = Visibility.Collapsed,
        };
        _verdict = new TextBlock { FontSize = 24, FontWeight = FontWeights.Bold };
        _verdictSum = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0), FontSize = 13.5 };
        _verdictWhy = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0), FontSize = 12.5 };

        _stop = new Button { Padding = new Thickness(18, 7, 18, 7), MinWidth = 120, Margin = new Thickness(8, 0, 0, 0) };
        _close = new Button { Padding = new Thickness(18, 7, 18, 7), MinWidth = 100, Margin = new Thickness(8, 0, 0, 0) };

        Title = L("EVVOVO — Kiểm tra VRAM (Auto-Max)", "EVVOVO — VRAM Test (Auto-Max)");
        Width = 1000; Height = 780;
        MinWidth = 760; MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Resource references rather than fixed brushes, so a theme change recolours the window
        // without rebuilding it.
        SetResourceReference(BackgroundProperty, "WindowBgBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");
        // Falls back to the default WPF font when no UiFont resource is defined.
        if (TryFindResource("UiFont") is FontFamily uiFont) FontFamily = uiFont;
        FontSize = 14;
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;

        // The tiles must exist before BuildLayout runs, because it adds each of them to the stats
        // grid and a null child would throw.
        _tVram = new StatTile(L("VRAM đã chiếm", "VRAM allocated"));
        _tRead = new StatTile(L("Đọc", "Read"));
        _tWrite = new StatTile(L("Ghi", "Write"));
        _tRounds = new StatTile(L("Vòng · lượt", "Rounds · passes"));
        _tErr = new StatTile(L("Lỗi", "Errors"));
        _tTime = new StatTile(L("Thời gian", "Time"));
        _tTemp = new StatTile(L("Nhiệt GPU", "GPU temp"));
        _tMem = new StatTile(L("Xung bộ nhớ", "Memory clock"));
        _tPower = new StatTile(L("Điện năng", "Power"));
        _tLoad = new StatTile(L("Tải GPU", "GPU load"));

        // Builds the whole visual tree once; later updates only change text, brushes and the
        // custom elements' fields.
        Content = BuildLayout();

        // One button serves both roles: Stop while a run is active, Run again afterwards.
        _stop.Click += (_, _) => { if (_running) StopTest(); else StartTest(); };
        _close.Click += (_, _) => Close();
        // Each tick repaints from the live counters; PickGpu then fills in the adapter identity
        // before the window is shown.
        _ui.Tick += (_, _) => Tick();

        // Pick the discrete GPU and fill in its name / VRAM.
        PickGpu();
    }

    // ── layout ─────────────────────────────────────────────────────────────
    private UIElement BuildLayout()
    {
        // Header docked top, footer docked bottom, and a scrolling stack in between holding the
        // verdict banner, the ring and stats row, the map, the chart and the method text.
        var root = new DockPanel();

        var header = new Border
        {
            Padding = new Thickness(22, 16, 22, 16),
            BorderThickness = new Thickness(0, 0, 0, 1),
        };
        header.SetResourceReference(Border.BackgroundProperty, "Surface2Brush");
        header.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        var hg = new Grid();
        // Icon column and chip column size to content; the title column takes the rest, so long
        // adapter names wrap instead of pushing the chip away.
        hg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        hg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        hg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var icon = new Border
        {
            Width = 52, Height = 52, CornerRadius = new CornerRadius(8),
            Margin = new Thickness(0, 0, 14, 0),
            Background = new SolidColorBrush(Color.FromRgb(118, 185, 0)),
            Child = new TextBlock
            {
                Text = "▦", FontSize = 28, Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            },
        };
        hg.Children.Add(icon);

        var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        _title.Text = L("VRAM Auto-Max", "VRAM Auto-Max");
        _sub.SetResourceReference(ForegroundProperty, "TextMutedBrush");
        titles.Children.Add(_title);
        titles.Children.Add(_sub);
        Grid.SetColumn(titles, 1);
        hg.Children.Add(titles);

        // The chip's text and colour change with the run state through SetChip.
        _chipBox.SetResourceReference(BackgroundProperty, "SurfaceBrush");
        _chipBox.SetResourceReference(BorderBrushProperty, "LineBrush");
        _chip.SetResourceReference(ForegroundProperty, "TextMutedBrush");
        _chipBox.Child = _chip;
        Grid.SetColumn(_chipBox, 2);
        hg.Children.Add(_chipBox);

        header.Child = hg;
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var footer = new Border
        {
            Padding = new Thickness(22, 10, 22, 12),
            BorderThickness = new Thickness(0, 1, 0, 0),
        };
        footer.SetResourceReference(BackgroundProperty, "Surface2Brush");
        footer.SetResourceReference(BorderBrushProperty, "LineBrush");
        var fg = new Grid();
        fg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        fg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Static safety reminder shown for the whole life of the window.
        var warn = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
            Text = L("⚠ Torture test cho kỹ thuật: cắm sạc, để thoáng khí, đóng game / app 3D. Màn hình có thể giật thoáng qua. Dừng hoặc đóng cửa sổ là trả lại toàn bộ VRAM.",
                     "⚠ Technician torture test: plug in the charger, keep vents clear, close games / 3D apps. The screen may stutter briefly. Stop or close the window to release all VRAM."),
        };
        warn.SetResourceReference(ForegroundProperty, "WarnBrush");
        fg.Children.Add(warn);
        var btns = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        _close.Content = L("Đóng", "Close");
        btns.Children.Add(_stop);
        btns.Children.Add(_close);
        Grid.SetColumn(btns, 1);
        fg.Children.Add(btns);
        footer.Child = fg;
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        var scroll = new StackPanel { Margin = new Thickness(20, 16, 20, 8) };
        var scroller = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = scroll };
        // Added after header and footer so that, as the DockPanel's last child, the scroller fills
        // the remaining space.
        root.Children.Add(scroller);

        // verdict banner on top (hidden until the run finishes)
        var vb = new StackPanel();
        vb.Children.Add(_verdict);
        vb.Children.Add(_verdictSum);
        vb.Children.Add(_verdictWhy);
        _verdictSum.SetResourceReference(ForegroundProperty, "TextBrush");
        _verdictWhy.SetResourceReference(ForegroundProperty, "TextMutedBrush");
        _verdictBox.Child = vb;
        // First in the scroll stack so the verdict appears at the top; it stays collapsed until
        // Finish shows it.
        scroll.Children.Add(_verdictBox);

        // ring | stats → map → chart → methodology
        var row = new Grid { Margin = new Thickness(0, 0, 0, 14) };
        // Ring card on the left at a fixed 270 px, a 14 px spacer column, and the stats card
        // stretching over the rest.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var ringCell = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Children = { _ring },
        };
        _phase.SetResourceReference(ForegroundProperty, "TextMutedBrush");
        ringCell.Children.Add(_phase);
        // Card adds a bottom margin for stacked cards; inside this row it is reset to 0 because
        // the row already carries the spacing.
        var ringCard = Card(ringCell);
        ringCard.Margin = new Thickness(0);
        ringCard.Width = 270;
        row.Children.Add(ringCard);

        // Five columns by two rows fits the ten tiles exactly.
        var grid = new UniformGrid { Columns = 5, Rows = 2 };
        foreach (var t in new[] { _tVram, _tRead, _tWrite, _tRounds, _tErr, _tTime, _tTemp, _tMem, _tPower, _tLoad })
            grid.Children.Add(t);
        var statsCard = Card(grid);
        statsCard.Margin = new Thickness(0);
        statsCard.Padding = new Thickness(10);
        Grid.SetColumn(statsCard, 2);
        row.Children.Add(statsCard);

        scroll.Children.Add(row);

        var mapCard = new StackPanel();
        // The 64 MB in this heading matches BlockBytes, the block size used to size the map.
        mapCard.Children.Add(Header(L("Bản đồ VRAM — mỗi ô là 1 khối 64 MB", "VRAM map — each cell is one 64 MB block")));
        mapCard.Children.Add(Legend());
        mapCard.Children.Add(_map);
        scroll.Children.Add(Card(mapCard));

        var chartCard = new StackPanel();
        chartCard.Children.Add(Header(L("Băng thông VRAM (GB/s) theo thời gian", "VRAM bandwidth (GB/s) over time")));
        chartCard.Children.Add(_chart);
        scroll.Children.Add(Card(chartCard));

        // Descriptive text only; the run length actually used comes from
        // GpuVramAutoMax.DefaultDuration passed to the worker.
        var method = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(2, 0, 2, 10),
            Text = L("Cách kiểm: compute shader Direct3D 12 chạy NGAY TRÊN GPU — mỗi vòng: ghi mẫu theo địa chỉ → đọc-so rồi ghi đảo bit → đọc-so mẫu đảo; kiểu mẫu xoay vòng băm địa chỉ (seed theo vòng) / bàn cờ / bit chạy. Lỗi được GPU tự đếm, chỉ chép bộ đếm nhỏ về CPU. Mặc định 10 phút rồi tự kết thúc.",
                     "Method: a Direct3D 12 compute shader runs ON THE GPU — each round: write address pattern → verify then write inverted → verify inverted; patterns rotate between address hash (per-round seed) / checkerboard / walking ones. The GPU counts errors itself; only a small counter buffer is copied back to the CPU. Runs 10 minutes by default, then finishes."),
        };
        method.SetResourceReference(ForegroundProperty, "TextMutedBrush");
        scroll.Children.Add(method);

        return root;
    }

    /// <summary>
    /// Shared rounded card style with theme-bound background and border; callers may override the
    /// default margin and padding.
    /// </summary>
    private static Border Card(UIElement child)
    {
        var card = new Border
        {
            CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1),
            Padding = new Thickness(18, 16, 18, 16), Margin = new Thickness(0, 0, 0, 14),
            Child = child,
        };
        card.SetResourceReference(BackgroundProperty, "SurfaceBrush");
        card.SetResourceReference(BorderBrushProperty, "LineBrush");
        return card;
    }

    private static TextBlock Header(string text)
    {
        var h = new TextBlock { Text = text, FontSize = 15, FontWeight = FontWeights.SemiBold };
        h.SetResourceReference(ForegroundProperty, "TextBrush");
        return h;
    }

    /// <summary>
    /// Uses the same resource keys as VramCellMap, so each legend swatch matches the colour of that
    /// state in the map.
    /// </summary>
    private static UIElement Legend()
    {
        var wp = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        static void Add(string key, string text, WrapPanel into)
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 16, 4) };
            var dot = new Border
            {
                Width = 12, Height = 12, CornerRadius = new CornerRadius(3),
                Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center,
            };
            dot.SetResourceReference(BackgroundProperty, key);
            var t = new TextBlock { Text = text, FontSize = 12 };
            t.SetResourceReference(ForegroundProperty, "TextMutedBrush");
            sp.Children.Add(dot);
            sp.Children.Add(t);
            into.Children.Add(sp);
        }
        // Listed in the order of the map's state indices 0 to 5: free, allocated, writing,
        // reading, OK, bad.
        Add(VramCellMap.KeyFree, L("Chưa chiếm", "Not allocated"), wp);
        Add(VramCellMap.KeyAllocated, L("Đã cấp phát", "Allocated"), wp);
        Add(VramCellMap.KeyWriting, L("Đang ghi", "Writing"), wp);
        Add(VramCellMap.KeyReading, L("Đang đọc-so", "Verifying"), wp);
        Add(VramCellMap.KeyOk, L("OK", "OK"), wp);
        Add(VramCellMap.KeyBad, L("Lỗi", "Error"), wp);
        return wp;
    }

    // ── hardware identity ──────────────────────────────────────────────────
    private void PickGpu()
    {
        // Any failure while listing adapters is logged silently and leaves the identity fields at
        // their defaults, which leads to the no-GPU branch below.
        try
        {
            var adapters = GpuStress.ListAdapters();
            // A negative index means no suitable adapter, and the identity fields stay empty.
            int pick = GpuVendorTelemetry.PickVramAdapter(adapters);
            if (pick >= 0)
            {
                var a = adapters[pick];
                _luid = a.Luid;
                _gpuName = a.Name ?? "";
                _gpuVram = a.DedicatedVideoMemory;
                _vendor = GpuVendorTelemetry.VendorFromPciId(a.VendorId);
            }
        }
        catch (Exception ex)
        {
            Diag.Silent("GpuVramAutoMaxWindow.PickGpu", ex);
        }

        // Rounds up to whole 64 MB blocks: 8 GB gives 128 cells, and one byte over 8 GB gives 129;
        // with no VRAM known the map shows 64 placeholder cells.
        _map.TotalCells = _gpuVram > 0
            ? (int)Math.Min(MaxCells, (_gpuVram + BlockBytes - 1) / BlockBytes)
            : 64;

        // Without an adapter the button is disabled, so the window can only explain why nothing
        // runs.
        if (_luid == 0)
        {
            _sub.Text = L("Không tìm thấy card đồ họa RỜI.", "No discrete GPU found.");
            _phase.Text = L("VRAM Auto-Max chỉ dùng cho GPU rời (có VRAM riêng) — iGPU không có VRAM riêng để nạp đầy.",
                            "VRAM Auto-Max is only for discrete GPUs (with dedicated VRAM) — an iGPU has no dedicated VRAM to fill.");
            SetChip(L("Không có card rời", "No discrete GPU"), "ErrBrush");
            _stop.Content = L("Chạy lại", "Run again");
            _stop.IsEnabled = false;
        }
        else
        {
            _sub.Text = L($"{_gpuName} — {Gb(_gpuVram)} VRAM riêng", $"{_gpuName} — {Gb(_gpuVram)} dedicated VRAM");
            SetChip(L("Sẵn sàng", "Ready"), "TextMutedBrush");
            // This label is replaced by Stop as soon as StartTest runs on Loaded.
            _stop.Content = L("Chạy lại", "Run again");
        }
        // With no run yet, _live is null and every tile shows a dash.
        RefreshStats();
    }

    /// <summary>
    /// Binding the brush as a resource reference lets the chip follow theme changes.
    /// </summary>
    private void SetChip(string text, string brushKey)
    {
        _chip.Text = text;
        _chip.SetResourceReference(ForegroundProperty, brushKey);
    }

    // ── run control ────────────────────────────────────────────────────────
    private void StartTest()
    {
        // Ignored while a run is active or when no discrete adapter was found.
        if (_running || _luid == 0) return;
        // A worker from an earlier run has not returned yet: refuse rather than
        // stack two sessions on the same device.
        if (_worker is { IsAlive: true }) return;

        // Resets everything the previous run left: a new GpuVramLive starts a new run, the map is
        // pointed at it, and the ring, chart, verdict and final stats are cleared.
        _running = true;
        _cts = new CancellationTokenSource();
        _live = new GpuVramLive { AdapterName = _gpuName, TotalVramBytes = _gpuVram };
        _map.Live = _live;
        _ring.Done = false; _ring.Fail = false;
        _final = null;
        _chart.Clear();
        // The chart baseline is set to now, so the first bandwidth sample covers the first 500 ms
        // of this run.
        _lastBytes = 0; _lastTick = Environment.TickCount64; _lastChartTick = _lastTick;
        _verdictBox.Visibility = Visibility.Collapsed;
        _stop.Content = L("Dừng", "Stop");
        _stop.IsEnabled = true;
        SetChip(L("Đang chạy", "Running"), "AccentBrush");

        // Token, live object and LUID are copied into locals so the worker never reads fields that
        // a later StartTest replaces.
        var ct = _cts.Token;
        var live = _live;
        long luid = _luid;
        _worker = new Thread(() =>
        {
            GpuVramAutoMax.RunStats st;
            try
            {
                st = GpuVramDevice.Run(luid, GpuVramAutoMax.DefaultDuration, ct, live, false);
            }
            catch (Exception ex)
            {
                Diag.Silent("GpuVramAutoMaxWindow.Run", ex);
                // A throwing run still produces RunStats carrying the error message, so Finish
                // always runs and shows a verdict.
                st = new GpuVramAutoMax.RunStats { Error = ex.Message };
            }
            try
            {
                // BeginInvoke posts Finish to the UI thread without waiting, so the worker thread
                // can end right away.
                Dispatcher.BeginInvoke(new Action(() => Finish(st, live)));
            }
            catch (Exception ex)
            {
                Diag.Silent("GpuVramAutoMaxWindow.Finish", ex);
            }
        })
        { IsBackground = true, Name = "GpuVramAutoMax" };
        // Background thread, so it does not keep the process alive on its own.
        _worker.Start();

        // Sensors and the repaint timer start after the worker; both stop again in Finish.
        StartSensors();
        _ui.Start();
    }

    private void StopTest()
    {
        // Signal only: never join the worker here and never dispose _cts —
        // Finish disposes it once the worker has reported back.
        try { _cts?.Cancel(); } catch (Exception ex) { Diag.Silent("GpuVramAutoMaxWindow.Stop", ex); }
        // The button stays disabled until Finish re-enables it as Run again, after the worker has
        // noticed the cancelled token and returned.
        _stop.IsEnabled = false;
        _stop.Content = L("Đang dừng…", "Stopping…");
    }

    private void Shutdown()
    {
        // Close: signal the worker and stop the timers; _cts is not disposed here.
        try { _cts?.Cancel(); } catch (Exception ex) { Diag.Silent("GpuVramAutoMaxWindow.Shutdown", ex); }
        // Stops the repaint timer; the sensor loop notices the cleared flag within about 100 ms.
        _ui.Stop();
        _sensorRun = false;
    }

    /// <summary>
    /// One place for every exit. <paramref name="live"/> lets a worker that was
    /// superseded (Start → Stop → Start) report into its own epoch instead of
    /// repainting over the next one.
    /// </summary>
    private void Finish(GpuVramAutoMax.RunStats st, GpuVramLive? live)
    {
        // Results from a run other than the current one are dropped, so they cannot repaint over
        // the window's present state.
        if (!ReferenceEquals(live, _live)) return;

        _running = false;
        _final = st;
        _ui.Stop();
        _sensorRun = false;
        // One last repaint from the final counters before the verdict takes over the ring and the
        // phase text.
        Tick();

        var verdict = GpuVramAutoMax.Judge(st);
        // Three-way colour mapping: Fail is red, Pass is green, and any other verdict uses the
        // warning colour.
        string brush = verdict == GpuVramAutoMax.Verdict.Fail ? "ErrBrush"
                     : verdict == GpuVramAutoMax.Verdict.Pass ? "OkBrush" : "WarnBrush";
        _verdict.Text = GpuVramAutoMax.VerdictText(verdict);
        _verdict.SetResourceReference(ForegroundProperty, brush);
        _verdictBox.SetResourceReference(BorderBrushProperty, brush);
        // Banner fill tracks the verdict so it reads at a glance.
        _verdictBox.SetResourceReference(BackgroundProperty,
            verdict == GpuVramAutoMax.Verdict.Fail ? "ErrBgBrush"
            : verdict == GpuVramAutoMax.Verdict.Pass ? "OkBgBrush" : "WarnBgBrush");
        _verdictSum.Text = GpuVramAutoMax.Summary(st);
        var why = GpuVramAutoMax.Reasons(st);
        // Each reason becomes a bullet line; the block is hidden when Reasons returns an empty
        // list.
        _verdictWhy.Text = string.Join("\n", why.Select(x => "• " + x));
        _verdictWhy.Visibility = why.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        _verdictBox.Visibility = Visibility.Visible;

        // Done makes the ring draw a full circle in the verdict colour, and it also makes later
        // Releasing-phase ticks leave the ring alone.
        _ring.Done = true;
        _ring.Fail = verdict == GpuVramAutoMax.Verdict.Fail;
        _ring.Indeterminate = false;
        _ring.Center = GpuVramAutoMax.VerdictText(verdict);
        // Elapsed comes from the returned stats, so the caption shows the real length of a stopped
        // run, for example "stopped · 03:12".
        _ring.Caption = st.StoppedByUser
            ? L($"đã dừng · {Mmss(st.Elapsed)}", $"stopped · {Mmss(st.Elapsed)}")
            : L($"đã xong · {Mmss(st.Elapsed)}", $"finished · {Mmss(st.Elapsed)}");
        _ring.InvalidateVisual();

        SetChip(L("Đã xong — đã trả lại VRAM", "Finished — VRAM released"), brush);
        _phase.Text = st.StoppedByUser
            ? L("Đã dừng — đã trả lại toàn bộ VRAM.", "Stopped — all VRAM released.")
            : L("Đã xong — đã trả lại toàn bộ VRAM.", "Finished — all VRAM released.");

        _stop.Content = L("Chạy lại", "Run again");
        _stop.IsEnabled = true;
        // The worker of this epoch has returned, so _cts can be disposed here.
        try { _cts?.Dispose(); } catch { }
        _cts = null;
    }

    // ── repaint (10 Hz) ────────────────────────────────────────────────────
    private void Tick()
    {
        // Local copy, because StartTest can replace the field; before the first run there is
        // nothing to paint.
        var live = _live;
        if (live == null) return;

        long now = Environment.TickCount64;
        // Interlocked.Read gives an untorn read of the 64-bit counter that the worker keeps
        // updating.
        long bytes = System.Threading.Interlocked.Read(ref live.BytesMoved);
        // Sample the bandwidth chart every 500 ms.
        if (now - _lastChartTick >= 500)
        {
            // Bandwidth uses decimal GB (1e9 bytes): 100e9 bytes moved in 0.5 s gives 100e9 / 0.5
            // / 1e9 = 200 GB/s.
            double dt = (now - _lastChartTick) / 1000.0;
            double gbs = (bytes - _lastBytes) / dt / 1e9;
            // The baseline advances in every phase, but only samples taken during Testing are
            // plotted.
            if (live.Phase == GpuVramLive.Stage.Testing)
                // Only plot while the test passes are running.
                _chart.Add(gbs);
            _lastBytes = bytes;
            _lastChartTick = now;
        }

        // Each phase sets the ring mode, its centre text and caption, and the line under the ring.
        switch (live.Phase)
        {
            case GpuVramLive.Stage.Starting:
                _ring.Indeterminate = true;
                _ring.Center = "…";
                _ring.Caption = L("khởi tạo", "starting");
                _phase.Text = L("Đang mở card + biên dịch shader…", "Opening the card + compiling shader…");
                break;
            case GpuVramLive.Stage.Allocating:
                _ring.Indeterminate = true;
                long got = System.Threading.Interlocked.Read(ref live.AllocatedBytes);
                // Share of the VRAM that was free at the start, for example 7.5 GB of 8 GB shows
                // 94%; 0 when the free size is not known yet.
                double pct = live.FreeBytesAtStart > 0 ? got * 100.0 / live.FreeBytesAtStart : 0;
                _ring.Center = pct.ToString("0", Inv) + "%";
                _ring.Caption = L("đang chiếm VRAM", "allocating");
                _phase.Text = L("Đang chiếm VRAM tới khi driver từ chối… " + Gb(got), "Allocating VRAM until the driver refuses… " + Gb(got));
                break;
            case GpuVramLive.Stage.Testing:
                _ring.Indeterminate = false;
                // Time-based progress, for example 150 s of a 600 s run gives 0.25 and "25%";
                // Math.Max(1, …) avoids dividing by zero for a zero duration.
                double frac = Math.Min(1.0, live.Clock.Elapsed.TotalSeconds / Math.Max(1, live.Duration.TotalSeconds));
                _ring.Progress = frac;
                _ring.Center = (frac * 100).ToString("0", Inv) + "%";
                var left = live.Duration - live.Clock.Elapsed;
                // Clamped so the countdown shows 00:00 rather than a negative time once the
                // duration is used up.
                if (left < TimeSpan.Zero) left = TimeSpan.Zero;
                _ring.Caption = L("còn " + Mmss(left), Mmss(left) + " left");
                var ps = live.Pass;
                // Round is 0-based in the live data and shown 1-based.
                _phase.Text = L($"Vòng {live.Round + 1} · {GpuVramAutoMax.OpName(ps.Op)} · mẫu {GpuVramAutoMax.KindName(ps.Kind)}",
                                $"Round {live.Round + 1} · {GpuVramAutoMax.OpName(ps.Op)} · {GpuVramAutoMax.KindName(ps.Kind)} pattern");
                break;
            case GpuVramLive.Stage.Releasing:
                // Once Finish has set Done, the verdict stays on the ring even if the live phase
                // still reads Releasing.
                if (!_ring.Done)
                {
                    _ring.Indeterminate = true;
                    _ring.Caption = L("đang trả VRAM", "releasing");
                    _phase.Text = L("Đang giải phóng VRAM…", "Releasing VRAM…");
                }
                break;
        }

        // The chip turns red as soon as any error word is counted; Finish later replaces it with
        // the verdict chip.
        if (System.Threading.Interlocked.Read(ref live.ErrorWords) > 0)
            SetChip(L("Có lỗi VRAM!", "VRAM errors!"), "ErrBrush");

        RefreshStats();
        // Advances the spinner by 9° per tick (a full turn every 4 s) and repaints the map so
        // writing and reading cells keep pulsing.
        _ring.Tick();
        _map.InvalidateVisual();
    }

    private void RefreshStats()
    {
        var live = _live;
        // Final stats win over the live counter, and both give way to 0 before any run exists.
        long allocated = _final != null ? _final.AllocatedBytes
            : live != null ? System.Threading.Interlocked.Read(ref live.AllocatedBytes) : 0;
        long free = live?.FreeBytesAtStart ?? 0;

        // Total VRAM in binary gigabytes (2^30 bytes) with one decimal, used when the free size is
        // unknown.
        string gb = (_gpuVram / 1.073741824e9).ToString("0.0", Inv);
        // The subline shows allocation as a percent of the VRAM free at the start when that is
        // known, otherwise against the total.
        _tVram.Set(live == null ? "—" : Gb(allocated),
            free > 0 ? L($"{allocated * 100.0 / free:0.0} % trống", $"{allocated * 100.0 / free:0.0} % of free") : L("/ " + gb + " GB", "/ " + gb + " GB"));
        // NaN means no rate has been measured yet, and the tile shows a dash.
        _tRead.Set(live == null || double.IsNaN(live.ReadGBs) ? "—" : live.ReadGBs.ToString("0", Inv) + " GB/s", L("lượt đọc-so", "verify passes"));
        // Write rate, with the run's average bandwidth in the subline.
        _tWrite.Set(live == null || double.IsNaN(live.WriteGBs) ? "—" : live.WriteGBs.ToString("0", Inv) + " GB/s",
            live != null && !double.IsNaN(live.AvgGBs) ? L($"TB {live.AvgGBs:0} GB/s", $"avg {live.AvgGBs:0} GB/s") : L("lượt ghi", "write passes"));
        _tRounds.Set(
            live == null ? "—" : $"{live.RoundsDone} · {System.Threading.Interlocked.Read(ref live.PassesDone)}",
            L("vòng trọn · lượt", "full rounds · passes"));
        long err = live != null ? System.Threading.Interlocked.Read(ref live.ErrorWords) : 0;
        _tErr.Set(live == null ? "—" : err.ToString("N0", Inv),
            live != null && live.BitErrors > 0 ? L($"{live.BitErrors:N0} bit", $"{live.BitErrors:N0} bits") : L("word sai", "bad words"));
        // Red once any error word is counted, green when at least one pass has completed with
        // none, neutral before that.
        _tErr.SetValueBrush(err > 0 ? "ErrBrush" : live != null && live.PassesDone > 0 ? "OkBrush" : "TextBrush");
        // Elapsed time is compared against the default duration, for example 04:10 / 10:00 when
        // the default is ten minutes.
        _tTime.Set(live == null ? "—" : Mmss(live.Clock.Elapsed), "/ " + Mmss(GpuVramAutoMax.DefaultDuration));

        var s = _sensor;
        // A missing snapshot or a null reading shows a dash; sensor tiles have no subline except
        // the load tile's source name.
        _tTemp.Set(s?.Temp is { } temp ? temp.ToString("0", Inv) + " °C" : "—", "");
        _tMem.Set(s?.MemMhz is { } mhz ? mhz.ToString("0", Inv) + " MHz" : "—", "");
        _tPower.Set(s?.Power is { } watts ? watts.ToString("0.0", Inv) + " W" : "—", "");
        _tLoad.Set(s?.Load is { } load ? load.ToString("0", Inv) + " %" : "—", s is null ? "" : GpuVendorTelemetry.SourceName(s.LoadSrc));
    }

    /// <summary>
    /// Divides by 2^30 but labels the result "GB": 8589934592 bytes shows as "8.00 GB".
    /// </summary>
    private static string Gb(long b) => (b / 1.073741824e9).ToString("0.00", Inv) + " GB";

    /// <summary>
    /// Truncates to whole seconds: 125.9 s shows "02:05"; minutes are not capped, so 100 minutes
    /// shows "100:00".
    /// </summary>
    private static string Mmss(TimeSpan t)
    {
        int total = (int)t.TotalSeconds;
        return (total / 60).ToString("00", Inv) + ":" + (total % 60).ToString("00", Inv);
    }

    // ── GPU temp / VRAM clock / power / load ───────────────────────────────
    private void StartSensors()
    {
        // A sensor thread that is still alive is reused by setting its flag again, instead of
        // starting a second one.
        if (_sensorThread != null && _sensorThread.IsAlive) { _sensorRun = true; return; }
        _sensorRun = true;
        // Name, vendor and LUID are copied so the thread works on fixed values.
        var name = _gpuName;
        var vendor = _vendor;
        long luid = _luid;
        _sensorThread = new Thread(() =>
        {
            // Created lazily on the first load read and disposed when the loop ends.
            GpuEngineUtil? engine = null;
            try
            {
                while (_sensorRun)
                {
                    var snap = new SensorSnap();
                    double? sampleLoad = null;

                    // 1. temperature + power (+ load) from the per-vendor chain
                    //    in GpuInfoService.
                    try
                    {
                        // Temperature and power come from here; the load found here is only a
                        // candidate passed to ResolveVramLoad.
                        var s = GpuInfoService.GetGpuSample(name, vendor);
                        snap.Temp = s.TemperatureC;
                        snap.Power = s.PowerWatts;
                        sampleLoad = s.LoadPercent;
                    }
                    catch (Exception ex) { Diag.Silent("GpuVramAutoMaxWindow.Sample", ex); }

                    try
                    {
                        // 2. VRAM clock: only a clock sensor named exactly
                        //    "GPU Memory" on this GPU is accepted.
                        var readings = App.Sensors?.Latest;
                        // Matching by adapter name needs a non-empty name; without readings or a
                        // name the memory clock is left for the NVML fallback.
                        if (readings != null && !string.IsNullOrWhiteSpace(name))
                        {
                            // A clock sensor named exactly "GPU Memory" on GPU-type hardware whose
                            // name contains the adapter name or is contained in it, compared
                            // case-insensitively, so short and long forms of the same name both
                            // match.
                            var mem = readings.FirstOrDefault(x => x != null && x.Kind == SensorKind.Clock
                                && !string.IsNullOrEmpty(x.Hardware)
                                && (x.HardwareType?.StartsWith("Gpu", StringComparison.OrdinalIgnoreCase) ?? false)
                                && (x.Hardware.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0
                                    || name.IndexOf(x.Hardware, StringComparison.OrdinalIgnoreCase) >= 0)
                                && string.Equals(x.Name, "GPU Memory", StringComparison.OrdinalIgnoreCase));
                            // Only values between 0 and 40000 MHz are accepted; anything else is
                            // treated as no reading.
                            if (mem is not null && mem.Value > 0 && mem.Value < 40000)
                                snap.MemMhz = mem.Value;
                        }

                        //    NVIDIA fallback: NVML memory clock, and temperature /
                        //    power where the first chain had none.
                        if (snap.MemMhz is null
                            && vendor == GpuBurnInCore.GpuVendor.Nvidia
                            && NvmlTelemetryService.TryGetRecent(name, out var nv)
                            && nv != null)
                        {
                            // The NVML fallback fills the memory clock and, only where the first
                            // source gave nothing, temperature between 0 and 150 °C and a positive
                            // power.
                            if (nv.MemoryClockMhz is > 0 and < 40000) snap.MemMhz = nv.MemoryClockMhz;
                            if (snap.Temp is null && nv.TemperatureC is > 0 and < 150) snap.Temp = nv.TemperatureC;
                            if (snap.Power is null && nv.CurrentPowerWatts is > 0) snap.Power = nv.CurrentPowerWatts;
                        }
                    }
                    catch (Exception ex) { Diag.Silent("GpuVramAutoMaxWindow.Clock", ex); }

                    // 3. GPU usage: the 3D engine-utilisation counter.
                    double? load = null;
                    try
                    {
                        // Built on first use; if construction throws, it is retried on the next
                        // loop pass.
                        engine ??= new GpuEngineUtil();
                        double v = engine.Read3D(luid);
                        // NaN means the counter had no value and leaves the engine load null.
                        if (!double.IsNaN(v)) load = v;
                    }
                    catch (Exception ex) { Diag.Silent("GpuVramAutoMaxWindow.Load", ex); }
                    (snap.Load, snap.LoadSrc) = GpuVendorTelemetry.ResolveVramLoad(vendor, sampleLoad, load);

                    // Swapping in the finished snapshot publishes all readings together to the UI
                    // thread.
                    _sensor = snap;
                    // Ten 100 ms naps instead of one 1 s sleep, so a cleared flag ends the loop
                    // within about 100 ms.
                    for (int q = 0; q < 10 && _sensorRun; q++) Thread.Sleep(100); // ~1 s, responsive stop
                }
            }
            finally
            {
                // Runs however the loop ends, so the engine counter is released even after an
                // exception.
                try { engine?.Dispose(); } catch { }
            }
        })
        { IsBackground = true, Name = "GpuVramAutoMaxSensors" };
        _sensorThread.Start();
    }

    // ─────────────────────────── widgets ───────────────────────────────────

    /// <summary>Tile: caption / value / subline.</summary>
    private sealed class StatTile : Border
    {
        /// <summary>
        /// Value and subline trim with an ellipsis so long text cannot widen the uniform grid
        /// cells.
        /// </summary>
        private readonly TextBlock _value = new()
        {
            FontSize = 19, FontWeight = FontWeights.Bold, TextTrimming = TextTrimming.CharacterEllipsis,
        };
        private readonly TextBlock _sub = new() { FontSize = 11.5, TextTrimming = TextTrimming.CharacterEllipsis };

        public StatTile(string label)
        {
            CornerRadius = new CornerRadius(6);
            Padding = new Thickness(10, 8, 10, 8);
            Margin = new Thickness(4);
            BorderThickness = new Thickness(1);
            SetResourceReference(BackgroundProperty, "Surface2Brush");
            SetResourceReference(BorderBrushProperty, "LineBrush");

            var sp = new StackPanel();
            var cap = new TextBlock { Text = label, FontSize = 11.5, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
            cap.SetResourceReference(ForegroundProperty, "TextMutedBrush");
            _value.SetResourceReference(ForegroundProperty, "TextBrush");
            _sub.SetResourceReference(ForegroundProperty, "TextMutedBrush");
            sp.Children.Add(cap);
            sp.Children.Add(_value);
            sp.Children.Add(_sub);
            Child = sp;
            _value.Text = "—";
        }

        /// <summary>
        /// Text is written only when it changes, so repainting ten times a second does not re-lay
        /// out unchanged tiles.
        /// </summary>
        public void Set(string value, string sub) { if (_value.Text != value) _value.Text = value; if (_sub.Text != sub) _sub.Text = sub; }
        /// <summary>
        /// Resource reference, so the colour follows theme changes; RefreshStats calls it on every
        /// refresh.
        /// </summary>
        public void SetValueBrush(string key) => _value.SetResourceReference(ForegroundProperty, key);
    }

    /// <summary>
    /// Progress ring: a track behind an arc that fills clockwise from
    /// 12 o'clock (or spins while indeterminate), the main value in the middle
    /// and a caption below.
    /// </summary>
    private sealed class VramRing : FrameworkElement
    {
        /// <summary>
        /// Plain fields rather than dependency properties: changing them does not repaint, so
        /// callers call InvalidateVisual or Tick afterwards.
        /// </summary>
        public double Progress;
        public bool Done;
        public bool Fail;
        /// <summary>
        /// Starts as a spinner until the Testing phase switches it to a progress arc.
        /// </summary>
        public bool Indeterminate = true;
        public string Center = "";
        public string Caption = "";
        private double _spin;

        public void Tick()
        {
            // Called from every UI tick; only the spinner uses this angle.
            _spin = (_spin + 9) % 360;
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            double w = ActualWidth, h = ActualHeight;
            // Leaves 10 px inside the bounds for the 12 px stroke: a 190 px ring gets a radius of
            // 85.
            double r = Math.Min(w, h) / 2 - 10;
            // Too small to draw anything readable.
            if (r <= 4) return;
            var c = new Point(w / 2, h / 2);

            var track = new Pen(Res(this, "TrackBrush", Brushes.DimGray), 12);
            dc.DrawEllipse(null, track, c, r, r);

            // Verdict colour once Done (red on failure, green otherwise), accent colour while
            // running.
            var arc = new Pen(Done ? Res(this, Fail ? "ErrBrush" : "OkBrush", Brushes.Green)
                                   : Res(this, "AccentBrush", Brushes.DodgerBlue), 12)
            { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };

            // Done wins over Indeterminate, which wins over progress: full circle, a 90° arc
            // starting at the spin angle, or an arc of Progress × 360° starting at 12 o'clock.
            if (Done)
                dc.DrawEllipse(null, arc, c, r, r);
            else if (Indeterminate)
                DrawArc(dc, arc, c, r, _spin, 90);
            else if (Progress > 0)
            {
                // A sweep of nearly 360° would put the arc's end on its start, which ArcTo cannot
                // draw as a circle, so a full ellipse is drawn instead.
                if (Progress >= 0.999) dc.DrawEllipse(null, arc, c, r, r);
                else DrawArc(dc, arc, c, r, -90, Progress * 360.0);
            }

            var main = Res(this, "TextBrush", SystemColors.ControlTextBrush);
            var sub = Res(this, "TextMutedBrush", Brushes.Gray);
            var mt = Text(this, Center, 34, main, bold: true);
            // Shrinks the centre text to fit the ring's inner width: with r = 85 the room is 136
            // px, so text 170 px wide is redrawn at 34 × 136 / 170 = 27.2 pt, never below 12 pt.
            if (mt.Width > 2 * r - 34) mt = Text(this, Center, Math.Max(12, 34 * (2 * r - 34) / mt.Width), main, bold: true);
            var st = Text(this, Caption, 12.5, sub);
            // Value and caption are both centred horizontally; the caption sits just below the
            // value, and the pair is shifted up 8 px together.
            dc.DrawText(mt, new Point(c.X - mt.Width / 2, c.Y - mt.Height / 2 - 8));
            dc.DrawText(st, new Point(c.X - st.Width / 2, c.Y + mt.Height / 2 - 8));
        }

        /// <summary>Arc geometry — WPF has no arc primitive, so build a path.</summary>
        private static void DrawArc(DrawingContext dc, Pen pen, Point c, double r, double startDeg, double sweepDeg)
        {
            // Angle 0 is 3 o'clock and angles grow clockwise because the screen y axis points
            // down, so a start of -90° is 12 o'clock.
            double a0 = startDeg * Math.PI / 180, a1 = (startDeg + sweepDeg) * Math.PI / 180;
            var p0 = new Point(c.X + r * Math.Cos(a0), c.Y + r * Math.Sin(a0));
            var p1 = new Point(c.X + r * Math.Cos(a1), c.Y + r * Math.Sin(a1));
            var geo = new StreamGeometry();
            using (var g = geo.Open())
            {
                g.BeginFigure(p0, false, false);
                // The large-arc flag is needed once the sweep passes 180°, otherwise ArcTo draws
                // the shorter arc between the same two points.
                g.ArcTo(p1, new Size(r, r), 0, sweepDeg > 180, SweepDirection.Clockwise, true, false);
            }
            // A frozen geometry is read-only, so WPF does not need to track changes to it.
            geo.Freeze();
            dc.DrawGeometry(null, pen, geo);
        }
    }

    /// <summary>
    /// The cell map: one square per 64 MB block, coloured by its live state.
    /// Colours are looked up from the resources at draw time.
    /// </summary>
    private sealed class VramCellMap : FrameworkElement
    {
        /// <summary>
        /// Set by PickGpu from the VRAM size; the live block count can raise it but never lower it.
        /// </summary>
        public int TotalCells = 64;
        public GpuVramLive? Live;

        // Free / Allocated / Writing / Reading / OK / Bad
        public const string KeyFree = "TrackBrush";
        public const string KeyAllocated = "AccentSoftBrush";
        public const string KeyWriting = "AccentBrush";
        public const string KeyReading = "WarnBrush";
        public const string KeyOk = "OkBrush";
        public const string KeyBad = "ErrBrush";

        /// <summary>
        /// Draws whichever is larger, the planned cell count or the live block count, and at least
        /// one cell.
        /// </summary>
        private int Count => Math.Max(1, Math.Max(TotalCells, Live?.BlockCount ?? 0));

        /// <summary>
        /// Cell size in px shrinks from 26 towards 14 to fit large maps; the gap between cells
        /// stays 3 px.
        /// </summary>
        private const double MaxCell = 26, MinCell = 14, Gap = 3;
        private void Geometry(double width, out int cols, out double cell)
        {
            int count = Count;
            // With no finite width (before layout, or inside a horizontally unbounded parent) it
            // assumes 800 px.
            if (width <= 0 || double.IsInfinity(width)) width = 800;
            cell = MaxCell;
            // n cells need n × cell + (n - 1) × gap, hence the extra Gap on the width: 800 px with
            // 26 px cells gives 803 / 29 = 27 columns.
            cols = Math.Max(1, (int)((width + Gap) / (cell + Gap)));
            // Shrink the cell until the grid fits in 10 rows, but not below MinCell.
            while (Math.Ceiling((double)count / cols) > 10 && cell > MinCell)
            {
                cell -= 1;
                cols = Math.Max(1, (int)((width + Gap) / (cell + Gap)));
            }
        }

        protected override Size MeasureOverride(Size available)
        {
            Geometry(available.Width, out int cols, out double cell);
            int rows = (int)Math.Ceiling((double)Count / cols);
            // Asks for the full available width when it is finite, and for a height of as many
            // rows as the cells need.
            return new Size(double.IsInfinity(available.Width) ? cols * (cell + Gap) : available.Width,
                            rows * (cell + Gap));
        }

        protected override void OnRender(DrawingContext dc)
        {
            Geometry(ActualWidth, out int cols, out double cell);
            int count = Count;

            // Indexed by cell state: 0 free, 1 allocated, 2 writing, 3 reading, 4 OK, 5 bad.
            var fill = new[]
            {
                Res(this, KeyFree, Brushes.DimGray),
                Res(this, KeyAllocated, Brushes.SteelBlue),
                Res(this, KeyWriting, Brushes.DodgerBlue),
                Res(this, KeyReading, Brushes.Orange),
                Res(this, KeyOk, Brushes.SeaGreen),
                Res(this, KeyBad, Brushes.Red),
            };

            var live = Live;
            int n = live?.BlockCount ?? 0;
            double t = Environment.TickCount64 / 1000.0;
            for (int i = 0; i < count; i++)
            {
                // Cells beyond the live block count or the Cells array are drawn as free; states
                // above 5 are drawn as free as well.
                int state = live != null && i < n && i < live.Cells.Length ? live.Cells[i] : 0;
                if (state > 5) state = 0;
                // Row-major order: cell i sits in column i % cols and row i / cols.
                var rect = new Rect((i % cols) * (cell + Gap), (i / cols) * (cell + Gap), cell, cell);
                // Writing and reading cells pulse between 55% and 100% opacity, and the per-cell
                // phase offset makes the pulse run across the grid as a wave.
                bool pulse = state == 2 || state == 3;
                if (pulse) dc.PushOpacity(0.55 + 0.45 * Math.Abs(Math.Sin(t * 5 + i * 0.35)));
                dc.DrawRoundedRectangle(fill[state], null, rect, 3, 3);
                if (pulse) dc.Pop();
            }
        }
    }

    /// <summary>Sustained VRAM bandwidth over the run.</summary>
    private sealed class VramBandwidthChart : FrameworkElement
    {
        private readonly List<double> _v = new();
        /// <summary>
        /// 360 samples at one per 500 ms keep the last three minutes.
        /// </summary>
        private const int Max = 360;

        public void Clear() { _v.Clear(); InvalidateVisual(); }

        public void Add(double gbs)
        {
            // NaN, infinite or negative rates are plotted as 0 so they cannot break the scale.
            if (double.IsNaN(gbs) || double.IsInfinity(gbs) || gbs < 0) gbs = 0;
            _v.Add(gbs);
            // Once full, the oldest sample is dropped, so the line scrolls left.
            if (_v.Count > Max) _v.RemoveAt(0);
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            double w = ActualWidth, h = ActualHeight;
            if (w <= 40 || h <= 20) return;

            // With no ChartBgBrush resource the background is simply not drawn.
            var bg = Res(this, "ChartBgBrush", null!);
            if (bg != null) dc.DrawRoundedRectangle(bg, null, new Rect(0, 0, w, h), 6, 6);

            var grid = new Pen(Res(this, "GridLineBrush", Brushes.DimGray), 1);
            var muted = Res(this, "TextMutedBrush", Brushes.Gray);

            double max = 0;
            foreach (double v in _v) max = Math.Max(max, v);
            // Scale top gets 15% headroom, rounded up to a multiple of 50 and at least 50: a peak
            // of 180 GB/s gives 207, so the top is 250.
            double top = Math.Max(50, Math.Ceiling(max * 1.15 / 50) * 50);

            // The 44 px left pad leaves room for the axis labels drawn to the left of the plot.
            const double padL = 44, padR = 8, padT = 8, padB = 8;
            double pw = w - padL - padR, ph = h - padT - padB;

            // horizontal gridlines + value labels
            for (int i = 0; i <= 4; i++)
            {
                double y = padT + ph * i / 4;
                dc.DrawLine(grid, new Point(padL, y), new Point(w - padR, y));
                var lab = Text(this, (top * (4 - i) / 4).ToString("0", CultureInfo.InvariantCulture), 10.5, muted);
                dc.DrawText(lab, new Point(padL - 6 - lab.Width, y - lab.Height / 2));
            }

            // A line needs at least two points; until then a centred waiting hint is shown.
            if (_v.Count < 2)
            {
                var hint = Text(this, L("Đang chờ số đo đầu tiên…", "Waiting for the first measurement…"), 12, muted);
                dc.DrawText(hint, new Point(padL + (pw - hint.Width) / 2, padT + (ph - hint.Height) / 2));
                return;
            }

            // X is scaled to the 360-sample capacity rather than the current count, so the line
            // grows from the left until the window is full.
            double X(int i) => padL + pw * i / (Max - 1);
            // Values above the scale top are clamped to the top edge.
            double Y(double v) => padT + ph * (1 - Math.Min(1, v / top));

            // Filled area + line
            var line = new StreamGeometry();
            using (var g = line.Open())
            {
                g.BeginFigure(new Point(X(0), Y(_v[0])), false, false);
                for (int i = 1; i < _v.Count; i++)
                    g.LineTo(new Point(X(i), Y(_v[i])), true, true);
            }
            var fill = new StreamGeometry();
            using (var g = fill.Open())
            {
                // The fill figure runs from the baseline up through every sample and back down to
                // the baseline, so it closes into an area under the line.
                g.BeginFigure(new Point(X(0), padT + ph), true, true);
                for (int i = 0; i < _v.Count; i++)
                    g.LineTo(new Point(X(i), Y(_v[i])), true, true);
                g.LineTo(new Point(X(_v.Count - 1), padT + ph), true, true);
            }
            line.Freeze();
            fill.Freeze();

            // The area is drawn first and the 2 px line on top of it.
            dc.DrawGeometry(Res(this, "AccentSoftBrush", null!), null, fill);
            dc.DrawGeometry(null, new Pen(Res(this, "AccentBrush", Brushes.DodgerBlue), 2) { LineJoin = PenLineJoin.Round }, line);

            // Latest sample printed at the top right of the chart.
            var latest = Text(this, _v[^1].ToString("0", CultureInfo.InvariantCulture) + " GB/s", 12,
                Res(this, "TextBrush", SystemColors.ControlTextBrush), bold: true);
            dc.DrawText(latest, new Point(w - padR - latest.Width - 4, padT + 2));
        }
    }

    /// <summary>
    /// Theme lookup that walks up from the element; the fallback brush is used when the key is
    /// missing or is not a Brush.
    /// </summary>
    private static Brush Res(FrameworkElement fe, string key, Brush fallback)
        => fe.TryFindResource(key) as Brush ?? fallback;

    /// <summary>
    /// Builds FormattedText in the UiFont resource (Segoe UI when missing) at the element's DPI
    /// scale, falling back to a scale of 1 when the DPI cannot be read.
    /// </summary>
    private static FormattedText Text(FrameworkElement fe, string? s, double size, Brush b, bool bold = false)
    {
        var font = fe.TryFindResource("UiFont") as System.Windows.Media.FontFamily ?? new System.Windows.Media.FontFamily("Segoe UI");
        double ppd = 1;
        try { ppd = System.Windows.Media.VisualTreeHelper.GetDpi(fe).PixelsPerDip; } catch { /* not yet attached */ }
        var tf = new System.Windows.Media.Typeface(font, System.Windows.FontStyles.Normal,
            bold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal, System.Windows.FontStretches.Normal);
        return new FormattedText(s ?? "", CultureInfo.CurrentUICulture, System.Windows.FlowDirection.LeftToRight, tf, size, b, ppd);
    }
}
