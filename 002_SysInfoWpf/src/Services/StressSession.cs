/*
 * Collects readings during a stress test and turns them into a verdict and a text report.
 * StressSession takes timed samples of temperature, power, load, max clock and a throttling flag
 * between Start and Finish. It keeps each series in a RunningStat and the clock points in a list.
 * Finish compares early and late clocks, picks Hot, Warm, Good or Unknown from fixed thresholds,
 * and fills a StressResult, whose ToText and ToStatsText format the numbers. StressPowerMonitor
 * tracks charger samples on its own, counting unplugs, replugs and battery time, while Finish
 * takes charger flags and a detail string from its caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SysInfoWpf.Services
{
    /// <summary>Theo dõi nguồn sạc trong lúc stress test: mất / có lại sạc, thời gian chạy pin, mức tụt pin.</summary>
    public sealed class StressPowerMonitor
    {
        /// <summary>
        /// Time of the previous accepted sample. Start sets it to NaN so the first sample of a run
        /// adds no battery time.
        /// </summary>
        private double _lastT = double.NaN;

        public bool Running { get; private set; }
        public bool Known { get; private set; }
        public bool HasBattery { get; private set; }
        public bool OnAc { get; private set; }
        public bool StartOnAc { get; private set; }
        public int Unplugs { get; private set; }
        public int Replugs { get; private set; }
        /// <summary>
        /// Seconds counted while the previous sample was off AC, and only while Running.
        /// </summary>
        public double BatterySeconds { get; private set; }
        /// <summary>
        /// -1 means no percentage is known yet; Drain treats any negative value as unknown.
        /// </summary>
        public int Percent { get; private set; } = -1;
        public int StartPercent { get; private set; } = -1;

        /// <summary>
        /// Resets the counters and takes the current OnAc and Percent as the run's baseline. If no
        /// sample has been read yet, the first known sample in Sample replaces that baseline.
        /// </summary>
        public void Start()
        {
            Running = true;
            Unplugs = 0;
            Replugs = 0;
            BatterySeconds = 0d;
            _lastT = double.NaN;
            StartOnAc = OnAc;
            StartPercent = Percent;
        }

        public void Stop()
        {
            Running = false;
        }

        /// <summary>Nhận một mẫu trạng thái sạc; trả về dòng sự kiện nguồn hoặc chuỗi rỗng.</summary>
        public string Sample(int acLine, int percent, bool hasBattery, double tSec)
        {
            // Only 0 and 1 are accepted. Any other code is dropped without touching state or the
            // timestamp.
            if (acLine != 0 && acLine != 1) return "";
            bool onAc = acLine == 1;
            string evt = "";

            // The first valid sample only seeds state and the baseline; no event or battery time
            // is counted for it.
            if (!Known)
            {
                Known = true;
                OnAc = onAc;
                Percent = percent;
                HasBattery = hasBattery;
                if (Running)
                {
                    StartOnAc = onAc;
                    StartPercent = percent;
                }
                _lastT = tSec;
                return "";
            }

            // The interval since the last sample is charged to battery when the previous state was
            // off AC. For example, samples at 10 s and 12.5 s with OnAc false add 2.5 s. Equal or
            // earlier timestamps add nothing.
            if (Running && !double.IsNaN(_lastT) && tSec > _lastT && !OnAc)
                BatterySeconds += tSec - _lastT;

            // Edges are found by comparing the stored OnAc with the new onAc, so the two blocks
            // can never both fire. Events are counted only while Running, but the state below
            // updates either way.
            if (Running && OnAc && !onAc)
            {
                Unplugs++;
                evt = "NGUỒN: MẤT SẠC lúc " + Fmt(tSec) + " (lần " + Unplugs.ToString()
                    + ") - laptop sẽ tự hạ xung khi mất sạc.";
            }
            if (Running && !OnAc && onAc)
            {
                Replugs++;
                evt = "NGUỒN: có lại sạc lúc " + Fmt(tSec) + ".";
            }

            OnAc = onAc;
            HasBattery = hasBattery;
            // A negative percent keeps the last known value, so one missing reading does not erase
            // Drain.
            if (percent >= 0) Percent = percent;
            _lastT = tSec;
            return evt;
        }

        /// <summary>
        /// Positive means the battery fell; for example, start 80 and now 77 gives 3. The value is
        /// negative when the battery charged.
        /// </summary>
        public int? Drain => StartPercent < 0 || Percent < 0 ? null : StartPercent - Percent;

        /// <summary>
        /// Example: started on AC with no unplugs and the battery went from 80 to 78, so Drain is 2
        /// and this is true. Charging gives a negative drain and never counts.
        /// </summary>
        public bool WeakCharger => StartOnAc && Unplugs == 0 && HasBattery && Drain.HasValue && Drain.Value >= 2;

        /// <summary>
        /// True for any unplug, a weak charger, or a machine with a known battery that is currently
        /// off AC.
        /// </summary>
        public bool PowerLimited => Unplugs > 0 || WeakCharger || (Known && HasBattery && !OnAc);

        /// <summary>
        /// Checks run from most to least severe and the first match wins. One unplug plus one
        /// replug totals 2 and reports flaky charging; a single unplug with no replug reports the
        /// unplug message.
        /// </summary>
        public (string Sev, string Text) Status()
        {
            if (!Known)
                return ("Info", "Đang đọc trạng thái sạc...");
            if (!HasBattery && OnAc)
                return ("Ok", "Nguồn điện lưới (máy không có pin)");

            string pct = Percent >= 0 ? " · pin " + Percent.ToString() + " %" : "";
            if (Unplugs + Replugs >= 2)
                return ("Error", "Sạc chập chờn: mất / có lại " + (Unplugs + Replugs).ToString()
                    + " lần - jack hoặc dây sạc lỏng, adapter chập chờn" + pct);
            if (Unplugs > 0)
                return ("Error", "Mất sạc " + Unplugs.ToString() + " lần trong lúc chạy - kiểm tra jack / dây sạc" + pct);
            if (WeakCharger)
                return ("Warn", "Đang cắm sạc nhưng pin vẫn tụt " + Drain!.Value.ToString()
                    + " % - sạc công suất thấp / không đúng loại" + pct);
            if (!OnAc)
                return ("Warn", "Đang chạy PIN - laptop thường tự giảm công suất CPU/GPU khi không cắm sạc" + pct);
            return ("Ok", "Đang cắm sạc" + pct);
        }

        /// <summary>
        /// Uses the same priority as Status but without the flaky-charging case; returns empty
        /// until a state is known.
        /// </summary>
        public string ThrottleCause()
        {
            if (!Known) return "";
            if (Unplugs > 0) return "có thể do MẤT SẠC trong lúc chạy (jack / dây sạc lỏng)";
            if (WeakCharger) return "có thể do SẠC YẾU (cắm sạc mà pin vẫn tụt)";
            if (HasBattery && !OnAc) return "có thể do đang CHẠY PIN";
            return "nguồn sạc ổn định -> thường do QUÁ NHIỆT (keo tản nhiệt khô, quạt bẩn / yếu)";
        }

        public string Summary()
        {
            if (!Known) return "NGUỒN: không đọc được trạng thái sạc.";
            var status = Status();
            // Battery time is shown only from one second up.
            string battery = BatterySeconds >= 1d ? " | chạy pin " + Fmt(BatterySeconds) : "";
            string drain = Drain.HasValue
                ? " | pin " + StartPercent.ToString() + " % -> " + Percent.ToString() + " %"
                : "";
            return "NGUỒN: " + status.Item2 + battery + drain;
        }

        /// <summary>
        /// Negative seconds clamp to zero. Under an hour the format is mm:ss (125 gives 02:05),
        /// otherwise h:mm:ss (3725 gives 1:02:05).
        /// </summary>
        private static string Fmt(double sec)
        {
            TimeSpan ts = TimeSpan.FromSeconds(Math.Max(0d, sec));
            return ts.ToString(ts.TotalHours >= 1d ? "h\\:mm\\:ss" : "mm\\:ss", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Thống kê chạy: số mẫu, trung bình, nhỏ nhất, lớn nhất (bỏ qua NaN / vô cực).</summary>
    public sealed class RunningStat
    {
        private double _sum;

        public int Count { get; private set; }
        public double Min { get; private set; } = double.NaN;
        public double Max { get; private set; } = double.NaN;

        /// <summary>
        /// NaN when there are no samples, which is why callers check Has before formatting.
        /// </summary>
        public double Avg => Count <= 0 ? double.NaN : _sum / Count;
        public bool Has => Count > 0;

        /// <summary>
        /// NaN and infinities are skipped entirely, so they affect neither Count nor the average.
        /// Min and Max stay NaN until the first accepted value.
        /// </summary>
        public void Add(double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) return;
            Count++;
            _sum += v;
            if (double.IsNaN(Min) || v < Min) Min = v;
            if (double.IsNaN(Max) || v > Max) Max = v;
        }

        public void Reset()
        {
            Count = 0;
            _sum = 0d;
            Min = Max = double.NaN;
        }
    }

    /// <summary>Kết quả một phiên stress test.</summary>
    public sealed class StressResult
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public TimeSpan Duration;
        /// <summary>
        /// Finish replaces these defaults with the session's own RunningStat objects, not copies,
        /// so a later StressSession.Start resets the numbers this result shows.
        /// </summary>
        public RunningStat CpuTemp = new RunningStat();
        public RunningStat GpuTemp = new RunningStat();
        public RunningStat CpuPower = new RunningStat();
        public RunningStat CpuLoad = new RunningStat();
        public double ThrottlePct;
        public double ClockStartMhz = double.NaN;
        public double ClockEndMhz = double.NaN;
        /// <summary>
        /// NaN means there were too few clock samples to compare. A positive value is a drop and a
        /// negative value is a rise.
        /// </summary>
        public double ClockDropPct = double.NaN;
        public StressVerdict Verdict;
        public string VerdictTitle = "";
        public string VerdictDetail = "";
        public List<string> Notes = new List<string>();

        /// <summary>
        /// Formats one statistic as whole degrees, or N/A when the series has no samples.
        /// </summary>
        private static string C(RunningStat s, Func<RunningStat, double> f)
        {
            if (!s.Has) return "N/A";
            return f(s).ToString("F0", Inv) + " °C";
        }

        /// <summary>
        /// Compact form: the clock part appears only when a drop was computed, and the power part
        /// only when any power sample exists.
        /// </summary>
        public string ToStatsText()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Số liệu phiên " + Duration.ToString("hh\\:mm\\:ss", Inv) + ":");
            sb.AppendLine("Nhiệt CPU: cao nhất " + C(CpuTemp, s => s.Max) + ", trung bình " + C(CpuTemp, s => s.Avg)
                + " | Nhiệt GPU: cao nhất " + C(GpuTemp, s => s.Max) + ", trung bình " + C(GpuTemp, s => s.Avg));
            sb.Append("Tụt xung: " + ThrottlePct.ToString("F0", Inv) + " % thời gian");
            if (!double.IsNaN(ClockDropPct))
                sb.Append(" | Xung CPU " + ClockStartMhz.ToString("F0", Inv) + " -> " + ClockEndMhz.ToString("F0", Inv) + " MHz");
            if (CpuPower.Has)
                sb.Append(" | Công suất CPU TB " + CpuPower.Avg.ToString("F1", Inv) + " W");
            return sb.ToString();
        }

        public string ToText()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("KẾT QUẢ STRESS TEST - " + VerdictTitle);
            sb.AppendLine(VerdictDetail);
            sb.AppendLine("Thời gian chạy: " + Duration.ToString("hh\\:mm\\:ss", Inv));
            sb.AppendLine("Nhiệt CPU: cao nhất " + C(CpuTemp, s => s.Max) + ", trung bình " + C(CpuTemp, s => s.Avg));
            sb.AppendLine("Nhiệt GPU: cao nhất " + C(GpuTemp, s => s.Max) + ", trung bình " + C(GpuTemp, s => s.Avg));
            sb.AppendLine("Thời gian tụt xung (Throttling): " + ThrottlePct.ToString("F0", Inv) + " %");
            // Example: 3000 MHz at start and 2400 MHz at end give ClockDropPct 20 and print "giảm
            // 20 %". A rise prints "tăng" with the absolute value.
            if (!double.IsNaN(ClockDropPct))
                sb.AppendLine("Xung CPU: " + ClockStartMhz.ToString("F0", Inv) + " MHz lúc đầu -> "
                    + ClockEndMhz.ToString("F0", Inv) + " MHz cuối phiên ("
                    + (ClockDropPct >= 0d ? "giảm " : "tăng ") + Math.Abs(ClockDropPct).ToString("F0", Inv) + " %)");
            if (CpuPower.Has)
                sb.AppendLine("Công suất CPU trung bình: " + CpuPower.Avg.ToString("F1", Inv)
                    + " W (cao nhất " + CpuPower.Max.ToString("F1", Inv) + " W)");
            foreach (string note in Notes)
                sb.AppendLine("- " + note);
            // TrimEnd removes the trailing newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }
    }

    /// <summary>Thu mẫu trong phiên stress test và đánh giá tản nhiệt khi kết thúc.</summary>
    public sealed class StressSession
    {
        /// <summary>
        /// Hot and warm thresholds are used by Finish; any single metric crossing its threshold is
        /// enough.
        /// </summary>
        public const double HotTempC = 95d;
        public const double WarmTempC = 85d;
        public const double HotThrottlePct = 10d;
        public const double WarmThrottlePct = 2d;
        public const double HotDropPct = 25d;
        public const double WarmDropPct = 12d;
        public const double GpuHotC = 90d;
        public const double MinMeaningfulSeconds = 60d;
        /// <summary>
        /// Load percentage below which clock samples are discarded.
        /// </summary>
        private const double LoadForClock = 70d;

        private readonly RunningStat _cpu = new RunningStat();
        private readonly RunningStat _gpu = new RunningStat();
        private readonly RunningStat _pwr = new RunningStat();
        private readonly RunningStat _load = new RunningStat();
        private readonly List<(double T, double Mhz)> _clk = new List<(double T, double Mhz)>();
        private int _ticks;
        private int _thrTicks;

        public bool Running { get; private set; }
        public RunningStat CpuTemp => _cpu;
        public RunningStat GpuTemp => _gpu;

        /// <summary>
        /// Share of samples flagged as throttling; for example, 6 of 120 ticks gives 5.
        /// </summary>
        public double ThrottlePct => _ticks <= 0 ? 0d : _thrTicks * 100d / _ticks;

        /// <summary>
        /// Clears all stats and the clock list. Finish hands these same objects to its result, so
        /// restarting also resets the figures in earlier results.
        /// </summary>
        public void Start()
        {
            Running = true;
            _cpu.Reset();
            _gpu.Reset();
            _pwr.Reset();
            _load.Reset();
            _clk.Clear();
            _ticks = 0;
            _thrTicks = 0;
        }

        public void Sample(double t, double? cpuTempC, double? gpuTempC, double? cpuPowerW, double? maxClockMhz,
            double cpuLoad, bool throttling)
        {
            // Samples taken outside Start and Stop or Finish are ignored, tick counts included.
            if (!Running) return;
            _ticks++;
            if (throttling) _thrTicks++;
            // Temperatures not strictly between 0 and 150 °C, and power at or below 0.05 W, count
            // as missing readings. Load is always passed to Add, which drops NaN.
            if (cpuTempC.HasValue && cpuTempC.Value > 0d && cpuTempC.Value < 150d) _cpu.Add(cpuTempC.Value);
            if (gpuTempC.HasValue && gpuTempC.Value > 0d && gpuTempC.Value < 150d) _gpu.Add(gpuTempC.Value);
            if (cpuPowerW.HasValue && cpuPowerW.Value > 0.05) _pwr.Add(cpuPowerW.Value);
            _load.Add(cpuLoad);
            // Xung chỉ có nghĩa khi CPU đang tải nặng.
            if (maxClockMhz.HasValue && maxClockMhz.Value > 200d && cpuLoad >= LoadForClock)
                _clk.Add((t, maxClockMhz.Value));
        }

        public void Stop()
        {
            Running = false;
        }

        /// <summary>
        /// Also clears Running, so Stop need not be called first.
        /// </summary>
        public StressResult Finish(TimeSpan duration, bool chargerProblem, bool onBattery, string powerDetail)
        {
            Running = false;
            StressResult r = new StressResult
            {
                Duration = duration,
                CpuTemp = _cpu,
                GpuTemp = _gpu,
                CpuPower = _pwr,
                CpuLoad = _load,
                ThrottlePct = ThrottlePct
            };

            // Xung lúc đầu (giây 3 - 25) so với cuối phiên.
            List<double> early = _clk.Where(x => x.T >= 3d && x.T <= 25d).Select(x => x.Mhz).ToList();
            // The late window starts 60 s before the last clock sample but never before 30 s,
            // which keeps it apart from the early window. For example, a last sample at 600 gives
            // a window from 540; a last sample at 50 gives one from 30.
            double endT = _clk.Count > 0 ? _clk[_clk.Count - 1].T : 0d;
            List<double> late = _clk.Where(x => x.T >= Math.Max(30d, endT - 60d)).Select(x => x.Mhz).ToList();
            // Each window needs at least five samples, otherwise the clock fields stay NaN.
            if (early.Count >= 5 && late.Count >= 5)
            {
                r.ClockStartMhz = early.Average();
                r.ClockEndMhz = late.Average();
                r.ClockDropPct = (r.ClockStartMhz - r.ClockEndMhz) / r.ClockStartMhz * 100d;
            }

            if (!_cpu.Has)
            {
                r.Verdict = StressVerdict.Unknown;
                r.VerdictTitle = "Chưa đủ dữ liệu";
                r.VerdictDetail = "Không đọc được nhiệt độ CPU thật trong phiên này nên không đánh giá được tản nhiệt (xem dòng \"Nhiệt độ CPU\" để biết lý do).";
            }
            else
            {
                // A missing clock comparison counts as no drop.
                double drop = double.IsNaN(r.ClockDropPct) ? 0d : r.ClockDropPct;
                // Hot is checked before warm. Example: max 88 °C, throttling 1 % and a 15 % drop
                // is not hot, but it is warm because of the drop.
                bool hot = _cpu.Max >= HotTempC || r.ThrottlePct >= HotThrottlePct || drop >= HotDropPct;
                bool warm = _cpu.Max >= WarmTempC || r.ThrottlePct >= WarmThrottlePct || drop >= WarmDropPct;
                string maxC = _cpu.Max.ToString("F0", CultureInfo.InvariantCulture);
                if (hot)
                {
                    r.Verdict = StressVerdict.Hot;
                    r.VerdictTitle = "Nóng - nên vệ sinh, thay keo tản nhiệt";
                    r.VerdictDetail = "CPU lên " + maxC + " °C" + Reasons(r, drop)
                        + ". Máy quá nhiệt / tụt xung rõ rệt khi chạy nặng: nên vệ sinh quạt, thay keo tản nhiệt"
                        + (chargerProblem ? " và kiểm tra lại sạc (xem lưu ý nguồn bên dưới)." : ".");
                }
                else if (warm)
                {
                    r.Verdict = StressVerdict.Warm;
                    r.VerdictTitle = "Khá - nóng nhưng vẫn giữ được hiệu năng";
                    r.VerdictDetail = "CPU lên " + maxC + " °C" + Reasons(r, drop)
                        + ". Dùng bình thường ổn; nếu hay chạy nặng lâu nên vệ sinh quạt / thay keo.";
                }
                else
                {
                    r.Verdict = StressVerdict.Good;
                    r.VerdictTitle = "Tản nhiệt tốt";
                    r.VerdictDetail = "CPU cao nhất " + maxC + " °C, xung nhịp giữ ổn định khi chạy nặng.";
                }
            }

            // Each note is checked independently of the others and of the verdict.
            if (duration.TotalSeconds < MinMeaningfulSeconds)
                r.Notes.Add("Thời gian test ngắn (dưới 1 phút) - nên chạy 10 - 15 phút để kết quả đáng tin.");
            if (_gpu.Has && _gpu.Max >= GpuHotC)
                r.Notes.Add("GPU lên " + _gpu.Max.ToString("F0", CultureInfo.InvariantCulture) + " °C - card đồ họa khá nóng.");
            // powerDetail is used when it is not blank; otherwise the wording depends on
            // onBattery.
            if (chargerProblem || onBattery)
                r.Notes.Add("Nguồn điện: "
                    + (string.IsNullOrWhiteSpace(powerDetail) ? (onBattery ? "chạy pin" : "sạc không ổn định") : powerDetail)
                    + " - laptop tự hạ xung khi thiếu nguồn, kết quả có thể thấp hơn thực tế.");
            if (_load.Has && _load.Avg < 50d)
                r.Notes.Add("Tải CPU trung bình chỉ " + _load.Avg.ToString("F0", CultureInfo.InvariantCulture)
                    + " % - hãy chọn CPU trong \"Đối tượng tải\" để test đúng.");
            return r;
        }

        /// <summary>
        /// Applies the warm thresholds for both verdicts. A hot result caused only by temperature
        /// can therefore list no reasons and gets an empty string.
        /// </summary>
        private static string Reasons(StressResult r, double drop)
        {
            List<string> reasons = new List<string>();
            if (r.ThrottlePct >= WarmThrottlePct)
                reasons.Add("tụt xung " + r.ThrottlePct.ToString("F0", CultureInfo.InvariantCulture) + " % thời gian");
            if (drop >= WarmDropPct)
                reasons.Add("xung giảm " + drop.ToString("F0", CultureInfo.InvariantCulture) + " % so với lúc đầu");
            return reasons.Count <= 0 ? "" : ", " + string.Join(", ", reasons);
        }
    }
}
