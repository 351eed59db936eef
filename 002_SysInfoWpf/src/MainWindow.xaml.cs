/*
 * Drives the quick-glance HUD chips for CPU, RAM, temperature and GPU, and the GPU tab page.
 * UpdateGlance collects a metrics snapshot, sensor readings and OS memory status, then passes GPU
 * work to UpdateGpuHud, which picks a single- or dual-GPU layout. InitGpuModule creates the
 * GpuCollector and subscribes to its enumeration and adapter-change events and to sensor property
 * changes. Each of those handlers queues its work on the dispatcher before it touches any control.
 * ShutdownGpuModule sets _gpuShutdown first, so callbacks already queued return early, and GpuTabs
 * holds view models that are disposed whenever they are dropped.
 */
using System;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using SysInfoWpf.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using SysInfoWpf.Views;
using System.Windows.Controls.Primitives;

namespace SysInfoWpf
{
    public partial class MainWindow
    {
        /// <summary>
        /// Builds the small live line under a GPU chip from clock, temperature and power, joined by
        /// " • ". It returns an empty string for a null GPU or when no value passes the filters.
        /// With tempFirst the temperature leads with a "Core" prefix; otherwise it follows the
        /// clock, e.g. 1500 MHz, 65 °C and 42 W give "1500 MHz • 65 °C • 42 W".
        /// </summary>
        private static string BuildGpuLiveText(GpuInfo? g, bool tempFirst = false)
        {
            if (g == null) return "";
            var parts = new System.Collections.Generic.List<string>(3);

            string? tempText = null;
            // Temperatures at or below zero, or at or above HudCompactColW, are dropped instead of
            // shown.
            if (g.GpuTemperatureC.HasValue && g.GpuTemperatureC.Value > 0 && g.GpuTemperatureC.Value < HudCompactColW)
            {
                tempText = Math.Round(g.GpuTemperatureC.Value).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " °C";
            }

            if (tempFirst && tempText != null) parts.Add("Core " + tempText);

            if (g.GraphicsClockMhz.HasValue && g.GraphicsClockMhz.Value > 0)
            {
                parts.Add(Math.Round(g.GraphicsClockMhz.Value).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " MHz");
            }

            if (!tempFirst && tempText != null) parts.Add(tempText);

            // Power at or below 0.5 W is left out, so an adapter that reports only a tiny residual
            // draw shows no wattage.
            if (g.CurrentPowerWatts.HasValue && g.CurrentPowerWatts.Value > 0.5)
            {
                parts.Add(g.CurrentPowerWatts.Value.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " W");
            }

            return string.Join(" • ", parts);
        }

