/*
 * Refreshes the stress-test window on each timer tick. OnTick takes the latest sensor snapshot and
 * adds a row the first time a sensor key appears, but refreshes existing rows only for the table
 * on screen. It also feeds the temperature and usage charts and works out throttling and overheat
 * alerts. It then calls the auto-stop, session sampling, duration, tile and status steps in a
 * fixed order, and finally writes only the new diagnostic entries to the log. UpdateTiles builds
 * each metric tile's value, subtitle and level, and shows a reason string whenever a value cannot
 * be read.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using SysInfoWpf.Controls;
using SysInfoWpf.Services;
using static SysInfoWpf.Services.LanguageManager;

namespace SysInfoWpf;

public partial class StressTestWindow : Window
{
    /// <summary>
    /// Escape closes an open series or core overlay and is marked handled only then. When no
    /// overlay is visible, the key is left for other handlers.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
            return;
        if (SeriesOverlay.Visibility == Visibility.Visible || CoreOverlay.Visibility == Visibility.Visible)
        {
            ShowOverlay(null);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Reads _sensors.Latest once per tick and reuses that array for every later step, so charts,
    /// tiles and auto-stop all see the same readings.
    /// </summary>
    private void OnTick(object? sender, EventArgs e)
    {
        // One threshold drives both the hot flag and the overheat alert text, so changing it
        // changes both.
        const double hotCelsius = 95;

        bool minimized = WindowState == WindowState.Minimized;
        int tab = Tabs.SelectedIndex;
        // The tag is either the string "stats" or a SensorKind. It limits row refreshes to the
        // table the user is looking at.
        object? table = CurrentTableTag();
        SensorReading[] snap = _sensors.Latest;

        foreach (var r in snap)
        {
            // A new sensor gets its row even while minimized and is updated once so it never shows
            // empty. Existing rows are updated only when visible.
            if (!_rows.TryGetValue(r.Key, out var row))
            {
                // Điện áp 0 V là kênh không gắn gì: bỏ qua hẳn.
                if (r.Kind == SensorKind.Voltage && Math.Abs(r.Value) < 0.001)
                    continue;
                row = new SensorRow(r);
                _rows[r.Key] = row;
                // A kind with no per-kind list still gets its row in _stats.
                if (_lists.TryGetValue(r.Kind, out var list))
                    list.Add(row);
                _stats.Add(row);
                row.Update(r);
            }
            else if (!minimized &&
                (table as string == "stats" || (table is SensorKind kind && kind == r.Kind)))
            {
                row.Update(r);
            }

            // Fan handling runs for every fan reading, whatever the visible table or window state.
            if (r.Kind == SensorKind.Fan)
                UpdateFan(r);

            // A null label means the reading is not charted.
            var label = ChartLabel(r);
            if (label == null)
                continue;
            // GPU temperature labels gathered this tick are consumed by AddGpuTileSeries and then
            // cleared, so the set holds only the current tick's labels.
            if (label.StartsWith(GrpGpuT))
                _gpuLabelsTick.Add(label);
            TempChart.Add(label, r.Value, out bool added);
            // added is true only on the tick that created the series for this label.
            if (added)
            {
                var series = TempChart.Series.First(x => x.Name == label);
                var group = GroupOfLabel(label);
                // The new series starts hidden. With a custom selection it stays hidden and the
                // visibility change is propagated; otherwise ApplyTempMode is reapplied.
                series.Visible = false;
                AddTempSeries(label, group);
                if (_customSeries)
                {
                    series.Visible = false;
                    OnSeriesVisibilityChanged();
                }
                else
                {
                    ApplyTempMode();
                }
            }
        }
        AddGpuTileSeries();
        _gpuLabelsTick.Clear();

        UsageChart.Add(SerCpuLoad, _sensors.CpuLoad, out _);
        var throttle = CpuThermal.Current;
        bool throttling = throttle.Active;
        // Takes the maximum CPU temperature, skipping threshold-named sensors. With no CPU
        // temperature the value is 0, which is never hot. Example: readings 88 and 96 give 96,
        // which is at least 95, so hot is true.
        bool hot = snap
            .Where(x => x.Kind == SensorKind.Temperature && x.HardwareType == "Cpu" && !TempScale.IsThresholdName(x.Name))
            .Select(x => x.Value)
            .DefaultIfEmpty(0)
            .Max() >= hotCelsius;
        // An empty trigger string falls back to the label PROCHOT.
        var trigger = throttle.Trigger.Length > 0 ? throttle.Trigger : "PROCHOT";
        UsageChart.AlertText = L("CPU đang hạ xung (throttling) - " + trigger, "CPU is throttling - " + trigger);
        UsageChart.AlertActive = throttling;
        // The throttling message takes priority over the overheat message. The alert is active
        // when either condition holds.
        TempChart.AlertText = throttling
            ? L("CPU đang hạ xung (throttling) - " + trigger, "CPU is throttling - " + trigger)
            : L($"CPU quá nhiệt - chạm ngưỡng ≥ {hotCelsius} °C", $"CPU overheating - reached ≥ {hotCelsius} °C");
        TempChart.AlertActive = hot | throttling;
        // A mark is added only while throttling happens during a running stress test.
        TempChart.AddMark(throttling && StressEngine.IsRunning);

        var gload = PickGpuLoad(snap);
        if (gload != null)
        {
            // _gpuSeries makes sure the GPU load legend is added once, on the first tick that
            // finds a GPU load reading.
            if (!_gpuSeries)
            {
                _gpuSeries = true;
                AddLegend(UsageLegend, UsageChart, SerGpuLoad);
            }
            UsageChart.Add(SerGpuLoad, gload.Value, out _);
        }

        // Charts receive data every tick but repaint only on the first tab and when not minimized.
        if (tab == 0 && !minimized)
        {
            TempChart.InvalidateVisual();
            UsageChart.InvalidateVisual();
        }
        if (!minimized && table is SensorKind shown && shown == SensorKind.Fan)
            _fanChart?.InvalidateVisual();

        CheckAutoStop(snap);
        SampleSession(snap, throttling);
        CheckDuration();
        UpdateTiles(snap);
        UpdateStatus(snap, throttle);

        // A kind's empty-list note shows when it has no rows. The fan note is also hidden while
        // the fan notice panel is visible.
        foreach (var note in _notes)
        {
            note.Value.Visibility = _lists[note.Key].Count == 0 &&
                (note.Key != SensorKind.Fan || _fanDcmPanel == null || _fanDcmPanel.Visibility != Visibility.Visible)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
        if (_notes.Values.Any(n => n.Visibility == Visibility.Visible))
            UpdateNotes();

        TxtBattery.Text = _sensors.BatteryText;

        var metrics = SystemMetricService.GetSnapshot();
        // Prefers system metrics when they are ready. Otherwise the clock falls back to the
        // highest CPU clock sensor, excluding bus clocks. Example: 4200 MHz becomes 4.20 GHz.
        double load = metrics.CpuReady ? metrics.CpuLoadPercent : _sensors.CpuLoad;
        double ghz = metrics.CpuReady && metrics.CpuClockGhz > 0 ? metrics.CpuClockGhz : 0;
        if (ghz <= 0)
        {
            double mhz = snap
                .Where(r => r.Kind == SensorKind.Clock && r.HardwareType == "Cpu" && !Has(r, "Bus"))
                .Select(r => r.Value)
                .DefaultIfEmpty(0)
                .Max();
            if (mhz > 0)
                ghz = mhz / 1000;
        }
        TxtStressCpu.Text = ghz > 0
            ? $"CPU: {load:0}% · {ghz.ToString("0.00", Inv)} GHz"
            : $"CPU: {load:0}%";
        TxtActive.Text = "Luồng đang chạy: " + StressEngine.ActiveThreads.ToString();

        if (_sw.IsRunning)
        {
            var elapsed = _sw.Elapsed.ToString(@"hh\:mm\:ss");
            TxtElapsed.Text = L("Thời gian đã chạy: " + elapsed, "Elapsed: " + elapsed);
        }

        int diagCount = Diag.Count;
        // Only entries past the count already shown are logged, then the count advances. An
        // unchanged count skips the snapshot entirely.
        if (diagCount != _diagShown)
        {
            foreach (var entry in Diag.Snapshot().Skip(_diagShown))
                AddLog($"[{entry.Level}] {entry.Area}: {entry.Message}");
            _diagShown = diagCount;
        }
    }

    /// <summary>
    /// Source label used in tile subtitles.
    /// </summary>
    private string Src => _sensors.IsNativeFallbackMode ? "Windows" : "LHM";

    /// <summary>
    /// A null hardware type is treated as not a GPU.
    /// </summary>
    private static bool IsGpu(SensorReading r) =>
        r.HardwareType != null &&
        r.HardwareType.StartsWith("Gpu", StringComparison.OrdinalIgnoreCase);

    private static bool Has(SensorReading r, string s) =>
        r.Name.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// GPU đang gánh tải — ưu tiên "GPU Core" rồi mới "D3D 3D".
    /// </summary>
    private static SensorReading? PickGpuLoad(SensorReading[] snap)
    {
        // Returns null when no GPU load sensor has either name. The GPU Core reading wins when
        // both are present.
        var gpuLoads = snap.Where(r => r.Kind == SensorKind.Load && IsGpu(r)).ToList();
        return gpuLoads.FirstOrDefault(r => r.Name.Equals("GPU Core", StringComparison.OrdinalIgnoreCase)) ??
            gpuLoads.FirstOrDefault(r => r.Name.Equals("D3D 3D", StringComparison.OrdinalIgnoreCase));
    }

    private void UpdateTiles(SensorReading[] snap)
    {
        // One fallback reason is chosen up front and reused by every tile that cannot read a
        // value.
        var reason = _sensors.IsNativeFallbackMode ? "Sensor driver not loaded (PawnIO)" :
            (_sensors.EngineReady ? "Not exposed by firmware" : "Sensor engine unavailable");

        var tr = CpuThermal.GetTemperature();
        // The peak suffix appears only after the session has recorded CPU temperature samples.
        var peak = _session.CpuTemp.Has ? " · cao nhất " + _session.CpuTemp.Max.ToString("F0", Inv) + " °C" : "";
        if (tr.Available)
        {
            var pv = _session.CpuTemp.Max.ToString("F0", Inv);
            _tCpuTemp.Set(tr.TempText, peak.Length > 0
                ? L("Cao nhất " + pv + " °C · " + tr.Detail, "Peak " + pv + " °C · " + T(tr.Detail))
                : L("CPU · " + tr.Detail, "CPU · " + T(tr.Detail)), true);
        }
        else if (tr.Probing)
            _tCpuTemp.Set("Đang dò...", "Đang dò cảm biến nhiệt CPU...", false);
        else
            _tCpuTemp.Set("N/A", CpuTempNaReason(), false);
        // The level is cleared when the temperature is unavailable, so no colour level remains.
        _tCpuTemp.Level = tr.Available ? MetricTile.LevelOf(tr.Celsius) : "";
        TxtBigCpu.Text = tr.Available ? tr.TempText
            : tr.Probing ? "..." : "N/A";
        TxtBigCpuSub.Text = tr.Available ? tr.Detail + peak
            : tr.Probing ? "Đang dò cảm biến" : CpuTempNaReason();

        // Tải CPU: lấy THẲNG từ GetSystemTimes của Windows, không qua cảm biến phần cứng.
        _tCpuLoad.Set(_sensors.CpuLoad.ToString("F0", Inv) + " %", "Windows GetSystemTimes", true);

        // CPU clocks without bus entries. Names not containing Effective are preferred, and
        // Effective ones are used only if nothing else exists. Example: 8 core clocks plus 8
        // effective ones gives a count of 8.
        var clocks = snap.Where(r => r.Kind == SensorKind.Clock &&
            r.HardwareType == "Cpu" && !Has(r, "Bus")).ToList();
        var effective = clocks.Where(r => !Has(r, "Effective")).ToList();
        if (effective.Count > 0)
            clocks = effective;
        if (clocks.Count > 0)
            _tCpuClk.Set(clocks.Max(r => r.Value).ToString("F0", Inv) + " MHz",
                Src + " · " + clocks.Count + " nhân", true);
        else _tCpuClk.Set("N/A", reason, false);

        // Readings of 0.05 W or less are dropped. A Package sensor is preferred, otherwise the
        // first remaining one is used.
        var powers = snap.Where(r => r.Kind == SensorKind.Power &&
            r.HardwareType == "Cpu" && r.Value > 0.05).ToList();
        var pkg = powers.FirstOrDefault(r => Has(r, "Package")) ?? powers.FirstOrDefault();
        if (pkg != null)
            _tCpuPwr.Set(pkg.Value.ToString("F1", Inv) + " W", "LHM · " + pkg.Name + " (MSR RAPL)", true);
        else _tCpuPwr.Set("N/A", _sensors.IsNativeFallbackMode
            ? "Cần driver PawnIO (MSR RAPL)" : reason, false);

        var gt = _sensors.GetGpuTileTemperature();
        var gpuMax = _session.GpuTemp.Max.ToString("F0", Inv);
        var gpuPeak = _session.GpuTemp.Has
            ? L("Cao nhất " + gpuMax + " °C · ", "Peak " + gpuMax + " °C · ")
            : "";
        var gpuDetail = LanguageManager.IsEnglish ? T(gt.Detail) : gt.Detail;
        // A sleeping GPU shows the sleep icon, plus the rounded temperature only when it is above
        // zero.
        var gpuText = gt.Asleep
            ? (gt.Celsius > 0 ? "💤 " + Math.Round(gt.Celsius).ToString("0", Inv) + " °C" : "💤 Ngủ")
            : gt.Text;
        var gpuSub = gt.Asleep
            ? L("Card rời đang ngủ (tiết kiệm điện) · ", "Discrete GPU asleep (power saving) · ") + gpuPeak + gpuDetail
            : gpuPeak + gpuDetail;
        // The tile stays inactive only while probing without a value.
        _tGpuTemp.Set(gpuText, gpuSub, gt.Available || gt.Asleep || gt.Text != "Đang dò...");
        _tGpuTemp.Level = gt.Available && !gt.Asleep
            ? MetricTile.LevelOf(gt.Celsius) : "";
        TxtBigGpu.Text = gt.Available || gt.Asleep ? gt.Text
            : gt.Text == "Đang dò..." ? "..." : gt.Text;
        TxtBigGpuSub.Text = gpuPeak + gpuDetail;

        var gload = PickGpuLoad(snap);
        // Applies only when GPU stress was requested and the engine is running. An error outranks
        // active stress, which outranks starting.
        var gpuState = _gpuRequested && StressEngine.IsRunning
            ? GpuStress.Error.Length > 0 ? "Stress GPU lỗi - xem Nhật ký · "
            : GpuStress.Active ? L("Đang stress " + _gpuRate.ToString("F0", Inv) + " lô/s · ", "Stressing " + _gpuRate.ToString("F0", Inv) + " batches/s · ")
            : L("Đang khởi động stress · ", "Starting stress · ")
            : "";
        var gi = gpuState + "LHM · " + gload?.Name;
        // Falls back from a sensor load, to a compute-shader placeholder, to N/A.
        if (gload != null) _tGpuLoad.Set(gload.Value.ToString("F0", Inv) + " %", gi, true);
        else if (GpuStress.Active) _tGpuLoad.Set("Đang tải", "Compute shader · " + GpuStress.AdapterName, true);
        else _tGpuLoad.Set("N/A", reason, false);

        // When GPU stress is inactive or reports zero FPS, the FPS tile is left unchanged.
        if (GpuStress.Active && GpuStress.FramesPerSecond > 0)
        {
            var (min, max, avg) = GpuStress.FpsStats;
            _tGpuFps.Set(GpuStress.FramesPerSecond.ToString("N0", Inv) + L(" khung/s", " frames/s"),
                L(GpuStress.FrameTimeMs.ToString("0.00", Inv) + " ms/khung · thấp " + min.ToString("N0", Inv) + " · cao " + max.ToString("N0", Inv) + " · TB " + avg.ToString("N0", Inv),
                  GpuStress.FrameTimeMs.ToString("0.00", Inv) + " ms/frame · min " + min.ToString("N0", Inv) + " · max " + max.ToString("N0", Inv) + " · avg " + avg.ToString("N0", Inv)), true);
        }

        RebuildTiles();

        // Read atomically because the value is 64-bit. Negative means still probing, zero means
        // none found, and positive is used to query load.
        var npuLuid = Interlocked.Read(ref _npuLuid);
        if (npuLuid < 0)
        {
            _tNpu.Set("Đang dò...", "Tìm NPU (Device Manager + DirectML)", false);
        }
        else if (npuLuid == 0)
        {
            _tNpu.Set("Không có NPU", "Máy không có NPU hoạt động (hoặc chưa cài driver NPU)", false);
        }
        else
        {
            var npuPct = AiHardware.NpuLoad(npuLuid);
            if (npuPct.HasValue)
                _tNpu.Set(npuPct.Value.ToString("F0", Inv) + " %", "Bộ đếm hiệu năng Windows · NPU", true);
            else
                _tNpu.Set("N/A", "Driver NPU chưa công bố số tải cho Windows", false);
        }

        // Quạt
        var fan = LaptopFanService.Resolve(snap, _sensors.AuxSensors, _sensors.GpuFanFallback);
        var dcm = DellCommandMonitorService.ShouldOffer(
            DellCommandMonitorService.HasFanFromOtherSource(snap));
        _gigabyteNotice = LaptopFanService.GigabyteNoticeNeeded(snap);
        UpdateDcmPanel(dcm);
        SyncFanDcm();

        // A fan reading is shown unless a vendor notice applies and the reading comes from the
        // GPU. A CPU fan reading always wins over the notices.
        if (fan.Available && ((!dcm && !_gigabyteNotice) || !fan.IsGpu))
            _tFan.Set(fan.Display, fan.Sub, true);
        else if (dcm)
            _tFan.Set(L("Cần Dell Command | Monitor", "Needs Dell Command | Monitor"),
                DellCommandMonitorService.NoticeText, false);
        else if (_gigabyteNotice)
            _tFan.Set(L("Cần Gigabyte Control Center", "Needs Gigabyte Control Center"),
                LaptopFanService.GigabyteNoticeText, false);
        else if (_sensors.EngineReady)
            _tFan.SetAuto(
                "Tự động (EC)", "Điều tốc phần cứng",
                "Hệ thống tản nhiệt được vi điều khiển nhúng (Embedded Controller) tự động điều tốc theo cảm biến nhiệt độ phần cứng; BIOS máy không cấp quyền đọc số vòng tua qua Windows.");
        else
            _tFan.Set("Chờ cảm biến", reason, false);

        // Remaining time is the limit in seconds minus elapsed time, clamped at zero. Example: 10
        // minutes with 125 s elapsed gives 475 s, shown as 07:55. A limit of zero or less means
        // unlimited.
        var mins = DurationMinutes();
        var elapsedSub = StressEngine.IsRunning
            ? (mins <= 0 ? "Đang chạy (không giới hạn)"
               : "Còn "
                 + TimeSpan.FromSeconds(Math.Max(0, mins * 60 - _sw.Elapsed.TotalSeconds)).ToString(@"mm\:ss")
                 + " / " + mins + " phút")
            : (_lastResult != null ? "Đã dừng" : "Chưa chạy");
        _tElapsed.Set(_sw.Elapsed.ToString(@"hh\:mm\:ss"), elapsedSub, true);

        UpdateCoreTemps(snap);
    }

    /// <summary>
    /// Lý do không đọc nhiệt độ CPU.
    /// </summary>
    private string CpuTempNaReason()
    {
        // A non-empty frozen note puts the abandoned ACPI source in front of the driver or
        // firmware reason.
        var frozen = SysInfoWpf.Services.CpuThermal.FrozenNote;
        var driver = _sensors.IsNativeFallbackMode ? ShortDriverReason() : "Máy không công bố nhiệt độ CPU";
        return frozen.Length > 0 ? "ACPI đứng im (đã bỏ) · " + driver : driver;
    }
}
