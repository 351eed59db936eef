using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading;

namespace SysInfoWpf.Services
{
    public sealed class GpuLoadInfo
    {
        public string Name = "";
        public bool Integrated;
        public bool Discrete;
        public double LoadPercent;
    }

    public sealed class SystemMetricsSnapshot
    {
        public static readonly SystemMetricsSnapshot Empty = new SystemMetricsSnapshot();
        public bool CpuReady;
        public bool GpuReady;
        public double CpuLoadPercent;
        public double CpuClockGhz;
        public long TakenAtMs;
        public GpuLoadInfo[] Gpus = Array.Empty<GpuLoadInfo>();
    }

    /// <summary>
    /// A single background sampler publishes a new snapshot object every sample. Readers take the
    /// reference once and read from that.
    /// </summary>
    public static class SystemMetricService
    {
        private static readonly object _gate = new object();
        private static volatile bool _active = true;
        private static CancellationTokenSource _cts;
        private static volatile SystemMetricsSnapshot _snap = SystemMetricsSnapshot.Empty;
        private static volatile bool _pinned;
        private static double _baseClockGhz;
        private static bool _baseFromCaller;
        private static volatile bool _shutdown;

        private const int PeriodMs = 1000;

        public static event Action Updated;

        private static volatile bool _powerSaving;
        public static void SetPowerSaving(bool enabled) => _powerSaving = enabled;

        public static double CurrentCpuLoad { get { return _snap.CpuLoadPercent; } }
        public static double CurrentCpuClockGhz { get { return _snap.CpuClockGhz; } }
        /// <summary>
        /// Gpus is copied to a local so the length check and the index use the same array even if
        /// the worker swaps _snap in between.
        /// </summary>
        public static double Gpu1Load { get { var g = _snap.Gpus; return g.Length >= 1 ? g[0].LoadPercent : 0; } }
        public static double Gpu2Load { get { var g = _snap.Gpus; return g.Length >= 2 ? g[1].LoadPercent : 0; } }
        public static string Gpu1Name { get { var g = _snap.Gpus; return g.Length >= 1 ? g[0].Name : ""; } }
        public static string Gpu2Name { get { var g = _snap.Gpus; return g.Length >= 2 ? g[1].Name : ""; } }
        public static bool IsDualGpu { get { return _snap.Gpus.Length >= 2; } }
        /// <summary>
        /// This relies on ReadGpus ordering integrated GPUs before discrete ones. A load under 0.5%
        /// counts as asleep.
        /// </summary>
        public static bool Gpu2IsAsleep { get { var g = _snap.Gpus; return g.Length >= 2 && g[1].LoadPercent < 0.5; } }

        public static void Start(double baseClockGhz = 0) => StartMonitoring(baseClockGhz);
        public static void Initialize(double baseClockGhz = 0) => StartMonitoring(baseClockGhz);
        public static void Shutdown() { _shutdown = true; StopMonitoring(); }

        public static void StartMonitoring(double baseClockGhz = 0)
        {
            lock (_gate)
            {
                // Only one worker runs at a time. Shutdown is permanent: Start, Pin and
                // GetSnapshot never restart sampling after it.
                if (_cts != null || _shutdown) return;
                // A caller's base clock is only taken when a worker actually launches. It also
                // stops Init from probing the clock.
                if (baseClockGhz > 0) { _baseClockGhz = baseClockGhz; _baseFromCaller = true; }
                _cts = new CancellationTokenSource();
                var token = _cts.Token;
                new Thread(() => Worker(token))
                {
                    IsBackground = true,
                    Name = "SystemMetric",
                    Priority = ThreadPriority.AboveNormal,
                }.Start();
            }
        }

        public static void StopMonitoring()
        {
            lock (_gate)
            {
                _cts?.Cancel();
                _cts = null;
            }
        }

        public static void Pin()
        {
            _pinned = true;
            _active = true;
            StartMonitoring();
        }

        public static void SetActive(bool active)
        {
            // Once pinned, SetActive(false) cannot pause sampling, since nothing here clears
            // _pinned.
            _active = active || _pinned;
            if (_active) StartMonitoring();
        }