        /// <summary>
        /// Fills the GPU chips from sources in priority order. Collector adapters and metric loads
        /// decide the dual layout; otherwise the first metric GPU load is used; otherwise the
        /// highest GPU load sensor. If none of these exist, N/A text is shown, worded by whether
        /// the sensor engine is ready.
        /// </summary>
        private void UpdateGpuHud(SystemMetricsSnapshot met, SensorReading[] snap, SensorService sensors)
        {
            GpuInfo? iGpu = null, dGpu = null;
            try
            {
                // The collector list is copied with ToArray before iterating. The first dedicated
                // adapter and the first non-dedicated adapter are kept, and any later ones are
                // ignored.
                var live = _gpuCollector?.Gpus;
                if (live != null)
                {
                    foreach (var gi in live.ToArray())
                    {
                        if (gi.IsDedicatedGpu) { if (dGpu == null) dGpu = gi; }
                        else { if (iGpu == null) iGpu = gi; }
                    }
                }
            }
            catch (Exception ex) { Diag.Silent("MainWindow.GpuHud.Enum", ex); }

            GpuLoadInfo? iLoad = null, dLoad = null;
            // Metric loads are split the same way, by the Integrated flag, and the first entry of
            // each kind is kept.
            if (met.GpuReady && met.Gpus != null)
            {
                foreach (var l in met.Gpus)
                {
                    if (l.Integrated) { if (iLoad == null) iLoad = l; }
                    else { if (dLoad == null) dLoad = l; }
                }
            }

            // The dual layout is chosen when either source sees both an integrated and a discrete
            // GPU. A pair found only by the collector therefore gets both chips even before any
            // loads arrive.
            bool dual = (iLoad != null && dLoad != null) || (iGpu != null && dGpu != null);
            SetHudDual(dual);
            if (dual)
            {
                UpdateDualGpuHud(iGpu, dGpu, iLoad, dLoad);
                return;
            }

            // Single-GPU path: the first metric entry is used, and its load is clamped to 0..100
            // so the bar never gets an out-of-range value.
            if (met.GpuReady && met.Gpus != null && met.Gpus.Length > 0)
            {
                var pGpu = met.Gpus[0];
                var pct = Math.Max(0, Math.Min(100, pGpu.LoadPercent));
                ChipGpuVal.Text = Math.Round(pct).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%";
                ChipGpuBar.Value = pct;
                ChipGpuSub.Text = pGpu.Name;
                ChipGpuSub.ToolTip = pGpu.Name;
                return;
            }

            SensorReading? pGpuSensor = null;
            // Tries "GPU Core" first and looks at "D3D 3D" only when no core load exists. Within
            // one name it keeps the highest value across all Gpu* hardware, so two cards at 20 and
            // 55 yield 55.
            foreach (var hwName in new[] { "GPU Core", "D3D 3D" })
            {
                foreach (var s in snap)
                {
                    if (s.Kind != SensorKind.Load ||
                        s.HardwareType == null || !s.HardwareType.StartsWith("Gpu", StringComparison.OrdinalIgnoreCase) ||
                        !string.Equals(s.Name, hwName, StringComparison.OrdinalIgnoreCase)) continue;
                    
                    if (pGpuSensor == null || s.Value > pGpuSensor.Value) pGpuSensor = s;
                }
                if (pGpuSensor != null) break;
            }

            if (pGpuSensor != null)
            {
                var gl = Math.Max(0, Math.Min(100, pGpuSensor.Value));
                ChipGpuVal.Text = gl.ToString("0") + "%";
                ChipGpuBar.Value = gl;
                ChipGpuSub.Text = string.IsNullOrEmpty(pGpuSensor.Hardware) ? LanguageManager.Translate("Tổng tải GPU") : pGpuSensor.Hardware;
            }
            else
            {
                // With no reading at all, the message depends on EngineReady: either the load
                // could not be read, or the sensors are still initializing.
                var hasSensorEngine = sensors.EngineReady;
                ChipGpuVal.Text = "N/A";
                ChipGpuBar.Value = 0;
                ChipGpuSub.Text = LanguageManager.Translate(hasSensorEngine ? "Không đọc được tải GPU" : "Đang khởi tạo cảm biến...");
            }
        }

