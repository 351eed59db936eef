/*
 * Runs one background worker thread that samples hardware sensors through LibreHardwareMonitor,
 * adds native Windows, battery, NVML and fan readings from other sources, filters implausible
 * values and keeps per-key min, max and time-weighted averages. Each tick ends by publishing fresh
 * arrays and values under one lock, which the public getters read. Other threads steer the worker
 * only through flags, leases and task sources that it consumes at the top of its loop: hot-reload,
 * statistics reset, storage refresh and the 500 ms or 3000 ms interval. The temperature query
 * methods read the latest snapshot plus GPU probes and choose what to display.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using LibreHardwareMonitor.Hardware;
using DiskInfoToolkit;

namespace SysInfoWpf.Services
{
    /// <summary>Dịch vụ nền đọc cảm biến bằng LibreHardwareMonitor. Tự loại luồng dò cắm/rút ổ của
    /// thư viện đọc ổ đĩa - luồng đó bắt cả thông báo cắm/rút thiết bị và tắt hẳn, trong khi rất
    /// nhiều dock / bộ chuyển / webcam phát các thông báo đó khi đổi chế độ điện - lỗi đó sập app.</summary>
    public sealed class SensorService : IDisposable, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Guards every published snapshot field (_latest, _auxSensors, _storage, _cpuLoad,
        /// throttle state, battery text, engine state, last dGPU reading). The getters take it only
        /// to read one reference or value, so a reader gets a whole array from one tick and never a
        /// half-built one.
        /// </summary>
        private readonly object _l = new object();
        /// <summary>
        /// Set by Dispose. The worker both checks it and waits on it between ticks, so setting it
        /// ends the current wait at once instead of after the full interval.
        /// </summary>
        private readonly ManualResetEventSlim _stop = new ManualResetEventSlim(false);
        /// <summary>
        /// Per-reading statistics keyed by SensorReading.Key. Only the worker thread touches it,
        /// and it clears it there when _resetReq is set, so a reset never races with the
        /// accumulation loop.
        /// </summary>
        private readonly Dictionary<string, Acc> _acc = new Dictionary<string, Acc>();
        /// <summary>
        /// Running accumulator for one key: Sum and Weight give a time-weighted mean (Sum /
        /// Weight), N counts samples and LastMs feeds the next weight. Min and Max start at the
        /// extreme doubles so that the first value replaces both.
        /// </summary>
        private sealed class Acc { public double Sum; public double Weight; public long N; public long LastMs; public double Min = double.MaxValue, Max = double.MinValue; }
        /// <summary>
        /// Consecutive read failures per hardware node. ReadHw skips a node once this reaches 3
        /// until a cooldown has passed since _failAt, then allows one retry. It is cleared on
        /// hot-reload because the old node objects would never match again.
        /// </summary>
        private readonly Dictionary<IHardware, int> _fail = new Dictionary<IHardware, int>();
        /// <summary>Lần đọc lỗi cuối của mỗi IHardware, dù đã bị coi là chết (_fail ≥ 3) - để còn nhớ mà hồi sinh sau quãng nghỉ.</summary>
        private readonly Dictionary<IHardware, long> _failAt = new Dictionary<IHardware, long>();
        /// <summary>Thời điểm Update() chậm cuối - gọi LHM ở nhịp 500 ms là lãng phí chu kỳ CPU của chính app.</summary>
        private readonly Dictionary<IHardware, long> _lastUpd = new Dictionary<IHardware, long>();
        private string _battery = "", _lhmState = "Đang khởi tạo...";
        /// <summary>
        /// Worker wait between ticks, in ms. It is written under _leaseLock and read with
        /// Volatile.Read by the worker, and it starts at the fast 500 ms until the first lease
        /// change sets it to 500 or 3000.
        /// </summary>
        private int _interval = 500;
        private string _throttleWhy = "";
        private SensorReading[] _latest = Array.Empty<SensorReading>();
        private AuxSensor[] _auxSensors = Array.Empty<AuxSensor>();
        private readonly TaskCompletionSource<bool> _initTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// -1 means no reload is pending. The worker sets 0 after a reinit and completes _reloadTcs
        /// once three more ticks have published data.
        /// </summary>
        private int _ticksSinceReload = -1;
        private StorageSmart[] _storage = Array.Empty<StorageSmart>();
        /// <summary>
        /// Collector for Factor, Level and Control sensors. It is replaced with a new list at the
        /// start of each tick so ReadHw can append to it, then copied into _auxSensors under _l.
        /// </summary>
        private List<AuxSensor> _auxBuild;

        private Thread _th;
        private Computer _pc;
        private double _cpuLoad;
        private bool _lhmOk;
        private bool _throttle;
        /// <summary>
        /// Set by ResetStats from any thread. It is volatile so the worker sees it without a lock,
        /// and only the worker clears it, just before emptying _acc.
        /// </summary>
        private volatile bool _resetReq;
        private NvGpuFan _gpuFan;
        /// <summary>
        /// Hot-reload request set by ReloadSensorsAsync, by the resume handler and by the tick-8
        /// check in Run. The worker consumes it at the top of its next loop.
        /// </summary>
        private volatile bool _reinitReq;
        /// <summary>
        /// Completed by the worker once a hot-reload has settled; ReloadSensorsAsync installs and
        /// clears it under _l.
        /// </summary>
        private TaskCompletionSource<bool> _reloadTcs;
        /// <summary>
        /// True when CPU temperatures come from the native Windows path. It is set when LHM cannot
        /// open, or by EvaluateFallback when LHM has no CPU temperature row.
        /// </summary>
        private bool _native;
        /// <summary>
        /// Set once the processor performance counter query returns no rows, so ReadNativeClock
        /// stops repeating that query.
        /// </summary>
        private bool _perfClkGone;
        private int _baseMhz;
        public const string LabelLhm = "LibreHardwareMonitor hoạt động";
        public const string LabelNative = "Chế độ cảm biến gốc của Windows (chạy được ngoại tuyến)";
        /// <summary>
        /// Hardware name given to native clock rows. The CPU-temperature checks exclude it so
        /// native rows never count as LHM sensors.
        /// </summary>
        private const string NativeHw = "Windows";
        /// <summary>
        /// Number of outstanding FastLease objects, guarded by _leaseLock; any value above zero
        /// selects the 500 ms interval.
        /// </summary>
        private int _fastLeases;
        private IDisposable _legacyLease;
        /// <summary>
        /// State last reported by NotifySensorStateChanged, kept so PropertyChanged fires only when
        /// a flag actually flips.
        /// </summary>
        private bool _fCpu;
        private bool _fGpu;
        private bool _fNative;
        /// <summary>
        /// Limits the tick-8 automatic hot-reload in Run to at most one attempt per service
        /// lifetime.
        /// </summary>
        private bool _autoReloadTried;
        /// <summary>
        /// Pending storage refresh request. A newer request swaps in atomically and completes the
        /// older one, and the worker takes it by exchanging it with null.
        /// </summary>
        private TaskCompletionSource<bool> _storageTcs;
        /// <summary>
        /// Background fan probe started by AddFallbackFans. Only one runs at a time, and its result
        /// lands in _wmiFans for later ticks.
        /// </summary>
        private Task _wmiFanTask;
        /// <summary>
        /// Count of finished fan-probe rounds, successful or not; the missing-fan warning waits
        /// until at least one round has completed.
        /// </summary>
        private volatile int _wmiFanRounds;
        /// <summary>
        /// Records that the DCIM_NumericSensor query returned nothing, so later probes skip it;
        /// ResetDellFanProbe clears it. _w32FanGone does the same for Win32_Fan but is never reset.
        /// </summary>
        private volatile bool _dcmGone;
        private bool _w32FanGone;
        private bool _fanNoted;
        /// <summary>
        /// Name of the LHM battery node, written by ReadHw so that AppendBattery can label
        /// BatteryService rows under the same hardware name.
        /// </summary>
        private volatile string _lhmBatteryName;

        /// <summary>
        /// Signalled after the first snapshot is published and never reset, so later
        /// WaitForFirstSample calls return at once.
        /// </summary>
        private readonly ManualResetEventSlim _sampled = new ManualResetEventSlim(false);
        /// <summary>
        /// Cached native temperature and clock rows. AddNative refreshes them only on some ticks
        /// and clones them into every tick's list.
        /// </summary>
        private List<SensorReading> _nativeTemps = new List<SensorReading>();
        private List<SensorReading> _nativeClock = new List<SensorReading>();
        /// <summary>
        /// Forces AddNative to read both caches on its first call after start or reinit, whatever
        /// the tick number.
        /// </summary>
        private bool _nativeTickInit = true;
        private readonly object _leaseLock = new object();
        /// <summary>
        /// Last good discrete GPU reading, kept so the GPU tile can show a last-known value while
        /// the card sleeps. NaN fails ValidTemp and means there is none yet.
        /// </summary>
        private double _lastDgpuC = double.NaN;
        private string _lastDgpuName = "";
        private string _lastDgpuFrom = "";
        /// <summary>
        /// Memory modules keyed by LHM identifier string, touched only on the worker thread;
        /// _spdSnap is the array copy handed to readers.
        /// </summary>
        private readonly Dictionary<string, SpdModule> _spd = new Dictionary<string, SpdModule>(StringComparer.Ordinal);
        private volatile SpdModule[] _spdSnap = Array.Empty<SpdModule>();
        /// <summary>
        /// Holds the hardware|sensor pairs already logged as implausible GPU power, so each warning
        /// is written once.
        /// </summary>
        private readonly HashSet<string> _gpuPowerWarned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Time the last fan probe started. The large negative start value lets the 2 s spacing
        /// check pass on the first tick, and ResetDellFanProbe restores it to force an immediate
        /// probe.
        /// </summary>
        private long _lastWmiFan = -100000L;
        private volatile List<SensorReading> _wmiFans = new List<SensorReading>();
        private readonly NetAdapterAllowList _netFilter = new NetAdapterAllowList();
        /// <summary>
        /// Elevation is read once, lazily, and reused for every reading's NeedsAdmin flag.
        /// </summary>
        private static readonly Lazy<bool> _processElevated = new Lazy<bool>(() => ElevationService.IsElevated);

        [DllImport("user32.dll", EntryPoint = "PostMessage")]
        private static extern bool PostMessage(nint hWnd, uint msg, nint wParam, nint lParam);

        public StorageSmart[] StorageSmartData { get { lock (_l) return _storage; } }
        public bool IsStarted => _th != null;

        /// <summary>
        /// Returns false without waiting when Start has not been called. Otherwise it blocks until
        /// the first tick publishes or the timeout elapses.
        /// </summary>
        public bool WaitForFirstSample(int timeoutMs) => _th != null && _sampled.Wait(timeoutMs);
        /// <summary>
        /// Completes when the first InitLhm call finishes, whether LHM opened or native mode was
        /// chosen; nothing in this class faults it.
        /// </summary>
        public Task InitTask => _initTcs.Task;
        public bool IsNativeFallbackMode { get { lock (_l) return _native; } }
        /// <summary>
        /// True once either engine can supply data: LHM opened, or the native fallback is active.
        /// </summary>
        public bool EngineReady { get { lock (_l) return _lhmOk || _native; } }
        public SensorReading[] Latest { get { lock (_l) return _latest; } }
        public AuxSensor[] AuxSensors { get { lock (_l) return _auxSensors; } }
        public double CpuLoad { get { lock (_l) return _cpuLoad; } }
        public string BatteryText { get { lock (_l) return _battery; } }
        public string LhmState { get { lock (_l) return _lhmState; } }
        public bool LhmOk { get { lock (_l) return _lhmOk; } }
        public bool Throttling { get { lock (_l) return _throttle; } }
        public string ThrottleReason { get { lock (_l) return _throttleWhy; } }
        public NvGpuFan GpuFanFallback { get { lock (_l) return _gpuFan; } }

        /// <summary>
        /// Only raises a flag. The worker clears _acc on its next tick, so Min, Max and Avg restart
        /// from the next sample.
        /// </summary>
        public void ResetStats() => _resetReq = true;

        /// <summary>
        /// Each call adds one lease and switches to the 500 ms interval. The returned object
        /// releases it on Dispose, and the interval goes back to 3000 ms only when the count
        /// reaches zero. Example: with two leases held, disposing one keeps the interval at 500.
        /// </summary>
        public IDisposable AcquireFast()
        {
            lock (_leaseLock)
            {
                _fastLeases++;
                ApplyLeaseInterval();
            }
            return new FastLease(this);
        }

        private void ReleaseFast()
        {
            lock (_leaseLock)
            {
                // Keeps the count from going negative.
                if (_fastLeases > 0) _fastLeases--;
                ApplyLeaseInterval();
            }
        }

        /// <summary>
        /// Takes effect after the worker's current wait, because the worker reads _interval just
        /// before each wait.
        /// </summary>
        private void ApplyLeaseInterval() => Volatile.Write(ref _interval, _fastLeases > 0 ? 500 : 3000);

        /// <summary>
        /// Keeps at most one lease for callers that only switch on and off: true acquires it if
        /// none is held, and false disposes it and forgets it. Monitor locks are reentrant, so the
        /// nested lock that AcquireFast takes on the same object is allowed.
        /// </summary>
        public void SetActive(bool active)
        {
            lock (_leaseLock)
            {
                if (active)
                {
                    if (_legacyLease == null) _legacyLease = AcquireFast();
                }
                else
                {
                    var lease = _legacyLease;
                    _legacyLease = null;
                    lease?.Dispose();
                }
            }
        }

        /// <summary>
        /// Starts the worker only once; later calls return at once. The resume handler only
        /// requests a full LHM reinit, which the worker then performs, rather than touching _pc
        /// from the event thread.
        /// </summary>
        public void Start()
        {
            if (_th != null) return;
            _th = new Thread(Run) { IsBackground = true, Name = "SensorWorker", Priority = ThreadPriority.BelowNormal };
            _th.Start();
            try
            {
                Microsoft.Win32.SystemEvents.PowerModeChanged += (s, e) =>
                {
                    if (e.Mode == Microsoft.Win32.PowerModes.Resume)
                    {
                        Diag.Log("Sensor", "Info", "Máy vừa thức dậy từ chế độ ngủ - nạp lại cảm biến.", null);
                        _reinitReq = true;
                    }
                };
            }
            catch (Exception ex) { Diag.Silent("Sensor.PowerMode", ex); }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Exceptions from subscribers are logged and swallowed, so a faulty handler cannot break
        /// the worker loop that calls this.
        /// </summary>
        private void Raise(string n)
        {
            try { PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n)); }
            catch (Exception ex) { Diag.Silent("SensorService.Raise", ex); }
        }

        /// <summary>
        /// Computes the three flags before taking _l, because the getters lock on their own. It
        /// then compares and stores them under _l and raises events outside the lock, raising
        /// Sensors as well when any flag changed. It runs on whichever thread calls it: the worker,
        /// or a ReloadSensorsAsync continuation.
        /// </summary>
        public void NotifySensorStateChanged()
        {
            bool cpu = HasCpuTemperatureSensor;
            bool gpu = HasGpuTemperatureSensor;
            bool native = IsNativeFallbackMode;
            bool cpuChanged, gpuChanged, nativeChanged;
            lock (_l)
            {
                cpuChanged = cpu != _fCpu;
                gpuChanged = gpu != _fGpu;
                nativeChanged = native != _fNative;
                _fCpu = cpu;
                _fGpu = gpu;
                _fNative = native;
            }
            if (cpuChanged) Raise("HasCpuTemperatureSensor");
            if (gpuChanged) Raise("HasGpuTemperatureSensor");
            if (nativeChanged) Raise("IsNativeFallbackMode");
            if (cpuChanged | gpuChanged | nativeChanged) Raise("Sensors");
        }

        /// <summary>
        /// Counts only LHM CPU temperature rows in (0, 150), leaving out rows under the native
        /// Windows hardware name.
        /// </summary>
        public bool HasLhmCpuTemperatureSensor =>
            Latest.Any(x => x.Kind == SensorKind.Temperature && x.HardwareType == "Cpu" && x.Hardware != NativeHw && x.Value > 0d && x.Value < 150d);

        /// <summary>
        /// Also true when CpuThermal.HasDellCpuTemperature reports a CPU temperature, even without
        /// any LHM row.
        /// </summary>
        public bool HasCpuTemperatureSensor => HasLhmCpuTemperatureSensor || CpuThermal.HasDellCpuTemperature;

        public bool HasGpuTemperatureSensor
        {
            get
            {
                // Any GPU-type temperature in range counts. Otherwise a remembered dGPU reading
                // keeps the flag true after the card stops reporting.
                if (Latest.Any(x => x.Kind == SensorKind.Temperature && x.HardwareType != null
                    && x.HardwareType.StartsWith("Gpu", StringComparison.OrdinalIgnoreCase) && x.Value > 0d && x.Value < 150d))
                    return true;
                lock (_l) return ValidTemp(_lastDgpuC);
            }
        }

        public Func<GpuTempProbe[]> GpuProbeProvider { get; set; }

        /// <summary>
        /// The probe array is read as [discrete, integrated]: index 0 fills dgpu and index 1 fills
        /// igpu. A null provider, a short array or a throwing provider leaves the missing ones
        /// null.
        /// </summary>
        private void GetGpuProbes(out GpuTempProbe dgpu, out GpuTempProbe igpu)
        {
            dgpu = null;
            igpu = null;
            try
            {
                var probes = GpuProbeProvider?.Invoke();
                if (probes != null)
                {
                    if (probes.Length != 0) dgpu = probes[0];
                    if (probes.Length > 1) igpu = probes[1];
                }
            }
            catch (Exception ex) { Diag.Silent("SensorService.GetGpuProbes", ex); }
        }

        /// <summary>
        /// Stores the latest good dGPU temperature. An empty name keeps the previous name, and a
        /// null source becomes empty.
        /// </summary>
        private void RememberDgpu(double c, string name, string from)
        {
            lock (_l)
            {
                _lastDgpuC = c;
                if (!string.IsNullOrEmpty(name)) _lastDgpuName = name;
                _lastDgpuFrom = from ?? "";
            }
        }

        /// <summary>
        /// Discrete means any GpuNvidia row, or a GpuAmd row whose hardware name lacks 'Graphics'
        /// (&amp;&amp; binds tighter than ||). Example: 'AMD Radeon RX 7600' counts and 'AMD
        /// Radeon(TM) Graphics' does not.
        /// </summary>
        private static bool LhmHasDiscreteGpu(SensorReading[] snap) =>
            snap.Any(x => x.HardwareType == "GpuNvidia"
                || x.HardwareType == "GpuAmd" && (x.Hardware == null || x.Hardware.IndexOf("Graphics", StringComparison.OrdinalIgnoreCase) < 0));

        /// <summary>
        /// Chooses the GPU tile value in a fixed order: a discrete GPU (probe or LHM) with a live
        /// or remembered reading, then an integrated probe, then any LHM GPU temperature, then the
        /// CPU package temperature as an approximation for an iGPU on the same chip, else a probing
        /// text.
        /// </summary>
        public GpuTileResult GetGpuTileTemperature()
        {
            var res = new GpuTileResult();
            SensorReading[] snap = Latest ?? Array.Empty<SensorReading>();
            GetGpuProbes(out var dgpu, out var igpu);
            bool lhmDgpu = LhmHasDiscreteGpu(snap);
            // The non-short-circuit | evaluates both sides. Either a dGPU probe or an LHM discrete
            // GPU sends the tile down the discrete path, and that path returns from inside this
            // block in every case.
            if (dgpu != null | lhmDgpu)
            {
                res.Discrete = true;
                string name = dgpu == null ? "" : dgpu.Name ?? "";
                // The source label is NVML only when the vendor resolves to 'NVIDIA'; any other
                // vendor is labelled driver.
                string via = VendorOfGpu(name, dgpu != null ? dgpu.Vendor : "") == "NVIDIA" ? "NVML" : "driver";
                double c = 0d;
                bool ok = false;
                string from = "";
                if (dgpu != null && !dgpu.Asleep && dgpu.Celsius.HasValue && ValidTemp(dgpu.Celsius.Value))
                {
                    c = dgpu.Celsius.Value;
                    ok = true;
                    from = via;
                }
                else if (dgpu == null || !dgpu.Asleep)
                {
                    // LHM is consulted when there is no probe, or when the probe is awake but had
                    // no valid value; a sleeping card is never read through LHM.
                    if (TryLhmDiscreteGpuTemp(snap, out double lhmC, out string lhmHw))
                    {
                        c = lhmC;
                        ok = true;
                        from = "LHM";
                        if (name.Length == 0) name = lhmHw;
                    }
                }
                if (ok)
                {
                    // A live value refreshes the remembered reading so that later sleep periods
                    // can show it.
                    RememberDgpu(c, name, from);
                    res.Available = true;
                    res.Celsius = c;
                    res.Name = name;
                    res.Text = Math.Round(c).ToString("0", CultureInfo.InvariantCulture) + " °C";
                    res.Detail = "dGPU " + (name.Length > 0 ? name + " · " : "") + from;
                    return res;
                }
                double lastC;
                string lastName, lastFrom;
                lock (_l)
                {
                    lastC = _lastDgpuC;
                    lastName = _lastDgpuName;
                    lastFrom = _lastDgpuFrom;
                }
                if (name.Length == 0) name = lastName;
                res.Name = name;
                bool asleep = dgpu != null && dgpu.Asleep;
                // With a remembered value the tile stays Available. A sleeping card shows it with
                // the sleep marker, while an awake card without a new value gets the plain number,
                // because the later non-asleep branch overwrites the text.
                if (ValidTemp(lastC))
                {
                    res.Asleep = asleep;
                    res.HasLastKnown = true;
                    res.Celsius = lastC;
                    res.Available = true;
                    res.Text = "💤 " + Math.Round(lastC).ToString("0", CultureInfo.InvariantCulture) + " °C (Card đang ngủ)";
                    res.Detail = "dGPU " + (name.Length > 0 ? name + " · " : "")
                        + (asleep ? "D3 Cold - số đọc lần cuối (" + lastFrom + ")" : "chưa có số mới - số đọc lần cuối (" + lastFrom + ")");
                    if (!asleep) res.Text = Math.Round(lastC).ToString("0", CultureInfo.InvariantCulture) + " °C";
                    return res;
                }
                if (asleep)
                {
                    res.Asleep = true;
                    res.Text = "💤 Card đang ngủ";
                    res.Detail = "dGPU " + (name.Length > 0 ? name + " · " : "") + "D3 Cold, chưa có số đọc nào trước đó - sẽ hiện số ngay khi card thức";
                    return res;
                }
                res.Text = "Đang dò...";
                res.Detail = "dGPU " + (name.Length > 0 ? name + " · " : "") + "đang chờ NVML / LHM";
                return res;
            }
            // The integrated path is reached only when no discrete GPU was found at all.
            if (igpu != null && igpu.Celsius.HasValue && ValidTemp(igpu.Celsius.Value))
            {
                res.Available = true;
                res.Celsius = igpu.Celsius.Value;
                res.Name = igpu.Name ?? "";
                res.Text = Math.Round(res.Celsius).ToString("0", CultureInfo.InvariantCulture) + " °C";
                res.Detail = "iGPU " + res.Name + " · driver";
                return res;
            }
            var gpuTemps = snap.Where(x => x.Kind == SensorKind.Temperature && x.HardwareType != null
                && x.HardwareType.StartsWith("Gpu", StringComparison.OrdinalIgnoreCase) && ValidTemp(x.Value)
                && !Controls.TempScale.IsThresholdName(x.Name)).ToList();
            if (gpuTemps.Count > 0)
            {
                // Prefers a row named exactly 'GPU Core', else the first remaining GPU
                // temperature; threshold-named rows were already filtered out above.
                var pick = gpuTemps.FirstOrDefault(x => x.Name != null && x.Name.Equals("GPU Core", StringComparison.OrdinalIgnoreCase)) ?? gpuTemps.First();
                res.Available = true;
                res.Celsius = pick.Value;
                res.Name = pick.Hardware ?? "";
                res.Text = Math.Round(pick.Value).ToString("0", CultureInfo.InvariantCulture) + " °C";
                res.Detail = "LHM · " + pick.Hardware;
                return res;
            }
            CpuTempResult cpu = CpuThermal.GetTemperature();
            // Tier 4 CPU results are excluded here; only other tiers are shown, with the note that
            // the iGPU shares the chip.
            if (cpu.Available && cpu.Tier != 4 && ValidTemp(cpu.Celsius))
            {
                res.Available = true;
                res.Celsius = cpu.Celsius;
                res.Text = Math.Round(cpu.Celsius).ToString("0", CultureInfo.InvariantCulture) + " °C";
                res.Detail = LanguageManager.IsEnglish ? "≈ CPU Package (iGPU shares the chip)" : "≈ CPU Package (iGPU chung chip)";
                return res;
            }
            res.Text = "Đang dò...";
            res.Detail = snap.Any(x => x.HardwareType == "GpuIntel")
                ? "Intel iGPU: chưa có số đo CPU Package để tham chiếu"
                : "Chưa thấy cảm biến GPU";
            return res;
        }

        /// <summary>
        /// Makes sure the worker runs, installs a fresh completion source and requests a reinit;
        /// the worker completes the source three ticks after reloading. On timeout it only logs and
        /// keeps the current data. The finally clears the source only if a newer call has not
        /// replaced it. The result says whether LHM now provides a CPU temperature.
        /// </summary>
        public async Task<bool> ReloadSensorsAsync(int timeoutMs = 12000)
        {
            Start();
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_l) _reloadTcs = tcs;
            _reinitReq = true;
            try
            {
                if (await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs)).ConfigureAwait(false) != tcs.Task)
                    Diag.Log("Sensor", "Warn", "Hot-reload cảm biến quá " + (timeoutMs / 1000).ToString() + " giây, dùng dữ liệu hiện có.", null);
            }
            finally
            {
                lock (_l)
                {
                    if (_reloadTcs == tcs) _reloadTcs = null;
                }
            }
            NotifySensorStateChanged();
            return HasLhmCpuTemperatureSensor;
        }

        /// <summary>
        /// Blocking wrapper over the shared service instance; errors are logged, not rethrown.
        /// </summary>
        public static void ReloadSensors()
        {
            try { App.Sensors.ReloadSensorsAsync(12000).GetAwaiter().GetResult(); }
            catch (Exception ex) { Diag.Log("Sensor", "Warn", "ReloadSensors lỗi: " + Diag.Reason(ex), ex); }
        }

        /// <summary>
        /// Signals stop, which also wakes the worker from its wait, and waits up to 2.5 s for it.
        /// The worker closes the LHM Computer on its way out.
        /// </summary>
        public void Dispose()
        {
            _stop.Set();
            try { _th?.Join(2500); }
            catch (Exception ex) { Diag.Silent("SensorService.Catch", ex); }
        }

        /// <summary>
        /// Lower-cases 'hint name' and tests keyword lists in the order NVIDIA, AMD, Intel,
        /// returning the first match or empty. 'ati ' and 'arc ' only match when followed by a
        /// space. Example: ('GeForce RTX 3060', '') gives 'NVIDIA'.
        /// </summary>
        public static string VendorOfGpu(string name, string vendorHint)
        {
            string s = (vendorHint + " " + name).ToLowerInvariant();
            if (s.Contains("nvidia") || s.Contains("geforce") || s.Contains("quadro") || s.Contains("rtx") || s.Contains("gtx") || s.Contains("tesla"))
                return "NVIDIA";
            if (s.Contains("amd") || s.Contains("radeon") || s.Contains("ati "))
                return "AMD";
            if (s.Contains("intel") || s.Contains("arc ") || s.Contains("iris") || s.Contains("uhd"))
                return "Intel";
            return "";
        }

        /// <summary>
        /// Open range (0, 150) °C. NaN already fails the comparisons and is also rejected
        /// explicitly.
        /// </summary>
        private static bool ValidTemp(double c) => c > 0d && c < 150d && !double.IsNaN(c);

        /// <summary>
        /// Picks one discrete GPU temperature. Rows whose name has 'Core' but not 'Hot' win over
        /// other rows, and within the same class the higher value wins. Example: 'GPU Core' 65 and
        /// 'GPU Hot Spot' 80 give 65, and two non-core rows at 50 and 58 give 58.
        /// </summary>
        private static bool TryLhmDiscreteGpuTemp(SensorReading[] snap, out double c, out string hw)
        {
            c = 0d;
            hw = "";
            SensorReading best = null;
            foreach (var r in snap)
            {
                if (r.Kind != SensorKind.Temperature || !ValidTemp(r.Value) || Controls.TempScale.IsThresholdName(r.Name)) continue;
                bool discrete = r.HardwareType == "GpuNvidia"
                    || r.HardwareType == "GpuAmd" && (r.Hardware == null || r.Hardware.IndexOf("Graphics", StringComparison.OrdinalIgnoreCase) < 0);
                if (!discrete) continue;
                bool isCore = r.Name != null && r.Name.IndexOf("Core", StringComparison.OrdinalIgnoreCase) >= 0 && r.Name.IndexOf("Hot", StringComparison.OrdinalIgnoreCase) < 0;
                bool bestCore = best != null && best.Name != null && best.Name.IndexOf("Core", StringComparison.OrdinalIgnoreCase) >= 0 && best.Name.IndexOf("Hot", StringComparison.OrdinalIgnoreCase) < 0;
                if (best == null || (isCore && !bestCore || isCore == bestCore && r.Value > best.Value))
                    best = r;
            }
            if (best == null) return false;
            c = best.Value;
            hw = best.Hardware ?? "";
            return true;
        }

        /// <summary>
        /// Returns CPU fan RPM first, otherwise the fallback GPU fan percentage if it is positive,
        /// else an empty string, which JoinDot drops.
        /// </summary>
        private string FanText(SensorReading[] snap)
        {
            var fan = LaptopFanService.PickCpuFan(snap);
            if (fan != null)
                return "Quạt " + Math.Round(fan.Value).ToString("0", CultureInfo.InvariantCulture) + " RPM";
            var gpuFan = GpuFanFallback;
            if (gpuFan != null && gpuFan.Percent > 0d)
                return "Quạt GPU " + Math.Round(gpuFan.Percent).ToString("0", CultureInfo.InvariantCulture) + "%";
            return "";
        }

        private static string CpuSourceLine(CpuTempResult cpu) => MeasuredText.CpuTempSourceLine(cpu.Tier, cpu.Source, cpu.Detail);

        /// <summary>
        /// Builds the HUD temperature. It resolves a dGPU value (probe, else LHM) and an iGPU value
        /// (probe, else a tier-4 CPU result). It then shows the hotter of CPU and dGPU when both
        /// are valid, else the dGPU, else the iGPU, else the CPU alone, else a probing or
        /// unavailable state. The tooltip lists every source it found.
        /// </summary>
        internal HudTempResult GetDisplayTemperature(GpuTempProbe dgpu, GpuTempProbe igpu, double cpuLoadPercent = -1d, double cpuFreqGhz = 0d)
        {
            string Deg(double v) => Math.Round(v).ToString("0", CultureInfo.InvariantCulture) + " °C";

            // Probes are fetched here only when the caller passed neither.
            if (dgpu == null && igpu == null) GetGpuProbes(out dgpu, out igpu);
            CpuTempResult cpu = CpuThermal.GetTemperature();
            SensorReading[] snap = Latest ?? Array.Empty<SensorReading>();
            var res = new HudTempResult { Cpu = cpu, Probing = cpu.Probing };
            bool cpuOk = cpu.Available && cpu.Tier != 4 && ValidTemp(cpu.Celsius);
            double dC = 0d;
            bool dOk = false;
            string dName = "";
            string dVendor = "";
            string dFrom = "";
            if (dgpu != null)
            {
                dName = dgpu.Name ?? "";
                dVendor = VendorOfGpu(dgpu.Name, dgpu.Vendor);
                // A sleeping dGPU yields no value at all here, not even from LHM.
                if (!dgpu.Asleep)
                {
                    if (dgpu.Celsius.HasValue && ValidTemp(dgpu.Celsius.Value))
                    {
                        dC = dgpu.Celsius.Value;
                        dOk = true;
                        dFrom = dVendor == "NVIDIA" ? "NVML" : "driver";
                    }
                    else if (TryLhmDiscreteGpuTemp(snap, out double lhmC, out string lhmHw))
                    {
                        dC = lhmC;
                        dOk = true;
                        dFrom = "LHM";
                        if (dName.Length == 0) dName = lhmHw;
                    }
                }
            }
            else if (TryLhmDiscreteGpuTemp(snap, out double lhmC, out string lhmHw))
            {
                // Without a probe, LHM alone decides the discrete value, its name and its vendor.
                dC = lhmC;
                dOk = true;
                dFrom = "LHM";
                dName = lhmHw;
                dVendor = VendorOfGpu(lhmHw, "");
            }
            // Generic label for the source line when no vendor was recognised.
            if (dVendor.Length == 0) dVendor = "GPU";
            if (dOk) RememberDgpu(dC, dName, dFrom);

            double iC = 0d;
            bool iOk = false;
            string iName = "";
            if (igpu != null && igpu.Celsius.HasValue && ValidTemp(igpu.Celsius.Value))
            {
                iC = igpu.Celsius.Value;
                iOk = true;
                iName = igpu.Name ?? "";
            }
            else if (cpu.Available && cpu.Tier == 4 && ValidTemp(cpu.Celsius))
            {
                // A tier-4 CPU result is used as an iGPU/SoC value rather than a CPU one, since
                // cpuOk excludes tier 4.
                iC = cpu.Celsius;
                iOk = true;
                iName = cpu.Detail;
            }
            string cpuState = cpu.Probing ? "đang dò CPU" : CpuThermal.IsVbsHvciActive ? "CPU bảo mật OS" : "CPU không đọc được";
            string fan = FanText(snap);
            var tip = new List<string>();
            tip.Add(cpuOk
                ? "CPU: " + cpu.Celsius.ToString("0", CultureInfo.InvariantCulture) + " °C (" + cpu.Detail + ")"
                : "CPU: không có số đo" + (CpuThermal.IsVbsHvciActive
                    ? " - Windows 11 đang bật VBS / HVCI (Core Isolation) chặn driver cảm biến Ring-0; Dell WMI / ACPI cũng chưa trả dữ liệu."
                    : " (LHM, Windows Thermal Counter, Dell WMI, ACPI đều chưa trả dữ liệu)."));
            if (dOk)
                tip.Add("dGPU " + (dName.Length > 0 ? dName + ": " : ": ") + dC.ToString("0", CultureInfo.InvariantCulture) + " °C (" + dFrom + ")");
            else if (dgpu != null)
                tip.Add("dGPU " + dName + ": " + (dgpu.Asleep ? "đang ngủ (D3 Cold), không có số đo" : "chưa đọc được nhiệt độ"));
            if (iOk)
                tip.Add("iGPU / SoC " + (iName.Length > 0 ? iName + ": " : ": ") + iC.ToString("0", CultureInfo.InvariantCulture) + " °C");

            // Example: CPU 72 °C and dGPU 68 °C show the CPU, with 'dGPU 68 °C' in the detail. A
            // tie goes to the CPU because of >=.
            if (cpuOk & dOk)
            {
                bool cpuHotter = cpu.Celsius >= dC;
                res.Available = true;
                if (cpuHotter)
                {
                    res.Celsius = cpu.Celsius;
                    res.Kind = "cpu";
                    res.SourceLine = CpuSourceLine(cpu);
                    res.DetailLine = JoinDot("dGPU " + Deg(dC), fan);
                }
                else
                {
                    res.Celsius = dC;
                    res.Kind = "dgpu";
                    res.SourceLine = "dGPU Core (" + dVendor + ")";
                    res.DetailLine = JoinDot("CPU " + Deg(cpu.Celsius), fan);
                }
                tip.Add("Hiển thị: chip nóng hơn (" + (cpuHotter ? "CPU" : "dGPU") + ").");
            }
            else if (!cpuOk & dOk)
            {
                res.Available = true;
                res.Celsius = dC;
                res.Kind = "dgpu";
                res.SourceLine = "dGPU Core • " + (cpu.Probing ? "đang dò CPU" : "CPU bảo mật OS");
                res.DetailLine = fan;
                tip.Add("Hiển thị: nhiệt độ dGPU đại diện cho hệ thống vì CPU không đọc được.");
            }
            else if (!cpuOk & iOk)
            {
                // The iGPU value is used only when the CPU is unreadable; with a valid CPU the
                // next branch shows the CPU instead.
                res.Available = true;
                res.Celsius = iC;
                res.Kind = "igpu";
                res.SourceLine = "iGPU / SoC • " + cpuState;
                res.DetailLine = fan;
                tip.Add("Hiển thị: nhiệt độ iGPU / SoC đại diện cho hệ thống vì CPU không đọc được.");
            }
            else if (cpuOk)
            {
                res.Available = true;
                res.Celsius = cpu.Celsius;
                res.Kind = "cpu";
                res.SourceLine = CpuSourceLine(cpu);
                res.DetailLine = fan;
            }
            else if (cpu.Probing)
            {
                res.Available = false;
                res.Probing = true;
                res.SourceLine = "Đang dò cảm biến (CPU • dGPU • iGPU)...";
            }
            else
            {
                res.Available = false;
                res.Estimated = false;
                res.Kind = "cpu";
                res.SourceLine = "N/A - không có cảm biến nhiệt CPU / GPU đọc được";
                tip.Add("Không hiển thị số: CPU bị Windows khóa MSR (HVCI / Core Isolation), card rời đang ngủ và không có cảm biến ACPI / Windows Thermal Counter hợp lệ. Thử chạy bằng Administrator hoặc tắt Memory Integrity để đọc nhiệt độ thật.");
                res.DetailLine = fan;
            }
            res.Tooltip = string.Join("\n", tip);
            return res;
        }

        /// <summary>
        /// Opens an LHM Computer with every group enabled. If that fails, it retries with CPU,
        /// motherboard and controller disabled, and if that also fails it switches to native mode.
        /// The disk hot-plug listener is stopped right after a successful open. _initTcs is
        /// completed in finally on every path, and TrySetResult makes later reinit calls harmless.
        /// </summary>
        private void InitLhm()
        {
            try
            {
                try
                {
                    Computer pc = null;
                    try
                    {
                        pc = new Computer
                        {
                            IsCpuEnabled = true, IsGpuEnabled = true, IsMotherboardEnabled = true, IsControllerEnabled = true,
                            IsMemoryEnabled = true, IsStorageEnabled = true, IsBatteryEnabled = true, IsNetworkEnabled = true
                        };
                        pc.Open();
                    }
                    catch (Exception ex)
                    {
                        // The failed full instance is closed before the reduced one is tried.
                        try { pc?.Close(); } catch (Exception cex) { Diag.Silent("SensorService.Catch", cex); }
                        pc = null;
                        Diag.Log("Sensor", "Info", "Mở đầy đủ không được, dùng cấu hình không cần driver Ring-0: " + Diag.Reason(ex), ex);
                        var lite = new Computer
                        {
                            IsCpuEnabled = false, IsGpuEnabled = true, IsMemoryEnabled = true, IsMotherboardEnabled = false,
                            IsStorageEnabled = true, IsControllerEnabled = false, IsBatteryEnabled = true, IsNetworkEnabled = true
                        };
                        try
                        {
                            lite.Open();
                            pc = lite;
                        }
                        catch
                        {
                            try { lite.Close(); } catch (Exception cex) { Diag.Silent("SensorService.Catch", cex); }
                            // Rethrows to the outer catch so that native mode is chosen.
                            throw;
                        }
                    }
                    _pc = pc;
                    StopDiskHotplugListener();
                    lock (_l)
                    {
                        _lhmOk = true;
                        _lhmState = LabelLhm;
                    }
                }
                catch (Exception ex)
                {
                    _pc = null;
                    lock (_l)
                    {
                        _lhmOk = false;
                        _native = true;
                        _lhmState = LabelNative;
                    }
                    Diag.Log("Sensor", "Info", "Không khởi tạo được LibreHardwareMonitor, dùng kênh Windows Native: " + Diag.Reason(ex), ex);
                }
            }
            finally
            {
                _initTcs.TrySetResult(true);
            }
        }

        /// <summary>
        /// Returns a task that the worker completes after refreshing storage on its next loop. A
        /// request still pending is completed at once and replaced, so several quick requests lead
        /// to one refresh. Without a Computer it completes immediately.
        /// </summary>
        public Task RefreshStorageAsync()
        {
            if (_pc == null) return Task.CompletedTask;
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            Interlocked.Exchange(ref _storageTcs, tcs)?.TrySetResult(true);
            return tcs.Task;
        }

        /// <summary>
        /// Runs only on the worker. Disabling and re-enabling the storage group rebuilds the disk
        /// list, and _lastUpd is cleared so no old timestamps hold back the 15 s storage updates.
        /// The hot-plug listener is stopped again, as after the first open.
        /// </summary>
        private void DoStorageRefresh()
        {
            var pc = _pc;
            if (pc == null) return;
            try
            {
                pc.IsStorageEnabled = false;
                pc.IsStorageEnabled = true;
                _lastUpd.Clear();
                StopDiskHotplugListener();
                Diag.Log("LibreHardwareMonitor", "Info", "Đã nạp lại danh sách ổ đĩa sau khi cắm / rút ổ.", null);
            }
            catch (Exception ex)
            {
                Diag.Log("LibreHardwareMonitor", "Warn", "Nạp lại danh sách ổ đĩa lỗi: " + Diag.Reason(ex), ex);
            }
        }

        /// <summary>
        /// Uses reflection on two private static fields of StorageManager to find the listener
        /// thread and its hidden window. While the thread is alive it waits up to 60 × 50 ms = 3 s
        /// for the window handle to appear, posts a quit message to it, then waits up to 2 s for
        /// the thread to end. A missing field, a dead thread or a failed post only logs.
        /// </summary>
        private static void StopDiskHotplugListener()
        {
            try
            {
                Type t = typeof(DiskInfoToolkit.StorageManager);
                var hwndField = t.GetField("_HiddenWindowHwnd", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                var threadField = t.GetField("_MessageLoopThread", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                if (hwndField == null || threadField == null)
                {
                    Diag.Log("LibreHardwareMonitor", "Warn", "DiskInfoToolkit đổi cấu trúc, không tắt được luồng dò cắm/rút ổ.", null);
                    return;
                }
                var loop = threadField.GetValue(null) as Thread;
                nint hwnd = IntPtr.Zero;
                for (int i = 0; i < 60 && loop != null && loop.IsAlive; i++)
                {
                    hwnd = (nint)hwndField.GetValue(null);
                    if (hwnd != IntPtr.Zero) break;
                    Thread.Sleep(50);
                }
                if (loop == null || !loop.IsAlive) return;
                // 0x0012 = WM_QUIT
                if (hwnd == IntPtr.Zero || !PostMessage(hwnd, 0x0012u, IntPtr.Zero, IntPtr.Zero))
                {
                    Diag.Log("LibreHardwareMonitor", "Warn", "Không tắt được luồng dò cắm/rút ổ của DiskInfoToolkit.", null);
                    return;
                }
                bool stopped = loop.Join(2000);
                Diag.Log("LibreHardwareMonitor", stopped ? "Info" : "Warn",
                    stopped
                        ? "Đã tắt luồng dò cắm/rút ổ của DiskInfoToolkit (tránh sập app khi cắm/rút thiết bị)."
                        : "Đã gửi lệnh tắt luồng dò cắm/rút ổ của DiskInfoToolkit nhưng luồng chưa dừng.", null);
            }
            catch (Exception ex)
            {
                Diag.Log("LibreHardwareMonitor", "Warn", "Tắt luồng dò cắm/rút ổ lỗi: " + Diag.Reason(ex), ex);
            }
        }

        /// <summary>
        /// Filters LHM CPU temperature rows in (0, 150], dropping 'Distance' and 'TjMax' rows, then
        /// picks by name priority: Package, Core Max, Core Average, Tctl/Tdie, else the mean of all
        /// 'Core' rows. Example: only 'Core #0' 60 and 'Core #1' 64 give 62, labelled Core Average.
        /// </summary>
        public bool TryGetCpuTemperature(out double celsius, out string source)
        {
            celsius = 0d;
            source = "";
            var temps = Latest.Where(x => x.Kind == SensorKind.Temperature && x.HardwareType == "Cpu" && x.Hardware != NativeHw
                && x.Name != null && x.Value > 0d && x.Value <= 150d
                && x.Name.IndexOf("Distance", StringComparison.OrdinalIgnoreCase) < 0
                && x.Name.IndexOf("TjMax", StringComparison.OrdinalIgnoreCase) < 0).ToList();
            if (temps.Count == 0) return false;
            SensorReading r;
            if ((r = temps.FirstOrDefault(x => x.Name.IndexOf("Package", StringComparison.OrdinalIgnoreCase) >= 0)) != null)
            {
                celsius = r.Value;
                source = "LHM · CPU Package";
                return true;
            }
            if ((r = temps.FirstOrDefault(x => x.Name.IndexOf("Core Max", StringComparison.OrdinalIgnoreCase) >= 0)) != null)
            {
                celsius = r.Value;
                source = "LHM · Core Max";
                return true;
            }
            if ((r = temps.FirstOrDefault(x => x.Name.IndexOf("Core Average", StringComparison.OrdinalIgnoreCase) >= 0)) != null)
            {
                celsius = r.Value;
                source = "LHM · Core Average";
                return true;
            }
            if ((r = temps.FirstOrDefault(x => x.Name.IndexOf("Tctl", StringComparison.OrdinalIgnoreCase) >= 0
                || x.Name.IndexOf("Tdie", StringComparison.OrdinalIgnoreCase) >= 0)) != null)
            {
                celsius = r.Value;
                source = "LHM · " + r.Name;
                return true;
            }
            var cores = temps.Where(x => x.Name.IndexOf("Core", StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            if (cores.Count > 0)
            {
                celsius = cores.Average(x => x.Value);
                source = "LHM · Core Average";
                return true;
            }
            return false;
        }

        /// <summary>
        /// With no Computer, native mode is forced. With one, the decision waits until tick 2 so
        /// LHM has had a few reads, and native mode is then on exactly when no LHM CPU temperature
        /// row exists. The state text and a log line change only when the mode flips.
        /// </summary>
        private void EvaluateFallback(List<SensorReading> list, int tick)
        {
            bool native;
            if (_pc == null) native = true;
            else
            {
                if (tick < 2) return;
                native = !list.Any(x => x.HardwareType == "Cpu" && x.Hardware != NativeHw && x.Kind == SensorKind.Temperature);
            }
            lock (_l)
            {
                if (_native == native) return;
                _native = native;
                _lhmState = native ? LabelNative : LabelLhm;
            }
            Diag.Log("Sensor", native ? "Warn" : "Info",
                native
                    ? "Cảm biến CPU đọc qua Windows Native (ACPI/WMI/GetSystemTimes), không dùng driver Ring-0. " + DriverBootstrap.DescribeNativeReason()
                    : "Cảm biến CPU đọc qua LibreHardwareMonitor.", null);
        }

        /// <summary>
        /// Builds one StorageSmart per LHM storage node from the values its last Update left,
        /// skipping null, NaN and infinite values. A node whose sensors throw is still listed, with
        /// the sensors gathered before the error.
        /// </summary>
        private List<StorageSmart> CaptureStorage()
        {
            var list = new List<StorageSmart>();
            if (_pc == null) return list;
            foreach (IHardware hw in _pc.Hardware)
            {
                if (hw.HardwareType != HardwareType.Storage) continue;
                var disk = new StorageSmart { Name = hw.Name ?? "", Id = hw.Identifier?.ToString() ?? "" };
                try
                {
                    foreach (ISensor s in hw.Sensors)
                    {
                        if (!s.Value.HasValue) continue;
                        float v = s.Value.Value;
                        if (!float.IsNaN(v) && !float.IsInfinity(v))
                            disk.Sensors.Add(new StorageSensor { Type = s.SensorType.ToString(), Name = s.Name ?? "", Value = v });
                    }
                }
                catch (Exception ex)
                {
                    Diag.Log("LibreHardwareMonitor", "Warn", "Gom cảm biến ổ '" + hw.Name + "' lỗi: " + Diag.Reason(ex), ex);
                }
                list.Add(disk);
            }
            return list;
        }

        /// <summary>
        /// Types without a case, for example Timing, Factor, Level and Control, map to null, so
        /// ReadHw leaves them out of the main readings.
        /// </summary>
        private static SensorKind? Map(SensorType t)
        {
            switch (t)
            {
                case SensorType.Temperature: return SensorKind.Temperature;
                case SensorType.Fan: return SensorKind.Fan;
                case SensorType.Voltage: return SensorKind.Voltage;
                case SensorType.Power: return SensorKind.Power;
                case SensorType.Clock: return SensorKind.Clock;
                case SensorType.Load: return SensorKind.Load;
                case SensorType.Current: return SensorKind.Current;
                case SensorType.Data: return SensorKind.Data;
                case SensorType.SmallData: return SensorKind.SmallData;
                case SensorType.Throughput: return SensorKind.Throughput;
                case SensorType.Energy: return SensorKind.Energy;
                case SensorType.Frequency: return SensorKind.Frequency;
                default: return null;
            }
        }

        /// <summary>
        /// Minimum spacing between Update() calls per hardware type name; 0 means an update every
        /// tick. Example: at the 500 ms interval a storage node is updated about once every 30
        /// ticks and reuses its values in between.
        /// </summary>
        private static int MinUpdateMs(string hwType)
        {
            switch (hwType)
            {
                case "Storage": return 15000;
                case "Motherboard":
                case "SuperIO":
                case "EmbeddedController": return 2000;
                case "Battery": return 5000;
                default: return 0;
            }
        }

        public SpdModule[] SpdModules => _spdSnap;

        /// <summary>
        /// Creates a module record the first time an identifier is seen, taking Index from its
        /// '/dimm/N' part or, failing that, from the number of modules known so far. Positive
        /// Timing values are stored by short name, a positive 'Capacity…' Data value sets
        /// CapacityBytes, and a plausible 'DIMM…' temperature sets TemperatureC.
        /// </summary>
        private void CaptureSpd(IHardware hw, ISensor s)
        {
            var id = hw.Identifier.ToString();
            if (!_spd.TryGetValue(id, out var m))
            {
                var mt = System.Text.RegularExpressions.Regex.Match(id, @"/dimm/(\d+)");
                _spd[id] = m = new SpdModule { Name = hw.Name ?? "", Identifier = id,
                    Index = mt.Success ? int.Parse(mt.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : _spd.Count };
            }
            var raw = s.Value; if (raw is null) return;
            var val = (float)raw;
            if (float.IsNaN(val) || float.IsInfinity(val)) return;
            if (s.SensorType == SensorType.Timing) { if (val > 0) m.Ns[SpdTimings.ShortName(s.Name)] = val; }
            else if (s.SensorType == SensorType.Data)
            {
                if (val > 0) { var nm = s.Name ?? ""; if (nm.StartsWith("Capacity", StringComparison.OrdinalIgnoreCase)) m.CapacityBytes = SpdModule.CapacityBytesFromLhmGb(val); }
            }
            else if ((s.Name ?? "").StartsWith("DIMM", StringComparison.OrdinalIgnoreCase) && SensorSanity.Plausible(SensorKind.Temperature, val))
                m.TemperatureC = val;
            // A new array is published after every stored sensor instead of exposing the
            // dictionary, so readers on other threads never enumerate it while the worker changes
            // it.
            _spdSnap = _spd.Values.ToArray();
        }

        /// <summary>
        /// Reads one hardware node, then its sub-hardware recursively. Networks outside the allow
        /// list are skipped entirely, sub-hardware included. A node with three recorded failures is
        /// skipped until its cooldown passes (10 s for GPUs, 60 s otherwise); its count then drops
        /// to 2, so one more failure puts it back at 3. Sub-hardware is still visited when the
        /// parent is skipped or throws.
        /// </summary>
        private void ReadHw(IHardware hw, List<SensorReading> outList)
        {
            bool isNetwork = hw.HardwareType == HardwareType.Network;
            if (isNetwork && !_netFilter.Allows(hw.Identifier.ToString())) return;
            bool isBattery = hw.HardwareType == HardwareType.Battery;
            if (isBattery) _lhmBatteryName = hw.Name;
            // A missing entry reads as 0 failures.
            _fail.TryGetValue(hw, out int fc);
            long cdMs = hw.HardwareType == HardwareType.GpuNvidia || hw.HardwareType == HardwareType.GpuAmd || hw.HardwareType == HardwareType.GpuIntel
                ? 10_000
                : 60_000;
            if (fc >= 3 && _failAt.TryGetValue(hw, out long lastFailTs) && Environment.TickCount64 - lastFailTs >= cdMs)
            {
                fc = 2;
                _fail[hw] = 2;
            }
            if (fc < 3)
            {
                try
                {
                    long now = Environment.TickCount64;
                    int minMs = MinUpdateMs(hw.HardwareType.ToString());
                    bool doUpdate = true;
                    if (minMs > 0 && _lastUpd.TryGetValue(hw, out long lastU))
                        doUpdate = (now - lastU) >= minMs;  // Update() chậm: dùng lại giá trị đã đọc
                    // Update() is skipped inside the MinUpdateMs window; the sensors keep their
                    // previous values, which are still read below.
                    if (doUpdate) { hw.Update(); _lastUpd[hw] = now; }
                    bool isSpd = hw.HardwareType == HardwareType.Memory && hw.Identifier.ToString().IndexOf("/dimm/", StringComparison.OrdinalIgnoreCase) >= 0;
                    foreach (ISensor s in hw.Sensors)
                    {
                        if (isSpd && s.Value.HasValue
                            && (s.SensorType == SensorType.Timing || s.SensorType == SensorType.Temperature || s.SensorType == SensorType.Data))
                            CaptureSpd(hw, s);
                        // Memory-module temperatures other than 'DIMM…' rows are kept only in the
                        // SPD record, not in the main list.
                        if (isSpd && s.SensorType == SensorType.Temperature && !(s.Name ?? "").StartsWith("DIMM", StringComparison.OrdinalIgnoreCase))
                            continue;
                        // Factor, Level and Control values go to the auxiliary list (storage nodes
                        // excluded) and then fall through to Map, which keeps them out of the main
                        // list.
                        if (_auxBuild != null && s.Value.HasValue && hw.HardwareType != HardwareType.Storage
                            && (s.SensorType == SensorType.Factor || s.SensorType == SensorType.Level || s.SensorType == SensorType.Control))
                        {
                            float av = s.Value.Value;
                            if (!float.IsNaN(av) && !float.IsInfinity(av))
                                _auxBuild.Add(new AuxSensor
                                {
                                    Type = s.SensorType.ToString(),
                                    HardwareType = hw.HardwareType.ToString(),
                                    Hardware = hw.Name,
                                    Name = s.Name ?? "",
                                    Value = av
                                });
                        }
                        SensorKind? kind = Map(s.SensorType);
                        if (!kind.HasValue || !s.Value.HasValue) continue;
                        // Network nodes contribute only throughput rows. Battery voltage, current
                        // and power are dropped here; AppendBattery adds battery rows from
                        // BatteryService under the same hardware name.
                        if (isNetwork && kind.Value != SensorKind.Throughput) continue;
                        if (isBattery && (kind.Value == SensorKind.Voltage || kind.Value == SensorKind.Current || kind.Value == SensorKind.Power)) continue;
                        float v = s.Value.Value;
                        if (!SensorSanity.Plausible(kind.Value, v, s.Name)) continue;
                        string hwType = hw.HardwareType.ToString();
                        if (SensorSanity.IsUnreportedRaplZero(kind.Value, hwType, s.Name, v)) continue;
                        // Key is 'Kind|identifier|sensor name'. It is the identity _acc uses for
                        // statistics, so it has to stay the same from tick to tick.
                        outList.Add(new SensorReading
                        {
                            Kind = kind.Value,
                            Hardware = hw.Name,
                            HardwareType = hwType,
                            Name = s.Name,
                            Value = SensorSanity.Clamp(kind.Value, v),
                            Key = kind.Value.ToString() + "|" + hw.Identifier?.ToString() + "|" + s.Name,
                            NeedsAdmin = SensorSanity.NeedsAdminForRaplZero(kind.Value, hwType, s.Name, v, ProcessElevated)
                        });
                    }
                    // A full successful pass resets the failure count. An exception anywhere in
                    // the pass increments it and stamps _failAt, and the log shows the count as
                    // n/3.
                    _fail[hw] = 0;
                }
                catch (Exception ex)
                {
                    _fail[hw] = fc + 1;
                    _failAt[hw] = Environment.TickCount64;
                    Diag.Log("LibreHardwareMonitor", "Warn", $"Đọc '{hw.Name}' lỗi ({fc + 1}/3): {Diag.Reason(ex)}", ex);
                }
            }
            foreach (IHardware sub in hw.SubHardware)
                ReadHw(sub, outList);
        }

        /// <summary>
        /// Works per GPU hardware name. For GpuNvidia every LHM power row is removed and, when NVML
        /// data is recent, replaced by NVML instant and average rows. For other vendors only power
        /// rows that fail the plausibility check are removed, each logged once. The GpuNvidia 'GPU
        /// Core' clock is set from a fresh NVML clock in (0, 10000) MHz, added if missing, or
        /// removed when an NVML session is active but no fresh clock exists.
        /// </summary>
        private void ApplyGpuSanity(List<SensorReading> list)
        {
            try
            {
                var gpuNames = list
                    .Where(r => r != null && r.HardwareType != null && r.HardwareType.StartsWith("Gpu", StringComparison.OrdinalIgnoreCase))
                    .Select(r => r.Hardware ?? "")
                    .Distinct(StringComparer.Ordinal)
                    .ToList();
                foreach (string hwName in gpuNames)
                {
                    var rows = list.Where(r => r != null && r.HardwareType != null
                        && r.HardwareType.StartsWith("Gpu", StringComparison.OrdinalIgnoreCase)
                        && string.Equals(r.Hardware ?? "", hwName, StringComparison.Ordinal)).ToList();
                    bool isNvidia = rows.Any(r => r.HardwareType == "GpuNvidia");
                    NvmlTelemetryData nv = null;
                    bool fresh = isNvidia && NvmlTelemetryService.TryGetRecent(hwName, out nv) && nv != null;
                    // Known power limit, 0 when unknown. It serves as the fallback limit for the
                    // NVML picks and as the bound for other vendors' plausibility check.
                    double tgp = isNvidia ? NvmlTelemetryService.KnownPowerLimitWatts(hwName).GetValueOrDefault() : 0d;
                    string hwType = rows.Count > 0 ? rows[0].HardwareType : "GpuNvidia";
                    var power = rows.Where(r => r.Kind == SensorKind.Power).ToList();
                    if (isNvidia)
                    {
                        foreach (var r in power) list.Remove(r);
                        if (fresh)
                        {
                            // The limit NVML reports wins; tgp is used only when NVML has none.
                            double limit = nv.PowerLimitWatts.GetValueOrDefault(tgp);
                            double? instant = GpuNvmlFormat.PickInstant(nv.PowerInstantWatts, nv.CurrentPowerWatts, limit, hwName);
                            double? average = GpuNvmlFormat.PickAverage(nv.PowerAverageWatts, limit, hwName);
                            if (instant.HasValue)
                                list.Add(new SensorReading { Kind = SensorKind.Power, Hardware = hwName, HardwareType = hwType, Name = "GPU Power (NVML)", Value = instant.Value, Key = "Power|nvml|" + hwName });
                            if (average.HasValue)
                                list.Add(new SensorReading { Kind = SensorKind.Power, Hardware = hwName, HardwareType = hwType, Name = "GPU Power Average (NVML)", Value = average.Value, Key = "Power|nvml-avg|" + hwName });
                        }
                    }
                    else
                    {
                        foreach (var r in power)
                        {
                            if (SensorSanity.PlausibleGpuPower(r.Value, tgp, hwName)) continue;
                            list.Remove(r);
                            if (_gpuPowerWarned.Add(hwName + "|" + r.Name))
                                Diag.Log("Sensor", "Warn", "Bỏ số công suất GPU vô lý của LHM: " + hwName + " / " + r.Name + " = "
                                    + r.Value.ToString("0.0", CultureInfo.InvariantCulture) + " W (trần "
                                    + (tgp > 0d ? "3× TGP " + tgp.ToString("0", CultureInfo.InvariantCulture) + " W, " : "")
                                    + (SensorSanity.IsLaptopGpuName(hwName) ? "GPU laptop 250 W" : "600 W") + ").", null);
                        }
                    }
                    if (isNvidia)
                    {
                        var coreClock = rows.FirstOrDefault(r => r.Kind == SensorKind.Clock && string.Equals(r.Name, "GPU Core", StringComparison.OrdinalIgnoreCase));
                        if (fresh && nv.GraphicsClockMhz.HasValue && nv.GraphicsClockMhz.Value > 0d && nv.GraphicsClockMhz.Value < 10000d)
                        {
                            if (coreClock == null)
                            {
                                coreClock = new SensorReading { Kind = SensorKind.Clock, Hardware = hwName, HardwareType = hwType, Name = "GPU Core", Key = "Clock|nvml|" + hwName };
                                list.Add(coreClock);
                            }
                            coreClock.Value = nv.GraphicsClockMhz.Value;
                        }
                        else if (coreClock != null && NvmlTelemetryService.SessionActive)
                        {
                            list.Remove(coreClock);
                        }
                    }
                }
            }
            catch (Exception ex) { Diag.Silent("SensorService.ApplyGpuSanity", ex); }
        }

        /// <summary>
        /// Native CPU readings are always appended. Disk temperatures from the storage reliability
        /// counters are added only on request, which AddNative makes when there is no LHM Computer,
        /// and only values in (0, 150) are kept.
        /// </summary>
        private void ReadFallback(List<SensorReading> list, bool includeDisks)
        {
            CpuThermal.AppendNativeReadings(list);
            if (!includeDisks) return;
            foreach (WmiObj o in Wmi.Query("MSFT_StorageReliabilityCounter", "root\\microsoft\\windows\\storage", null, "Sensor", "*", false, 30))
            {
                double t = o.D("Temperature");
                if (t > 0d && t < 150d)
                    list.Add(new SensorReading
                    {
                        Kind = SensorKind.Temperature,
                        Hardware = "Disk " + o.S("DeviceId"),
                        HardwareType = "Storage",
                        Name = "Temperature",
                        Value = t,
                        Key = "T|Disk|" + o.S("DeviceId")
                    });
            }
        }

        /// <summary>
        /// Derives one CPU clock row in MHz, trying in order a SystemMetricService snapshot at most
        /// 4 s old, the processor performance counter, then Win32_Processor CurrentClockSpeed. The
        /// counter gives frequency × percent performance / 100, with frequency falling back to the
        /// base clock. Example: 2000 MHz at 120 % gives 2400 MHz. Values outside 200–9000 MHz
        /// produce no row.
        /// </summary>
        private List<SensorReading> ReadNativeClock()
        {
            var list = new List<SensorReading>();
            double mhz = 0d;
            SystemMetricsSnapshot snap = SystemMetricService.PeekSnapshot();
            if (snap.CpuClockGhz > 0d && Environment.TickCount64 - snap.TakenAtMs <= 4000L)
                mhz = snap.CpuClockGhz * 1000d;
            if (mhz <= 0d && !_perfClkGone)
            {
                var rows = Wmi.Query("Win32_PerfFormattedData_Counters_ProcessorInformation", "root\\cimv2", "Name='_Total'", "Sensor",
                    "PercentProcessorPerformance,ProcessorFrequency", false, 30);
                if (rows.Count == 0) _perfClkGone = true;
                else
                {
                    double perf = rows[0].D("PercentProcessorPerformance");
                    double freq = rows[0].D("ProcessorFrequency");
                    if (freq <= 0d) freq = _baseMhz;
                    if (perf > 0d && freq > 0d) mhz = freq * perf / 100d;
                }
            }
            if (mhz <= 0d)
                mhz = Wmi.First("Win32_Processor", "root\\cimv2", null, "Sensor", "CurrentClockSpeed")?.D("CurrentClockSpeed") ?? 0d;
            if (mhz >= 200d && mhz <= 9000d)
                list.Add(new SensorReading { Kind = SensorKind.Clock, Hardware = NativeHw, HardwareType = "Cpu", Name = "Core (Windows)", Value = mhz, Key = "C|Windows|Cpu" });
            return list;
        }

        /// <summary>
        /// Native temperatures refresh every 4th tick and the clock every 2nd, both on the first
        /// call after init; the cached rows are cloned into every tick. The native clock is added
        /// only when no CPU clock row is present yet.
        /// </summary>
        private void AddNative(List<SensorReading> list, int tick)
        {
            if (tick % 4 == 0 || _nativeTickInit)
            {
                var temps = new List<SensorReading>();
                ReadFallback(temps, _pc == null);
                _nativeTemps = temps;
            }
            if (tick % 2 == 0 || _nativeTickInit)
                _nativeClock = ReadNativeClock();
            _nativeTickInit = false;
            foreach (var r in _nativeTemps) list.Add(Clone(r));
            if (!list.Any(x => x.Kind == SensorKind.Clock && x.HardwareType == "Cpu"))
            {
                foreach (var r in _nativeClock) list.Add(Clone(r));
            }
        }

        /// <summary>
        /// Re-enables the DCIM probe, resets the vendor probe and moves _lastWmiFan back, so the
        /// next tick can start a fan probe at once.
        /// </summary>
        public void ResetDellFanProbe()
        {
            _dcmGone = false;
            LaptopFanService.ResetDellProbe();
            Interlocked.Exchange(ref _lastWmiFan, -100000L);
        }

        /// <summary>
        /// Tries DCIM_NumericSensor first, keeping rows whose SensorType is 5 or whose name
        /// contains 'fan', with RPM in (0, 30000]. RPM is the reading scaled by 10^UnitModifier, so
        /// 25 with modifier 2 gives 2500. If that yields any fan, the rows are returned with
        /// display names applied; otherwise Win32_Fan DesiredSpeed values are used.
        /// </summary>
        private List<SensorReading> ReadWmiFans()
        {
            var list = new List<SensorReading>();
            int n = 0;
            if (!_dcmGone)
            {
                var rows = Wmi.Query("DCIM_NumericSensor", "root\\dcim\\sysman", null, "Fan", "*", false, 30);
                // Only an empty query marks the class as gone for later probes; a non-empty result
                // with no usable fan does not.
                if (rows.Count == 0) _dcmGone = true;
                foreach (WmiObj o in rows)
                {
                    string name = o.S("ElementName");
                    if (o.L("SensorType") != 5L && name.IndexOf("fan", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    double rpm = o.D("CurrentReading") * Math.Pow(10d, o.D("UnitModifier"));
                    if (rpm <= 0d || rpm > 30000d) continue;
                    n++;
                    list.Add(new SensorReading { Kind = SensorKind.Fan, Hardware = "Dell Command | Monitor", HardwareType = "Fan", Name = name, Value = rpm, Key = "F|DCM|" + n.ToString() });
                }
                var names = SensorSanity.FanDisplayNames(list.Select(x => x.Name).ToList());
                for (int i = 0; i < list.Count; i++) list[i].Name = names[i];
                if (list.Count > 0) return list;
            }
            if (!_w32FanGone)
            {
                var rows = Wmi.Query("Win32_Fan", "root\\cimv2", null, "Fan", "*", false, 30);
                // Marked gone when the class is empty or no row reports a positive DesiredSpeed;
                // the current rows are still scanned once.
                if (rows.Count == 0 || rows.All(f => f.D("DesiredSpeed") <= 0d)) _w32FanGone = true;
                foreach (WmiObj o in rows)
                {
                    // n advances for every row, skipped ones included, so default names and keys
                    // follow the row position.
                    n++;
                    if (o.D("DesiredSpeed") > 0d)
                        list.Add(new SensorReading
                        {
                            Kind = SensorKind.Fan,
                            Hardware = "Win32_Fan",
                            HardwareType = "Fan",
                            Name = o.S("Name").Length > 0 ? o.S("Name") : "Fan " + n.ToString(),
                            Value = o.D("DesiredSpeed"),
                            Key = "F|Win32|" + n.ToString()
                        });
                }
            }
            return list;
        }

        /// <summary>
        /// Reads a fixed-size byte field, cuts it at the first zero byte (or keeps the whole
        /// field), and decodes the rest as trimmed UTF-8.
        /// </summary>
        private static string MmfStr(UnmanagedMemoryAccessor v, long pos, int len)
        {
            var buf = new byte[len];
            v.ReadArray(pos, buf, 0, len);
            int end = Array.IndexOf(buf, (byte)0);
            if (end < 0) end = len;
            return System.Text.Encoding.UTF8.GetString(buf, 0, end).Trim();
        }

        /// <summary>
        /// Reads fan rows from a named shared-memory block and returns an empty list if the block
        /// is missing or unreadable. After a header signature check it walks count entries of size
        /// bytes starting at offset and stops at the end of the view. It keeps entries whose first
        /// field is 3 and whose value is in (0, 30000], and names each from one text field, or
        /// another when that one is empty.
        /// </summary>
        private List<SensorReading> ReadHwInfoFans()
        {
            var list = new List<SensorReading>();
            try
            {
                MemoryMappedFile mmf;
                try
                {
                    mmf = MemoryMappedFile.OpenExisting("Global\\HWiNFO_SENS_SM2", MemoryMappedFileRights.Read);
                }
                catch (IOException) { return list; }
                catch (UnauthorizedAccessException) { return list; }
                using (mmf)
                using (var view = mmf.CreateViewAccessor(0L, 0L, MemoryMappedFileAccess.Read))
                {
                    if (view.ReadUInt32(0L) != 1399412552u) return list;
                    uint offset = view.ReadUInt32(32L);
                    uint size = view.ReadUInt32(36L);
                    uint count = view.ReadUInt32(40L);
                    // Rejects a header whose entry size is under 292 bytes, the end of the last
                    // field read from an entry (284 + 8), or whose count is 0 or above 5000.
                    if (size < 292u || count == 0u || count > 5000u) return list;
                    int n = 0;
                    for (uint i = 0u; i < count; i++)
                    {
                        long pos = offset + (long)i * size;
                        // Stops before reading past the mapped view.
                        if (pos + size > view.Capacity) break;
                        if (view.ReadUInt32(pos) != 3u) continue;
                        double rpm = view.ReadDouble(pos + 284L);
                        if (double.IsNaN(rpm) || rpm <= 0d || rpm > 30000d) continue;
                        string name = MmfStr(view, pos + 140L, 128);
                        if (name.Length == 0) name = MmfStr(view, pos + 12L, 128);
                        n++;
                        list.Add(new SensorReading
                        {
                            Kind = SensorKind.Fan,
                            Hardware = "HWiNFO",
                            HardwareType = "Fan",
                            Name = name.Length > 0 ? name : "Fan " + n.ToString(),
                            Value = rpm,
                            Key = "F|HWiNFO|" + i.ToString()
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                Diag.Log("Fan", "Warn", "Đọc HWiNFO Shared Memory lỗi: " + Diag.Reason(ex), ex);
            }
            return list;
        }

        /// <summary>
        /// Shared-memory fans are read on every call. When there are none, a background probe
        /// (vendor service, then WMI, then EC) starts at most every 2 s and only after the previous
        /// probe has finished. This tick uses an earlier probe's result, so the first ticks may
        /// show no fan. A one-time warning follows once tick 4 is reached, at least one probe has
        /// finished and still no fan exists.
        /// </summary>
        private void AddFallbackFans(List<SensorReading> list, int tick)
        {
            var fans = ReadHwInfoFans();
            if (fans.Count == 0)
            {
                long now = Environment.TickCount64;
                if (now - _lastWmiFan >= 2000L && (_wmiFanTask == null || _wmiFanTask.IsCompleted))
                {
                    _lastWmiFan = now;
                    // The probe gets the current CPU load as a hint before it runs.
                    LaptopFanService.CpuLoadHint = CpuLoad;
                    _wmiFanTask = Task.Run(() =>
                    {
                        try
                        {
                            var vendorFans = LaptopFanService.ReadAll();
                            var found = vendorFans.Count > 0 ? vendorFans : ReadWmiFans();
                            if (found.Count == 0) found = EcFanReader.Read();
                            // The whole list reference is replaced, so the worker reading _wmiFans
                            // sees either the old list or the new one.
                            _wmiFans = found;
                        }
                        catch (Exception ex) { Diag.Silent("SensorService.WmiFans", ex); }
                        finally { _wmiFanRounds++; }
                    });
                }
                fans = _wmiFans;
            }
            // Rows are cloned because the same cached rows are reused on later ticks, while this
            // tick writes statistics into its own rows.
            foreach (var r in fans) list.Add(Clone(r));
            if (fans.Count == 0 && !_fanNoted && tick >= 4 && _wmiFanRounds > 0)
            {
                _fanNoted = true;
                Diag.Log("Fan", "Warn", "Không đọc được tốc độ quạt: EC/BIOS của máy không công bố cho LibreHardwareMonitor"
                    + (LaptopFanService.Vendor.Length > 0 ? " và WMI hãng (" + LaptopFanService.Vendor.ToUpperInvariant() + ") cũng không có." : " và WMI hãng cũng không có.")
                    + " Cách xử lý: (1) laptop Dell - cài Dell Command | Monitor; (2) mọi hãng - mở HWiNFO64, bật Sensors-only > Settings > Shared Memory Support, app sẽ tự đọc quạt từ đó. Nếu máy có card NVIDIA và driver công bố, ô Quạt sẽ hiện quạt GPU (%) thay thế.", null);
            }
        }

        /// <summary>
        /// Adds BatteryService rows only when its snapshot is at most 10 s old. Rows take the LHM
        /// battery name when known, else the device name, else 'Battery'.
        /// </summary>
        private void AppendBattery(List<SensorReading> list)
        {
            try
            {
                BatterySnapshot snap = BatteryService.Latest;
                if (snap == null || (DateTime.UtcNow - snap.TakenUtc).TotalSeconds > 10d) return;
                string hwName = string.IsNullOrWhiteSpace(_lhmBatteryName)
                    ? (string.IsNullOrWhiteSpace(snap.DeviceName) ? "Battery" : snap.DeviceName.Trim())
                    : _lhmBatteryName;
                foreach (BatterySensorRows.Row row in BatterySensorRows.Build(snap))
                    list.Add(new SensorReading { Kind = row.Kind, Hardware = hwName, HardwareType = "Battery", Name = row.Name, Value = row.Value, Key = row.Key });
            }
            catch (Exception ex) { Diag.Silent("SensorService.AppendBattery", ex); }
        }

        /// <summary>
        /// Collects GpuNvidia rows from the latest snapshot, takes the first non-blank hardware
        /// name and any hot-spot temperature, and adds NVML power, limits and throttle reasons when
        /// recent NVML data exists for that name. An error leaves the result partly filled.
        /// </summary>
        public GpuNvmlSnapshot GetGpuNvmlSnapshot()
        {
            var res = new GpuNvmlSnapshot();
            try
            {
                var rows = (Latest ?? Array.Empty<SensorReading>()).Where(r => r != null && r.HardwareType == "GpuNvidia").ToList();
                string name = rows.Select(r => r.Hardware).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? "";
                res.HasNvidia = rows.Count > 0 || NvmlTelemetryService.SessionActive;
                res.Name = name;
                var hot = rows.FirstOrDefault(r => r.Kind == SensorKind.Temperature && r.Name != null
                    && (r.Name.IndexOf("Hot Spot", StringComparison.OrdinalIgnoreCase) >= 0 || r.Name.IndexOf("Hotspot", StringComparison.OrdinalIgnoreCase) >= 0));
                if (hot != null) res.HotspotC = hot.Value;
                if (res.HasNvidia && NvmlTelemetryService.TryGetRecent(name, out NvmlTelemetryData nv) && nv != null)
                {
                    res.Fresh = true;
                    double limit = nv.PowerLimitWatts ?? NvmlTelemetryService.KnownPowerLimitWatts(name).GetValueOrDefault();
                    res.InstantW = GpuNvmlFormat.PickInstant(nv.PowerInstantWatts, nv.CurrentPowerWatts, limit, name);
                    res.AverageW = GpuNvmlFormat.PickAverage(nv.PowerAverageWatts, limit, name);
                    res.LimitW = nv.PowerLimitWatts;
                    res.MaxLimitW = nv.PowerMaxLimitWatts;
                    res.Throttle = nv.ThrottleReasons;
                }
            }
            catch (Exception ex) { Diag.Silent("SensorService.GetGpuNvmlSnapshot", ex); }
            return res;
        }

        /// <summary>
        /// The footer text is read outside the lock and stored under it; on error the previous text
        /// stays.
        /// </summary>
        private void ReadBattery()
        {
            string text;
            try { text = BatteryService.Read(false).FooterText; }
            catch (Exception ex)
            {
                Diag.Silent("ReadBattery", ex);
                return;
            }
            lock (_l) _battery = text;
        }

        /// <summary>
        /// Worker thread body. It installs the driver, opens LHM, takes the first CPU time sample
        /// and reads the base clock. It then loops until stop: consume reinit, reset and storage
        /// requests, gather and filter readings, update statistics, compute load and throttle
        /// state, publish under _l, signal waiters, and wait for the current interval.
        /// </summary>
        private void Run()
        {
            try { DriverBootstrap.EnsureInstalled(); }
            catch (Exception ex) { Diag.Log("Driver", "Warn", "Cài driver cảm biến lỗi: " + Diag.Reason(ex), ex); }
            InitLhm();
            // This first sample is the baseline for the load delta on the first tick.
            Native.GetSystemTimes(out long idle0, out long kernel0, out long user0);
            long prevIdle = idle0, prevKernel = kernel0, prevUser = user0;
            int tick = 0, fail = 0, throttleTicks = 0, baseMhz = 0;
            try
            {
                // Base clock for the throttle check. It is 0 when unavailable, which turns the
                // clock-based check off.
                baseMhz = (int)(Wmi.First("Win32_Processor", "root\\cimv2", null, "Sensor", "*")?.L("MaxClockSpeed") ?? 0L);
            }
            catch (Exception ex)
            {
                Diag.Log("Sensor", "Warn", "Không đọc được xung cơ bản: " + ex.Message, ex);
            }
            _baseMhz = baseMhz;
            while (!_stop.IsSet)
            {
                try
                {
                    // Hot-reload drops the Computer and every per-node cache, since IHardware
                    // objects from the old Computer would never match again. tick restarts at 0 so
                    // EvaluateFallback and AddNative behave as after start, and _ticksSinceReload
                    // starts the three-tick countdown.
                    if (_reinitReq)
                    {
                        _reinitReq = false;
                        try { _pc?.Close(); }
                        catch (Exception ex) { Diag.Log("LibreHardwareMonitor", "Warn", "Close trước khi nạp lại lỗi: " + Diag.Reason(ex), ex); }
                        _pc = null;
                        _fail.Clear();
                        _failAt.Clear();
                        _lastUpd.Clear();
                        tick = 0;
                        _nativeTemps = new List<SensorReading>();
                        _nativeClock = new List<SensorReading>();
                        _nativeTickInit = true;
                        InitLhm();
                        _ticksSinceReload = 0;
                    }
                    if (_resetReq)
                    {
                        _resetReq = false;
                        _acc.Clear();
                    }
                    // The storage refresh runs here, on the worker, so it never overlaps ReadHw.
                    var storageReq = Interlocked.Exchange(ref _storageTcs, null);
                    if (storageReq != null)
                    {
                        DoStorageRefresh();
                        storageReq.TrySetResult(true);
                    }

                    var readings = new List<SensorReading>();
                    // Order matters below: battery rows and GPU corrections come first, then the
                    // native-mode decision on LHM data, native rows, fallback fans only when no
                    // positive fan reading exists, and a final plausibility filter before
                    // statistics.
                    _auxBuild = new List<AuxSensor>();
                    if (_pc != null)
                    {
                        foreach (IHardware hw in _pc.Hardware) ReadHw(hw, readings);
                    }
                    AppendBattery(readings);
                    ApplyGpuSanity(readings);
                    EvaluateFallback(readings, tick);
                    if (IsNativeFallbackMode) AddNative(readings, tick);
                    if (!readings.Any(x => x.Kind == SensorKind.Fan && x.Value > 0d)) AddFallbackFans(readings, tick);
                    // The GPU fan fallback is read only when no CPU fan was found.
                    NvGpuFan gpuFan = LaptopFanService.PickCpuFan(readings) == null ? LaptopFanService.ReadGpuFanFallback() : null;
                    readings.RemoveAll(r => r == null || !SensorSanity.Plausible(r.Kind, r.Value, r.Name));

                    long nowMs = Environment.TickCount64;
                    foreach (var r in readings)
                    {
                        // Rows that need elevation get NaN statistics and never enter _acc.
                        if (r.NeedsAdmin)
                        {
                            r.Min = r.Max = r.Avg = double.NaN;
                            continue;
                        }
                        // Statistics per key. Example: if the weights were 500 and 1500 for values
                        // 40 and 60, Avg = (40·500 + 60·1500) / 2000 = 55, with Min 40 and Max 60.
                        if (!_acc.TryGetValue(r.Key, out var acc)) _acc[r.Key] = acc = new Acc();
                        double weight = SensorSanity.AvgWeightMs(nowMs, acc.LastMs);
                        acc.LastMs = nowMs;
                        acc.N++;
                        acc.Sum += r.Value * weight;
                        acc.Weight += weight;
                        if (r.Value < acc.Min) acc.Min = r.Value;
                        if (r.Value > acc.Max) acc.Max = r.Value;
                        r.Min = acc.Min;
                        r.Max = acc.Max;
                        r.Avg = acc.Weight > 0d ? acc.Sum / acc.Weight : r.Value;
                    }

                    // Load comes from GetSystemTimes deltas, where kernel time includes idle time,
                    // so busy = kernel + user − idle. Example: dKernel 600, dUser 400 and dIdle
                    // 500 give 50 %. The result is clamped to 0–100 and is 0 if no time passed.
                    Native.GetSystemTimes(out long idle, out long kernel, out long user);
                    long dIdle = idle - prevIdle;
                    long dKernel = kernel - prevKernel;
                    long dUser = user - prevUser;
                    prevIdle = idle;
                    prevKernel = kernel;
                    prevUser = user;
                    double total = dKernel + dUser;
                    double pctNow = total > 0d ? Math.Max(0d, Math.Min(100d, (total - dIdle) * 100d / total)) : 0d;

                    bool spike = false; string spikeLine = "";
                    // Throttling is flagged when Distance to TjMax is ≤ 2, or else when any other
                    // CPU temperature reading (not a TjMax limit row) is ≥ 99.
                    var ctj = readings.FirstOrDefault(x => x.Kind == SensorKind.Temperature && x.HardwareType == "Cpu"
                        && x.Name.IndexOf("Distance to TjMax", StringComparison.OrdinalIgnoreCase) >= 0 && x.Value <= 2d);
                    // When both checks could match, the TjMax-distance row takes precedence, and
                    // only the first matching row is named in the reason.
                    if (ctj != null) { spike = true; spikeLine = ctj.Name + " = " + ctj.Value.ToString("F0") + " °C"; }
                    else
                    {
                        var ct = readings.FirstOrDefault(x => x.Kind == SensorKind.Temperature && x.HardwareType == "Cpu"
                            && x.Name.IndexOf("Distance", StringComparison.OrdinalIgnoreCase) < 0
                            && x.Name.IndexOf("TjMax", StringComparison.OrdinalIgnoreCase) < 0 && x.Value >= 99d);
                        if (ct != null) { spike = true; spikeLine = ct.Name + " = " + ct.Value.ToString("F0") + " °C"; }
                    }
                    // Clock-based throttling needs a base clock and load of at least 90 %. The
                    // highest CPU core clock (bus rows excluded) staying below 85 % of base for 3
                    // such ticks in a row sets the flag. Example: a 3000 MHz base gives a 2550 MHz
                    // bound, and 2400 MHz on three ticks in a row flags it. A clock at or above
                    // the bound, or load under 90 %, resets the count.
                    if (!spike && baseMhz > 0 && pctNow >= 90d)
                    {
                        double clk = readings.Where(x => x.Kind == SensorKind.Clock && x.HardwareType == "Cpu" && SensorSanity.IsCpuCoreClockName(x.Name) && x.Name.IndexOf("Bus", StringComparison.OrdinalIgnoreCase) < 0).Select(x => x.Value).DefaultIfEmpty(0d).Max();
                        if (clk > 0d && clk < baseMhz * 0.85) { if (++throttleTicks >= 3) { spike = true; spikeLine = $"xung cao nhất {clk:F0} MHz < 85% xung cơ bản {baseMhz} MHz (giới hạn công suất/nhiệt)"; } }
                        else throttleTicks = 0;
                    }
                    else if (pctNow < 90d) throttleTicks = 0;

                    // Storage is captured before taking the lock, so no LHM calls run while
                    // readers are blocked on _l.
                    var storage = CaptureStorage();
                    lock (_l)
                    {
                        _latest = readings.ToArray();
                        _auxSensors = _auxBuild.ToArray();
                        _cpuLoad = pctNow;
                        _throttle = spike;
                        _throttleWhy = spikeLine;
                        _gpuFan = gpuFan;
                        _storage = storage.ToArray();
                    }
                    // WaitForFirstSample can return true only after this first publish.
                    _sampled.Set();

                    // Completes a pending reload three published ticks after the reinit.
                    if (_ticksSinceReload >= 0 && ++_ticksSinceReload >= 3)
                    {
                        _ticksSinceReload = -1;
                        TaskCompletionSource<bool> cs;
                        lock (_l) cs = _reloadTcs;
                        cs?.TrySetResult(true);
                    }
                    NotifySensorStateChanged();

                    // One attempt only, at tick 8: when elevated and LHM still has no CPU
                    // temperature, make sure the driver service runs and, if it does, request a
                    // hot-reload.
                    if (!_autoReloadTried && tick == 8 && !HasLhmCpuTemperatureSensor && Native.IsAdmin())
                    {
                        _autoReloadTried = true;
                        string svcInfo = DriverBootstrap.EnsureServiceRunning();
                        if (DriverBootstrap.IsServiceRunning())
                        {
                            Diag.Log("Sensor", "Info", "Tự động nạp lại cảm biến (hot-reload) vì dịch vụ PawnIO đang chạy nhưng LHM chưa có nhiệt độ CPU. " + svcInfo, null);
                            _reinitReq = true;
                        }
                    }

                    // The battery footer refreshes every second tick.
                    if (tick % 2 == 0) ReadBattery();
                    fail = 0;
                }
                catch (Exception ex)
                {
                    // fail counts consecutive failed ticks. From the third on, the worker waits 3
                    // s and skips both the tick increment and the normal wait, until a tick
                    // succeeds and resets the count.
                    fail++;
                    Diag.Log("SensorWorker", "Warn", "Vòng đọc lỗi: " + Diag.Reason(ex), ex);
                    if (fail >= 3) { _stop.Wait(3000); continue; }
                }
                tick++;
                // The interval is re-read on every tick, so a lease change applies from the next
                // wait.
                _stop.Wait(Volatile.Read(ref _interval));
            }
            // Closing here keeps every use of the Computer on the worker thread.
            try { _pc?.Close(); } catch (Exception ex) { Diag.Log("LibreHardwareMonitor", "Warn", "Close lỗi: " + Diag.Reason(ex), ex); }
        }

        /// <summary>
        /// Copies every field, so each tick gets fresh objects. Cached rows reused across ticks
        /// would otherwise get a later tick's statistics written into arrays that were already
        /// published.
        /// </summary>
        private static SensorReading Clone(SensorReading x) => new SensorReading
        {
            Key = x.Key,
            Kind = x.Kind,
            Hardware = x.Hardware,
            HardwareType = x.HardwareType,
            Name = x.Name,
            Value = x.Value,
            Min = x.Min,
            Max = x.Max,
            Avg = x.Avg,
            NeedsAdmin = x.NeedsAdmin
        };

        private static bool ProcessElevated => _processElevated.Value;

        /// <summary>
        /// Joins the parts with ' • ' and drops an empty part; neither argument may be null.
        /// </summary>
        internal static string JoinDot(string first, string second)
        {
            if (first.Length == 0) return second;
            if (second.Length == 0) return first;
            return first + " • " + second;
        }

        /// <summary>
        /// Releases its lease at most once. Dispose swaps the owner to null atomically, so repeated
        /// or concurrent calls release only one count.
        /// </summary>
        private sealed class FastLease : IDisposable
        {
            private SensorService _owner;

            public FastLease(SensorService owner)
            {
                _owner = owner;
            }

            public void Dispose()
            {
                Interlocked.Exchange(ref _owner, null)?.ReleaseFast();
            }
        }
    }
}
