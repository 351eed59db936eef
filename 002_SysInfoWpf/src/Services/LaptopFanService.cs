/*
 * Reads laptop fan speeds through vendor WMI classes and methods, an ACPI device handle, and
 * discovered fan classes in root\wmi, then folds them with other sensor readings into one fan
 * status for display. ReadAll keeps the first probe that yielded readings and re-runs only that
 * probe until it misses three reads in a row, then walks FanVendorLogic.ProbesFor again. Failed
 * classes, methods and devices go into a negative cache, so they are not queried again until
 * ResetDellProbe clears its namespace. All shared state is guarded by the lock L, except a
 * background class discovery that writes its result under that lock. ReadGpuFanFallback separately
 * throttles NVML and a one-time nvidia-smi query, and Resolve picks the CPU fan first, then GPU
 * RPM, then GPU percent.
 */
using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services;

public static class LaptopFanService
{
    private const string NsWmi = @"root\wmi";
    private const RegexOptions WO = RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant;
    private const string AtkAcpiDevice = @"\\.\ATKACPI";
    /// <summary>
    /// Minimum time between the first GPU fan request and the single nvidia-smi attempt, measured
    /// with Environment.TickCount64.
    /// </summary>
    private const int SmiProbeDelayMs = 20000;

    /// <summary>
    /// These three texts are what FanStatus shows through Display, Sub and Tip when no fan reading
    /// is available.
    /// </summary>
    public const string EcAutoText = "Tự động (EC)";
    public const string EcAutoSub = "Điều tốc phần cứng";
    public const string EcAutoTip = "Hệ thống tản nhiệt được vi điều khiển nhúng (Embedded Controller) tự động điều tốc theo cảm biến nhiệt độ phần cứng; BIOS máy không cấp quyền đọc số vòng tua qua Windows.";

    /// <summary>
    /// Lock for every mutable field below except _manufacturer and CpuLoadHint; ReadAll,
    /// ResetDellProbe, Vendor, TriedSummary and the GPU fallback all take it.
    /// </summary>
    private static readonly object L = new();
    /// <summary>
    /// Connected WMI scopes cached per namespace, with case-insensitive keys; only GetScope fills
    /// it, and ResetDellProbe removes one entry so that namespace reconnects.
    /// </summary>
    private static readonly Dictionary<string, System.Management.ManagementScope> _scopes =
        new(StringComparer.OrdinalIgnoreCase);
    private static bool _initDone;
    private static string _vendor = "";
    /// <summary>
    /// Volatile because the Manufacturer property reads it without taking L, while EnsureInit
    /// writes it under L.
    /// </summary>
    private static volatile string _manufacturer = "";
    /// <summary>
    /// Negative cache of class keys ("ns:cls", or the bare class for root\wmi), method keys and the
    /// device path; any key found here makes its probe return at once.
    /// </summary>
    private static readonly HashSet<string> _absent = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys that came up empty or failed, kept in first-seen order for TriedSummary; entries are
    /// only added, never removed.
    /// </summary>
    private static readonly List<string> _tried = new();
    /// <summary>
    /// Fan class names found by DiscoverFanClasses; it stays null until the background task
    /// finishes, and it is written under L.
    /// </summary>
    private static List<string>? _discovered;
    private static bool _discStarted;
    /// <summary>
    /// Name of the probe that last returned readings; RunProbe accepts it, including the "class:"
    /// prefix form set by discovery.
    /// </summary>
    private static string? _activeProbe;
    private static int _activeMiss;
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Passed to FanVendorLogic.Plausible by AddChecked; it is written from outside and read
    /// without the lock.
    /// </summary>
    public static double CpuLoadHint;

    private static NvGpuFan? _gpuFan;
    private static bool _gpuNoFan;
    private static bool _smiTried;
    /// <summary>
    /// Starts far in the past so that the first ReadGpuFanFallback call always passes the 3000 ms
    /// throttle.
    /// </summary>
    private static long _gpuTick = -1000000L;
    /// <summary>
    /// Tick of the first GPU fan request, or -1 before it; the nvidia-smi delay is counted from
    /// here.
    /// </summary>
    private static long _gpuFirstAsk = -1L;

    // Nhận diện property có vẻ là cảm biến quạt.
    private static readonly Regex FanProp = new(
        @"(fan.*(speed|rpm|tach|reading|current))|^(current)?(speed|rpm|tach|reading)$", WO);
    // Loại các property đi kèm không phải đo đạc (ngưỡng, chế độ, lệnh...).
    private static readonly Regex BadProp = new(
        "max|min|target|desired|limit|thresh|level|mode|table|step|count|control|set|flag|status|type|id$|index", WO);

    /// <summary>
    /// Opens the ACPI device by path; ProbeAsusAcpi passes the access and share flags given in its
    /// own comment.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "CreateFile", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share, nint sec, uint disp, uint flags, nint tmpl);