        public static SystemMetricsSnapshot GetSnapshot()
        {
            // Unlike PeekSnapshot, this starts sampling. Until the first sample it returns Empty,
            // with CpuReady false.
            StartMonitoring();
            return _snap;
        }

        public static SystemMetricsSnapshot PeekSnapshot() => _snap;

        public static double GetGpuUtilization(string gpuIdentifier = "")
        {
            var gpus = GetSnapshot().Gpus;
            if (gpus.Length == 0) return 0;
            if (!string.IsNullOrWhiteSpace(gpuIdentifier))
            {
                // Uses a case-insensitive substring match and takes the first hit. If the
                // identifier is blank or nothing matches, it returns the highest load of any GPU.
                var match = gpus.FirstOrDefault(x => x.Name.IndexOf(gpuIdentifier, StringComparison.OrdinalIgnoreCase) >= 0);
                if (match != null) return Math.Round(match.LoadPercent, 0);
            }
            return Math.Round(gpus.Max(x => x.LoadPercent), 0);
        }

        public static string ShortGpuName(string name)
        {
            // For example, "NVIDIA GeForce RTX 4060 Laptop GPU" becomes "RTX 4060".
            var s = Regex.Replace(name ?? "", @"\((R|TM|tm|r)\)|\bNVIDIA\b|\bGeForce\b|\bGraphics\b|\bLaptop GPU\b|\bwith Max-Q Design\b|\bAMD\b|\bSeries\b", " ", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"\s+", " ").Trim();
            if (Regex.IsMatch(name ?? "", "Intel", RegexOptions.IgnoreCase) && !s.StartsWith("Intel", StringComparison.OrdinalIgnoreCase))
                s = "Intel " + s;
            // If everything was stripped (for example just "NVIDIA"), the original name is
            // returned.
            return s.Length > 0 ? s : name ?? "";
        }

        // ───── internal ─────

        private sealed class Counters : IDisposable
        {
            public PerformanceCounter Utility;
            public PerformanceCounter Perf;
            public long PrevIdle;
            public long PrevKernel;
            public long PrevUser;
            public bool HaveBaseline;
            public double LastLoad;
            public void Dispose()
            {
                try { Utility?.Dispose(); } catch (Exception ex) { Diag.Silent("SystemMetricService.Catch", ex); }
                try { Perf?.Dispose(); } catch (Exception ex) { Diag.Silent("SystemMetricService.Catch", ex); }
            }
        }

        private static void Worker(CancellationToken ct)
        {
            using var c = new Counters();
            // An init failure is not fatal, because the GetSystemTimes fallback still works.
            try { Init(c); } catch (Exception ex) { Diag.Log("CPU", "Warn", "Khởi tạo bộ đếm CPU lỗi: " + Diag.Reason(ex), ex); }
            // The baseline is taken before the first tick so the first sample can compute a delta.
            c.HaveBaseline = Native.GetSystemTimes(out c.PrevIdle, out c.PrevKernel, out c.PrevUser);

            try
            {
                using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(PeriodMs));
                int tick = 0;
                while (!ct.IsCancellationRequested)
                {
                    if (!timer.WaitForNextTickAsync(ct).AsTask().GetAwaiter().GetResult()) break;
                    // Power saving samples every third tick (3 s). The tick count resets once
                    // power saving is off.
                    if (_powerSaving && (++tick % 3) != 0) continue;  // 3s interval in power-saving mode
                    if (!_powerSaving) tick = 0;
                    // While inactive there is no sampling and no Updated event, and _snap keeps
                    // its last values. Clearing the baseline stops the first delta after resuming
                    // from spanning the pause.
                    if (!_active) { c.HaveBaseline = false; continue; }  // restart delta after a pause
                    try { Sample(c); } catch (Exception ex) { Diag.Silent("SystemMetric.Sample", ex); }
                    // Raised on the worker thread, even when Sample threw, so WPF handlers must
                    // marshal to the dispatcher.
                    try { Updated?.Invoke(); } catch (Exception ex) { Diag.Silent("SystemMetric.Updated", ex); }
                }
            }
            catch (OperationCanceledException ex) { Diag.Silent("SystemMetricService.Catch", ex); }
            catch (Exception ex) { Diag.Silent("SystemMetric.Loop", ex); }
        }

