using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SysInfoWpf.Models;

namespace SysInfoWpf.Services
{
    /// <summary>
    /// Auto-detects and auto-REPAIRS a small set of well-understood,
    /// low-risk defects instead of only logging them:
    ///   • No real CPU temperature sensor (= the PawnIO kernel driver is
    ///     not working) -> re-register the driver service and reload the
    ///     sensor engine (DriverBootstrap.AutoFixAndReloadSensorsAsync),
    ///   • The sensor engine never came up -> reload it once,
    ///   • An enumerated disk whose SMART attributes never become
    ///     readable, even with 4 fallback tiers -> rescan the Storage
    ///     section once after a short settle time,
    ///   • Windows Management Instrumentation (WMI/CIM) faults -> detect
    ///     a burst of real errors -> CONSENT ONCE -> run winmgmt /
    ///     verifyrepository and, if inconsistent, winmgmt /salvagerepository
    ///     so WMI-backed inventory (owner, OS name, SMBIOS…) works again.
    /// Every attempt — success or only "action taken" — is appended to an
    /// in-memory list (shown in the Self-Heal page), recorded in the
    /// Reports log as "Tự sửa lỗi" / heal-*, and passed on to
    /// AppTelemetryService. The service is detect-and-fix-once with fixed
    /// timing checks: it never loops. A per-key "already tried this
    /// session" guard makes sure the same problem is only auto-fixed once
    /// per launch.
    /// </summary>
    public static class SelfHealService
    {
        // ---------------- history (shown in the Self-Heal page) -------
        public sealed class HealItem
        {
            public DateTime Time = DateTime.Now;
            public string Area = "";
            public string Problem = "";
            public string Action = "";
            public bool Fixed;
        }

        /// <summary>
        /// TryAdd is atomic, so among concurrent callers exactly one wins a key. The byte value is
        /// unused.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte> Tried =
            new(StringComparer.Ordinal);
        private static readonly ConcurrentQueue<HealItem> History = new();
        private static int _wmiErrors;
        private static readonly SemaphoreSlim Gate = new(1, 1);
        /// <summary>
        /// Started by the static initializer, so the 25 s and 60 s thresholds count from the first
        /// use of this type, not from process start.
        /// </summary>
        private static readonly Stopwatch Uptime = Stopwatch.StartNew();

        /// <summary>Raised (from a background thread) every time the
        /// service records a repair attempt.</summary>
        public static event Action<HealItem>? Healed;

        /// <summary>Snapshot of the attempts made this session, for
        /// display.</summary>
        public static IReadOnlyList<HealItem> Recent => History.ToArray();

        /// <summary>Called (any thread) when a WMI query throws. The
        /// check decides when the error count is high enough to
        /// auto-repair.</summary>
        public static void NoteWmiError() => Interlocked.Increment(ref _wmiErrors);

        /// <summary>Asks the user before any change that replaces a
        /// definition file (winmgmt /salvagerepository). Returns true to
        /// proceed. Supplied by the shell; when null, that one step is
        /// skipped and only the non-destructive verify runs.</summary>
        public static Func<string, string, Task<bool>>? AskConsent { get; set; }

        /// <summary>True exactly once per <paramref name="key"/> per
        /// session — repeated failures of the SAME thing never loop-fix.</summary>
        private static bool TryOnce(string key) => Tried.TryAdd(key, 0);

