using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using SysInfo.Services;

namespace SysInfoWpf.Services
{
    /// <summary>
    /// Công cụ đo tuổi thọ pin (stress-test / burn-in).
    ///
    /// Cơ chế:
    ///   - Bộ sinh tải ép CPU theo mức % cài đặt (hoặc theo profile), kèm
    ///     một luồng đo CPU% thực tế của hệ thống.
    ///   - Bộ đo pin đọc <see cref="BatteryService.Read"/> mỗi giây, ghi nhận
    ///     từng nhịp pin báo sụt (vd "sạc 76% được 12s"), tính tốc độ
    ///     riêng của từng nấc và dự kiến ngày giờ chạm mốc dừng.
    ///   - Cảnh báo đánh dấu nếu một nhịp tụt >= 2% hoặc một nấc chưa tới
    ///     15 giây (dấu hiệu pin ảo).
    ///   - Tự dừng khi pin đạt mốc cài sẵn (mặc định 20%), chuyển sang đo sạc
    ///     khi cắm nguồn, và ghi log CSV từng nhịp đo.
    /// </summary>
    public sealed class BatteryTestEngine : IDisposable
    {
        // ------------------------------------------------------------
        // Ngưỡng cảnh báo và chu kỳ đo
        // ------------------------------------------------------------
        public const int WarnDropPercent = 2;
        public const int WarnFastSeconds = 15;
        public const string WarnTag = "[CẢNH BÁO SỤT PIN]";

        /// <summary>
        /// Also used as the join time-out for each load worker in StopLoad.
        /// </summary>
        private const int MeasureIntervalMs = 500;
        /// <summary>
        /// The 100 ms busy/sleep period is also used throughout as the value 100, for example 100%
        /// charged or the 100% load cap.
        /// </summary>
        private const int CycleMs = 100;
        [DllImport("kernel32.dll", EntryPoint = "SetThreadExecutionState")]
        private static extern uint SetThreadExecutionState(uint esFlags);
        [DllImport("winmm.dll", EntryPoint = "timeBeginPeriod")]
        public static extern uint TimeBeginPeriod(uint uMilliseconds);
        [DllImport("winmm.dll", EntryPoint = "timeEndPeriod")]
        public static extern uint TimeEndPeriod(uint uMilliseconds);

        private const uint ES_CONTINUOUS = 0x80000000;
        private const uint ES_SYSTEM_REQUIRED = 0x00000001;
        private const uint ES_DISPLAY_REQUIRED = 0x00000002;

        // Trạng thái khởi chạy cờ an toàn
        private volatile bool _running;
        private volatile bool _loadRun;
        private volatile bool _loadEnabled;
        private volatile bool _wasOnAc;
        private volatile bool _keepAwake;
        // Chỉ số bắt đầu tính là "lần sạc hiện tại" — đặt mỗi khi chuyển sang
        // sạc. Tránh trộn chung nhịp xả với tuổi/tốc độ của lần cắm trước.
        private int _chargeFirstIndex;

        public const string ChargingText = "[Đang sạc: đo tốc độ nạp]";
        public const string FullChargedText = "Đã sạc đầy 100%";

        /// <summary>Nơi ghi kết quả tính toán của worker — để JIT không loại bỏ
        /// vòng tính.</summary>
        private double _sink = 0;

        // ------------------------------------------------------------
        // Ngưỡng phát hiện điều kiện bất thường (chạy song song đo pin)
        // ------------------------------------------------------------
        private const double CpuOverheatC = 95.0;
        private const double BatteryOverheatC = 55.0;
        private const double VoltageSagRatio = 0.08;   // sụt >=8% khỏi mức vừa qua dưới tải = dấu hiệu pin lão hóa
        private const double LowCellVolt = 3.2;        // ngưỡng điện áp trung bình mỗi cell
        private const int MaxLogPoints = 100000;       // giới hạn RAM khi test dài nhiều ngày
        private bool _loadByProfile;                   // tải CPU được bật tự động do profile (người dùng không bật)
        private Thread? _profileThread;                // luồng điều biến mức tải theo profile, mỗi 250ms
        private IDisposable? _gpuHandle;
        private int _gpuPct;
        private long _gpuGen;                              // chống đua khi profile đổi dồn dập
        private bool _gpuWarned;

        private StreamWriter? _logWriter;
        private int _logUnflushed;
        private int _peakVoltMV;

        private CancellationTokenSource? _cts;
        private Stopwatch? _clock;
        private Thread[]? _workers;
        private Thread? _ctlThread;           // luồng đo % CPU
        private CancellationTokenSource? _loadCts;
        private Thread? _awakeThread;
        private ManualResetEventSlim? _awakeStop;
        private bool _timerRaised;

        private readonly object _sync = new object();

        private volatile int _load = 40;
        private volatile string _etaString = "Đang tính...";
        private volatile string _drainString = "";
        private volatile string _statusText = "Sẵn sàng";
        private volatile bool _chime = true;
        private volatile int _stopAt = 20;
        private volatile string _progressString = "";
        private double _measured = -1;

        private volatile int _profile = -1;
        private volatile int _profileTarget = -1;   // <0: không theo profile — bộ sinh tải dùng _load
        private volatile int _cycleMs = CycleMs;
        private readonly Stopwatch _profClock = new Stopwatch();

        private readonly List<BatteryLogPoint> _log = new List<BatteryLogPoint>();
        private readonly Dictionary<BatteryAlertKind, DateTime> _alertAt = new Dictionary<BatteryAlertKind, DateTime>();
        private readonly Queue<KeyValuePair<DateTime, int>> _voltWin = new Queue<KeyValuePair<DateTime, int>>();
        private readonly Queue<double> _rateWin = new Queue<double>();
        private readonly List<DateTime> _warnTimes = new List<DateTime>();

        private readonly List<BatteryStepInfo> _steps = new List<BatteryStepInfo>();
        private readonly List<string> _events = new List<string>();
        private string _sessionId = Guid.NewGuid().ToString("N");
        private readonly List<CrashRecoveryPoint> _recPoints = new List<CrashRecoveryPoint>();

        private int _lastPercent;
        private int _dropTotal;
        private int _lastVoltMV;
        private long _designMWh, _fullMWh;   // dung lượng thiết kế / sạc đầy (mWh) lúc bắt đầu; 0 = không có số liệu
        private DateTime _stepStart;
        private DateTime _startTime;
        private bool _firstStep;

        /// <summary>
        /// The value 60 is also the alert throttle in seconds, the size of the rate window, and the
        /// minutes-per-hour divisor in FormatRemaining.
        /// </summary>
        public const int RampSeconds = 60;  // thời gian tăng dần tải từ 0 lên mức đặt

        // --- sự kiện ---
        public event Action<BatteryTickInfo>? Tick;
        public event Action<BatteryStepInfo>? StepCompleted;
        public event Action<BatteryStopReason, string?>? Stopped;
        public event Action<string>? Notice;
        /// <summary>Phát ngay trên luồng monitor sau khi kết thúc — UI lắng nghe
        /// để tự động hành động (khóa máy / hẹn giờ tắt).</summary>
        public event Action<string, PostTestAction>? OnAutoStopped;
        /// <summary>Cảnh báo bất thường (quá nhiệt, sụt áp, dấu hiệu pin ảo/lão hóa).
        /// UI hiển thị cho người dùng.</summary>
        public event Action<BatteryAlertInfo>? Alert;
        /// <summary>Mỗi điểm đo được thêm vào log hiện tại — để vẽ đồ thị.
        /// File CSV tương ứng: <see cref="LogFilePath"/>.</summary>
        public event Action<BatteryLogPoint>? LogPointRecorded;
        public string SessionId => _sessionId;
        public bool IsRunning => _running;
        public BatteryTestProfile? ActiveProfile => _profile < 0 ? (BatteryTestProfile?)null : (BatteryTestProfile)_profile;
        /// <summary>Đường dẫn file log CSV đang/vừa ghi — null nếu không tạo được file log.</summary>
        public string? LogFilePath { get; private set; }
        /// <summary>Bộ sinh tải GPU rời cho profile — mặc định <see cref="NativeGpuLoad.Start"/>.
        /// Thay được từ ngoài (vd khi kiểm thử hoặc máy không có dGPU).</summary>
        public Func<int, IDisposable?>? GpuLoadStarter { get; set; }

        public BatteryTestEngine()
        {
            GpuLoadStarter = pct => NativeGpuLoad.Start(pct, ActiveProfile);
        }

        private static double ReadBatteryTemp()
        {
            try
            {
                SensorReading[]? snap = App.Sensors?.Latest;
                if (snap == null) return double.NaN;
                // Only temperature readings above 0 and up to 120 °C from a battery-named sensor
                // are accepted. The first match wins.
                foreach (SensorReading r in snap)
                    if (r.Kind == SensorKind.Temperature && !(r.Value <= 0) && !(r.Value > 120) &&
                        (string.Equals(r.HardwareType, "Battery", StringComparison.OrdinalIgnoreCase) ||
                         (r.Name != null && r.Name.IndexOf("Battery", StringComparison.OrdinalIgnoreCase) >= 0)))
                        return r.Value;
            }
            catch (Exception ex) { Diag.Silent("BatteryTest.BatTemp", ex); }
            return double.NaN;
        }

        // ------------------------------------------------------------
        // Điều kiện dừng tùy chỉnh
        // ------------------------------------------------------------

        private readonly Stopwatch _rampClock = new Stopwatch();
        private double RampFactor() => Math.Min(1.0, _rampClock.Elapsed.TotalSeconds / RampSeconds);

        /// <summary>Mốc % CPU mà bộ sinh tải nhắm tới: theo profile nếu có,
        /// không thì _load.</summary>
        private int EffectiveTarget() { return _profileTarget >= 0 ? _profileTarget : _load; }

        public string EstimatedFinishString => _etaString;
        public string DrainRateString => _drainString;
        public string StatusText => _statusText;

