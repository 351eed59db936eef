/*
 * Turns each tray metric into a display value (short text, optional prefix, tooltip, severity
 * level, raw number and fill fraction) and supplies localized labels for metrics, icon kinds and
 * presets. Read is the entry point: it wakes the hardware sensors for the metrics that need them,
 * then ReadCore draws on system snapshots, sensor readings, Win32 memory status, the battery
 * service, network interface counters, disk performance counters or the weather cache. Pct, Temp
 * and the speed helpers do the formatting, and an exception or absent data becomes a Missing value
 * for that metric. Battery, network and disk sampling share state behind one lock. The first
 * network and disk reads return no value because a rate needs two samples, and Dispose releases
 * the disk counters.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;

namespace SysInfoWpf.Services
{
    /// <summary>
    /// Đọc các chỉ số cho icon khay. Mỗi chỉ số cần phần cứng (bộ cảm biến LibreHardwareMonitor)
    /// chỉ được đánh thức khi có icon khay dùng tới.
    /// </summary>
    internal sealed class TrayMetricReader : IDisposable
    {
        /// <summary>Loại nhãn - chọn theo <see cref="LanguageManager.IsEnglish"/> ngay tại chỗ gọi (không cache lúc khởi động).</summary>
        private static string L(string vi, string en) =>
            LanguageManager.IsEnglish ? en : vi;

        /// <summary>
        /// All numbers are formatted with the invariant culture, so the decimal separator stays "."
        /// whatever the user's regional settings are.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Gom mọi icon có thể gán vào một nơi — dùng cho cả vẽ lẫn dropdown UI.</summary>
        public static readonly TrayIconKind[] KindOrder =
        {
            TrayIconKind.Tile, TrayIconKind.Bar, TrayIconKind.Graph, TrayIconKind.Gauge,
            TrayIconKind.Alternate, TrayIconKind.Text1, TrayIconKind.Text2,
            TrayIconKind.Custom, TrayIconKind.Battery,
        };

        /// <summary>
        /// Lists the metrics in a fixed display order. LunarDate, Weather and None have labels
        /// below but are not in this list.
        /// </summary>
        public static readonly TrayMetric[] MetricOrder =
        {
            TrayMetric.CpuLoad, TrayMetric.CpuTemp, TrayMetric.CpuClock, TrayMetric.CpuPower,
            TrayMetric.GpuLoad, TrayMetric.GpuTemp, TrayMetric.NpuLoad, TrayMetric.RamUsage,
            TrayMetric.RamUsedGb, TrayMetric.RamFree, TrayMetric.NetDown, TrayMetric.NetUp,
            TrayMetric.NetTotal, TrayMetric.DiskRead, TrayMetric.DiskWrite, TrayMetric.DiskTemp,
            TrayMetric.BatteryPercent, TrayMetric.BatteryPower, TrayMetric.BatteryTime,
            TrayMetric.FanRpm, TrayMetric.Clock,
        };

        /// <summary>
        /// Holds the last battery reading. _batTick is the TickCount64 at which it was taken, and
        /// -1 means there is no reading yet or it has been invalidated.
        /// </summary>
        private BatterySnapshot _bat;
        private long _batTick = -1;

        /// <summary>
        /// One lock covers the battery cache, the network counters and the disk counters, so
        /// concurrent Read calls never interleave their updates to that state.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Holds the summed byte counters from the previous network sample. -1 means no baseline
        /// exists yet, and SampleNet then reports failure.
        /// </summary>
        private long _netRx = -1;
        private long _netTx = -1;
        /// <summary>
        /// _netTick is when the byte counters were sampled. _netRateTick is when the rates were
        /// last recomputed; -1 means they never were.
        /// </summary>
        private long _netTick;
        private long _netRateTick = -1;
        private double _rxRate, _txRate;      // trailing rates, bytes/s
        private System.Diagnostics.PerformanceCounter _diskRead;
        private System.Diagnostics.PerformanceCounter _diskWrite;
        /// <summary>
        /// Once set, disk throughput is never attempted again for the life of this reader.
        /// </summary>
        private bool _diskFailed;
        /// <summary>
        /// Holds the tick of the last weather refresh request; -1 forces a request on the first
        /// Weather read.
        /// </summary>
        private long _wxTick = -1;

        /// <summary>
        /// Read on every access, so a change to the setting affects the next formatted value with
        /// no restart needed.
        /// </summary>
        private static bool Units => AppSettings.TrayShowUnits;

        /// <summary>
        /// Returns the unit suffix only when units are switched on. For example, U("%") yields "%"
        /// or "".
        /// </summary>
        private static string U(string unit) => Units ? unit : "";

        /// <summary>Mũi tên/nhãn hướng chỉ hiện khi bật đơn vị và icon đủ lớn (từ 24px).</summary>
        public static string Arrow(string a) => Units && TrayIconRenderer.IconPx >= 24 ? a : "";

        public void InvalidateBattery()
        {
            // Setting the tick to -1 makes the next BatterySnap skip its 2-second cache and query
            // the battery service again.
            lock (_gate) _batTick = -1;
        }

        // ---------------- nhãn ----------------

        public static string Label(TrayMetric m) => m switch
        {
            TrayMetric.CpuLoad     => L("CPU - Tải (%)", "CPU - Load (%)"),
            TrayMetric.CpuTemp     => L("CPU - Nhiệt độ (°C)", "CPU - Temperature (°C)"),
            TrayMetric.DiskTemp    => L("Ổ cứng - Nhiệt độ (°C)", "Drive - Temperature (°C)"),
            TrayMetric.CpuClock    => L("CPU - Xung nhịp (GHz)", "CPU - Clock (GHz)"),
            TrayMetric.CpuPower    => L("CPU - Công suất (W)", "CPU - Power (W)"),
            TrayMetric.RamUsage    => L("RAM - Đang dùng (%)", "RAM - Usage (%)"),
            TrayMetric.RamUsedGb   => L("RAM - Đang dùng (GB)", "RAM - Used (GB)"),
            TrayMetric.RamFree     => L("RAM - Còn trống (GB)", "RAM - Free (GB)"),
            TrayMetric.GpuLoad     => L("GPU - Tải (%)", "GPU - Load (%)"),
            TrayMetric.GpuTemp     => L("GPU - Nhiệt độ (°C)", "GPU - Temperature (°C)"),
            TrayMetric.NpuLoad     => L("NPU (AI) - Tải (%)", "NPU (AI) - Load (%)"),
            TrayMetric.BatteryPercent => L("Pin - Mức pin (%)", "Battery - Level (%)"),
            TrayMetric.BatteryPower   => L("Pin - Công suất (W)", "Battery - Power (W)"),
            TrayMetric.BatteryTime    => L("Pin - Thời gian còn lại", "Battery - Time left"),
            TrayMetric.NetDown     => L("Mạng - Tốc độ Download ↓", "Network - Download speed ↓"),
            TrayMetric.NetUp       => L("Mạng - Tốc độ Upload ↑", "Network - Upload speed ↑"),
            TrayMetric.NetTotal    => L("Mạng - Tổng Download + Upload ⇅", "Network - Total down + up ⇅"),
            TrayMetric.DiskRead    => L("Ổ đĩa - Tốc độ đọc", "Disk - Read speed"),
            TrayMetric.DiskWrite   => L("Ổ đĩa - Tốc độ ghi", "Disk - Write speed"),
            TrayMetric.FanRpm      => L("Quạt - Tốc độ (RPM)", "Fan - Speed (RPM)"),
            TrayMetric.Clock       => L("Đồng hồ (giờ:phút)", "Clock (hh:mm)"),
            TrayMetric.LunarDate   => L("Lịch âm", "Lunar calendar"),
            TrayMetric.Weather     => L("Thời tiết", "Weather"),
            _                      => L("Không hiển thị", "None"),
        };

        /// <summary>
        /// Builds the text that names what a slot shows. A null slot gives "", and Battery slots
        /// ignore their metrics. Two labels are joined with " / " only when the slot has a second
        /// metric and that metric is not None.
        /// </summary>
        public static string Describe(TrayIconSlot s)
        {
            if (s == null) return "";
            if (s.Kind == TrayIconKind.Battery)
                return L("% Pin", "Battery %");
            if (s.HasMetric2 && s.Metric2 != TrayMetric.None)
                return Label(s.Metric1) + "  /  " + Label(s.Metric2);
            return Label(s.Metric1);
        }

        public static string KindLabel(TrayIconKind k) => k switch
        {
            TrayIconKind.Tile      => L("Ô màu + số to", "Color tile (big)"),
            TrayIconKind.Bar       => L("Số + thanh mức", "Number + level bar"),
            TrayIconKind.Graph     => L("Biểu đồ (như Task Manager)", "Live graph (Task Manager style)"),
            TrayIconKind.Gauge     => L("Vòng tròn", "Ring gauge"),
            TrayIconKind.Alternate => L("Luân phiên 2 số to", "Alternate 2 big values"),
            TrayIconKind.Text1     => L("Chữ 1 dòng", "Text, 1 line"),
            TrayIconKind.Text2     => L("Chữ 2 dòng (nhỏ)", "Text, 2 lines (small)"),
            TrayIconKind.Custom    => L("Ảnh của bạn", "Your own image"),
            _                      => L("Pin (màu + số)", "Battery (color + number)"),
        };

        public static string PresetLabel(TrayPreset p) => p switch
        {
            TrayPreset.Network     => L("Mạng thời gian thực: + biểu đồ ↓ Download / ↑ Upload", "Live network: + ↓ download / ↑ upload graphs"),
            TrayPreset.Performance => L("Hiệu năng: + CPU %, RAM %, nhiệt độ GPU", "Performance: + CPU %, RAM %, GPU temperature"),
            TrayPreset.Compact     => L("Gọn: + 2 icon luân phiên (mạng ↓↑, CPU / RAM)", "Compact: + 2 alternating icons (net ↓↑, CPU / RAM)"),
            TrayPreset.Gauges      => L("Vòng tròn: kiểu đồng hồ đo", "Gauges: ring meters"),
            TrayPreset.Full        => L("Đầy đủ: 6 icon", "Everything: 6 icons"),
            _                      => L("Mặc định: nhiệt độ ổ cứng + % pin", "Default: drive temperature + battery %"),
        };

        // ---------------- đọc ----------------

        /// <summary>Thành phần kia của cặp cảm biến — tự gợi ý cho Alternate/Text2 (↓+↑, R+W, CPU+RAM, GPU tải+nhiệt).</summary>
        public static TrayMetric DefaultPartner(TrayMetric m) => m switch
        {
            TrayMetric.NetDown  => TrayMetric.NetUp,
            TrayMetric.NetUp    => TrayMetric.NetDown,
            TrayMetric.DiskRead => TrayMetric.DiskWrite,
            TrayMetric.DiskWrite=> TrayMetric.DiskRead,
            TrayMetric.CpuLoad  => TrayMetric.RamUsage,
            TrayMetric.GpuLoad  => TrayMetric.GpuTemp,
            TrayMetric.GpuTemp  => TrayMetric.GpuLoad,
            TrayMetric.CpuTemp  => TrayMetric.CpuLoad,
            _                   => TrayMetric.CpuLoad,
        };

        /// <summary>
        /// Only these six metrics cause Read to wake the sensor engine. Every other metric is read
        /// without starting it.
        /// </summary>
        internal static bool NeedsSensors(TrayMetric m) =>
            m == TrayMetric.CpuTemp || m == TrayMetric.DiskTemp || m == TrayMetric.CpuPower
            || m == TrayMetric.FanRpm || m == TrayMetric.GpuTemp || m == TrayMetric.GpuLoad;

        /// <summary>
        /// Wakes the sensor engine first so that sensor-backed branches of ReadCore have readings
        /// to use. A null from ReadCore is replaced by Missing.
        /// </summary>
        public TrayMetricValue Read(TrayMetric m)
        {
            // Chỉ số cần cảm biến → đánh thức bộ cảm biến trước khi đọc.
            if (NeedsSensors(m)) App.Sensors.Start();
            // Chỉ số đọc lỗi vẫn phải mang đúng chỉ số của nó.
            var v = ReadCore(m) ?? TrayMetricValue.Missing(m);
            // Forces the result to carry the requested metric, because several branches build
            // values without setting Metric.
            v.Metric = m;
            return v;
        }

        /// <summary>
        /// Dispatches on the metric and returns a formatted value, or Missing when the source is
        /// unavailable. Any exception inside is logged silently and also turned into Missing, so a
        /// caller never sees a throw from here.
        /// </summary>
        private TrayMetricValue ReadCore(TrayMetric m)
        {
            try
            {
                switch (m)
                {
                    case TrayMetric.CpuLoad:
                    {
                        var sys = SystemMetricService.GetSnapshot();
                        // The system snapshot's CPU load is preferred. The sensor engine's load is
                        // used only when the snapshot is not ready and the engine is, and
                        // otherwise NaN leads to Missing.
                        double load = sys.CpuReady ? sys.CpuLoadPercent
                            : App.Sensors.EngineReady ? App.Sensors.CpuLoad : double.NaN;
                        if (double.IsNaN(load) || load < 0) return TrayMetricValue.Missing(m);
                        // Load is graded at 60 % for level 1 and 85 % for level 2. For example,
                        // 72.4 gives the short text "72%" with level 1.
                        return Pct(m, load, 60, 85);
                    }
                    case TrayMetric.DiskTemp:
                    {
                        double max = double.NaN;
                        string hw = "";
                        // Takes the hottest plausible temperature among storage-type sensors and
                        // remembers which hardware it came from. For example, drives reading 38 °C
                        // and 44 °C give 44 along with the second drive's name.
                        foreach (var r in App.Sensors.Latest ?? new SensorReading[0])
                        {
                            if (r == null || r.Kind != SensorKind.Temperature) continue;
                            if (!string.Equals(r.HardwareType, "Storage", StringComparison.OrdinalIgnoreCase)) continue;
                            string n = r.Name ?? "";
                            // SMART "cận nhiệt/cảnh báo/tới hạn" mà nhãn vẫn dính chữ Temperature → bỏ.
                            if (n.IndexOf("Limit", StringComparison.OrdinalIgnoreCase) >= 0
                                || n.IndexOf("Warning", StringComparison.OrdinalIgnoreCase) >= 0
                                || n.IndexOf("Critical", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                            // Values at or below 0 and at or above 120 are treated as not real
                            // temperatures and skipped.
                            if (r.Value <= 0 || r.Value >= 120) continue;
                            if (double.IsNaN(max) || r.Value > max) { max = r.Value; hw = r.Hardware ?? ""; }
                        }
                        // NaN means no storage reading passed the filters, so the metric is
                        // reported missing instead of showing 0.
                        if (double.IsNaN(max)) return TrayMetricValue.Missing(m);
                        var dv = Temp(m, max, 55, 70);
                        // The hardware name is added only to the tooltip. The short text stays
                        // just the number.
                        if (hw.Length > 0) dv.Tip += "  (" + hw + ")";
                        return dv;
                    }

                    case TrayMetric.CpuTemp:
                    {
                        // Nhiệt CPU lấy từ CpuThermal (dùng chung cả panel CPU); ngưỡng đỏ theo
                        // AppSettings.CpuTempRed, tối thiểu 50°C.
                        var ct = CpuThermal.GetTemperature();
                        if (ct == null || !ct.Available || double.IsNaN(ct.Celsius)) return TrayMetricValue.Missing(m);
                        // Warn and crit are the same value, so the level is 0 below it and 2 at or
                        // above it, never 1. A setting of 45 is raised to 50.
                        int ctRed = System.Math.Max(50, AppSettings.CpuTempRed);
                        var cv = Temp(m, ct.Celsius, ctRed, ctRed);
                        // The source name is added to the tooltip only for tiers of 3 and above.
                        if (ct.Tier >= 3 && !string.IsNullOrEmpty(ct.Source)) cv.Tip += "  (" + ct.Source + ")";
                        return cv;
                    }

                    case TrayMetric.CpuClock:
                    {
                        var sys = SystemMetricService.GetSnapshot();
                        if (!sys.CpuReady || sys.CpuClockGhz <= 0) return TrayMetricValue.Missing(m);
                        double ghz = sys.CpuClockGhz;
                        // Uses one decimal below 10 GHz and none from 10 upward. For example,
                        // 3.456 GHz shows "3.5G" and the tooltip shows "3.46 GHz". Level -1 means
                        // no threshold applies.
                        return new TrayMetricValue
                        {
                            Short = ghz.ToString(ghz >= 10 ? "0" : "0.0", Inv) + U("G"),
                            Tip = Label(m) + ": " + ghz.ToString("0.00", Inv) + " GHz",
                            Level = -1,
                            Raw = ghz,
                        };
                    }

                    case TrayMetric.CpuPower:
                    {
                        // Zero or negative package power counts as unavailable, just like a failed
                        // lookup.
                        if (!CpuThermal.TryGetCpuPackagePower(App.Sensors.Latest ?? new SensorReading[0], out double pkgW) || pkgW <= 0)
                            return TrayMetricValue.Missing(m);
                        // Power is graded at 35 W for level 1 and 60 W for level 2. For example,
                        // 42 W shows "42W" with level 1.
                        return new TrayMetricValue
                        {
                            Short = pkgW.ToString(pkgW >= 10 ? "0" : "0.0", Inv) + U("W"),
                            Tip = Label(m) + ": " + pkgW.ToString("0.0", Inv) + " W",
                            Level = pkgW >= 60 ? 2 : (pkgW >= 35 ? 1 : 0),
                            Raw = pkgW,
                        };
                    }

                    case TrayMetric.RamUsage:
                    case TrayMetric.RamFree:
                    case TrayMetric.RamUsedGb:
                    {
                        // GlobalMemoryStatusEx requires dwLength to hold the structure size before
                        // the call. A failed call or zero total memory yields Missing.
                        var mem = new Native.MEMORYSTATUSEX
                        {
                            dwLength = (uint)System.Runtime.InteropServices.Marshal.SizeOf<Native.MEMORYSTATUSEX>()
                        };
                        if (!Native.GlobalMemoryStatusEx(ref mem) || mem.ullTotalPhys == 0) return TrayMetricValue.Missing(m);
                        // Usage percent comes straight from the OS memory-load figure and is
                        // graded at 70 % and 90 %.
                        if (m == TrayMetric.RamUsage) return Pct(m, mem.dwMemoryLoad, 70, 90);

                        // Divides by 2^30 to turn bytes into GB, and used memory is total minus
                        // available. For example, 16 GB total with 5.6 GB free gives 10.4 GB used,
                        // which shows "10G".
                        double totalGb = mem.ullTotalPhys / 1073741824.0;
                        double freeGb  = mem.ullAvailPhys / 1073741824.0;
                        double usedGb  = totalGb - freeGb;
                        double v = (m == TrayMetric.RamFree) ? freeGb : usedGb;
                        // For RamFree the level depends on absolute free memory, with under 1 GB
                        // giving 2 and under 2 GB giving 1. For RamUsedGb it follows the OS
                        // memory-load percent, like RamUsage.
                        return new TrayMetricValue
                        {
                            Short = v.ToString(v >= 10 ? "0" : "0.0", Inv) + U("G"),
                            Tip = Label(m) + ": " + v.ToString("0.0", Inv) + " / " + totalGb.ToString("0.0", Inv) + " GB",
                            Level = (m == TrayMetric.RamFree)
                                ? (freeGb < 1 ? 2 : (freeGb < 2 ? 1 : 0))
                                : (mem.dwMemoryLoad >= 90 ? 2 : (mem.dwMemoryLoad >= 70 ? 1 : 0)),
                            Raw = v,
                        };
                    }

                    case TrayMetric.NpuLoad:
                    {
                        var util = AiHardware.NpuLoad(AiHardware.PrimaryNpuLuid());
                        // A null utilization means no NPU value could be read for the primary NPU,
                        // so the metric is reported missing.
                        if (util == null) return TrayMetricValue.Missing(m);
                        return Pct(m, util.Value, 60, 85);
                    }

                    case TrayMetric.GpuLoad:
                    {
                        var snap = SystemMetricService.GetSnapshot();
                        // Readiness and GPU presence are checked on the snapshot, but the
                        // percentage itself comes from a separate utilization call.
                        if (!snap.GpuReady || snap.Gpus == null || snap.Gpus.Length == 0)
                            return TrayMetricValue.Missing(m);
                        return Pct(m, SystemMetricService.GetGpuUtilization(), 60, 85);
                    }

                    case TrayMetric.GpuTemp:
                        // Delegates to the shared static reader, which is also usable outside
                        // Read.
                        return ReadGpuTemp();

                    case TrayMetric.BatteryPercent:
                    {
                        var b = BatterySnap();
                        // With no battery or an unknown percent the icon shows "AC" and carries no
                        // level.
                        if (b == null || !b.HasBattery || b.Percent < 0)
                            return new TrayMetricValue { Short = "AC", Tip = Label(m) + ": " + LanguageManager.T("tray.nobat"), Level = -1 };
                        // Clamps the percent to 0–100. At 100 the % sign is dropped, so "100"
                        // keeps three characters.
                        int p = System.Math.Max(0, System.Math.Min(100, b.Percent));
                        var tv = new TrayMetricValue
                        {
                            Short = p >= 100 ? "100" : p.ToString(Inv) + U("%"),
                            Tip = Label(m) + ": " + p.ToString(Inv) + " %" + (b.Charging ? " (" + LanguageManager.T("tray.st.charging") + ")" : ""),
                            Level = p < 15 ? 2 : (p < 30 ? 1 : 0),
                            Raw = p,
                            Frac = p / 100f,
                        };
                        // Charging overrides the low-battery warning. For example, 12 % gives
                        // level 2, but the level is reset to 0 while charging.
                        if (b.Charging && tv.Level > 0) tv.Level = 0;
                        return tv;
                    }

                    case TrayMetric.BatteryPower:
                    {
                        var b = BatterySnap();
                        // No battery shows "AC". A battery with an unknown rate is reported
                        // missing instead.
                        if (b == null || !b.HasBattery)
                            return new TrayMetricValue { Short = "AC", Tip = Label(m) + ": " + LanguageManager.T("tray.nobat"), Level = -1 };
                        if (!b.RateKnown) return TrayMetricValue.Missing(m);
                        // RateMW is in milliwatts. For example, 32000 gives 32 W, which shows
                        // "32W" and has level 1 only while discharging.
                        double w = b.RateMW / 1000.0;
                        string st = b.Charging ? LanguageManager.T("tray.st.charging") : (b.Discharging ? LanguageManager.T("tray.st.discharging") : "");
                        // A rate of exactly 0 shows "0W" instead of "0.0W". Charging or idle rates
                        // always get level 0.
                        return new TrayMetricValue
                        {
                            Short = w.ToString(w >= 10 || w == 0 ? "0" : "0.0", Inv) + U("W"),
                            Tip = Label(m) + ": " + w.ToString("0.0", Inv) + " W" + (st.Length > 0 ? " (" + st + ")" : ""),
                            Level = b.Discharging ? (w >= 45 ? 2 : (w >= 25 ? 1 : 0)) : 0,
                            Raw = w,
                        };
                    }

                    case TrayMetric.BatteryTime:
                    {
                        var b = BatterySnap();
                        if (b == null || !b.HasBattery)
                            return new TrayMetricValue { Short = "AC", Tip = Label(m) + ": " + LanguageManager.T("tray.nobat"), Level = -1 };
                        // Time left is not shown while charging or on AC power. The tooltip states
                        // which of the two applies.
                        if (b.Charging || b.OnAc)
                            return new TrayMetricValue { Short = "AC", Tip = Label(m) + ": " + (b.Charging ? LanguageManager.T("tray.st.charging") : LanguageManager.T("tray.st.ac")), Level = -1 };
                        if (b.LifeSeconds <= 0) return TrayMetricValue.Missing(m);
                        var ts = System.TimeSpan.FromSeconds(b.LifeSeconds);
                        // Hours come from TotalHours, so values past a day are not wrapped. For
                        // example, 93600 s shows "26:00" and 5400 s shows "1:30" with level 0.
                        // Below 15 minutes gives level 2 and below 45 gives level 1.
                        int h = (int)ts.TotalHours;
                        return new TrayMetricValue
                        {
                            Short = h.ToString(Inv) + ":" + ts.Minutes.ToString("00", Inv),
                            Tip = Label(m) + ": " + h.ToString(Inv) + L(" giờ ", " h ") + ts.Minutes.ToString(Inv) + L(" phút", " min"),
                            Level = ts.TotalMinutes < 15 ? 2 : (ts.TotalMinutes < 45 ? 1 : 0),
                            Raw = ts.TotalMinutes,
                        };
                    }

                    case TrayMetric.NetDown:
                    case TrayMetric.NetUp:
                    case TrayMetric.NetTotal:
                    {
                        // Fails on the very first sample, because a rate needs a previous counter
                        // reading.
                        if (!SampleNet(out double rx, out double tx)) return TrayMetricValue.Missing(m);
                        // NetTotal adds download and upload rates. The arrow prefix appears only
                        // when Arrow allows it.
                        double bps = m == TrayMetric.NetUp ? tx : (m == TrayMetric.NetDown ? rx : rx + tx);
                        string arrow = m == TrayMetric.NetUp ? "↑" : (m == TrayMetric.NetDown ? "↓" : "⇅");
                        return new TrayMetricValue
                        {
                            Short = SpeedShort(bps),
                            Prefix = Arrow(arrow),
                            Tip = Label(m) + ": " + SpeedLong(bps),
                            Level = -1,
                            Metric = m,
                            Raw = SpeedValue(bps),
                        };
                    }

                    case TrayMetric.DiskRead:
                    case TrayMetric.DiskWrite:
                    {
                        // Disk speeds pass allowBits false, so they are always shown in bytes per
                        // second and never in megabits.
                        if (!SampleDisk(m == TrayMetric.DiskRead, out double bps)) return TrayMetricValue.Missing(m);
                        return new TrayMetricValue
                        {
                            Short = SpeedShort(bps, false),
                            Prefix = Arrow(m == TrayMetric.DiskRead ? "R" : "W"),
                            Tip = Label(m) + ": " + SpeedLong(bps, false),
                            Level = -1,
                            Metric = m,
                            Raw = SpeedValue(bps, false),
                        };
                    }

                    case TrayMetric.FanRpm:
                    {
                        // Takes the fastest fan among readings strictly between 0 and 20000 RPM.
                        // DefaultIfEmpty(0) keeps Max from throwing when there are none, which
                        // then gives Missing.
                        double rpm = (App.Sensors.Latest ?? new SensorReading[0])
                            .Where(x => x.Kind == SensorKind.Fan && x.Value > 0 && x.Value < 20000)
                            .Select(x => x.Value).DefaultIfEmpty(0).Max();
                        if (rpm <= 0) return TrayMetricValue.Missing(m);
                        // Speeds of 1000 RPM and above are shown in thousands. For example, 1450
                        // shows "1.5k".
                        return new TrayMetricValue
                        {
                            Short = rpm >= 1000 ? (rpm / 1000).ToString("0.0", Inv) + U("k") : rpm.ToString("0", Inv),
                            Tip = Label(m) + ": " + rpm.ToString("N0", Inv) + " RPM",
                            Level = -1,
                            Raw = rpm,
                        };
                    }

                    case TrayMetric.Clock:
                    {
                        // Uses the local time of day, and the tooltip adds the date in
                        // day/month/year order.
                        var now = System.DateTime.Now;
                        return new TrayMetricValue
                        {
                            Short = now.ToString("HH:mm", Inv),
                            Tip = now.ToString("HH:mm  ·  dd/MM/yyyy", Inv),
                            Level = -1,
                        };
                    }

                    case TrayMetric.Weather:
                    {
                        // The lunar calendar's weather card: its cached reading, refreshed from here
                        // at most once a minute (the service keeps a reading for 30 minutes).
                        long now = Environment.TickCount64;
                        // The tick is stamped before the request, so a failing refresh is retried
                        // only after another minute. The refresh is not awaited, so the cache read
                        // just below may still hold the previous reading.
                        if (_wxTick < 0 || now - _wxTick > 60_000) { _wxTick = now; LunarWeatherService.RefreshAsync(); }
                        var w = LunarWeatherService.State.Cache;
                        if (w == null || double.IsNaN(w.Temp)) return TrayMetricValue.Missing(m);
                        int t = (int)Math.Round(w.Temp);
                        bool en = LanguageManager.IsEnglish;
                        // An AQI below 0 is left out of the text. The level comes only from AQI,
                        // with above 150 giving 2 and above 100 giving 1; anything else has no
                        // level, whatever the temperature.
                        return new TrayMetricValue
                        {
                            Short = t.ToString(Inv) + "°" + (w.Aqi >= 0 ? " · " + w.Aqi.ToString(Inv) : ""),
                            Tip = Label(m) + ": " + t.ToString(Inv) + " °C, " + LunarWeatherLogic.Describe(w.Code, en).Text
                                + (w.Aqi >= 0 ? "  ·  AQI " + w.Aqi.ToString(Inv) + " (" + LunarWeatherLogic.AqiLevel(w.Aqi, en) + ")" : ""),
                            Level = w.Aqi > 150 ? 2 : (w.Aqi > 100 ? 1 : -1),
                            Raw = w.Temp,
                        };
                    }
                }
            }
            catch (Exception ex) { Diag.Silent("TrayMetricReader.Read", ex); return TrayMetricValue.Missing(m); }
            // Metrics with no case above, such as LunarDate and None, end here as Missing.
            return TrayMetricValue.Missing(m);
        }

        /// <summary>Đọc nhiệt GPU cho ô GPU trong icon khay.</summary>
        public static TrayMetricValue ReadGpuTemp()
        {
            try
            {
                // Starts the sensor engine itself, because this public method can be called
                // directly without going through Read.
                App.Sensors.Start();
                var g = App.Sensors.GetGpuTileTemperature();
                // A null result means no GPU temperature source exists at all.
                if (g == null) return TrayMetricValue.Missing(TrayMetric.GpuTemp);
                // GPU đang ngủ → hiện "zz".
                if (g.Asleep) return new TrayMetricValue
                {
                    Short = "zz",
                    Tip = Label(TrayMetric.GpuTemp) + ": " + LanguageManager.T("tray.gpu.sleep"),
                    Level = -1,
                    Metric = TrayMetric.GpuTemp
                };
                // Cold/unknown ≠ nhiệt 0: trả 0°C thì icon xanh "0°" sai sự thật.
                if (!g.Available || double.IsNaN(g.Celsius) || g.Celsius <= 0)
                    return TrayMetricValue.Missing(TrayMetric.GpuTemp);
                // GPU chạy 75-90°C khi chơi là bình thường → 75/87, không dùng 55/70 của ổ cứng.
                var v = Temp(TrayMetric.GpuTemp, g.Celsius, 75, 87);
                // Temp does not set Metric, so it is set here for callers that bypass Read.
                v.Metric = TrayMetric.GpuTemp;
                return v;
            }
            catch (Exception ex) { Diag.Silent("TrayMetricReader.GpuTemp", ex); return TrayMetricValue.Missing(TrayMetric.GpuTemp); }
        }

        /// <summary>
        /// Returns a battery reading cached for 2 seconds. Many battery metrics read in one refresh
        /// then cost a single service call, and InvalidateBattery can cut the cache short.
        /// </summary>
        public BatterySnapshot BatterySnap()
        {
            lock (_gate)
            {
                long now = Environment.TickCount64;
                // TickCount64 is monotonic, so the age check is unaffected by changes to the wall
                // clock.
                if (_batTick >= 0 && now - _batTick < 2000) return _bat;
                _bat = BatteryService.Read(false);
                _batTick = now;
                return _bat;
            }
        }

        private bool SampleNet(out double rxPerSec, out double txPerSec)
        {
            lock (_gate)
            {
                long now = Environment.TickCount64;
                // Within 250 ms the last rates are reused. Download, upload and total icons
                // refreshed together therefore share one sample.
                if (_netRateTick >= 0 && now - _netRateTick < 250)
                { rxPerSec = _rxRate; txPerSec = _txRate; return true; }

                // Sums the byte counters of every interface that is up and not loopback, tunnel or
                // virtual.
                long rx = 0, tx = 0;
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    try
                    {
                        // An interface that throws is logged and skipped, so it adds nothing to
                        // that sample's totals.
                        if (nic.OperationalStatus != OperationalStatus.Up) continue;
                        if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback
                            || nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                        // Description and name are joined and lowercased, so the lowercase
                        // VirtualNic entries match regardless of case.
                        string nm = (nic.Description + " " + nic.Name).ToLowerInvariant();
                        if (VirtualNic.Any(v => nm.Contains(v))) continue;
                        var st = nic.GetIPStatistics();
                        rx += st.BytesReceived; tx += st.BytesSent;
                    }
                    catch (Exception nex) { Diag.Silent("SystemTrayService.Catch", nex); }
                }

                // False only on the first call, when the counters still hold -1. That call stores
                // the baseline and reports no value.
                bool ok = _netRx >= 0;
                double dt = (now - _netTick) / 1000.0;
                // Rate equals the change in bytes divided by the elapsed seconds. For example,
                // 10,000,000 rising to 10,500,000 over 0.5 s gives 1,000,000 B/s. Negative changes
                // are clamped to 0, which happens when an interface drops out of the sum.
                if (ok && dt > 0.2)
                {
                    _rxRate = Math.Max(0, (rx - _netRx) / dt);
                    _txRate = Math.Max(0, (tx - _netTx) / dt);
                }
                // The baseline is always replaced, so the next rate covers only the time since
                // this sample.
                _netRx = rx; _netTx = tx; _netTick = now;
                _netRateTick = now;
                rxPerSec = _rxRate; txPerSec = _txRate;
                return ok;
            }
        }

        /// <summary>
        /// These are lowercase substrings matched against an interface's description and name; any
        /// match excludes that interface from the totals.
        /// </summary>
        private static readonly string[] VirtualNic =
        {
            "virtual", "hyper-v", "vmware", "virtualbox", "loopback", "pseudo",
            "wan miniport", "tap-windows", "wintun", "npcap", "teredo", "isatap",
            "filter-0", "scheduler-0",
        };

        /// <summary>
        /// Reads total disk read or write throughput across all physical disks. Returns false on
        /// the first call and after any failure.
        /// </summary>
        private bool SampleDisk(bool read, out double bytesPerSec)
        {
            bytesPerSec = 0;
            lock (_gate)
            {
                if (_diskFailed) return false;
                try
                {
                    if (_diskRead == null)
                    {
                        // The final argument opens the counters read-only. Both counters are
                        // created together, so testing _diskRead alone is enough to tell whether
                        // setup happened.
                        _diskRead = new System.Diagnostics.PerformanceCounter("PhysicalDisk", "Disk Read Bytes/sec", "_Total", true);
                        _diskWrite = new System.Diagnostics.PerformanceCounter("PhysicalDisk", "Disk Write Bytes/sec", "_Total", true);
                        // A rate counter's first NextValue only sets a baseline, so this call
                        // primes both counters and reports no value yet.
                        _diskRead.NextValue(); _diskWrite.NextValue();
                        return false; // mẫu đầu cần đo 2 lần
                    }
                    var pc = read ? _diskRead : _diskWrite;
                    // Each NextValue gives the average rate since that counter's previous call.
                    // Read and write samples therefore cover different intervals when they are
                    // requested at different times.
                    bytesPerSec = Math.Max(0, pc.NextValue());
                    return true;
                }
                catch (Exception dex) { _diskFailed = true; Diag.Silent("TrayMetricReader.Disk", dex); return false; }
            }
        }

        /// <summary>Bytes/s → Mbps khi cho phép bit và bật <see cref="AppSettings.TraySpeedBits"/>, ngược lại → MB/s.</summary>
        public static double SpeedValue(double bytesPerSec, bool allowBits = true) =>
            (allowBits && AppSettings.TraySpeedBits) ? bytesPerSec * 8.0 / 1_000_000 : bytesPerSec / 1_048_576.0;

        /// <summary>Tự chuyển M→G khi vượt 999,5 để số không tràn khung icon.</summary>
        private static string SpeedShort(double bytesPerSec, bool allowBits = true)
        {
            // Example with bits on: 1,500,000 B/s is 12 Mbps and shows "12". Without bits,
            // 5,000,000 B/s is about 4.77 MB/s and shows "4.8".
            double mbps = SpeedValue(bytesPerSec, allowBits);
            // At 999.5 and above the value would round to four digits, so it switches to the G
            // unit. For example, 150,000,000 B/s in bits is 1200 Mbps, which shows "1.2G".
            if (mbps >= 999.5)
            {
                // The divisor follows the unit: decimal 1000 for megabits and binary 1024 for the
                // MB/s value.
                double div = allowBits && AppSettings.TraySpeedBits ? 1000d : 1024d;
                double g = mbps / div;
                return g.ToString(g < 9.95 ? "0.0" : "0", Inv) + "G";
            }
            // Below 0.05 the value shows "0" and never "0.0". From 9.95 upward decimals are
            // dropped so that the text stays short.
            return mbps >= 9.95 ? mbps.ToString("0", Inv)
                 : mbps >= 0.05 ? mbps.ToString("0.0", Inv)
                 : "0";
        }

        private static string SpeedLong(double bytesPerSec, bool allowBits = true)
        {
            // With bits on, the value is decimal megabits, switching to Gbps at 1000. For example,
            // 1,250,000 B/s gives "10.0 Mbps".
            if (allowBits && AppSettings.TraySpeedBits)
            {
                double gbps = bytesPerSec * 8.0 / 1_000_000;
                if (gbps >= 1000) return (gbps / 1000).ToString("0.00", Inv) + " Gbps";
                return (gbps < 10 ? gbps.ToString("0.00", Inv) : gbps.ToString("0.0", Inv)) + " Mbps";
            }
            string[] u = { "B/s", "KB/s", "MB/s", "GB/s" };
            double v = bytesPerSec; int i = 0;
            // Divides by 1024 until the value is under 1024 or GB/s is reached. For example,
            // 3,500,000 B/s gives "3.3 MB/s", and B/s values carry no decimals.
            while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
            return v.ToString(i == 0 ? "0" : "0.0", Inv) + " " + u[i];
        }

        // ---------------- helpers ----------------

        private static TrayMetricValue Pct(TrayMetric m, double v, double warn, double crit)
        {
            // Clamps to 0–100 before rounding, so out-of-range inputs never produce odd text. The
            // level uses the clamped unrounded value, while the text uses the rounded one.
            v = Math.Max(0, Math.Min(100, v));
            int n = (int)Math.Round(v);
            return new TrayMetricValue
            {
                Short = n >= 100 ? "100" : n.ToString(Inv) + U("%"),
                Tip = Label(m) + ": " + n.ToString(Inv) + " %",
                Level = v >= crit ? 2 : (v >= warn ? 1 : 0),
                Raw = v,
                Frac = (float)(v / 100.0),
            };
        }

        private static TrayMetricValue Temp(TrayMetric m, double c, double warn, double crit)
        {
            // Rounds for display and grades on the unrounded value. For example, 99.6 gives "100"
            // with no degree sign, since three digits already fill the short text.
            int n = (int)Math.Round(c);
            return new TrayMetricValue
            {
                Short = n >= 100 ? n.ToString(Inv) : n.ToString(Inv) + U("°"),
                Tip = Label(m) + ": " + n.ToString(Inv) + " °C",
                Level = c >= crit ? 2 : (c >= warn ? 1 : 0),
                Raw = c,
            };
        }

        public void Dispose()
        {
            // Each counter is disposed in its own try, so a failure on the read counter still lets
            // the write counter be released.
            try { _diskRead?.Dispose(); } catch (Exception ex) { Diag.Silent("SystemTrayService.Catch", ex); }
            try { _diskWrite?.Dispose(); } catch (Exception ex) { Diag.Silent("SystemTrayService.Catch", ex); }
        }
    }
}
