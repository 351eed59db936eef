/*
 * Hosts the stress-test window: the constructor builds the tiles, status list, sensor tabs and
 * CPU-load chart, restores the saved run settings, then starts the shared sensor service and a 500
 * ms timer. Sensor change notifications can arrive off the UI thread, so they are queued onto the
 * dispatcher before the tiles and status rows are refreshed. RebuildTiles decides which metric
 * tiles are visible from GPU stress state, a background NPU probe and the extra-tiles setting.
 * LoadRunPrefs and SaveRunPrefs move load selections, RAM percentage, temperature limit and
 * priority between the controls and UserPrefs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using SysInfoWpf.Controls;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Prefs;
using SysInfoWpf.Views;

namespace SysInfoWpf;

/// <summary>
/// Cửa sổ Stress Test: chạy tải CPU / FPU / cache / RAM / ổ đĩa / GPU và theo dõi cảm biến.
///
/// Bố cục: trái = tải chạy + thông số + trạng thái theo dõi;
/// Tổng quan = thẻ chỉ số lớn, block nhiệt độ nhân CPU, biểu đồ tải + nhiệt độ;
/// tab theo loại (Quạt / Công suất / Xung nhịp, Điện áp trong Nâng cao) = bảng min/max/trung bình.
/// </summary>
public partial class StressTestWindow : Window
{
    const string NotExposed = "Unsupported — Not exposed by firmware";
    const string EngineDown = "Unavailable — sensor engine not running";

    // -- Biểu đồ ------------------------------------------------------------------
    int _tempMode;
    const int ModeAuto = 0, ModeSimple = 1, ModeAll = 2, ModeCustom = 3;
    bool _customSeries;
    TabControl _advTabs; // cụm Điện áp + Thống kê
    StressResult _lastResult;
    string _stopReason;
    int _diagShown;
    int _hotTicks;
    bool _stopping, _closed;
    string _autoStopMsg;
    bool _suppress;           // đang set control bằng code

    // ---- Thiết lập tải dùng chung ---------------------------------------------
    bool _gpuSeries;
    const string FixBtnText = "⚡ Tự động sửa lỗi & Nạp cảm biến ngay";
    const string FixBtnBusyText = "⏳ Đang cài đặt & kích hoạt driver...";
    bool _fixRunning;
    string _fixOkMsg;
    long _lastMemErr;

    // ---- Hiển thị / log ------------------------------------------------------------
    bool _gpuRequested;
    bool _loggedGpuLoad;
    bool _loggedCpuReal; // đã ghi cảm biến CPU thật xuất hiện chưa
    bool _loggedGpuReal; // đã ghi cảm biến nhiệt độ GPU thật xuất hiện chưa
    const string SerCpuLoad = "CPU Load";
    const string SerGpuLoad = "GPU Load";
    WrapPanel _fanCards, _fanLegend;
    AidaChart _fanChart;
    DockPanel _fanDcmPanel;
    TextBlock _fanDcmNote, _fanDcmStatus;
    Button _fanDcmBtn;
    const string GrpCpuMain = "CPU - tổng quát", GrpCpuCores = "CPU - từng nhân";
    const string GrpGpuT = "Card đồ họa", GrpDiskT = "Ổ cứng", GrpBoard = "Bo mạch / BIOS";
    bool _gigabyteNotice;

    // ---- Cờ / đồng bộ ------------------------------------------------------------
    bool _cpuRequested, _cpuChecked, _gpuRetried, _cpuHealed;

    // ---- Panel Tải: thông số -------------------------------------------------------
    StressOptions _runOpts;

    double _cpuLoadSum; int _cpuLoadN;
    string _gpuErrLogged;
    bool _gpuSlowLogged;
    double _gpuRate;
    long _gpuRateBatches;
    bool? _chartsStacked;

    /// <summary>Chọn chuỗi tiếng Việt hoặc tiếng Anh theo ngôn ngữ hiện tại.</summary>
    static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    /// <summary>Dịch chuỗi tiếng Việt theo ngôn ngữ hiện tại.</summary>
    static string T(string s) => LanguageManager.Translate(s ?? "");

    // ---- Tiles ----------------------------------------------------------------------
    readonly MetricTile _tCpuTemp = new("CPU nhiệt độ", "temp", "cpu.temp");
    readonly MetricTile _tCpuLoad = new("CPU tải", "cpu");
    readonly MetricTile _tCpuClk = new("CPU xung (cao nhất)", "clock", "stress.clock");
    readonly MetricTile _tCpuPwr = new("CPU công suất", "power", "stress.power");
    readonly MetricTile _tGpuTemp = new("GPU nhiệt độ", "gpu", "gpu.temp");
    readonly MetricTile _tGpuLoad = new("GPU tải", "gpu");
    readonly MetricTile _tGpuFps = new("GPU khung tải / giây", "gpu", "stress.gpufps");
    readonly MetricTile _tFan = new("Quạt (cao nhất)", "fan");
    readonly MetricTile _tElapsed = new("Thời gian chạy", "stats");
    // NPU (AI): chỉ hiện TILE khi máy có NPU.
    readonly MetricTile _tNpu = new("NPU (AI) tải", "cpu", "ai.npuload");
    /// <summary>
    /// Bound to TileList in the constructor; RebuildTiles is the only code shown that changes its
    /// contents.
    /// </summary>
    readonly ObservableCollection<MetricTile> _tiles = new();

    /// <summary>Tile NPU chỉ hiện khi máy có engine NPU (đã thử đọc trên nền, 1 lần).</summary>
    long _npuLuid = -1; // -1 = chưa thử

    /// <summary>Dựng lại tile CHỈ khi danh sách đổi.</summary>
    void RebuildTiles()
    {
        // These six tiles always lead the list; optional tiles are appended after them, and the
        // order matters because the comparison below is order-sensitive.
        List<MetricTile> want = [_tCpuTemp, _tCpuLoad, _tCpuClk, _tCpuPwr, _tGpuTemp, _tGpuLoad];
        if (GpuStress.Active) want.Add(_tGpuFps);
        // Read atomically because the background probe in the constructor writes this field; -1
        // (not yet probed) and any other value of zero or below keep the NPU tile hidden.
        if (Interlocked.Read(ref _npuLuid) > 0) want.Add(_tNpu);
        if (AppSettings.StressExtraTiles) { want.Add(_tFan); want.Add(_tElapsed); }
        // Returning early avoids clearing and refilling the bound collection, which would raise
        // reset and add notifications on every call even when nothing changed.
        if (_tiles.SequenceEqual(want)) return;
        _tiles.Clear();
        foreach (MetricTile x in want) _tiles.Add(x);
    }

    void BtnGpuBurnIn_Click(object sender, RoutedEventArgs e) => GpuBurnInWindow.ShowFor(this);

    static UserPrefs Prefs => UserPrefs.Current;

    (CheckBox Box, string Key)[] LoadBoxes() =>
    [
        (ChkCpu, "cpu"), (ChkFpu, "fpu"), (ChkCache, "cache"),
        (ChkMem, "mem"), (ChkDisk, "disk"), (ChkGpu, "gpu"),
    ];

    /// <summary>
    /// Exceptions from the stored values are logged silently inside the try, so the PrefBind calls
    /// after it still run.
    /// </summary>
    void LoadRunPrefs()
    {
        try
        {
            string[] loads = Prefs.Get<string[]>("stress.loads", null);
            // When a list is stored, each of the six boxes is set from it, so a box whose key is
            // absent becomes unchecked; with no stored list the boxes keep their designer state.
            if (loads != null)
                foreach ((CheckBox box, string key) in LoadBoxes())
                    box.IsChecked = Array.IndexOf(loads, key) >= 0;
            // Zero is the default when no value is stored, and in that case the text boxes keep
            // their initial text.
            long memPct = Prefs.Get<long>("stress.mem_pct", 0);
            long maxTemp = Prefs.Get<long>("stress.max_temp", 0);
            if (memPct > 0) TxtMemPct.Text = memPct.ToString(Inv);
            if (maxTemp > 0) TxtMaxTemp.Text = maxTemp.ToString(Inv);
            // Nullable so that a missing key leaves the checkbox as it is instead of forcing it
            // off.
            bool? lowPri = Prefs.Get<bool?>("stress.low_pri", null);
            if (lowPri.HasValue) ChkLowPri.IsChecked = lowPri.Value;
        }
        catch (Exception ex)
        {
            Diag.Silent("Stress.LoadRunPrefs", ex);
        }
        PrefBind.ComboTag(CboDuration, "stress.duration");
        PrefBind.Check(ChkAutoStop, "stress.auto_stop");
        PrefBind.Check(ChkSound, "stress.sound");
    }

    /// <summary>
    /// The checked boxes are saved as their keys, e.g. CPU and GPU checked gives ["cpu","gpu"].
    /// </summary>
    void SaveRunPrefs(StressOptions o)
    {
        Prefs.Set<string[]>("stress.loads", LoadBoxes().Where(t => t.Box.IsChecked == true).Select(t => t.Key).ToArray());
        Prefs.Set<bool>("stress.low_pri", o.LowPriority);
        // The RAM percentage is saved only when RAM stress is part of the run.
        if (o.Mem) Prefs.Set<long>("stress.mem_pct", o.MemTargetPercent);
        // The limit is parsed with invariant culture and saved only from 40 to 120 inclusive: "95"
        // is stored, while "130" or "abc" leaves the previously saved value in place.
        if (int.TryParse(TxtMaxTemp.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int max) && max >= 40 && max <= 120)
            Prefs.Set<long>("stress.max_temp", max);
    }

    void ChkExtraTiles_Click(object sender, RoutedEventArgs e)
    {
        // The setting is saved first because RebuildTiles reads it; checking the box appends the
        // fan and elapsed-time tiles at the end.
        AppSettings.StressExtraTiles = ChkExtraTiles.IsChecked == true;
        RebuildTiles();
    }

    // ---- Trạng thái theo dõi -----------------------------------------------------------
    readonly StatusItem _sEngine = new("Bộ đọc cảm biến");
    readonly StatusItem _sAdmin = new("Quyền Administrator");
    readonly StatusItem _sCpuTemp = new("Nhiệt độ CPU");
    readonly StatusItem _sCpuPwr = new("Công suất CPU");
    readonly StatusItem _sGpu = new("Cảm biến GPU");
    readonly StatusItem _sGpuNv = new("Điểm nóng / công suất GPU");
    readonly StatusItem _sFan = new("Quạt tản nhiệt");
    readonly StatusItem _sVolt = new("Điện áp");
    readonly StatusItem _sThr = new("Throttling");
    readonly StatusItem _sAuto = new("Tự dừng theo nhiệt");
    readonly StatusItem _sMem = new("Stress RAM");
    readonly StatusItem _sGpuLoad = new("Stress GPU");
    readonly StatusItem _sPwr = new("Nguồn điện");
    readonly StressPowerMonitor _pwr = new();
    readonly ObservableCollection<CoreTempItem> _coreTemps = [];
    string _lastFrozenNote = "";
    /// <summary>
    /// Case-insensitive keys, so fan names that differ only in letter case share one statistics
    /// entry.
    /// </summary>
    readonly Dictionary<string, FanStat> _fanStats = new(StringComparer.OrdinalIgnoreCase);
    readonly HashSet<string> _gpuLabelsTick = [];
    DateTime _gpuRateAt = DateTime.UtcNow;
    DateTime _gpuLogAt = DateTime.UtcNow;

    // ---- Panel Tải ------------------------------------------------------------------------
    readonly SensorService _sensors = App.Sensors;
    /// <summary>
    /// A DispatcherTimer raises Tick on the UI thread, so OnTick can touch controls directly every
    /// half second.
    /// </summary>
    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    readonly Stopwatch _sw = new();

    /// <summary>
    /// The administrator check runs once, when the window is constructed.
    /// </summary>
    readonly bool _isAdmin = Native.IsAdmin();
    readonly Dictionary<string, SensorRow> _rows = [];
    readonly Dictionary<SensorKind, ObservableCollection<SensorRow>> _lists = [];
    readonly Dictionary<SensorKind, TextBlock> _notes = [];
    readonly ObservableCollection<SensorRow> _stats = [];
    readonly ObservableCollection<string> _log = [];
    readonly Dictionary<string, CheckBox> _legend = [];
    readonly Dictionary<string, string> _seriesGroup = [];
    readonly Dictionary<string, Panel> _groupPanels = [];
    readonly Dictionary<string, TextBlock> _groupCount = [];
    readonly Dictionary<string, Ellipse> _dots = [];
    readonly StressSession _session = new();
    long _lastHotAlert = -100000, _lastGpuAlert = -100000;

    public StressTestWindow()
    {
        InitializeComponent();
        BtnBigView.Content = L("Xem to", "Big view");
        FluentShell.Apply(this, "\uE945", null, "CPU · GPU · RAM · NPU chạy hết công suất, theo dõi nhiệt độ / xung / công suất theo thời gian thực", true, false, "AccentBrush");
        Ui.FitToWorkArea(this);
        TxtThreads.Text = Environment.ProcessorCount.ToString();
        TxtBattery.Text = "Pin: đang đọc...";
        TileList.ItemsSource = _tiles;
        ChkExtraTiles.IsChecked = AppSettings.StressExtraTiles;
        // _suppress is raised so handlers that check it ignore this programmatic change, and the
        // finally block clears it even if the assignment throws. The stored line count is 1-based,
        // so a setting of 1 selects index 0.
        _suppress = true;
        try { CboCpuLines.SelectedIndex = AppSettings.StressCpuLines - 1; }
        finally { _suppress = false; }
        // The first build runs before the NPU probe finishes, so the NPU tile can only appear
        // after the probe result arrives.
        RebuildTiles();
        // The probe runs off the UI thread. Its result is published with Interlocked.Exchange, and
        // the rebuild is posted back to the dispatcher because _tiles is bound to a control.
        Task.Run(() =>
        {
            long luid = AiHardware.PrimaryNpuLuid();
            Interlocked.Exchange(ref _npuLuid, luid);
            Dispatcher.BeginInvoke(new Action(RebuildTiles));
        });
        // This array fixes the order in which the status rows are listed.
        StatusList.ItemsSource = new[] { _sEngine, _sAdmin, _sCpuTemp, _sCpuPwr, _sGpu, _sGpuNv, _sFan, _sVolt, _sThr, _sPwr, _sAuto, _sMem, _sGpuLoad };
        CoreTempList.ItemsSource = _coreTemps;
        // Saved settings are restored before the Checked/Unchecked handlers are attached below, so
        // applying the stored box states does not fire LoadTarget_Changed.
        LoadRunPrefs();
        _suppress = true;
        try { RdoPreset0.IsChecked = true; }
        finally { _suppress = false; }
        RebuildActiveLegend();
        foreach (CheckBox box in new[] { ChkCpu, ChkFpu, ChkCache, ChkMem, ChkDisk, ChkGpu })
        {
            box.Checked += LoadTarget_Changed;
            box.Unchecked += LoadTarget_Changed;
        }
        _tElapsed.Set("00:00:00", "Chưa chạy", true);
        AddSensorTab("Quạt", SensorKind.Fan, "fan", Tabs);
        AddSensorTab("Công suất", SensorKind.Power, "power", Tabs);
        AddSensorTab("Xung nhịp", SensorKind.Clock, "clock", Tabs);
        AddLogTab();
        // A nested TabControl under the "Nâng cao" tab holds the voltage table and the statistics
        // tab.
        _advTabs = new TabControl { Margin = new Thickness(6) };
        TabItem adv = new() { Header = "Nâng cao", Content = _advTabs, Tag = "adv" };
        Ui.SetIcon(adv, "tools");
        Tabs.Items.Add(adv);
        AddSensorTab("Điện áp", SensorKind.Voltage, "volt", _advTabs);
        AddStatsTab(_advTabs);
        UsageChart.ValueFormat = "F0";
        UpdatePickerText();
        // The CPU load series is created up front with the theme's LoadBrush colour, falling back
        // to DodgerBlue when the resource is missing.
        ChartSeries cpu = UsageChart.GetOrAdd(SerCpuLoad, out _);
        cpu.Color = ThemeManager.ColorOf("LoadBrush", Colors.DodgerBlue);
        cpu.Fill = true;
        AddLegend(UsageLegend, UsageChart, SerCpuLoad);
        // ThemeManager.Changed and the shared App.Sensors service outlive this window, so each
        // handler is detached on Closed; otherwise the event sources would keep the closed window
        // alive and keep calling into it.
        ThemeManager.Changed += OnThemeChanged;
        Closed += (_, _) => ThemeManager.Changed -= OnThemeChanged;
        _sensors.PropertyChanged += OnSensorsChanged;
        Closed += (_, _) => _sensors.PropertyChanged -= OnSensorsChanged;
        SetState("Sẵn sàng", "Na");
        // The sensor service is started and activated only after every collection and handler
        // above exists, and the timer is started last.
        _sensors.Start();
        _sensors.SetActive(true);
        _timer.Tick += OnTick;
        _timer.Start();
        AddLog("Đã mở Stress Test. " + _sensors.LhmState);
    }

    Brush Res(string key) => (Brush)FindResource(key);

    /// <summary>
    /// The handler may be raised on a non-UI thread, so the work is queued at Background priority.
    /// The outer catch covers a failure of BeginInvoke itself, and the inner catch covers failures
    /// of the queued update.
    /// </summary>
    void OnSensorsChanged(object sender, PropertyChangedEventArgs e)
    {
        try
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // Skips the update when the window is not loaded, such as after it has closed.
                    if (!IsLoaded) return;
                    // Each log message is written at most once per window, the first time the
                    // sensor service reports a real CPU or GPU temperature sensor.
                    if (_sensors.HasCpuTemperatureSensor && !_loggedCpuReal)
                    {
                        _loggedCpuReal = true;
                        CpuTempResult cpuTemp = CpuThermal.GetTemperature();
                        AddLog("🟢 Đã nạp cảm biến nhiệt độ CPU thật" + (cpuTemp.Available ? " (" + cpuTemp.Detail + ")" : "") + " - thôi dùng số ước tính.");
                    }
                    if (_sensors.HasGpuTemperatureSensor && !_loggedGpuReal)
                    {
                        _loggedGpuReal = true;
                        GpuTileResult gpuTemp = _sensors.GetGpuTileTemperature();
                        AddLog("🟢 Đã liên kết cảm biến nhiệt độ GPU" + (gpuTemp.Detail.Length > 0 ? " (" + gpuTemp.Detail + ")" : "") + ".");
                    }
                    // A null snapshot is replaced by an empty array, so the update calls below
                    // never receive null.
                    SensorReading[] latest = _sensors.Latest ?? [];
                    UpdateTiles(latest);
                    UpdateStatus(latest, CpuThermal.Current);
                }
                catch (Exception ex)
                {
                    Diag.Silent("StressTestWindow.OnSensorsChanged.UI", ex);
                }
            }), DispatcherPriority.Background);
        }
        catch (Exception ex)
        {
            Diag.Silent("StressTestWindow.OnSensorsChanged", ex);
        }
    }

    void OnThemeChanged()
    {
        ChartSeries cpu = UsageChart.GetOrAdd(SerCpuLoad, out _);
        // The current colour is passed as the fallback, so a theme without LoadBrush keeps the
        // existing CPU colour.
        cpu.Color = ThemeManager.ColorOf("LoadBrush", cpu.Color);
        Recolor(UsageLegend.Children.OfType<CheckBox>(), UsageChart);
        RecolorCores();
        foreach (ChartSeries s in TempChart.Series)
            if (_dots.TryGetValue(s.Name, out Ellipse dot))
                dot.Fill = new SolidColorBrush(s.Color);
        RebuildActiveLegend();
        UsageChart.InvalidateVisual();
        TempChart.InvalidateVisual();

        // A legend box is matched to its series by Tag first and then by Content, and it is left
        // unchanged when no series has that name.
        static void Recolor(IEnumerable<CheckBox> boxes, AidaChart chart)
        {
            foreach (CheckBox cb in boxes)
            {
                string name = cb.Tag as string ?? cb.Content as string;
                ChartSeries s = chart.Series.FirstOrDefault(x => x.Name == name);
                if (s != null) cb.Foreground = new SolidColorBrush(s.Color);
            }
        }
    }

    /// <summary>
    /// The kind builds resource keys: "Ok" uses OkBgBrush and OkBrush, while "Na" uses NaBgBrush
    /// with TextMutedBrush as the text colour. FindResource throws if a key is missing.
    /// </summary>
    void SetState(string text, string kind)
    {
        TxtState.Text = text;
        StatePill.Background = Res(kind + "BgBrush");
        TxtState.Foreground = kind == "Na" ? Res("TextMutedBrush") : Res(kind + "Brush");
    }

    /// <summary>
    /// Each column binds by property path on SensorRow. The name column takes the remaining width
    /// (star sizing), and the "Loại" column is added only when withKind is true.
    /// </summary>
    DataGrid MakeGrid(IEnumerable<SensorRow> src, bool withKind = false)
    {
        DataGrid grid = new() { ItemsSource = src, BorderThickness = new Thickness(0) };

        void Col(string header, string path, DataGridLength width) =>
            grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(path), Width = width });

        Col("Cảm biến", "Name", new DataGridLength(1, DataGridLengthUnitType.Star));
        if (withKind) Col("Loại", "KindText", new DataGridLength(90));
        Col("Thiết bị", "Hardware", new DataGridLength(200));
        Col("Hiện tại", "Value", new DataGridLength(110));
        Col("Thấp nhất", "Min", new DataGridLength(110));
        Col("Cao nhất", "Max", new DataGridLength(110));
        Col("Trung bình", "Avg", new DataGridLength(110));
        return grid;
    }
}
