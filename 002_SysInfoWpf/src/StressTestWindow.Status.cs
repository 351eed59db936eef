/*
 * Turns each sensor snapshot into the stress-test window's status displays: a per-core CPU
 * temperature summary and list, a grid of status rows (sensor engine, admin rights, CPU
 * temperature and power, GPU, fans, voltage, power source, throttling, auto-stop), and panels
 * offering a sensor-driver repair or a DCM install. UpdateCoreTemps filters the snapshot to CPU
 * temperatures, ranks them and patches the _coreTemps collection in place. UpdateStatus recomputes
 * its rows and calls UpdateFixPanel. BtnAutoFix_Click runs the repair through the _fixRunning and
 * _fixOkMsg fields, which UpdateFixPanel reads on later refreshes, and hands any failure reason to
 * ShowFixFailedDialog.
 */
using System;
using System.Linq;
using System.Windows;
using SysInfoWpf.Services;

namespace SysInfoWpf;

public partial class StressTestWindow : Window
{
    private void UpdateCoreTemps(SensorReading[] snap)
    {
        // Keeps only plausible CPU temperatures: Cpu hardware not labelled Windows, a name
        // present, a value strictly between 0 and 150, and no threshold, Distance or TjMax
        // readings, since those are limits or offsets rather than live temperatures.
        var cpu = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(snap, r =>
            r.Kind == SensorKind.Temperature && r.HardwareType == "Cpu" && r.Hardware != "Windows" &&
            r.Name != null && r.Value > 0 && r.Value < 150 &&
            !Controls.TempScale.IsThresholdName(r.Name) && !Has(r, "Distance") && !Has(r, "TjMax")));

        // Order ranks rows for display: -1 for the package-level reading, 0 to 999 for P-cores,
        // 500 plus n for CCD readings, and 1000 plus n for E-cores.
        var items = new System.Collections.Generic.List<(string Key, string Label, int Order, SensorReading R)>();
        foreach (var r in cpu)
        {
            var m = RxCoreNo.Match(r.Name.Trim());
            if (m.Success)
            {
                int n = int.Parse(m.Groups["n"].Value, Inv);
                // An E match pushes efficiency cores after the performance cores: E-core 2 gives
                // 1000 + 2 = 1002, while core 2 without E gives 2.
                int order = (m.Groups["pe"].Value.Equals("E", StringComparison.OrdinalIgnoreCase) ? 1000 : 0) + n;
                // Dropping the "CPU " prefix shortens labels so they fit the summary and the list.
                items.Add((r.Key, r.Name.Replace("CPU ", ""), order, r));
            }
            else
            {
                var mc = RxCcd.Match(r.Name.Trim());
                if (mc.Success)
                    items.Add((r.Key, r.Name, 500 + int.Parse(mc.Groups["n"].Value, Inv), r));
                else if (Has(r, "Package") || Has(r, "Tctl") || Has(r, "Tdie"))
                    items.Add((r.Key, Has(r, "Package") ? "Package" : r.Name, -1, r));
            }
        }
        // Native CPU thermal may expose P/E/socket averages instead of per-core readings.
        if (!items.Any(w => w.Order == -1))
        {
            // When no package, Tctl or Tdie row exists, a reading whose name ends in "Core Max"
            // stands in as the headline at order -1.
            var avg = System.Linq.Enumerable.FirstOrDefault(cpu, r =>
                r.Name.EndsWith("Core Max", StringComparison.OrdinalIgnoreCase));
            if (avg != null)
                items.Add((avg.Key, "Core Max", -1, avg));
        }

        // With nothing to show, the list is emptied and the reason depends on state: engine not
        // ready, fallback mode needing the driver, or the CPU/BIOS exposing no per-core values.
        if (items.Count == 0)
        {
            if (_coreTemps.Count > 0) _coreTemps.Clear();
            var reasonForCores = !_sensors.EngineReady
                ? "đang khởi tạo bộ đọc cảm biến..."
                : _sensors.IsNativeFallbackMode
                    ? "cần driver cảm biến PawnIO để đọc thanh ghi MSR từng nhân (IA32_THERM_STATUS). " + ShortDriverReason()
                    : "CPU / BIOS không công bố nhiệt độ từng nhân cho phần mềm.";
            TxtCoreTempNa.Text = "N/A - " + reasonForCores;
            TxtCoreTempNa.Visibility = Visibility.Visible;
            TxtCoreSummary.Text = "";
            TxtCoreDialogSummary.Text = "N/A - " + reasonForCores;
            BtnCoreDetail.Visibility = Visibility.Collapsed;
            return;
        }

