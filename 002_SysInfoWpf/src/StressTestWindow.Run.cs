using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using SysInfoWpf.Controls;
using SysInfoWpf.Services;
using SysInfoWpf.Views;

namespace SysInfoWpf;

/// <summary>
/// Tool stress test: đẩy CPU/RAM/ổ đĩa/GPU chạy hết hiệu năng kèm ghi nhiệt độ, xung nhịp, điện, quạt.
/// </summary>
public partial class StressTestWindow : Window
{
        private void UpdateGpuLoadStatus()
    {
        var gerr = GpuStress.Error;
        if (gerr.Length > 0)
        {
            _sGpuLoad.Set("Error", gerr);
            // Logs only when the error text changes, so a repeating error writes a single line.
            if (_gpuErrLogged != gerr)
            {
                _gpuErrLogged = gerr;
                AddLog("❌ Stress GPU KHÔNG chạy được: " + gerr);
            }
            // Tự sửa: engine chết nhưng lỗi không phải "GPU kém" vĩnh viễn → thử khởi tạo lại
            // một lần sau vài giây (driver/GPU mới đang cài, hoặc NVIDIA đánh thức xong).
            if (StressEngine.IsRunning && _gpuRequested && !_gpuRetried && !GpuStress.ErrorIsPermanent)
            {
                _gpuRetried = true;
                var first = gerr;
                _ = Dispatcher.InvokeAsync(async () =>
                {
                    await Task.Delay(3000);
                    if (!StressEngine.IsRunning) return;
                    AddLog("🛠 Tự sửa: khởi tạo lại tải GPU...");
                    StressEngine.RestartGpu();
                    await Task.Delay(8000);
                    var ok = GpuStress.Active && GpuStress.Error.Length == 0;
                    AddLog(ok ? "🟢 Tự sửa thành công: GPU đã chạy tải."
                              : "⚠ Tự sửa chưa được: " + GpuStress.Error);
                    SelfHealService.Record("stress",
                        "Stress GPU khởi tạo lỗi: " + first,
                        "Khởi tạo lại tải GPU (Direct3D 11) sau 3 giây", ok);
                });
            }
            return;
        }
        // This point is reached only when the GPU engine reports no error.
        if (!StressEngine.IsRunning || !_gpuRequested)
        {
            _sGpuLoad.Set("NA", StressEngine.IsRunning ? "Không chọn GPU trong lần chạy này" : "Chưa chạy");
            return;
        }
        if (!GpuStress.Active)
        {
            _sGpuLoad.Set("Info", GpuStress.Status);   // đang khởi tạo
            // _sw is restarted on every run, so the 6 s is measured from the start of the current
            // run.
            if (_sw.Elapsed.TotalSeconds > 6 && !_gpuSlowLogged)
            {
                // Chỉ ghi MỘT lần: trước đây ghi lại mỗi giây → nhật ký spam.
                _gpuSlowLogged = true;
                AddLog("⚠ Stress GPU chưa khởi động sau 6 giây: " + GpuStress.Status);
            }
            return;
        }
        var b = GpuStress.Batches;
        // The rate is recomputed only once at least 2 s have passed since the last sample, and the
        // divisor is never below 1 s. For example, 500 new batches over 2.5 s gives 200 batches/s.
        // Between samples the previous rate is shown.
        var secs = Math.Max(1, (DateTime.UtcNow - _gpuRateAt).TotalSeconds);
        if (secs >= 2)
        {
            _gpuRate = (b - _gpuRateBatches) / secs;
            _gpuRateBatches = b;
            _gpuRateAt = DateTime.UtcNow;
        }
        _sGpuLoad.Set("Ok", GpuStress.Status + " | " + b.ToString("N0") + " lô (" +
            _gpuRate.ToString("F1", Inv) + " lô/giây, " + GpuStress.DispatchPerBatch + " lệnh/lô)");
        if (!_loggedGpuLoad)
        {
            _loggedGpuLoad = true;
            AddLog("🟢 Đang tạo tải GPU (compute shader Direct3D 11) trên " +
                GpuStress.AdapterName + ".");
        }
        if ((DateTime.UtcNow - _gpuLogAt).TotalSeconds >= 30)
        {
            _gpuLogAt = DateTime.UtcNow;
            // Latest can be null before the first sensor read, so an empty array is used instead.
            var gload = PickGpuLoad(_sensors.Latest ?? Array.Empty<SensorReading>());
            AddLog("Stress GPU: " + b.ToString("N0") + " lô đã chạy, " +
                _gpuRate.ToString("F1", Inv) + " lô/giây, " + GpuStress.DispatchPerBatch + " lệnh/lô" +
                (gload != null ? ", GPU tải " + gload.Value.ToString("F0", Inv) + " %" : ""));
        }
    }