        /// <summary>
        /// The first chip shows the integrated GPU and the second the discrete one. Names come from
        /// the collector first and fall back to the metric load name. Integrated load falls back to
        /// the collector percentage only when its source is known; otherwise it is NaN, which
        /// HudPercent formats as unknown and the bar shows as 0.
        /// </summary>
        private void UpdateDualGpuHud(GpuInfo? gi, GpuInfo? gd, GpuLoadInfo? li, GpuLoadInfo? ld)
        {
            string iName = gi != null && !string.IsNullOrWhiteSpace(gi.Name) ? gi.Name : (li != null ? li.Name : "");
            double iLoad = li != null ? li.LoadPercent : (gi != null && gi.GpuLoadPercentageSource != DataSource.Unknown ? gi.GpuLoadPercentage : double.NaN);
            if (!double.IsNaN(iLoad)) iLoad = Math.Max(0, Math.Min(100, iLoad));
            ChipGpuVal.Text = MeasuredText.HudPercent(iLoad);
            ChipGpuBar.Value = double.IsNaN(iLoad) ? 0 : iLoad;
            var iSub = "";
            // The subline prefers measured, nonzero used shared memory, then total shared
            // capacity, and otherwise shows only the short name.
            if (gi != null && gi.SharedMemoryUsedBytesSource != DataSource.Unknown && gi.SharedMemoryUsedBytes > 0)
            {
                iSub = GpuTabViewModel.FormatGb(gi.SharedMemoryUsedBytes) + " " + LanguageManager.Translate("RAM chia sẻ");
            }
            else if (gi != null && gi.SharedMemoryTotalBytes > 0)
            {
                iSub = LanguageManager.Translate("RAM chia sẻ tối đa") + " " + GpuTabViewModel.FormatGb(gi.SharedMemoryTotalBytes);
            }
            string iShort = SystemMetricService.ShortGpuName(iName);
            ChipGpuSub.Text = iSub.Length == 0 ? iShort : (iShort + " • " + iSub);
            ChipGpuSub.ToolTip = iName;
            SetLiveLine(ChipGpuLive, BuildGpuLiveText(gi));

            string dName = gd != null && !string.IsNullOrWhiteSpace(gd.Name) ? gd.Name : (ld != null ? ld.Name : "");
            // Unlike the integrated load, the discrete load defaults to 0 instead of NaN, so the
            // sleep test below can compare it.
            double dLoad = ld != null ? ld.LoadPercent : (gd != null && gd.GpuLoadPercentageSource != DataSource.Unknown ? gd.GpuLoadPercentage : 0.0);
            dLoad = Math.Max(0, Math.Min(100, dLoad));

            var ps = gd != null ? gd.PowerStateDescription : null;
            // Because && binds tighter than ||, the GPU counts as asleep when IsPowerSaving is
            // set. It also counts as asleep when load is under 0.5% and one of these holds: the
            // idle/suspended state string, power at or below 0.5 W, or no metric load while the
            // state is neither Active nor Initializing. For example, load 0 with a null state and
            // no ld is asleep.
            var isPowerSaving = gd != null && gd.IsPowerSaving ||
                                (dLoad < 0.5 && (string.Equals(ps, "Idle / Telemetry Suspended", StringComparison.Ordinal) ||
                                 (gd != null && gd.CurrentPowerWatts.HasValue && gd.CurrentPowerWatts.Value <= 0.5) ||
                                 (ld == null && !string.Equals(ps, "Active", StringComparison.Ordinal) && !string.Equals(ps, "Initializing", StringComparison.Ordinal))));

            var isNoDriver = gd != null && gd.IsDriverMissing;
            var dMem = "";
            // VRAM shows used / total only when used memory is measured and positive, shows the
            // total alone otherwise, and shows nothing when the total is unknown.
            if (gd != null && gd.DedicatedMemoryTotalBytes > 0)
            {
                dMem = gd.DedicatedMemoryUsedBytesSource != DataSource.Unknown && gd.DedicatedMemoryUsedBytes > 0
                    ? (GpuTabViewModel.FormatGb(gd.DedicatedMemoryUsedBytes) + " / " + GpuTabViewModel.FormatGb(gd.DedicatedMemoryTotalBytes) + " VRAM")
                    : (GpuTabViewModel.FormatGb(gd.DedicatedMemoryTotalBytes) + " VRAM");
            }
            string dShort = SystemMetricService.ShortGpuName(dName);
            ChipDgpuSub.Text = dMem.Length == 0 ? dShort : (dShort + " • " + dMem);
            ChipDgpuSub.ToolTip = dName;

            // A missing driver takes precedence over sleep. Both status branches switch the value
            // to TipFont at a smaller size because they show words instead of a percentage.
            if (isNoDriver)
            {
                ChipDgpuVal.FontFamily = (FontFamily)FindResource("TipFont");
                ChipDgpuVal.FontSize = 12.5;
                ChipDgpuVal.Text = LanguageManager.Translate("⚠️ Chưa cài Driver");
                ChipDgpuVal.ToolTip = LanguageManager.Translate("⚠️ Chưa cài Driver (Chạy driver cơ bản Windows)");
                ChipDgpuBar.Value = 0;
                SetLiveLine(ChipDgpuLive, "Đang chạy driver hiển thị cơ bản của Windows");
            }
            else if (isPowerSaving)
            {
                ChipDgpuVal.FontFamily = (FontFamily)FindResource("TipFont");
                ChipDgpuVal.FontSize = 13;
                ChipDgpuVal.Text = LanguageManager.Translate("💤 Đang ngủ (Tiết kiệm pin)");
                ChipDgpuVal.ToolTip = gd != null && !string.IsNullOrEmpty(gd.StatusText) ? LanguageManager.Translate(gd.StatusText) : null;
                ChipDgpuBar.Value = 0;

                // The last-known temperature is put in front of the sleep line only when the probe
                // is discrete, has a last-known value and is itself marked asleep.
                var probe = App.Sensors.GetGpuTileTemperature();
                SetLiveLine(ChipDgpuLive, probe.Discrete && probe.HasLastKnown && probe.Asleep
                    ? (probe.Text + " • Ngắt điện (D3 Cold) • tự bật khi cần")
                    : "Ngắt điện (D3 Cold) • tự bật khi cần");
            }
            else
            {
                // ClearValue restores the styled or inherited font, undoing the status-branch
                // override once the card is active again.
                ChipDgpuVal.ClearValue(TextBlock.FontFamilyProperty);
                ChipDgpuVal.ClearValue(TextBlock.FontSizeProperty);
                ChipDgpuVal.ToolTip = null;
                ChipDgpuVal.Text = Math.Round(dLoad).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%";
                ChipDgpuBar.Value = dLoad;
                SetLiveLine(ChipDgpuLive, BuildGpuLiveText(gd, tempFirst: true));
            }
        }