    [DllImport("kernel32.dll", EntryPoint = "DeviceIoControl", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle h, uint code, byte[] inBuf, int inLen, byte[] outBuf, int outLen, out int ret, nint ov);

    /// <summary>
    /// Vendor is derived from the manufacturer string in EnsureInit; it stays empty until ReadAll
    /// has run once.
    /// </summary>
    public static string Vendor { get { lock (L) return _vendor; } }
    public static string TriedSummary { get { lock (L) return _tried.Count == 0 ? "" : string.Join(", ", _tried); } }

    // 2026: một cảm biến "Fan" của chính LHM thì KHÔNG PHẢI mẩu thông tin ngoài lề - đó là quạt
    // GPU. Bỏ mất nó là bỏ mất cả một loại máy.
    public static bool IsGpuFan(SensorReading r)
        => r != null
           && (r.HardwareType?.StartsWith("Gpu", StringComparison.OrdinalIgnoreCase) == true
               || r.Name?.IndexOf("gpu", StringComparison.OrdinalIgnoreCase) >= 0
               || r.Hardware?.IndexOf("nvidia", StringComparison.OrdinalIgnoreCase) >= 0);

    /// 2026-5-14: chọn quạt CPU. Là cái lớn nhất còn lại sau khi đã lọc quạt GPU - kể cả khi tên
    /// không nói lên gì ('Fan', 'Fan Pump', hay bất cứ tên nào BIOS dạy). Lúc trước đây là danh sách
    /// tên đã biết, và danh sách đó bỏ sót đúng những máy tiết kiệm nhất.
    public static SensorReading? PickCpuFan(IEnumerable<SensorReading> all)
    {
        SensorReading? best = null;
        foreach (var r in all)
        {
            // Zero or negative readings and anything IsGpuFan flags are skipped; on equal values
            // the earlier reading is kept because the comparison is strict.
            if (r.Kind != SensorKind.Fan || r.Value <= 0 || IsGpuFan(r)) continue;
            if (best == null || r.Value > best.Value) best = r;
        }
        return best;
    }

    public static List<SensorReading> ReadAll()
    {
        var res = new List<SensorReading>();
        // The whole read runs under L, so concurrent callers take turns and the caches, counters
        // and active probe change together.
        lock (L)
        {
            try
            {
                EnsureInit();

                // 2026: phương án đã ra quạt thì GIỮ TIẾP. Không làm lại từ đầu mỗi lần — mỗi lần làm lại là
                // một đợt WMI + VPC miễn phí. Chỉ khi phương án đó thôi trả kết quả mới bỏ mà dò lại.
                if (_activeProbe != null)
                {
                    RunProbe(_activeProbe, res);
                    if (res.Count > 0) { _activeMiss = 0; return res; }              // vẫn tốt: thôi, không chọc thêm
                    // A miss here still returns the empty list without trying other probes; for
                    // example misses 1 and 2 return empty, and the third clears the probe so the
                    // same call falls through to a full search.
                    if (++_activeMiss < 3) return res;                               // 1-2 vòng lỡ: giữ, lần sau thử lại
                    _activeProbe = null; _activeMiss = 0;                            // 3 vòng liền: thôi, dò lại
                }

                // Probes run in vendor order and stop at the first one that adds any reading,
                // which then becomes the sticky probe.
                foreach (string p in ProbeOrder())
                {
                    RunProbe(p, res);
                    if (res.Count > 0) { _activeProbe = p; return res; }
                }

                // 2026-5-15: dò xong mà toàn tốn chỗ vô ích (máy AMD hiện ĐÚNG 'Fan' 100000 vòng trên
                // root\wmi - giá trị có cũng bằng thừa, lại đốt mỗi lần vòng sau qua cả chuỗi THẤT BẠI):
                // khi đó mới làm chuyện duy nhất còn đúng — hỏi chính DANH SÁCH CÁC LỚP fan trong
                // root\wmi rồi đi thẳng vào từng lớp. Trả tiền đo DELL/LENOVO lặp cho phần cứng RỖNG.
                if (!_discStarted)
                {
                    _discStarted = true;
                    // Discovery runs once on the thread pool, outside L, so the first calls find
                    // _discovered still null and return empty; a later call, after the task stores
                    // its list, scans the classes.
                    Task.Run(() => { var d = DiscoverFanClasses(); lock (L) _discovered = d; });
                }
                var disc = _discovered;
                if (disc != null)
                {
                    foreach (var cls in disc)
                    {
                        ScanClass(cls, "WMI " + cls, res);
                        // The "class:" prefix lets RunProbe's default branch re-run this exact
                        // class on later calls.
                        if (res.Count > 0) { _activeProbe = "class:" + cls; return res; }
                    }
                }
            }
            catch (Exception ex) { Diag.Silent("Đọc quạt qua WMI hãng", ex); }
        }
        return res;
    }

    private static void EnsureInit()
    {
        if (_initDone) return;
        // Set before the work so that a failing manufacturer query or connect is attempted only
        // once per process.
        _initDone = true;
        {
            try
            {
                var cs = Wmi.First("Win32_ComputerSystem", "root\\cimv2", null, "Fan", "Manufacturer");
                _manufacturer = cs?.S("Manufacturer") ?? "";
                _vendor = FanVendorLogic.Vendor(_manufacturer);
            }
            catch (Exception ex) { Diag.Silent("Không đọc được hãng sản xuất", ex); }
        }
        // Connects root\wmi early and caches it; a failure is only logged, and GetScope retries
        // the connect on the next use.
        try { GetScope(NsWmi); }
        catch (Exception ex) { Diag.Silent("Không kết nối được WMI root\\wmi", ex); }
    }

    private static System.Management.ManagementScope GetScope(string ns)
    {
        // A scope goes into the cache only after Connect succeeds, so a namespace that threw is
        // tried again next time.
        if (_scopes.TryGetValue(ns, out var s)) return s;
        s = new System.Management.ManagementScope(ns); s.Connect();
        _scopes[ns] = s; return s;
    }

    public static void ResetDellProbe()
    {
        lock (L)
        {
            // Clears every cached absence in the root\dcim\sysman namespace, which covers the
            // "ns:cls" keys Instances writes there, drops its cached scope, and resets the sticky
            // probe so the next ReadAll searches again.
            _absent.RemoveWhere(k => k.StartsWith(@"root\dcim\sysman", StringComparison.OrdinalIgnoreCase));
            _scopes.Remove(@"root\dcim\sysman");
            _activeProbe = null; _activeMiss = 0;
        }
    }

    public static string Manufacturer => _manufacturer;
    /// <summary>
    /// A null snapshot counts the same as one without a CPU fan.
    /// </summary>
    public static bool GigabyteNoticeNeeded(SensorReading[]? snap)
        => FanVendorLogic.GigabyteNoticeNeeded(Manufacturer, (snap is null ? null : PickCpuFan(snap)) != null);

    /// Hãng GIGABYTE giữ quạt sau ACPI độc quyền. Máy lab 2026-7-7 (Aorus Z390 MASTER):
    /// mọi driver trong máy đều CANT_FIND_DEVICE, nhưng GIGABYTE Control Center vẫn đọc
    /// + chỉnh quạt được — kênh của nó là gọi thẳng method ACPI của bo mạch. Món đó không
    /// có mã nguồn mở (xác nhận cùng ngày), viết lại ACPI độc quyền bất toàn không xứng —
    /// thôi ràng buộc, lộ trình SỐNG: nhắc thẳng người dùng cài bản chính thức - máy mở sẽ tự hiện quạt.
    public static string GigabyteNoticeText => LanguageManager.IsEnglish
        ? "Fan: Gigabyte's Control Center is needed to read fan speed."
        : "Quạt: cần Gigabyte Control Center của hãng để đọc tốc độ quạt.";

    private static IEnumerable<string> ProbeOrder() => FanVendorLogic.ProbesFor(_manufacturer);

    private static void RunProbe(string name, List<SensorReading> res)
    {
        try
        {
            // Each case appends to res; any exception is logged and swallowed here so ReadAll can
            // move on to the next probe.
            switch (name)
            {
                case "asus": ProbeAsus(res); break;
                case "lenovo": ProbeLenovo(res); break;
                case "hp-bios": ProbeHpBios(res); break;
                case "lenovo-legion": ProbeLenovoLegion(res); break;
                case "msi": ProbeMsi(res); break;
                case "asus-acpi": ProbeAsusAcpi(res); break;
                case "hp": ScanClass("HP_Bio_Fan", "HP WMI", res); break;
                // This case tries the DCIM sensors first, then two root\wmi class scans, stopping
                // at the first step that yields readings.
                case "dell":
                    ProbeDell(res);
                    if (res.Count == 0) ScanClass("DellSMBIOS", "Dell WMI", res);
                    if (res.Count == 0) ScanClass("Dell_Sensor", "Dell WMI", res);
                    break;
                default:
                    if (name.StartsWith("class:", StringComparison.Ordinal))
                    {
                        // Six is the length of "class:", so the rest of the string is the class
                        // name stored by ReadAll.
                        string cls = name.Substring(6);
                        ScanClass(cls, "WMI " + cls, res);
                    }
                    break;
            }
        }
        catch (Exception ex) { Diag.Silent("Probe quạt '" + name + "'", ex); }
    }

    private static void ProbeAsus(List<SensorReading> res)
    {
        // Only the first instance is used; every instance in the list is still disposed in the
        // finally block.
        var list = Instances("AsusAtkWmi_WMNB", NsWmi);
        try
        {
            if (list.Count == 0) return;
            var inst = list[0];
            AsusFan(inst, 0x00110013u, "CPU Fan", res);
            AsusFan(inst, 0x00110014u, "GPU Fan", res);
        }
        finally { DisposeAll(list); }
    }

    private static void AsusFan(ManagementObject inst, uint deviceId, string label, List<SensorReading> res)
    {
        // The absence key includes the device id, so an unsupported CPU fan id does not block the
        // GPU fan id.
        string key = "AsusAtkWmi_WMNB.DSTS(0x" + deviceId.ToString("X8") + ")";
        if (_absent.Contains(key)) return;
        try
        {
            var inParams = inst.GetMethodParameters("DSTS");
            if (inParams == null) return;
            // Writes the device id into the first input property, whatever its name, and stops
            // there.
            foreach (PropertyData p in inParams.Properties) { p.Value = deviceId; break; }
            using var outParams = inst.InvokeMethod("DSTS", inParams, null);
            if (outParams == null) return;
            double? v = FirstNumeric(outParams);
            if (!v.HasValue) return;
            // Clamps the reading into the uint range before the cast; negative readings become 0
            // and are then rejected by the low-word check.
            uint raw = (uint)Math.Max(0d, Math.Min(4294967295d, v.Value));
            if (raw == 0xFFFFFFFEu || raw == uint.MaxValue) return;      // không hỗ trợ / lỗi
            // Only the low 16 bits carry the speed; for example 0x00010C80 gives 0x0C80 = 3200
            // RPM, and a low word of 35 is read as 3500.
            uint low = raw & 0xFFFFu;
            if (low == 0) return;
            double rpm = low < 200 ? low * 100d : low;                   // một số máy trả theo đơn vị 100 vòng
            Add(res, "ASUS ATK WMI", label, rpm, "asus|" + deviceId.ToString("X"));
        }
        catch (Exception ex) { MarkAbsent(key, ex); }
    }

    private static void ProbeLenovo(List<SensorReading> res)
    {
        var list = Instances("LENOVO_FAN_METHOD", NsWmi);
        try
        {
            if (list.Count > 0)
            {
                var inst = list[0];
                // Fan 1 is labelled CPU and fan 2 GPU; an absent key or an exception stops the
                // loop, so a failing fan 1 also skips fan 2.
                for (uint fan = 1; fan <= 2; fan++)
                {
                    string key = "LENOVO_FAN_METHOD.Fan_Get_CurrentFanSpeed(" + fan + ")";
                    if (_absent.Contains(key)) break;
                    try
                    {
                        var inParams = inst.GetMethodParameters("Fan_Get_CurrentFanSpeed");
                        if (inParams == null) break;
                        foreach (PropertyData p in inParams.Properties) { p.Value = fan; break; }
                        using var outParams = inst.InvokeMethod("Fan_Get_CurrentFanSpeed", inParams, null);
                        double? v = outParams != null ? FirstNumeric(outParams) : null;
                        // Readings outside 100–30000 are dropped without marking the method
                        // absent, so it is called again on the next read.
                        if (v.HasValue && v.Value >= 100 && v.Value <= 30000)
                            Add(res, "Lenovo WMI", fan == 1 ? "CPU Fan" : "GPU Fan", v.Value, "lenovo|" + fan);
                    }
                    catch (Exception ex)
                    {
                        MarkAbsent(key, ex);
                        break;
                    }
                }
            }
        }
        finally { DisposeAll(list); }

        // The two class scans run only if the method calls added nothing.
        if (res.Count == 0) ScanClass("Lenovo_Fan", "Lenovo WMI", res);
        if (res.Count == 0) ScanClass("Lenovo_VPC_Fan", "Lenovo WMI", res);
    }

    /// <summary>
    /// Differs from Add in taking its bounds from FanVendorLogic.Plausible with the current
    /// CpuLoadHint, instead of the fixed 100–30000 range.
    /// </summary>
    private static void AddChecked(List<SensorReading> res, string hardware, string name, double rpm, string key)
    {
        if (!FanVendorLogic.Plausible(rpm, CpuLoadHint)) return;
        res.Add(new SensorReading
        {
            Kind = SensorKind.Fan, Hardware = hardware, HardwareType = "Fan",
            Name = name, Value = rpm, Key = "F|" + key
        });
    }

    /// <summary>
    /// Same as Instances, but both the class fetch and the enumeration use the 2-second
    /// ProbeTimeout, and the cache key always has the "ns:" prefix.
    /// </summary>
    private static List<ManagementObject> InstancesTimed(string cls, string ns)
    {
        var list = new List<ManagementObject>();
        string key = ns + ":" + cls;
        if (_absent.Contains(key)) return list;
        try
        {
            // ReturnImmediately false makes the enumeration collect results fully within the
            // timeout; Rewindable false means the collection is walked only once, which is all the
            // loop below needs.
            var opts = new EnumerationOptions
            {
                Timeout = ProbeTimeout,
                ReturnImmediately = false,
                Rewindable = false
            };
            using var mc = new ManagementClass(GetScope(ns), new ManagementPath(cls), new ObjectGetOptions(null, ProbeTimeout, false));
            using var col = mc.GetInstances(opts);
            foreach (ManagementObject o in col) list.Add(o);
        }
        catch (Exception ex) { MarkAbsent(key, ex); }
        // A class that exists but has no instances is cached as absent just like a failing one,
        // without a diagnostic log.
        if (list.Count == 0)
        {
            _absent.Add(key);
            if (!_tried.Contains(key)) _tried.Add(key);
        }
        return list;
    }

    private static void ProbeHpBios(List<SensorReading> res)
    {
        // The two class names are tried in turn; the second is read only when the first added no
        // readings.
        foreach (string cls in new[] { "HP_BIOSNumericSensor", "HPBIOS_BIOSNumericSensor" })
        {
            var list = InstancesTimed(cls, @"root\HP\InstrumentedBIOS");
            try
            {
                int n = 0;
                foreach (var o in list)
                {
                    string name = Str(o, "Name");
                    // BaseUnits and the name decide whether a row is a fan; the reading is scaled
                    // by UnitModifier in FanVendorLogic.HpRpm, and n numbers only the rows
                    // accepted.
                    if (!FanVendorLogic.IsHpFanRow((long)Num(o, "BaseUnits"), name)) continue;
                    n++;
                    AddChecked(res, "HP BIOS WMI", name.Length > 0 ? name : "Fan " + n,
                        FanVendorLogic.HpRpm(Num(o, "CurrentReading"), Num(o, "UnitModifier")), "hpbios|" + n);
                }
            }
            finally { DisposeAll(list); }
            if (res.Count > 0) return;
        }
    }

    private static void ProbeLenovoLegion(List<SensorReading> res)
    {
        const string key = "LENOVO_FAN_METHOD.Fan_GetCurrentFanSpeed";
        if (_absent.Contains(key)) return;
        var list = InstancesTimed("LENOVO_FAN_METHOD", NsWmi);
        try
        {
            if (list.Count == 0) return;
            var inst = list[0];
            // Fans 1 to 4 are read in order, and the loop stops at the first missing or
            // non-positive speed, keeping the fans already added.
            for (int fan = 1; fan <= 4; fan++)
            {
                try
                {
                    var inParams = inst.GetMethodParameters("Fan_GetCurrentFanSpeed");
                    if (inParams == null) { _absent.Add(key); return; }
                    inParams["FanID"] = fan;
                    using var outParams = inst.InvokeMethod("Fan_GetCurrentFanSpeed", inParams, new InvokeMethodOptions(null, ProbeTimeout));
                    if (outParams == null || !TryNum(outParams["CurrentFanSpeed"], out double rpm) || rpm <= 0) return;
                    string label = fan == 1 ? "CPU Fan" : fan == 2 ? "GPU Fan" : "Fan " + fan;
                    AddChecked(res, "Lenovo BIOS WMI", label, rpm, "legion|" + fan);
                }
                catch (Exception ex)
                {
                    // Only a failure on fan 1 marks the method absent; a later failure ends this
                    // read but lets the next read try again.
                    if (fan == 1) MarkAbsent(key, ex);
                    return;
                }
            }
        }
        finally { DisposeAll(list); }
    }

    private static void ProbeMsi(List<SensorReading> res)
    {
        const string key = "MSI_ACPI.Get_Fan";
        if (_absent.Contains(key)) return;
        var list = InstancesTimed("MSI_ACPI", NsWmi);
        try
        {
            if (list.Count == 0) return;
            var inst = list[0];
            try
            {
                var inParams = inst.GetMethodParameters("Get_Fan");
                if (inParams == null) { _absent.Add(key); return; }
                // The Get_Fan method takes its request as an embedded Package_32 object whose
                // Bytes come from FanVendorLogic.MsiGetFanInput.
                using var pkgClass = new ManagementClass(GetScope(NsWmi), new ManagementPath("Package_32"), null);
                using var pkg = pkgClass.CreateInstance();
                pkg["Bytes"] = FanVendorLogic.MsiGetFanInput();
                inParams["Data"] = pkg;
                using var outParams = inst.InvokeMethod("Get_Fan", inParams, new InvokeMethodOptions(null, ProbeTimeout));
                // The reply's Data object holds the raw Bytes; a missing reply or field passes
                // null to MsiParseFans.
                var fans = FanVendorLogic.MsiParseFans((outParams?["Data"] as ManagementBaseObject)?["Bytes"] as byte[]);
                for (int i = 0; i < fans.Count; i++)
                {
                    if (!fans[i].HasValue) continue;
                    // The list index decides the label: 0 is CPU, 1 is GPU, and index 2 onward
                    // becomes "Fan 3", "Fan 4" and so on.
                    string label = i == 0 ? "CPU Fan" : i == 1 ? "GPU Fan" : "Fan " + (i + 1);
                    AddChecked(res, "MSI WMI", label, fans[i]!.Value, "msi|" + i);
                }
            }
            catch (Exception ex) { MarkAbsent(key, ex); }
        }
        finally { DisposeAll(list); }
    }

    private static void ProbeAsusAcpi(List<SensorReading> res)
    {
        if (_absent.Contains(AtkAcpiDevice)) return;
        try
        {
            // GENERIC_READ | GENERIC_WRITE, chia sẻ đọc/ghi, OPEN_EXISTING
            using var h = CreateFile(AtkAcpiDevice, 0xC0000000u, 3u, IntPtr.Zero, 3u, 0u, IntPtr.Zero);
            // An unopenable device is cached as absent, so later reads skip CreateFile entirely.
            if (h == null || h.IsInvalid) { _absent.Add(AtkAcpiDevice); return; }
            foreach (var (id, label) in new (uint, string)[]
                     { (0x00110013u, "CPU Fan"), (0x00110014u, "GPU Fan"), (0x00110031u, "Mid Fan") })
            {
                byte[] input = FanVendorLogic.AsusDstsInput(id);
                byte[] output = new byte[16];
                // A failed call, or fewer than 4 bytes returned, skips only this fan id; the other
                // ids are still tried.
                if (!DeviceIoControl(h, 0x0022240Cu, input, input.Length, output, output.Length, out int got, IntPtr.Zero) || got < 4)
                    continue;
                // The first four output bytes are read as an Int32 in machine byte order, and
                // AsusDecodeRpm returns null for values it rejects.
                double? rpm = FanVendorLogic.AsusDecodeRpm(BitConverter.ToInt32(output, 0));
                if (rpm.HasValue)
                    AddChecked(res, "ASUS ACPI (ATKACPI)", label, rpm.Value, "atkacpi|" + id.ToString("X"));
            }
        }
        catch (Exception ex) { MarkAbsent(AtkAcpiDevice, ex); }
    }

    private static void ProbeDell(List<SensorReading> res)
    {
        var list = Instances("DCIM_NumericSensor", @"root\dcim\sysman");
        try
        {
            var fans = new List<(string Name, double Rpm)>();
            foreach (var o in list)
            {
                string name = Str(o, "ElementName");
                if (name.Length == 0) name = Str(o, "Name");
                double type = Num(o, "SensorType");
                // A row counts as a fan when SensorType is 5 or 19, or when its name contains
                // "fan" in any case.
                if (type == 5 || type == 19 || name.IndexOf("fan", StringComparison.OrdinalIgnoreCase) >= 0)
                    fans.Add((name, Num(o, "CurrentReading") * Math.Pow(10, Num(o, "UnitModifier"))));
            }
            // The display names are looked up by the same index as fans, so the i-th name labels
            // the i-th reading.
            var names = SensorSanity.FanDisplayNames(fans.Select(f => f.Name).ToList());
            for (int i = 0; i < fans.Count; i++)
                Add(res, "Dell Command | Monitor", names[i], fans[i].Rpm, "dcim|" + (i + 1));
        }
        finally { DisposeAll(list); }
    }

    private static double Num(ManagementBaseObject o, string prop)
    {
        // Missing, null or non-numeric properties all read as 0 rather than throwing.
        try { return TryNum(o[prop], out double v) ? v : 0; }
        catch (Exception ex) { Diag.Silent("LaptopFanService.Catch", ex); return 0; }
    }

    private static void ScanClass(string cls, string hardware, List<SensorReading> res)
    {
        var list = Instances(cls, NsWmi);
        try
        {
            int n = 0;
            foreach (var o in list)
            {
                // The instance label falls back from InstanceName to Name to ElementName, and it
                // becomes part of both the display hint and the reading key.
                string inst = Str(o, "InstanceName");
                if (inst.Length == 0) inst = Str(o, "Name");
                if (inst.Length == 0) inst = Str(o, "ElementName");
                foreach (PropertyData p in o.Properties)
                {
                    // A property must match FanProp and not BadProp; for example "FanSpeed"
                    // passes, "MaxFanSpeed" is dropped by "max", and a plain "Speed" passes
                    // through the second alternative.
                    if (p.Value == null || !FanProp.IsMatch(p.Name) || BadProp.IsMatch(p.Name) || p.IsArray) continue;
                    if (!TryNum(p.Value, out double v) || v < 100 || v > 30000) continue;
                    // n counts only the properties that were accepted, so unlabelled fans are
                    // numbered "Fan 1", "Fan 2" in the order found.
                    n++;
                    Add(res, hardware, LabelFor(p.Name + " " + inst, n), v, cls + "|" + inst + "|" + p.Name);
                }
            }
        }
        finally { DisposeAll(list); }
    }

    private static string LabelFor(string hint, int n)
    {
        // "gpu" is checked before "cpu", so a hint that contains both is labelled GPU.
        if (hint.IndexOf("gpu", StringComparison.OrdinalIgnoreCase) >= 0) return "GPU Fan";
        if (hint.IndexOf("cpu", StringComparison.OrdinalIgnoreCase) >= 0) return "CPU Fan";
        return "Fan " + n;
    }

    private static List<string> DiscoverFanClasses()
    {
        var found = new List<string>();
        try
        {
            // Runs on a pool thread outside L, so it connects its own scope instead of using the
            // shared _scopes cache.
            var scope = new ManagementScope(NsWmi);
            scope.Connect();
            // meta_class returns class definitions rather than instances, so this lists every
            // class in root\wmi whose name contains "fan".
            using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM meta_class"));
            searcher.Options.Timeout = TimeSpan.FromSeconds(10);
            using var col = searcher.Get();
            foreach (ManagementBaseObject o in col)
            {
                using (o)
                {
                    string? cls = o["__CLASS"] as string;
                    if (cls == null || cls.IndexOf("fan", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    if (cls.StartsWith("__", StringComparison.Ordinal)) continue;
                    // Các lớp này đã có phương án riêng.
                    if (string.Equals(cls, "HP_Bio_Fan", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(cls, "Lenovo_VPC_Fan", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(cls, "LENOVO_FAN_METHOD", StringComparison.OrdinalIgnoreCase)) continue;
                    found.Add(cls);
                    // At most 12 classes are kept, which bounds how many scans a single ReadAll
                    // can make after discovery.
                    if (found.Count >= 12) break;
                }
            }
        }
        catch (Exception ex) { Diag.Silent("Không dò được danh sách lớp quạt trong root\\wmi", ex); }
        return found;
    }

    private static List<ManagementObject> Instances(string cls, string ns = NsWmi)
    {
        var list = new List<ManagementObject>();
        // Classes in root\wmi are keyed by bare name, so the absence check in AsusFan and
        // ScanClass shares keys with the discovered-class scans; other namespaces get the "ns:cls"
        // form.
        string key = string.Equals(ns, NsWmi, StringComparison.OrdinalIgnoreCase) ? cls : ns + ":" + cls;
        if (_absent.Contains(key)) return list;
        try
        {
            using var mc = new ManagementClass(GetScope(ns), new ManagementPath(cls), null);
            using var col = mc.GetInstances();
            foreach (ManagementObject o in col) list.Add(o);
        }
        catch (Exception ex) { MarkAbsent(key, ex); }
        if (list.Count == 0)
        {
            _absent.Add(key);
            if (!_tried.Contains(key)) _tried.Add(key);
        }
        return list;
    }

    /// <summary>
    /// Records the key both for skipping later probes and for TriedSummary, then logs the exception
    /// silently.
    /// </summary>
    private static void MarkAbsent(string what, Exception ex)
    {
        _absent.Add(what);
        if (!_tried.Contains(what)) _tried.Add(what);
        Diag.Silent("Không có / không dùng được: " + what, ex);
    }

    private static void DisposeAll(List<ManagementObject> list)
    {
        foreach (var o in list)
        {
            try { o.Dispose(); }
            catch (Exception ex) { Diag.Silent("LaptopFanService.Catch", ex); }
        }
    }

    private static string Str(ManagementBaseObject o, string prop)
    {
        // Null becomes an empty string and surrounding whitespace is trimmed, so callers can test
        // Length == 0 for a missing name.
        try { return (o[prop]?.ToString() ?? "").Trim(); }
        catch (Exception ex) { Diag.Silent("LaptopFanService.Catch", ex); return ""; }
    }

    private static bool TryNum(object? v, out double d)
    {
        d = 0;
        try
        {
            if (v is string s)
                return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d);
            d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
            return !double.IsNaN(d) && !double.IsInfinity(d);
        }
        catch (Exception ex) { Diag.Silent("LaptopFanService.Catch", ex); return false; }
    }

    /// Số đầu tiên trong kết quả method; ReturnValue chỉ dùng khi không còn gì khác.
    private static double? FirstNumeric(ManagementBaseObject o)
    {
        double? ret = null;
        foreach (PropertyData p in o.Properties)
        {
            // Nulls, arrays and non-numeric values are skipped; a ReturnValue is held back and
            // returned only if no other number follows.
            if (p.Value == null || p.IsArray || !TryNum(p.Value, out double v)) continue;
            if (string.Equals(p.Name, "ReturnValue", StringComparison.OrdinalIgnoreCase)) ret = v;
            else return v;
        }
        return ret;
    }

    private static void Add(List<SensorReading> res, string hardware, string name, double rpm, string key)
    {
        // Fixed sanity range: anything below 100 or above 30000 RPM is dropped silently.
        if (rpm < 100 || rpm > 30000) return;
        res.Add(new SensorReading
        {
            Kind = SensorKind.Fan, Hardware = hardware, HardwareType = "Fan",
            Name = name, Value = rpm, Key = "F|" + key
        });
    }

    public static NvGpuFan? ReadGpuFanFallback()
    {
        long now = Environment.TickCount64;
        bool trySmi = false;
        lock (L)
        {
            if (_gpuNoFan) return null;
            if (_gpuFirstAsk < 0) _gpuFirstAsk = now;
            // Calls within 3000 ms of the last real read return the cached result; for example a
            // first call at 5000 ms reads, and one at 6000 ms gets the stored value.
            if (now - _gpuTick < 3000) return _gpuFan;
            _gpuTick = now;
        }

        NvGpuFan? fan = null;
        bool noFan = false;
        try
        {
            // NVML runs outside L, so a slow driver call does not block ReadAll.
            switch (NvmlTelemetryService.TryReadActiveFan(out double percent, out string? name))
            {
                case NvmlTelemetryService.FanReadResult.Ok:
                    fan = new NvGpuFan { Name = name ?? "NVIDIA GPU", Percent = percent };
                    break;
                case NvmlTelemetryService.FanReadResult.NoFan:
                    noFan = true;
                    break;
                case NvmlTelemetryService.FanReadResult.Unavailable:
                    // nvidia-smi tốn kém: chỉ thử một lần, sau khi NVML đã có thời gian sẵn sàng.
                    lock (L)
                    {
                        // For example, with a first request at 5000 ms, an Unavailable result at
                        // 25000 ms meets the 20000 ms delay, and nvidia-smi is tried once for the
                        // rest of the process.
                        if (!_smiTried && now - _gpuFirstAsk >= SmiProbeDelayMs)
                        {
                            _smiTried = true;
                            trySmi = true;
                        }
                    }
                    break;
            }
            if (trySmi)
            {
                // Of the fans nvidia-smi reports, the one with the highest percent is kept; an
                // empty result sets noFan.
                fan = NvidiaSmi.QueryFan().OrderByDescending(f => f.Percent).FirstOrDefault();
                noFan = fan == null;
            }
        }
        catch (Exception ex) { Diag.Silent("Đọc quạt GPU (NVML / nvidia-smi)", ex); }

        lock (L)
        {
            _gpuFan = fan;
            // Once set, _gpuNoFan makes every later call return null at once.
            if (noFan)
            {
                _gpuNoFan = true;
                Diag.Log("Fan", "Info", "GPU NVIDIA không công bố tốc độ quạt cho driver (thường gặp trên laptop) - không hỏi lại trong phiên này.", null);
            }
        }
        return fan;
    }

    private static bool IsGpuHardware(SensorReading r)
        => r.HardwareType != null && r.HardwareType.StartsWith("Gpu", StringComparison.OrdinalIgnoreCase);

    public static FanStatus Resolve(SensorReading[]? snap, AuxSensor[]? aux, NvGpuFan? smi)
    {
        var st = new FanStatus();
        var parts = new List<string>();
        snap ??= Array.Empty<SensorReading>();
        aux ??= Array.Empty<AuxSensor>();
        var inv = CultureInfo.InvariantCulture;

        // CPU fans are every positive fan reading not flagged by IsGpuFan, highest first; the
        // first one becomes the main value.
        var cpuFans = snap.Where(r => r.Kind == SensorKind.Fan && r.Value > 0 && !IsGpuFan(r))
                          .OrderByDescending(r => r.Value).ToList();
        foreach (var r in cpuFans)
            parts.Add(r.Name + " " + r.Value.ToString("F0", inv) + " RPM");

        // GPU fans with a zero reading are kept only when their HardwareType starts with "Gpu".
        var gpuFans = snap.Where(r => r.Kind == SensorKind.Fan && IsGpuFan(r) && (r.Value > 0 || IsGpuHardware(r)))
                          .OrderByDescending(r => r.Value).ToList();
        // GPU fan percentages come from "Control" aux sensors on Gpu hardware with "fan" in the
        // name and a value between 0 and 100.
        var gpuPct = aux.Where(a => a.Type == "Control"
                                    && a.HardwareType != null && a.HardwareType.StartsWith("Gpu", StringComparison.OrdinalIgnoreCase)
                                    && a.Name != null && a.Name.IndexOf("fan", StringComparison.OrdinalIgnoreCase) >= 0
                                    && a.Value >= 0 && a.Value <= 100)
                        .OrderByDescending(a => a.Value).ToList();

        foreach (var r in gpuFans)
            parts.Add(r.Name + " " + r.Value.ToString("F0", inv) + " RPM (GPU)");
        foreach (var a in gpuPct)
            parts.Add(a.Value.ToString("F0", inv) + " % (GPU Fan)");
        // The nvidia-smi percent goes into the summary only when no other GPU reading exists, so
        // it is never listed twice.
        if (gpuFans.Count == 0 && gpuPct.Count == 0 && smi != null)
            parts.Add(smi.Percent.ToString("F0", inv) + " % (GPU Fan)");

        // The main value is chosen in priority order: CPU RPM, then GPU RPM, then GPU percent,
        // then nvidia-smi; for example a CPU fan at 2400 and a GPU fan at 0 give Display "2400
        // RPM" and All "CPU Fan 2400 RPM | GPU Fan 0 RPM (GPU)".
        if (cpuFans.Count > 0)
        {
            var r = cpuFans[0];
            st.Available = true;
            st.Rpm = r.Value;
            st.Source = r.Hardware ?? "";
            st.Display = r.Value.ToString("F0", inv) + " RPM";
        }
        else if (gpuFans.Count > 0)
        {
            var r = gpuFans[0];
            st.Available = true;
            st.IsGpu = true;
            st.Rpm = r.Value;
            st.Source = r.Hardware ?? "GPU";
            st.Display = r.Value.ToString("F0", inv) + " RPM (GPU)";
        }
        else if (gpuPct.Count > 0)
        {
            var a = gpuPct[0];
            st.Available = true;
            st.IsGpu = true;
            st.Percent = a.Value;
            st.Source = a.Hardware ?? "GPU";
            st.Display = a.Value.ToString("F0", inv) + " % (GPU Fan)";
        }
        else if (smi != null)
        {
            st.Available = true;
            st.IsGpu = true;
            st.Percent = smi.Percent;
            st.Source = "nvidia-smi";
            st.Display = smi.Percent.ToString("F0", inv) + " % (GPU Fan)";
        }

        st.All = string.Join(" | ", parts);
        // With no source at all, Display falls back to EcAutoText, and EcAuto, Sub and Tip switch
        // to their fallback texts too.
        if (!st.Available) st.Display = EcAutoText;
        return st;
    }

    /// <summary>
    /// Result of Resolve; Rpm and Percent stay NaN unless the chosen source provides that unit.
    /// </summary>
    public sealed class FanStatus
    {
        public bool Available;
        public bool IsGpu;
        public bool EcAuto => !Available;
        /// <summary>
        /// When available, Sub shows the source name, or the fixed label "Quạt" if the source is
        /// empty.
        /// </summary>
        public string Sub => !Available ? EcAutoSub : Source.Length > 0 ? Source : "Quạt";
        public string? Tip => !Available ? EcAutoTip : null;
        public string Display = "";
        public string All = "";
        public string Source = "";
        public double Rpm = double.NaN;
        public double Percent = double.NaN;
    }
}