    private void CheckCpuLoad()
    {
        if (!StressEngine.IsRunning || !_cpuRequested || _cpuChecked) return;
        var el = _sw.Elapsed.TotalSeconds;
        if (el < 3) return;                       // chờ tải lên
        _cpuLoadSum += _sensors.CpuLoad;
        _cpuLoadN++;
        if (el < 10) return;                      // đủ đường trung bình
        _cpuChecked = true;
        // The average covers the samples taken between 3 s and 10 s of the run, and _cpuChecked
        // makes this verdict happen only once per run.
        var avgCpuLoad = _cpuLoadN > 0 ? _cpuLoadSum / _cpuLoadN : 0;
        var tc = StressEngine.ActiveThreads;
        if (avgCpuLoad >= 70)
        {
            AddLog("🟢 Tải CPU đã lên: trung bình " + avgCpuLoad.ToString("F0", Inv) +
                " % với " + tc + " luồng tải đang chạy.");
            return;
        }
        // The automatic rerun happens only once per run, only in low-priority mode, and only when
        // load threads exist. With zero threads, control falls through to the warning that asks
        // for the log.
        if (_runOpts != null && _runOpts.LowPriority && !_cpuHealed && tc > 0)
        {
            _cpuHealed = true;
            var before = avgCpuLoad;
            AddLog("🛠 Tải CPU chỉ " + before.ToString("F0", Inv) +
                " % ở chế độ ưu tiên thấp - tự chạy lại ở ưu tiên thường...");
            _runOpts.LowPriority = false;
            ChkLowPri.IsChecked = false;
            var opts = _runOpts;
            // The stop sequence is read before this block issues its own Stop, and
            // StartIfNotStoppedSince is given that value plus the one step of that Stop, so any
            // other Stop, also one during the heal's Stop or the 1.6 s wait, cancels the restart.
            var healSeq = StressEngine.StopSeq;   // chuỗi dừng lúc máy này bắt đầu + sửa
            // Phải DỪNG TRƯỚC (thread mới kiểm tra đã dừng ngay và kết thúc) rồi mới
            // chạy lại (1,5s/bước thử lại) - đảo thứ tự là lỗi.
            _ = Dispatcher.InvokeAsync(async () =>
            {
                await System.Threading.Tasks.Task.Run(() => StressEngine.Stop());
                await Task.Delay(1600);
                // The 1600 ms delay comes before this call so that Stop, which runs on a worker
                // thread, has returned and the old load threads have exited before new ones start.
                StressEngine.StartIfNotStoppedSince(opts, healSeq + 1);
                await Task.Delay(9000);
                var after = _sensors.CpuLoad;
                AddLog("Kết quả tự sửa: tải CPU giờ " + after.ToString("F0", Inv) + " %" +
                    (after >= 70 ? " ✔ Đã lên mức tốt." : ""));
            });
            return;
        }
        AddLog("⚠ Tải CPU chỉ " + avgCpuLoad.ToString("F0", Inv) + " % (" + tc +
            " luồng đang chạy / " + Environment.ProcessorCount + " luồng logic). " +
            (tc == 0
                ? "Luồng tải không khởi động được - gửi Nhật ký này cho nhà phát triển."
                : "Có thể do: phần mềm diệt virus / quản lý máy giới hạn CPU, Windows ở chế độ tiết kiệm pin (Battery saver), hoặc số luồng tải nhỏ hơn số luồng CPU. Thử bỏ \"Ưu tiên thấp\" và cắm sạc."));
    }