        /// <summary>Đo sạc (đích 100%) hay xả (đích <see cref="TargetPercent"/>)
        /// — test được tiếp tục khi rút/cắm nguồn giữa chừng.</summary>
        public bool IsCharging { get; private set; }
        /// <summary>Số % còn phải đi tới đích (0 khi đã tới đích).</summary>
        public int RemainingPercent { get; private set; }
        /// <summary>Giờ dự kiến tới đích; MinValue khi chưa ước tính được.</summary>
        public DateTime FinishTime { get; private set; }

        public string EstimatedFinishLabel => IsCharging ? "Dự kiến sạc đầy (100%): " : $"Dự kiến chạm mốc {_stopAt}%: ";
        public string BatteryProgressString => _progressString;

        /// <summary>Số % lúc BẮT ĐẦU lần sạc hiện tại (-1 khi đang xả) — để
        /// phần % đã sạc trên đồng hồ không bị hụt % bắt đầu sạc.</summary>
        public int StartChargePercent { get; private set; } = -1;
        public PostTestAction PostAction { get; set; }
        /// <summary>Tên máy đo (NSX + mã máy lấy từ BIOS) — ghi vào báo cáo.</summary>
        public string DeviceName { get; private set; } = "";

        /// <summary>% pin lúc bắt đầu — để đồng hồ hiện "đã sạc được X%".</summary>
        public int StartPercent { get; private set; } = -1;
        public int TargetPercent
        {
            get => _stopAt;
            set
            {
                // The stop level is kept between 0 and 99. An unchanged value returns early
                // without logging an event.
                int v = Math.Max(0, Math.Min(99, value));
                lock (_sync)
                {
                    if (_stopAt == v) return;
                    _stopAt = v;
                    if (_running)
                    {
                        _events.Add($"{DateTime.Now:HH:mm:ss} - Đổi mốc dừng thành {v}%.");
                        // The ETA is recomputed at once only while discharging. The throwaway tick
                        // is used only for its side effects on the engine's ETA fields.
                        if (!_wasOnAc && _lastPercent >= 0)
                            RefreshEta(new BatteryTickInfo(), _lastPercent);
                    }
                }
            }
        }
        public bool IsCpuStressEnabled
        {
            get => _loadEnabled;
            set => SetCpuLoadEnabledAsync(value);
        }
        public bool KeepAwake
        {
            get => _keepAwake;
            set => SetKeepAwakeAsync(value);
        }
        public bool PlayChimeOnComplete
        {
            get => _chime;
            set => _chime = value;
        }

        public bool CpuLoadEnabled => _loadEnabled;
        public TimeSpan Elapsed => _clock?.Elapsed ?? TimeSpan.Zero;
        public double MeasuredCpuPercent => _measured;
        /// <summary>
        /// CycleMs is 100, so the manual load is clamped to 10..100%.
        /// </summary>
        public int CpuLoadPercent { get => _load; set => _load = Math.Max(10, Math.Min(CycleMs, value)); }

        // ============================================================
        // Khởi chạy / dừng
        // ============================================================

        /// <summary>
        /// Bắt đầu test. Trả về null nếu bắt đầu bình thường, hoặc chuỗi lỗi.
        /// </summary>
        public Task<string?> StartAsync(BatteryTestOptions opt)
        {
            return Task.Run(() =>
            {
                // A null options object falls back to the defaults and does not throw.
                if (opt == null) opt = new BatteryTestOptions();

                lock (_sync)
                {
                    // Checked inside the lock, so two concurrent StartAsync calls cannot both
                    // start a session.
                    if (_running) return "Phiên test đang chạy.";

                    BatterySnapshot first;
                    try { first = BatteryService.Read(refresh: true); }
                    catch (Exception ex) { return "Không đọc được pin: " + Diag.Reason(ex); }
                    if (!first.HasBattery) return "Không phát hiện pin trên máy này.";
                    if (first.Percent < 0) return "Pin không báo mức %, không thể đo theo từng nấc.";
                    // Đang sạc thì bỏ qua kiểm tra mốc dừng — test sẽ đo sạc tới 100%.
                    bool charging = first.OnAc || first.Charging;
                    // A discharge test must start above the stop level. A charging start skips
                    // this check because its target is 100%.
                    if (!charging && first.Percent <= opt.StopAtPercent)
                        return "Mức pin hiện tại (" + first.Percent + "%) đã bằng hoặc thấp hơn mốc dừng (" + opt.StopAtPercent + "%).";

                    _load = Math.Max(10, Math.Min(CycleMs, opt.CpuLoadPercent));
                    _stopAt = Math.Max(0, Math.Min(99, opt.StopAtPercent));
                    _keepAwake = opt.KeepAwake;
                    _chime = opt.PlayChimeOnComplete;
                    _etaString = "Đang tính...";
                    _drainString = "";
                    _statusText = charging ? ChargingText : "Đang chạy";
                    _profile = opt.Profile.HasValue ? (int)opt.Profile.Value : -1;
                    _profileTarget = -1;
                    _cycleMs = CycleMs;
                    // This is recorded only when a profile forces the load on without the user's
                    // checkbox. Only then does clearing the profile later switch the CPU load off
                    // again.
                    _loadByProfile = _profile > 0 && !opt.CpuLoadEnabled;
                    _profClock.Restart();
                    // Profile là đòn bẩy ép CPU: đã chọn nghĩa là bật
                    // tải, kể cả khi người dùng không tích ô "Bật tải CPU".
                    _loadEnabled = opt.CpuLoadEnabled || _profile > 0;
                    _log.Clear();
                    _alertAt.Clear();
                    _voltWin.Clear();
                    _rateWin.Clear();
                    _warnTimes.Clear();
                    _peakVoltMV = 0;
                    _gpuWarned = false;
                    DeviceName = ReadDeviceName();
                    StartPercent = first.Percent;
                    _lastPercent = first.Percent;
                    _lastVoltMV = first.VoltageMV;
                    // Capacities are kept only when the battery reports them in mWh, not in relative units.
                    _designMWh = first.CapacityRelative ? 0 : first.DesignedMWh;
                    _fullMWh = first.CapacityRelative ? 0 : first.FullChargedMWh;
                    _startTime = DateTime.Now;
                    _stepStart = _startTime;
                    _firstStep = true;
                    _wasOnAc = charging;
                    IsCharging = charging;
                    StartChargePercent = charging ? first.Percent : -1;
                    _chargeFirstIndex = 0;
                    // While charging, the remaining amount counts up to 100 (CycleMs). While
                    // discharging, it counts down to the stop level.
                    RemainingPercent = charging
                        ? Math.Max(0, CycleMs - first.Percent)
                        : Math.Max(0, first.Percent - _stopAt);
                    FinishTime = DateTime.MinValue;
                    _progressString = charging ? "Đã nạp: +0%" : "Đã xả: 0%";
                    _dropTotal = 0;
                    _steps.Clear();
                    _events.Clear();
                    // Bắt đầu lần đo mới với mã phiên mới và danh sách điểm phục hồi mới.
                    _sessionId = Guid.NewGuid().ToString("N");
                    _recPoints.Clear();
                    // The recovery point list always starts with the starting percent at 0 s.
                    _recPoints.Add(new CrashRecoveryPoint { ElapsedSec = 0, Percent = first.Percent });
                    _measured = -1;
                    _clock = Stopwatch.StartNew();
                    _cts = new CancellationTokenSource();
                    OpenLog();
                    if (_profile >= 0)
                        _events.Add($"{DateTime.Now:HH:mm:ss} - Chạy profile: {LanguageManager.Get(BatteryProfiles.Get((BatteryTestProfile)_profile).NameKey, "vi")}.");

                    _running = true;

                    // Profile = đòn bẩy bật tải ngay từ lúc khởi chạy
                    if (_loadEnabled) StartLoad();
                    if (opt.KeepAwake) StartKeepAwake();

                    CancellationToken token = _cts.Token;
                    // The monitor runs detached with this session's token. StopInternal cancels it
                    // through _cts.
                    Task.Run(() => MonitorAsync(token));
                }

                return (string?)null;
            });
        }

        /// <summary>Bật/tắt tải CPU theo ý người dùng khi đang chạy.</summary>
        public Task SetCpuLoadEnabledAsync(bool on)
        {
            return Task.Run(() =>
            {
                lock (_sync)
                {
                    // The flag is stored even when no test is running, so it also affects what the
                    // next display name and session report show.
                    _loadEnabled = on;
                    if (!_running) return;
                    DateTime n = DateTime.Now;
                    if (on && !_loadRun)
                    {
                        StartLoad();
                        _events.Add($"{n:HH:mm:ss} - Bật tải CPU (mục tiêu {_load}%).");
                    }
                    else if (!on && _loadRun)
                    {
                        StopLoad();
                        _measured = -1;
                        _events.Add($"{n:HH:mm:ss} - Tắt tải CPU.");
                    }
                }
            });
        }