        TxtCoreTempNa.Visibility = Visibility.Collapsed;
        BtnCoreDetail.Visibility = Visibility.Visible;

        // FirstOrDefault on a value tuple yields a default tuple whose R is null, which is why the
        // next check tests pkg.R rather than pkg.
        var pkg = items.FirstOrDefault(w => w.Order == -1);
        var cores = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(items, w => w.Order >= 0));
        var parts = new System.Collections.Generic.List<string>();
        if (pkg.R != null)
            parts.Add(pkg.Label + " " + pkg.R.Value.ToString("F0", Inv) + " °C");
        if (cores.Count > 0)
        {
            // cores is non-empty here, so First cannot throw. The coolest entry is added only when
            // two or more cores exist, so one core is not listed as both hottest and coolest.
            var hot = System.Linq.Enumerable.First(System.Linq.Enumerable.OrderByDescending(cores, w => w.R.Value));
            var cool = System.Linq.Enumerable.First(System.Linq.Enumerable.OrderBy(cores, w => w.R.Value));
            string hs = hot.R.Value.ToString("F0", Inv), cs = cool.R.Value.ToString("F0", Inv);
            parts.Add(L($"Nóng nhất {hot.Label} {hs} °C", $"Hottest {T(hot.Label)} {hs} °C"));
            if (cores.Count > 1) parts.Add(L($"Mát nhất {cool.Label} {cs} °C", $"Coolest {T(cool.Label)} {cs} °C"));
            parts.Add("TB " + System.Linq.Enumerable.Average(cores, w => w.R.Value).ToString("F0", Inv) + " °C (" + cores.Count + " nhân)");
        }
        TxtCoreSummary.Text = string.Join("  ·  ", parts);
        TxtCoreDialogSummary.Text = TxtCoreSummary.Text;
        // The tooltip lists every row, package first, in the same Order sorting as the detail
        // list.
        TxtCoreSummary.ToolTip = string.Join("\n", System.Linq.Enumerable.Select(
            System.Linq.Enumerable.OrderBy(items, w => w.Order), w => w.Label + ": " + w.R.Value.ToString("F0", Inv) + " °C"));

        // Color the summary by the maximum temperature so it never shows a
        // misleadingly green headline while a core is running hot.
        double maxTemp = System.Linq.Enumerable.Max(items, w => w.R.Value);
        // The converter receives a formatted string such as "85 °C". If it returns null, the
        // current foreground is kept.
        TxtCoreSummary.Foreground = (System.Windows.Media.Brush)new Controls.TempBrushConverter()
            .Convert(maxTemp.ToString("F0", Inv) + " °C", typeof(System.Windows.Media.Brush), null, Inv)
            ?? TxtCoreSummary.Foreground;

        // Rows whose key vanished from this snapshot are removed, iterating backwards so RemoveAt
        // does not shift the indices still to visit.
        var keep = new System.Collections.Generic.HashSet<string>(System.Linq.Enumerable.Select(items, w => w.Key));
        for (int i = _coreTemps.Count - 1; i >= 0; i--)
            if (!keep.Contains(_coreTemps[i].Key)) _coreTemps.RemoveAt(i);
        foreach (var w in System.Linq.Enumerable.OrderBy(items, x => x.Order))
        {
            // Existing rows are matched by Key and updated in place rather than rebuilt.
            var it = System.Linq.Enumerable.FirstOrDefault(_coreTemps, x => x.Key == w.Key);
            if (it == null)
            {
                it = new CoreTempItem(w.Key, w.Label, w.Order);
                // The new row goes after every row with an equal or lower Order, which keeps the
                // collection sorted. With orders [-1, 0, 1, 1000], a new order 2 stops at j = 3
                // and lands before 1000.
                int j = 0; while (j < _coreTemps.Count && _coreTemps[j].Order <= w.Order) j++;
                _coreTemps.Insert(j, it);
            }
            it.Value = w.R.Value.ToString("F0", Inv) + " °C";
            // Max, Min and Avg come from the reading itself, so they cover the reading's own
            // tracked range.
            it.Sub = "cao nhất " + w.R.Max.ToString("F0", Inv) + " °C";
            it.Tip = w.R.Hardware + " · " + w.R.Name + "\nThấp nhất " + w.R.Min.ToString("F0", Inv) +
                     " °C · Cao nhất " + w.R.Max.ToString("F0", Inv) + " °C · Trung bình " + w.R.Avg.ToString("F1", Inv) + " °C";
        }
    }

    /// <summary>
    /// Called with the same snapshot as the core temperatures. Each row gets a level (Ok, Warn,
    /// Info, NA, Error, Auto) and a text.
    /// </summary>
    private void UpdateStatus(SensorReading[] snap, ThrottleStatus thr)
    {
        var ready = _sensors.EngineReady;
        // Unavailable rows get one of two wordings, depending on whether the engine is running but
        // the value is not exposed, or the engine is not up yet.
        var dash = ready ? NotExposed : EngineDown;

        // A ready engine in native fallback mode is still marked Warn, because per-core, power and
        // MSR readings need the driver.
        if (ready && _sensors.IsNativeFallbackMode)
            _sEngine.Set("Warn", _sensors.LhmState + " - " + ShortDriverReason());
        else
            _sEngine.Set(ready ? "Ok" : "Info", ready ? _sensors.LhmState : "Đang khởi tạo...");
        _sAdmin.Set(_isAdmin ? "Ok" : "Warn",
            _isAdmin ? "Đang chạy bằng Administrator"
                     : "Không có quyền Admin: có thể thiếu nhiệt độ từng nhân, công suất, xung CPU.");

        var cpu = CpuThermal.GetTemperature();
        // FrozenNote names sources dropped for reporting a frozen value. It is empty when none
        // were dropped, and it is appended to whichever CPU temperature text is shown.
        string note = CpuThermal.FrozenNote;
        if (cpu.Available)
            _sCpuTemp.Set("Ok", L(cpu.StatusDetail + (note.Length > 0 ? " | Đã bỏ: " + note : ""),
                T(cpu.StatusDetail) + (note.Length > 0 ? " | Discarded: " + T(note) : "")));
        else if (cpu.Probing)
            _sCpuTemp.Set("Info", "Đang dò cảm biến nhiệt CPU...");
        else
        {
            _sCpuTemp.Set("NA",
                L("N/A - " + (note.Length > 0 ? "Không hỗ trợ: " + note + ". " : "") +
                  (_sensors.IsNativeFallbackMode ? ShortDriverReason() : dash),
                  "N/A - " + (note.Length > 0 ? "Not supported: " + T(note) + ". " : "") +
                  T(_sensors.IsNativeFallbackMode ? ShortDriverReason() : dash)));
        }

        // Inform once when a source got disabled for reporting a frozen value
        if (note != _lastFrozenNote)
        {
            if (note.Length > 0)
                AddLog("Cảm biến nhiệt bị loại (không hiển thị số giả): " + note + ".");
            // The stored note is updated even when it becomes empty, so a source frozen again
            // later is logged again.
            _lastFrozenNote = note;
        }
        UpdateFixPanel();

        // An available CPU temperature counts as at least one sensor even if SensorCount reports
        // 0. Auto-stop readiness below relies on this count being non-zero.
        int cpuSensors = cpu.Available ? Math.Max(1, cpu.SensorCount) : 0;

        // Power readings of 0.05 W or less are not counted, so idle or zero channels do not make
        // the row look supported.
        var lhmPow = System.Linq.Enumerable.Count(snap, r => r.Kind == SensorKind.Power && r.HardwareType == "Cpu" && r.Value > 0.05);
        _sCpuPwr.Set(lhmPow > 0 ? "Ok" : "NA",
            lhmPow > 0 ? lhmPow + " cảm biến (LHM · MSR RAPL)"
                       : (_sensors.IsNativeFallbackMode ? "N/A - cần driver PawnIO để đọc MSR RAPL (MSR_PKG_ENERGY_STATUS)" : dash));

        int gpuT = System.Linq.Enumerable.Count(snap, IsGpu);
        var gpu = _sensors.GetGpuTileTemperature();
        string gpuLhm = gpuT > 0 ? gpuT + " cảm biến (LHM)" : "";
        // An awake, available GPU is Ok and prefixes any LHM count. A sleeping GPU is Info.
        // Otherwise the row is Ok if LHM found GPU sensors, Info for a discrete GPU, and NA only
        // when neither holds.
        if (gpu.Available && !gpu.Asleep)
        {
            _sGpu.Set("Ok", (gpuLhm.Length > 0 ? gpuLhm + " • " : "") + gpu.Detail);
        }
        else if (gpu.Asleep)
        {
            _sGpu.Set("Info", gpu.Detail);
        }
        else
        {
            _sGpu.Set(gpuT > 0 ? "Ok" : (gpu.Discrete ? "Info" : "NA"),
                gpuT > 0 ? gpuLhm : (gpu.Discrete ? gpu.Detail : dash));
        }

        // NVIDIA throttle context
        var gpuNv = _sensors.GetGpuNvmlSnapshot();
        // Every decoded throttle reason other than GpuIdle counts as a hardware slowdown. The
        // level then goes NA without HasNvidia, Info for a stale snapshot, Warn when throttled,
        // and Ok otherwise.
        bool hwSlow = gpuNv.Throttle.HasValue && GpuBurnInCore.DecodeThrottle(gpuNv.Throttle.Value)
            .Any(r => r != GpuBurnInCore.ThrottleReason.GpuIdle);
        _sGpuNv.Set(!gpuNv.HasNvidia ? "NA" : !gpuNv.Fresh ? "Info" : hwSlow ? "Warn" : "Ok",
            GpuNvmlFormat.Summary(gpuNv, LanguageManager.IsEnglish));

        // When fan readings resolve, the full list is preferred over the short Display text. A
        // ready engine with no fan readings is shown as automatic control rather than an error.
        var fan = LaptopFanService.Resolve(snap, _sensors.AuxSensors, _sensors.GpuFanFallback);
        if (fan.Available)
            _sFan.SetFull("Ok", fan.All.Length > 0 ? fan.All : fan.Display, null, null);
        else if (ready)
            _sFan.SetFull("Auto", "Tự động (EC) - Điều tốc phần cứng",
                "fan",
                "Hệ thống tản nhiệt được vi điều khiển nhúng (Embedded Controller) tự động điều tốc theo cảm biến nhiệt độ phần cứng; BIOS máy không cấp quyền đọc số vòng tua qua Windows.");
        else
            _sFan.SetFull("Info", "Bộ đọc cảm biến chưa chạy", null, null);

        int voltN = System.Linq.Enumerable.Count(snap, r => r.Kind == SensorKind.Voltage);
        _sVolt.Set(voltN > 0 ? "Ok" : "NA", voltN > 0 ? voltN + " cảm biến (LHM)" : dash);

        // Power / battery / AC
        var bat = BatteryService.Latest;
        // Sampling needs a known power status. Sample takes elapsed seconds and returns an empty
        // string when no event occurred; an event containing the charger-loss marker also raises
        // an alert.
        if (bat != null && bat.HavePowerStatus)
        {
            string pwrEvent = _pwr.Sample(bat.AcLine, bat.Percent, bat.HasBattery, _sw.Elapsed.TotalSeconds);
            if (pwrEvent.Length > 0)
            {
                AddLog(pwrEvent);
                if (pwrEvent.Contains("MẤT SẠC"))
                    Alert("⚠ MẤT SẠC trong lúc test - kiểm tra jack / dây sạc", true);
            }
        }
        // Status is read on every call, so the power row refreshes even when no new sample was
        // taken.
        var power = _pwr.Status();
        _sPwr.Set(power.Item1, power.Item2);

        // When throttling is active, the text reports whether the TjMax threshold was read from
        // the CPU or is a default. CoreMax is appended only when it is not NaN.
        if (!thr.Ready) { _sThr.Set("NA", "Cần quyền Administrator"); }
        else if (thr.Active)
        {
            _sThr.Set("Warn", L("Đang kích hoạt: " + thr.Trigger + " (Ngưỡng MSR/TjMax: " + thr.TjMax.ToString(Inv) +
                "°C" + (thr.TjMaxMeasured ? "" : " - mặc định, chưa đọc được từ CPU") + ") - " + _pwr.ThrottleCause(),
                "Active: " + T(thr.Trigger) + " (MSR/TjMax threshold: " + thr.TjMax.ToString(Inv) + "°C" +
                (thr.TjMaxMeasured ? "" : " - default, not read from CPU") + ") - " + T(_pwr.ThrottleCause())));
        }
        else
            _sThr.Set("Ok", thr.ReadyText + (double.IsNaN(thr.CoreMax) ? "" : " | Core Max: " + thr.CoreMax.ToString("F1", Inv) + "°C"));

        UpdateMemStatus();
        UpdateGpuLoadStatus();
        CheckCpuLoad();

        // Auto stop readiness
        double lim = AutoStopLimit();
        // Checks run in priority order: the toggle being off, then a recorded stop message, then
        // missing CPU sensors, and only then the ready state with its limit.
        if (!(ChkAutoStop.IsChecked ?? false)) _sAuto.Set("NA", "Đang tắt");
        else if (_autoStopMsg != null) _sAuto.Set("Error", _autoStopMsg);
        else if (cpuSensors == 0) _sAuto.Set("Warn", "Không hoạt động: chưa có cảm biến nhiệt CPU");
        else _sAuto.Set("Ok", $"Sẵn sàng - ngưỡng {lim:F0} °C");
    }

    private static string ShortDriverReason()
    {
        // Any exception from the driver check is logged silently and replaced by a generic reason,
        // so building status text never throws.
        try { return Services.Native.IsPawnIoInstalled()
            ? "Driver PawnIO đã cài nhưng chưa nạp được cảm biến CPU."
            : "Chưa có driver cảm biến PawnIO."; }
        catch (Exception ex) { Services.Diag.Silent("StressTestWindow.ShortDriverReason", ex); return "Chưa nạp được cảm biến CPU."; }
    }

    private void UpdateDcmPanel(bool offer)
    {
        // The panel stays visible while an install runs or its status text is shown, so install
        // progress is not hidden by a later refresh that no longer offers the install.
        bool show = offer || Services.DellCommandMonitorService.Installing ||
                    TxtDcmStatus.Visibility == Visibility.Visible;
        // When nothing else needs the panel, it carries the _gigabyteNotice text instead, with the
        // install button hidden.
        if (!show && _gigabyteNotice)
        {
            DcmPanel.Visibility = Visibility.Visible;
            TxtDcm.Text = Services.LaptopFanService.GigabyteNoticeText;
            BtnDcmInstall.Visibility = Visibility.Collapsed;
            return;
        }
        DcmPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (!show) return;

        BtnDcmInstall.Visibility = Visibility.Visible;
        TxtDcm.Text = Services.DellCommandMonitorService.NoticeText;
        BtnDcmInstall.Content = Services.DellCommandMonitorService.InstallButtonText;
        // Disabling the button during an install keeps a second install from starting.
        BtnDcmInstall.IsEnabled = !Services.DellCommandMonitorService.Installing;
    }

    private async void BtnDcmInstall_Click(object sender, RoutedEventArgs e)
    {
        // Install progress and results are driven by DcmInstallUi through the button and status
        // text passed in.
        await Views.DcmInstallUi.RunAsync(this, BtnDcmInstall, TxtDcmStatus);
    }

    /// <summary>Mirror the Dell nudge inside the fan tile.
    /// Uses the same panel visibility as the nudge — no separate logic.</summary>
    private void SyncFanDcm()
    {
        // Until the fan tile has built its panel there is nothing to mirror.
        if (_fanDcmPanel is null) return;
        bool show = DcmPanel.Visibility == Visibility.Visible;
        _fanDcmPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (!show) return;
        // Copies what UpdateDcmPanel last set, so the tile shows the same text, button state and
        // label as the main panel.
        _fanDcmNote.Text = TxtDcm.Text;
        _fanDcmBtn.Visibility = BtnDcmInstall.Visibility;
        _fanDcmBtn.Content = BtnDcmInstall.Content;
        _fanDcmBtn.IsEnabled = BtnDcmInstall.IsEnabled;
    }

    /// <summary>Show the repair assistant only when the sensor drivers
    /// actually need fixing.</summary>
    private void UpdateFixPanel()
    {
        bool needsFix = Services.DriverBootstrap.NeedsAutoFix(_sensors);
        // A stored success message is dropped only when it is that exact sensor-loaded text, no
        // repair is running, and repair is needed again, so the warning can reappear.
        if (_fixOkMsg != null && !_fixRunning && needsFix &&
            _fixOkMsg == "Đã nạp thành công cảm biến CPU (Nhiệt độ trực tiếp)")
            _fixOkMsg = null;
        // Precedence is running, then succeeded, then broken, then hidden. A running repair keeps
        // the panel up with a busy, disabled button.
        if (_fixRunning)
        {
            FixPanel.Visibility = Visibility.Visible;
            BtnAutoFix.IsEnabled = false;
            BtnAutoFix.Content = FixBtnBusyText;
            return;
        }
        if (_fixOkMsg != null)
        {
            // Fix already succeeded this session: do not keep a wordy green
            // banner under the grid — a single green CPU Temp row is enough.
            FixPanel.Visibility = Visibility.Collapsed;
            _sCpuTemp.SetFull("Ok", "🟢 " + _fixOkMsg, null, null);
            return;
        }

        if (needsFix)
        {
            // Shown when something is actually broken.
            TxtFixWarn.Text = "⚠️ Thiếu cảm biến CPU gốc. " + ShortDriverReason();
            BtnAutoFix.Content = FixBtnText;
            BtnAutoFix.IsEnabled = true;
            FixPanel.Visibility = Visibility.Visible;
            return;
        }

        // Nothing needs fixing - hide, do not nag.
        FixPanel.Visibility = Visibility.Collapsed;
    }

    private async void BtnAutoFix_Click(object sender, RoutedEventArgs e)
    {
        // Re-entry is ignored while a repair is in progress. _fixRunning also tells UpdateFixPanel
        // to keep the busy state during status refreshes.
        if (_fixRunning) return;

        _fixRunning = true;
        BtnAutoFix.IsEnabled = false;
        BtnAutoFix.Content = FixBtnBusyText;

        AddLog("Tự động sửa lỗi cảm biến: bắt đầu (khởi động lại dịch vụ PawnIO, nạp lại cảm biến)...");

        (bool Ok, string Msg) result;
        // Any exception becomes a failed result carrying a user-facing reason, so both outcomes
        // share one path below.
        try
        {
            result = await Services.DriverBootstrap.AutoFixAndReloadSensorsAsync();
        }
        catch (Exception ex)
        {
            result = (false, Services.Diag.UserReason(ex));
        }

        // Cleared before branching so the next UpdateFixPanel picks the success or warning state
        // rather than busy.
        _fixRunning = false;

        if (result.Ok)
        {
            // Storing the message makes later UpdateFixPanel calls keep the green CPU Temp row
            // instead of the panel.
            _fixOkMsg = result.Msg;
            FixPanel.Visibility = Visibility.Collapsed;
            _sCpuTemp.SetFull("Ok", "🟢 " + result.Msg, null, null);
            AddLog("Tự động sửa lỗi cảm biến: THÀNH CÔNG - " + result.Msg);
        }
        else
        {
            // Failure must never silently look like the button did nothing.
            BtnAutoFix.Content = FixBtnText;
            BtnAutoFix.IsEnabled = true;
            AddLog("Tự động sửa lỗi cảm biến: THẤT BẠI - " + result.Msg);
            ShowFixFailedDialog(result.Msg);
        }
    }

    private void ShowFixFailedDialog(string reason)
    {
        // The advice depends on memory integrity: when on, steps to turn it off; otherwise a
        // restart or antivirus check.
        bool miOn = Services.Native.IsMemoryIntegrityOn();
        string text =
            "Chưa nạp được cảm biến CPU.\n\n" + reason + "\n\n" +
            (miOn
                ? "Máy đang bật Memory integrity (Core isolation) nên driver đọc MSR bị cô lập.\n" +
                  "1. Mở Windows Security > Device security > Core isolation details.\n" +
                  "2. Tắt Memory integrity (giảm một lớp bảo vệ của Windows - chỉ làm nếu bạn chấp nhận).\n" +
                  "3. Khởi động lại máy rồi bấm lại nút sửa lỗi."
                : "Hãy thử: khởi động lại máy một lần, tạm tắt diệt virus đang chặn driver, rồi bấm lại nút sửa lỗi.\n" +
                  "Bạn cũng có thể xem mục Memory integrity trong Windows Security.") +
            "\n\nMở Windows Security ngay bây giờ?";
        // Themed dialog — Yes/No
        var ask = Views.AppDialog.Show(this, text, "Không nạp được cảm biến CPU",
            System.Windows.MessageBoxButton.YesNo, MessageBoxImage.Warning);
        // Only Yes opens Windows Security. UseShellExecute is required for the windowsdefender:
        // URI to reach its protocol handler.
        if (ask != MessageBoxResult.Yes) return;
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("windowsdefender://coreisolation") { UseShellExecute = true }); }
        catch (Exception coreEx)
        {
            // Fall back to Device security
            Services.Diag.Silent("Mở Core isolation", coreEx);
            // If the core isolation page fails to open, the broader device security page is tried.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("windowsdefender://devicesecurity") { UseShellExecute = true }); }
            catch (Exception defEx)
            {
                // Last resort
                Services.Diag.Silent("Mở Device security", defEx);
                // When neither page opens, the user is told where to find the setting by hand.
                Views.AppDialog.Show(this, "Không mở được Windows Security. Hãy tự mở: Start > Windows Security > Device security > Core isolation.",
                    "Mở Windows Security", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }
}