    private void AddGpuTileSeries()
    {
        GpuTileResult gt;
        try { gt = _sensors.GetGpuTileTemperature(); } catch (Exception ex) { Diag.Silent("Stress.GpuTileSeries", ex); return; }
        // Readings that are unavailable, asleep, zero or below, or 150 °C and above are not
        // charted.
        if (gt == null || !gt.Available || gt.Asleep || gt.Celsius <= 0 || gt.Celsius >= 150) return;
        var softw = gt.Detail.StartsWith("≈"); // giá trị quy đổi từ firmware EC (chip Intel cũ)
        var label = gt.Discrete ? "Card đồ họa rời - lõi"
            : softw ? "Card đồ họa onboard (≈ CPU cả chip, chung chip)" : "Card đồ họa onboard - lõi";
        // Each label gets one series. A firmware-derived onboard value is skipped once any GPU
        // series has been added this tick.
        if (_gpuLabelsTick.Contains(label) || (softw && _gpuLabelsTick.Count > 0)) return;
        TempChart.Add(label, gt.Celsius, out var created);
        if (created)
        {
            // A newly created series starts hidden. Its visibility is then set by the custom
            // selection or by the temperature mode.
            TempChart.Series.First(x => x.Name == label).Visible = false;
            AddTempSeries(label, GrpGpuT);
            if (_customSeries) OnSeriesVisibilityChanged();
            else ApplyTempMode();
        }
    }

    private void UpdateMemStatus()
    {
        if (!StressEngine.MemActive)
        {
            StressEngine.MemThroughputGBps();   // xoá dư luồng cuối
            if (StressEngine.MemErrors > 0)
                _sMem.Set("Error", $"Lần chạy trước phát hiện {StressEngine.MemErrors} LỖI DỮ LIỆU RAM - {StressEngine.MemFirstError}");
            else _sMem.Set("NA", StressEngine.IsRunning ? "Không chọn RAM trong lần chạy này" : "Chưa chạy");
            return;
        }
        var sys = "";
        try
        {
            var ms = new SysInfoWpf.Services.Native.MEMORYSTATUSEX { dwLength = (uint)System.Runtime.InteropServices.Marshal.SizeOf<SysInfoWpf.Services.Native.MEMORYSTATUSEX>() };
            if (SysInfoWpf.Services.Native.GlobalMemoryStatusEx(ref ms)) sys = $" | RAM hệ thống {ms.dwMemoryLoad} %";
        }
        catch (Exception sysMemEx) { SysInfoWpf.Services.Diag.Log("Stress", "Warn", "Không đọc được RAM hệ thống: " + sysMemEx.Message, sysMemEx); }
        var errs = StressEngine.MemErrors;
        var gbS = StressEngine.MemThroughputGBps();    // thông lượng đọc RAM (qword/s)
        var phase = StressEngine.MemPhase;
        if (errs > 0)
        {
            _sMem.Set("Error", $"PHÁT HIỆN {errs} LỖI DỮ LIỆU RAM - {StressEngine.MemFirstError}");
            if (errs != _lastMemErr)
            {
                _lastMemErr = errs;
                AddLog($"LỖI RAM: {errs} qword đọc lại khác dữ liệu đã ghi. {StressEngine.MemFirstError}");
            }
        }
        else
        {
            if (!StressEngine.IsRunning) { _sMem.Set("NA", phase); return; }
            if (StressEngine.MemTargetMB <= 0)
                _sMem.Set("Warn", phase + " - hãy đóng bớt ứng dụng rồi chạy lại");
            else
                _sMem.Set("Ok", $"{phase}: {StressEngine.MemAllocatedMB:N0} / {StressEngine.MemTargetMB:N0} MB | {StressEngine.MemPasses} vòng"
                    + (gbS > 0.05 ? $" | {gbS:F1} GB/s" : "") + " | 0 lỗi" + sys);
        }
    }

    /// <summary>
    /// ACPI temperatures count as CPU temperatures here. Threshold entries are excluded by name.
    /// </summary>
    private static bool IsCpuTemp(SensorReading r) =>
        r.Kind == SensorKind.Temperature &&
        (r.HardwareType == "Cpu" || r.HardwareType == "Acpi") &&
        !SysInfoWpf.Controls.TempScale.IsThresholdName(r.Name);

    private double AutoStopLimit()
    {
        // A comma is accepted as the decimal separator and parsing uses the invariant culture, so
        // "92,5" gives 92.5. Unparseable text, or values outside 40–120, fall back to 95.
        if (!double.TryParse(TxtMaxTemp.Text.Replace(',', '.'),
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v)
            || v < 40 || v > 120) v = 95;
        return v;
    }