        /// <summary>Chọn profile giả lập (null = không profile). Hiệu lực ngay,
        /// không reset mốc/ước tính — biểu đồ và buổi test vẫn giữ nguyên.</summary>
        public Task SetProfileAsync(BatteryTestProfile? p)
        {
            return Task.Run(() =>
            {
                lock (_sync)
                {
                    _profile = p.HasValue ? (int)p.Value : -1;
                    _profClock.Restart();
                    if (!_running) return;
                    // PowerOff is handled like clearing the profile: no forced load and no profile
                    // target.
                    if (p.HasValue && p.Value != BatteryTestProfile.PowerOff)
                    {
                        if (!_loadEnabled) { _loadByProfile = true; _loadEnabled = true; }
                        if (!_loadRun) StartLoad();
                        _events.Add($"{DateTime.Now:HH:mm:ss} - Đổi profile: {LanguageManager.Get(BatteryProfiles.Get(p.Value).NameKey, "vi")}.");
                    }
                    else
                    {
                        _profileTarget = -1;
                        _cycleMs = CycleMs;
                        // The CPU load is stopped only if the profile turned it on. Load the user
                        // enabled stays on.
                        if (_loadByProfile)
                        {
                            _loadByProfile = false; _loadEnabled = false;
                            if (_loadRun) { StopLoad(); _measured = -1; }
                        }
                        _events.Add($"{DateTime.Now:HH:mm:ss} - {(p.HasValue ? "Đổi profile: " + LanguageManager.Get(BatteryProfiles.Get(p.Value).NameKey, "vi") + "." : "Tắt profile tải.")}");
                    }
                    // The recovery file is rewritten so a resumed session knows the current
                    // profile.
                    WriteCrashRecovery();
                }
            });
        }
        /// <summary>Đổi profile trong lúc đang đo — cảm biến pin
        /// và log đồ thị giữ nguyên.</summary>
        public Task SwitchProfileLive(BatteryTestProfile newProfile)
            => SetProfileAsync(newProfile);

        /// <summary>Đổi mốc dừng trong lúc đang đo, kèm ghi lại trạng thái phục hồi.</summary>
        public void UpdateTargetPercentLive(int newTargetPercent)
        {
            TargetPercent = newTargetPercent;
            // The setter takes _sync itself, so the recovery write takes it again separately.
            lock (_sync) { if (_running) WriteCrashRecovery(); }
        }

        public Task SetKeepAwakeAsync(bool on)
        {
            return Task.Run(() =>
            {
                lock (_sync)
                {
                    _keepAwake = on;
                    if (!_running) return;
                    // The thread check stops a second keep-awake thread from starting when it is
                    // switched on twice.
                    if (on && _awakeThread == null) StartKeepAwake();
                    else if (!on) StopKeepAwake();
                    _events.Add($"{DateTime.Now:HH:mm:ss} - {(on ? "Bật" : "Tắt")} chống ngủ máy.");
                }
            });
        }

        /// <summary>Dừng chủ động. Nếu pin chưa đạt mốc, vẫn ghi nhận tốc độ
        /// sụt của các nấc đã đo xong.</summary>
        public Task StopAsync()
        {
            return Task.Run(() => StopInternal(BatteryStopReason.User, null));
        }

        /// <inheritdoc cref="IDisposable.Dispose" />
        public void Dispose()
        {
            StopInternal(BatteryStopReason.User, null);
        }

        // ============================================================
        // Lõi dừng: an toàn khi nhiều luồng cùng gọi
        // ============================================================

        private void StopInternal(BatteryStopReason reason, string? detail)
        {
            string? banner = null;
            lock (_sync)
            {
                // _running is cleared under the lock before anything else. A second caller
                // (Dispose, StopAsync or the monitor reaching the target) returns here, so cleanup
                // and FinalizeSession run only once.
                if (!_running) return;
                _running = false;

                try { _cts?.Cancel(); } catch (Exception ex) { Diag.Silent("BatteryTestEngine.Catch", ex); }
                _clock?.Stop();

                // The charge flag is captured before it is reset, so the stop text, the banner and
                // the saved session can still tell a full charge apart from reaching the discharge
                // stop level.
                bool wasCharging = IsCharging;
                _wasOnAc = false;
                IsCharging = false;

                bool fullCharge = reason == BatteryStopReason.TargetReached && wasCharging;
                _statusText = fullCharge ? FullChargedText : "Đã dừng";

                StopLoad();
                StopKeepAwake();

                string why = reason == BatteryStopReason.User
                    ? "Người dùng bấm Dừng Test"
                    : fullCharge ? FullChargedText
                    : reason == BatteryStopReason.TargetReached ? "Đạt mốc dừng " + _stopAt + "%"
                    : "Lỗi: " + detail;

                if (reason == BatteryStopReason.TargetReached)
                {
                    banner = wasCharging ? "Pin đã sạc đầy 100%!" : $"Đã đạt mốc dừng xả pin ({_stopAt}%)!";
                }

                CloseLog();
                FinalizeSession(reason, why, wasCharging);
            }

            // Stopped, the chime and OnAutoStopped are raised outside the lock. OnAutoStopped runs
            // on the thread that called StopInternal, which is the monitor thread when the target
            // is reached.
            Stopped?.Invoke(reason, detail);

            // Only TargetReached plays the chime and triggers the post-test action. A user stop or
            // an error does neither. The banner is always set on this path, which is why the
            // null-forgiving operator is used.
            if (reason == BatteryStopReason.TargetReached)
            {
                // Chime phát TRƯỚC hành động tự động (khóa máy rất có thể đè mất
                // âm thanh sau); fire-and-forget.
                if (_chime) { try { SoundNotifier.PlayCompletionChimeAsync(); } catch (Exception ex) { Diag.Silent("BatteryTest.Chime", ex); } }
                // Phát trên luồng monitor (background). UI bắt sự kiện này để
                // khóa máy / hẹn giờ / tắt máy theo cấu hình.
                try { OnAutoStopped?.Invoke(banner!, PostAction); }
                    catch (Exception ex) { Diag.Silent("BatteryTest.OnAutoStopped", ex); }
            }
        }

        // ------------------------------------------------------------
        // Vòng đo chính (1s/lần)
        // ------------------------------------------------------------
        private async Task MonitorAsync(CancellationToken ct)
        {
            try
            {
                using (var timer = new PeriodicTimer(TimeSpan.FromSeconds(1)))
                {
                    while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
                    {
                        try { Step(); }
                        catch (Exception ex)
                        {
                            // Lỗi TẠM của một nhịp — bỏ qua nhịp này,
                            // KHÔNG dừng cả buổi test (lỗi cả lần đo vài tiếng là mất trắng).
                            Diag.Log("BatteryTest", "Warn", "Lỗi một nhịp đo (bỏ qua, test vẫn chạy): " + Diag.Reason(ex), ex);
                        }
                    }
                }
            }
            catch (OperationCanceledException ex) { Diag.Silent("BatteryTestEngine.Catch", ex); }
            catch (Exception ex)
            {
                Diag.Log("BatteryTest", "Error", "Vòng đo dừng bất thường: " + Diag.Reason(ex), ex);
                StopInternal(BatteryStopReason.Error, Diag.Reason(ex));
            }
        }

