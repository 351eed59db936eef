/*
 * Shows live hardware sensor readings in a grid that is grouped, sorted and can be filtered by
 * kind. A one-second DispatcherTimer calls Refresh, which reads App.Sensors.Latest and adds one
 * SensorRowVm for each key it has not seen before, stored in both _rows and _byKey. On every tick
 * it rewrites each row's formatted Cur/Min/Max/Avg strings; rows are never removed, and a key
 * missing from a snapshot only has its Cur set to a dash. Start takes a fast-sampling lease from
 * App.Sensors and starts the timer; Stop stops the timer and disposes the lease. Refresh also
 * updates the status texts and the hero card, and ApplyLanguage relabels everything when the
 * language changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using SysInfoWpf;
using SysInfoWpf.Services;
using SysInfoWpf.Views.Controls;

namespace SysInfoWpf.Views
{
    public partial class SensorsView : UserControl
    {
        /// <summary>
        /// Fallback culture that Fmt uses when it is passed a null culture.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// Backing list for _view; rows are only ever appended, so Order's position term stays
        /// unique.
        /// </summary>
        private readonly ObservableCollection<SensorRowVm> _rows = new();
        /// <summary>
        /// Indexes the same row objects by reading key with ordinal comparison; it must stay in
        /// step with _rows.
        /// </summary>
        private readonly Dictionary<string, SensorRowVm> _byKey = new(StringComparer.Ordinal);
        private readonly ListCollectionView _view;
        private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
        /// <summary>
        /// Null means all kinds; set from the combo box index in CboFilter_Changed.
        /// </summary>
        private SensorKind? _filter;
        /// <summary>
        /// Starts at -1 so the first full Refresh always raises CountChanged, even if it ends with
        /// zero rows.
        /// </summary>
        private int _lastCount = -1;
        /// <summary>
        /// Held between Start and Stop; the ??= in Start keeps a second Start from taking another
        /// lease.
        /// </summary>
        private IDisposable? _fastLease;

        public int SensorCount => _rows.Count;
        /// <summary>The rows the grid shows now (after the kind filter), in view order.</summary>
        public IReadOnlyList<SensorRowVm> CurrentRows => System.Linq.Enumerable.ToList(System.Linq.Enumerable.Cast<SensorRowVm>(_view));
        public event Action<int>? CountChanged;

        private static bool En => LanguageManager.IsEnglish;
        /// <summary>
        /// Picks the string when it is called, so callers always get the current language.
        /// </summary>
        private static string L(string vi, string en) => En ? en : vi;

        public SensorsView()
        {
            InitializeComponent();

            _view = new ListCollectionView(_rows);
            _view.GroupDescriptions.Add(new PropertyGroupDescription("Group"));
            _view.SortDescriptions.Add(new SortDescription("Order", ListSortDirection.Ascending));
            // The filter reads _filter each time it is evaluated, so a change only shows after
            // _view.Refresh().
            _view.Filter = o => !_filter.HasValue || ((SensorRowVm)o).Kind == _filter.Value;
            SensorGrid.ItemsSource = _view;

            _timer.Tick += (_, _) => Refresh();
            ApplyLanguage();
            // Queues ApplyLanguage on this view's dispatcher rather than running it inline in the
            // event.
            LanguageManager.LanguageChanged += () => Dispatcher.BeginInvoke(new Action(ApplyLanguage));
            SensorGrid.SizeChanged += (_, e) => { if (e.WidthChanged) FitColumns(); };
            SensorGrid.IsVisibleChanged += (_, _) =>
            {
                // While the grid is hidden its width can be zero, so fitting is deferred to Loaded
                // priority, after layout has given it a real ActualWidth.
                if (SensorGrid.IsVisible) Dispatcher.BeginInvoke(new Action(FitColumns), System.Windows.Threading.DispatcherPriority.Loaded);
            };
        }

        /// <summary>Vừa khung: cột Cảm biến giãn, 4 cột số chia đều.</summary>
        private void FitColumns()
        {
            try
            {
                double w = SensorGrid.ActualWidth;
                // Skips fitting before layout, when the width is zero or NaN.
                if (w <= 0 || double.IsNaN(w)) return;
                double rowHdr = double.IsNaN(SensorGrid.RowHeaderActualWidth) ? 0 : SensorGrid.RowHeaderActualWidth;
                // Worked example: ActualWidth 1000, borders 1+1, scroll bar 17, no row header
                // gives usable = 1000-2-17-0-24 = 957.
                double usable = w - SensorGrid.BorderThickness.Left - SensorGrid.BorderThickness.Right
                                - SystemParameters.VerticalScrollBarWidth - rowHdr - 24;
                // The name column gets 32% capped at 420 and the kind column 11% capped at 150;
                // MinWidth wins over either cap. With usable 957 that is 306.24 and 105.27, which
                // leaves rest 545.49.
                double nameW = Math.Max(ColName.MinWidth, Math.Min(420, usable * 0.32));
                double kindW = Math.Max(ColKind.MinWidth, Math.Min(150, usable * 0.11));
                double rest = usable - nameW - kindW;
                // Flooring makes the four number columns sum to no more than rest; 545.49/4 gives
                // 136 each.
                double each = Math.Floor(rest / 4);
                ColName.Width = new DataGridLength(nameW);
                ColKind.Width = new DataGridLength(kindW);
                ColCur.Width = new DataGridLength(Math.Max(ColCur.MinWidth, each));
                ColMin.Width = new DataGridLength(Math.Max(ColMin.MinWidth, each));
                ColMax.Width = new DataGridLength(Math.Max(ColMax.MinWidth, each));
                ColAvg.Width = new DataGridLength(Math.Max(ColAvg.MinWidth, each));
            }
            catch (Exception ex) { Diag.Silent("SensorsView.FitColumns", ex); }
        }

        public void Start()
        {
            // Refresh runs once right away so the grid fills before the first tick.
            _fastLease ??= App.Sensors.AcquireFast();
            Refresh();
            _timer.Start();
        }

        public void Stop() { _timer.Stop(); _fastLease?.Dispose(); _fastLease = null; }

        public void ApplyLanguage()
        {
            ColName.Header = L("Cảm biến", "Sensor");
            ColKind.Header = L("Loại", "Type");
            ColCur.Header = L("Hiện tại", "Current");
            ColMin.Header = L("Thấp nhất", "Min");
            ColMax.Header = L("Cao nhất", "Max");
            ColAvg.Header = L("Trung bình", "Average");
            BtnReset.Content = L("↺ Đặt lại Min / Max", "↺ Reset Min / Max");
            if (HeroSensors != null) HeroSensors.Title = L("Cảm biến phần cứng", "Hardware Sensors");
            TxtHint.Text = L("Số đo thật từ cảm biến phần cứng; Thấp nhất / Cao nhất / Trung bình tính từ lúc mở app hoặc lần đặt lại gần nhất.",
                "Real readings from hardware sensors; Min / Max / Average since the app started or the last reset.");

            // Clearing the items drops the selection, so the old index is put back and the same
            // filter stays in place. Item 0 is the all-types entry and later items follow
            // Enum.GetValues order, which CboFilter_Changed relies on.
            int idx = CboFilter.SelectedIndex;
            CboFilter.Items.Clear();
            CboFilter.Items.Add(L("Tất cả loại", "All types"));
            foreach (SensorKind k in Enum.GetValues(typeof(SensorKind))) CboFilter.Items.Add(KindName(k));
            CboFilter.SelectedIndex = idx < 0 ? 0 : idx;

            // KindText is stored on each row, so it has to be recomputed for the new language.
            foreach (var r in _rows) r.KindText = KindName(r.Kind);
            SensorGrid.Items.Refresh();
        }

        private void Refresh()
        {
            try
            {
                // A null snapshot is treated as empty.
                var snap = App.Sensors.Latest ?? Array.Empty<SensorReading>();
                string state = App.Sensors.LhmState ?? "";
                string driverInfo = DriverBootstrap.LastResult;

                // The detecting message appears only before any row exists; once rows exist, an
                // empty snapshot falls through and blanks every Cur.
                if (snap.Length == 0 && _rows.Count == 0)
                {
                    TxtEngine.Text = L("Đang dò cảm biến...  ", "Detecting sensors...  ") + state;
                    if (HeroSensors != null)
                    {
                        HeroSensors.Kind = HeroKind.Idle;
                        HeroSensors.Subtitle = TxtEngine.Text;
                        HeroSensors.StatusLine = L("Chưa có dữ liệu cảm biến.", "No sensor data yet.");
                        HeroSensors.Percent = 100;
                    }
                    return;
                }

                TxtGpuNvml.Text = L("GPU NVIDIA: ", "NVIDIA GPU: ") +
                    GpuNvmlFormat.Summary(App.Sensors.GetGpuNvmlSnapshot(), En);
                UpdateDcmPanel(snap);

                var seen = new HashSet<string>(StringComparer.Ordinal);
                bool changed = false;

                foreach (var s in snap)
                {
                    // Null, keyless or NaN readings are skipped and not marked as seen, so an
                    // existing row with that key shows a dash.
                    if (s == null || string.IsNullOrEmpty(s.Key) || double.IsNaN(s.Value)) continue;
                    seen.Add(s.Key);

                    if (!_byKey.TryGetValue(s.Key, out var row))
                    {
                        // Order sorts first by group rank, then by kind, then by arrival. For
                        // example, rank 1, a kind value of 2 and 37 existing rows give 100000 +
                        // 2000 + 37 = 102037.
                        row = new SensorRowVm
                        {
                            Key = s.Key,
                            Name = s.Name ?? "",
                            Kind = s.Kind,
                            KindText = KindName(s.Kind),
                            Group = GroupName(s),
                            Order = GroupRank(s.HardwareType) * 100000 + (int)s.Kind * 1000 + _rows.Count,
                        };
                        _byKey[s.Key] = row;
                        _rows.Add(row);
                        changed = true;
                    }

                    row.NeedsAdmin = s.NeedsAdmin;
                    // Rows that need admin rights show NeedsAdminText instead of a number;
                    // NeedsAdminCell_Click responds to the flag set here.
                    if (s.NeedsAdmin) { row.Cur = NeedsAdminText; row.Min = row.Max = row.Avg = "—"; }
                    else
                    {
                        row.Cur = Fmt(s.Kind, s.Value);
                        row.Min = Fmt(s.Kind, s.Min);
                        row.Max = Fmt(s.Kind, s.Max);
                        row.Avg = Fmt(s.Kind, s.Avg);
                    }
                }

                // Rows missing from this snapshot keep their last Min/Max/Avg, but Cur becomes a
                // dash.
                foreach (var row in _rows)
                    if (!seen.Contains(row.Key)) row.Cur = "—";

                // New rows need grouping and sorting applied, so the view is refreshed only when
                // rows were added.
                if (changed) _view.Refresh();

                // Driver information is appended only when LhmOk is false.
                TxtEngine.Text = L("Nguồn cảm biến: ", "Sensor engine: ") + state +
                    (driverInfo.Length > 0 && !App.Sensors.LhmOk ? "   ·   " + driverInfo : "") +
                    "   ·   " + L($"{_rows.Count} cảm biến", $"{_rows.Count} sensors");

                if (HeroSensors != null)
                {
                    // NaN marks that no temperature has been found yet. Readings that are not
                    // finite and names that TempScale treats as thresholds are left out of the
                    // hottest pick.
                    double hot = double.NaN;
                    string hottest = "";
                    foreach (var s in snap)
                        if (s != null && s.Kind == SensorKind.Temperature &&
                            !double.IsNaN(s.Value) && !double.IsInfinity(s.Value) &&
                            !SysInfoWpf.Controls.TempScale.IsThresholdName(s.Name))
                        {
                            if (double.IsNaN(hot) || s.Value > hot) { hot = s.Value; hottest = s.Name ?? ""; }
                        }
                    // Receives NaN when no temperature qualified.
                    HeroSensors.Kind = HeroKitHelper.KindFromMaxTemp(hot);
                    HeroSensors.Subtitle = TxtEngine.Text;
                    HeroSensors.StatusLine = double.IsNaN(hot)
                        ? L("Chưa có cảm biến nhiệt độ.", "No temperature sensor.")
                        : L("Nóng nhất: ", "Hottest: ") + hottest + " · " + hot.ToString("0.0", LanguageManager.Culture) + " °C";
                    HeroSensors.LiveText = L("TRỰC TIẾP · ", "LIVE · ") + DateTime.Now.ToString("HH:mm:ss");
                    HeroSensors.Percent = 100;
                }

                // CountChanged fires only when the row count differs from the last value reported.
                if (_rows.Count != _lastCount)
                {
                    _lastCount = _rows.Count;
                    CountChanged?.Invoke(_lastCount);
                }
            }
            catch (Exception ex) { Diag.Silent("SensorsView.Refresh", ex); }
        }

        /// <summary>
        /// A property rather than a stored value, so it follows the current language.
        /// </summary>
        public static string NeedsAdminText => L("Cần quyền Admin", "Requires Admin");
        public static string NeedsAdminTip => L(
            "Công suất CPU (RAPL) được đọc qua driver MSR, driver này chỉ nạp được khi EVVOVO chạy với quyền Quản trị. Đang chạy quyền thường nên cảm biến trả 0 W, không phải số đo thật.\nBấm để khởi động lại EVVOVO với quyền Admin.",
            "CPU power (RAPL) is read through the MSR driver, which only loads when EVVOVO runs as Administrator. EVVOVO is running without admin rights, so the sensor returns 0 W, which is not a real reading.\nClick to restart EVVOVO as Administrator.");

        private void NeedsAdminCell_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var row = (sender as FrameworkElement)?.DataContext as SensorRowVm;
                // Does nothing for ordinary rows or when the process is already elevated. Marking
                // the event handled stops the grid from also acting on the click.
                if (row == null || !row.NeedsAdmin || ElevationService.IsElevated) return;
                e.Handled = true;
                var r = AppDialog.Show(System.Windows.Window.GetWindow(this),
                    L("Khởi động lại EVVOVO với quyền Admin để đọc công suất CPU?",
                      "Restart EVVOVO as Administrator to read CPU power?"),
                    L("Cảm biến", "Sensors"), MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (r != MessageBoxResult.Yes) return;
                // The app shuts down only if the elevated restart was started; any exception from
                // Shutdown is swallowed.
                if (ElevationService.RestartElevated())
                {
                    try { System.Windows.Application.Current.Shutdown(); } catch { }
                }
            }
            catch (Exception ex) { Diag.Silent("SensorsView.NeedsAdminRestart", ex); }
        }

        private static string GroupName(SensorReading s)
        {
            // Uses the hardware name and appends the type in brackets when the name does not
            // contain it. For example, hw "Generic Memory" with type "Memory" gives just the name.
            // An empty hw with type "Cpu" gives "Cpu   [Cpu]", because IndexOf on an empty string
            // returns -1.
            string type = s.HardwareType ?? "";
            string hw = (s.Hardware ?? "").Trim();
            return (hw.Length > 0 ? hw : type) + (type.Length > 0 && hw.IndexOf(type, StringComparison.OrdinalIgnoreCase) < 0 ? "   [" + type + "]" : "");
        }

        private static int GroupRank(string type)
        {
            // Case-insensitive substring tests where the first match wins, so a null or unknown
            // type ranks last at 8. For example, "Cpu" gives 1.
            string t = (type ?? "").ToLowerInvariant();
            if (t.Contains("motherboard") || t.Contains("superio") || t.Contains("embedded")) return 0;
            if (t.Contains("cpu")) return 1;
            if (t.Contains("memory")) return 2;
            if (t.Contains("gpu")) return 3;
            if (t.Contains("storage")) return 4;
            if (t.Contains("battery")) return 5;
            if (t.Contains("network")) return 6;
            if (t.Contains("fan")) return 7;
            return 8;
        }

        /// <summary>
        /// Data and SmallData share one label; any other value falls back to the enum name.
        /// </summary>
        private static string KindName(SensorKind k) => k switch
        {
            SensorKind.Temperature => L("Nhiệt độ", "Temperature"),
            SensorKind.Fan => L("Quạt", "Fan"),
            SensorKind.Voltage => L("Điện áp", "Voltage"),
            SensorKind.Power => L("Công suất", "Power"),
            SensorKind.Clock => L("Xung nhịp", "Clock"),
            SensorKind.Load => L("Tải", "Load"),
            SensorKind.Current => L("Dòng điện", "Current"),
            SensorKind.Data or SensorKind.SmallData => L("Dữ liệu", "Data"),
            SensorKind.Throughput => L("Tốc độ truyền", "Throughput"),
            SensorKind.Energy => L("Năng lượng", "Energy"),
            SensorKind.Frequency => L("Tần số", "Frequency"),
            _ => k.ToString()
        };

        /// <summary>
        /// Formats with the current language's culture.
        /// </summary>
        public static string Fmt(SensorKind k, double v) => Fmt(k, v, LanguageManager.Culture);

        public static string Fmt(SensorKind k, double v, System.Globalization.CultureInfo? culture)
        {
            // NaN, infinities and the extreme double values all print as a dash instead of a
            // number.
            if (double.IsNaN(v) || double.IsInfinity(v) || v == double.MaxValue || v == double.MinValue) return "—";
            var ci = culture ?? Inv;
            return k switch
            {
                SensorKind.Temperature => v.ToString("0.0", ci) + " °C",
                SensorKind.Fan => v.ToString("0", ci) + " RPM",
                SensorKind.Voltage => v.ToString("0.000", ci) + " V",
                SensorKind.Power => v.ToString("0.0", ci) + " W",
                SensorKind.Clock => v.ToString("0", ci) + " MHz",
                SensorKind.Load => v.ToString("0.0", ci) + " %",
                SensorKind.Current => v.ToString("0.000", ci) + " A",
                SensorKind.Data => v.ToString("0.00", ci) + " GB",
                SensorKind.SmallData => v.ToString("0", ci) + " MB",
                SensorKind.Throughput => v >= 1024 * 1024 ? (v / 1048576.0).ToString("0.0", ci) + " MB/s" : (v / 1024.0).ToString("0.0", ci) + " KB/s",
                SensorKind.Energy => v.ToString("0", ci) + " mWh",
                SensorKind.Frequency => v.ToString("0.0", ci) + " Hz",
                _ => v.ToString("0.##", ci)
            };
        }

        private void UpdateDcmPanel(SensorReading[] snap)
        {
            // The panel stays offered while an install is running or while TxtDcmStatus is
            // visible, so the install status does not vanish between ticks.
            bool offer = DellCommandMonitorService.ShouldOffer(DellCommandMonitorService.HasFanFromOtherSource(snap))
                         || DellCommandMonitorService.Installing
                         || TxtDcmStatus.Visibility == Visibility.Visible;
            // When there is no install offer, a different notice may appear instead, with the
            // install button hidden.
            if (!offer && LaptopFanService.GigabyteNoticeNeeded(snap))
            {
                DcmPanel.Visibility = Visibility.Visible;
                TxtDcm.Text = LaptopFanService.GigabyteNoticeText;
                BtnDcmInstall.Visibility = Visibility.Collapsed;
                return;
            }
            DcmPanel.Visibility = offer ? Visibility.Visible : Visibility.Collapsed;
            if (!offer) return;
            BtnDcmInstall.Visibility = Visibility.Visible;
            TxtDcm.Text = DellCommandMonitorService.NoticeText;
            BtnDcmInstall.Content = DellCommandMonitorService.InstallButtonText;
            BtnDcmInstall.IsEnabled = !DellCommandMonitorService.Installing;
        }

        /// <summary>
        /// async void because it is an event handler; the button and status text are handed to
        /// DcmInstallUi.RunAsync to drive.
        /// </summary>
        private async void BtnDcmInstall_Click(object? sender, RoutedEventArgs e)
        {
            await DcmInstallUi.RunAsync(Window.GetWindow(this), BtnDcmInstall, TxtDcmStatus);
        }

        private void BtnReset_Click(object? sender, RoutedEventArgs e)
        {
            App.Sensors.ResetStats();
            // Rows are blanked right away instead of waiting for the next tick to bring the reset
            // values.
            foreach (var r in _rows) { r.Min = r.Max = r.Avg = "—"; }
        }

        private void CboFilter_Changed(object? sender, SelectionChangedEventArgs e)
        {
            int i = CboFilter.SelectedIndex;
            // Index 0 (all types), -1 or out of range clears the filter; otherwise index-1 maps to
            // the enum value in the same order ApplyLanguage filled the list.
            var values = (SensorKind[])Enum.GetValues(typeof(SensorKind));
            _filter = i >= 1 && i <= values.Length ? values[i - 1] : null;
            // _view would still be null if selection fires during InitializeComponent, before the
            // constructor assigns it.
            _view?.Refresh();
        }
    }
}