    private void CheckAutoStop(SensorReading[] snap)
    {
        // Leaving this state, turning auto-stop off, or stopping clears the hot count, so old
        // readings never carry over.
        if (!StressEngine.IsRunning || _stopping || ChkAutoStop.IsChecked != true) { _hotTicks = 0; return; }
        var limit = AutoStopLimit();
        // Nhiệt lõi CPU cao nhất (loại trừ ngưỡng throttle/critical do firmware công bố,
        // vốn đứng yên ở 100 °C và sẽ kích dừng nhầm).
        var cpuT = snap.Where(IsCpuTemp).Select(r => r.Value).DefaultIfEmpty(0).Max();
        try
        {
            var ct = CpuThermal.GetTemperature();
            // The CpuThermal value is used only for tiers 1 to 3, and only when it is higher than
            // the sensor maximum.
            if (ct.Available && ct.Tier is >= 1 and <= 3 && ct.Celsius > cpuT) cpuT = ct.Celsius;
        }
        catch (Exception acEx) { Diag.Silent("Stress.AutoStopTemp", acEx); }
        if (cpuT >= limit)
        {
            // Two consecutive readings at or above the limit are needed, so a single spike does
            // not stop the run; any cooler reading resets the count to zero.
            if (++_hotTicks >= 2)
            {
                AddLog($"TỰ DỪNG: nhiệt CPU {cpuT:F1} °C >= ngưỡng {limit:F0} °C");
                _autoStopMsg = $"Đã tự dừng vì nhiệt CPU đạt {cpuT:F1} °C (ngưỡng {limit:F0} °C).";
                System.Media.SystemSounds.Exclamation.Play();
                _hotTicks = 0;
                StopAsync();
            }
        }
        else _hotTicks = 0;
    }

    private void UpdateNotes()
    {
        foreach (var pair in _notes)
        {
            if (pair.Value.Visibility != Visibility.Visible) continue;
            var label = pair.Key == SensorKind.Fan ? "quạt"
                        : pair.Key == SensorKind.Voltage ? "điện áp"
                        : pair.Key == SensorKind.Power ? "công suất" : "xung nhịp";
            // Native fallback is checked first so that a driver still loading is not reported as
            // unsupported.
            if (_sensors.EngineReady && _sensors.IsNativeFallbackMode)
                // Driver vẫn đang nạp ở nền - chưa bao giờ thông báo "máy không hỗ trợ"
                // khi thực tế mới là đang khởi động.
                pair.Value.Text = "Chưa đọc được " + label + ": " + DriverBootstrap.DescribeNativeReason();
            else if (_sensors.EngineReady)
                pair.Value.Text = "Unsupported — Not exposed by firmware\n" +
                    "Máy này không công bố kênh " + label + " nào ra phần mềm (nhiều laptop, nhất là Dell, giữ trong BIOS/EC).";
            else
                pair.Value.Text = "Unavailable — sensor engine not running\n" + _sensors.LhmState;
        }
    }