        private void Step()
        {
            // Sạc -> đo tới 100%; xả -> đo tới mốc dừng (mặc định 20%).
            BatterySnapshot snap = BatteryService.Read(refresh: false);
            double cpuTemp = ReadCpuTemp();
            double batTemp = ReadBatteryTemp();
            var alerts = new List<BatteryAlertInfo>();

            BatteryTickInfo info;
            BatteryStepInfo? completed = null;
            string? banner = null;
            bool reached = false, fullCharge = false;
            BatteryLogPoint? pointOut = null;

            lock (_sync)
            {
                if (!_running) return;

                int cur = snap.Percent;
                if (snap.VoltageMV > 0) _lastVoltMV = snap.VoltageMV;

                info = new BatteryTickInfo
                {
                    Elapsed = _clock.Elapsed,
                    StartPercent = StartPercent,
                    Percent = cur,
                    VoltageMV = snap.VoltageMV,
                    RateMW = snap.RateMW,
                    RateKnown = snap.RateKnown,
                    OnAc = snap.OnAc,
                    Charging = snap.Charging,
                    HasBattery = snap.HasBattery,
                    CpuActualPercent = _loadEnabled && !_wasOnAc ? _measured : -1,
                    CpuTargetPercent = EffectiveTarget(),
                    CpuLoadEnabled = _loadEnabled
                };

                if (snap.HasBattery && cur >= 0)
                {
                    DateTime now = DateTime.Now;
                    bool nowOnAc = snap.OnAc || snap.Charging;

                    // On a switch to AC, _chargeFirstIndex is set to the current step count. The
                    // charge estimate then ignores discharge steps and steps from earlier charges.
                    if (nowOnAc && !_wasOnAc)
                    {
                        _wasOnAc = true;
                        IsCharging = true;
                        StartChargePercent = cur;
                        _chargeFirstIndex = _steps.Count;
                        _statusText = ChargingText;
                        _lastPercent = cur;
                        _stepStart = now;
                        _firstStep = true;
                        banner = $"{now:HH:mm:ss}  Phát hiện nguồn AC: chuyển sang TEST SẠC PIN (đích 100%, tải CPU tự ngắt).";
                        _events.Add($"{now:HH:mm:ss} - Cắm nguồn AC: chuyển sang chế độ sạc từ {cur}% (đích 100%, tải CPU tự ngắt).");
                        AddAlert(alerts, BatteryAlertKind.AcPlugged, "bt.alert.ac");
                    }
                    else if (!nowOnAc && _wasOnAc)
                    {
                        _wasOnAc = false;
                        IsCharging = false;
                        _statusText = "Đang chạy";
                        _lastPercent = cur;
                        _stepStart = now;
                        _firstStep = true;
                        banner = $"{now:HH:mm:ss}  Đã rút nguồn AC: quay lại chế độ xả, đo từ {cur}%.";
                        _events.Add($"{now:HH:mm:ss} - Rút nguồn AC: quay lại chế độ xả từ {cur}%.");
                    }

                    // The AC test uses OnAc or Charging. A machine that reports Charging without
                    // OnAc is still measured as charging.
                    if (nowOnAc)
                    {
                        if (cur > _lastPercent)
                        {
                            completed = BuildChargeStep(_lastPercent, cur, _stepStart, now, snap);
                            _steps.Add(completed);
                            _lastPercent = cur;
                            _stepStart = now;
                            _firstStep = false;
                        }
                        else if (cur < _lastPercent)
                        {
                            // A percent that falls while on AC restarts the step from the new
                            // value and marks it partial, so the interval is not counted as charge
                            // time.
                            _lastPercent = cur;
                            _stepStart = now;
                            _firstStep = true;
                        }
                        // CycleMs is 100, so this means the charge has reached 100% and the test
                        // stops as TargetReached.
                        if (cur >= CycleMs) fullCharge = true;
                    }
                    else
                    {
                        // A percent that rises while discharging does not produce a step. The step
                        // restarts from the higher value as partial.
                        if (cur > _lastPercent)
                        {
                            _lastPercent = cur;
                            _stepStart = now;
                            _firstStep = true;
                        }
                        else if (cur < _lastPercent)
                        {
                            completed = BuildStep(_lastPercent, cur, _stepStart, now, snap);
                            _dropTotal += completed.DeltaPercent;
                            _steps.Add(completed);
                            _lastPercent = cur;
                            _stepStart = now;
                            _firstStep = false;

                            if (cur <= _stopAt) reached = true;
                        }

                        // This second test catches reaching the stop level without a new drop. One
                        // example is TargetPercent being raised mid-run to at or above the current
                        // percent.
                        if (!reached && cur <= _stopAt) reached = true;
                    }
                }

                info.IsPaused = false;
                info.IsCharging = IsCharging;
                info.StatusText = _statusText;
                if (snap.HasBattery && cur >= 0)
                {
                    if (IsCharging) RefreshChargeEta(info, cur);
                    else RefreshEta(info, cur);
                    info.EstimatedFinishLabel = EstimatedFinishLabel;
                    info.EstimatedFinishString = _etaString;
                    info.RemainingPercent = RemainingPercent;
                    info.FinishTime = FinishTime;
                    info.BatteryProgressString = _progressString;
                }
                else
                {
                    info.EtaString = "Đang tính...";
                    _etaString = info.EtaString;
                    info.DrainRateString = _drainString;
                    info.EstimatedFinishLabel = EstimatedFinishLabel;
                    info.EstimatedFinishString = _etaString;
                }

                if (completed != null)
                {
                    _recPoints.Add(new CrashRecoveryPoint { ElapsedSec = completed.Elapsed.TotalSeconds, Percent = completed.ToPercent, IsWarning = completed.IsWarning });
                    // Recovery is not written on the final step, because StopInternal runs right
                    // after and FinalizeSession deletes the recovery file anyway.
                    if (!reached && !fullCharge) WriteCrashRecovery();
                }

                info.Profile = ActiveProfile;
                info.CpuTempC = cpuTemp;
                info.BatteryTempC = batTemp;

                if (snap.HasBattery && snap.Percent >= 0)
                {
                    bool chg = snap.OnAc || snap.Charging;
                    double watts = snap.RateKnown ? snap.RateMW / 1000.0 : 0;
                    var pt = new BatteryLogPoint
                    {
                        Timestamp = DateTime.Now,
                        Percent = snap.Percent,
                        VoltageVolts = snap.VoltageMV > 0 ? snap.VoltageMV / 1000.0 : 0,
                        DischargeRateWatts = chg ? -watts : watts,
                        BatteryTempC = batTemp,
                        CpuTempC = cpuTemp
                    };
                    RecordLog(pt);
                    info.DischargeRateWatts = pt.DischargeRateWatts;

                    // Only discharge samples with a known, positive rate enter the window, and
                    // only the last 60 are kept.
                    if (!chg && watts > 0)
                    {
                        _rateWin.Enqueue(watts);
                        while (_rateWin.Count > RampSeconds) _rateWin.Dequeue();
                    }
                    info.EstimatedRuntime = chg ? TimeSpan.Zero : EstimateRuntime(snap);

                    EvaluateAlerts(snap, chg, completed, cpuTemp, batTemp, alerts);
                    pointOut = pt;
                }
            }

            // All events are raised after _sync is released, so a handler can call back into the
            // engine, for example StopAsync or TargetPercent, without waiting on this tick.
            if (pointOut != null)
            {
                try { LogPointRecorded?.Invoke(pointOut); }
                catch (Exception ex) { Diag.Silent("BatteryTest.LogPoint", ex); }
            }

            foreach (BatteryAlertInfo a in alerts)
            {
                try { Alert?.Invoke(a); }
                catch (Exception ex) { Diag.Silent("BatteryTest.Alert", ex); }
            }

            Tick?.Invoke(info);
            if (banner != null) Notice?.Invoke(banner);
            if (completed != null) StepCompleted?.Invoke(completed);
            // StopInternal runs after Tick and StepCompleted, so listeners see the final step
            // before Stopped.
            if (fullCharge || reached) StopInternal(BatteryStopReason.TargetReached, null);
        }

        // ============================================================
        // Log, giữ máy, tải CPU và tiện ích nhịp đo
        // ============================================================

        // FileShare.Read: file log mở được ngay trong khi test còn ghi nốt dòng CSV.
        private void OpenLog()
        {
            try
            {
                LogFilePath = BatteryStorage.Combine($"EVVOVO_Battery_Log_{_startTime:yyyyMMdd_HHmmss}.csv");
                // The UTF8Encoding(true) writer emits a byte order mark, so the Vietnamese text in
                // the file is identified as UTF-8. FileMode.Create overwrites a file with the same
                // second-resolution name.
                _logWriter = new StreamWriter(new FileStream(LogFilePath, FileMode.Create, FileAccess.Write, FileShare.Read), new UTF8Encoding(true));
                // Dòng metadata + dòng tiêu đề cột
                _logWriter.WriteLine("# SessionId: " + _sessionId + " | Profile: " + ProfileDisplayName() + " | TargetPercent: " + _stopAt + "% | StartTime: " + _startTime.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + " | Load: " + ProfileDetails());
                _logWriter.WriteLine("Timestamp,Percent,VoltageV,PowerW,BatteryTempC,CpuTempC,Profile,TestProfile,TargetPercent");
                _logWriter.Flush();
                _logUnflushed = 0;
            }
            catch (Exception ex)
            {
                _logWriter = null;
                LogFilePath = null;
                Diag.Log("BatteryTest", "Warn", "Không tạo được file log điểm đo: " + Diag.Reason(ex), ex);
            }
        }

        /// <summary>Ghi lại 1 điểm đo. Mỗi giây = 1 dòng; flush mỗi 10 điểm
        /// (giới hạn RAM ở <see cref="MaxLogPoints"/> khi đo vài ngày).</summary>
        private void RecordLog(BatteryLogPoint p)
        {
            _log.Add(p);
            // Above 100000 points, the oldest 10000 are dropped, leaving 90001. The CSV file still
            // keeps every line.
            if (_log.Count > MaxLogPoints) _log.RemoveRange(0, 10_000);
            StreamWriter? w = _logWriter;
            if (w == null) return;
            try
            {
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                string profKey = _profile >= 0 ? BatteryProfiles.Get((BatteryTestProfile)_profile).Key : "";
                // Quotes in the profile name are doubled because the name is written as a quoted
                // CSV field.
                string profName = ProfileDisplayName().Replace("\"", "\"\"");
                w.WriteLine(p.Timestamp.ToString("yyyy-MM-dd HH:mm:ss", inv) + "," +
                    p.Percent + "," +
                    p.VoltageVolts.ToString("0.000", inv) + "," +
                    p.DischargeRateWatts.ToString("0.00", inv) + "," +
                    (double.IsNaN(p.BatteryTempC) ? "" : p.BatteryTempC.ToString("0.0", inv)) + "," +
                    (double.IsNaN(p.CpuTempC) ? "" : p.CpuTempC.ToString("0.0", inv)) + "," +
                    profKey + ",\"" + profName + "\"," + _stopAt);
                // Flushing every 10 lines means a crash can lose up to the last 9 seconds of CSV
                // rows.
                if (++_logUnflushed >= 10) { w.Flush(); _logUnflushed = 0; }
            }
            catch (Exception ex)
            {
                Diag.Log("BatteryTest", "Warn", "Ghi log điểm đo lỗi (tắt ghi log, test vẫn chạy): " + Diag.Reason(ex), ex);
                // After a write error, CSV logging stays off for the rest of the session. The
                // in-memory log and the test itself continue.
                try { w.Dispose(); } catch (Exception di) { Diag.Silent("BatteryTestEngine.Catch", di); }
                _logWriter = null;
            }
        }
        private void CloseLog()
        {
            StreamWriter? w = _logWriter;
            _logWriter = null;
            if (w == null) return;
            try { w.Flush(); w.Dispose(); }
            catch (Exception ex)
            {
                Diag.Silent("BatteryTest.CloseLog", ex);
            }
        }

        private static double ReadCpuTemp()
        {
            try
            {
                SensorService? s = App.Sensors;
                if (s != null && s.TryGetCpuTemperature(out double tempC, out _))
                    return tempC;
            }
            catch (Exception ex) { Diag.Silent("BatteryTest.CpuTemp", ex); }
            return double.NaN;
        }

        private TimeSpan EstimateRuntime(BatterySnapshot s)
        {
            // No estimate is made with fewer than 5 rate samples, when capacity is reported only
            // in relative units, or without a valid full-charge capacity.
            if (_rateWin.Count < 5 || s.CapacityRelative || s.CapacityMWh < 0 || s.FullChargedMWh <= 0)
                return TimeSpan.Zero; // pin ảo report % nhưng không có capacity gốc — không dám ước tính
            double sum = 0;
            foreach (double w in _rateWin) sum += w;
            double avgW = sum / _rateWin.Count;
            // An average of 0.5 W or less is treated as too small to divide by.
            if (avgW <= 0.5) return TimeSpan.Zero;
            // còn bao lâu tới mốc dừng: (capacityMWh - mốc×full/100) / avgW giờ
            double remainingMWh = Math.Max(0, s.CapacityMWh - s.FullChargedMWh * _stopAt / 100.0);
            // For example, 40000 mWh now, 50000 mWh full and a 20% stop level leave 30000 mWh,
            // that is 30 Wh. At an average of 10 W that is 3 hours.
            double hours = (remainingMWh / 1000.0) / avgW;
            // Results of 0 or of 200 hours and more are discarded and reported as Zero.
            if (hours <= 0 || hours >= 200) return TimeSpan.Zero;
            return TimeSpan.FromHours(hours);
        }