        /// <summary>
        /// Runs on sensor service property changes, which may come from outside the UI thread, and
        /// queues a full UpdateGlance at Background priority. _gpuShutdown is checked before
        /// queuing and again inside the callback, because the window can close between the two.
        /// </summary>
        private void OnSensorsStateChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (_gpuShutdown) return;
            try
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try { if (IsLoaded && !_gpuShutdown) UpdateGlance(); }
                    catch (Exception ex) { Diag.Silent("MainWindow.OnSensorsStateChanged.UI", ex); }
                }), DispatcherPriority.Background);
            }
            catch (Exception ex) { Diag.Silent("MainWindow.OnSensorsStateChanged", ex); }
        }

        /// <summary>
        /// Builds one temperature probe for the first discrete adapter and one for the first other
        /// adapter. Both stay null when the collector is missing or empty, or when enumeration
        /// throws. The sensor service also pulls these probes through GpuProbeProvider.
        /// </summary>
        private void BuildGpuTempProbes(out GpuTempProbe? dProbe, out GpuTempProbe? iProbe)
        {
            dProbe = null;
            iProbe = null;
            try
            {
                var live = _gpuCollector?.Gpus;
                if (live == null) return;
                foreach (var gi in live.ToArray())
                {
                    var probe = new GpuTempProbe { Name = gi.Name ?? "", Vendor = gi.VendorName ?? "" };
                    // Uses the same validity window as BuildGpuLiveText; an out-of-range reading
                    // leaves Celsius unset.
                    if (gi.GpuTemperatureC.HasValue && gi.GpuTemperatureC.Value > 0 && gi.GpuTemperatureC.Value < HudCompactColW)
                    {
                        probe.Celsius = gi.GpuTemperatureC.Value;
                    }

                    if (gi.IsDedicatedGpu)
                    {
                        if (dProbe == null)
                        {
                            // Only the discrete probe gets the Asleep flag, using the same
                            // power-saving and idle-state test as the dual HUD.
                            probe.Asleep = gi.IsPowerSaving || string.Equals(gi.PowerStateDescription, "Idle / Telemetry Suspended", StringComparison.Ordinal);
                            dProbe = probe;
                        }
                    }
                    else
                    {
                        if (iProbe == null) iProbe = probe;
                    }
                }
            }
            catch (Exception ex) { Diag.Silent("MainWindow.BuildGpuTempProbes", ex); }
        }

        /// <summary>
        /// Refreshes every glance chip in one pass. An exception is logged as a warning, and chips
        /// not yet reached keep their previous values.
        /// </summary>
        private void UpdateGlance()
        {
            try
            {
                var sensors = App.Sensors;
                var snap = sensors.Latest ?? new SensorReading[0];
                var met = SystemMetricService.GetSnapshot();

                // CPU load prefers the metric service, then the sensor engine, and is otherwise
                // NaN, which shows as unknown with an empty bar.
                var cpuPct = met.CpuReady ? met.CpuLoadPercent : (sensors.EngineReady ? sensors.CpuLoad : double.NaN);
                ChipCpuVal.Text = MeasuredText.HudPercent(cpuPct);
                ChipCpuBar.Value = double.IsNaN(cpuPct) ? 0 : Math.Max(0, Math.Min(100, cpuPct));

                var freqGhz = met.CpuReady && met.CpuClockGhz > 0 ? met.CpuClockGhz : 0.0;
                // Without a metric clock, keeps the highest CPU clock sensor in MHz, skips bus
                // clocks and converts to GHz. Sensors at 3400 and 4200 MHz give 4.20 GHz.
                // Comparing against freqGhz * 1000 keeps the running maximum in MHz.
                if (freqGhz <= 0)
                {
                    foreach (var s in snap)
                    {
                        if (s.Kind == SensorKind.Clock && s.HardwareType == "Cpu" && s.Name != null &&
                            s.Name.IndexOf("Bus", StringComparison.OrdinalIgnoreCase) < 0 && s.Value > freqGhz * 1000)
                        {
                            freqGhz = s.Value / 1000.0;
                        }
                    }
                }
                ChipCpuSub.Text = freqGhz > 0 ? LanguageManager.T("ClockSpeed") + ": " + MeasuredText.UiNum(freqGhz, "0.00") + " GHz" : LanguageManager.T("ClockSpeed") + ": -- GHz";
                if (TxtFooterCpu != null) TxtFooterCpu.Text = freqGhz > 0 ? $"CPU: {MeasuredText.HudPercent(cpuPct)} · {MeasuredText.UiNum(freqGhz, "0.00")} GHz" : "CPU: " + MeasuredText.HudPercent(cpuPct);

                // dwLength must hold the struct size before GlobalMemoryStatusEx is called. If the
                // call fails or reports zero total memory, the RAM chip keeps its previous text.
                var ms = new Native.MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<Native.MEMORYSTATUSEX>() };
                if (Native.GlobalMemoryStatusEx(ref ms) && ms.ullTotalPhys > 0)
                {
                    double totalGb = ms.ullTotalPhys / (1024.0 * 1024.0 * 1024.0);
                    // Used memory is total minus available physical bytes in binary GB, so 16 GiB
                    // total with 6 GiB available shows "10.0 / 16.0 GB". The percentage comes
                    // straight from dwMemoryLoad.
                    double usedGb = (ms.ullTotalPhys - ms.ullAvailPhys) / (1024.0 * 1024.0 * 1024.0);
                    ChipRamVal.Text = ms.dwMemoryLoad.ToString() + "%";
                    ChipRamBar.Value = ms.dwMemoryLoad;
                    ChipRamSub.Text = usedGb.ToString("0.0") + " / " + totalGb.ToString("0.0") + " GB";
                }

                // Keeps the hottest CPU temperature sensor within range, skipping names that
                // TempScale treats as thresholds. This value feeds only RecordThermalEvents.
                SensorReading? tCpuSensor = null;
                foreach (var s in snap)
                {
                    if (s.Kind == SensorKind.Temperature &&
                        s.HardwareType == "Cpu" &&
                        s.Value > 0 &&
                        s.Value <= HudCompactColW && !SysInfoWpf.Controls.TempScale.IsThresholdName(s.Name) &&
                        (tCpuSensor == null || s.Value > tCpuSensor.Value))
                        tCpuSensor = s;
                }

                BuildGpuTempProbes(out var dProbe, out var iProbe);
                // The sensor service decides what the temperature chip shows. It receives the GPU
                // probes, the CPU load (-1 when unknown) and the clock (0 when metrics are not
                // ready).
                var disp = sensors.GetDisplayTemperature(dProbe, iProbe, double.IsNaN(cpuPct) ? -1 : cpuPct, met.CpuReady ? met.CpuClockGhz : 0);
                var cpu = disp.Cpu;
                var label = LanguageManager.Translate(disp.TempText);

                ChipTempVal.Text = label;
                ChipTempSub.Text = LanguageManager.Translate(disp.SourceLine);
                ChipTempSub.ToolTip = LanguageManager.Translate(string.IsNullOrEmpty(disp.Tooltip) ? disp.SourceLine : disp.Tooltip);
                ChipTempVal.ToolTip = ChipTempSub.ToolTip;
                SetLiveLine(ChipTempLive, disp.DetailLine);
                if (disp.Available)
                {
                    var v = disp.Celsius;
                    ChipTempVal.Foreground = SysInfoWpf.Controls.TempScale.BrushOf(v);
                    ChipTempBar.Value = Math.Max(0, Math.Min(100, v));
                    ChipTempBar.Foreground = SysInfoWpf.Controls.TempScale.BrushOf(v);
                    // When no raw CPU sensor qualified but the display logic derived a usable CPU
                    // temperature, a synthetic reading is built so thermal events still get a
                    // value.
                    if (tCpuSensor == null && cpu.Available && cpu.Tier != CpuTempTier.Unavailable)
                    {
                        tCpuSensor = new SensorReading { Kind = SensorKind.Temperature, HardwareType = "Cpu", Hardware = cpu.Source, Name = cpu.Detail, Value = cpu.Celsius };
                    }
                }
                else
                {
                    // Restores the styled foreground instead of keeping the last temperature
                    // colour.
                    ChipTempVal.ClearValue(TextBlock.ForegroundProperty);
                    ChipTempBar.Value = 0;
                }
                // The GPU chips, battery footer and HUD, thermal log and live refresh all run
                // after the temperature, inside the same try.
                UpdateGpuHud(met, snap, sensors);
                SetFooterBattery(BatteryService.Latest, sensors.BatteryText);

                UpdateBatteryHud(BatteryService.Latest);
                RecordThermalEvents(tCpuSensor);
                RefreshLive(false);
            }
            catch (Exception ex) { Diag.Log(nameof(MainWindow), "Warn", "Quick glance lỗi: " + ex.Message, ex); }
        }

        public void OpenGpuVramAutoMax()
        {
            GpuVramAutoMaxWindow.ConfirmAndRun(this);
        }

        // ===== GPU module ===================================================

        private void InitGpuModule()
        {
            try
            {
                // Binds the GPU page to the window itself. Calling UpdateGpuViewState here shows
                // the detecting message, because _gpuListReady is still false.
                GpuScroll.DataContext = this;
                UpdateGpuViewState();

                _gpuCollector = new GpuCollector();
                _gpuCollector.Enumerated += OnGpuEnumerated;
                _gpuCollector.AdaptersChanged += OnGpuAdaptersChanged;

                // Hooking Closed releases the collector and tab view models together with the
                // window.
                Closed += (s, e) => ShutdownGpuModule();

                // The sensor service pulls probes on demand through this callback, which returns
                // [discrete, integrated]; either entry may be null.
                App.Sensors.GpuProbeProvider = () =>
                {
                    BuildGpuTempProbes(out var d, out var i);
                    return new[] { d, i };
                };

                App.Sensors.PropertyChanged += OnSensorsStateChanged;

                // Start comes last so no event fires before every handler and the provider are
                // wired.
                _gpuCollector.Start();
            }
            catch (Exception ex)
            {
                // On failure the list is marked ready, so the empty panel shows the no-GPU message
                // instead of detecting text forever.
                _gpuListReady = true;
                UpdateGpuViewState();
                Diag.Log(nameof(MainWindow), "Warn", "Khởi tạo module GPU lỗi: " + Diag.Reason(ex), ex);
            }
        }

        private void OnGpuEnumerated(object? sender, EventArgs e)
        {
            // The collector event may arrive off the UI thread, so the rebuild is queued on the
            // dispatcher.
            try { Dispatcher.BeginInvoke(new Action(ApplyGpuList)); }
            catch (Exception ex) { Diag.Silent("MainWindow.Catch", ex); }
        }

        /// <summary>
        /// Full rebuild: every old tab is disposed and removed, then one tab is added per adapter,
        /// non-dedicated first. OrderBy is stable, so order within each group is kept. The ready
        /// flag is set even if the rebuild throws.
        /// </summary>
        private void ApplyGpuList()
        {
            if (_gpuShutdown || _gpuCollector == null) return;
            try
            {
                foreach (var old in GpuTabs) old.Dispose();
                GpuTabs.Clear();
                foreach (var g in _gpuCollector.Gpus.OrderBy(x => x.IsDedicatedGpu ? 1 : 0))
                    GpuTabs.Add(new GpuTabViewModel(g));
                if (GpuTabs.Count > 0) GpuTabControl.SelectedItem = GpuTabViewModel.PickDefault(GpuTabs);
            }
            catch (Exception ex)
            {
                Diag.Log(nameof(MainWindow), "Warn", "Nạp danh sách GPU lỗi: " + Diag.Reason(ex), ex);
            }
            _gpuListReady = true;
            UpdateGpuViewState();
            // The count text is updated only while the GPU page is showing.
            if (_page == "gpu") TxtCount.Text = GpuTabViewModel.CountText(GpuTabs.Count);
        }

        private void OnGpuDevicesChanged()
        {
            // Asks the collector to rescan; any change comes back through AdaptersChanged.
            try { _gpuCollector?.RefreshAdapters(); }
            catch (Exception ex) { Diag.Silent("MainWindow.OnGpuDevicesChanged", ex); }
        }

        private void OnGpuAdaptersChanged(object? sender, GpuAdaptersChangedEventArgs e)
        {
            try
            {
                _ = Dispatcher.BeginInvoke(new Action(() => ApplyGpuDelta(e)));
            }
            catch (Exception ex) { Diag.Silent("MainWindow.Catch", ex); }
        }

        /// <summary>
        /// Incremental hot-plug update. Removed and added adapters are matched to tabs by reference
        /// identity of the GpuInfo object, not by name.
        /// </summary>
        private void ApplyGpuDelta(GpuAdaptersChangedEventArgs e)
        {
            if (_gpuShutdown || _gpuCollector == null || e == null) return;
            try
            {
                var selected = GpuTabControl.SelectedItem as GpuTabViewModel;
                // Recorded before the delta so that a discrete GPU appearing for the first time
                // can be detected afterwards.
                var hadDiscrete = GpuTabs.Any(t => t.Gpu.IsDedicatedGpu);

                foreach (var gone in e.Removed)
                {
                    var tab = GpuTabs.FirstOrDefault(t => ReferenceEquals(t.Gpu, gone));
                    if (tab == null) continue;
                    GpuTabs.Remove(tab);
                    try { tab.Dispose(); } catch (Exception ex) { Diag.Silent("MainWindow.Catch", ex); }
                    // Removing the selected tab clears the selection, which forces a default pick
                    // below.
                    if (ReferenceEquals(tab, selected)) selected = null;
                }

                foreach (var add in e.Added)
                {
                    // Adapters that already have a tab are skipped, so duplicate Added entries do
                    // not create a second tab.
                    if (GpuTabs.Any(t => ReferenceEquals(t.Gpu, add))) continue;
                    int idx = GpuTabs.Count;
                    // Non-dedicated adapters go in before the first dedicated tab, keeping the
                    // integrated-first order of ApplyGpuList; dedicated ones are appended. Adding
                    // an iGPU to [iGPU, dGPU] inserts it at index 1.
                    if (!add.IsDedicatedGpu)
                    {
                        for (int i = 0; i < GpuTabs.Count; i++)
                        {
                            if (GpuTabs[i].Gpu.IsDedicatedGpu) { idx = i; break; }
                        }
                    }
                    GpuTabs.Insert(idx, new GpuTabViewModel(add));
                }

                // The default tab is picked again when the selection was lost or when a discrete
                // GPU newly appeared.
                bool freshDgpu = !hadDiscrete && GpuTabs.Any(t => t.Gpu.IsDedicatedGpu);
                if (GpuTabs.Count > 0 && (selected == null || GpuTabControl.SelectedIndex < 0 || freshDgpu))
                    GpuTabControl.SelectedItem = GpuTabViewModel.PickDefault(GpuTabs);
            }
            catch (Exception ex)
            {
                Diag.Log(nameof(MainWindow), "Warn", "Cập nhật tab GPU khi cắm/rút lỗi: " + Diag.Reason(ex), ex);
            }
            _gpuListReady = true;
            UpdateGpuViewState();
            if (_page == "gpu") TxtCount.Text = GpuTabViewModel.CountText(GpuTabs.Count);
        }

        private void UpdateGpuViewState()
        {
            // Switches between the tab control and the empty message. The message reads as
            // detecting until a list or delta has been applied or init has failed.
            bool hasTabs = GpuTabs.Count > 0;
            GpuTabControl.Visibility = hasTabs ? Visibility.Visible : Visibility.Collapsed;
            GpuEmpty.Visibility = hasTabs ? Visibility.Collapsed : Visibility.Visible;
            GpuEmpty.Text = LanguageManager.Translate(_gpuListReady
                ? "Không phát hiện card đồ họa vật lý nào (đã bỏ qua card ảo / Microsoft Basic Render)."
                : "Đang nhận diện card đồ họa...");
            GpuSelector.Visibility = hasTabs ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ShowGpuView(bool on)
        {
            // Hiding only collapses the GPU scroll. Showing also hides the info card and glance
            // panel and refreshes the count.
            GpuScroll.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            if (!on) return;
            InfoCard.Visibility = Visibility.Collapsed;
            GlancePanel.Visibility = Visibility.Collapsed;
            UpdateGpuViewState();
            TxtCount.Text = GpuTabViewModel.CountText(GpuTabs.Count);
        }

        internal void ShutdownGpuModule()
        {
            // The flag is set first so that queued dispatcher callbacks return early. Each
            // unsubscribe and dispose has its own try, so one failure does not skip the rest.
            _gpuShutdown = true;
            try { App.Sensors.PropertyChanged -= OnSensorsStateChanged; App.Sensors.GpuProbeProvider = null; } catch (Exception ex) { Diag.Silent("MainWindow.Catch", ex); }
            try { if (_gpuCollector != null) _gpuCollector.Enumerated -= OnGpuEnumerated; } catch (Exception ex) { Diag.Silent("MainWindow.Catch", ex); }
            try { if (_gpuCollector != null) _gpuCollector.AdaptersChanged -= OnGpuAdaptersChanged; } catch (Exception ex) { Diag.Silent("MainWindow.Catch", ex); }
            foreach (var t in GpuTabs) { try { t.Dispose(); } catch (Exception ex) { Diag.Silent("MainWindow.Catch", ex); } }
            try { if (_gpuCollector != null) _gpuCollector.Dispose(); } catch (Exception ex) { Diag.Silent("MainWindow.Catch", ex); }
        }

        // ===== Storage module view ==========================================

        private void ShowStorageView(bool on)
        {
            // The storage view replaces the info card. The glance panel comes back only if
            // ShouldShowGlance allows it, and BindStorage runs only when the view is shown.
            InfoCard.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
            StorageScroll.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            GlancePanel.Visibility = on ? Visibility.Collapsed : (ShouldShowGlance() ? Visibility.Visible : Visibility.Collapsed);
            if (on) BindStorage();
        }
    }
}