        public static void Record(string area, string problem, string action, bool fixedOk)
        {
            var item = new HealItem { Area = area ?? "other", Problem = problem ?? "", Action = action ?? "", Fixed = fixedOk };
            History.Enqueue(item);
            while (History.Count > 50) History.TryDequeue(out _);
            // Logging, telemetry and the event each sit in their own try, so a failure in one
            // never stops the others.
            try
            {
                // string.GetHashCode is randomized per process in .NET, so this event key is
                // stable only within one launch. The same problem text maps to one key for the
                // session.
                Diag.RecordEvent("heal-" + item.Area + "-" + Math.Abs((problem ?? "").GetHashCode()),
                    "Tự sửa lỗi", (fixedOk ? "Đã tự sửa: " : "Tự sửa chưa thành công: ") + problem + (string.IsNullOrEmpty(action) ? "" : " - " + action));
                Diag.Log("SelfHeal", fixedOk ? "Info" : "Warn", $"{problem} -> {action}{(fixedOk ? " (OK)" : " (chưa được)")}");
            }
            catch (Exception ex) { Diag.Silent("SelfHeal.Record", ex); }
            try { AppTelemetryService.ReportHeal(item.Area, item.Problem, item.Action, item.Fixed); }
            catch (Exception ex) { Diag.Silent("SelfHeal.Report", ex); }
            // Subscribers run on the caller's thread, usually a background one. UI handlers must
            // marshal to the dispatcher themselves.
            try { Healed?.Invoke(item); } catch (Exception ex) { Diag.Silent("SelfHeal.Event", ex); }
        }

        /// <summary>
        /// Health check. Cheap: reads already-collected data (drives,
        /// sensor list, WMI error count) and only acts on the defects
        /// above. Guarded so an in-flight check never re-enters.
        /// </summary>
        public static async Task RunChecksAsync(IReadOnlyList<DiskDriveInfo>? drives,
                                                Func<Task<IReadOnlyList<DiskDriveInfo>>>? rescanStorage)
        {
            // WaitAsync(0) never waits: if another check already holds the gate, this call returns
            // at once instead of queueing. The return must stay outside the try, because the
            // finally releases a gate only this call acquired.
            if (!await Gate.WaitAsync(0).ConfigureAwait(false)) return;
            try
            {
                bool admin = false;
                // If the privilege check throws, the app is treated as not elevated, and every
                // step that needs Administrator is skipped.
                try { admin = Native.IsAdmin(); } catch (Exception dbgEx) { Diag.Silent("SelfHealService.Catch", dbgEx); }

                // ---- 1. Kernel/PawnIO-dependent sensors missing -------------
                //  • CPU temp (PawnIO) missing -> restart the driver and reload
                //    the sensors after the first sweep (t > 25s).
                //  • The sensor engine never came up -> reload it once after
                //    60s. Once per key per session.
                var sensors = App.Sensors;
                try
                {
                    // TryOnce is the last condition, so the once-per-session key is spent only
                    // when every other condition holds. An earlier call before 25 s therefore does
                    // not use up the single attempt. The same ordering applies to the other checks
                    // below.
                    if (sensors != null && admin && DriverBootstrap.NeedsAutoFix(sensors)
                        && Uptime.Elapsed.TotalSeconds > 25 && TryOnce("sensor-cpu"))
                    {
                        var (ok, actions) = await DriverBootstrap.AutoFixAndReloadSensorsAsync().ConfigureAwait(false);
                        // Reported as fixed only when the tool succeeded and a CPU temperature
                        // sensor exists afterwards.
                        bool cpuOk = ok && sensors.HasCpuTemperatureSensor;
                        Record("sensor", "Không đọc được nhiệt độ CPU (driver cảm biến chưa hoạt động)",
                            "Khởi động lại driver PawnIO + nạp lại bộ đọc cảm biến" + (string.IsNullOrWhiteSpace(actions) ? "" : ": " + Short(actions)), cpuOk);
                    }
                }
                catch (Exception ex) { Diag.Silent("SelfHeal.Sensor", ex); }
                try
                {
                    if (sensors != null && !sensors.EngineReady && Uptime.Elapsed.TotalSeconds > 60
                        && TryOnce("sensor-engine"))
                    {
                        await sensors.ReloadSensorsAsync(12000).ConfigureAwait(false);
                        Record("sensor", "Bộ đọc cảm biến (LibreHardwareMonitor) không khởi động sau 60 giây",
                            "Nạp lại bộ đọc cảm biến", sensors.EngineReady);
                    }
                }
                catch (Exception ex) { Diag.Silent("SelfHeal.Engine", ex); }

                // ---- 2. WMI is throwing a real burst of errors ---------
                try
                {
                    int werr = Volatile.Read(ref _wmiErrors);
                    // The counter accumulates from startup, so six errors spread over a long
                    // session also trigger a repair. After the "wmi" key is spent, later bursts
                    // are only counted and never repaired again.
                    if (werr >= 6 && TryOnce("wmi"))
                    {
                        var (ok, actions) = await RepairWmiAsync(admin).ConfigureAwait(false);
                        Record("wmi", $"{werr} lỗi khi đọc thông tin Windows (WMI)", actions, ok);
                        // Reset after the attempt so the next check does not read the same burst.
                        Interlocked.Exchange(ref _wmiErrors, 0);
                    }
                }
                catch (Exception ex) { Diag.Silent("SelfHeal.Wmi", ex); }

                // ---- 3. A disk never produced ANY S.M.A.R.T data -------
                try
                {
                    var bad = BadDrives(drives);
                    if (bad.Count > 0 && rescanStorage != null && TryOnce("storage"))
                    {
                        // Names at most the first three models to keep the log line short.
                        string names = string.Join(", ", bad.Select(d => d.Model).Take(3));
                        // Without elevation no rescan is attempted, only guidance is recorded, and
                        // the "storage" key is still spent for this launch.
                        if (!admin)
                        {
                            Record("storage", $"Không đọc được S.M.A.R.T / nhiệt độ: {names}",
                                "App không chạy bằng quyền Administrator - bấm nút 'Khởi động lại với quyền Admin' ở banner trên cùng (ElevationService)",
                                false);
                        }
                        else
                        {
                            // One polite retry after the rest of the start-up burst settles.
                            await Task.Delay(5000).ConfigureAwait(false);
                            var again = BadDrives(await rescanStorage().ConfigureAwait(false));
                            Record("storage", $"Không đọc được S.M.A.R.T / nhiệt độ: {names}",
                                "Chờ 5 giây rồi quét lại riêng mục Ổ cứng (đủ 4 tầng: NVMe / Intel RST / SMART IOCTL / Windows)" +
                                (again.Count > 0 ? $"; còn {again.Count} ổ: " + string.Join(", ", again.Select(d => d.SmartUnavailableReason).Where(r => !string.IsNullOrEmpty(r)).Distinct().Take(2)) : ""),
                                again.Count < bad.Count);
                        }
                    }
                }
                catch (Exception ex) { Diag.Silent("SelfHeal.Storage", ex); }
            }
            finally { Gate.Release(); }
        }