        // ============================================================
        // Cảnh báo bất thường (chạy cùng vòng đo)
        // ============================================================

        /// <summary>Đẩy alert vào danh sách chờ phát ra ngoài lock — throttle theo
        /// loại alert, kind=AcPlugged không throttle (mỗi sự kiện sạc/rút là quan trọng).</summary>
        private void AddAlert(System.Collections.Generic.List<BatteryAlertInfo> list, BatteryAlertKind kind, string key, params object[] args)
        {
            DateTime now = DateTime.Now;
            // AcPlugged is never throttled. Every other kind is suppressed if the same kind fired
            // recently: 120 s for FakeBattery and 60 s (RampSeconds) for the rest. CPU and battery
            // overheat share one kind, so they share one throttle.
            if (kind != BatteryAlertKind.AcPlugged && _alertAt.TryGetValue(kind, out DateTime last))
            {
                double throttleSec = kind == BatteryAlertKind.FakeBattery ? 120 : BatteryTestEngine.RampSeconds;
                if ((now - last).TotalSeconds < throttleSec) return;
            }
            _alertAt[kind] = now;
            // Alerts are only collected here. Step raises them after _sync is released, so
            // handlers never run while the lock is held.
            list.Add(new BatteryAlertInfo { Kind = kind, MessageKey = key, Args = args ?? new object[0], Time = now });
            _events.Add(now.ToString("HH:mm:ss") + " - " + LanguageManager.Get(key, "vi").Replace("{0}", args != null && args.Length > 0 ? Convert.ToString(args[0], System.Globalization.CultureInfo.InvariantCulture) : "").Replace("{1}", args != null && args.Length > 1 ? Convert.ToString(args[1], System.Globalization.CultureInfo.InvariantCulture) : ""));
        }

        /// <summary>Đánh giá các loại alert dựa trên 1 snapshot + nhịp đo vừa xong —
        /// gọi dưới lock (đọc/ghi <c>_voltWin</c>, <c>_warnTimes</c>),
        /// phát ra sự kiện sau khi nhả lock (trong <see cref="Step"/>).</summary>
        private void EvaluateAlerts(BatterySnapshot s, bool onAc, BatteryStepInfo? step, double cpuT, double batT, System.Collections.Generic.List<BatteryAlertInfo> alerts)
        {
            DateTime now = DateTime.Now;

            // 1) Quá nhiệt CPU/pin — CPU ưu tiên
            if (!double.IsNaN(cpuT) && cpuT >= CpuOverheatC) AddAlert(alerts, BatteryAlertKind.Overheat, "bt.alert.overheat", "CPU", cpuT.ToString("0", System.Globalization.CultureInfo.InvariantCulture));
            else if (!double.IsNaN(batT) && batT >= BatteryOverheatC) AddAlert(alerts, BatteryAlertKind.Overheat, "bt.alert.overheat", "Pin", batT.ToString("0", System.Globalization.CultureInfo.InvariantCulture));

            // The voltage window is emptied on AC or when the voltage is unknown, so sag is only
            // ever measured against discharge readings. The overheat check above still runs in
            // both cases.
            if (onAc || s.VoltageMV <= 0) { _voltWin.Clear(); return; }

            // 2) Sụt điện áp bất thường dưới tải — so với đỉnh trong 10 giây gần nhất
            _voltWin.Enqueue(new System.Collections.Generic.KeyValuePair<DateTime, int>(now, s.VoltageMV));
            while (_voltWin.Count > 0 && (now - _voltWin.Peek().Key).TotalSeconds > 10) _voltWin.Dequeue();
            int peak = 0; foreach (System.Collections.Generic.KeyValuePair<DateTime, int> v in _voltWin) if (v.Value > peak) peak = v.Value;
            bool sag = false;
            // A sag is a drop of at least 8% from the highest voltage seen in the last 10 s. With
            // a 12000 mV peak, any reading of 11040 mV or lower counts.
            if (peak > 0 && (peak - s.VoltageMV) >= peak * VoltageSagRatio) { AddAlert(alerts, BatteryAlertKind.VoltageSag, "bt.alert.sag"); sag = true; }

            // 3) Ghi lại các nấc xả bị cảnh báo trong 10 phút gần nhất
            if (step != null && step.IsWarning && !step.IsCharge)
            {
                _warnTimes.Add(now);
                _warnTimes.RemoveAll(t => (now - t).TotalMinutes > 10);
            }

            // 4) Pin ảo: sụt áp kèm nấc cảnh báo, >=2 nấc cảnh báo trong 10 phút,
            //    hoặc điện áp mỗi cell quá thấp khi % pin còn cao
            if (s.VoltageMV > _peakVoltMV) _peakVoltMV = s.VoltageMV;
            int cells = EstimateSeriesCells(_peakVoltMV, s.VoltageMV);
            double volt = s.VoltageMV / 1000.0;
            // The low-cell check applies only while the reported charge is at least 15%. For
            // example, 9.3 V over 3 cells is 3.1 V per cell, which is below 3.2 and triggers the
            // check.
            bool repeatLowCell = s.Percent >= BatteryTestEngine.WarnFastSeconds && (volt / cells) < LowCellVolt;
            // FakeBattery fires on any of three conditions: a sag on the same tick as a warned
            // step, two or more warned discharge steps within 10 minutes, or a low per-cell
            // voltage. AddAlert then limits it to once every 120 s.
            if ((sag && step != null && step.IsWarning) || _warnTimes.Count >= 2 || repeatLowCell)
                AddAlert(alerts, BatteryAlertKind.FakeBattery, "bt.alert.fake");
        }

        // ============================================================
        // Ước tính thời gian (dự kiến sạc đầy / dừng) cho đồng hồ
        // ============================================================

        /// <summary>Đoạn xả: ước tính giờ KẾT THÚC test (đạt mốc). Đoạn sạc
        /// không gọi hàm này — dùng <see cref="RefreshChargeEta"/>.</summary>
        private void RefreshEta(BatteryTickInfo tick, int cur)
        {
            RemainingPercent = Math.Max(0, cur - _stopAt);
            _progressString = "Đã xả: " + Math.Max(0, StartPercent - cur) + "%";

            // At or below the stop level, the ETA text is replaced and FinishTime keeps its last
            // value.
            if (cur <= _stopAt)
            {
                tick.EtaKnown = true;
                tick.EtaString = "Đã chạm mốc dừng";
                _etaString = tick.EtaString;
                tick.DrainRateString = _drainString;
                return;
            }
            DateTime now = DateTime.Now;
            if (TryEstimateFinish(cur, now, out DateTime finish, out TimeSpan left, out double avgSecPerPercentFull))
            {
                FinishTime = finish;
                tick.EtaKnown = true;
                tick.EtaClock = FormatFinishClock(finish, now);
                tick.EtaRemaining = FormatRemaining(left);
                tick.EtaString = "Xong lúc " + tick.EtaClock + " (còn " + tick.EtaRemaining + ")";
                // The short form is also rounded and shows at least 1 minute, matching
                // FormatRemaining.
                int minLeft = Math.Max(1, (int)Math.Round(left.TotalMinutes));
                _etaString = $"{finish:HH:mm} (còn ~{minLeft}p)";
                double minPerFullPercent = avgSecPerPercentFull / 60.0;
                _drainString = $" | Tốc độ: ~{minPerFullPercent:F1}p/1%";
            }
            else
            {
                tick.EtaString = "Đang tính...";
                _etaString = tick.EtaString;
                _drainString = "";
                FinishTime = DateTime.MinValue;
            }
            tick.DrainRateString = _drainString;
        }

        /// <summary>Đoạn sạc: đích 100%. Dùng tốc độ trung bình THEO GIÂY/% mà
        /// pin vừa báo trong lần sạc hiện tại (nấc đầu chưa trọn đã bị loại).</summary>
        private void RefreshChargeEta(BatteryTickInfo tick, int cur)
        {
            RemainingPercent = Math.Max(0, CycleMs - cur);
            // % đã sạc tính từ lúc BẮT ĐẦU sạc — tránh hụt % bắt đầu sạc.
            int gained = StartChargePercent >= 0 ? Math.Max(0, cur - StartChargePercent) : 0;
            _progressString = $"Đã nạp: +{gained}%";

            if (cur >= CycleMs)
            {
                tick.EtaKnown = true;
                tick.EtaString = FullChargedText;
                _etaString = FullChargedText;
                FinishTime = DateTime.Now;
                tick.DrainRateString = _drainString;
                return;
            }
            DateTime now = DateTime.Now;
            if (TryEstimateCharge(out double avgSecPerPercent))
            {
                // For example, 40% left at 90 s per percent gives 3600 s, so full charge in one
                // hour.
                double secLeft = RemainingPercent * avgSecPerPercent;
                DateTime finish = now.AddSeconds(secLeft);
                TimeSpan left = TimeSpan.FromSeconds(secLeft);
                FinishTime = finish;
                tick.EtaKnown = true;
                tick.EtaClock = FormatFinishClock(finish, now);
                tick.EtaRemaining = FormatRemaining(left);
                tick.EtaString = "Sạc đầy lúc " + tick.EtaClock + " (còn " + tick.EtaRemaining + ")";
                int minLeft = Math.Max(1, (int)Math.Round(left.TotalMinutes));
                _etaString = $"{finish:HH:mm} (còn ~{minLeft}p)";
                double minPerFullPercent = avgSecPerPercent / 60.0;
                _drainString = $" | Tốc độ nạp: ~{minPerFullPercent:F1}p/+1%";
            }
            else
            {
                tick.EtaString = "Đang tính...";
                _etaString = tick.EtaString;
                _drainString = "";
                FinishTime = DateTime.MinValue;
            }
            tick.DrainRateString = _drainString;
        }