        private static void Init(Counters c)
        {
            try
            {
                // Utilization counter; on failure fall back to GetSystemTimes deltas.
                c.Utility = new PerformanceCounter("Processor Information", "% Processor Utility", "_Total");
                // A rate counter returns 0 on its first read. This priming read makes the first
                // Sample return a real value.
                c.Utility.NextValue();
            }
            catch (Exception ex) { c.Utility = null; Diag.Silent("SystemMetric.UtilityCounter", ex); }

            // This is outside any try, so a failure here leaves Perf null and skips base-clock
            // detection.
            c.Perf = new PerformanceCounter("Processor Information", "% Processor Performance", "_Total");
            c.Perf.NextValue();

            if (!_baseFromCaller)
            {
                double baseMhz = 0;
                try
                {
                    using var p = new PerformanceCounter("Processor Information", "Processor Frequency", "_Total");
                    baseMhz = p.NextValue();
                }
                catch (Exception ex) { Diag.Silent("SystemMetricService.Catch", ex); }
                // Only 400–9000 MHz is accepted. If neither source is in range, _baseClockGhz
                // keeps its previous value, and while it is 0 no clock is reported.
                if (baseMhz < 400 || baseMhz > 9000)
                {
                    try { baseMhz = Wmi.First("Win32_Processor", @"root\cimv2", null, "Sensor", "MaxClockSpeed")?.D("MaxClockSpeed") ?? 0; }
                    catch (Exception ex) { Diag.Silent("SystemMetric.BaseClock", ex); }
                }
                if (baseMhz >= 400 && baseMhz <= 9000) _baseClockGhz = baseMhz / 1000.0;
            }
        }

        private static void Sample(Counters c)
        {
            var snap = new SystemMetricsSnapshot();

            bool cpuReady = false;
            if (c.Utility != null)
            {
                try
                {
                    // After one failure Utility is dropped for the life of this worker, and later
                    // samples use GetSystemTimes.
                    c.LastLoad = Math.Min(100, Math.Max(0, c.Utility.NextValue()));
                    cpuReady = true;
                }
                catch (Exception ex) { c.Utility = null; Diag.Silent("SystemMetric.Utility", ex); }
            }
            // The baseline updates on every sample so the fallback has a fresh delta if the
            // counter fails later.
            if (Native.GetSystemTimes(out long idle, out long kernel, out long user))
            {
                if (!cpuReady && c.HaveBaseline)
                {
                    long dIdle = idle - c.PrevIdle;
                    // Kernel time includes idle time. For example, kernel 600, user 400 and idle
                    // 500 give (1000-500)*100/1000 = 50%.
                    long dTotal = (kernel - c.PrevKernel) + (user - c.PrevUser);
                    if (dTotal > 0)
                    {
                        c.LastLoad = Math.Min(100, Math.Max(0, (dTotal - dIdle) * 100.0 / dTotal));
                        cpuReady = true;
                    }
                }
                c.PrevIdle = idle; c.PrevKernel = kernel; c.PrevUser = user; c.HaveBaseline = true;
            }
            // LastLoad keeps its previous value when nothing new was read, and CpuReady false
            // marks it as stale.
            snap.CpuLoadPercent = c.LastLoad;
            snap.CpuReady = cpuReady;

            if (c.Perf != null)
            {
                try
                {
                    double perfPct = c.Perf.NextValue();
                    // For example, a 2.5 GHz base at 140% gives 3.5 GHz.
                    if (_baseClockGhz > 0) snap.CpuClockGhz = Math.Round(_baseClockGhz * (perfPct / 100.0), 2);
                }
                catch (Exception ex) { Diag.Silent("SystemMetric.Clock", ex); }
            }

            ReadGpus(snap);
            snap.TakenAtMs = Environment.TickCount64;
            // The snapshot is fully built before one reference write publishes it, so readers
            // never see a half-filled one.
            _snap = snap;
        }