        /// <summary>
        /// A drive is bad only when it is NVMe or SATA, not on a USB bus, and has no ATA
        /// attributes, no NVMe attributes, no temperature and no health value. A null list or null
        /// entries yield no bad drives.
        /// </summary>
        private static List<DiskDriveInfo> BadDrives(IReadOnlyList<DiskDriveInfo>? drives)
        {
            var r = new List<DiskDriveInfo>();
            if (drives == null) return r;
            foreach (var d in drives)
            {
                if (d == null) continue;
                if (d.InterfaceKind != DiskInterfaceKind.NVMe && d.InterfaceKind != DiskInterfaceKind.SATA) continue;
                if ((d.BusType ?? "").IndexOf("USB", StringComparison.OrdinalIgnoreCase) >= 0) continue; // USB sticks legitimately lack SMART
                if (d.AtaAttributes.Count == 0 && d.NvmeAttributes.Count == 0
                    && !d.TemperatureC.HasValue && !d.HealthPercent.HasValue)
                    r.Add(d);
            }
            return r;
        }

        // ---------------- WMI repair (consent-gated, not a loop) ------

        private static async Task<(bool ok, string actions)> RepairWmiAsync(bool admin)
        {
            var verify = await Task.Run(() => RunTool(WinmgmtExe, "/verifyrepository", 60_000)).ConfigureAwait(false);
            // The output language follows the OS, so both the English and the Vietnamese wording
            // count as inconsistent.
            bool inconsistent = verify.IndexOf("inconsistent", StringComparison.OrdinalIgnoreCase) >= 0
                ? true
                : verify.IndexOf("không nhất quán", StringComparison.OrdinalIgnoreCase) >= 0;

            string action = "Kiểm tra kho WMI (winmgmt /verifyrepository): " +
                            (verify.Length == 0 ? "không chạy được" : (inconsistent ? "kho bị lỗi" : "kho bình thường"));

            // The salvage step runs only when the repository is inconsistent and the app is
            // elevated. The verify above runs in every case.
            if (inconsistent && admin)
            {
                // Copied to a local so a concurrent change to AskConsent cannot null it between
                // the check and the call.
                var ask = AskConsent;
                bool yes = false;
                if (ask != null)
                {
                    try
                    {
                        yes = await ask("Sửa bộ đọc thông tin Windows",
                            "Kho WMI của Windows (nơi app đọc thông tin phần cứng) đang bị lỗi nên một số thông số không đọc được.\n\n"
                          + "Cho phép app chạy công cụ sửa có sẵn của Windows (winmgmt /salvagerepository)?\n"
                          + "Công cụ này dựng lại kho từ dữ liệu còn tốt, không xóa dữ liệu cá nhân, mất khoảng 1 - 2 phút.")
                            .ConfigureAwait(false);
                    }
                    catch (Exception ex) { Diag.Silent("SelfHeal.AskConsent", ex); }
                }
                // A throwing or absent consent callback leaves yes false and counts as a refusal.
                // The destructive step then never runs.
                if (yes)
                {
                    string salv = await Task.Run(() => RunTool(WinmgmtExe, "/salvagerepository", 180_000)).ConfigureAwait(false);
                    action += "; người dùng đồng ý -> đã chạy sửa kho (winmgmt /salvagerepository)" + (salv.Length > 0 ? ": " + Short(salv) : "");
                }
                else
                {
                    action += "; người dùng chưa cho phép sửa kho";
                    // On refusal no re-probe is done, and the result is always not fixed.
                    return (false, action);
                }
            }
            else if (inconsistent) action += "; cần quyền Administrator để sửa kho";

            // Re-probe with the cheapest WMI query to report the outcome.
            bool ok;
            try { ok = Wmi.First("Win32_OperatingSystem", "root\\cimv2", null, "SelfHeal", "Caption") != null; }
            catch (Exception) { ok = false; }
            // When the repository was inconsistent but the app is not elevated, nothing was
            // repaired. The result is then false even if the probe query succeeds.
            return (ok && (!inconsistent || admin), action);
        }