        /// <summary>Ước lượng số cell nối tiếp = điện áp đỉnh / 4V, làm tròn
        /// (tối thiểu 1).</summary>
        private static int EstimateSeriesCells(int peakVoltMV, int instVoltMV)
        {
            int s = peakVoltMV > 0 ? peakVoltMV : instVoltMV;
            // Cell count = peak voltage / 4 V, rounded, at least 1. For example, 12600 mV gives
            // 3.15, so 3 cells, and 16800 mV gives 4.2, so 4 cells. The session peak is used in
            // preference to the current reading, so a sag under load does not shrink the count.
            return Math.Max(1, (int)Math.Round(s / 4000.0));
        }

        /// <summary>Trung bình giây/% của mọi nấc sạc trọn vẹn của lần sạc
        /// hiện tại. false nếu chưa đủ dữ liệu.</summary>
        private bool TryEstimateCharge(out double avgSecPerPercent)
        {
            avgSecPerPercent = 0;
            double secSum = 0;
            int pctSum = 0;
            // Only charge steps from the current charge count, starting at _chargeFirstIndex.
            // Partial first steps are skipped.
            for (int i = Math.Max(0, _chargeFirstIndex); i < _steps.Count; i++)
            {
                BatteryStepInfo st = _steps[i];
                if (!st.IsCharge || st.IsPartial || st.DeltaPercent <= 0) continue;
                secSum += st.Duration.TotalSeconds;
                pctSum += st.DeltaPercent;
            }
            if (pctSum <= 0 || secSum <= 0) return false;
            avgSecPerPercent = secSum / pctSum;
            return true;
        }

        /// <summary>Trung bình giây/% từ mọi nấc xả trọn vẹn
        /// → nhân với số % còn lại tới mốc = giây còn lại tới lúc đủ mốc dừng.</summary>
        private bool TryEstimateFinish(int currentPercent, DateTime now, out DateTime finish, out TimeSpan left, out double avgSecPerPercent)
        {
            finish = now;
            left = TimeSpan.Zero;
            avgSecPerPercent = 0;
            double secSum = 0;
            int pctSum = 0;
            // Every full discharge step of the session counts, including those from before a
            // charge in between. Partial first steps are skipped because their start time is
            // arbitrary.
            foreach (BatteryStepInfo st in _steps)
            {
                if (st.IsCharge || st.IsPartial || st.DeltaPercent <= 0) continue;
                secSum += st.Duration.TotalSeconds;
                pctSum += st.DeltaPercent;
            }
            if (pctSum <= 0 || secSum <= 0) return false;

            avgSecPerPercent = secSum / pctSum;
            // For example, three full steps covering 3% in 540 s give 180 s per percent. From 50%
            // down to a 20% stop level that is 30 × 180 = 5400 s, or 90 minutes.
            double secLeft = Math.Max(0, currentPercent - _stopAt) * avgSecPerPercent;
            left = TimeSpan.FromSeconds(secLeft);
            finish = now.AddSeconds(secLeft);
            return true;
        }

        /// <summary>"21:40" hoặc "03:10 ngày mai" nếu rơi sang ngày mới.</summary>
        private static string FormatFinishClock(DateTime finish, DateTime now)
        {
            return finish.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) +
                   (finish.Date > now.Date ? " ngày mai" : "");
        }

        /// <summary>"~8 phút", "~7g 18p"; làm tròn, tối thiểu 1 phút.</summary>
        public static string FormatRemaining(TimeSpan d)
        {
            int mins = (int)Math.Round(d.TotalMinutes);
            if (mins < 1) mins = 1;
            // Anything under 60 minutes is shown in minutes only, at least 1, for example "~8
            // phút".
            if (mins < RampSeconds) return "~" + mins + " phút";
            // RampSeconds is 60, so this converts minutes to hours. For example, 438 minutes gives
            // "~7g 18p".
            int h = mins / RampSeconds;
            int m = mins % RampSeconds;
            return "~" + h + "g " + m.ToString("00") + "p";
        }

        /// <summary>Tốc độ xả của một nhịp đo. Nếu pin tụt 2% trở lên HOẶC
        /// một nấc chưa tới 15 giây, đánh dấu là cảnh báo (dấu hiệu pin ảo).</summary>
        private BatteryStepInfo BuildStep(int from, int to, DateTime start, DateTime end, BatterySnapshot s)
        {
            TimeSpan dur = end - start;
            int delta = from - to;
            // The first step after a start or a mode switch is partial. It is exempt from the
            // 15-second check but still flagged for a drop of 2% or more.
            bool partial = _firstStep;
            bool warning = false;
            string note;
            // A drop of 2% or more in a single one-second tick is flagged regardless of how long
            // the step took.
            if (delta >= WarnDropPercent)
            {
                warning = true;
                note = $"{WarnTag} Tụt {delta}% trong một nhịp đo";
            }
            else if (!partial && dur.TotalSeconds < WarnFastSeconds)
            {
                warning = true;
                note = $"{WarnTag} {delta}% chỉ trong {(int)dur.TotalSeconds} giây";
            }
            else
            {
                note = partial ? "Nấc đầu (chưa đủ trọn nấc)" : "Bình thường";
            }

            return new BatteryStepInfo
            {
                FromPercent = from,
                ToPercent = to,
                StartTime = start,
                EndTime = end,
                Duration = dur,
                Elapsed = _clock.Elapsed,
                VoltageMV = s.VoltageMV,
                RateMW = s.RateMW,
                RateKnown = s.RateKnown,
                IsWarning = warning,
                IsPartial = partial,
                Note = note
            };
        }

        private BatteryStepInfo BuildChargeStep(int from, int to, DateTime start, DateTime end, BatterySnapshot s)
        {
            bool partial = _firstStep;
            return new BatteryStepInfo
            {
                FromPercent = from,
                ToPercent = to,
                StartTime = start,
                EndTime = end,
                Duration = end - start,
                Elapsed = _clock.Elapsed,
                VoltageMV = s.VoltageMV,
                RateMW = s.RateMW,
                RateKnown = s.RateKnown,
                IsWarning = false,
                IsPartial = partial,
                IsCharge = true,
                Note = partial ? "Nấc đầu (chưa đủ trọn nấc)" : "Đang sạc"
            };
        }

        // ============================================================
        // Tải CPU: mỗi worker busy/sleep theo chu kỳ
        // ============================================================

        private void StartLoad()
        {
            if (_loadRun) return;

            // Nâng độ phân giải bộ định thời hệ thống lên 1ms cho nhịp busy/sleep.
            try { _timerRaised = TimeBeginPeriod(1u) == 0u; }
            catch (Exception) { _timerRaised = false; }

            _loadRun = true;
            var newCts = new CancellationTokenSource();
            _loadCts = newCts;
            CancellationToken token = newCts.Token;

            // One worker per logical processor, at the lowest priority. Each receives its slot and
            // the total count for its cycle position.
            int n = Math.Max(1, Environment.ProcessorCount);
            _workers = new Thread[n];
            // Restarting the ramp clock means every StartLoad, including a re-enable mid-test,
            // ramps up again from 0 over 60 s.
            _rampClock.Restart();
            for (int i = 0; i < n; i++)
            {
                int slot = i;
                var t = new Thread(() => LoadWorker(token, slot, n))
                {
                    IsBackground = true,
                    Priority = ThreadPriority.Lowest,
                    Name = "BatteryTest-Load-" + i
                };
                _workers[i] = t;
                t.Start();
            }

            // Luồng đo CPU% thực tế của hệ thống, ghi vào _measured.
            _ctlThread = new Thread(() => MeasureLoop(token))
            {
                IsBackground = true,
                Priority = ThreadPriority.Normal,
                Name = "BatteryTest-Measure"
            };
            _ctlThread.Start();

            // Luồng điều biến mức tải theo profile
            _profClock.Restart();
            _profileThread = new Thread(() => ProfileLoop(token))
            {
                IsBackground = true,
                Priority = ThreadPriority.BelowNormal,
                Name = "BatteryTest-Profile"
            };
            _profileThread.Start();
        }

        private void StopLoad()
        {
            // _loadRun is cleared and the token cancelled before the joins, so every loop sees the
            // stop on its next check. Joins are time-limited, and the threads are background
            // threads, so a slow thread does not block the stop.
            _loadRun = false;
            CancellationTokenSource? c = _loadCts;
            _loadCts = null;
            Thread[]? w = _workers;
            _workers = null;
            Thread? ctl = _ctlThread;
            _ctlThread = null;
            Thread? pt = _profileThread;
            _profileThread = null;

            try { c?.Cancel(); } catch (Exception ex) { Diag.Silent("BatteryTestEngine.Catch", ex); }
            _profileTarget = -1;
            _cycleMs = CycleMs;

            // _timerRaised is true only when timeBeginPeriod returned 0. Each successful raise is
            // therefore matched by exactly one timeEndPeriod.
            if (_timerRaised)
            {
                try { TimeEndPeriod(1u); } catch (Exception ex) { Diag.Silent("BatteryTestEngine.Catch", ex); }
                _timerRaised = false;
            }
            // Workers are given 500 ms each, and the measure and profile threads 1 s each.
            if (w != null)
                foreach (Thread t in w) try { t?.Join(MeasureIntervalMs); } catch (Exception ex) { Diag.Silent("BatteryTestEngine.Catch", ex); }
            try { ctl?.Join(1000); } catch (Exception ex) { Diag.Silent("BatteryTestEngine.Catch", ex); }
            try { pt?.Join(1000); } catch (Exception ex) { Diag.Silent("BatteryTestEngine.Catch", ex); }
            // Tải GPU rời cũng dừng ngay — không để GPU chạy tiếp khi test đã xong.
            Interlocked.Increment(ref _gpuGen);
            // _gpuGen is incremented before the handle is taken. An ApplyGpuLoad that is still
            // building a GPU load on the profile thread then sees the new generation and disposes
            // what it built.
            IDisposable? g = Interlocked.Exchange(ref _gpuHandle, null);
            _gpuPct = 0;
            try { g?.Dispose(); } catch (Exception ex) { Diag.Silent("BatteryTest.GpuStop", ex); }
            try { c?.Dispose(); } catch (Exception ex) { Diag.Silent("BatteryTestEngine.Catch", ex); }
        }

