using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SysInfoWpf.Controls;

namespace SysInfoWpf.Services
{
    /// <summary>
    /// Đọc nhiệt độ CPU THẬT, từ nhiều nguồn theo thứ tự ưu tiên:
    ///   1. LibreHardwareMonitorLib (LHM) — nhiều sensor nhất, cảm biến package/die riêng rẽ.
    ///   2. Dell WMI (DCIM_NumericSensor / DellSmbios_Sensor / Dell_TemperatureSensor) — zone nhiệt CPU kèm firmware Dell.
    ///   3. Windows Thermal Counter (Win32_PerfFormattedData_Counters_ThermalZoneInformation).
    ///   4. WMI MSAcpi_ThermalZoneTemperature — chuẩn ACPI, có sẵn ở hầu hết máy tính xách tay.
    ///   5. SoC / iGPU (Gpu Intel/AMD) — nhiệt iGPU dùng thay khi không có nguồn nào khác.
    ///   6. Không có — trả Available = false; UI hiển thị N/A.
    /// LHM chạy trên thread nền (app KHÔNG cần chạy bằng quyền Admin), đọc MSR sẽ cần quyền Admin.
    /// </summary>
    internal static class CpuThermal
    {
        // ════════ TjMax · PROCHOT · SENSOR ĐÃ ĐÓNG BĂNG ════════

        private static readonly bool _admin = Native.IsAdmin();
        public const int DefaultTjMax = 95;           // mặc định
        private const uint IA32_THERM_STATUS = 0x19C;
        private const uint IA32_TEMPERATURE_TARGET = 0x1A2;
        private const uint IA32_PACKAGE_THERM_STATUS = 0x1B1;

        // TjMax – đo một lần rồi cache
        private static volatile int _tjMax;
        private static volatile bool _tjMeasured;        // đã đo = sensor thật / MSR thật
        private static volatile bool _tjMsrTried;

        // PROCHOT / throttle – đọc MSR định kỳ trên thread nền (cần admin)
        private static Thread? _poll;
        private static volatile bool _prochot, _started, _readable;
        // cửa sổ (tick ms) lần probe WMI tiếp theo — throttle để không query liên tục
        private static long _nextWin, _nextAcpi, _nextDell, _nextDellWmi;
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // ghim thread đọc MSR vào một CPU
        [DllImport("kernel32.dll")]
        private static extern nint GetCurrentThread();

        [DllImport("kernel32.dll")]
        private static extern nuint SetThreadAffinityMask(nint hThread, nuint mask);

        /// <summary>Đọc TjMax: sensor có tên, MSR (Intel) hoặc Distance to TjMax. Cache sau lần đo đầu.</summary>
        public static bool TryReadTjMax(bool isIntel, SensorReading[]? snap, out int tjMax)
        {
            // A cached value is used only once something has actually been measured. DefaultTjMax
            // is never cached.
            if (_tjMeasured && Valid(_tjMax)) { tjMax = _tjMax; return true; }
            bool got = TjMaxFromNamedSensor(snap, out tjMax)
                || (isIntel && TjMaxFromMsr(out tjMax))          // AMD/SoC: bỏ qua MSR Intel
                || TjMaxFromDistance(snap, out tjMax);
            if (got) { _tjMax = tjMax; _tjMeasured = true; }
            return got;
        }

        private static bool TjMaxFromNamedSensor(SensorReading[]? snap, out int tjMax)
        {
            tjMax = 0;
            if (snap == null) return false;
            var s = snap.FirstOrDefault(x => x.Kind == SensorKind.Temperature && x.HardwareType == "Cpu"
                && x.Name.IndexOf("TjMax", StringComparison.OrdinalIgnoreCase) >= 0
                && x.Name.IndexOf("Distance", StringComparison.OrdinalIgnoreCase) < 0);
            if (s != null && Valid(s.Value)) { tjMax = (int)Math.Round(s.Value); return true; }
            return false;
        }