        // ---------------- child-process helper -------------------------------

        private static string WinmgmtExe => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "wbem", "winmgmt.exe");

        /// <summary>
        /// Runs a console tool and returns its combined stdout and stderr. It returns "" when the
        /// process cannot start or throws, and the fixed timeout text after killing a process that
        /// overran timeoutMs.
        /// </summary>
        private static string RunTool(string exe, string args, int timeoutMs)
        {
            try
            {
                var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                using var p = Process.Start(psi);
                if (p == null) return "";
                // Both streams are drained asynchronously before WaitForExit, so a child that
                // fills a redirected pipe buffer cannot stall until the timeout.
                var ro = p.StandardOutput.ReadToEndAsync();
                var re = p.StandardError.ReadToEndAsync();
                if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch (Exception dbgEx) { Diag.Silent("SelfHealService.Catch", dbgEx); } return "quá thời gian"; }
                return (ro.Result + " " + re.Result).Trim();
            }
            catch (Exception ex) { Diag.Silent("SelfHeal.RunTool " + exe, ex); return ""; }
        }

        private static string Short(string s)
        {
            s = (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            // Newlines are flattened and output is capped at 160 characters. A 200-character text
            // becomes its first 160 characters plus "…".
            return s.Length <= 160 ? s : s.Substring(0, 160) + "…";
        }
    }

    // ==================================================================
    // SensorSanity — keeps hardware IDs / wild first-pass values out
    // of the UI and the (later) online-sync payloads.
    // ==================================================================

    public static class SensorSanity
    {
        /// <summary>
        /// True when a CPU power sensor named "CPU Memory" / "CPU DRAM"
        /// reads exactly 0 W, i.e. the value is not reported rather than
        /// genuinely zero.
        /// </summary>
        public static bool IsUnreportedRaplZero(SensorKind kind, string? hardwareType, string? name, double value)
        {
            return kind == SensorKind.Power
                && value == 0
                && string.Equals(hardwareType, "Cpu", StringComparison.OrdinalIgnoreCase)
                && (string.Equals(name, "CPU Memory", StringComparison.OrdinalIgnoreCase)
                 || string.Equals(name, "CPU DRAM", StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// True when a CPU power sensor reads 0 W while the app is not
        /// elevated and the sensor is not one of the unreported
        /// "CPU Memory" / "CPU DRAM" values: the reading most likely needs
        /// Administrator privileges, so the UI should say so.
        /// </summary>
        public static bool NeedsAdminForRaplZero(SensorKind kind, string? hardwareType, string? name, double value, bool isElevated)
        {
            // The unreported "CPU Memory" / "CPU DRAM" zeros are excluded, so those never get a
            // needs-admin badge.
            return !isElevated
                && kind == SensorKind.Power
                && value == 0
                && string.Equals(hardwareType, "Cpu", StringComparison.OrdinalIgnoreCase)
                && !IsUnreportedRaplZero(kind, hardwareType, name, value);
        }

        /// <summary>
        /// Normalizes fan names: strips a "Fan Speed Sensor:" /
        /// "Tachometer:" prefix, turns empty names into "Fan #N" (N = the
        /// fan's position) and numbers duplicate names "#1", "#2", ...
        /// </summary>
        public static List<string> FanDisplayNames(IReadOnlyList<string> raw)
        {
            // Output has the same length and order as the input. ["Fan Speed Sensor: CPU", "",
            // "cpu", "Pump"] becomes ["CPU #1", "Fan #2", "cpu #2", "Pump"].
            var stripped = raw
                .Select(n => System.Text.RegularExpressions.Regex.Replace(
                    (n ?? "").Trim(), @"^(Fan Speed Sensor|Tachometer)\s*:\s*", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim())
                .ToList();

            var meaningfulCounts = stripped
                .Where(n => n.Length > 0)
                .GroupBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

            var meaningfulIndices = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var displayNames = new List<string>(stripped.Count);

            for (int i = 0; i < stripped.Count; i++)
            {
                string fanName = stripped[i];
                if (fanName.Length == 0)
                {
                    // N is the fan's position in the list, not a count of unnamed fans.
                    displayNames.Add($"Fan #{i + 1}");
                    continue;
                }

                // Duplicates are matched case-insensitively, but each entry keeps its own casing
                // in the output.
                if (meaningfulCounts.TryGetValue(fanName, out int total) && total == 1)
                {
                    displayNames.Add(fanName);
                    continue;
                }

                int idx = meaningfulIndices.TryGetValue(fanName, out var seen) ? seen + 1 : 1;
                meaningfulIndices[fanName] = idx;

                displayNames.Add($"{fanName} #{idx}");
            }

            return displayNames;
        }

        public static bool IsCpuCoreClockName(string? name)
        {
            // Anchored only at the start, so trailing text is allowed. "Core #2", "P-Core #3" and
            // "LP E-Core #1" all match.
            return !string.IsNullOrEmpty(name)
                && System.Text.RegularExpressions.Regex.IsMatch(
                    name, @"^(LP\s+)?([PE]-)?Core\s*#\d+", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// True when the sensor's value is in a range a real sensor could
        /// legitimately produce, e.g.:
        ///   • Temperature between 0 and 150 °C (beyond that is often the
        ///     raw register value before unit normalisation).
        ///   • Fan RPM below 25 000.
        /// Implausible values MUST NOT be persisted (datalog) nor shipped
        /// to the (later) online-sync server.
        /// </summary>
        public static bool Plausible(SensorKind k, double v, string? name)
        {
            if (k == SensorKind.Temperature && name != null
                && name.IndexOf("Distance", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // "Distance" sensors are thermal headroom, not an absolute
                // temperature: 0 is a valid reading.
                return !double.IsNaN(v) && v >= 0 && v < 150;
            }
            return Plausible(k, v);
        }

        public static bool Plausible(SensorKind k, double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) return false;
            switch (k)
            {
                // Unlike the Distance case, an absolute temperature of exactly 0 is rejected as a
                // missing reading.
                case SensorKind.Temperature: return v > 0 && v < 150;
                case SensorKind.Fan:         return v >= 0 && v < 25000;
                case SensorKind.Voltage:     return v >= 0 && v < 60;
                // The range still blocks the uint32 "33033.88 W" /
                // "4.29 GW" shapes.
                case SensorKind.Power:       return v >= 0 && v < 2000;
                case SensorKind.Clock:       return v > 0 && v < 10000;   // MHz
                // 100.5 tolerates slight overshoot from rounding; Clamp then pulls such values
                // down to 100.
                case SensorKind.Load:        return v >= 0 && v <= 100.5;
                case SensorKind.Current:     return v >= 0 && v < 500;
                case SensorKind.Data:        return v >= 0 && v < 10_000_000;
                // SmallData (MiB) and Throughput: some drives report
                // runaway uint32 values; the ceiling sits far above
                // anything real.
                case SensorKind.SmallData:   return v >= 0 && v < 10_000_000;
                case SensorKind.Throughput:  return v >= 0 && v < 100_000_000_000d;
                case SensorKind.Energy:      return v >= 0 && v < 10_000_000;
                case SensorKind.Frequency:   return v >= 0 && v < 1_000_000;
                // Kinds not listed are always accepted.
                default:                     return true;
            }
        }

        /// <summary>
        /// GPU board power is stricter than Plausible(): a 600 W ceiling,
        /// at most 3× the board's TGP when that is known, and a 250 W
        /// ceiling for Laptop/Mobile/Max-Q GPUs.
        /// </summary>
        public const double GpuPowerCeilingW = 600d;
        public const double LaptopGpuPowerCeilingW = 250d;
        public static bool PlausibleGpuPower(double w, double tgpW, string? gpuName)
        {
            if (!Plausible(SensorKind.Power, w)) return false;
            if (w > GpuPowerCeilingW) return false;
            // A tgpW of 0 or below means unknown and skips the ratio check. With a TGP of 150 W,
            // readings above 450 W are rejected.
            if (tgpW > 0 && w > 3 * tgpW) return false;
            // The name match is a case-insensitive substring, so any name containing Laptop,
            // Mobile or Max-Q is capped at 250 W.
            if (IsLaptopGpuName(gpuName) && w > LaptopGpuPowerCeilingW) return false;
            return true;
        }
        public static bool IsLaptopGpuName(string? gpuName)
        {
            if (string.IsNullOrEmpty(gpuName)) return false;
            return gpuName.IndexOf("Laptop", StringComparison.OrdinalIgnoreCase) >= 0
                || gpuName.IndexOf("Mobile", StringComparison.OrdinalIgnoreCase) >= 0
                || gpuName.IndexOf("Max-Q", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Clamps Load values into 0..100; every other kind passes through
        // unchanged.
        public static double Clamp(SensorKind k, double v)
        {
            if (k == SensorKind.Load) return Math.Max(0, Math.Min(100, v));
            return v;
        }

        /// <summary>
        /// Time weight (ms) to attribute a fresh sample. <paramref name="lastMs"/>
        /// is the previous accumulation tick time (or 0 when the sensor was
        /// first seen). Result is clamped to [1..5000] ms (5 s max) so a
        /// long system suspend cannot inflate <c>sum</c>. Pulled out as a
        /// static so it can be unit-asserted independent of DateTime.Now.
        /// </summary>
        public static double AvgWeightMs(long nowMs, long lastMs)
        {
            // No prior tick yet: use a neutral 500 ms first-tick weight,
            // small enough to avoid a visible Avg skew and never zero so the
            // sensor's sample count still advances.
            const long FirstSampleWeightMs = 500;
            const long MaxWeightMs = 5000;
            // A lastMs of 0 or below marks the first sample.
            if (lastMs <= 0) return FirstSampleWeightMs;
            // With last = 1000 and now = 1300 the weight is 300. A repeated tick or a clock going
            // backwards gives 1. A 60 s gap after a suspend gives 5000.
            return Math.Max(1, Math.Min(MaxWeightMs, nowMs - lastMs));
        }
    }

    public sealed class StorageSensor
    {
        public string? Type;
        public string? Name;
        public double Value;
    }

    public sealed class StorageSmart
    {
        public string? Name;
        public string? Id;
        public List<StorageSensor> Sensors = new();
    }

    public sealed class AuxSensor
    {
        public string? Type;
        public string? HardwareType;
        public string? Hardware;
        public string? Name;
        public double Value;
    }

    public sealed class SensorReading
    {
        public string? Key;
        public SensorKind Kind;
        public string? Hardware;
        public string? HardwareType;
        public string? Name;
        public double Value;
        public double Min;
        public double Max;
        public double Avg;
        /// <summary>
        /// True when the value only materialises with Administrator
        /// rights. UIs should badge the value &quot;needs admin&quot; so the
        /// user gets an actionable hint instead of a silent 0.
        /// </summary>
        public bool NeedsAdmin;
    }

    /// <summary>
    /// Result of a GPU temperature probe: the reading (if any), whether
    /// the GPU was asleep, and the GPU's name and vendor.
    /// </summary>
    public sealed class GpuTempProbe
    {
        public double? Celsius;
        public bool Asleep;
        public string Name = "";
        public string Vendor = "";
    }

    /// <summary>
    /// The GPU tile snapshot: <see cref="Text"/> is the tile's main line.
    /// <see cref="Available"/> = a live °C; <see cref="Asleep"/> = a
    /// discrete GPU whose sensor is unreadable while its card is off —
    /// <see cref="HasLastKnown"/> then says whether <see cref="Celsius"/>
    /// carries the last live value.
    /// </summary>
    public sealed class GpuTileResult
    {
        public bool Available;
        public bool Asleep;
        public bool HasLastKnown;
        public double Celsius;
        public bool Discrete;
        /// <summary>
        /// Shown until the first probe fills in a result.
        /// </summary>
        public string Text = "Đang dò...";
        public string Detail = "";
        public string Name = "";
    }

    /// <summary>
    /// How the HUD's CPU temperature was decided: the number plus the
    /// lines the hover tooltip shows beneath it.
    /// </summary>
    internal sealed class HudTempResult
    {
        public bool Available;
        public double Celsius;
        public bool Probing;
        public bool Estimated;
        public CpuTempResult Cpu;
        public string Kind = "";
        public string SourceLine = "";
        public string DetailLine = "";
        public string Tooltip = "";
        /// <summary>
        /// Invariant culture and the "0" format give whole degrees regardless of locale. 47.6 shows
        /// as "48 °C", or "~48 °C" when estimated.
        /// </summary>
        public string TempText => !Available ? (Probing ? "Đang dò..." : "N/A")
            : (Estimated ? "~" : "") + Celsius.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " °C";
    }
}