        /// <summary>Luồng <c>_profileThread</c>: mỗi 0.25s điều chỉnh
        /// <see cref="_profileTarget"/> (mốc % cho busy/sleep) + <see cref="_cycleMs"/>
        /// (nhịp chu kỳ) theo profile: OfficeWeb bật tải 2s trong mỗi 7s;
        /// MediaVideo thấp, gợn sin, chu kỳ 16ms; GraphicsCreative dao động 60↔80;
        /// các profile khác gần max 85-100. Không có profile → bỏ mốc, nhịp mặc định.
        /// Kèm bật/tắt tải GPU rời theo profile.</summary>
        private void ProfileLoop(CancellationToken token)
        {
            while (_loadRun && !token.IsCancellationRequested)
            {
                try
                {
                    int p = _profile;
                    // A profile value of 0 is treated like no profile: the target is dropped, the
                    // default cycle is restored and the GPU load is released. This matches
                    // StartAsync, which also counts only values above 0 as load-forcing.
                    if (p <= 0)
                    {
                        _profileTarget = -1; _cycleMs = CycleMs;
                        ApplyGpuLoad(0);
                    }
                    else
                    {
                        BatteryProfileInfo info = BatteryProfiles.Get((BatteryTestProfile)p);
                        double sec = _profClock.Elapsed.TotalSeconds;
                        int target; int cms = CycleMs;
                        switch (info.Profile)
                        {
                            case BatteryTestProfile.OfficeWeb:
                                // OfficeWeb is busy only in the first 2 s of each 7 s window. The
                                // Random seed depends only on the window number, so all eight 250
                                // ms polls in one busy window pick the same target between the
                                // profile's min and max.
                                target = (int)(sec % 7.0 < 2.0
                                    ? new Random((int)(sec / 7.0) * 7919 + 13).Next(info.MinCpuPercent, info.MaxCpuPercent + 1)
                                    : 0);
                                break;
                            case BatteryTestProfile.MediaVideo:
                                // Gives 5 + round(2.5 × (1 + sin)), so the target stays between 5
                                // and 10%. The 16 ms cycle makes each busy burst very short.
                                target = 5 + (int)Math.Round(2.5 * (1.0 + Math.Sin(sec / 3.0)));
                                cms = 16;
                                break;
                            case BatteryTestProfile.GraphicsCreative:
                                // Switches between 60 and 80 every 10 s, ripples ±3, and is then
                                // clamped into the profile's min/max range.
                                target = (sec % 20.0 < 10.0 ? 60 : 80) + (int)Math.Round(3.0 * Math.Sin(sec));
                                target = Math.Max(info.MinCpuPercent, Math.Min(info.MaxCpuPercent, target));
                                break;
                            default:
                                // Gives 85 + round(7.5 × (1 + sin(sec/2))), so 85..100, repeating
                                // roughly every 12.6 s. The Min call caps it at 100.
                                target = 85 + (int)Math.Round(7.5 * (1.0 + Math.Sin(sec / 2.0)));
                                target = Math.Min(100, target);
                                break;
                        }
                        _cycleMs = cms;
                        // On AC the target is forced to 0, so a charge measurement runs without
                        // CPU load while the profile stays selected.
                        _profileTarget = _wasOnAc ? 0 : target;
                        // The GPU load stays off while on AC and until the CPU ramp has reached
                        // 1.0, that is, for the first 60 s after StartLoad.
                        ApplyGpuLoad((_wasOnAc || RampFactor() < 1.0) ? 0 : info.DgpuPercent);
                    }
                }
                catch (Exception ex) { Diag.Silent("BatteryTest.ProfileLoop", ex); }
                // The wait doubles as the stop signal. A cancelled or disposed token ends the
                // loop.
                try { if (token.WaitHandle.WaitOne(250)) break; }
                catch (ObjectDisposedException) { break; }
            }
        }

        /// <summary>Đặt/tắt tải GPU rời qua <see cref="GpuLoadStarter"/>.
        /// pct=0 = giải phóng; đặt lại cùng mức = no-op. Không có bộ sinh tải thì
        /// báo một lần (<see cref="_gpuWarned"/>). <see cref="_gpuGen"/> chống đua:
        /// tải vừa dựng xong mà tải CPU đã dừng/đổi mức ⇒ dọn ngay.</summary>
        private void ApplyGpuLoad(int pct)
        {
            // Setting the same level again does nothing. Any other level first disposes the
            // current handle, so at most one GPU load exists at a time.
            if (pct == _gpuPct) return;
            long gen = Interlocked.Read(ref _gpuGen);
            IDisposable? stale = Interlocked.Exchange(ref _gpuHandle, null);
            _gpuPct = 0;
            try { stale?.Dispose(); }
            catch (Exception ex) { Diag.Silent("BatteryTest.GpuStop", ex); }
            if (pct <= 0) return;
            Func<int, IDisposable?>? starter = GpuLoadStarter;
            if (starter == null)
            {
                if (!_gpuWarned) { _gpuWarned = true; try { Notice?.Invoke(LanguageManager.T("bt.alert.nodgpu")); } catch (Exception ex) { Diag.Silent("BatteryTestEngine.Catch", ex); } }
                _gpuPct = pct; return;   // nhớ để vòng profile không thử dựng lại
            }
            try
            {
                IDisposable? h = starter(pct);
                // Ownership check after the possibly slow start: if the load stopped, or StopLoad
                // ran in the meantime, the new handle is disposed here instead of being stored.
                if (!_loadRun || gen != Interlocked.Read(ref _gpuGen))
                {
                    try { h?.Dispose(); } catch (Exception hd) { Diag.Silent("BatteryTest.GpuStop", hd); }
                    return;
                }
                _gpuHandle = h;
                _gpuPct = pct;
            }
            catch (Exception ex)
            {
                // After a failure, the failed level is remembered so the 250 ms loop does not
                // retry it. A different level, for example after a profile change, tries again.
                _gpuPct = pct; // đừng thử dựng lại mỗi 250ms nếu không dựng được
                Diag.Log("BatteryTest", "Warn", "Không bật được tải GPU rời: " + Diag.Reason(ex), ex);
                try { Notice?.Invoke(LanguageManager.T("bt.alert.nodgpu") + " (" + Diag.Reason(ex) + ")"); } catch (Exception tn) { Diag.Silent("BatteryTestEngine.Catch", tn); }
            }
        }

        /// <summary>Đo CPU% của hệ thống bằng GetSystemTimes mỗi 500ms.</summary>
        private void MeasureLoop(CancellationToken token)
        {
            // If the first GetSystemTimes call fails, the measure thread ends and the measured
            // value stays -1.
            if (!Native.GetSystemTimes(out long prevIdle, out long prevKernel, out long prevUser)) return;

            while (!token.IsCancellationRequested && _loadRun)
            {
                try { if (token.WaitHandle.WaitOne(MeasureIntervalMs)) break; }
                catch (ObjectDisposedException) { break; }

                if (Native.GetSystemTimes(out long idle, out long kernel, out long user))
                {
                    long dIdle = idle - prevIdle;
                    long dBusy = (kernel - prevKernel) + (user - prevUser);
                    prevIdle = idle; prevKernel = kernel; prevUser = user;
                    if (dBusy > 0)
                    {
                        // GetSystemTimes reports kernel time with idle time included, so busy time
                        // is kernel plus user minus idle. For example, kernel +800, user +200 and
                        // idle +600 give 100 × (1000 − 600) / 1000 = 40%.
                        double toCPU = 100.0 * (dBusy - dIdle) / dBusy;
                        if (toCPU < 0) toCPU = 0;
                        else if (toCPU > 100) toCPU = 100;
                        // While on AC the measured value is -1, matching the tick's
                        // CpuActualPercent.
                        _measured = _wasOnAc ? -1 : toCPU;
                    }
                }
            }
        }

        /// <summary>Worker tải: mỗi chu kỳ (<see cref="_cycleMs"/>, neo theo
        /// <see cref="_rampClock"/>) busy phần đầu theo mốc % rồi sleep phần còn lại;
        /// mức tải tăng dần trong <see cref="RampSeconds"/> giây đầu. Kết quả tính
        /// được ghi vào <see cref="_sink"/> để JIT không loại bỏ vòng tính.
        /// </summary>
        private void LoadWorker(CancellationToken token, int slot, int n)
        {
            long freq = Stopwatch.Frequency;
            double acc = 1.0001;

            while (_loadRun && !token.IsCancellationRequested)
            {
                int target = _profileTarget;
                int pct = _wasOnAc ? 0 : target >= 0 ? target : _load;
                int cycleMs = Math.Max(1, _cycleMs);  // profile đổi nhịp — workers đọc mới nhất mỗi cycle
                // Busy slice = cycle × target% × ramp factor. For example, a 100 ms cycle at 40%
                // gives 40 ms at full ramp. Thirty seconds after StartLoad the ramp factor is 0.5,
                // so the slice is only 20 ms.
                double busyMs = cycleMs * Math.Clamp(pct, 0, 100) / 100.0 * RampFactor();
                // pos is this worker's offset in milliseconds within the current cycle, anchored
                // on _rampClock. The worker spins while pos is below the busy slice and sleeps for
                // the rest of the cycle otherwise.
                double pos = BatteryLoadMath.CyclePos(_rampClock.Elapsed.TotalMilliseconds, slot, n, cycleMs);

                if (busyMs > 0 && pos < busyMs)
                {
                    // The deadline covers only what is left of the busy slice (busyMs − pos),
                    // converted from ms to Stopwatch ticks. A worker that wakes mid-slice
                    // therefore does not spin past the slice end.
                    long deadline = Stopwatch.GetTimestamp() + (long)((busyMs - pos) * freq / 1000.0);
                    while (!token.IsCancellationRequested && Stopwatch.GetTimestamp() < deadline)
                    {
                        for (int i = 0; i < 200; i++)
                            acc = Math.Sqrt(acc * 1.0000001 + 1.0);
                    }
                    Volatile.Write(ref _sink, acc);
                }
                else
                {
                    // Sleep rounds up to the end of the current cycle. When the busy slice is 0,
                    // the worker only sleeps, one cycle at a time, and re-reads target and cycle
                    // length on each pass.
                    int sleep = (int)Math.Ceiling(cycleMs - pos);
                    if (sleep > 0 && !token.IsCancellationRequested)
                        Thread.Sleep(sleep);
                }
            }
        }