        private static bool TjMaxFromDistance(SensorReading[]? snap, out int tjMax)
        {
            tjMax = 0;
            if (snap == null) return false;
            // cảm biến "Core #N Distance to TjMax" (°C còn lại tới TjMax) + nhiệt "Core #N" = TjMax.
            foreach (var d in snap.Where(x => x.Kind == SensorKind.Temperature && x.HardwareType == "Cpu"
                && x.Name.IndexOf("Distance to TjMax", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                // This strips the suffix to find the matching temperature sensor. For example,
                // "Core #1 Distance to TjMax" becomes "Core #1".
                string coreName = Regex.Replace(d.Name, @"\s*Distance to TjMax.*$",
                    "", RegexOptions.IgnoreCase).Trim();
                // Matching on the same Hardware keeps a second CPU package from pairing its core
                // with this one's distance.
                var t = snap.FirstOrDefault(x => x.Kind == SensorKind.Temperature && x.HardwareType == "Cpu"
                    && x.Hardware == d.Hardware
                    && string.Equals(x.Name, coreName, StringComparison.OrdinalIgnoreCase));
                // The core temperature plus its remaining distance gives TjMax. For example, Core
                // #1 at 55 °C with 45 °C left gives 100. The sum must pass Valid (70..125),
                // otherwise the next distance sensor is tried.
                if (t != null && Valid(t.Value + d.Value)) { tjMax = (int)Math.Round(t.Value + d.Value); return true; }
            }
            return false;
        }

        /// <summary>IA32_TEMPERATURE_TARGET (MSR 0x1A2)[23:16] = TjMax. Yêu cầu admin + driver LHM.
        /// MSR đọc trong thread có Affinity = 1 CPU để nhất quán (CPU0).</summary>
        private static bool TjMaxFromMsr(out int tjMax)
        {
            tjMax = 0;
            if (!_admin) return false;                     // RDMSR cần quyền admin
            // The whole call can block the caller for up to about 7 s: 4 s waiting for LHM plus 3
            // s for the reader thread.
            if (!TurboFallback.WaitForLhm(4000)) return false;
            var read = TurboFallback.FindReadMsr();
            if (read == null) return false;
            int val = 0;
            // The read runs on its own thread so that pinning to CPU0 changes only that thread's
            // affinity, not the caller's. Bits 23:16 hold TjMax. For example, 0x00640000 gives
            // 0x64 = 100.
            var t = new Thread(() => {
                try { SetThreadAffinityMask(GetCurrentThread(), 1); // ghim CPU0 cho ổn định
                    // IA32_TEMPERATURE_TARGET (0x1A2)[23:16] = TjMax
                    if (read.Invoke(IA32_TEMPERATURE_TARGET, out uint tcc, out _))
                        val = (int)((tcc >> 16) & 0xFF);
                } catch (Exception ex) { Diag.Silent("Đọc MSR 0x1A2 (TjMax)", ex); }
            }) { IsBackground = true, Name = "TjMaxReader" };
            t.Start();
            // After 3 s the method gives up. A value the thread writes later is ignored. A zero or
            // out-of-range value (outside 70..125) also counts as failure.
            if (t.Join(3000) && Valid(val)) { tjMax = val; return true; }
            return false;
        }
        /// <summary>
        /// This is the accepted TjMax range in °C. Sensor or MSR readings outside 70..125 are
        /// treated as not measured.
        /// </summary>
        private static bool Valid(double c) => c >= 70 && c <= 125;

        /// <summary>TjMax đo: sensor có tên / Distance to TjMax; MSR đọc ở nền (không bắt người gọi chờ).</summary>
        private static int ResolveTjMax(SensorReading[]? snap, out bool measured)
        {
            if (_tjMeasured) { measured = true; return _tjMax; }
            if (TjMaxFromNamedSensor(snap, out int a) || TjMaxFromDistance(snap, out a))
            { _tjMax = a; _tjMeasured = true; measured = true; return a; }
            // The MSR attempt is made at most once per process, and only with admin rights and an
            // Intel CPU in the snapshot. A failed attempt is never retried.
            if (!_tjMsrTried && _admin && snap != null
                && snap.Any(x => x.HardwareType == "Cpu" && x.Hardware != null
                    && x.Hardware.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                _tjMsrTried = true;
                // The MSR path runs in the background because it can block for seconds. Until it
                // succeeds, this method keeps returning DefaultTjMax with measured = false.
                _ = Task.Run(() => {
                    try { if (TjMaxFromMsr(out int m)) { _tjMax = m; _tjMeasured = true; } }
                    catch (Exception ex) { Diag.Silent("TjMax qua MSR (nền)", ex); }
                });
            }
            measured = false; return DefaultTjMax;
        }

        // Cảm biến throttle theo LHM = mức hiện tại (Level/Factor/Control), không phải cờ sự kiện;
        // PROCHOT bit trong MSR là cờ sự kiện đáng tin nhất.
        private static bool IsThrottleName(string? n)
            => !string.IsNullOrEmpty(n) && (n.IndexOf("Throttl", StringComparison.OrdinalIgnoreCase) >= 0
                                            || n.IndexOf("PROCHOT", StringComparison.OrdinalIgnoreCase) >= 0);

        private static double CoreMaxOf(SensorReading[]? snap)
        {
            if (snap == null) return double.NaN;
            var cpu = snap.Where(x => x.Kind == SensorKind.Temperature && x.HardwareType == "Cpu"
                && !TempScale.IsThresholdName(x.Name) && x.Value > 0 && x.Value <= 150).ToList();
            // If LHM has no CPU temperature, the code falls back to "Acpi" readings. These include
            // the native zones that AppendNativeReadings adds under that type.
            if (cpu.Count == 0)
                cpu = snap.Where(x => x.Kind == SensorKind.Temperature && x.HardwareType == "Acpi"
                    && x.Value > 0 && x.Value <= 150).ToList();   // không có nhiệt CPU từ LHM
            if (cpu.Count == 0) return double.NaN;
            // A "Core Max" sensor is preferred over the hottest individual reading when one
            // exists.
            var max = cpu.Where(x => x.Name.EndsWith("Core Max", StringComparison.OrdinalIgnoreCase)).ToList();
            return (max.Count > 0 ? max : cpu).Max(x => x.Value);
        }

        /// <summary>Trạng thái throttle: cảm biến throttle của LHM, cờ PROCHOT (MSR), Core Max so với TjMax.</summary>
        public static ThrottleStatus Current
        {
            get
            {
                var r = new ThrottleStatus { Ready = _admin };
                // Without admin rights, only Ready = false is returned. The PROCHOT poll thread is
                // not started.
                if (!_admin) return r;                     // RDMSR chỉ chạy thật với admin
                var s = App.Sensors;
                var snap = s.Latest ?? [];
                var aux = s.AuxSensors ?? [];
                EnsurePoll();
                r.TjMax = ResolveTjMax(snap, out var measured);
                r.TjMaxMeasured = measured;
                r.CoreMax = CoreMaxOf(snap);
                var why = new List<string>();
                // Chỉ xét cảm biến throttle của CPU dạng Factor / Level / Control có giá trị > 0.
                foreach (var a in aux)
                {
                    if (a.HardwareType != "Cpu" || !IsThrottleName(a.Name)) continue;
                    // Throttle sensors of any other type, such as temperatures or clocks, are
                    // skipped. Only a positive level counts.
                    if (a.Type is not ("Factor" or "Level" or "Control")) continue;
                    if (a.Value > 0) { why.Add(a.Name + " = " + a.Value.ToString("F0", Inv)); r.HardwareFlag = true; }
                }
                // PROCHOT counts only after at least one MSR read has succeeded.
                if (_readable && _prochot) { why.Add("PROCHOT (MSR)"); r.HardwareFlag = true; }
                // Core Max at or above TjMax is reported as a trigger, but it does not set
                // HardwareFlag. If TjMax is still the 95 °C default, the comparison is against
                // that default.
                if (!double.IsNaN(r.CoreMax) && r.CoreMax >= r.TjMax)
                    why.Add($"Core Max {r.CoreMax.ToString("F1", Inv)} °C >= " + MeasuredText.TjMaxText(r.TjMax, r.TjMaxMeasured));
                r.Active = why.Count > 0;
                r.Trigger = string.Join(" | ", why);
                return r;
            }
        }

        /// <summary>Tương thích ngược: trạng thái throttle hiện tại.</summary>
        public static bool ProchotActive => Current.Active;
        /// <summary>
        /// This reflects admin rights only, not whether an MSR read has succeeded.
        /// </summary>
        public static bool ProchotReadable => _admin;

        private static void EnsurePoll()
        {
            if (_started) return; _started = true;
            _poll = new Thread(PollLoop) { IsBackground = true, Name = "ProchotPoll" }; _poll.Start();
        }
        // MSR rẻ nên đọc mỗi giây; MSR nào đọc lỗi thì bỏ MSR đó, dừng khi cả hai đều lỗi.
        private static void PollLoop()
        {
            try
            {
                if (!_admin || !TurboFallback.WaitForLhm(15000)) return;
                var read = TurboFallback.FindReadMsr();
                if (read == null) return;
                // The loop thread stays pinned to CPU0, so IA32_THERM_STATUS here reflects only
                // that core.
                SetThreadAffinityMask(GetCurrentThread(), 1);
                bool packageOk = true, coreOk = true;
                // An MSR that fails once is never read again. When both have failed the loop
                // exits, and _prochot is cleared below. _readable stays true once it has been set.
                while (packageOk || coreOk)
                {
                    bool pp = false;
                    if (packageOk)
                    {
                        // Bit 2 (mask 4) of the status MSR is taken as the PROCHOT flag. The
                        // package and core reads are ORed, so either one being set sets _prochot.
                        if (read(IA32_PACKAGE_THERM_STATUS, out uint pkg, out _)) pp = (pkg & 4u) != 0;
                        else packageOk = false;
                    }
                    if (coreOk)
                    {
                        if (read(IA32_THERM_STATUS, out uint core, out _)) pp |= (core & 4u) != 0;
                        else coreOk = false;
                    }
                    _prochot = pp;
                    if (packageOk || coreOk) _readable = true;
                    Thread.Sleep(1000);
                }
                _prochot = false;
            }
            catch (Exception ex) { _prochot = false; Diag.Silent("Đọc cờ PROCHOT qua MSR", ex); }
        }
        private static bool Has(SensorReading r, string s) => r.Name != null && r.Name.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>Ước tính nhiệt khi không có cảm biến LHM (không có quyền Admin / driver hỏng).</summary>
        public static double EstimateFromLoad(double cpuUsagePercent, double currentFreqGhz)
        {
            // For example, 50 % load at 4.0 GHz gives 42 + 22.5 + 5 = 69.5 °C. The result is
            // clamped to 30..100.
            double load = double.IsNaN(cpuUsagePercent) ? 0 : Math.Max(0, Math.Min(100, cpuUsagePercent));
            double t = 42 + (load * 0.45) + (currentFreqGhz > 3.5 ? 5 : 0);
            return Math.Max(30, Math.Min(100, t));
        }

        /// <summary>Ước tính dựa trên công suất package (W) + tải — hữu ích khi chỉ có cảm biến công suất.</summary>
        public static double EstimateFromPower(double cpuPackageWatts, double cpuUsagePercent)
        {
            double watt = double.IsNaN(cpuPackageWatts) ? 0 : Math.Max(0, Math.Min(400, cpuPackageWatts));
            double load = double.IsNaN(cpuUsagePercent) ? 0 : Math.Max(0, Math.Min(100, cpuUsagePercent));
            // For example, 25 W at 40 % load gives 40 + 10 + 10 = 60 °C. 400 W at 100 % would give
            // 225, which is clamped to 100.
            double t = 40 + watt * 0.4 + load * 0.25;
            return Math.Max(30, Math.Min(100, t));
        }

        /// <summary>
        /// Ưu tiên công suất CPU Package trong LHM; nếu không có thì lấy cảm biến công suất CPU lớn nhất
        /// (bỏ Graphics / Memory / DRAM nếu còn cảm biến khác).
        /// </summary>
        public static bool TryGetCpuPackagePower(SensorReading[]? snap, out double watts)
        {
            watts = 0;
            if (snap == null) return false;
            var power = snap.Where(x => x.Kind == SensorKind.Power && x.HardwareType == "Cpu"
                && x.Value > 0 && x.Value < 1000 && !double.IsNaN(x.Value)).ToList();
            if (power.Count == 0) return false;
            // If several sensors mention Package, the largest one is used.
            var pkg = power.Where(x => Has(x, "Package")).ToList();
            if (pkg.Count > 0) { watts = pkg.Max(x => x.Value); return true; }
            var coreOnly = power.Where(x => !Has(x, "Graphics") && !Has(x, "Memory") && !Has(x, "DRAM")).ToList();
            watts = (coreOnly.Count > 0 ? coreOnly : power).Max(x => x.Value);
            return watts > 0;
        }

        // ════════ CHUỖI NGUỒN POLLING (class chạy nền) ════════
        // Thứ tự thử: LHM → Dell WMI → Windows Thermal Counter → ACPI → SoC/iGPU.
        private static readonly SensorReading[] NoSnap = [];
        private static readonly ZoneRead[] NoZones = Array.Empty<ZoneRead>();
        /// <summary>
        /// This matches names such as "Core #0", "CPU Core #3", "P-Core #2" and "E-Core #7".
        /// </summary>
        private static readonly Regex RxCore =
            new(@"^(CPU\s+)?([PE]-)?Core\s*#\s*\d+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);
        private static readonly Regex RxNotCpuZone = new(@"BAT|SKN|SKIN|CHG|CHRG|CHARG|AMB|AMBIENT|PCH|SSD|NVM|WIFI|WLAN|MEM|DIMM|VRM|CHASSIS|CASE|FAN",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly string[] DellWmiClasses = ["DellSmbios_Sensor", "Dell_TemperatureSensor"];
        private static readonly string[] DellWmiValueProps = ["CurrentReading", "CurrentValue", "CurrentTemperature", "Temperature", "Reading", "Value"];
        private static readonly string[] DellWmiNameProps = ["ElementName", "SensorName", "Name", "Description", "InstanceName"];
        /// <summary>
        /// These arrays are always replaced as a whole and never changed in place, so readers see a
        /// complete set.
        /// </summary>
        private static volatile ZoneRead[] _zWin = NoZones, _zAcpi = NoZones, _zDell = NoZones, _zDellWmi = NoZones;
        private static readonly object _tl = new();
        private static long _startTick;
        private static int _tpStarted;
        private static CpuTempResult? _lastGood;
        private static long _lastGoodTick;

        private sealed class ZoneRead
        {
            public readonly string Name; public readonly double C;
            public ZoneRead(string n, double c) { Name = n; C = c; }
        }
        private static readonly Dictionary<string, ThermalZoneGuard.Track> _track =
            new(StringComparer.OrdinalIgnoreCase);
        private static volatile string _frozenNote = "";
        private static readonly object _trackLock = new();
        public static string FrozenNote => _frozenNote;

        /// <summary>
        /// Lọc zone nhiệt bị đóng băng (giá trị không đổi theo tải) qua ThermalZoneGuard.
        /// Zone bị loại được báo qua FrozenNote.
        /// </summary>
        private static ZoneRead[] FilterFrozen(string prefix, List<ZoneRead> l)
        {
            // An empty input returns early and leaves _frozenNote unchanged.
            if (l == null || l.Count == 0) return NoZones;
            // tải CPU hiện tại để ThermalZoneGuard đối chiếu
            double load = 0;
            try { load = App.Sensors?.CpuLoad ?? 0; } catch (Exception ex) { Diag.Silent("CpuThermal.FilterFrozen.Load", ex); }
            var keep = new List<ZoneRead>();
            lock (_trackLock)
            {
                foreach (var z in l)
                    if (ThermalZoneGuard.Accept(_track, prefix + "|" + z.Name, z.C, load)) keep.Add(z);
                // The note is rebuilt from every tracked key, not just this prefix, so each call
                // reports frozen zones from both sources. Keys without the "ACPI|" prefix are
                // labelled as Windows Thermal Counter.
                var frozen = _track.Where(kv => kv.Value.Frozen)
                    .Select(kv => ($"{(kv.Key.StartsWith("ACPI|", StringComparison.OrdinalIgnoreCase) ? "ACPI ThermalZone" : "Windows Thermal Counter")} {kv.Key[(kv.Key.IndexOf('|') + 1)..]} {kv.Value.Why}")).Distinct().ToList();
                var note = frozen.Count > 0 ? string.Join("; ", frozen) : "";
                _frozenNote = note;
            }
            return keep.Count > 0 ? keep.ToArray() : NoZones;
        }

        public static bool IsVbsHvciActive
        {
            get
            {
                // −1 means not read yet. The registry is read once per process and the answer is
                // cached as 0 or 1.
                if (_hvci >= 0) return _hvci == 1;
                bool on = false;
                try
                {
                    using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control" +
                                                                      @"\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity");
                    var v = k?.GetValue("Enabled");
                    // HVCI enabled, or VBS enabled as a fallback, both count as active.
                    if (v != null && Convert.ToInt32(v, Inv) == 1) on = true;
                    if (!on)
                    {
                        using var d = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control" +
                                                                      @"\DeviceGuard");
                        var e = d?.GetValue("EnableVirtualizationBasedSecurity");
                        if (e != null && Convert.ToInt32(e, Inv) == 1) on = true;
                    }
                }
                catch (Exception ex) { Diag.Silent("Kiểm tra VBS / HVCI", ex); }
                _hvci = on ? 1 : 0;
                return on;
            }
        }

        private static int _hvci = -1;

        /// <summary>Bổ sung cảm biến nhiệt Windows-nguyên-thủy để UI, cảnh báo, log và burn-in đọc cùng nguồn.</summary>
        internal static void AppendNativeReadings(List<SensorReading> list)
        {
            EnsureThermalPoll();
            int n = 0;
            // Keys are numbered by position, so a key follows whichever zone sits at that index in
            // the latest poll.
            foreach (var z in _zAcpi) { n++; list.Add(new SensorReading { Kind = SensorKind.Temperature, Hardware = "ACPI", HardwareType = "Acpi", Name = "ACPI ThermalZone " + n, Value = z.C, Key = "T|ACPI|" + n }); }
            n = 0;
            foreach (var z in _zWin) { n++; list.Add(new SensorReading { Kind = SensorKind.Temperature, Hardware = "Windows Thermal Counter", HardwareType = "Acpi", Name = "Thermal Counter " + (z.Name.Length > 0 ? z.Name : n.ToString(Inv)), Value = z.C, Key = "T|WinTZ|" + n }); }
            n = 0;
            foreach (var z in CpuZonesOnly(_zDell)) { n++; list.Add(new SensorReading { Kind = SensorKind.Temperature, Hardware = "Dell DCIM", HardwareType = "Acpi", Name = "Dell DCIM " + (z.Name.Length > 0 ? z.Name : n.ToString(Inv)), Value = z.C, Key = "T|DCIM|" + n }); }
            n = 0;
            foreach (var z in CpuZonesOnly(_zDellWmi)) { n++; list.Add(new SensorReading { Kind = SensorKind.Temperature, Hardware = "Dell BIOS WMI", HardwareType = "Acpi", Name = "Dell WMI " + (z.Name.Length > 0 ? z.Name : n.ToString(Inv)), Value = z.C, Key = "T|DellWmi|" + n }); }
        }

        public static CpuTempResult GetTemperature()
        {
            EnsureThermalPoll();
            var snap = App.Sensors.Latest ?? NoSnap;
            // The fallback order is fixed here. Tier does not follow it: Dell returns Tier 3 but
            // is tried before the Windows counter, which returns Tier 2.
            var result = FromLhm(snap) ?? FromDell() ?? FromWindowsCounter() ?? FromAcpi() ?? FromSocIgpu(snap);
            long now = Environment.TickCount64;
            lock (_tl)
            {
                if (result != null) { _lastGood = result; _lastGoodTick = now; return result; }
                // The last good result is reused for up to 10 s, so a short gap in every source
                // does not show N/A.
                if (_lastGood != null && now - _lastGoodTick < 10000) return _lastGood;
            }
            // Probing stays true for the first 8 s after the poll starts, or while the sensor
            // engine is not ready.
            return new CpuTempResult
            { Probing = (now - _startTick < 8000) || !App.Sensors.EngineReady };
        }

        /// <summary>Tìm nhiệt CPU trong snapshot của LHM (đã chạy trên thread nền).</summary>
        private static CpuTempResult? FromLhm(SensorReading[] snap)
        {
            // Readings whose Hardware is "Windows" are excluded, along with threshold sensors and
            // values outside 0..150 °C.
            var all = snap.Where(x => x.Kind == SensorKind.Temperature && x.HardwareType == "Cpu"
                && x.Hardware != "Windows" && !TempScale.IsThresholdName(x.Name) && x.Value > 0 && x.Value <= 150).ToList();
            if (all.Count == 0) return null;

            double val; string detail;
            // The pick order is Package, then Core Max, then Tctl/Tdie, then the average of
            // per-core sensors, then the hottest remaining reading.
            var pick = all.FirstOrDefault(x => Has(x, "Package"));
            if (pick != null) { val = pick.Value; detail = "LHM Package"; }
            else if ((pick = all.FirstOrDefault(x => x.Name.EndsWith("Core Max", StringComparison.OrdinalIgnoreCase))) != null)
            { val = pick.Value; detail = "LHM Core Max"; }
            else if ((pick = all.FirstOrDefault(x => Has(x, "Tctl") || Has(x, "Tdie"))) != null)
            { val = pick.Value; detail = "LHM " + pick.Name; }
            else
            {
                // Không có Package / Core Max / Tctl: lấy trung bình các nhân Core #N
                var cores = all.Where(x => RxCore.IsMatch(x.Name ?? "")).ToList();
                if (cores.Count > 0)
                {
                    // Per-core values are averaged, not maxed. For example, 60 and 70 give 65.
                    val = cores.Average(x => x.Value);
                    detail = "LHM trung bình " + cores.Count + " nhân";
                }
                else
                {
                    pick = all.OrderByDescending(x => x.Value).First(); val = pick.Value; detail = "LHM " + pick.Name;
                }
            }
            return new CpuTempResult { Available = true, Celsius = val, Tier = 1, Source = "LHM", Detail = detail, SensorCount = all.Count };
        }

        private static CpuTempResult? FromWindowsCounter()
        {
            var z = _zWin;
            if (z.Length == 0) return null;
            var best = z.OrderByDescending(x => x.C).First();
            return new CpuTempResult { Available = true, Celsius = best.C, Tier = 2, Source = "Windows Thermal Counter", Detail = "Windows Native · Thermal Counter" + (best.Name.Length > 0 ? " (" + best.Name + ")" : "") };
        }
        private static CpuTempResult? FromDell()
        {
            if (TryPickCpuZone(_zDell, out var z))
                return new CpuTempResult { Available = true, Celsius = z.C, Tier = 3, Source = "Dell WMI", Detail = "Dell DCIM" + (z.Name.Length > 0 ? " · " + z.Name : "") };
            if (TryPickCpuZone(_zDellWmi, out var zw))
                return new CpuTempResult { Available = true, Celsius = zw.C, Tier = 3, Source = "Dell WMI", Detail = "Dell BIOS WMI" + (zw.Name.Length > 0 ? " · " + zw.Name : "") };
            return null;                 // không có zone CPU — không lấy TZ01/TZ00 ở đây
        }
        private static CpuTempResult? FromAcpi()
        {
            var z = _zAcpi;
            if (z.Length == 0) return null;
            if (TryPickCpuZone(z, out var named))
                return new CpuTempResult { Available = true, Celsius = named.C, Tier = 3, Source = "ACPI Zone", Detail = "ACPI Thermal Zone" + (named.Name.Length > 0 ? " · " + named.Name : "") };

            // có zone cụ thể không phải CPU (PCH, BAT, SKN…) → ACPI không phải CPU package hợp lệ.
            var cpuish = z.Where(x => !RxNotCpuZone.IsMatch(x.Name ?? "")).ToArray();
            if (cpuish.Length == 0) return null;
            var best = cpuish.OrderByDescending(x => x.C).First();
            return new CpuTempResult { Available = true, Celsius = best.C, Tier = 3, Source = "ACPI Zone", Detail = "ACPI Thermal Zone" + (best.Name.Length > 0 ? " · " + best.Name : "") };
        }

        /// <summary>
        /// True khi Dell DCIM / BIOS WMI có zone nhiệt CPU.
        /// </summary>
        public static bool HasDellCpuTemperature
        {
            get
            {
                EnsureThermalPoll();
                return TryPickCpuZone(_zDell, out _) || TryPickCpuZone(_zDellWmi, out _);
            }
        }

        /// <summary>Chỉ các zone CPU; không trả zone board/model khi cảm biến có tên cụ thể.</summary>
        private static ZoneRead[] CpuZonesOnly(ZoneRead[] zones)
        {
            if (zones == null || zones.Length == 0) return NoZones;
            var cpu = zones.Where(x => IsCpuZoneName(x.Name)).ToArray();
            if (cpu.Length > 0) return cpu;
            // When no zone has a name there is no way to tell them apart, so every zone is kept.
            if (zones.All(x => string.IsNullOrEmpty(x.Name))) return zones;   // WMI không đặt tên
            return NoZones;
        }

        /// <summary>Tên cảm biến có dấu hiệu SoC/CPU (CPU, Proc*, Core…).</summary>
        private static bool IsCpuZoneName(string? n)
            => !string.IsNullOrEmpty(n)
            && (n.IndexOf("CPU", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("Processor", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("Proc", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("Core", StringComparison.OrdinalIgnoreCase) >= 0);

        /// <summary>Chọn zone CPU: ưu tiên tên có CPU/Processor; không dùng TZ01/TZ00 generic.</summary>
        private static bool TryPickCpuZone(ZoneRead[] zones, out ZoneRead pick)
        {
            pick = null!;
            if (zones == null || zones.Length == 0) return false;
            var named = zones.Where(x => IsCpuZoneName(x.Name)).ToList();
            if (named.Count > 0) { pick = named.OrderByDescending(x => x.C).First(); return true; }
            // This follows the same rule as CpuZonesOnly: if all zones are unnamed, the hottest
            // one is taken as CPU.
            if (zones.All(x => string.IsNullOrEmpty(x.Name)))
            { pick = zones.OrderByDescending(x => x.C).First(); return true; }
            return false;
        }

        private static CpuTempResult? FromSocIgpu(SensorReading[] snap)
        {
            var gpu = snap.Where(x => x.Kind == SensorKind.Temperature && x.Value > 0 && x.Value <= 150
                && !TempScale.IsThresholdName(x.Name)
                && (x.HardwareType == "GpuIntel"
                    || (x.HardwareType == "GpuAmd" && x.Hardware != null
                        && x.Hardware.IndexOf("Graphics", StringComparison.OrdinalIgnoreCase) >= 0))).ToList();
            if (gpu.Count == 0) return null;
            var zone = gpu.FirstOrDefault(x => x.Name.IndexOf("Core", StringComparison.OrdinalIgnoreCase) >= 0)
                ?? gpu.OrderByDescending(x => x.Value).First();
            return new CpuTempResult { Available = true, Celsius = zone.Value, Tier = 4, Source = "SoC / iGPU", Detail = "SoC / iGPU · " + zone.Hardware };
        }

        /// <summary>Khởi động thread nền đọc zone WMI (Windows Thermal Counter / ACPI / Dell).</summary>
        private static void EnsureThermalPoll()
        {
            // Interlocked.Exchange guarantees only one ThermalPoll thread. _startTick sets the
            // start of the 8 s Probing window used by GetTemperature.
            if (Interlocked.Exchange(ref _tpStarted, 1) != 0) return;
            _startTick = Environment.TickCount64;
            new Thread(ThermalPollLoop) { IsBackground = true, Name = "ThermalPoll", Priority = ThreadPriority.BelowNormal }.Start();
        }

        /// <summary>
        /// Xét toàn bộ Win32 thermal counter, ACPI, Dell DCIM và Dell BIOS WMI, không phân biệt model/vendor.
        /// </summary>
        private static void ThermalPollLoop()
        {
            while (true)
            {
                try
                {
                    var snap = App.Sensors.Latest;          // LHM: thread nền, không chạm UI
                    // WMI is queried only while LHM yields no CPU temperature. While LHM does
                    // report, the zone arrays are emptied.
                    if (FromLhm(snap ?? NoSnap) == null) PollWmiOnce();        // WMI chỉ khi LHM không cho nhiệt
                    else { _zWin = NoZones; _zAcpi = NoZones; _zDell = NoZones; _zDellWmi = NoZones; }
                }
                catch (Exception ex) { Diag.Silent("ThermalPoll", ex); }
                Thread.Sleep(2000);
            }
        }
        private static void PollWmiOnce()
        {
            long now = Environment.TickCount64;
            if (now >= _nextWin)
            {
                var rows = Wmi.Query("Win32_PerfFormattedData_Counters_ThermalZoneInformation",
                                     @"root\cimv2", null, "Sensor", "*", true, 30);
                var l = new List<ZoneRead>();
                foreach (var r in rows)
                {
                    double k = r.D("Temperature");          // Kelvin, tùy build Windows
                    // The fallback is used only when Temperature is zero or missing.
                    // HighPrecisionTemperature is in tenths of Kelvin. For example, 3132 / 10 =
                    // 313.2 K, which is about 40.05 °C after the next line.
                    if (k <= 0) k = r.D("HighPrecisionTemperature") / 10.0;
                    double c = k - 273.15;
                    if (c > 0 && c < 150) l.Add(new ZoneRead(r.S("Name"), c));
                }
                _zWin = FilterFrozen("WinTZ", l);
                // An empty result pushes the next query out by 60 s. A non-empty result leaves
                // _nextWin in the past, so the query repeats on every 2 s pass.
                if (l.Count == 0) _nextWin = now + 60000;
            }
            if (now >= _nextAcpi)
            {
                var rows = Wmi.Query("MSAcpi_ThermalZoneTemperature", @"root\wmi", null,
                                     "Sensor", "*", true, 30);
                var l = new List<ZoneRead>();
                foreach (var r in rows)
                {
                    double raw = r.D("CurrentTemperature");   // phần mười Kelvin
                    // The raw value is in tenths of Kelvin. For example, 3232 gives (3232 − 2732)
                    // / 10 = 50.0 °C. The offset 2732 drops the 0.5 of 2731.5, so results sit up
                    // to 0.05 °C high.
                    double c = (raw - 2732.0) / 10.0;
                    if (c > 0 && c < 150)
                    {
                        string n = r.S("InstanceName"); int i = n.LastIndexOf('\\');
                        l.Add(new ZoneRead(i >= 0 ? n.Substring(i + 1) : n, c));
                    }
                }
                _zAcpi = FilterFrozen("ACPI", l);
                if (l.Count == 0) _nextAcpi = now + 60000;
            }
            // Dell DCIM WMI (SensorType 2 = Temperature); firmware Dell có thể expose nhiệt qua DCIM khi MSAcpi rỗng.
            if (now >= _nextDell)
            {
                var dcim = Wmi.Query("DCIM_NumericSensor", @"root\dcim\sysman", "SensorType = 2",
                                     "Sensor", "*", true, 30);
                if (dcim.Count == 0)
                    dcim = Wmi.Query("DCIM_NumericSensor", @"root\cimv2", "SensorType = 2",
                                     "Sensor", "*", true, 30);   // thử lại trong root\cimv2
                var l = new List<ZoneRead>();
                foreach (var r in dcim)
                {
                    // CurrentReading × 10^UnitModifier; BaseUnits 3 = °F, 4 = K
                    double v = r.D("CurrentReading") * Math.Pow(10, r.D("UnitModifier"));
                    long b = r.L("BaseUnits");
                    // This runs after the UnitModifier scaling. For example, CurrentReading 450
                    // with UnitModifier −1 is 45.0. With BaseUnits 3, a value of 104 becomes (104
                    // − 32) × 5 / 9 = 40 °C. Any other BaseUnits value is taken as °C.
                    if (b == 3) v = (v - 32) * 5.0 / 9.0; else if (b == 4) v -= 273.15;
                    if (v > 0 && v < 150)
                        l.Add(new ZoneRead(r.S("ElementName").Length > 0 ? r.S("ElementName") : r.S("Name"), v));
                }
                // Dell zones are stored without FilterFrozen. Only the Windows counter and ACPI
                // zones are checked for being stuck.
                _zDell = l.Count > 0 ? l.ToArray() : NoZones;
                if (l.Count == 0) _nextDell = now + 60000;
                else { _nextWin = Math.Max(_nextWin, now + 30000); _nextAcpi = Math.Max(_nextAcpi, now + 30000); }
            }
            if (now >= _nextDellWmi)
            {
                var l = new List<ZoneRead>();
                int nodes = 0;
                foreach (var cls in DellWmiClasses)
                {
                    var rows = Wmi.Query(cls, @"root\wmi", null, "Sensor", "*", true, 30);
                    nodes += rows.Count;
                    foreach (var r in rows)
                    {
                        double c = DellWmiCelsius(r);
                        if (c > 0 && c < 150) l.Add(new ZoneRead(DellWmiName(r), c));
                    }
                }
                _zDellWmi = l.Count > 0 ? l.ToArray() : NoZones;
                // The 5-minute backoff applies only when neither class returned any rows. Rows
                // with no usable temperature are still queried on every pass.
                if (nodes == 0) _nextDellWmi = now + 300000;
            }
        }

        /// <summary>Thử ngay các nguồn WMI bằng quyền hiện tại (không cần LibreHardwareMonitor).</summary>
        public static bool ForceUserModeProbe(out string source)
        {
            source = "";
            try
            {
                // Resetting every schedule forces all four WMI queries to run immediately.
                _nextWin = 0; _nextAcpi = 0; _nextDell = 0; _nextDellWmi = 0;
                PollWmiOnce();
                if (TryPickCpuZone(_zDell, out _)) { source = "Dell WMI (DCIM)"; return true; }
                if (TryPickCpuZone(_zDellWmi, out _)) { source = "Dell WMI (root\\wmi)"; return true; }
                // ACPI and the Windows counter succeed with any zone, while the Dell sources need
                // a CPU zone to be picked.
                if (_zAcpi.Length > 0) { source = "ACPI Zone"; return true; }
                if (_zWin.Length > 0) { source = "Windows Thermal Counter"; return true; }
            }
            catch (Exception ex) { Diag.Silent("CpuThermal.ForceUserModeProbe", ex); }
            return false;
        }

        private static double DellWmiCelsius(WmiObj r)
        {
            // Rows that carry a SensorType other than 2 are skipped, unless their name contains
            // "temp".
            if (r.Has("SensorType") && r.L("SensorType") != 2 && DellWmiName(r).IndexOf("temp", StringComparison.OrdinalIgnoreCase) < 0)
                return 0;
            foreach (var p in DellWmiValueProps)
            {
                if (!r.Has(p)) continue;                  // D() trả 0 khi thiếu thuộc tính — KHÔNG dùng làm cờ
                double v = r.D(p);
                // A zero or negative value moves on to the next property name instead of ending
                // the search.
                if (v <= 0) continue;
                if (r.Has("UnitModifier")) v *= Math.Pow(10, r.D("UnitModifier"));
                // A raw value above 1500 is read as tenths of Kelvin. For example, 3132 gives
                // (3132 − 2732) / 10 = 40.0 °C. Values from 201 to 1500 fall through to plain
                // Kelvin.
                if (v > 1500) return (v - 2732.0) / 10.0;   // phần mười Kelvin
                // A value from 201 to 1500 is read as Kelvin. For example, 313.15 gives 40.0 °C.
                // Anything at or below 200 is returned unchanged as °C.
                if (v > 200) return v - 273.15;             // Kelvin
                return v;                                   // °C
            }
            return 0;
        }

        private static string DellWmiName(WmiObj r)
        {
            foreach (var p in DellWmiNameProps)
            {
                var s = r.S(p);
                if (s.Length == 0) continue;
                int i = s.LastIndexOf('\\');
                // If the backslash is the last character, the whole string is kept so the name
                // does not become empty.
                return (i >= 0 && i < s.Length - 1) ? s.Substring(i + 1) : s;
            }
            return "";
        }
    }
}