    private async void BtnStart_Click(object sender, RoutedEventArgs e)
    {
        if (StressEngine.IsRunning || _closed) return;   // guard cho lối vào lập trình - không rerun suite đã chạy
        BtnStart.IsEnabled = false;
        // Đánh dấu lần dừng GẦN NHẤT của engine trước khi chuẩn bị: nếu người dùng bấm
        // Dừng trong lúc đĩa test/RAM đang được cấp phát thì lần Start sau phải thấy đổi,
        // để bỏ qua bước bắt đầu (không thì nút Dừng hiện trạng thái xen kẽ).
        var stopSeq = StressEngine.StopSeq;
        try
        {
            var o = new StressOptions
        {
            Cpu = ChkCpu.IsChecked == true,
            Fpu = ChkFpu.IsChecked == true,
            Cache = ChkCache.IsChecked == true,
            Mem = ChkMem.IsChecked == true,
            Disk = ChkDisk.IsChecked == true,
            Gpu = ChkGpu.IsChecked == true,
            LowPriority = ChkLowPri.IsChecked == true
        };
            // At least one load type must be chosen before anything is prepared or started.
            if (!o.Cpu && !o.Fpu && !o.Cache && !o.Mem && !o.Disk && !o.Gpu)
            {
                AppDialog.Show(this, "Hãy chọn ít nhất một loại tải.", "Stress Test",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Stress là tính năng RẤT nặng (vài GB RAM, tải CPU/GPU tối đa): giới hạn theo gói.
            if (o.Gpu && !Services.Licensing.ShopLicenseUi.EnsureAllowed(this, "stress.gpu"))
                return;
            // Số luồng tải: có đếm trần theo số luồng CPU thật - mặc định ở trường trống = đủ số
            // luồng.
            if (!int.TryParse(TxtThreads.Text, out var n) || n < 1) n = Environment.ProcessorCount;
            // The thread count is capped at twice the logical processor count. With 8 logical
            // processors, input "40" becomes 16, and empty, non-numeric or 0 input becomes 8.
            o.Threads = Math.Min(n, Environment.ProcessorCount * 2);
            TxtThreads.Text = o.Threads.ToString();
            if (o.Mem)
            {
                if (!int.TryParse(TxtMemPct.Text, out var mp)) mp = 85;
                // The target is clamped to 50–92 %, and unparseable text becomes 85. For example,
                // 99 becomes 92.
                o.MemTargetPercent = Math.Max(50, Math.Min(92, mp));
                TxtMemPct.Text = o.MemTargetPercent.ToString();
                // Ngân sách luôn tính từ RAM TRỐNG hiện tại.
                var plan = StressEngine.PlanMem(o.MemTargetPercent);
                o.MemMB = plan.BudgetMB;
                _lastMemErr = 0;
                AddLog($"RAM: tổng {plan.TotalBytes >> 20:N0} MB, trống {plan.AvailBytes >> 20:N0} MB -> cấp phát ~{plan.BudgetMB:N0} MB (mục tiêu hệ thống {o.MemTargetPercent} %, chừa {plan.ReserveBytes >> 20:N0} MB)." + (plan.Note.Length > 0 ? " Lưu ý: " + plan.Note : ""));
            }
            SaveRunPrefs(o);
            if (o.Disk)
            {
                o.DiskPath = await Task.Run(() => StressEngine.PrepareDiskFile());
            }
            if (_closed) return;   // blocking I/O đã xong mà cửa sổ bị đóng → ngừng, không khởi động engine
            _autoStopMsg = null;
            _sensors.ResetStats();        // min/max tính trong chính phiên test
            _hotTicks = 0;
            var cpuSensorSeen = _sensors.Latest.Any(IsCpuTemp);
            if (!cpuSensorSeen)
            {
                try
                {
                    var probe = CpuThermal.GetTemperature();
                    cpuSensorSeen = probe.Available && probe.Tier is >= 1 and <= 3;
                }
                catch (Exception apEx) { Diag.Silent("Stress.AutoStopProbe", apEx); }
            }
            if (ChkAutoStop.IsChecked == true && !cpuSensorSeen)
                AddLog("CẢNH BÁO: chưa có cảm biến nhiệt CPU nên chức năng tự dừng sẽ KHÔNG hoạt động (thử chạy bằng Administrator).");
            _gpuRequested = o.Gpu;
            _cpuRequested = o.Cpu || o.Fpu;          // cần đủ điều kiện để tải lên
            _cpuChecked = false;
            _cpuLoadSum = 0; _cpuLoadN = 0;
            _gpuRetried = false;
            _cpuHealed = false;
            _runOpts = o;
            _loggedGpuLoad = false;
            _gpuErrLogged = null;
            _gpuSlowLogged = false;
            _gpuRate = 0; _gpuRateBatches = 0; _gpuRateAt = DateTime.UtcNow;
            _gpuLogAt = DateTime.UtcNow;
            // This flag is set before the engine starts so that the GPU load is created with it.
            if (o.Gpu)
                GpuStress.FineGrainedDispatch = true;
            if (!await Task.Run(() => StressEngine.StartIfNotStoppedSince(o, stopSeq)) || _closed)
            {
                // The engine may already have started when the window turns out to be closed, so
                // it is stopped here instead of being left running.
                if (_closed) StressEngine.Stop();
                return;   // đã bấm Dừng (cả trên local thread UI) hoặc cửa sổ bị đóng trước khi tải được nạp
            }
            // Timers and the session start only after the engine has confirmed it started, so
            // elapsed time and the duration check count from the moment the load began.
            _sw.Restart();
            _pwr.Start();   // lịch sử sạc/điện áp/xung nhịp
            _session.Start();
            _stopReason = null;
            _lastResult = null;
            TempChart.ClearHistory();       // lịch sử nhiệt chỉ nói về phiên này
            UsageChart.ClearHistory();      // ảnh chụp sau phiên phải đúng trên MỌI xung,
                                            // không chỉ ở xung có biểu đồ đang mở
            var dur = DurationMinutes();
            if (dur > 0) AddLog("Hẹn giờ: tự dừng sau " + dur + " phút và hiện bảng kết quả.");
            var ps = _pwr.Status();
            if (ps.Sev != "Ok" && ps.Sev != "Info")
                AddLog("NGUỒN lúc bắt đầu: " + ps.Text + ". Nên cắm sạc chính hãng đủ công suất rồi chạy để kết quả đúng.");
            TxtStart.Text = "Bắt đầu lúc: " + DateTime.Now.ToString("HH:mm:ss");
            AddLog($"Bắt đầu: {o.Threads} luồng, CPU={o.Cpu} FPU={o.Fpu} Cache={o.Cache} RAM={(o.Mem ? o.MemMB + " MB" : "off")} Disk={o.Disk} GPU={o.Gpu}, ưu tiên thấp={o.LowPriority}");
            if (StressEngine.ThrottleNote.Length > 0)
                AddLog(StressEngine.ThrottleNote + ".");
            SetState("Đang chạy", "Ok");
            BtnStop.IsEnabled = true;
        }
        catch (Exception ex)
        {
            Diag.Log("Stress", "Error", "Không bắt đầu được: " + Diag.Reason(ex), ex);
            AppDialog.Show(this, L("Không bắt đầu được stress test:\n", "Could not start the stress test:\n") + Diag.UserReason(ex),
                            "Stress Test", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { BtnStart.IsEnabled = !StressEngine.IsRunning; }  // đã dừng mà chưa bật lại Bắt đầu thì nút sống lại
    }

    private async void BtnStop_Click(object sender, RoutedEventArgs e) => await StopAsync();

    private async System.Threading.Tasks.Task StopAsync()
    {
        // _stopping is cleared in finally, so a later run can be stopped again even if this stop
        // throws.
        if (_stopping) return;            // chỉ dừng một lần
        _stopping = true;
        BtnStop.IsEnabled = false;
        try
        {
            // Stop runs on a worker thread to keep the UI responsive. The disk test file is
            // deleted only after Stop has returned.
            await Task.Run(() => StressEngine.Stop());
            StressEngine.DeleteDiskFile();
            _sw.Stop();
            _pwr.Stop();
            AddLog("Đã dừng" + (_stopReason != null ? " (" + _stopReason + ")" : "") +
                ". Tổng thời gian: " + _sw.Elapsed.ToString(@"hh\:mm\:ss"));
            AddLog(_pwr.Summary());
            // Finish is called only while a session is running, so the summary is produced once
            // per session.
            if (_session.Running)
            {
                var weak = _pwr.Unplugs > 0 || _pwr.WeakCharger;
                var onBat = _pwr.Known && _pwr.HasBattery && !_pwr.OnAc;
                _lastResult = _session.Finish(_sw.Elapsed, weak, onBat, _pwr.Status().Text);
                foreach (var l in _lastResult.ToStatsText().Split('\n'))
                    AddLog(l.TrimEnd('\r'));
            }
            // The overheat state takes precedence over the timer reason, and the timer reason
            // takes precedence over a plain manual stop.
            if (_autoStopMsg != null) SetState("Đã tự dừng (quá nhiệt)", "Err");
            else if (_stopReason != null) SetState("Xong - " + _stopReason, "Ok");
            else SetState("Đã dừng", "Na");
        }
        finally
        {
            BtnStart.IsEnabled = true;   // bật lại Bắt đầu (đã dừng cùng lúc bấm Bắt đầu thì nút cũng phải sống lại)
            _stopping = false;
        }
    }

    private int DurationMinutes()
    {
        var it = CboDuration?.SelectedItem as System.Windows.Controls.ComboBoxItem;
        // The item Tag holds minutes as a string. No selection or a non-numeric tag gives 0, which
        // means no timer.
        return it?.Tag is string t && int.TryParse(t, out var v) ? v : 0;
    }

    private void CheckDuration()
    {
        if (!StressEngine.IsRunning || _stopping) return;
        var dur = DurationMinutes();
        // A 30-minute setting stops once elapsed time reaches 1800 s.
        if (dur <= 0 || _sw.Elapsed.TotalSeconds < dur * 60) return;
        _stopReason = "Hết thời gian " + dur + " phút";
        AddLog("Hết thời gian test " + dur + " phút - tự dừng.");
        _ = StopAsync();
    }

    // Mẫu phục vụ bảng kết quả: nhiệt lõi CPU/card đồ họa, điện CPU, xung nhịp CPU.
    // Xung đặc biệt: thời gian CHẠY XUNG CAO NHẤT quyết định tốc độ nền máy:
    // lọc gồm mọi luồng lõi vật lý, BỎ xung bus/hiệu dụng.
    private void SampleSession(SensorReading[] snap, bool thr)
    {
        if (!StressEngine.IsRunning || !_session.Running) return;
        var ct = CpuThermal.GetTemperature();
        double? cpuT = ct.Available ? ct.Celsius : null;
        var gt = _sensors.GetGpuTileTemperature();
        // GPU temperatures whose text starts with "~" are not recorded in the session.
        double? gpuT = gt.Available && !gt.Asleep && !(gt.Text ?? "").StartsWith("~", StringComparison.Ordinal) ? gt.Celsius : null;
        var pwr = snap.Where(r => r.Kind == SensorKind.Power && r.HardwareType == "Cpu" && r.Value > 0.05).ToList();
        // Package power is preferred; otherwise the first CPU power reading above 0.05 W is used.
        var pkg = pwr.FirstOrDefault(r => Has(r, "Package")) ?? pwr.FirstOrDefault();
        var clocks = snap.Where(r => r.Kind == SensorKind.Clock && r.HardwareType == "Cpu"
            && !Has(r, "Bus") && !Has(r, "Effective")).ToList();
        double? maxClk = clocks.Count > 0 ? clocks.Max(r => r.Value) : null;
        _session.Sample(_sw.Elapsed.TotalSeconds, cpuT, gpuT, pkg?.Value, maxClk,
                        _sensors.CpuLoad, thr);

        // Cảnh báo: nhiệt CPU/GPU cao - tối đa cảnh báo 1 lần mỗi phút
        var now = Environment.TickCount64;
        // The alert threshold is 5 °C under the auto-stop limit, but never below 85. A limit of 95
        // alerts at 90, and a limit of 88 alerts at 85.
        var alertLimit = Math.Max(85, AutoStopLimit() - 5);
        // TickCount64 is in milliseconds, so each alert repeats at most once every 60 s.
        if (cpuT.HasValue && cpuT.Value >= alertLimit && now - _lastHotAlert > 60000)
        {
            _lastHotAlert = now;
            Alert("🔥 CPU nóng " + cpuT.Value.ToString("F0", Inv) + " °C (ngưỡng báo " + alertLimit.ToString("F0", Inv) + " °C)", false);
        }
        if (gpuT.HasValue && gpuT.Value >= 90 && now - _lastGpuAlert > 60000)
        {
            _lastGpuAlert = now;
            Alert("🔥 GPU nóng " + gpuT.Value.ToString("F0", Inv) + " °C", false);
        }
    }

    private void Alert(string msg, bool power)
    {
        AddLog(msg);
        // Power alerts play the Hand sound and the others play Exclamation; both play only when
        // sound is enabled.
        if (ChkSound.IsChecked == true) (power ? System.Media.SystemSounds.Hand : System.Media.SystemSounds.Exclamation).Play();
    }

    private void BtnBigView_Changed(object sender, RoutedEventArgs e)
    {
        // ⛶ Xem to / Thu nhỏ: thu cột trái, phóng rộng khu vực dải + biểu đồ.
        bool det = BtnBigView.IsChecked == true;
        ColLeft.Width = det ? new GridLength(0) : new GridLength(270);
        ColGap.Width = det ? new GridLength(0) : new GridLength(10);
        LeftPane.Visibility = det ? Visibility.Collapsed : Visibility.Visible;
        BigPanel.Visibility = det ? Visibility.Visible : Visibility.Collapsed;
        TileList.Visibility = det ? Visibility.Collapsed : Visibility.Visible;
        CoreTempCard.Visibility = det ? Visibility.Collapsed : Visibility.Visible;
        BtnBigView.Content = det ? L("⛶ Thu nhỏ", "⛶ Smaller") : L("⛶ Xem to", "⛶ Big view");
        Tabs.SelectedIndex = 0;   // xem to = phải thấy dải biểu đồ
    }
}