        // ------------------------------------------------------------
        // Chống ngủ máy (không ngủ, không tắt màn hình)
        // ------------------------------------------------------------

        private void StartKeepAwake()
        {
            _awakeStop = new ManualResetEventSlim(false);
            ManualResetEventSlim stop = _awakeStop;
            _awakeThread = new Thread(() =>
            {
                // The execution state is tied to the calling thread, so a dedicated thread sets
                // it, waits, and clears it itself with ES_CONTINUOUS alone.
                SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED);
                stop.Wait();
                SetThreadExecutionState(ES_CONTINUOUS);
            })
            {
                IsBackground = true,
                Name = "BatteryTest-KeepAwake"
            };
            _awakeThread.Start();
        }

        private void StopKeepAwake()
        {
            ManualResetEventSlim? stop = _awakeStop;
            Thread? t = _awakeThread;
            _awakeStop = null;
            _awakeThread = null;
            // When keep-awake was never started, there is no event and nothing to release.
            if (stop == null) return;
            try { stop.Set(); t?.Join(1000); } catch (Exception ex) { Diag.Silent("BatteryTestEngine.Catch", ex); }
            try { stop.Dispose(); } catch (Exception ex) { Diag.Silent("BatteryTestEngine.Catch", ex); }
        }

        private static readonly string[] ProfileIcons = { "☕", "💼", "🎬", "🎨", "🎮" };
        /// <summary>
        /// Only values 0..4 have an icon. Any other value falls back to the manual-load or
        /// natural-drain label.
        /// </summary>
        private string ProfileDisplayName() =>
            _profile >= 0 && _profile < ProfileIcons.Length
                ? ProfileIcons[_profile] + " " + LanguageManager.Get(BatteryProfiles.Get((BatteryTestProfile)_profile).NameKey, "vi")
                : (!_loadEnabled ? "☕ Mặc định (Theo dõi tự nhiên)" : $"Tải CPU thủ công {_load}%");

        /// <summary>Mô tả load đang chạy (phần sau dấu ":" của LoadKey) hoặc ghi rõ
        /// tải thủ công nếu không profile (để CSV/báo cáo biết bên nào).</summary>
        private string ProfileDetails()
        {
            if (_profile >= 0 && _profile < ProfileIcons.Length)
            {
                string load = LanguageManager.Get(BatteryProfiles.Get((BatteryTestProfile)_profile).LoadKey, "vi") ?? "";
                // Only the text after the first colon is kept. With no colon, the whole text is
                // trimmed and used.
                int colon = load.IndexOf(':');
                return (colon >= 0 ? load.Substring(colon + 1) : load).Trim();
            }
            return !_loadEnabled ? "Không ép tải, đo xả pin tự nhiên theo tác vụ thật của máy" : "Bộ sinh tải CPU " + _load + "%";
        }

        private SysInfo.Services.BatterySession BuildSession(BatterySessionStatus status, string? why, bool finished, bool charging)
        {
            var s = new SysInfo.Services.BatterySession
            {
                Id                 = _sessionId,
                DeviceName         = DeviceName,
                StartTime          = _startTime,
                EndTime            = finished ? DateTime.Now : (DateTime?)null,
                Status             = status,
                StopReason         = why,
                ElapsedSec         = _clock?.Elapsed.TotalSeconds ?? 0,
                StartPercent       = StartPercent,
                EndPercent         = _lastPercent,
                DropPercent        = _dropTotal,
                EndVoltageMV       = _lastVoltMV,
                IsCharging         = charging,
                CpuLoadEnabled     = _loadEnabled,
                CpuLoadPercent     = _load,
                KeepAwake          = _keepAwake,
                DesignCapacityMWh  = _designMWh,
                FullChargeCapacityMWh = _fullMWh,
                Events             = new List<string>(_events),
            };
            s.Profile            = _profile < 0 ? (BatteryTestProfile?)null : (BatteryTestProfile)_profile;
            s.ProfileDisplayName = ProfileDisplayName();
            s.TargetPercent      = _stopAt;
            s.ProfileDetails     = ProfileDetails();
            int chargedSum = 0;
            foreach (BatteryStepInfo st in _steps)
            {
                // The charged total includes partial first charge steps, unlike the charge-rate
                // estimate.
                if (st.IsCharge) chargedSum += st.DeltaPercent;
                s.Steps.Add(new SysInfo.Services.BatterySessionStep
                {
                    FromPercent = st.FromPercent,
                    ToPercent   = st.ToPercent,
                    StartTime   = st.StartTime,
                    EndTime     = st.EndTime,
                    DurationSec = st.Duration.TotalSeconds,
                    ElapsedSec  = st.Elapsed.TotalSeconds,
                    VoltageMV   = st.VoltageMV,
                    RateMW      = st.RateMW,
                    RateKnown   = st.RateKnown,
                    IsWarning   = st.IsWarning,
                    IsPartial   = st.IsPartial,
                    IsCharge    = st.IsCharge,
                    Note        = st.Note,
                });
            }
            s.ChargedPercent = chargedSum;
            return s;
        }

        /// <summary>Viết vào đĩa trạng thái đang chạy mỗi khi thêm 1 nấc — để nếu máy
        /// tắt giữa chừng còn biết test đã đo đến đâu (<see cref="BatteryReportService.SaveRecovery"/>).</summary>
        private void WriteCrashRecovery()
        {
            try
            {
                BatteryReportService.SaveRecovery(new BatteryCrashRecovery
                {
                    StartTime      = _startTime,
                    StartPercent   = StartPercent,
                    CurrentPercent = _lastPercent,
                    ElapsedSeconds = _clock?.Elapsed.TotalSeconds ?? 0,
                    IsCharging     = IsCharging,
                    Status         = "Running",
                    Points         = new List<CrashRecoveryPoint>(_recPoints),
                    Session        = BuildSession(BatterySessionStatus.Running, null, false, IsCharging),
                });
            }
            catch (Exception ex) { Diag.Silent("BatteryTest.CrashRecovery", ex); }
        }

        /// <summary>Ghi phiên vào lịch sử khi test kết thúc, rồi xóa file trạng thái
        /// phục hồi.</summary>
        private void FinalizeSession(BatteryStopReason reason, string why, bool wasCharging)
        {
            // The recovery file is deleted in the finally block even when saving the session
            // fails.
            try
            {
                BatterySessionStatus status = reason == BatteryStopReason.TargetReached ? BatterySessionStatus.TargetReached
                    : reason == BatteryStopReason.User ? BatterySessionStatus.Stopped : BatterySessionStatus.Error;
                if (!BatteryReportService.SaveSession(BuildSession(status, why, finished: true, wasCharging), out string err))
                    Diag.Log("BatteryTest", "Warn", "Lưu lịch sử phiên lỗi: " + err, null);
            }
            catch (Exception ex) { Diag.Silent("BatteryTest.FinalizeSession", ex); }
            finally { BatteryReportService.DeleteRecovery(); }
        }

        /// <summary>Định dạng thời lượng dạng "X phút YY giây".</summary>
        /// <example>
        /// <code>BatteryTestEngine.FormatDuration(TimeSpan.FromHours(1) + TimeSpan.FromMinutes(6));
        /// // "66 phút 00 giây"</code>
        /// <code>BatteryTestEngine.FormatClock(TimeSpan.FromHours(1) + TimeSpan.FromMinutes(6));
        /// // "01:06:00"</code>
        /// </example>
        public static string FormatDuration(TimeSpan d)
        {
            if (d < TimeSpan.Zero) d = TimeSpan.Zero;
            return ((int)d.TotalMinutes) + " phút " + d.Seconds.ToString("00") + " giây";
        }
        /// <summary>Như <see cref="FormatDuration"/> nhưng dạng HH:mm:ss.</summary>
        public static string FormatClock(TimeSpan d)
        {
            if (d < TimeSpan.Zero) d = TimeSpan.Zero;
            return ((int)d.TotalHours).ToString("00") + ":" + d.Minutes.ToString("00") + ":" + d.Seconds.ToString("00");
        }

        /// <summary>Tên máy từ khóa BIOS trong registry (NSX + mã máy); không có thì
        /// dùng tên máy tính.</summary>
        private static string ReadDeviceName()
        {
            try
            {
                // When the BIOS key or both values are missing or empty, the machine name is used.
                using (RegistryKey? bios = Registry.LocalMachine.OpenSubKey("HARDWARE\\DESCRIPTION\\System\\BIOS"))
                {
                    string m = (bios?.GetValue("SystemManufacturer") as string ?? "").Trim();
                    string p = (bios?.GetValue("SystemProductName") as string ?? "").Trim();
                    string combined = (m + " " + p).Trim();
                    if (combined.Length > 0) return combined;
                }
            }
            catch (Exception ex) { Diag.Silent("BatteryTest.DeviceName", ex); }
            return Environment.MachineName;
        }
    }
}