        private static void ReadGpus(SystemMetricsSnapshot snap)
        {
            var svc = App.Sensors;
            // If this returns early, GpuReady stays false and Gpus stays empty.
            if (svc == null || !svc.EngineReady) return;
            var readings = svc.Latest;
            if (readings == null || readings.Length == 0) return;

            var groups = new Dictionary<string, List<SensorReading>>(StringComparer.OrdinalIgnoreCase);
            var gpuType = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in readings)
            {
                if (r.HardwareType == null || !r.HardwareType.StartsWith("Gpu", StringComparison.OrdinalIgnoreCase)) continue;
                // Every GPU is listed even without load sensors; an empty list gives load 0.
                string key = !string.IsNullOrWhiteSpace(r.Hardware) ? r.Hardware : r.HardwareType;
                if (!groups.TryGetValue(key, out var list)) { list = new List<SensorReading>(); groups[key] = list; gpuType[key] = r.HardwareType; }
                if (r.Kind == SensorKind.Load) list.Add(r);
            }

            var gpus = new List<GpuLoadInfo>();
            foreach (var kv in groups)
            {
                var loads = kv.Value;
                // Prefers "GPU Core", then "D3D 3D", then the highest other load.
                var core = (loads.FirstOrDefault(r => string.Equals(r.Name, "GPU Core", StringComparison.OrdinalIgnoreCase))
                           ?? loads.FirstOrDefault(r => string.Equals(r.Name, "D3D 3D", StringComparison.OrdinalIgnoreCase)))?.Value
                           ?? (loads.Count > 0 ? loads.Max(r => r.Value) : 0.0);
                // Hardware of an NVIDIA type is never integrated, whatever its name.
                bool integrated = gpuType[kv.Key].IndexOf("Nvidia", StringComparison.OrdinalIgnoreCase) < 0 && LooksIntegrated(kv.Key);
                gpus.Add(new GpuLoadInfo
                {
                    Name = kv.Key.Trim(),
                    Integrated = integrated,
                    Discrete = !integrated,
                    LoadPercent = Math.Min(100, Math.Max(0, core)),
                });
            }

            // Exactly two GPUs with the same class are forced apart: the first whose name looks
            // integrated becomes integrated, otherwise index 0 does.
            if (gpus.Count == 2 && gpus[0].Integrated == gpus[1].Integrated)
            {
                int which = LooksIntegrated(gpus[0].Name) ? 0 : (LooksIntegrated(gpus[1].Name) ? 1 : 0);
                for (int i = 0; i < 2; i++) { gpus[i].Integrated = (i == which); gpus[i].Discrete = (i != which); }
            }

            // Integrated GPUs come first, so Gpu1 is integrated and Gpu2 discrete on hybrid
            // systems.
            snap.Gpus = gpus.OrderBy(x => x.Discrete ? 1 : 0).ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToArray();
            snap.GpuReady = true;
        }

        private static bool LooksIntegrated(string name)
        {
            string l = (name ?? "").ToLowerInvariant();
            if (l.Contains("nvidia") || l.Contains("geforce") || l.Contains("quadro") || l.Contains("rtx") || l.Contains("gtx") || l.Contains("tesla")) return false;
            if (l.Contains("intel"))
                return !Regex.IsMatch(l, @"arc\W*(\(tm\)\W*)?(pro\W*)?[ab]\d{2,3}");
            if (l.Contains("radeon") || l.Contains("amd"))
            {
                // RX, Pro, WX and FirePro are discrete. Other Radeon or AMD names are integrated
                // only with "780m"-style, graphics, vega or hd markers.
                if (Regex.IsMatch(l, @"\brx\b|\bpro\b|\bwx\b|\bfirepro\b")) return false;
                return Regex.IsMatch(l, @"\d{3}m\b|graphics|vega|\bhd\b");
            }
            return false;
        }

    }
}
