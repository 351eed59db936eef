/*
 * Finds NPU devices through WMI and the registry, pairs each one with a DXCore adapter by LUID,
 * reads its load from a PDH engine counter, and runs CPU, NPU and GPU tests whose results go into
 * NpuCheck lists. RunNpuSelfTest runs the NPU steps in a fixed order: device and driver checks,
 * DXCore matching, a Direct3D 12 device with compute queue and fence timing, a DirectML GEMM
 * compared with a CPU result, a Level Zero fallback when Direct3D 12 did not open, then load
 * polling and runtime and OS checks. COM interfaces are called by reading vtable slots and turning
 * them into delegates, and the methods that own those pointers release them in finally blocks.
 * Static caches are shared by all callers: the NPU list for 10 s, DXCore adapters for 30 s, the
 * primary LUID, and the load value for 900 ms. Each finished test is kept in a static Last…
 * property.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.Arm;
using System.Runtime.Intrinsics.X86;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace SysInfoWpf.Services
{
    /// <summary>
    /// Phát hiện & kiểm tra NPU (đơn vị xử lý AI) — kiểu Windows PC Health Check.
    ///
    /// Cách làm (bám tài liệu Microsoft):
    ///  1. Thiết bị NPU  = Win32_PnPEntity, lớp "ComputeAccelerator" (Intel/AMD/Qualcomm) hoặc tên chứa AI Boost / NPU.
    ///  2. DXCore    = IDXCoreAdapterFactory/List; NPU có thuộc tính Generic ML (D46140C4) — tài liệu gốc: "the
    ///                 property ML represents hardware that is a dedicated AI accelerator (NPU)".
    ///  3. Mở thật  = D3D12CreateDevice trên chính LUID đó (feature level GENERIC/CORE), tạo D3D12 Compute
    ///                 Queue + fence, đo thời gian hàng lệnh phản hồi fence trên NPU.
    ///  4. Task Manager & Bộ tải = bộ đếm GPU Engine (PDH) lọc theo LUID.
    ///  5. Runtime AI   = DirectML (mức tính năng FL), ONNX Runtime, Windows ML, Intel Level Zero, AMD Ryzen AI.
    /// </summary>
    public static partial class AiHardware
    {
        /// <summary>
        /// Returns an HRESULT. A negative value, or a zero factory pointer, means DXCore is
        /// unavailable, and callers then return an empty result instead of throwing.
        /// </summary>
        [DllImport("dxcore.dll", EntryPoint = "DXCoreCreateAdapterFactory", ExactSpelling = true)]
        private static extern int DXCoreCreateAdapterFactory(ref Guid riid, out IntPtr ppv);
        [DllImport("dxgi.dll", EntryPoint = "CreateDXGIFactory1", ExactSpelling = true)]
        private static extern int CreateDXGIFactory1(ref Guid riid, out IntPtr ppFactory);
        [DllImport("d3d11.dll", EntryPoint = "D3D11CreateDevice", ExactSpelling = true)]
        private static extern int D3D11CreateDevice(IntPtr pAdapter, int driverType, IntPtr software, uint flags, IntPtr pFeatureLevels, uint featureLevels, uint sdkVersion, out IntPtr ppDevice, out int pFeatureLevel, out IntPtr ppImmediateContext);
        /// <summary>
        /// Used by CompileHlsl to compile compute shader source. On success ppCode receives a blob
        /// the caller must release; ppErrorMsgs may receive a separate error blob.
        /// </summary>
        [DllImport("d3dcompiler_47.dll", EntryPoint = "D3DCompile", ExactSpelling = true)]
        private static extern int D3DCompile(IntPtr pSrcData, UIntPtr srcDataSize, IntPtr pSourceName, IntPtr pDefines, IntPtr pInclude, [MarshalAs(UnmanagedType.LPStr)] string pEntrypoint, [MarshalAs(UnmanagedType.LPStr)] string pTarget, uint flags1, uint flags2, out IntPtr ppCode, out IntPtr ppErrorMsgs);
        /// <summary>
        /// Called with the Generic and Core feature levels in turn. It succeeds only when it
        /// returns a non-negative HRESULT and a non-zero device.
        /// </summary>
        [DllImport("d3d12.dll", EntryPoint = "D3D12CreateDevice", ExactSpelling = true)]
        private static extern int D3D12CreateDevice(IntPtr adapter, int minimumFeatureLevel, ref Guid riid, out IntPtr device);

        // Bộ nhớ đệm ngắn hạn cho FindNpus — UI poll mỗi giây; cache 10 s mới dò PnP/registry 1 lần,
        // UI gọi InvalidateNpuCache khi nhận WM_DEVICECHANGE để refresh ngay khi cắm/rút thiết bị.
        private static readonly object _npuCacheLock = new();
        /// <summary>
        /// Holds the last enumerated NPU list, or null when it must be enumerated again. It is read
        /// and written only under _npuCacheLock, and callers only ever receive copies of it.
        /// </summary>
        private static List<NpuDevice>? _npuCache;
        /// <summary>
        /// UTC time at which _npuCache was filled. FindNpus compares it with NpuCacheTtlSeconds.
        /// </summary>
        private static DateTime _npuCacheAt;
        private const int NpuCacheTtlSeconds = 10;

        /// <summary>
        /// Xóa cache NPU (cho UI gọi khi nhận WM_DEVICECHANGE).
        /// </summary>
        public static void InvalidateNpuCache()
        {
            // Setting the list to null makes the next FindNpus enumerate no matter how old the
            // timestamp is. The lock keeps this from racing with the store in FindNpus.
            lock (_npuCacheLock)
            {
                _npuCache = null;
            }
        }

        /// <summary>
        /// Các NPU/AI accelerator Windows nhìn thấy: Driver NPU và chuẩn ML (Windows ML).
        /// </summary>
        public static List<NpuDevice> FindNpus(bool forceRefresh = false)
        {
            // This first lock only reads the cache. Enumeration happens outside any lock, so a
            // slow WMI query never blocks other callers.
            lock (_npuCacheLock)
            {
                // Example: if the cache was filled 9.5 s ago, 9.5 < 10 and a copy comes back. At
                // 10.0 s or later, or when forceRefresh is true, the list is built again.
                if (!forceRefresh && _npuCache != null &&
                    (DateTime.UtcNow - _npuCacheAt).TotalSeconds < NpuCacheTtlSeconds)
                    return new List<NpuDevice>(_npuCache);
            }

            // Two threads that both miss the cache can enumerate at the same time. Whichever
            // stores second wins, and both lists are equivalent.
            var list = FindNpusUncached();

            lock (_npuCacheLock)
            {
                _npuCache = list;
                _npuCacheAt = DateTime.UtcNow;
            }
            // Only the List is copied. The NpuDevice objects inside it are the same instances the
            // cache holds, so changing a device's fields changes what later callers see.
            return new List<NpuDevice>(list);
        }

        /// <summary>
        /// Runs in two independent phases: a WMI query that builds the device list, then DXCore
        /// LUID matching. A failure in either phase is logged and leaves whatever the other phase
        /// produced.
        /// </summary>
        private static List<NpuDevice> FindNpusUncached()
        {
            var list = new List<NpuDevice>();
            try
            {
                // Matches either the ComputeAccelerator PnP class or any of several name patterns,
                // so devices whose driver files them under another class are still found.
                string filter = "PNPClass = 'ComputeAccelerator' OR Name LIKE '%AI Boost%' OR Name LIKE '%NPU%' " +
                                "OR Name LIKE 'AMD IPU%' OR Name LIKE '%Hexagon%' OR Name LIKE '%Neural Processing%' " +
                                "OR Name LIKE '%XDNA%'";
                // Only these columns are requested. Name, DeviceID and ConfigManagerErrorCode feed
                // the device record, the registry lookup and the Working/ErrorText checks.
                const string cols = "Name,Manufacturer,PNPClass,DeviceID,Status,ConfigManagerErrorCode";
                foreach (var o in Wmi.Query("Win32_PnPEntity", "root\\cimv2", filter, "AI", cols, true, 30))
                {
                    string name = o.S("Name");
                    // Rows with an empty name are dropped before any registry work is done.
                    if (name.Length == 0) continue;
                    // "Input/Output NPU" là điều khiển vào-ra trong AMD IPU, không phải thiết bị tính toán.
                    if (name.IndexOf("Input", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    // ErrorCode is the Device Manager problem code. ErrorText turns it into a
                    // message, and 0 means no problem.
                    var d = new NpuDevice
                    {
                        Name = name,
                        Manufacturer = o.S("Manufacturer"),
                        PnpClass = o.S("PNPClass"),
                        DeviceId = o.S("DeviceID"),
                        Status = o.S("Status"),
                        ErrorCode = (int)o.L("ConfigManagerErrorCode")
                    };
                    // Fills in driver version, date and registration from the registry (or WMI as
                    // a fallback) before the device is added, so cached devices always carry
                    // driver data.
                    ReadDriver(d);
                    list.Add(d);
                }
            }
            catch (Exception ex) { Diag.Silent("AI.FindNpus", ex); }

            // Gắn LUID DXCore cho từng NPU (dò theo tên/PCI rồi đối chiếu NPU↔NPU và iGPU↔iGPU).
            try
            {
                // DXCore results are copied into NpuCatalog.NpuAdapterInfo because that is the
                // type the catalog matcher accepts. The copy holds only identity and attribute
                // fields.
                var dx = new List<NpuCatalog.NpuAdapterInfo>();
                foreach (var d in DxCoreAdapters())
                    dx.Add(new NpuCatalog.NpuAdapterInfo
                    {
                        Luid = d.Luid, VendorId = d.VendorId, DeviceId = d.DeviceId,
                        Description = d.Description, Graphics = d.Graphics, Compute = d.Compute, Ml = d.Ml
                    });
                // Each device is matched with a known LUID of 0, because none has been assigned
                // yet. The single-adapter fallback is allowed only when exactly one NPU was found,
                // so a lone device can take the only candidate.
                foreach (var n in list)
                {
                    var parsed = NpuCatalog.ParsePci(n.DeviceId);
                    var hit = NpuCatalog.MatchNpuAdapter(dx, 0, parsed.Vendor, parsed.Device,
                        n.Name, list.Count == 1);
                    // Devices with no match keep their existing Luid. Callers such as
                    // PrimaryNpuLuid treat 0 as not paired.
                    if (hit != null) n.Luid = hit.Luid;
                }
            }
            catch (Exception ex) { Diag.Silent("AI.MatchLuid", ex); }
            // The list is returned even if both phases failed. In that case it is simply empty.
            return list;
        }

        /// <summary>
        /// Tries the device's own registry keys first. It falls back to Win32_PnPSignedDriver only
        /// when the registry yields no driver version. Every failure is swallowed so enumeration
        /// goes on.
        /// </summary>
        private static void ReadDriver(NpuDevice d)
        {
            try
            {
                // With no DeviceID neither the Enum key nor the WMI filter can be built, so the
                // device keeps its default driver fields.
                if (string.IsNullOrWhiteSpace(d.DeviceId)) return;
                // Nguồn chuẩn: khóa registry của chính thiết bị trong Device Manager - luôn phản ánh driver
                // đang dùng thật (đọc thẳng nên không đụng cache của Win32_PnPSignedDriver).
                using (var enumKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Enum\" + d.DeviceId))
                {
                    // The Enum key's Driver value names the subkey under Control\Class that holds
                    // this device's driver settings. A missing key or value gives an empty string.
                    string classKey = ((enumKey?.GetValue("Driver") as string) ?? "").Trim();
                    if (classKey.Length > 0)
                    {
                        using var dev = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                            @"SYSTEM\CurrentControlSet\Control\Class\" + classKey);
                        if (dev != null)
                        {
                            // A missing or non-string value becomes an empty string, which the
                            // check below treats as not found.
                            d.DriverVersion = ((dev.GetValue("DriverVersion") as string) ?? "").Trim();
                            string rawDate = ((dev.GetValue("DriverDate") as string) ?? "").Trim();
                            // The parsed date is rewritten as dd/MM/yyyy, so a value with
                            // one-digit day and month comes out with both padded to two digits.
                            // RunNpuSelfTest later parses exactly that format to judge driver age.
                            if (rawDate.Length > 0)
                            {
                                // Các hãng ghi một trong hai dạng: M-d-yyyy (AMD) hoặc yyyy-MM-dd
                                // (AI Boost 32.x). Chuẩn hóa về dd/MM/yyyy như mọi dòng Driver khác trong app.
                                if (DateTime.TryParseExact(rawDate,
                                        new[] { "M-d-yyyy", "MM-dd-yyyy", "yyyy-MM-dd" },
                                        CultureInfo.InvariantCulture,
                                        DateTimeStyles.None, out DateTime parsed))
                                    d.DriverDate = parsed.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                                else
                                    d.DriverDate = rawDate; // định dạng lạ: giữ nguyên, không đoán bậy
                            }
                            // Reads UserModeDriverName and LevelZeroDriverPath from the same class
                            // key while it is still open.
                            ReadDriverRegistration(d, dev);
                            // Returns only when a version was found. Otherwise control falls
                            // through to the WMI query even if a date was already set.
                            if (d.DriverVersion.Length > 0) return;
                        }
                    }
                }
                // Phương án hai (thiết bị lạ chưa có khóa Control\Class): Win32_PnPSignedDriver.
                string id = d.DeviceId.Replace("\\", "\\\\").Replace("'", "\\'");
                // DeviceID was escaped just above: backslashes are doubled and single quotes get a
                // backslash, as WQL string literals require, because PnP IDs contain backslashes.
                var drv = Wmi.First("Win32_PnPSignedDriver", "root\\cimv2",
                    "DeviceID = '" + id + "'", "AI", "DriverVersion,DriverDate");
                // No matching driver row leaves the device's driver fields as they were.
                if (drv == null) return;
                d.DriverVersion = drv.S("DriverVersion");
                string raw = drv.S("DriverDate"); // 20240112000000.000000+000
                // The WMI value is a CIM datetime string. Only its first eight characters are
                // parsed as yyyyMMdd; shorter or malformed values leave DriverDate unchanged.
                if (raw.Length >= 8 && DateTime.TryParseExact(raw.Substring(0, 8), "yyyyMMdd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime wd))
                    d.DriverDate = wd.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
            }
            catch (Exception ex) { Diag.Silent("AI.ReadDriver", ex); }
        }

        /// <summary>
        /// Cách driver NPU đăng ký mình vào Windows (đọc từ khóa Control\Class đã mở):
        /// UserModeDriverName = DirectX 12 UMD (để Task Manager / Windows ML nhìn thấy);
        /// LevelZeroDriverPath = Intel Level Zero (đường các runtime tính AI dùng khi không mở được DirectX 12).
        /// Nhiều driver NPU chỉ có cái sau — Direct3D device không tạo được vẫn là ĐÚNG THIẾT KẾ.
        /// </summary>
        internal static void ReadDriverRegistration(NpuDevice d, Microsoft.Win32.RegistryKey clsKey)
        {
            // Fills the fields that D3D12OpenFailText and the Level Zero fallback use to decide
            // whether a failed Direct3D 12 open is expected.
            try
            {
                // InfSection and InfPath are only echoed in messages. D3D12OpenFailText also
                // searches InfSection for a build-specific suffix.
                d.InfSection = ((clsKey.GetValue("InfSection") as string) ?? "").Trim();
                d.InfPath = ((clsKey.GetValue("InfPath") as string) ?? "").Trim();
                // Hai giá trị này có thể là REG_SZ hoặc REG_MULTI_SZ tùy khai báo AddReg của INF.
                object? umd = clsKey.GetValue("UserModeDriverName");
                // For a multi-string, any entry that is non-blank and not the literal "<>" counts
                // as registered. For a single string, any non-blank text counts. A missing value
                // or another type gives false.
                d.D3D12UmdRegistered = umd switch
                {
                    string[] parts => parts.Any(s => !string.IsNullOrWhiteSpace(s) && s.Trim() != "<>"),
                    string s => s.Trim().Length > 0,
                    _ => false
                };
                // Only the first non-blank entry of a multi-string is kept, and the result is
                // trimmed.
                object? l0 = clsKey.GetValue("LevelZeroDriverPath");
                d.LevelZeroDriverPath = (l0 switch
                {
                    string[] parts => parts.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s)) ?? "",
                    string s => s,
                    _ => ""
                }).Trim();
                // LevelZeroRegistered simply mirrors whether a path was found. RunNpuSelfTest uses
                // it for vendors that LevelZeroLogic does not cover.
                d.LevelZeroRegistered = d.LevelZeroDriverPath.Length > 0;
            }
            catch (Exception ex)
            {
                Diag.Silent("AI.ReadDriverReg", ex);
                // On error the Direct3D 12 flag becomes null (unknown). D3D12OpenFailText then
                // falls through to its generic message instead of the by-design explanation.
                d.D3D12UmdRegistered = null;
            }
        }

        /// <summary>
        /// Code 0 gives an empty string, so callers can append it without a check. Codes without a
        /// dedicated message get a generic text carrying the number.
        /// </summary>
        public static string ErrorText(int code) => code switch
        {
            0 => "",
            10 => "Mã 10 - thiết bị không khởi động được (driver lỗi / không hợp phiên bản)",
            22 => "Mã 22 - thiết bị đang bị TẮT trong Device Manager",
            28 => "Mã 28 - CHƯA CÀI DRIVER",
            31 => "Mã 31 - driver không nạp được",
            43 => "Mã 43 - Windows dừng thiết bị do báo lỗi",
            45 => "Mã 45 - thiết bị hiện không kết nối (tắt trong BIOS / tiết kiệm điện)",
            _ => "Mã lỗi Device Manager " + code.ToString()
        };

        // ================================ DXCore (DirectX Core compute adapter) ============================
        // Slot COM trên x64 (IUnknown = 0-2): factory CreateAdapterList=3; list GetAdapter=3, GetAdapterCount=4;
        // adapter IsAttributeSupported=4, GetProperty=6, GetPropertySize=7.
        private static readonly Guid IID_IDXCoreAdapterFactory = new("78ee5945-c36e-4b13-a669-005dd11c0f06");
        /// <summary>
        /// Interface and attribute GUIDs passed to DXCore when creating adapter lists and querying
        /// adapters. They must stay byte-exact.
        /// </summary>
        private static readonly Guid IID_IDXCoreAdapterList = new("526c7776-40e9-459b-b711-f32ad76dfc28");
        private static readonly Guid IID_IDXCoreAdapter = new("f0db4c7f-fe5a-42a2-bd62-f2a6cf6fc83e");
        // tất cả được định nghĩa trong dxcore_interface.h
        private static readonly Guid ATTR_GRAPHICS = new("0c9ece4d-2f6e-4f01-8c96-e89e331b47b1");
        private static readonly Guid ATTR_COMPUTE = new("248e2800-a793-4724-abaa-23a6de1be090");
        private static readonly Guid ATTR_ML = new("b71b0d41-1088-422f-a27c-0250b7d3a988");
        /// <summary>
        /// Listed first in the enumeration order, so dedicated NPU adapters are the first ones
        /// collected.
        /// </summary>
        private static readonly Guid ATTR_HW_NPU = new("d46140c4-add7-451b-9e56-06fe8c3b58ed");
        /// <summary>
        /// Feature levels passed to D3D12CreateDevice. ProbeD3D12AndDml tries FL_1_0_GENERIC before
        /// FL_1_0_CORE.
        /// </summary>
        private const int FL_1_0_GENERIC = 0x100, FL_1_0_CORE = 0x1000, FL_11_0 = 0xb000;

        // Cache danh sách adapter DXCore 30 s.
        private static List<DxAdapter>? _dxCache;
        /// <summary>
        /// UTC time of the last DXCore enumeration. DxCoreAdapters reuses _dxCache for 30 s from
        /// this point.
        /// </summary>
        private static DateTime _dxAt;

        /// <summary>Tiến hành kiểm tra DXCore và danh sách các Adapter (GPU/NPU/Compute) trên hệ thống.</summary>
        public static List<DxAdapter> DxCoreAdapters()
        {
            // Returns the cached List instance itself, not a copy, so every caller within the 30 s
            // window shares the same objects.
            if (_dxCache != null && (DateTime.UtcNow - _dxAt).TotalSeconds < 30) return _dxCache;
            var result = new List<DxAdapter>();
            IntPtr factory = IntPtr.Zero, list = IntPtr.Zero;
            try
            {
                Guid iid = IID_IDXCoreAdapterFactory;
                // A factory failure returns before the cache assignment at the end, so the next
                // call tries again instead of caching the empty result.
                if (DXCoreCreateAdapterFactory(ref iid, out factory) < 0 || factory == IntPtr.Zero) return result;
                // One adapter can match several filters (NPU, ML, Compute). The LUID set keeps
                // only the first record of each.
                var seen = new HashSet<long>();
                // Liệt kê 3 lần: phần cứng (NPU), rồi ML, rồi Compute.
                foreach (var attr in new[] { ATTR_HW_NPU, ATTR_ML, ATTR_COMPUTE })
                {
                    Guid lIid = IID_IDXCoreAdapterList;
                    Guid[] filter = new[] { attr };
                    list = IntPtr.Zero;
                    try
                    {
                        // Slot 3 is CreateAdapterList, with one attribute GUID as the filter. A
                        // failure for one attribute skips only that attribute's pass.
                        int hr = Slot<CreateListFn>(factory, 3)(factory, 1, filter, ref lIid, out list);
                        if (hr < 0 || list == IntPtr.Zero) continue;
                    }
                    catch (Exception ex) { Diag.Silent("AI.DXCore.Attr", ex); continue; }
                    try
                    {
                        // Slot 4 returns the adapter count. The loop reads at most 16 adapters per
                        // filter.
                        uint count = Slot<GetCountFn>(list, 4)(list);
                        for (uint i = 0; i < count && i < 16; i++)
                        {
                            Guid aIid = IID_IDXCoreAdapter;
                            // An adapter that can't be fetched is skipped. The index loop goes on
                            // with the next one.
                            if (Slot<GetAdapterFn>(list, 3)(list, i, ref aIid, out IntPtr a) < 0 || a == IntPtr.Zero) continue;
                            try
                            {
                                var ad = new DxAdapter();
                                // Slot 4 of the adapter is IsAttributeSupported. One delegate is
                                // reused for the three attribute checks.
                                var isAttr = Slot<IsAttrFn>(a, 4);
                                Guid g1 = ATTR_GRAPHICS, g2 = ATTR_COMPUTE, g3 = ATTR_ML;
                                ad.Graphics = isAttr(a, ref g1);
                                ad.Compute = isAttr(a, ref g2);
                                ad.Ml = isAttr(a, ref g3);
                                ad.Description = PropString(a, 2); // DXCoreAdapterProperty::DriverDescription = 2
                                ad.Luid = PropInt64(a, 0);         // InstanceLuid = 0
                                // Each property read goes through PropBuf. A failed read yields 0
                                // or false rather than an exception.
                                ad.DedicatedMemory = (ulong)PropInt64(a, 7);
                                ad.Hardware = PropBool(a, 11);
                                ad.Integrated = PropBool(a, 12);
                                // Các thuộc tính MCDM cho NPU: phiên bản driver, model driver KMD,
                                // bộ nhớ dành riêng cho hệ thống, bộ nhớ chia sẻ.
                                ad.DriverVersion = (ulong)PropInt64(a, 1);
                                ad.KmdModel = (uint)PropInt64(a, 4);
                                ad.DedicatedSystemMemory = (ulong)PropInt64(a, 8);
                                ad.SharedSystemMemory = (ulong)PropInt64(a, 9);
                                // HardwareID: struct {uint VendorID; uint DeviceID; uint SubSysID; uint Revision}.
                                ReadHardwareId(a, ad);
                                // Add returns false for a LUID already seen, so a later filter
                                // pass never overwrites or duplicates an adapter.
                                if (seen.Add(ad.Luid)) result.Add(ad);
                            }
                            finally { Release(a); }
                        }
                    }
                    finally { Release(list); list = IntPtr.Zero; }
                }
            }
            catch (DllNotFoundException ex) { Diag.Silent("AiHardware.Catch", ex); }
            catch (EntryPointNotFoundException ex) { Diag.Silent("AiHardware.Catch", ex); }
            catch (Exception ex) { Diag.Silent("AI.DXCore", ex); }
            finally { Release(list); Release(factory); }
            // Reached after normal completion or a caught exception, so a DLL or entry-point
            // failure is cached as an empty list for 30 s.
            _dxCache = result; _dxAt = DateTime.UtcNow;
            return result;
        }

        /// <summary>Đọc một thuộc tính của adapter DXCore vào bộ đệm (GetPropertySize rồi GetProperty).</summary>
        private static IntPtr PropBuf(IntPtr ad, uint prop, out int size)
        {
            // Uses the two-call pattern: query the size, allocate, then fetch. A non-zero result
            // is an unmanaged buffer the caller must free with FreeHGlobal; zero means the
            // property is unavailable.
            size = 0;
            if (Slot<GetPropSizeFn>(ad, 7)(ad, prop, out nuint sz) < 0) return IntPtr.Zero;
            size = (int)sz.ToUInt32();
            // Sizes of 0 or above 4096 bytes are refused, so an implausible size from the driver
            // never reaches AllocHGlobal.
            if (size <= 0 || size > 4096) return IntPtr.Zero;
            IntPtr buf = Marshal.AllocHGlobal(size);
            // If the fetch fails the buffer is freed here, so callers only ever own buffers that
            // hold data.
            if (Slot<GetPropFn>(ad, 6)(ad, prop, sz, buf) < 0) { Marshal.FreeHGlobal(buf); return IntPtr.Zero; }
            return buf;
        }
        /// <summary>
        /// Reads the buffer as a NUL-terminated ANSI string and trims it. Any read failure gives
        /// "".
        /// </summary>
        private static string PropString(IntPtr ad, uint prop)
        {
            IntPtr buf = PropBuf(ad, prop, out int size);
            if (buf == IntPtr.Zero) return "";
            try { return (Marshal.PtrToStringAnsi(buf) ?? "").Trim(); }
            finally { Marshal.FreeHGlobal(buf); }
        }
        /// <summary>Lấy giá trị dạng Int64 của các thuộc tính Property của GPU thông qua COM interface.</summary>
        private static long PropInt64(IntPtr ad, uint prop)
        {
            // Returns 0 when the property is unavailable, which callers cannot tell apart from a
            // real zero.
            IntPtr buf = PropBuf(ad, prop, out int size);
            if (buf == IntPtr.Zero) return 0;
            try
            {
                // Builds the LUID from HighPart << 32 plus LowPart. The uint cast stops a low part
                // such as 0x80000000 from sign-extending and wiping the high bits. Example: Low
                // 0x80000000, High 1 gives 0x180000000.
                if (prop == 0 && size >= 8) // InstanceLuid: hai mảnh (LowPart + HighPart)
                    return ((long)Marshal.ReadInt32(buf, 4) << 32) | (uint)Marshal.ReadInt32(buf, 0);
                // Four-byte values are read as Int32 and sign-extended to long. Callers cast back
                // to uint or ulong.
                return size >= 8 ? Marshal.ReadInt64(buf) : Marshal.ReadInt32(buf);
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
        /// <summary>Đọc struct DXCORE_HARDWARE_ID {VendorID, DeviceID, SubSysID, Revision} của adapter.</summary>
        private static void ReadHardwareId(IntPtr ad, DxAdapter a)
        {
            // Property 3 is read as four consecutive 32-bit fields. Offsets 0, 4 and 12 are used,
            // and the subsystem field at offset 8 is skipped.
            IntPtr buf = PropBuf(ad, 3, out int size);
            if (buf == IntPtr.Zero) return;
            try
            {
                // A buffer shorter than the 16-byte structure leaves the adapter's ID fields
                // untouched.
                if (size < 16) return;
                a.VendorId = Marshal.ReadInt32(buf, 0);
                a.DeviceId = Marshal.ReadInt32(buf, 4);
                a.Revision = Marshal.ReadInt32(buf, 12);
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
        /// <summary>
        /// Only the first byte is tested, so any non-zero byte means true and a missing property
        /// means false.
        /// </summary>
        private static bool PropBool(IntPtr ad, uint prop)
        {
            IntPtr buf = PropBuf(ad, prop, out _);
            if (buf == IntPtr.Zero) return false;
            try { return Marshal.ReadByte(buf) != 0; }
            finally { Marshal.FreeHGlobal(buf); }
        }

        /// <summary>LUID của NPU chính: NPU đầu tiên hoạt động bình thường và đã ghép được LUID DXCore.</summary>
        public static long PrimaryNpuLuid()
        {
            // -1 means not computed yet. Once computed, the value is kept for the rest of the
            // process, including 0 for "no usable NPU"; InvalidateNpuCache does not reset it.
            if (_primaryLuid >= 0) return _primaryLuid;   // cache: liệt kê DXCore không cần làm lại
            long luid = 0;
            try
            {
                // Chỉ lấy NPU Windows xác nhận hoạt động bình thường.
                var nv = FindNpus().FirstOrDefault(d => d.Working && d.Luid != 0);
                if (nv != null) luid = nv.Luid;
            }
            catch (Exception ex) { Diag.Silent("AI.PrimaryNpu", ex); }
            // Failures are stored as 0 too, so this lookup runs at most once.
            _primaryLuid = luid;
            return luid;
        }

        /// <summary>Tải % hiện tại của NPU theo bộ đếm GPU Engine. Cache 900 ms; luồng nền quét PDH.</summary>
        public static double? NpuLoad(long luid)
        {
            // A zero LUID means no device was paired with a counter, so no load is reported.
            if (luid == 0) return null;
            // Gọi từ luồng nền: quét trực tiếp (giữ _engineLock quanh phép quét).
            // Gọi từ luồng UI: trả ngay giá trị cache; nếu cache đã quá 900 ms thì quét lại trên luồng nền
            // để tick UI 1 s không phải chờ. Giá trị trễ tối đa một chu kỳ, chấp nhận được cho chỉ báo.
            if (Dispatcher.FromThread(Thread.CurrentThread) == null)
                return SampleNpuLoad(luid);

            // Example: a value cached at tick 9,200 is fresh at tick 10,000 (800 ms old). At tick
            // 10,100 it is stale and a refresh starts.
            const int cacheMs = 900;
            long nowTick = Environment.TickCount64;
            double? cached;
            bool stale;
            // The lock only copies out a snapshot. Sampling happens outside it so the UI thread
            // never waits for PDH.
            lock (_npuLoadLock)
            {
                // The cache holds one LUID. Asking for a different LUID gives null now and
                // triggers a sample for the new one.
                bool cacheForThis = _npuCachedLuid == luid;
                cached = cacheForThis ? _npuCached : null;
                stale = !cacheForThis || (nowTick - _npuCachedAt) >= cacheMs;
            }
            // The CompareExchange from 0 to 1 lets only one background sample run at a time.
            // Callers arriving meanwhile get the old value without starting another task.
            if (stale && System.Threading.Interlocked.CompareExchange(ref _npuSampling, 1, 0) == 0)
                System.Threading.Tasks.Task.Run(() =>
                {
                    try { SampleNpuLoad(luid); }
                    finally { System.Threading.Interlocked.Exchange(ref _npuSampling, 0); }
                });
            // Returns the value from before any refresh just started, so the very first UI call
            // for a LUID returns null.
            return cached;
        }

        /// <summary>
        /// Stores the sampled value, null included, along with its LUID and tick. The UI path then
        /// treats it as fresh for 900 ms.
        /// </summary>
        private static double? SampleNpuLoad(long luid)
        {
            var value = SampleNpuLoadCore(luid);
            lock (_npuLoadLock)
            {
                _npuCached = value;
                _npuCachedLuid = luid;
                _npuCachedAt = Environment.TickCount64;
            }
            return value;
        }

        /// <summary>
        /// Under _engineLock, so the shared counter object is created and sampled by one thread at
        /// a time.
        /// </summary>
        private static double? SampleNpuLoadCore(long luid)
        {
            try
            {
                lock (_engineLock)
                {
                    // The PDH counter is created lazily on the first sample. An Initialize failure
                    // makes this sample return null.
                    if (_engine == null)
                    {
                        _engine = new PdhGpuEngineCounter();
                        if (!_engine.Initialize()) return null;
                    }
                    _engine.Sample();
                    // Lần quét đầu tiên chỉ kích hoạt bộ đếm và lấy baseline.
                    if (!_engine.IsPrimed) return null;
                    // Không tìm thấy engine của đúng LUID thì báo 0, không lấy tải của adapter khác
                    // (tránh gán nhầm tải Render của card đồ họa cho NPU).
                    return (_engine.TryGetLoad(luid, out var load)
                        ? Math.Max(0, Math.Min(100, load.TotalLoadPercent))
                        : 0);
                }
            }
            catch (Exception ex)
            {
                Diag.Silent("AI.NpuLoad", ex);
                return null;
            }
        }
        private static readonly object _npuLoadLock = new();
        /// <summary>
        /// Starting at long.MinValue/2 makes nowTick minus this value huge but not overflowing, so
        /// the first read counts as stale.
        /// </summary>
        private static long _npuCachedAt = long.MinValue / 2;
        private static double? _npuCached;
        private static long _npuCachedLuid;
        /// <summary>
        /// Only changed with Interlocked operations. It is set to 0 in a finally so a failed sample
        /// never blocks later refreshes.
        /// </summary>
        private static int _npuSampling;       // 0 = rảnh, 1 = có luồng nền đang quét
        private const int NpuCacheMs = 900;    // thời hạn giá trị tải NPU đã cache
        // _primaryLuid: LUID NPU chính, -1 = chưa dò.
        private static long _primaryLuid = -1;
        private static readonly object _engineLock = new();
        /// <summary>
        /// Shared PDH counter, created on first use and guarded by _engineLock.
        /// </summary>
        private static PdhGpuEngineCounter? _engine;

        // ISA / lệnh CPU dùng cho AI (INT8/VNNI/BF16/AMX)
        public static string CpuAiIsa()
        {
            // Items are added in a fixed order and joined with ", ". On hardware that is neither
            // x86 nor ARM with AdvSimd, or on an exception, the result is an empty string or the
            // items found so far.
            var parts = new List<string>();
            try
            {
                if (X86Base.IsSupported)
                {
                    // CPUID leaf 7 subleaf 0 supplies ebx, ecx and edx, and subleaf 1 supplies
                    // eax1. Each flag below tests one bit of these registers.
                    var (_, ebx, ecx, edx) = X86Base.CpuId(7, 0);
                    var (eax1, _, _, _) = X86Base.CpuId(7, 1);
                    // The runtime's Avx512F check is stricter than the CPUID bit: it is false when
                    // AVX-512 can't be used in this process. The AVX-512 items depend on it.
                    bool avx5 = Avx512F.IsSupported;
                    if (Avx2.IsSupported) parts.Add("AVX2 (INT8 qua VPMADDUBSW)");
                    if ((eax1 & (1 << 4)) != 0) parts.Add("AVX-VNNI");
                    if ((ecx & (1 << 11)) != 0 && avx5) parts.Add("AVX-512 VNNI");
                    if ((eax1 & (1 << 5)) != 0 && avx5) parts.Add("AVX-512 BF16");
                    // CPUID bit 16 set while Avx512F.IsSupported is false is reported as present
                    // but disabled, instead of being listed as usable.
                    if ((ebx & (1 << 16)) != 0 && !avx5) parts.Add("AVX-512 (CPU có nhưng đang tắt)");
                    if ((edx & (1 << 24)) != 0) parts.Add("AMX-TILE");
                    if ((edx & (1 << 25)) != 0) parts.Add("AMX-INT8");
                    if ((edx & (1 << 22)) != 0) parts.Add("AMX-BF16");
                }
                else if (AdvSimd.IsSupported)
                {
                    parts.Add("NEON");
                    if (Dp.IsSupported) parts.Add("DotProd (SDOT / UDOT INT8)");
                    if (Rdm.IsSupported) parts.Add("RDM");
                }
            }
            catch (Exception ex) { Diag.Silent("AI.Isa", ex); }
            return string.Join(", ", parts);
        }

        /// <summary>
        /// Holds one CPU benchmark run. The four rates are in GOPS (INT8) or GFLOPS (FP32), Threads
        /// is the worker count of the multi-thread runs, and Seconds is the total wall time
        /// including warm-up.
        /// </summary>
        public sealed class AiBenchResult
        {
            public double Int8Multi, Int8Single, Fp32Multi, Fp32Single;   // GOPS
            public int Threads;
            public string Path = "";
            public double Seconds;
            public string Summary => string.Format(CultureInfo.InvariantCulture,
                "INT8: {0:N0} GOPS (đa luồng) · {1:N0} GOPS (1 luồng)   ·   FP32: {2:N0} GFLOPS",
                Int8Multi, Int8Single, Fp32Multi);
        }

        /// <summary>
        /// Set only when RunAiBench completes. A cancelled run throws first and leaves the previous
        /// value.
        /// </summary>
        public static AiBenchResult? LastBench { get; private set; }

        /// <summary>
        /// Returns how many operations one call did so Measure can turn time into a rate. The work
        /// happens in registers; sink only keeps the result observable.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private static long Int8Block(int iters, ref int sink)
        {
            unchecked
            {
                // AVX2 path: eight independent accumulators keep the pipelines busy instead of
                // waiting on one dependency chain.
                if (Avx2.IsSupported)
                {
                    var acc0 = Vector256<int>.Zero; var acc1 = Vector256<int>.Zero; var acc2 = Vector256<int>.Zero; var acc3 = Vector256<int>.Zero;
                    var acc4 = Vector256<int>.Zero; var acc5 = Vector256<int>.Zero; var acc6 = Vector256<int>.Zero; var acc7 = Vector256<int>.Zero;
                    // a holds unsigned bytes and the weights signed bytes, as the
                    // unsigned-by-signed byte multiply-add needs. ones widens the 16-bit sums to
                    // 32 bits in the second multiply-add.
                    var a = Vector256.Create((byte)3); var b = Vector256.Create((byte)1); var ones = Vector256.Create((short)1);
                    var w1 = Vector256.Create((sbyte)1); var w2 = Vector256.Create((sbyte)2); var w3 = Vector256.Create((sbyte)3); var w4 = Vector256.Create((sbyte)4);
                    var w5 = Vector256.Create((sbyte)5); var w6 = Vector256.Create((sbyte)6); var w7 = Vector256.Create((sbyte)7); var w8 = Vector256.Create((sbyte)(-3));
                    for (int i = 0; i < iters; i++)
                    {
                        // Per accumulator: 32 byte multiplies summed pairwise to 16 shorts, then a
                        // multiply by one folds them into 8 ints.
                        acc0 = Avx2.Add(acc0, Avx2.MultiplyAddAdjacent(Avx2.MultiplyAddAdjacent(a, w1), ones));
                        acc1 = Avx2.Add(acc1, Avx2.MultiplyAddAdjacent(Avx2.MultiplyAddAdjacent(a, w2), ones));
                        acc2 = Avx2.Add(acc2, Avx2.MultiplyAddAdjacent(Avx2.MultiplyAddAdjacent(a, w3), ones));
                        acc3 = Avx2.Add(acc3, Avx2.MultiplyAddAdjacent(Avx2.MultiplyAddAdjacent(a, w4), ones));
                        acc4 = Avx2.Add(acc4, Avx2.MultiplyAddAdjacent(Avx2.MultiplyAddAdjacent(a, w5), ones));
                        acc5 = Avx2.Add(acc5, Avx2.MultiplyAddAdjacent(Avx2.MultiplyAddAdjacent(a, w6), ones));
                        acc6 = Avx2.Add(acc6, Avx2.MultiplyAddAdjacent(Avx2.MultiplyAddAdjacent(a, w7), ones));
                        acc7 = Avx2.Add(acc7, Avx2.MultiplyAddAdjacent(Avx2.MultiplyAddAdjacent(a, w8), ones));
                        a = Avx2.Add(a, b); // thay đổi nguồn để bộ tối ưu không dựng lại biểu thức hằng
                    }
                    var s = Avx2.Add(Avx2.Add(Avx2.Add(acc0, acc1), Avx2.Add(acc2, acc3)),
                                     Avx2.Add(Avx2.Add(acc4, acc5), Avx2.Add(acc6, acc7)));
                    // XORing one lane into sink keeps the accumulators live so the loop can't be
                    // removed as dead code.
                    sink ^= s.GetElement(0);
                    // Counted as 8 accumulators × 32 byte lanes × 2 (multiply and add) = 512 ops
                    // per iteration. With 4000 iterations that is 2,048,000 ops.
                    return iters * 8L * 32 * 2;
                }
                // Arm dot-product path: four accumulators, each step multiplying 16 signed bytes
                // and adding them in groups of four into 32-bit lanes.
                if (Dp.IsSupported)
                {
                    var acc0 = Vector128<int>.Zero; var acc1 = Vector128<int>.Zero; var acc2 = Vector128<int>.Zero; var acc3 = Vector128<int>.Zero;
                    var a = Vector128.Create((sbyte)3); var b = Vector128.Create((sbyte)1);
                    var c1 = Vector128.Create((sbyte)1); var c2 = Vector128.Create((sbyte)2); var c3 = Vector128.Create((sbyte)3); var c4 = Vector128.Create((sbyte)4);
                    for (int i = 0; i < iters; i++)
                    {
                        acc0 = Dp.DotProduct(acc0, a, c1);
                        acc1 = Dp.DotProduct(acc1, a, c2);
                        acc2 = Dp.DotProduct(acc2, a, c3);
                        acc3 = Dp.DotProduct(acc3, a, c4);
                        a = AdvSimd.Add(a, b);
                    }
                    sink ^= AdvSimd.Add(AdvSimd.Add(acc0, acc1), AdvSimd.Add(acc2, acc3)).GetElement(0);
                    // 4 accumulators × 16 bytes × 2 = 128 ops per iteration.
                    return iters * 4L * 16 * 2;
                }
                // Scalar fallback with one multiply and one add per iteration, so the result is
                // counted as 2 ops each.
                int s2 = 0;
                sbyte a2 = 3;
                sbyte b2 = 5;
                for (int i = 0; i < iters; i++)
                {
                    s2 += (a2 * b2);
                    a2 += 1;
                }
                sink ^= s2;
                return iters * 2L; // ops tối thiểu
            }
        }

        /// <summary>
        /// FP32 counterpart of Int8Block with the same contract: it returns the operation count and
        /// keeps the result observable through sink.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private static long FmaBlock(int iters, ref float sink)
        {
            unchecked
            {
                // x86 path with ten independent 8-lane FMA chains. Each chain computes r = r·x0 +
                // c.
                if (Fma.IsSupported)
                {
                    // 10 chuỗi FMA độc lập × 8 lane × 2 ops(FMA=2)
                    var x0 = Vector256.Create(1.0001f); var c = Vector256.Create(0.9999f);
                    var r0 = Vector256.Create(1f); var r1 = r0; var r2 = r0; var r3 = r0; var r4 = r0; var r5 = r0; var r6 = r0; var r7 = r0; var r8 = r0; var r9 = r0;
                    for (int i = 0; i < iters; i++)
                    {
                        r0 = Fma.MultiplyAdd(r0, x0, c); r1 = Fma.MultiplyAdd(r1, x0, c);
                        r2 = Fma.MultiplyAdd(r2, x0, c); r3 = Fma.MultiplyAdd(r3, x0, c);
                        r4 = Fma.MultiplyAdd(r4, x0, c); r5 = Fma.MultiplyAdd(r5, x0, c);
                        r6 = Fma.MultiplyAdd(r6, x0, c); r7 = Fma.MultiplyAdd(r7, x0, c);
                        r8 = Fma.MultiplyAdd(r8, x0, c); r9 = Fma.MultiplyAdd(r9, x0, c);
                    }
                    var s = Avx.Add(Avx.Add(Avx.Add(r0, r1), Avx.Add(r2, r3)), Avx.Add(Avx.Add(Avx.Add(r4, r5), Avx.Add(r6, r7)), Avx.Add(r8, r9)));
                    sink += s.GetElement(0);
                    // 10 chains × 8 lanes × 2 (multiply and add) = 160 ops per iteration, so 4000
                    // iterations count as 640,000.
                    return (long)iters * 10 * 8 * 2;
                }
                if (AdvSimd.IsSupported)
                {
                    // Arm path. FusedMultiplyAdd(c, r, x0) computes c + r·x0, the same recurrence
                    // as the x86 path, over 8 chains of 4 lanes.
                    var x0 = Vector128.Create(1.0001f); var c = Vector128.Create(0.9999f);
                    var r0 = Vector128.Create(1f); var r1 = r0; var r2 = r0; var r3 = r0; var r4 = r0; var r5 = r0; var r6 = r0; var r7 = r0;
                    for (int i = 0; i < iters; i++)
                    {
                        r0 = AdvSimd.FusedMultiplyAdd(c, r0, x0); r1 = AdvSimd.FusedMultiplyAdd(c, r1, x0);
                        r2 = AdvSimd.FusedMultiplyAdd(c, r2, x0); r3 = AdvSimd.FusedMultiplyAdd(c, r3, x0);
                        r4 = AdvSimd.FusedMultiplyAdd(c, r4, x0); r5 = AdvSimd.FusedMultiplyAdd(c, r5, x0);
                        r6 = AdvSimd.FusedMultiplyAdd(c, r6, x0); r7 = AdvSimd.FusedMultiplyAdd(c, r7, x0);
                    }
                    sink += r0.GetElement(0) + r1.GetElement(0) + r2.GetElement(0) + r3.GetElement(0) + r4.GetElement(0) + r5.GetElement(0) + r6.GetElement(0) + r7.GetElement(0);
                    // 8 chains × 4 lanes × 2 = 64 ops per iteration.
                    return (long)iters * 8 * 4 * 2;
                }
                // Scalar fallback: one dependent multiply-add chain, counted as 2 ops per
                // iteration.
                float f = 1.0f;
                for (int i = 0; i < iters; i++) f = f * 1.0001f + 0.9999f;
                sink += f;
                return iters * 2L;
            }
        }

        /// <summary>
        /// Warm-up plus four timed phases, each run twice through Best. At default sizes the timed
        /// work is about 0.3 + 2 × (0.4 + 0.7 + 0.4 + 0.7) = 4.7 s. The token aborts it with
        /// OperationCanceledException.
        /// </summary>
        public static AiBenchResult RunAiBench(Action<double, string>? progress, CancellationToken ct)
        {
            // The multi-thread phases use one worker per logical processor reported by the
            // runtime.
            int n = Environment.ProcessorCount;
            var r = new AiBenchResult { Threads = n };
            // Only a label. The FP32 kernel is chosen on its own inside FmaBlock, by Fma or
            // AdvSimd.
            r.Path = Avx2.IsSupported ? (Fma.IsSupported ? "AVX2 (VPMADDUBSW) + FMA3" : "AVX2 (VPMADDUBSW)")
                   : Dp.IsSupported ? "ARM NEON DotProd (SDOT)" : "Vô hướng (CPU không có lệnh SIMD hỗ trợ)";
            var sw = Stopwatch.StartNew();

            // Giai đoạn làm nóng để CPU lên xung nhịp boost, tránh đo phải lúc đang sụt turbo
            void Warm(int threads) { Measure(threads, false, 300, ct); }
            // Progress fractions rise from 0.02 to 1.0, and each phase reports before it starts.
            progress?.Invoke(0.02, "Làm nóng CPU (lên xung)...");
            Warm(n);

            // Each line runs one phase and stores the better of its two measurements.
            progress?.Invoke(0.10, "INT8 - 1 luồng...");   r.Int8Single = Best(1, false, 400, ct);
            progress?.Invoke(0.28, "INT8 - " + n + " luồng...");  r.Int8Multi = Best(n, false, 700, ct);
            progress?.Invoke(0.58, "FP32 - 1 luồng...");   r.Fp32Single = Best(1, true, 400, ct);
            progress?.Invoke(0.76, "FP32 - " + n + " luồng...");  r.Fp32Multi = Best(n, true, 700, ct);
            // Covers warm-up and every measurement, not only the timed windows.
            r.Seconds = sw.Elapsed.TotalSeconds;
            progress?.Invoke(1.0, "Xong");
            // Stored last, so LastBench never holds a half-filled result.
            LastBench = r;
            return r;
        }

        /// <summary>
        /// The higher of two runs is kept, so a run slowed by a brief interruption does not set the
        /// score. Cancellation inside either Measure call propagates out.
        /// </summary>
        private static double Best(int threads, bool fp, int ms, CancellationToken ct)
        {
            // Lấy max của 2 lần đo để bù nhiễu
            double a = Measure(threads, fp, ms, ct);
            double b = Measure(threads, fp, ms, ct);
            return Math.Max(a, b);
        }

        /// <summary>
        /// Starts threads workers that run their kernel for ms milliseconds, then returns the
        /// combined rate in billions of operations per second.
        /// </summary>
        private static double Measure(int threads, bool fp, int ms, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            long totalOps = 0;
            var dur = TimeSpan.FromMilliseconds(ms);
            // Tất cả luồng xuất phát cùng lúc qua Barrier và đo đồng bộ chính đoạn tính toán đó
            using var gate = new Barrier(threads + 1);
            var workers = new Thread[threads];
            for (int t = 0; t < threads; t++)
            {
                // Each worker has its own sinks and op counter. Shared state is touched only
                // through the Interlocked.Add at the end.
                workers[t] = new Thread(() =>
                {
                    int sink = 0; float fsink = 0;
                    long ops = 0;
                    gate.SignalAndWait(); // chờ tín hiệu xuất phát đồng loạt
                    var sw = Stopwatch.StartNew();
                    // Work is done in 4000-iteration blocks, so a thread may overshoot the window
                    // by up to one block.
                    while (sw.Elapsed < dur && !ct.IsCancellationRequested)
                        ops += fp ? FmaBlock(4000, ref fsink) : Int8Block(4000, ref sink);
                    double sec = sw.Elapsed.TotalSeconds;
                    // Normalises to the nominal window: 1e9 ops done in 0.42 s with ms = 400 adds
                    // about 952 million. A 0.001 s floor avoids dividing by zero.
                    Interlocked.Add(ref totalOps, (long)(ops / Math.Max(sec, 0.001) * (ms / 1000.0)));
                    // Reading both sinks in a condition keeps the kernel results observable. It
                    // compares them against fixed constants and normally writes nothing.
                    if (sink == 24301 && fsink == 1.2345f) Console.Write("");
                }) { IsBackground = true, Name = "AiBench" };
                workers[t].Start();
            }
            gate.SignalAndWait(); // bắt đầu ngay khi mọi luồng sẵn sàng
            // Join waits for every worker, so totalOps is complete before the rate is computed.
            foreach (var w in workers) w.Join();
            // A cancelled run still lets the workers stop at their next block check, then throws
            // here instead of returning a partial rate.
            ct.ThrowIfCancellationRequested();
            // Example: four workers that each contributed 952e6 over a 400 ms window give 3.81e9 /
            // 0.4 / 1e9 ≈ 9.5 GOPS.
            return totalOps / (ms / 1000.0) / 1e9; // GOPS (hoặc GFLOPS cho FP)
        }

        // ================================= Kiểm thử NPU đầy đủ ==================================

        public static NpuTestResult? LastNpuTest { get; private set; }

        /// <summary>
        /// Chạy kiểm tra đầy đủ trên <paramref name="npu"/>: driver của hãng → Windows ML/DXCore
        /// nhìn thấy thiết bị → Direct3D 12 mở được lên NPU → Compute Queue → đo tải qua Task Manager → runtime AI → Windows.
        /// </summary>
        public static NpuTestResult RunNpuSelfTest(NpuDevice? npu, Action<double, string>? progress, CancellationToken ct)
        {
            // Checks are appended to r.Checks in the order they run. Every normal exit goes
            // through Finish so Seconds and LastNpuTest are set. Cancellation exits throw instead.
            var sw = Stopwatch.StartNew();
            var r = new NpuTestResult();
            var C = r.Checks;
            progress?.Invoke(0.03, "Tìm NPU trong Windows...");
            // OrderByDescending on Working puts working devices first. Because the sort is stable,
            // FindNpus order is kept among equal devices.
            if (npu == null)
                npu = FindNpus().OrderByDescending(d => d.Working).FirstOrDefault();
            r.Device = npu;
            // With no device, one Fail check is recorded and the test ends there.
            if (npu == null)
            {
                C.Add(new NpuCheck("Thiết bị NPU trong Windows", NpuCheckState.Fail,
                    "Không thấy NPU (lớp Compute Accelerator) - chip không có NPU, NPU tắt trong BIOS hoặc chưa cài driver", true));
                Finish(r, sw, progress);
                return r;
            }
            // The PCI vendor and device IDs parsed from the PnP DeviceID drive both catalog
            // identification and the vendor-specific hints later on.
            var parsed = NpuCatalog.ParsePci(npu.DeviceId);
            r.Arch = NpuCatalog.Identify(parsed.Vendor, parsed.Device, npu.Name);
            // Working decides Pass or Fail. On Fail the Device Manager code text and the WMI
            // Status are shown.
            C.Add(npu.Working
                ? new NpuCheck("Thiết bị NPU trong Windows", NpuCheckState.Pass,
                    npu.Name + " - hoạt động bình thường (Mã lỗi 0)", true)
                : new NpuCheck("Thiết bị NPU trong Windows", NpuCheckState.Fail,
                    ErrorText(npu.ErrorCode) + (npu.Status.Length > 0 ? " (" + npu.Status + ")" : ""), true));

            progress?.Invoke(0.10, "Kiểm tra driver NPU của hãng...");
            // An empty version means neither the registry nor WMI supplied a driver version.
            if (npu.DriverVersion.Length == 0)
                C.Add(new NpuCheck("Driver NPU của hãng", NpuCheckState.Fail,
                    "Chưa có driver - cài driver NPU từ trang hỗ trợ của hãng máy / Intel / AMD / Qualcomm", true));
            else
            {
                var state = NpuCheckState.Pass;
                string det = "Phiên bản " + npu.DriverVersion + (npu.DriverDate.Length > 0 ? ", ngày " + npu.DriverDate : "");
                // Parses the dd/MM/yyyy form ReadDriver writes. Dates left in an unknown raw form
                // fail to parse and never raise the age warning. 540 days is about 18 months.
                if (DateTime.TryParseExact(npu.DriverDate, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dd)
                    && (DateTime.Now - dd).TotalDays > 540)
                {
                    state = NpuCheckState.Warn;
                    det += " - đã hơn 18 tháng; bản mới thường nhanh hơn và hỗ trợ thêm mô hình AI";
                }
                C.Add(new NpuCheck("Driver NPU của hãng", state, det, true));
            }

            // ------------ 2. Windows ML qua DXCore: adapter + kiến trúc bộ tăng tốc AI ------------
            progress?.Invoke(0.18, "Kiểm tra Windows ML / DXCore & kiến trúc nhân AI...");
            DxAdapter? match = null;
            // Stays null when DXCore enumeration threw. DxCoreNoMatchMessage receives that as dxOk
            // = false and a count of 0.
            List<NpuCatalog.NpuAdapterInfo>? dxRaw = null;
            bool dxOk = false;
            try
            {
                // May return the shared 30-second cached list rather than a fresh enumeration.
                var dx = DxCoreAdapters();
                dxOk = true;
                dxRaw = new List<NpuCatalog.NpuAdapterInfo>();
                foreach (var d in dx)
                    dxRaw.Add(new NpuCatalog.NpuAdapterInfo
                    {
                        Luid = d.Luid, VendorId = d.VendorId, DeviceId = d.DeviceId,
                        Description = d.Description, Graphics = d.Graphics, Compute = d.Compute, Ml = d.Ml
                    });
                // Unlike FindNpus, the device's known LUID is passed here so an adapter already
                // paired is found directly.
                var hit = NpuCatalog.MatchNpuAdapter(dxRaw, npu.Luid, parsed.Vendor, parsed.Device,
                    npu.Name, allowSingleFallback: true);
                if (hit != null)
                    match = dx.FirstOrDefault(a => a.Luid == hit.Luid);
            }
            catch (Exception ex) { Diag.Silent("AI.Test.DXCore", ex); }
            r.Adapter = match;
            // A working device with a driver version is treated as usable through vendor runtimes.
            // That lowers later DXCore and Direct3D 12 failures from Fail to Warn.
            bool vendorPathOk = npu.Working && npu.DriverVersion.Length > 0;
            if (match == null)
            {
                C.Add(new NpuCheck("Windows ML / DXCore nhìn thấy NPU", vendorPathOk ? NpuCheckState.Warn : NpuCheckState.Fail,
                    NpuCatalog.DxCoreNoMatchMessage(Environment.OSVersion.Version.Build, dxOk, dxRaw?.Count ?? 0)
                    + (vendorPathOk ? " NPU vẫn dùng được qua runtime riêng của hãng: " + VendorRuntimeHint(parsed.Vendor) : ""), !vendorPathOk));
                C.Add(new NpuCheck("Chẩn đoán DXCore (DXCore thực tế thấy gì)", NpuCheckState.Info,
                    NpuCatalog.DescribeDxCoreAdapters(dxRaw), false));
            }
            else
            {
                C.Add(new NpuCheck("Windows ML / DXCore nhìn thấy NPU", NpuCheckState.Pass,
                    match.Description + (match.IsNpu ? " · bộ tăng tốc AI chuyên dụng (Generic ML)" : " · hỗ trợ cả ML + Compute"), true));
                // When the PCI data from PnP did not identify the architecture, the adapter's own
                // vendor and device IDs are tried.
                if (r.Arch == null && match.VendorId != 0)
                    r.Arch = NpuCatalog.Identify(match.VendorId, match.DeviceId, match.Description);
                if (r.Arch != null && r.Arch.Engines.Length > 0)
                    C.Add(new NpuCheck("Cấu trúc nhân AI & Tập dữ liệu chuẩn", NpuCheckState.Info,
                        r.Arch.Engines + " · Hỗ trợ chuẩn: " + r.Arch.Precision + " · Khung AI: " + r.Arch.Frameworks, false));
                // KmdModelText may return an empty string, in which case no MCDM row is added.
                string kmd = NpuCatalog.KmdModelText(match.KmdModel, match.IsNpu);
                if (kmd.Length > 0)
                    C.Add(new NpuCheck("Mô hình driver hạt nhân (MCDM)", NpuCheckState.Info,
                        kmd + (match.DriverVersion != 0 ? " · build " + NpuCatalog.DriverVersionText(match.DriverVersion) : ""), false));
                // Memory figures come from the DXCore properties. A zero dedicated size is
                // described as unified memory.
                C.Add(new NpuCheck("Bộ nhớ NPU được phép truy cập", NpuCheckState.Info,
                    "Dùng chung RAM hệ thống tối đa " + NpuCatalog.Bytes(match.SharedSystemMemory)
                    + (match.DedicatedSystemMemory > 0 ? " · dành riêng " + NpuCatalog.Bytes(match.DedicatedSystemMemory) : "")
                    + (match.DedicatedMemory > 0 ? " · bộ nhớ riêng " + NpuCatalog.Bytes(match.DedicatedMemory) : " · kiến trúc Unified Memory (chia sẻ trực tiếp RAM hệ thống)"), false));
            }
            ct.ThrowIfCancellationRequested();

            // Prefers the LUID of the matched adapter. Otherwise it uses whatever FindNpus
            // assigned, which may be 0.
            long luid = match != null ? match.Luid : npu.Luid;
            if (luid != 0)
                NpuLoad(luid); // khởi tạo bộ đếm - Windows chỉ thống kê sau lần mở đầu tiên

            // ------------ 3. Mở Direct3D 12 trên chính NPU ------------
            progress?.Invoke(0.32, "Mở thiết bị DirectX 12 & kiểm tra hàng lệnh trên NPU...");
            // Direct3D 12 needs a DXCore adapter, so without a match the step is recorded as
            // skipped.
            if (match == null)
                C.Add(new NpuCheck("Mở thiết bị DirectX 12 trên NPU", NpuCheckState.Skip, "Bỏ qua - DXCore không thấy NPU", true));
            else
                ProbeD3D12AndDml(match.Luid, r, C, progress, ct, vendorPathOk, VendorRuntimeHint(parsed.Vendor));

            // After this check, the Level Zero fallback runs only when Direct3D 12 did not open,
            // the device works, and either LevelZeroLogic covers the vendor or the vendor is
            // unknown but the driver registered a Level Zero path.
            ct.ThrowIfCancellationRequested();
            // DirectX 12 không mở được và NPU xác nhận hoạt động ⇒ thử đường Level Zero của driver
            // (Intel OpenVINO NPU plugin / Windows ML NPU EP), không coi là lỗi.
            if (!r.D3D12Opened && npu.Working
                && (LevelZeroLogic.AppliesTo(parsed.Vendor) || (parsed.Vendor == 0 && npu.LevelZeroRegistered)))
                ProbeLevelZero(npu, r, C, progress, ct);

            ct.ThrowIfCancellationRequested();
            // From here the load counter is polled, so it has had the Direct3D 12 or Level Zero
            // work to observe.
            if (progress != null) progress(0.80, "Đọc bộ đếm tải NPU (Task Manager PDH)...");
            double? load = null;
            if (luid != 0)
            {
                // Six polls, 70 ms apart (about 420 ms), track the latest and the highest load.
                // Null readings, such as before the baseline is primed, are skipped.
                for (int i = 0; i < 6 && !ct.IsCancellationRequested; i++)
                {
                    Thread.Sleep(70);
                    double? now = NpuLoad(luid);
                    if (!now.HasValue) continue;
                    load = now;
                    if (!r.PeakLoadPercent.HasValue || now.Value > r.PeakLoadPercent.Value)
                        r.PeakLoadPercent = now.Value;
                }
            }
            // Pass needs at least one reading. Otherwise the Warn text depends on the OS build and
            // on whether FindNpus assigned a LUID.
            C.Add(load.HasValue
                ? new NpuCheck("Bộ đếm tải NPU (Task Manager)", NpuCheckState.Pass,
                    "Hoạt động tốt · Tải hiện tại: " + Math.Round(load.Value).ToString(CultureInfo.InvariantCulture) + " %" + (r.PeakLoadPercent.HasValue && r.PeakLoadPercent.Value > 0 ? " (đỉnh trong bài kiểm tra: " + Math.Round(r.PeakLoadPercent.Value) + " %)" : ""), false)
                : new NpuCheck("Bộ đếm tải NPU (Task Manager)", NpuCheckState.Warn,
                    (Environment.OSVersion.Version.Build >= 26100
                    ? "Chưa đọc được tải NPU: " + (npu.Luid == 0 ? "chưa ghép được NPU với bộ đếm GPU Engine (thiếu LUID từ DXCore)" : "bộ đếm GPU Engine chưa có engine của LUID NPU") + " - cập nhật driver NPU mới nhất"
                    : "Windows chưa công bố tải NPU - cần Windows 11 24H2 và driver NPU mới để Task Manager hiện cột NPU"), false));

            // ------------ 5. Runtime AI ------------
            ct.ThrowIfCancellationRequested();
            if (progress != null) progress(0.88, "Kiểm tra thư viện Runtime AI trên hệ thống...");
            // Looks only for files and folders on disk. Nothing is loaded.
            string runtimes = DetectAiRuntimes();
            C.Add(new NpuCheck("Thư viện Runtime AI sẵn có trên Windows", NpuCheckState.Info, runtimes, false));

            // ------------ 6. Windows & Studio Effects ------------
            if (progress != null) progress(0.94, "Kiểm tra Windows & Studio Effects...");
            {
                // Build thresholds: 26100 or above is Pass, 22000 to 26099 is Info (22631, say,
                // lands here), and anything lower is Warn.
                int build = Environment.OSVersion.Version.Build;
                C.Add(build >= 26100
                    ? new NpuCheck("Phiên bản Windows", NpuCheckState.Pass, "Windows 11 bản dựng " + build + " (24H2+) - hỗ trợ đầy đủ NPU (Task Manager, Windows ML, Copilot+)", false)
                    : build >= 22000
                        ? new NpuCheck("Phiên bản Windows", NpuCheckState.Info, "Windows 11 bản dựng " + build + " - NPU dùng được; nâng lên 24H2 (build 26100+) sẽ mở khóa thêm tính năng AI mới", false)
                        : new NpuCheck("Phiên bản Windows", NpuCheckState.Warn, "Windows 10 bản dựng " + build + " - NPU chỉ dùng được qua phần mềm riêng của hãng", false));
                // Queries WMI for a PnP device whose name contains Studio Effects. Absence is only
                // Info.
                bool studio = HasStudioEffects();
                C.Add(new NpuCheck("Windows Studio Effects (Camera / Micro AI trên NPU)",
                    studio ? NpuCheckState.Pass : NpuCheckState.Info,
                    studio ? "Đang bật - xóa phông nền, giao tiếp ánh mắt (Eye Contact), tự đóng khung hình và lọc ồn AI chạy trực tiếp trên NPU"
                           : "Không thấy - dòng máy hoặc webcam không đi kèm gói Studio Effects (không ảnh hưởng hiệu năng NPU)", false));
            }
            Finish(r, sw, progress);
            return r;
        }

        /// <summary>
        /// Shared exit for RunNpuSelfTest: it stamps the elapsed time, publishes the result and
        /// reports completion at 1.0.
        /// </summary>
        private static void Finish(NpuTestResult r, Stopwatch sw, Action<double, string>? progress)
        {
            r.Seconds = sw.Elapsed.TotalSeconds;
            LastNpuTest = r;
            if (progress != null) progress(1.0, "Xong");
        }

        /// <summary>
        /// Nơi runtime AI của hãng dùng NPU thay cho DirectX 12 — theo vendor ID PCI
        /// (dùng chung với NpuCatalog.ParsePci).
        /// </summary>
        private static string VendorRuntimeHint(int ven) => ven switch
        {
            0x8086 => "Intel OpenVINO (NPU plugin) — cài “Intel NPU Driver” mới nhất từ intel.com.",
            0x1022 => "AMD Ryzen AI Software (ONNX Runtime + Vitis AI) — cài “AMD Ryzen AI / IPU Driver” từ amd.com.",
            0x17CB or 0x4D4F or 0x5143 => "Qualcomm AI Engine Direct (QNN / ONNX Runtime QNN) — cập nhật driver qua Windows Update / trang hãng máy.",
            _ => "runtime AI đi kèm driver của hãng."
        };

        /// <summary>
        /// Đo NPU trực tiếp qua Intel Level Zero khi driver không bật đường DirectX 12: thông số thiết bị,
        /// độ trễ hàng lệnh và sao chép bộ nhớ DMA.
        /// </summary>
        private static void ProbeLevelZero(NpuDevice npu, NpuTestResult res, List<NpuCheck> C, Action<double, string>? progress, CancellationToken ct)
        {
            // A failure to search for the loader is treated like not finding one.
            string loader = "";
            try { loader = LevelZeroNpu.FindLoader(npu.LevelZeroDriverPath); }
            catch (Exception ex) { Diag.Silent("AI.Test.L0.Find", ex); }
            // Without a loader the step is silent unless the driver registered a Level Zero path.
            // In that case a Skip explains that the loader DLL was not found.
            if (loader.Length == 0)
            {
                if (npu.LevelZeroRegistered)
                    C.Add(new NpuCheck("Đo NPU qua Intel Level Zero (driver gốc)", NpuCheckState.Skip,
                        "Bỏ qua - driver có đăng ký Level Zero nhưng không thấy ze_loader.dll (System32 / thư mục driver NPU)", false));
                return;
            }
            progress?.Invoke(0.60, "DirectX 12 không có trên NPU – đo trực tiếp qua Intel Level Zero (driver gốc)...");
            LevelZeroNpuResult l0;
            // Any exception from the probe is logged and ends the step without adding a check.
            try { l0 = LevelZeroNpu.Run(loader, ct, 200, 64UL * 1024 * 1024, 6); }
            catch (Exception ex) { Diag.Silent("AI.Test.L0", ex); return; }
            // The raw probe result is kept on the test result even if it failed or the run was
            // cancelled.
            res.LevelZero = l0;
            // On cancellation nothing more is added, but the stored raw data stays.
            if (ct.IsCancellationRequested) return;
            // A failed probe is Warn when the driver registered Level Zero, and only Skip when it
            // did not.
            if (!l0.Ok)
            {
                C.Add(new NpuCheck("Đo NPU qua Intel Level Zero (driver gốc)",
                    npu.LevelZeroRegistered ? NpuCheckState.Warn : NpuCheckState.Skip,
                    "Không đo được qua Level Zero: " + l0.Error + " · ze_loader " + l0.LoaderVersion + " (" + l0.LoaderPath + ")", false));
                return;
            }
            var inv = CultureInfo.InvariantCulture;
            // These fields overwrite anything the Direct3D 12 path may have set, so the stored
            // figures come from Level Zero.
            res.DeviceInitMs = l0.InitMs;
            res.DispatchLatencyUs = l0.LatencyMeanUs;
            res.LatencyMedianUs = l0.LatencyMedianUs;
            // Level Zero has a single median, so it fills both LatencyMedianUs and LatencyP50Us.
            res.LatencyP50Us = l0.LatencyMedianUs;
            res.LatencyP95Us = l0.LatencyP95Us;
            res.LatencyMinUs = l0.LatencyMinUs;
            res.LatencyMaxUs = l0.LatencyMaxUs;
            res.LatencyFailedRounds = l0.LatencyTimeouts;
            res.CommandRateOps = l0.CommandRateOps;
            // Memory fields are set only when the copy test succeeded. Otherwise they keep their
            // previous values.
            if (l0.CopyOk)
            {
                res.MemoryAllocMb = l0.CopyMb;
                res.MemoryBandwidthGbs = l0.CopyH2DGbs;
            }
            // LevelZeroLogic converts the raw core clock. A result of 0 or less drops the clock
            // text from the message.
            double mhz = LevelZeroLogic.ClockMhz(l0.CoreClockRaw);
            C.Add(new NpuCheck("Đo NPU qua Intel Level Zero (driver gốc)", NpuCheckState.Pass,
                "Mở thành công " + (l0.DeviceName.Length > 0 ? l0.DeviceName : "NPU") + " (ZE_DEVICE_TYPE_VPU, PCI " + l0.VendorId.ToString("X4", inv) + ":" + l0.DeviceId.ToString("X4", inv) + ") qua Level Zero API " + l0.ApiVersion + " · ze_loader " + l0.LoaderVersion + (l0.LoaderPath.IndexOf("DriverStore", StringComparison.OrdinalIgnoreCase) >= 0 ? " (của gói driver NPU)" : " (Windows)")
                + (l0.NumSlices > 0 ? " · " + l0.NumSlices + " tile × " + l0.SubslicesPerSlice + " × " + l0.EusPerSubslice + " = " + l0.TotalEus + " khối tính" : "")
                + (mhz > 0 ? string.Format(inv, " · xung {0:0} MHz", mhz) : "")
                + (l0.MaxMemAllocSize > 0 ? " · cấp phát tối đa " + NpuCatalog.Bytes(l0.MaxMemAllocSize) : "")
                + (l0.QueueGroups.Length > 0 ? " · nhóm hàng lệnh " + l0.QueueGroups : "")
                + string.Format(inv, " · khởi tạo {0:0.0} ms", l0.InitMs), true) { Ms = l0.InitMs });

            C.Add(new NpuCheck(
                "Hàng lệnh NPU qua Level Zero (độ trễ điều phối)", NpuCheckState.Pass, string.Format(inv,
                "{0}/{1} vòng zeCommandQueueExecuteCommandLists + zeCommandQueueSynchronize hoàn tất: trung vị {2:0.0} µs · trung bình {3:0.0} µs · p95 {4:0.0} µs · min {5:0.0}–max {6:0.0} µs ({7:N0} lệnh/giây)",
                l0.LatencySamples, l0.LatencySamples + l0.LatencyTimeouts, l0.LatencyMedianUs, l0.LatencyMeanUs, l0.LatencyP95Us, l0.LatencyMinUs, l0.LatencyMaxUs, l0.CommandRateOps)
                + (l0.LatencyTimeouts > 0 ? " · " + l0.LatencyTimeouts + " vòng chờ quá 2 s (không tính)" : ""), false));
            // Builds the memory suffix shared by both copy messages. Zero reported memory regions
            // or zero total bytes are described as shared system RAM.
            string mem = l0.MemoryCount == 0 || l0.MemoryTotalBytes == 0
                ? " · NPU không có bộ nhớ riêng (Level Zero không báo vùng nhớ thiết bị) – dùng chung RAM hệ thống"
                : " · bộ nhớ thiết bị " + NpuCatalog.Bytes(l0.MemoryTotalBytes)
                  + (l0.MemoryName.Length > 0 ? " (" + l0.MemoryName + ")" : "");
            // A failed copy is Fail only when a bandwidth was measured but the read-back data did
            // not verify. Every other copy failure is Warn.
            if (l0.CopyOk)
                C.Add(new NpuCheck("Bộ nhớ NPU qua Level Zero (cấp phát & sao chép DMA)", NpuCheckState.Pass, string.Format(inv,
                    "Cấp phát {0:0} MB host ×2 + {0:0} MB thiết bị (zeMemAllocHost / zeMemAllocDevice) · sao chép DMA trên hàng lệnh NPU: host→NPU {1:0.0} GB/s, NPU→host {2:0.0} GB/s · dữ liệu đọc lại khớp từng byte",
                    l0.CopyMb, l0.CopyH2DGbs, l0.CopyD2HGbs) + mem, false));
            else
                C.Add(new NpuCheck("Bộ nhớ NPU qua Level Zero (cấp phát & sao chép DMA)",
                    l0.CopyH2DGbs > 0 && !l0.CopyVerified ? NpuCheckState.Fail : NpuCheckState.Warn,
                    (l0.CopyNote.Length > 0 ? l0.CopyNote : "Không đo được sao chép bộ nhớ") + mem, false));

            // Đo được qua Level Zero: thay dòng "Mở thiết bị DirectX 12" (nếu chưa đạt) bằng kết luận theo cách
            // driver đăng ký DirectX 12 UMD.
            var d3d12Final = LevelZeroLogic.D3D12StateAfterLevelZero(npu.D3D12UmdRegistered, l0.Ok);
            // Found by exact title, so this string must match the one ProbeD3D12AndDml and
            // RunNpuSelfTest use for that row.
            int d3dIdx = C.FindIndex(c => c.Title == "Mở thiết bị DirectX 12 trên NPU");
            // Replaces the Direct3D 12 row only when LevelZeroLogic returned a state and the
            // existing row is not Pass. The original timing is kept.
            if (d3d12Final.HasValue && d3dIdx >= 0 && C[d3dIdx].State != NpuCheckState.Pass)
                C[d3dIdx] = new NpuCheck("Mở thiết bị DirectX 12 trên NPU", d3d12Final.Value,
                    LevelZeroLogic.D3D12ByDesignText(npu.DriverVersion, npu.InfSection, res.D3D12OpenHr,
                        l0.LatencyMedianUs, l0.CopyOk ? l0.CopyH2DGbs : 0), false)
                    { Ms = C[d3dIdx].Ms };
        }

        // ================================= DirectX 12 + DirectML trên NPU ==============================
        /// <summary>
        /// Diễn giải mã lỗi D3D12CreateDevice trên NPU theo cách driver đăng ký
        /// (UserModeDriverName / Level Zero) để kỹ thuật viên biết đó là thiết kế hay lỗi.
        /// </summary>
        internal static string D3D12OpenFailText(int hr, NpuDevice? npu, int osBuild)
        {
            // Formats hr as eight hex digits (-1 becomes 0xFFFFFFFF) and labels 0x887A0004 by
            // name.
            string code = "0x" + hr.ToString("X8", CultureInfo.InvariantCulture)
                          + (hr == unchecked((int)0x887A0004) ? " DXGI_ERROR_UNSUPPORTED" : "");
            string baseText = "D3D12CreateDevice từ chối (" + code + ") ở cả mức "
                              + "D3D_FEATURE_LEVEL_1_0_GENERIC và 1_0_CORE";
            string driver = npu != null && npu.DriverVersion.Length > 0 ? "driver " + npu.DriverVersion : "driver NPU";
            string reg = npu != null && npu.InfSection.Length > 0
                ? " (mục cài đặt " + npu.InfSection + (npu.InfPath.Length > 0 ? " trong " + npu.InfPath : "") + ")" : "";
            // Three outcomes: UMD explicitly not registered (false) explains a by-design refusal;
            // registered plus DXGI_ERROR_UNSUPPORTED suggests a driver update; anything else, null
            // included, gets the generic advice.
            if (npu != null && npu.D3D12UmdRegistered == false)
                return baseText
                    + ". Nguyên nhân: " + driver + reg + " KHÔNG đăng ký trình điều khiển DirectX 12 cho NPU "
                    + "(registry driver không có UserModeDriverName)"
                    + (osBuild >= 26100
                        ? " — trên Windows 11 24H2 trở lên gói driver này không cài phần DirectX 12"
                          + (npu.InfSection.IndexOf("_w11_26100", StringComparison.OrdinalIgnoreCase) >= 0
                              ? " (chỉ mục cài cho Windows 11 22H2/23H2 mới có)" : "")
                          + "; NPU được mở qua "
                          + (npu.LevelZeroRegistered ? "Level Zero (OpenVINO / Windows ML)" : "runtime riêng của hãng / Windows ML")
                        : "")
                    + ". Đây là thiết kế của driver, không phải lỗi phần cứng: cài lại driver hay dùng "
                    + "DirectX 12 Agility SDK đều không mở được DirectML trên NPU. Kỹ thuật viên: xác nhận "
                    + "NPU chạy bằng OpenVINO (benchmark_app -d NPU) hoặc ứng dụng Windows ML / AI Dev Gallery; "
                    + "chỉ khi bắt buộc cần DirectML trên NPU mới phải dùng bản driver của hãng có hỗ trợ "
                    + "DirectX 12 cho phiên bản Windows này";
            // Reached only when the UMD is registered and the HRESULT is exactly
            // DXGI_ERROR_UNSUPPORTED. On builds below 26100 a note about the feature level is
            // added.
            if (npu != null && npu.D3D12UmdRegistered == true && hr == unchecked((int)0x887A0004))
                return baseText
                    + ". Driver NPU" + (npu.DriverVersion.Length > 0 ? " " + npu.DriverVersion : "") + reg
                    + " CÓ đăng ký DirectX 12 nhưng không hỗ trợ mức tính năng ML/Compute"
                    + (osBuild < 26100 ? " (D3D_FEATURE_LEVEL_1_0_GENERIC cần Windows 11 24H2 trở lên)" : "")
                    + ". Kỹ thuật viên: cập nhật driver NPU bản mới nhất từ trang hãng máy / hãng chip rồi chạy lại";
            return baseText + ". Kỹ thuật viên: kiểm tra driver NPU có hỗ trợ DirectX 12 / DirectML "
                   + "(Device Manager > NPU > Driver) hoặc cập nhật driver bản mới nhất";
        }

        /// <summary>
        /// Reads the function pointer at the given vtable index as a raw pointer, for callers that
        /// use unmanaged function pointers instead of delegates.
        /// </summary>
        private static unsafe void* ComFn(IntPtr obj, int index)
        {
            return ((IntPtr*)(*(IntPtr*)obj.ToPointer()))[index].ToPointer();
        }

        /// <summary>
        /// The first pointer-sized field of a COM object is its vtable. Entry index sits at index ×
        /// pointer size, so slot 3 on x64 is at byte offset 24. A new delegate is built on every
        /// call.
        /// </summary>
        private static T Slot<T>(IntPtr com, int index) where T : Delegate
        {
            IntPtr vtbl = Marshal.ReadIntPtr(com);
            IntPtr fn = Marshal.ReadIntPtr(vtbl, index * IntPtr.Size);
            return Marshal.GetDelegateForFunctionPointer<T>(fn);
        }

        /// <summary>
        /// Slot 2 is IUnknown::Release. A zero pointer is skipped, so finally blocks can release
        /// variables that were never assigned.
        /// </summary>
        private static void Release(IntPtr com)
        {
            if (com != IntPtr.Zero) Slot<ReleaseFn>(com, 2)(com);
        }

        /// <summary>
        /// Every COM pointer is declared up front and released in one finally block in
        /// dependent-before-parent order. Each early return still frees whatever was created.
        /// </summary>
        private static void ProbeD3D12AndDml(long luid, NpuTestResult res, List<NpuCheck> C, Action<double, string>? progress, CancellationToken ct,
            bool vendorPathOk = false, string vendorHint = "")
        {
            IntPtr factory = IntPtr.Zero, list = IntPtr.Zero, adapter = IntPtr.Zero, device = IntPtr.Zero, queue = IntPtr.Zero,
                   fence = IntPtr.Zero, alloc = IntPtr.Zero, cmd = IntPtr.Zero, dmlDevice = IntPtr.Zero,
                   inBuf = IntPtr.Zero, outBuf = IntPtr.Zero;
            try
            {
                // On success OpenDxAdapter also hands back its factory and list. They stay alive
                // until the finally block here releases them.
                try { adapter = OpenDxAdapter(luid, out factory, out list); }
                catch (Exception ex) { Diag.Silent("AI.Test.Open", ex); }
                // Losing the adapter since enumeration ends the probe. It is Warn instead of Fail
                // when the vendor path works.
                if (adapter == IntPtr.Zero)
                {
                    C.Add(new NpuCheck("Mở thiết bị DirectX 12 trên NPU",
                        vendorPathOk ? NpuCheckState.Warn : NpuCheckState.Fail,
                        "Không mở lại được adapter NPU trong DXCore" + (vendorPathOk ? " — NPU vẫn dùng được qua " + vendorHint : ""),
                        !vendorPathOk));
                    return;
                }
                var sw = Stopwatch.StartNew();
                Guid iid = new Guid("189819f1-1db6-4b57-be54-1821339b85f7"); // ID3D12Device
                // -1 means no attempt succeeded. -2 is set below when d3d12.dll or its export is
                // missing.
                int hr = -1, fl = 0;
                try
                {
                    // Generic is tried before Core. The first level that yields a device is
                    // recorded in fl.
                    foreach (int cand in new[] { FL_1_0_GENERIC, FL_1_0_CORE })
                    {
                        hr = D3D12CreateDevice(adapter, cand, ref iid, out device);
                        if (hr >= 0 && device != IntPtr.Zero) { fl = cand; break; }
                    }
                }
                catch (DllNotFoundException) { hr = -2; }
                catch (EntryPointNotFoundException) { hr = -2; }
                catch (Exception ex) { Diag.Silent("AI.Test.D3D12", ex); }
                // Covers both attempts when the first one failed.
                double msCreate = sw.Elapsed.TotalMilliseconds;
                res.DeviceInitMs = msCreate;
                res.D3D12OpenHr = hr;
                // RunNpuSelfTest reads D3D12Opened to decide whether to try Level Zero.
                res.D3D12Opened = device != IntPtr.Zero;
                if (device == IntPtr.Zero)
                {
                    // DirectX 12 không mở được: NPU có thể vẫn dùng qua Level Zero (OpenVINO / Windows ML) hoặc
                    // runtime riêng của hãng — khi NPU đã xác nhận hoạt động thì chỉ cảnh báo, không báo lỗi.
                    C.Add(new NpuCheck("Mở thiết bị DirectX 12 trên NPU",
                        vendorPathOk ? NpuCheckState.Warn : NpuCheckState.Fail,
                        (hr == -2 ? "Máy không có DirectX 12 (d3d12.dll)" : D3D12OpenFailText(hr, res.Device, Environment.OSVersion.Version.Build))
                        + (vendorPathOk ? ". NPU vẫn dùng được qua " + vendorHint : ""), !vendorPathOk) { Ms = msCreate });
                    return;
                }
                C.Add(new NpuCheck("Mở thiết bị DirectX 12 trên NPU", NpuCheckState.Pass,
                    "Mở thành công ở mức " + (fl == FL_1_0_GENERIC ? "D3D_FEATURE_LEVEL_1_0_GENERIC (chuẩn NPU/AI chuyên dụng)" : "D3D_FEATURE_LEVEL_1_0_CORE (Compute Core)")
                    + " trong " + msCreate.ToString("0.0", CultureInfo.InvariantCulture) + " ms", true) { Ms = msCreate });

                if (progress != null) progress(0.45, "Tạo hàng lệnh Compute & đo độ trễ điều phối phần cứng NPU...");
                // Tạo Compute Queue + Fence rồi đo thời gian từ Signal tới khi fence hoàn tất.
                try
                {
                    // Type 2 makes it a compute queue, with normal priority and no flags.
                    var qd = new QueueDesc { Type = 2 /* Compute */, Priority = 0, Flags = 0, NodeMask = 0 };
                    Guid qIid = new Guid("0ec870a6-5d7e-4c22-8cfc-5baae07616ed"); // ID3D12CommandQueue
                    // Slot 8 is CreateCommandQueue. Without a queue, the fence timing and the DMA
                    // copy steps below are skipped.
                    int hrQ = Slot<CreateQueueFn>(device, 8)(device, ref qd, ref qIid, out queue);
                    if (hrQ >= 0 && queue != IntPtr.Zero)
                    {
                        try               // tần số bộ đếm timestamp của hàng lệnh
                        {
                            // The frequency arrives in Hz and is stored in MHz: 10,000,000 Hz
                            // becomes 10 MHz. A failure just omits the timer text.
                            if (Slot<QueueGetFreqFn>(queue, 16)(queue, out ulong tf) >= 0 && tf > 0)
                                res.TimestampFreqMhz = tf / 1e6;
                        }
                        catch (Exception ex) { Diag.Silent("AiHardware.Catch", ex); }
                        Guid fIid = new Guid("0a753dcf-c4d8-4b91-adf6-be5a60d95a76"); // ID3D12Fence
                        // Slot 36 is CreateFence with an initial value of 0. Fence values
                        // signalled later must keep increasing above every earlier one.
                        if (Slot<CreateFenceFn>(device, 36)(device, 0, 0, ref fIid, out fence) >= 0 && fence != IntPtr.Zero)
                        {
                            using var ev = new System.Threading.ManualResetEvent(false);
                            // The handle is borrowed from the event. The using declaration keeps
                            // the event alive through every SetEventOnCompletion wait below.
                            IntPtr hEvent = ev.SafeWaitHandle.DangerousGetHandle();
                            var signal = Slot<QueueSignalFn>(queue, 14);
                            var completed = Slot<FenceGetCompletedFn>(fence, 8);
                            var setEvent = Slot<FenceSetEventFn>(fence, 9);
                            // Warm-up signals fence values 1 to 5, waiting up to 50 ms each, and
                            // is not counted in the statistics.
                            for (ulong w = 1; w <= 5; w++)     // khởi động hàng lệnh (chưa tính)
                            {
                                if (signal(queue, fence, w) < 0) break;
                                if (completed(fence) < w) { ev.Reset(); if (setEvent(fence, w, hEvent) >= 0) ev.WaitOne(50); }
                            }
                            // Each of the 80 timed rounds signals one fence value and waits for
                            // the GPU to reach it.
                            const int N = 80;
                            var samples = new List<double>(N);
                            int bad = 0;
                            var swPump = Stopwatch.StartNew();
                            // Round i signals 10 + i, giving 11 to 90, all above the warm-up's 5.
                            for (int i = 1; i <= N && !ct.IsCancellationRequested; i++)
                            {
                                ulong f = (ulong)(10 + i);      // fence value riêng — không lẫn với 5 vòng khởi động ở trên
                                var roundSw = Stopwatch.StartNew();
                                if (signal(queue, fence, f) < 0) { bad++; break; }
                                var vongSw = Stopwatch.StartNew();
                                // Waits in 20 ms slices until the fence reaches f, giving up after
                                // about 100 ms for that round.
                                while (completed(fence) < f)
                                {
                                    ev.Reset();
                                    if (setEvent(fence, f, hEvent) < 0) break;
                                    ev.WaitOne(20);
                                    if (vongSw.ElapsedMilliseconds > 100) break;
                                }
                                roundSw.Stop();
                                // Only rounds whose fence actually completed add a sample in
                                // microseconds. Timed-out rounds raise bad.
                                if (completed(fence) >= f)
                                    samples.Add(roundSw.Elapsed.TotalMilliseconds * 1000.0);
                                else bad++;
                            }
                            swPump.Stop();
                            if (samples.Count > 0)
                            {
                                // Mean, median, p95, min and max are computed from the collected
                                // microsecond samples.
                                var lat = NpuLatencyStats.Compute(samples);
                                // DispatchLatencyUs = giá trị chính lưu trong lịch sử (trung bình);
                                // trung vị / p95 / min / max lưu riêng để thấy outlier.
                                res.DispatchLatencyUs = lat.Mean;
                                res.LatencyMedianUs = lat.Median;
                                res.LatencyP50Us = lat.P50;
                                res.LatencyP95Us = lat.P95;
                                res.LatencyMinUs = lat.Min;
                                res.LatencyMaxUs = lat.Max;
                                res.LatencyFailedRounds = bad;
                                // Completed rounds per second over the whole loop: 80 samples in
                                // 0.04 s gives 2,000 per second.
                                res.CommandRateOps = swPump.Elapsed.TotalSeconds > 0 ? samples.Count / swPump.Elapsed.TotalSeconds : 0;
                            }
                            else res.LatencyFailedRounds = bad;
                        }
                        string extra = "";
                        if (res.DispatchLatencyUs > 0)
                            extra = string.Format(CultureInfo.InvariantCulture,
                                " · Độ trễ phản hồi: {0:0.0} µs/lệnh (trung bình) · trung vị {1:0.0} µs · p95 {2:0.0} µs · min {3:0.0}–max {4:0.0} µs ({5:N0} lệnh/giây)",
                                res.DispatchLatencyUs, res.LatencyMedianUs, res.LatencyP95Us, res.LatencyMinUs, res.LatencyMaxUs, res.CommandRateOps);
                        if (res.LatencyFailedRounds > 0)
                            extra += " · " + res.LatencyFailedRounds + " vòng chờ quá 100ms (không tính vào trung bình)";
                        string timerInfo = res.TimestampFreqMhz > 0
                            ? string.Format(CultureInfo.InvariantCulture, " · Xung đồng hồ hàng lệnh: {0:0.#} MHz", res.TimestampFreqMhz) : "";
                        // Chỉ cảnh báo khi không có vòng nào đo được.
                        var checkState = res.DispatchLatencyUs <= 0 && res.LatencyFailedRounds > 0
                            ? NpuCheckState.Warn : NpuCheckState.Pass;
                        // Warn applies only when no round completed at all. A partly timed-out run
                        // is still Pass, and the timeouts are listed in the text.
                        string stateText = checkState == NpuCheckState.Warn
                            ? "Không đo được độ trễ — mọi vòng chờ đều quá 100ms (hàng lệnh phản hồi chậm / driver treo)"
                            : "Hoạt động ổn định";
                        C.Add(new NpuCheck("Hàng lệnh tính toán (Compute Queue & Fence)", checkState, stateText + extra + timerInfo, false));
                    }
                    else
                        C.Add(new NpuCheck("Hàng lệnh tính toán (Compute Queue)", NpuCheckState.Warn,
                            "Không tạo được (0x" + hrQ.ToString("X8", CultureInfo.InvariantCulture) + ") - một số phần mềm AI có thể không gửi việc được cho NPU", false));
                }
                catch (Exception ex) { Diag.Silent("AI.Test.Queue", ex); C.Add(new NpuCheck("Hàng lệnh tính toán (Compute Queue)", NpuCheckState.Skip, "Bỏ qua: " + Diag.Reason(ex), false)); }

                // ---- Cấp phát bộ nhớ Tensor & đo băng thông sao chép trên NPU ----
                if (progress != null) progress(0.56, "Kiểm tra cấp phát bộ nhớ Tensor & thực thi lệnh trên NPU...");
                try
                {
                    // Hai buffer 8 MB trên heap DEFAULT (cho phép UAV), rồi chép qua lại trên hàng lệnh để đo băng thông.
                    var hp = new D3D12HeapProperties { Type = 1 /* D3D12_HEAP_TYPE_DEFAULT */, CPUPageProperty = 0, MemoryPoolPreference = 0, CreationNodeMask = 1, VisibleNodeMask = 1 };
                    // Width 8u << 20 is 8,388,608 bytes per buffer. The flag value 4 allows
                    // unordered access.
                    var rd = new D3D12ResourceDesc { Dimension = 1 /* BUFFER */, Alignment = 0, Width = 8u << 20, Height = 1,
                        DepthOrArraySize = 1, MipLevels = 1, Format = 0, SampleCount = 1, SampleQuality = 0,
                        Layout = 1 /* ROW_MAJOR */, Flags = 4 /* ALLOW_UNORDERED_ACCESS - Tensor UAV buffer */ };
                    Guid rIid = new Guid("696442be-a72e-4059-bc79-5b5c98040fad"); // ID3D12Resource
                    // Slot 27 is CreateCommittedResource, with heap flags 0 and initial state 0.
                    var crReL = Slot<CreateCommittedResFn>(device, 27);
                    int hr1 = crReL(device, ref hp, 0, ref rd, 0, IntPtr.Zero, ref rIid, out inBuf);
                    int hr2 = crReL(device, ref hp, 0, ref rd, 0, IntPtr.Zero, ref rIid, out outBuf);
                    if (hr1 >= 0 && inBuf != IntPtr.Zero && hr2 >= 0 && outBuf != IntPtr.Zero)
                    {
                        // Two 8 MB buffers, so 16 MB is reported once both allocations succeed.
                        res.MemoryAllocMb = 16;
                        Guid aIid = new Guid("6102dee4-af59-4b09-b999-b44d73f09b24"); // ID3D12CommandAllocator
                        Guid lIid = new Guid("5b160d0f-ac1b-4185-8ba8-b3ae42a5a455"); // ID3D12GraphicsCommandList
                        // The DMA timing needs the queue and fence from the step above, plus a
                        // compute-type allocator and command list (type 2).
                        if (queue != IntPtr.Zero && fence != IntPtr.Zero &&
                            Slot<CreateAllocFn>(device, 9)(device, 2, ref aIid, out alloc) >= 0 && alloc != IntPtr.Zero &&
                            Slot<CreateCmdListFn>(device, 12)(device, 0, 2, alloc, IntPtr.Zero, ref lIid, out cmd) >= 0 && cmd != IntPtr.Zero)
                        {
                            // Vtable slots for the copy, close, reset, execute and fence calls
                            // used in the timing loop.
                            var copy = Slot<CmdListCopyBufferFn>(cmd, 15);
                            var close = Slot<CmdListCloseFn>(cmd, 9);
                            var reset = Slot<CmdListResetFn>(cmd, 10);
                            var resetA = Slot<CmdAllocResetFn>(alloc, 8);
                            var exec = Slot<QueueExecFn>(queue, 10);
                            var signal = Slot<QueueSignalFn>(queue, 14);
                            var completedF = Slot<FenceGetCompletedFn>(fence, 8);
                            var setEvent = Slot<FenceSetEventFn>(fence, 9);
                            using var ev = new System.Threading.ManualResetEvent(false);
                            IntPtr hEvent = ev.SafeWaitHandle.DangerousGetHandle();
                            const ulong N = 8ul * 1024 * 1024;
                            var swB = Stopwatch.StartNew();
                            int cnt = 0;
                            // Up to 16 rounds. Each records four 8 MB copies from inBuf to outBuf,
                            // executes them and waits.
                            for (int i = 0; i < 16 && !ct.IsCancellationRequested; i++)
                            {
                                // Round 0 records into the list just created, which is already
                                // open. Later rounds reset the allocator and list before recording
                                // again.
                                if (i > 0) { resetA(alloc); reset(cmd, alloc, IntPtr.Zero); }
                                for (int k = 0; k < 4; k++) copy(cmd, outBuf, 0, inBuf, 0, N);
                                if (close(cmd) < 0) break;
                                IntPtr listPtr = cmd; exec(queue, 1, ref listPtr);
                                // Values 200 to 215 stay above the 90 reached by the latency loop,
                                // so the shared fence keeps increasing.
                                ulong w = (ulong)(200 + i);
                                if (signal(queue, fence, w) < 0) break;
                                // Waits up to 100 ms for the round's fence.
                                if (completedF(fence) < w) { ev.Reset(); if (setEvent(fence, w, hEvent) >= 0) ev.WaitOne(100); }
                                cnt++;
                            }
                            swB.Stop();
                            if (cnt > 0 && swB.Elapsed.TotalSeconds > 1e-4)
                            {
                                // Example: 16 rounds × 4 copies × 8 MiB = 0.5 GiB. If that takes
                                // 0.1 s, the stored bandwidth is 5 GB/s.
                                double gb = (double)cnt * 4 * N / 1024.0 / 1024.0 / 1024.0;
                                res.MemoryBandwidthGbs = gb / swB.Elapsed.TotalSeconds;
                            }
                        }
                        // Takes one load reading after the copies. A non-null reading is stored as
                        // the peak, overwriting any earlier value.
                        double? l = NpuLoad(luid);
                        if (l.HasValue) res.PeakLoadPercent = l.Value;
                        // Pass depends only on the two allocations succeeding. The bandwidth text
                        // is added only when it was measured.
                        C.Add(new NpuCheck("Cấp phát bộ nhớ Tensor & Thực thi DMA trên NPU", NpuCheckState.Pass,
                            "Đã cấp phát thử nghiệm 16 MB bộ đệm Tensor (UAV Default Heap) thành công" + (res.MemoryBandwidthGbs > 0 ? string.Format(CultureInfo.InvariantCulture, " · Tốc độ truyền tải hàng lệnh: {0:0.0} GB/s", res.MemoryBandwidthGbs) : ""), false));
                    }
                    else
                        C.Add(new NpuCheck("Cấp phát bộ nhớ Tensor D3D12", NpuCheckState.Info,
                            "NPU quản lý bộ nhớ Tensor trực tiếp qua trình biên dịch đồ thị DirectML / MCDM", false));
                }
                catch (Exception ex) { Diag.Silent("AI.Test.Mem", ex); }
                // ---- DirectML: mở thiết bị & đọc tập kiểu dữ liệu Tensor trên NPU ----------
                if (progress != null) progress(0.68, "Mở DirectML & truy vấn tập kiểu dữ liệu Tensor trên NPU...");
                // The System32 DirectML.dll file version, or "" when absent, used only in
                // messages.
                string dml = SystemDirectMlVersion();
                IntPtr dmlLib = IntPtr.Zero;
                try
                {
                    // Looks only in System32. A missing DLL or export gives an Info row instead of
                    // a failure.
                    if (NativeLibrary.TryLoad("DirectML.dll", typeof(AiHardware).Assembly, DllImportSearchPath.System32, out dmlLib)
                        && NativeLibrary.TryGetExport(dmlLib, "DMLCreateDevice", out IntPtr pfn))
                    {
                        Guid dml_iid = new Guid("6dbd6437-96fd-423f-a98c-ae5e7c2a573f"); // IDMLDevice
                        // Creates the DirectML device on the Direct3D 12 device that just opened
                        // on the NPU, with flags 0.
                        int hrDml = Marshal.GetDelegateForFunctionPointer<DmlCreateFn>(pfn)(device, 0, ref dml_iid, out dmlDevice);
                        if (hrDml >= 0 && dmlDevice != IntPtr.Zero)
                        {
                            // 0 means the feature-level query failed, and the level text is then
                            // left empty.
                            int maxFl = DmlMaxFeatureLevel(dmlDevice);
                            res.DmlFeatureLevel = maxFl > 0 ? NpuCatalog.DmlLevelText(maxFl) : "";
                            C.Add(new NpuCheck("DirectML trên NPU", NpuCheckState.Pass,
                                "Mở thành công" + (res.DmlFeatureLevel.Length > 0 ? ", mức tính năng DirectML " + res.DmlFeatureLevel : "")
                                + (dml.Length > 0 ? " · DirectML.dll " + dml : ""), false));
                            // Hỏi IDMLDevice các kiểu dữ liệu Tensor mà driver khai báo hỗ trợ trên NPU.
                            string types = QueryDmlTensorDataTypes(dmlDevice);
                            // Only non-empty results are stored and reported.
                            if (types.Length > 0)
                            {
                                res.SupportedDataTypes = types;
                                C.Add(new NpuCheck("Tập kiểu dữ liệu Tensor phần cứng (DirectML)", NpuCheckState.Pass,
                                    "Silicon NPU hỗ trợ trực tiếp: " + types, false));
                            }
                            if (progress != null) progress(0.76, "Chạy nhân ma trận DirectML & đối chiếu CPU...");
                            // Reuses this probe's device and queue. ProbeDmlMatMul checks for a
                            // zero queue itself.
                            ProbeDmlMatMul(dmlDevice, device, queue, res, C, ct);
                        }
                        else
                        {
                            // Without a DirectML device, the precision list from the catalog
                            // stands in for the reported tensor types.
                            if (res.Arch != null && res.Arch.Precision.Length > 0) res.SupportedDataTypes = res.Arch.Precision;
                            C.Add(new NpuCheck("DirectML trên NPU", NpuCheckState.Info,
                                "DirectML tích hợp sẵn của Windows" + (dml.Length > 0 ? " (" + dml + ")" : "")
                                + " chưa mở trực tiếp (0x" + hrDml.ToString("X8", CultureInfo.InvariantCulture)
                                + ") - bình thường: các ứng dụng AI dùng NPU tự kèm gói DirectML ≥ 1.13 / ONNX Runtime / OpenVINO riêng", false));
                        }
                    }
                    else
                        C.Add(new NpuCheck("DirectML trên NPU", NpuCheckState.Info,
                            "Windows không kèm DirectML.dll - phần mềm AI sẽ dùng bản DirectML / ONNX Runtime đi kèm của chúng", false));
                }
                catch (Exception ex) { Diag.Silent("AI.Test.DML", ex); C.Add(new NpuCheck("DirectML trên NPU", NpuCheckState.Skip, "Bỏ qua: " + Diag.Reason(ex), false)); }
            }
            finally
            {
                // Release order: command objects and buffers, then fence, DirectML device and
                // queue, then the Direct3D 12 device, and last the DXCore adapter, list and
                // factory.
                Release(cmd); Release(alloc); Release(outBuf); Release(inBuf);
                Release(fence); Release(dmlDevice); Release(queue); Release(device);
                Release(adapter); Release(list); Release(factory);
            }
        }

        /// <summary>
        /// Mở lại adapter DXCore có LUID cho trước (NPU / Generic ML; tùy chọn cả adapter đồ họa).
        /// Trả về adapter kèm factory và list để người gọi giải phóng.
        /// </summary>
        internal static IntPtr OpenDxAdapter(long luid, out IntPtr factory, out IntPtr list, bool allowGraphicsToo = false)
        {
            // Both outs are cleared first so that on failure the caller's finally releases nothing
            // stale.
            factory = IntPtr.Zero; list = IntPtr.Zero;
            Guid iid = IID_IDXCoreAdapterFactory;
            if (DXCoreCreateAdapterFactory(ref iid, out factory) < 0 || factory == IntPtr.Zero) return IntPtr.Zero;
            // Searches the NPU attribute list first, then ML, and Graphics only when requested.
            // The first adapter with the LUID wins.
            foreach (var attr in allowGraphicsToo ? new[] { ATTR_HW_NPU, ATTR_ML, ATTR_GRAPHICS } : new[] { ATTR_HW_NPU, ATTR_ML })
            {
                Guid lIid = IID_IDXCoreAdapterList;
                // A failed list creation resets list to zero before moving to the next attribute.
                if (Slot<CreateListFn>(factory, 3)(factory, 1, new[] { attr }, ref lIid, out list) < 0 || list == IntPtr.Zero) { list = IntPtr.Zero; continue; }
                uint count = Slot<GetCountFn>(list, 4)(list);
                // At most 32 adapters are checked per attribute list.
                for (uint i = 0; i < count && i < 32; i++)
                {
                    Guid aIid = IID_IDXCoreAdapter;
                    if (Slot<GetAdapterFn>(list, 3)(list, i, ref aIid, out IntPtr a) >= 0 && a != IntPtr.Zero)
                    {
                        // The matching adapter is returned still referenced. The caller owns it
                        // along with list and factory.
                        if (PropInt64(a, 0) == luid) return a;
                        Release(a);
                    }
                }
                // A list with no match is released here, so only the list that produced the
                // adapter survives.
                Release(list); list = IntPtr.Zero;
            }
            // No match still leaves factory referenced, and the caller must release it.
            return IntPtr.Zero;
        }

        /// <summary>Mức tính năng DirectML cao nhất thiết bị hỗ trợ (IDMLDevice::CheckFeatureSupport, DML_FEATURE_FEATURE_LEVELS).</summary>
        internal static int DmlMaxFeatureLevel(IntPtr dml)
        {
            // Passes every level from NpuCatalog.DmlLevels to DirectML and gets back the highest
            // one supported.
            int[] levels = NpuCatalog.DmlLevels;
            IntPtr levelsBuf = Marshal.AllocHGlobal(levels.Length * 4);
            IntPtr query = Marshal.AllocHGlobal(16);
            IntPtr support = Marshal.AllocHGlobal(4);
            try
            {
                for (int i = 0; i < levels.Length; i++)
                    Marshal.WriteInt32(levelsBuf, i * 4, levels[i]);
                // DML_FEATURE_QUERY_FEATURE_LEVELS { UINT RequestedFeatureLevelCount; const DML_FEATURE_LEVEL* RequestedFeatureLevels; }
                Marshal.WriteInt64(query, 0, 0);
                // The struct is a count followed by a pointer. On 64-bit the pointer sits at
                // offset 8 after padding, so the struct is 16 bytes; on 32-bit it is at offset 4
                // and the struct is 8 bytes.
                Marshal.WriteInt32(query, 0, levels.Length);
                Marshal.WriteIntPtr(query, IntPtr.Size == 8 ? 8 : 4, levelsBuf);
                Marshal.WriteInt32(support, 0, 0);
                // Slot 7 is CheckFeatureSupport with feature 1. The answer is one 4-byte level
                // written into support.
                int hr = Slot<DmlCheckFn>(dml, 7)(dml, 1, (uint)(IntPtr.Size == 8 ? 16 : 8), query, 4, support);
                // 0 means the query failed, and DmlLevelText is then not called.
                return hr >= 0 ? Marshal.ReadInt32(support) : 0;
            }
            catch (Exception ex) { Diag.Silent("AI.Test.DmlFl", ex); return 0; }
            finally
            {
                Marshal.FreeHGlobal(levelsBuf);
                Marshal.FreeHGlobal(query);
                Marshal.FreeHGlobal(support);
            }
        }

        /// <summary>Các kiểu dữ liệu Tensor mà thiết bị DirectML báo hỗ trợ (DML_FEATURE_TENSOR_DATA_TYPE_SUPPORT).</summary>
        internal static string QueryDmlTensorDataTypes(IntPtr dml)
        {
            // A zero device gives "" without calling into DirectML.
            if (dml == IntPtr.Zero) return "";
            var found = new List<string>();
            IntPtr query = Marshal.AllocHGlobal(4);
            IntPtr support = Marshal.AllocHGlobal(4);
            try
            {
                var check = Slot<DmlCheckFn>(dml, 7);
                // Data type codes paired with labels. The array order decides the order of the
                // output.
                var types = new (int Type, string Name)[]
                {
                    (2, "FP16"), (8, "INT8"), (5, "UINT8"), (13, "INT4"), (12, "UINT4"),
                    (1, "FP32"), (6, "INT32"), (7, "INT16"), (9, "FP64")
                };
                foreach (var t in types)
                {
                    Marshal.WriteInt32(query, 0, t.Type);
                    Marshal.WriteInt32(support, 0, 0);
                    // Feature 0 with a 4-byte type code. A non-zero first byte in the result
                    // counts as supported.
                    if (check(dml, 0, 4, query, 4, support) >= 0 && Marshal.ReadByte(support) != 0)
                        found.Add(t.Name);
                }
            }
            catch (Exception ex) { Diag.Silent("AI.Test.DmlTypes", ex); }
            finally
            {
                Marshal.FreeHGlobal(query);
                Marshal.FreeHGlobal(support);
            }
            // Labels are joined with " · ". None supported gives "".
            return string.Join(" · ", found);
        }

        /// <summary>
        /// Creates one committed buffer resource. The heap type decides default, upload or readback
        /// memory. Returns zero on failure, and the caller must release a non-zero result.
        /// </summary>
        private static IntPtr DmlCreateBuffer(IntPtr dev, int heapType, int initialState, ulong sizeBytes, int flags)
        {
            var hp = new D3D12HeapProperties { Type = heapType, CPUPageProperty = 0, MemoryPoolPreference = 0, CreationNodeMask = 1, VisibleNodeMask = 1 };
            var rd = new D3D12ResourceDesc { Dimension = 1, Alignment = 0, Width = sizeBytes, Height = 1,
                DepthOrArraySize = 1, MipLevels = 1, Format = 0, SampleCount = 1, SampleQuality = 0, Layout = 1, Flags = flags };
            Guid rIid = IID_ID3D12Resource;
            IntPtr buffer = IntPtr.Zero;
            if (Slot<CreateCommittedResFn>(dev, 27)(dev, ref hp, 0, ref rd, initialState, IntPtr.Zero, ref rIid, out buffer) < 0)
                return IntPtr.Zero;
            return buffer;
        }

        /// <summary>
        /// Signals value on the queue, then waits until the fence reaches it or timeoutMs passes.
        /// Returns false on a failed call, a timeout or an exception.
        /// </summary>
        private static bool DmlSignalAndWait(IntPtr queue, IntPtr fence, ulong value, int timeoutMs)
        {
            try
            {
                if (Slot<QueueSignalFn>(queue, 14)(queue, fence, value) < 0) return false;
                // Fast path: when the fence is already at value, no event is created.
                if (Slot<FenceGetCompletedFn>(fence, 8)(fence) >= value) return true;
                using var ev = new ManualResetEvent(false);
                IntPtr hEvent = ev.SafeWaitHandle.DangerousGetHandle();
                var setEvent = Slot<FenceSetEventFn>(fence, 9);
                var completed = Slot<FenceGetCompletedFn>(fence, 8);
                var sw = Stopwatch.StartNew();
                // Waits in 20 ms slices, checking the elapsed time after each slice, so a wait can
                // overrun timeoutMs by up to one slice.
                while (completed(fence) < value)
                {
                    ev.Reset();
                    if (setEvent(fence, value, hEvent) < 0) return false;
                    ev.WaitOne(20);
                    if (sw.ElapsedMilliseconds > timeoutMs) return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Diag.Silent("AI.Test.MatMul.Fence", ex);
                return false;
            }
        }

        /// <summary>
        /// Executes one closed command list and then waits on the fence. Execution has no HRESULT,
        /// so only the fence wait can report failure.
        /// </summary>
        private static bool DmlExecuteAndWait(IntPtr queue, IntPtr fence, IntPtr list, ulong fenceValue, int timeoutMs)
        {
            IntPtr listPtr = list;
            Slot<QueueExecFn>(queue, 10)(queue, 1, ref listPtr);
            return DmlSignalAndWait(queue, fence, fenceValue, timeoutMs);
        }

        // Giới hạn hợp lý để không cấp phát theo số liệu rác từ driver.
        private static bool DmlBindingPropsSane(DmlMatMulCore.DmlBindingProperties p)
        {
            // Accepts 1 to 1,048,576 descriptors and at most 1 GiB each for temporary and
            // persistent memory. Zero descriptors is rejected.
            return p.RequiredDescriptorCount > 0 && p.RequiredDescriptorCount <= (1u << 20)
                && p.TemporaryResourceSize <= (1ul << 30)
                && p.PersistentResourceSize <= (1ul << 30);
        }

        /// <summary>
        /// Maps subresource 0 (slot 8), copies the whole array, and always unmaps (slot 9), even if
        /// the copy throws.
        /// </summary>
        private static bool DmlUploadFloats(IntPtr uploadBuffer, float[] data)
        {
            if (Slot<ResourceMapFn>(uploadBuffer, 8)(uploadBuffer, 0, IntPtr.Zero, out IntPtr mapped) < 0 || mapped == IntPtr.Zero)
                return false;
            try { Marshal.Copy(data, 0, mapped, data.Length); }
            finally { Slot<ResourceUnmapFn>(uploadBuffer, 9)(uploadBuffer, 0, IntPtr.Zero); }
            return true;
        }

        /// <summary>
        /// Chạy thật một phép GEMM 128×128×128 FP32 qua DirectML (IDMLOperator) trên thiết bị, rồi đối chiếu
        /// kết quả với phép nhân ma trận trên CPU.
        /// </summary>
        private static void ProbeDmlMatMul(IntPtr dml, IntPtr dev, IntPtr queue, NpuTestResult res, List<NpuCheck> C, CancellationToken ct)
        {
            // Cancellation before any work leaves no row at all.
            if (ct.IsCancellationRequested) return;
            if (queue == IntPtr.Zero)
            {
                DmlMatMulCore.AddDmlSkipText(C, "Bỏ qua - cần hàng lệnh Compute (bước tạo queue trước đó thất bại)");
                return;
            }
            if (!DmlMatMulCore.DmlMatMulIidsReady)
            {
                DmlMatMulCore.AddDmlSkipText(C, "Bỏ qua - IID DirectML/D3D12 chưa sẵn sàng (guard DmlMatMulIidsReady = false — chỉ xảy ra nếu IID bị xóa khỏi code). Chưa gọi bất kỳ lệnh COM MatMul nào.");
                return;
            }
            // Each 128×128 FP32 matrix is 65,536 bytes, and all four tensors have that size.
            const int Dim = 128;
            const ulong bytesA = (ulong)Dim * Dim * sizeof(float), bytesB = bytesA, bytesC = bytesA, bytesOut = bytesA;

            // Every COM pointer is declared here so the single finally block can release whatever
            // was created before an early return.
            IntPtr op = IntPtr.Zero, compiled = IntPtr.Zero, initializer = IntPtr.Zero, recorder = IntPtr.Zero,
                   alloc = IntPtr.Zero, cmd = IntPtr.Zero, fence = IntPtr.Zero, descHeap = IntPtr.Zero,
                   initTable = IntPtr.Zero, execTable = IntPtr.Zero,
                   bufA = IntPtr.Zero, bufB = IntPtr.Zero, bufC = IntPtr.Zero, bufOut = IntPtr.Zero,
                   upA = IntPtr.Zero, upB = IntPtr.Zero, upC = IntPtr.Zero, readback = IntPtr.Zero,
                   tempBuf = IntPtr.Zero, persistBuf = IntPtr.Zero;
            // Descriptor structs and size arrays are pinned so their addresses stay valid until
            // the finally frees them, after every GPU wait.
            var pins = new List<GCHandle>();
            try
            {
                var a = new float[Dim * Dim];
                var b = new float[Dim * Dim];
                var c = new float[Dim * Dim];
                var expected = new float[Dim * Dim];
                var actual = new float[Dim * Dim];
                // Expected output is A·B + C, computed on the CPU with alpha and beta both 1, the
                // same values the GEMM descriptor uses.
                DmlMatMulCore.MatMulFillInputs(a, b, c, Dim, Dim, Dim);
                DmlMatMulCore.CpuGemm(a, b, c, expected, Dim, Dim, Dim, 1f, 1f);
                if (ct.IsCancellationRequested) return;

                // Boxes and pins any object and records its handle for release. Struct arguments
                // are pinned as boxed copies.
                Func<object, IntPtr> pin = o =>
                {
                    var handle = GCHandle.Alloc(o, GCHandleType.Pinned);
                    pins.Add(handle);
                    return handle.AddrOfPinnedObject();
                };
                // Wraps a buffer range in a pinned buffer binding. Type 1 tags it as a buffer
                // binding.
                DmlMatMulCore.DmlBindingDesc Bind(IntPtr buffer, ulong size) => new DmlMatMulCore.DmlBindingDesc
                {
                    Type = 1, // DML_BINDING_TYPE_BUFFER
                    Desc = pin(new DmlMatMulCore.DmlBufferBinding { Buffer = buffer, Offset = 0, SizeInBytes = size })
                };
                // An empty binding (type 0, no descriptor) for slots that have no resource.
                DmlMatMulCore.DmlBindingDesc NoBinding() => new DmlMatMulCore.DmlBindingDesc { Type = 0, Desc = IntPtr.Zero };

                // Bốn tensor 2D [128, 128] FP32 (DataType FLOAT32 = 1, tensor kiểu BUFFER = 1).
                IntPtr sizesA = pin(new uint[] { Dim, Dim });
                // Sizes arrays, tensor descriptors and the GEMM descriptor point at each other by
                // address, so each must be pinned before the next is built.
                IntPtr sizesB = pin(new uint[] { Dim, Dim });
                IntPtr sizesC = pin(new uint[] { Dim, Dim });
                IntPtr sizesOut = pin(new uint[] { Dim, Dim });
                IntPtr bufDescA = pin(new DmlMatMulCore.DmlBufferTensorDesc { DataType = 1, Flags = 0, DimensionCount = 2, Sizes = sizesA, Strides = IntPtr.Zero, TotalTensorSizeInBytes = bytesA, GuaranteedBaseOffsetAlignment = 0 });
                IntPtr bufDescB = pin(new DmlMatMulCore.DmlBufferTensorDesc { DataType = 1, Flags = 0, DimensionCount = 2, Sizes = sizesB, Strides = IntPtr.Zero, TotalTensorSizeInBytes = bytesB, GuaranteedBaseOffsetAlignment = 0 });
                IntPtr bufDescC = pin(new DmlMatMulCore.DmlBufferTensorDesc { DataType = 1, Flags = 0, DimensionCount = 2, Sizes = sizesC, Strides = IntPtr.Zero, TotalTensorSizeInBytes = bytesC, GuaranteedBaseOffsetAlignment = 0 });
                IntPtr bufDescOut = pin(new DmlMatMulCore.DmlBufferTensorDesc { DataType = 1, Flags = 0, DimensionCount = 2, Sizes = sizesOut, Strides = IntPtr.Zero, TotalTensorSizeInBytes = bytesOut, GuaranteedBaseOffsetAlignment = 0 });
                IntPtr tensorA = pin(new DmlMatMulCore.DmlTensorDesc { Type = 1, Desc = bufDescA });
                IntPtr tensorB = pin(new DmlMatMulCore.DmlTensorDesc { Type = 1, Desc = bufDescB });
                IntPtr tensorC = pin(new DmlMatMulCore.DmlTensorDesc { Type = 1, Desc = bufDescC });
                IntPtr tensorOut = pin(new DmlMatMulCore.DmlTensorDesc { Type = 1, Desc = bufDescOut });
                // Alpha 1 and Beta 1 with no transposes and no fused activation, matching
                // CpuGemm's arguments.
                IntPtr gemmDesc = pin(new DmlMatMulCore.DmlGemmOperatorDesc
                {
                    ATensor = tensorA, BTensor = tensorB, CTensor = tensorC, OutputTensor = tensorOut,
                    TransA = 0, TransB = 0, Alpha = 1f, Beta = 1f, FusedActivation = IntPtr.Zero
                });
                // This top-level descriptor is passed by ref, so unlike the nested structs it does
                // not need pinning.
                var opDesc = new DmlMatMulCore.DmlOperatorDesc { Type = 54, Desc = gemmDesc };

                Guid opIid = DmlMatMulCore.IID_IDMLOperator;
                // Slot 8 is CreateOperator. Every failure from here on adds one skip row through
                // DmlMatMulCore and returns, leaving cleanup to the finally.
                int hr = Slot<DmlCreateOperatorFn>(dml, 8)(dml, ref opDesc, ref opIid, out op);
                if (hr < 0 || op == IntPtr.Zero) { DmlMatMulCore.AddDmlSkip(C, "IDMLDevice::CreateOperator(GEMM)", hr); return; }
                Guid compiledIid = DmlMatMulCore.IID_IDMLCompiledOperator;
                // Slot 9 compiles the operator with flags 0.
                hr = Slot<DmlCompileOperatorFn>(dml, 9)(dml, op, 0, ref compiledIid, out compiled);
                if (hr < 0 || compiled == IntPtr.Zero) { DmlMatMulCore.AddDmlSkip(C, "IDMLDevice::CompileOperator", hr); return; }
                Guid initIid = DmlMatMulCore.IID_IDMLOperatorInitializer;
                IntPtr compiledRef = compiled;
                // Slot 10 builds an initializer for exactly one compiled operator.
                hr = Slot<DmlCreateOperatorInitializerFn>(dml, 10)(dml, 1, ref compiledRef, ref initIid, out initializer);
                if (hr < 0 || initializer == IntPtr.Zero) { DmlMatMulCore.AddDmlSkip(C, "IDMLDevice::CreateOperatorInitializer", hr); return; }
                Guid recorderIid = DmlMatMulCore.IID_IDMLCommandRecorder;
                // Slot 11 creates the recorder that writes DirectML work into a Direct3D 12
                // command list.
                hr = Slot<DmlCreateCommandRecorderFn>(dml, 11)(dml, ref recorderIid, out recorder);
                if (hr < 0 || recorder == IntPtr.Zero) { DmlMatMulCore.AddDmlSkip(C, "IDMLDevice::CreateCommandRecorder", hr); return; }

                // Binding properties come back by value from slot 8 of each dispatchable.
                var initProps = Slot<DmlGetBindingPropertiesFn>(initializer, 8)(initializer);
                var execProps = Slot<DmlGetBindingPropertiesFn>(compiled, 8)(compiled);
                if (!DmlBindingPropsSane(initProps) || !DmlBindingPropsSane(execProps))
                {
                    DmlMatMulCore.AddDmlSkipText(C, "Bỏ qua - IDMLDispatchable::GetBindingProperties trả giá trị không hợp lệ (init: desc=" + initProps.RequiredDescriptorCount
                        + " temp=" + initProps.TemporaryResourceSize + "; exec: desc=" + execProps.RequiredDescriptorCount
                        + " temp=" + execProps.TemporaryResourceSize + " persist=" + execProps.PersistentResourceSize + ") — dừng để tránh cấp phát sai");
                    return;
                }

                // Allocator and list are compute type (2) so they can run on the compute queue
                // made earlier.
                Guid allocIid = IID_ID3D12CommandAllocator;
                hr = Slot<CreateAllocFn>(dev, 9)(dev, 2, ref allocIid, out alloc);
                if (hr < 0 || alloc == IntPtr.Zero) { DmlMatMulCore.AddDmlSkip(C, "ID3D12Device::CreateCommandAllocator", hr); return; }
                Guid listIid = IID_ID3D12GraphicsCommandList;
                hr = Slot<CreateCmdListFn>(dev, 12)(dev, 0, 2, alloc, IntPtr.Zero, ref listIid, out cmd);
                if (hr < 0 || cmd == IntPtr.Zero) { DmlMatMulCore.AddDmlSkip(C, "ID3D12Device::CreateCommandList", hr); return; }
                Guid fenceIid = IID_ID3D12Fence;
                // A separate fence starting at 0, so the values 1, 2, 10–17 and 100 used below
                // keep increasing.
                hr = Slot<CreateFenceFn>(dev, 36)(dev, 0, 0, ref fenceIid, out fence);
                if (hr < 0 || fence == IntPtr.Zero) { DmlMatMulCore.AddDmlSkip(C, "ID3D12Device::CreateFence", hr); return; }

                // Descriptor heap CBV/SRV/UAV, shader-visible, đủ cho cả initializer lẫn operator.
                var heapDesc = new DmlMatMulCore.D3D12DescriptorHeapDesc
                {
                    Type = 0,
                    NumDescriptors = Math.Max(initProps.RequiredDescriptorCount, execProps.RequiredDescriptorCount),
                    Flags = 1,
                    NodeMask = 0
                };
                // One shader-visible heap (flag 1) sized for the larger of the two descriptor
                // counts. The initializer table and the execute table both use it from its start.
                Guid heapIid = DmlMatMulCore.IID_ID3D12DescriptorHeap;
                hr = Slot<D3D12CreateDescriptorHeapFn>(dev, 14)(dev, ref heapDesc, ref heapIid, out descHeap);
                if (hr < 0 || descHeap == IntPtr.Zero) { DmlMatMulCore.AddDmlSkip(C, "ID3D12Device::CreateDescriptorHeap", hr); return; }
                // The CPU and GPU handles of the heap's first descriptor. Both binding tables
                // start there.
                ulong cpuHandle = Slot<D3D12HeapGetCpuHandleFn>(descHeap, 9)(descHeap);
                ulong gpuHandle = Slot<D3D12HeapGetGpuHandleFn>(descHeap, 10)(descHeap);

                // Buffer trên heap DEFAULT (UAV) cho tensor, UPLOAD (GENERIC_READ) cho input, READBACK (COPY_DEST) cho kết quả.
                bufA = DmlCreateBuffer(dev, 1, 0, bytesA, 4);
                // Four default-heap UAV buffers hold the tensors on the device.
                bufB = DmlCreateBuffer(dev, 1, 0, bytesB, 4);
                bufC = DmlCreateBuffer(dev, 1, 0, bytesC, 4);
                bufOut = DmlCreateBuffer(dev, 1, 0, bytesOut, 4);
                // One temporary buffer serves both initializer and execution, so it takes the
                // larger required size. Persistent memory is needed only by the compiled operator.
                ulong tempSize = Math.Max(initProps.TemporaryResourceSize, execProps.TemporaryResourceSize);
                ulong persistSize = execProps.PersistentResourceSize;
                if (tempSize > 0) tempBuf = DmlCreateBuffer(dev, 1, 0, tempSize, 4);
                if (persistSize > 0) persistBuf = DmlCreateBuffer(dev, 1, 0, persistSize, 4);
                // Upload heap buffers in the GENERIC_READ state, which the CPU fills through Map.
                upA = DmlCreateBuffer(dev, 2, 0xAC3, bytesA, 0);
                upB = DmlCreateBuffer(dev, 2, 0xAC3, bytesB, 0);
                upC = DmlCreateBuffer(dev, 2, 0xAC3, bytesC, 0);
                // Readback heap buffer in the COPY_DEST state, used to bring the result back to
                // the CPU.
                readback = DmlCreateBuffer(dev, 3, 0x400, bytesOut, 0);
                // Any missing buffer stops the test. Optional temp and persistent buffers count
                // only when their size is non-zero.
                if (bufA == IntPtr.Zero || bufB == IntPtr.Zero || bufC == IntPtr.Zero || bufOut == IntPtr.Zero
                    || upA == IntPtr.Zero || upB == IntPtr.Zero || upC == IntPtr.Zero || readback == IntPtr.Zero
                    || (tempSize > 0 && tempBuf == IntPtr.Zero) || (persistSize > 0 && persistBuf == IntPtr.Zero))
                {
                    DmlMatMulCore.AddDmlSkipText(C, "Bỏ qua - không cấp phát được buffer D3D12 cho MatMul (CreateCommittedResource thất bại)");
                    return;
                }
                if (!DmlUploadFloats(upA, a) || !DmlUploadFloats(upB, b) || !DmlUploadFloats(upC, c))
                {
                    DmlMatMulCore.AddDmlSkipText(C, "Bỏ qua - không ghi được input lên UPLOAD buffer (ID3D12Resource::Map thất bại)");
                    return;
                }

                // Vtable slots fetched once for the repeated record, close and dispatch calls.
                var resetAlloc = Slot<CmdAllocResetFn>(alloc, 8);
                var resetList = Slot<CmdListResetFn>(cmd, 10);
                var close = Slot<CmdListCloseFn>(cmd, 9);
                var copy = Slot<CmdListCopyBufferFn>(cmd, 15);
                var setHeaps = Slot<CmdListSetDescriptorHeapsFn>(cmd, 28);
                var record = Slot<DmlRecordDispatchFn>(recorder, 8);

                // 1) Chép input từ UPLOAD sang buffer của thiết bị.
                resetAlloc(alloc);
                // Step 1 records three upload copies and waits on fence value 1 for up to 5 s.
                resetList(cmd, alloc, IntPtr.Zero);
                copy(cmd, bufA, 0, upA, 0, bytesA);
                copy(cmd, bufB, 0, upB, 0, bytesB);
                copy(cmd, bufC, 0, upC, 0, bytesC);
                if (close(cmd) < 0)
                {
                    DmlMatMulCore.AddDmlSkipText(C, "Bỏ qua - ID3D12GraphicsCommandList::Close thất bại (upload)");
                    return;
                }
                if (!DmlExecuteAndWait(queue, fence, cmd, 1, 5000))
                {
                    DmlMatMulCore.AddDmlSkipText(C, "Bỏ qua - hết thời gian chờ GPU ở bước upload input (fence không tới trong 5000 ms)");
                    return;
                }
                if (ct.IsCancellationRequested) return;

                // 2) Khởi tạo operator (persistent resource là output của initializer).
                Guid tableIid = DmlMatMulCore.IID_IDMLBindingTable;
                var initTableDesc = new DmlMatMulCore.DmlBindingTableDesc
                {
                    Dispatchable = initializer, CpuHandle = cpuHandle, GpuHandle = gpuHandle,
                    SizeInDescriptors = initProps.RequiredDescriptorCount
                };
                // Slot 12 creates the initializer's binding table over the shared heap.
                hr = Slot<DmlCreateBindingTableFn>(dml, 12)(dml, ref initTableDesc, ref tableIid, out initTable);
                if (hr < 0 || initTable == IntPtr.Zero) { DmlMatMulCore.AddDmlSkip(C, "IDMLDevice::CreateBindingTable (initializer)", hr); return; }
                // The persistent buffer is bound as the initializer's output, which fills it for
                // later execute calls.
                if (persistSize > 0)
                {
                    var persistOut = Bind(persistBuf, persistSize);
                    Slot<DmlBindOutputsFn>(initTable, 9)(initTable, 1, ref persistOut);
                }
                var initTemp = initProps.TemporaryResourceSize > 0 ? Bind(tempBuf, initProps.TemporaryResourceSize) : NoBinding();
                Slot<DmlBindTempFn>(initTable, 10)(initTable, ref initTemp);

                resetAlloc(alloc);
                resetList(cmd, alloc, IntPtr.Zero);
                // The descriptor heap must be set on the list before the dispatch is recorded.
                setHeaps(cmd, 1, ref descHeap);
                record(recorder, cmd, initializer, initTable);
                if (close(cmd) < 0)
                {
                    DmlMatMulCore.AddDmlSkipText(C, "Bỏ qua - ID3D12GraphicsCommandList::Close thất bại (init)");
                    return;
                }
                // Operator initialization waits on fence value 2 for up to 10 s.
                if (!DmlExecuteAndWait(queue, fence, cmd, 2, 10000))
                {
                    DmlMatMulCore.AddDmlSkipText(C, "Bỏ qua - hết thời gian chờ GPU ở bước khởi tạo operator (fence không tới trong 10000 ms)");
                    return;
                }
                if (ct.IsCancellationRequested) return;

                // 3) Gắn input / output / temporary / persistent cho operator đã biên dịch.
                var execTableDesc = new DmlMatMulCore.DmlBindingTableDesc
                {
                    Dispatchable = compiled, CpuHandle = cpuHandle, GpuHandle = gpuHandle,
                    SizeInDescriptors = execProps.RequiredDescriptorCount
                };
                // The execute table reuses the same heap range. This is safe only because
                // initialization has already finished.
                hr = Slot<DmlCreateBindingTableFn>(dml, 12)(dml, ref execTableDesc, ref tableIid, out execTable);
                if (hr < 0 || execTable == IntPtr.Zero) { DmlMatMulCore.AddDmlSkip(C, "IDMLDevice::CreateBindingTable (execute)", hr); return; }
                // Input order A, B, C matches the GEMM tensors. Passing inputs[0] by ref gives
                // DirectML the address of three contiguous bindings.
                var inputs = new[] { Bind(bufA, bytesA), Bind(bufB, bytesB), Bind(bufC, bytesC) };
                Slot<DmlBindInputsFn>(execTable, 8)(execTable, 3, ref inputs[0]);
                var output = Bind(bufOut, bytesOut);
                Slot<DmlBindOutputsFn>(execTable, 9)(execTable, 1, ref output);
                var execTemp = execProps.TemporaryResourceSize > 0 ? Bind(tempBuf, execProps.TemporaryResourceSize) : NoBinding();
                Slot<DmlBindTempFn>(execTable, 10)(execTable, ref execTemp);
                // The persistent buffer filled by the initializer is bound here as persistent
                // memory.
                var execPersist = persistSize > 0 ? Bind(persistBuf, persistSize) : NoBinding();
                Slot<DmlBindPersistFn>(execTable, 11)(execTable, ref execPersist);

                resetAlloc(alloc);
                // Recorded once, then executed eight times without re-recording.
                resetList(cmd, alloc, IntPtr.Zero);
                setHeaps(cmd, 1, ref descHeap);
                record(recorder, cmd, compiled, execTable);
                if (close(cmd) < 0)
                {
                    DmlMatMulCore.AddDmlSkipText(C, "Bỏ qua - ID3D12GraphicsCommandList::Close thất bại (execute)");
                    return;
                }

                // 4) Chạy GEMM 8 lần và đo thời gian.
                const int Runs = 8;
                var sw = Stopwatch.StartNew();
                // Runs use fence values 10 to 17. Each execute waits for completion, so the timing
                // includes the fence round-trip.
                for (int i = 0; i < Runs; i++)
                {
                    if (ct.IsCancellationRequested) return;
                    if (!DmlExecuteAndWait(queue, fence, cmd, (ulong)(10 + i), 10000))
                    {
                        DmlMatMulCore.AddDmlSkipText(C, "Bỏ qua - hết thời gian chờ GPU ở bước thực thi GEMM (fence không tới trong 10000 ms)");
                        return;
                    }
                }
                sw.Stop();
                // 2·128³ multiply-adds per run × 8 runs = 33,554,432 FLOPs. If the eight runs take
                // 2 ms, that gives about 16.8 GFLOPS.
                double flops = 2.0 * Dim * Dim * Dim * Runs;
                double gflops = flops / sw.Elapsed.TotalSeconds / 1e9;

                // 5) Chép kết quả về READBACK (UAV → COPY_SOURCE) và đối chiếu với CPU.
                resetAlloc(alloc);
                resetList(cmd, alloc, IntPtr.Zero);
                // Moves the output from the UAV state to COPY_SOURCE (per the comment above)
                // across every subresource (uint.MaxValue) so it can be copied out.
                var barrier = new DmlMatMulCore.D3D12ResourceBarrier
                {
                    Type = 0, Flags = 0, Resource = bufOut, Subresource = uint.MaxValue,
                    StateBefore = 8, StateAfter = 0x800
                };
                Slot<CmdListResourceBarrierFn>(cmd, 26)(cmd, 1, ref barrier);
                copy(cmd, readback, 0, bufOut, 0, bytesOut);
                if (close(cmd) < 0)
                {
                    DmlMatMulCore.AddDmlSkipText(C, "Bỏ qua - ID3D12GraphicsCommandList::Close thất bại (readback)");
                    return;
                }
                // The readback copy waits on fence value 100.
                if (!DmlExecuteAndWait(queue, fence, cmd, 100, 10000))
                {
                    DmlMatMulCore.AddDmlSkipText(C, "Bỏ qua - hết thời gian chờ GPU ở bước đọc kết quả (fence không tới trong 10000 ms)");
                    return;
                }
                // Map exposes the readback buffer. Unmap always follows the copy, even if the copy
                // throws.
                if (Slot<ResourceMapFn>(readback, 8)(readback, 0, IntPtr.Zero, out IntPtr mapped) < 0 || mapped == IntPtr.Zero)
                {
                    DmlMatMulCore.AddDmlSkipText(C, "Bỏ qua - không Map được READBACK buffer để đọc kết quả");
                    return;
                }
                try { Marshal.Copy(mapped, actual, 0, actual.Length); }
                finally { Slot<ResourceUnmapFn>(readback, 9)(readback, 0, IntPtr.Zero); }

                // maxErr is the largest absolute difference. Pass or Fail depends only on the
                // catalog's tolerance check.
                bool ok = DmlMatMulCore.MatMulWithinTolerance(actual, expected, out double maxErr);
                res.MatMulRan = true;
                res.MatMulGflops = gflops;
                res.MatMulMaxAbsError = maxErr;
                C.Add(new NpuCheck("Nhân ma trận DirectML (GEMM) đối chiếu CPU", ok ? NpuCheckState.Pass : NpuCheckState.Fail,
                    string.Format(CultureInfo.InvariantCulture, ok
                        ? "ĐẠT — 128×128×128 · {0:0.0} GFLOPS (8 lần dispatch) · sai số tuyệt đối tối đa {1:E2} (dung sai 1e-2 + 1e-2 tương đối)"
                        : "LỆCH — 128×128×128 · {0:0.0} GFLOPS · sai số tuyệt đối tối đa {1:E2} vượt dung sai 1e-2 + 1e-2 tương đối — lỗi tính thật (không phải nhiễu float)",
                        gflops, maxErr), false));
            }
            catch (Exception ex)
            {
                Diag.Silent("AI.Test.MatMul", ex);
                DmlMatMulCore.AddDmlSkipText(C, "Bỏ qua: " + Diag.Reason(ex));
            }
            finally
            {
                // Pins are freed only here, after every GPU wait has ended or the method has
                // returned early.
                foreach (var h in pins)
                    if (h.IsAllocated) h.Free();
                // DirectML objects and buffers are released here. The device and queue belong to
                // the caller.
                Release(execTable); Release(initTable); Release(descHeap); Release(fence); Release(cmd); Release(alloc);
                Release(readback); Release(upC); Release(upB); Release(upA); Release(persistBuf); Release(tempBuf);
                Release(bufOut); Release(bufC); Release(bufB); Release(bufA);
                Release(recorder); Release(initializer); Release(compiled); Release(op);
            }
        }

        /// <summary>Tên & phiên bản DirectML.dll có sẵn trên Windows (để báo NPU có dùng được không).</summary>
        public static string SystemDirectMlVersion()
        {
            // Returns ProductVersion, falling back to FileVersion, or "" if the DLL is missing or
            // reading it fails.
            try
            {
                string p = Path.Combine(Environment.SystemDirectory, "DirectML.dll");
                if (!File.Exists(p)) return "";
                var fv = FileVersionInfo.GetVersionInfo(p);
                return (fv.ProductVersion ?? fv.FileVersion ?? "").Trim();
            }
            catch (Exception ex) { Diag.Silent("AI.DmlVer", ex); return ""; }
        }

        /// <summary>Các gói AI đang có trên Windows.</summary>
        public static string DetectAiRuntimes()
        {
            var found = new List<string>();
            try
            {
                // Every check below tests for a file or folder, mostly in System32. Nothing is
                // loaded or run.
                string sys = Environment.SystemDirectory;   // System32: nơi các runtime AI của hệ thống nằm
                string dml = SystemDirectMlVersion();        // phiên bản DirectML.dll hoặc ""
                if (dml.Length > 0) found.Add("DirectML (" + dml + ")");
                if (File.Exists(Path.Combine(sys, "onnxruntime.dll")))
                {
                    var fv = FileVersionInfo.GetVersionInfo(Path.Combine(sys, "onnxruntime.dll"));
                    string v = (fv.ProductVersion ?? fv.FileVersion ?? "").Trim();
                    found.Add("ONNX Runtime" + (v.Length > 0 ? " (" + v + ")" : ""));
                }
                if (File.Exists(Path.Combine(sys, "Windows.AI.MachineLearning.dll")))
                    found.Add("Windows ML (WinML)");
                if (File.Exists(Path.Combine(sys, "ze_intel_npu.dll")) || File.Exists(Path.Combine(sys, "ze_loader.dll")))
                    found.Add("Intel Level Zero / OpenVINO NPU");
                // One check looks at a fixed folder under C:\Program Files instead of System32.
                if (Directory.Exists(@"C:\Program Files\RyzenAI") || File.Exists(Path.Combine(sys, "amdxdna.dll")))
                    found.Add("AMD Ryzen AI Runtime");
            }
            catch (Exception ex) { Diag.Silent("AI.Runtimes", ex); }
            // When nothing was found, a generic label is returned instead of an empty string.
            return found.Count > 0 ? string.Join(" · ", found) : "DirectML / Windows AI cơ bản";
        }

        public static bool HasStudioEffects()
        {
            // True when WMI returns any PnP device whose name contains Studio Effects. Errors give
            // false.
            try { return Wmi.Query("Win32_PnPEntity", "root\\cimv2", "Name LIKE '%Studio Effects%'", "AI", "Name", true, 30).Any(); }
            catch (Exception ex) { Diag.Silent("AI.Studio", ex); return false; }
        }

        /// <summary>
        /// Đánh giá điều kiện phần cứng Copilot+ PC (NPU ≥ 40 TOPS · RAM ≥ 16 GB · ổ ≥ 256 GB).
        /// </summary>
        public static string CopilotPlus(int? npuTops, bool npuPresent, double ramGb, double diskGb)
        {
            // Every unmet requirement is collected. A present NPU with unknown TOPS returns early,
            // before RAM and disk are checked.
            var bad = new List<string>();
            if (!npuPresent) bad.Add("không có NPU hoạt động");
            else if (npuTops == null) return "Chưa xác định: không có số TOPS chính hãng của NPU";
            else if (npuTops < 40) bad.Add("NPU " + npuTops + " TOPS (yêu cầu ≥ 40)");
            // 15.5 leaves room for reported RAM just under 16 GB, so 15.7 passes. A value of 0 or
            // less means unknown and is skipped.
            if (ramGb > 0 && ramGb < 15.5) bad.Add("RAM " + Math.Round(ramGb) + " GB (yêu cầu ≥ 16)");
            // 250 lets a disk sold as 256 GB pass. Example: 45 TOPS, 16 GB RAM and a 238 GB disk
            // give only the disk item.
            if (diskGb > 0 && diskGb < 250) bad.Add("ổ " + Math.Round(diskGb) + " GB (yêu cầu ≥ 256)");
            return bad.Count == 0 ? "Đạt yêu cầu phần cứng" : "Chưa đạt: " + string.Join("; ", bad);
        }

        // =================================== GPU AI ===================================

        public static GpuAiBenchResult? LastGpuAiBench { get; private set; }

        /// <summary>
        /// Phân loại GPU theo khả năng AI từ vendorId + tên:
        ///   DedicatedTensor   NVIDIA RTX / Tensor Cores, AMD RDNA 3+ (WMMA), Intel Arc XMX.
        ///   ShaderAccelerated NVIDIA GTX, AMD RDNA 2 trở xuống / card rời, Intel Iris Xe và iGPU Arc Xe-LPG, Qualcomm Adreno.
        ///   BasicShader       Card tích hợp phổ thông (Intel UHD/HD, AMD Radeon đời cũ).
        /// </summary>
        public static void ClassifyGpuAiStatic(uint vendorId, uint deviceId, string name, bool isDiscrete,
                                               ulong vramBytes,
                                               out bool hasDedicatedAiCores, out GpuAiSupportTier tier,
                                               out string engineName, out string supportSummary)
        {
            // Branches are tried in order by vendor ID or name keywords, and the first match
            // returns. Matching is case-insensitive substring search, so short tokens such as "L4"
            // or "W7" match anywhere in the name.
            string n = name ?? "";
            hasDedicatedAiCores = false;

            // Vendor 0x10DE, or any of three brand words in the name. Inside, model keywords
            // decide between the dedicated and shader tiers.
            if (vendorId == 0x10DE || n.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("GeForce", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("Quadro", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (n.IndexOf("RTX", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("Ada", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("A100", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("H100", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("H200", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("B100", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("B200", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("L40", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("L4", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("Titan V", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("A2000", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("A3000", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("A4000", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("A5000", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("A1000", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("A500", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Only the dedicated-tensor tiers set hasDedicatedAiCores to true. Every other
                    // path leaves the false set above.
                    hasDedicatedAiCores = true;
                    tier = GpuAiSupportTier.DedicatedTensor;
                    engineName = "Có nhân AI chuyên dụng: NVIDIA Tensor Cores + CUDA + DirectML (FP16 / INT8 / INT4 phần cứng)";
                    supportSummary = "Hỗ trợ AI chuyên dụng (Có nhân Tensor Cores phần cứng)";
                    return;
                }
                else
                {
                    tier = GpuAiSupportTier.ShaderAccelerated;
                    engineName = "Không có nhân Tensor Cores · Tăng tốc AI qua nhân CUDA Shader (FP32 / DP4a) + DirectML";
                    supportSummary = "Hỗ trợ AI qua CUDA Shader (Không có nhân Tensor Cores chuyên dụng)";
                    return;
                }
            }
            else if (vendorId == 0x1002 || vendorId == 0x1022 || n.IndexOf("Radeon", StringComparison.OrdinalIgnoreCase) >= 0
                     || n.IndexOf("AMD", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Reached for vendor 0x1002 or 0x1022 or matching name words. This list of model
                // numbers and series prefixes selects the dedicated tier.
                if (n.IndexOf("740M", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("760M", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("780M", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("840M", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("860M", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("880M", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("890M", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("8040", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("8050", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("8060", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("RX 7", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("RX 8", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("RX 9", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("W7", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("Instinct", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    hasDedicatedAiCores = true;
                    tier = GpuAiSupportTier.DedicatedTensor;
                    engineName = "Có mạch tăng tốc AI: AMD RDNA 3/3.5 AI Accelerators (WMMA Matrix FP16/INT8) + DirectML";
                    supportSummary = "Hỗ trợ AI phần cứng (Có mạch WMMA AI Accelerators)";
                    return;
                }
                // Discrete cards and a few named integrated models fall to the shader tier. Other
                // integrated parts go to the basic tier.
                if (isDiscrete
                     || n.IndexOf("680M", StringComparison.OrdinalIgnoreCase) >= 0
                     || n.IndexOf("660M", StringComparison.OrdinalIgnoreCase) >= 0
                     || n.IndexOf("RX 6", StringComparison.OrdinalIgnoreCase) >= 0
                     || n.IndexOf("RX 5", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    tier = GpuAiSupportTier.ShaderAccelerated;
                    engineName = "Không có nhân AI riêng · Tăng tốc AI qua AMD Compute Units (FP16 Rapid Packed Math + DirectML)";
                    supportSummary = "Hỗ trợ AI qua Compute Shader (Không có nhân AI ma trận riêng)";
                    return;
                }
                tier = GpuAiSupportTier.BasicShader;
                engineName = "Card tích hợp AMD Radeon phổ thông · Không có nhân AI chuyên dụng (chỉ chạy qua Shader + DirectML)";
                supportSummary = "Hỗ trợ AI hạn chế (Card tích hợp không có nhân AI riêng)";
                return;
            }
            // The 0x8086 branch, or a name with that brand word. Only names containing "Arc" can
            // reach the dedicated tier.
            if (vendorId == 0x8086 || n.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (n.IndexOf("Arc", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // "Arc A770" or "Arc B580" match the first pattern, and "Arc 140V" matches the
                    // second. "Arc Graphics" matches neither and goes to the shader tier.
                    if (Regex.IsMatch(n, @"Arc\s+(A|B)\d", RegexOptions.IgnoreCase)
                        || Regex.IsMatch(n, @"Arc\s+\d+\s*V\b", RegexOptions.IgnoreCase)
                        || n.IndexOf("Arc Pro", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        hasDedicatedAiCores = true;
                        tier = GpuAiSupportTier.DedicatedTensor;
                        engineName = "Có nhân AI chuyên dụng: Intel Xe Matrix Extensions (XMX) / Xe-Core DP4a + DirectML & OpenVINO";
                        supportSummary = "Hỗ trợ AI chuyên dụng (Intel Arc XMX / Xe-Core AI)";
                    }
                    else
                    {
                        tier = GpuAiSupportTier.ShaderAccelerated;
                        engineName = "Không có nhân XMX riêng · iGPU Intel Arc (Xe-LPG) tăng tốc AI qua nhân đồ họa (DP4a INT8 + FP16 + DirectML & OpenVINO)";
                        supportSummary = "Hỗ trợ AI cơ bản qua Shader (iGPU Intel Arc, không có nhân XMX riêng)";
                    }
                    return;
                }
                // Both words must appear, so the shader tier needs "Iris" together with "Xe".
                if (n.IndexOf("Iris", StringComparison.OrdinalIgnoreCase) >= 0
                    && n.IndexOf("Xe", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    tier = GpuAiSupportTier.ShaderAccelerated;
                    engineName = "Không có nhân XMX riêng · Tăng tốc AI cơ bản qua 80–96 nhân đồ họa Iris Xe (DP4a INT8 + FP16 + DirectML)";
                    supportSummary = "Hỗ trợ AI cơ bản qua Shader (Không có nhân AI XMX/Tensor riêng)";
                    return;
                }
                tier = GpuAiSupportTier.BasicShader;
                engineName = "Không có nhân AI chuyên dụng (Tensor / XMX) · Card tích hợp Intel UHD/HD chỉ chạy tính toán cơ bản qua EU Shader";
                supportSummary = "Hỗ trợ AI rất hạn chế (Card tích hợp phổ thông, không có nhân AI riêng)";
                return;
            }
            // Identified by name only, since no vendor ID is tested in this branch.
            if (n.IndexOf("Adreno", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("Qualcomm", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                tier = GpuAiSupportTier.ShaderAccelerated;
                engineName = "Qualcomm Adreno Shader / Micro-Tile FP16 + DirectML (tác vụ AI chính trên máy Snapdragon chạy qua Hexagon NPU)";
                supportSummary = "Hỗ trợ AI qua Adreno Shader + DirectML";
                return;
            }
            // No known vendor: discrete cards get the shader tier and integrated ones the basic
            // tier.
            tier = isDiscrete ? GpuAiSupportTier.ShaderAccelerated : GpuAiSupportTier.BasicShader;
            engineName = isDiscrete ? "DirectX 12 Compute Shader + DirectML" : "Card tích hợp phổ thông (Không có nhân AI chuyên dụng)";
            supportSummary = isDiscrete ? "Hỗ trợ AI qua DirectX Compute Shader" : "Hỗ trợ AI hạn chế (Card tích hợp không có nhân AI riêng)";
        }

        // ========================= Đo khả năng AI của GPU =========================
        /// <summary>
        /// Đo khả năng AI của GPU: phân loại phần cứng, kiểm tra D3D12 / DirectML, bộ nhớ, thông lượng
        /// compute shader và đánh giá khả năng chạy mô hình AI thực tế.
        /// </summary>
        public static GpuAiBenchResult RunGpuAiBench(GpuAiAdapterInfo? target, Action<double, string>? progress, CancellationToken ct)
        {
            // Runs classification, then the Direct3D 12/DirectML probe, the memory check, compute
            // shader timing and a readiness verdict. LastGpuAiBench is set on both exit paths.
            var sw = Stopwatch.StartNew();
            var r = new GpuAiBenchResult();
            var C = r.Checks;

            progress?.Invoke(0.04, "Nhận diện card đồ họa & phân loại kiến trúc phần cứng...");
            // The list is taken fresh on every run, so a target handed in from earlier UI state is
            // swapped for its current entry.
            var adapters = ListGpuAiAdapters();
            if (target == null)
                target = adapters.FirstOrDefault();
            else
            {
                // Luôn lấy bản mới nhất từ danh sách vừa liệt kê
                var fresh = adapters.FirstOrDefault(a => a.Luid == target.Luid && target.Luid != 0)
                            ?? adapters.FirstOrDefault(a => string.Equals(a.Name, target.Name, StringComparison.OrdinalIgnoreCase));
                // Matches by non-zero LUID first, then by case-insensitive name. With no match the
                // caller's object is used as given.
                if (fresh != null) target = fresh;
            }
            r.Adapter = target;
            // No adapter gives a None tier and a single Fail check.
            if (target == null)
            {
                r.SupportTier = GpuAiSupportTier.None;
                r.SupportHeadline = "Không tìm thấy GPU phần cứng";
                C.Add(new NpuCheck("Card đồ họa (GPU) cho AI", NpuCheckState.Fail, "Không tìm thấy card đồ họa phần cứng hỗ trợ DirectX Compute", true));
                r.Seconds = sw.Elapsed.TotalSeconds; LastGpuAiBench = r;
                return r;
            }

            // The dedicated-core flag and starting tier come from the adapter's classification.
            // Later probes may refine them.
            r.HasDedicatedAiCores = target.HasDedicatedAiCores;
            r.SupportTier = target.InitialTier;
            C.Add(new NpuCheck("Card đồ họa & Phân loại phần cứng", NpuCheckState.Info,
                target.Name + " · " + target.RoleText + (target.DriverVersion.Length > 0 ? " · Driver " + target.DriverVersion : ""), false));

            if (progress != null) progress(0.15, "Kiểm tra GPU có hỗ trợ AI phần cứng không (D3D12 Feature & DirectML)...");
            ProbeGpuD3D12AndDml(target, r, C, ct);

            ct.ThrowIfCancellationRequested();
            if (target.IsDiscrete)
            {
                // Discrete VRAM of 5.5 GB or more is Pass, 2.0 GB or more is Warn, and less is
                // Info. A 4 GB card gets Warn.
                var memState = target.VramGb >= 5.5 ? NpuCheckState.Pass : target.VramGb >= 2.0 ? NpuCheckState.Warn : NpuCheckState.Info;
                string memDetail = target.VramGb >= 5.5
                    ? string.Format(CultureInfo.InvariantCulture, "VRAM riêng: {0:0.#} GB (đủ lớn để nạp mô hình AI trực tiếp) · RAM chia sẻ thêm: {1:0.#} GB", target.VramGb, target.SharedGb)
                    : string.Format(CultureInfo.InvariantCulture, "VRAM riêng: {0:0.#} GB (hạn chế cho mô hình AI lớn) · RAM hệ thống chia sẻ thêm: {1:0.#} GB", target.VramGb, target.SharedGb);
                C.Add(new NpuCheck("Bộ nhớ phục vụ mô hình AI (VRAM / Shared RAM)", memState, memDetail, false));
            }
            else
            {
                // Integrated GPUs are always Info, and the text shows both reserved and shared
                // memory.
                string memDetail = string.Format(CultureInfo.InvariantCulture, "Không có VRAM tốc độ cao riêng (chỉ đặt trước {0:0.#} GB) · Dùng chung RAM hệ thống tối đa {1:0.#} GB — tốc độ suy luận AI bị giới hạn bởi băng thông RAM máy.", target.VramGb, target.SharedGb);
                C.Add(new NpuCheck("Bộ nhớ phục vụ mô hình AI (VRAM / Shared RAM)", NpuCheckState.Info, memDetail, false));
            }

            MeasureGpuComputeShaders(target, r, C, progress, ct);

            ct.ThrowIfCancellationRequested();
            if (progress != null) progress(0.95, "Tổng hợp kết quả đo & khả năng vận hành thực tế...");
            // Reads the measured rates and flags stored on r by the steps above, so it must run
            // last.
            EvaluateGpuAiReadiness(target, r, C);
            r.Seconds = sw.Elapsed.TotalSeconds;
            LastGpuAiBench = r;
            return r;
        }

        private static IntPtr CompileHlsl(string hlsl)
        {
            // The source is copied to unmanaged ANSI memory. Its length comes from the ASCII byte
            // count, which matches for ASCII-only HLSL.
            IntPtr pSrc = Marshal.StringToHGlobalAnsi(hlsl);
            IntPtr blob = IntPtr.Zero, errb = IntPtr.Zero;
            try
            {
                // Compiles entry point "main" for cs_5_0 at optimization level 3. On success the
                // caller owns the returned blob.
                int hr = D3DCompile(pSrc, (UIntPtr)Encoding.ASCII.GetByteCount(hlsl), IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, "main", "cs_5_0", D3DCOMPILE_OPTIMIZATION_LEVEL3, 0, out blob, out errb);
                if (hr < 0 || blob == IntPtr.Zero)
                {
                    // Failure returns zero after releasing any partial blob. The error blob is
                    // always released in the finally.
                    ComRelease(ref blob);
                    return IntPtr.Zero;
                }
                return blob;
            }
            finally { Marshal.FreeHGlobal(pSrc); ComRelease(ref errb); }
        }

        /// <summary>Tổng hợp điều kiện khả năng vận hành LLM/AI: ngưỡng phần cứng card riêng / card tích hợp.</summary>
        private static void EvaluateGpuAiReadiness(GpuAiAdapterInfo target, GpuAiBenchResult r, List<NpuCheck> C)
        {
            // Without a valid measurement, readiness is Fail and no thresholds are checked.
            if (!r.HasValidMeasurement)
            {
                C.Add(new NpuCheck("Khả năng vận hành mô hình AI thực tế", NpuCheckState.Fail, "Chưa đo được thông lượng thực tế trên GPU — không thể xác nhận khả năng chạy mô hình AI.", true));
                return;
            }
            // Uses the highest of the INT8, FP16 and FP32 rates.
            double tops = Math.Max(r.Int8Tops, Math.Max(r.Fp16Tflops, r.Fp32Tflops));
            // Example: a discrete card with dedicated cores, 12 GB VRAM and 10 TOPS lands here. An
            // 8 GB card at 4 TOPS falls to the next tier.
            if (target.IsDiscrete && r.HasDedicatedAiCores && target.VramGb >= 11.5 && tops >= 8.0)
            {
                C.Add(new NpuCheck("Khả năng vận hành mô hình AI thực tế", NpuCheckState.Pass,
                    string.Format(CultureInfo.InvariantCulture, "Đỉnh {0:0.##} TOPS + VRAM riêng {1:0.#} GB + nhân AI chuyên dụng: chạy rất mượt LLM 8B – 14B Q4 (Ollama / LM Studio), tạo ảnh Stable Diffusion XL / Flux và dựng hình AI nặng.", tops, target.VramGb), false));
            }
            else if (target.IsDiscrete && target.VramGb >= 5.5 && tops >= 3.5)
            {
                C.Add(new NpuCheck("Khả năng vận hành mô hình AI thực tế", NpuCheckState.Pass,
                    string.Format(CultureInfo.InvariantCulture, "Đỉnh {0:0.##} TOPS + VRAM riêng {1:0.#} GB: chạy tốt mô hình LLM 7B – 8B lượng tử hóa (Llama-3 / Qwen 7B Q4), Stable Diffusion 1.5 / SDXL Turbo, tách nền và nâng nét AI.", tops, target.VramGb), false));
            }
            else if (tops >= 2.0 && (r.HasDedicatedAiCores || r.HasNativeFp16 || r.HasDp4aInt8))
            {
                var state = target.IsDiscrete || r.HasDedicatedAiCores ? NpuCheckState.Pass : NpuCheckState.Info;
                C.Add(new NpuCheck("Khả năng vận hành mô hình AI thực tế", state,
                    string.Format(CultureInfo.InvariantCulture, "Đỉnh {0:0.##} TOPS: chạy được các mô hình AI nhỏ – vừa (LLM 1.5B – 3B như Phi-3 / Qwen 3B, nhận diện giọng nói Whisper, khử ồn và xóa phông webcam). Không phù hợp mô hình LLM 7B+ nặng.", tops), false));
            }
            else
            {
                C.Add(new NpuCheck("Khả năng vận hành mô hình AI thực tế", NpuCheckState.Warn,
                    string.Format(CultureInfo.InvariantCulture, "Đỉnh {0:0.##} TOPS · Card tích hợp phổ thông không có nhân AI riêng: chỉ phù hợp tác vụ AI rất nhẹ (lọc ồn âm thanh, xóa phông cơ bản, OCR nhẹ). Dù RAM chia sẻ tối đa {1:0.#} GB, sức tính của GPU này không đủ để chạy mượt LLM lớn hay tạo ảnh Stable Diffusion.", tops, target.SharedGb), false));
            }
        }

        private const uint BwReadsPerThread = 128u; // mỗi thread đọc 128×16 B = 2 KB
        /// <summary>
        /// Each thread reads idx + k·65536 for k &lt; 128. The buffer must therefore hold 65,536 ×
        /// 128 = 8,388,608 uint4 elements (128 MiB), or the reads go past its end.
        /// </summary>
        private const string HlslMemBw = @"
RWStructuredBuffer<uint4> g_buf : register(u0);
[numthreads(256, 1, 1)]
void main(uint3 id : SV_DispatchThreadID)
{
    uint idx = id.x & 65535u;
    uint4 acc = uint4(0u, 0u, 0u, 0u);
    [loop] for (uint k = 0u; k < 128u; k++) acc ^= g_buf[idx + k * 65536u];
    g_buf[idx] = acc + uint4(1u, 2u, 3u, 4u);
}";

        /// <summary>
        /// Interface IDs passed as riid when creating Direct3D 12 and DirectML objects.
        /// </summary>
        private static readonly Guid IID_ID3D12Device = new Guid("189819f1-1db6-4b57-be54-1821339b85f7");
        private static readonly Guid IID_ID3D12CommandQueue = new Guid("0ec870a6-5d7e-4c22-8cfc-5baae07616ed");
        private static readonly Guid IID_ID3D12CommandAllocator = new Guid("6102dee4-af59-4b09-b999-b44d73f09b24");
        private static readonly Guid IID_ID3D12GraphicsCommandList = new Guid("5b160d0f-ac1b-4185-8ba8-b3ae42a5a455");
        private static readonly Guid IID_ID3D12Fence = new Guid("0a753dcf-c4d8-4b91-adf6-be5a60d95a76");
        private static readonly Guid IID_ID3D12Resource = new Guid("696442be-a72e-4059-bc79-5b5c98040fad");
        private static readonly Guid IID_IDMLDevice = new Guid("6dbd6437-96fd-423f-a98c-ae5e7c2a573f");

        private const uint D3D11_SDK_VERSION = 7;
        private const uint D3D11_USAGE_DEFAULT = 0, D3D11_USAGE_STAGING = 3;
        private const uint D3D11_BIND_UNORDERED_ACCESS = 0x80;
        private const uint D3D11_CPU_ACCESS_READ = 0x20000;
        private const uint D3D11_RESOURCE_MISC_BUFFER_STRUCTURED = 0x40;
        private const uint D3D11_UAV_DIMENSION_BUFFER = 1;
        private const uint D3D11_QUERY_EVENT = 0;
        private const uint D3DCOMPILE_OPTIMIZATION_LEVEL3 = 1u << 15;
        private const int DXGI_ERROR_NOT_FOUND = unchecked((int)0x887A0002);
        private const uint DXGI_ADAPTER_FLAG_SOFTWARE = 0x2;
        private const uint VendorMicrosoft = 0x1414; // 5140

        // Kích thước dispatch cho các bài đo compute shader.
        private const int GpuGroups = 256, GpuThreadsPerGroup = 256, GpuAluLoops = 128;

        // FP32: 16 chuỗi mad nối tiếp mỗi vòng.
        private const string HlslFp32 = @"
RWStructuredBuffer<uint> g_out : register(u0);
[numthreads(256, 1, 1)]
void main(uint3 id : SV_DispatchThreadID)
{
    float x = (float)(id.x & 255u) * 0.0009765625f + 1.0001f;
    float y = 0.9999f;
    float c0 = 1.0f, c1 = 1.1f, c2 = 1.2f, c3 = 1.3f, c4 = 1.4f, c5 = 1.5f, c6 = 1.6f, c7 = 1.7f;
    float c8 = 0.2f, c9 = 0.3f, c10 = 0.4f, c11 = 0.5f, c12 = 0.6f, c13 = 0.7f, c14 = 0.8f, c15 = 0.9f;
    [loop] for (uint i = 0; i < 128u; i++)
    {
        c0 = mad(c0, x, y); c1 = mad(c1, x, c0); c2 = mad(c2, x, c1); c3 = mad(c3, x, c2);
        c4 = mad(c4, x, c3); c5 = mad(c5, x, c4); c6 = mad(c6, x, c5); c7 = mad(c7, x, c6);
        c8 = mad(c8, x, c7); c9 = mad(c9, x, c8); c10 = mad(c10, x, c9); c11 = mad(c11, x, c10);
        c12 = mad(c12, x, c11); c13 = mad(c13, x, c12); c14 = mad(c14, x, c13); c15 = mad(c15, x, c14);
    }
    float s = (c0 + c1 + c2 + c3) + (c4 + c5 + c6 + c7) + (c8 + c9 + c10 + c11) + (c12 + c13 + c14 + c15);
    g_out[id.x & 1023u] = asuint(s);
}";

        // FP16: cùng cấu trúc nhưng dùng min16float.
        private const string HlslFp16 = @"
RWStructuredBuffer<uint> g_out : register(u0);
[numthreads(256, 1, 1)]
void main(uint3 id : SV_DispatchThreadID)
{
    min16float x = (min16float)((float)(id.x & 255u) * 0.0009765625f + 0.5001f);
    min16float y = (min16float)0.4999f;
    min16float c0 = 1.0, c1 = 1.1, c2 = 1.2, c3 = 1.3, c4 = 1.4, c5 = 1.5, c6 = 1.6, c7 = 1.7;
    min16float c8 = 0.2, c9 = 0.3, c10 = 0.4, c11 = 0.5, c12 = 0.6, c13 = 0.7, c14 = 0.8, c15 = 0.9;
    [loop] for (uint i = 0; i < 128u; i++)
    {
        c0 = mad(c0, x, y); c1 = mad(c1, x, c0); c2 = mad(c2, x, c1); c3 = mad(c3, x, c2);
        c4 = mad(c4, x, c3); c5 = mad(c5, x, c4); c6 = mad(c6, x, c5); c7 = mad(c7, x, c6);
        c8 = mad(c8, x, c7); c9 = mad(c9, x, c8); c10 = mad(c10, x, c9); c11 = mad(c11, x, c10);
        c12 = mad(c12, x, c11); c13 = mad(c13, x, c12); c14 = mad(c14, x, c13); c15 = mad(c15, x, c14);
    }
    float s = (float)((c0 + c1 + c2 + c3) + (c4 + c5 + c6 + c7)) + (float)((c8 + c9 + c10 + c11) + (c12 + c13 + c14 + c15));
    g_out[id.x & 1023u] = f32tof16(s);
}";

        // FP16 dự phòng: tính bằng float4, đóng gói kết quả qua f32tof16.
        private const string HlslFp16Fallback = @"
RWStructuredBuffer<uint> g_out : register(u0);
[numthreads(256, 1, 1)]
void main(uint3 id : SV_DispatchThreadID)
{
    float x = 1.0005f + (float)(id.x & 7u) * 0.000001f, y = 0.9995f - (float)(id.x & 3u) * 0.000001f;
    float4 a0 = (float)(id.x & 63u) * 0.01f + float4(1.0f, 1.1f, 1.2f, 1.3f);
    float4 a1 = a0 + 0.2f, a2 = a0 + 0.4f, a3 = a0 + 0.6f;
    float4 a4 = a0 + 0.8f, a5 = a0 + 1.0f, a6 = a0 + 1.2f, a7 = a0 + 1.4f;
    [loop] for (uint i = 0; i < 128u; i++)
    {
        a0 = mad(a0, x, y); a1 = mad(a1, x, a0); a2 = mad(a2, x, a1); a3 = mad(a3, x, a2);
        a4 = mad(a4, x, a3); a5 = mad(a5, x, a4); a6 = mad(a6, x, a5); a7 = mad(a7, x, a6);
    }
    float4 s = a0 + a1 + a2 + a3 + a4 + a5 + a6 + a7;
    g_out[id.x & 1023u] = f32tof16((s.x + s.y) + (s.z + s.w)) | (f32tof16(s.w) << 16);
}";

        // INT8: tích vô hướng 4 byte (kiểu dp4a) viết bằng phép dịch/nhân số nguyên.
        private const string HlslInt8 = @"
RWStructuredBuffer<uint> g_out : register(u0);
[numthreads(256, 1, 1)]
void main(uint3 id : SV_DispatchThreadID)
{
    uint w = (id.x * 1664525u + 1013904223u);
    uint a0 = 0x03020104u, a1 = 0x05030201u;
    uint acc0 = id.x + 1u, acc1 = id.x + 2u, acc2 = id.x + 3u, acc3 = id.x + 4u;
    uint acc4 = id.x + 5u, acc5 = id.x + 6u, acc6 = id.x + 7u, acc7 = id.x + 8u;
    [loop] for (uint i = 0; i < 128u; i++)
    {
        uint x = w + i;
        acc0 += ((x & 0xFFu) * (a0 & 0xFFu)) + (((x >> 8) & 0xFFu) * ((a0 >> 8) & 0xFFu)) + (((x >> 16) & 0xFFu) * ((a0 >> 16) & 0xFFu)) + ((x >> 24) * (a0 >> 24));
        acc1 += ((acc0 & 0xFFu) * (a1 & 0xFFu)) + (((acc0 >> 8) & 0xFFu) * ((a1 >> 8) & 0xFFu)) + (((acc0 >> 16) & 0xFFu) * ((a1 >> 16) & 0xFFu)) + ((acc0 >> 24) * (a1 >> 24));
        acc2 += ((acc1 & 0xFFu) * 3u) + (((acc1 >> 8) & 0xFFu) * 5u) + (((acc1 >> 16) & 0xFFu) * 7u) + ((acc1 >> 24) * 11u);
        acc3 += ((acc2 & 0xFFu) * 2u) + (((acc2 >> 8) & 0xFFu) * 9u) + (((acc2 >> 16) & 0xFFu) * 4u) + ((acc2 >> 24) * 6u);
        acc4 += ((acc3 & 0xFFu) * 7u) + (((acc3 >> 8) & 0xFFu) * 3u) + (((acc3 >> 16) & 0xFFu) * 5u) + ((acc3 >> 24) * 2u);
        acc5 += ((acc4 & 0xFFu) * 11u) + (((acc4 >> 8) & 0xFFu) * 2u) + (((acc4 >> 16) & 0xFFu) * 3u) + ((acc4 >> 24) * 5u);
        acc6 += ((acc5 & 0xFFu) * 5u) + (((acc5 >> 8) & 0xFFu) * 7u) + (((acc5 >> 16) & 0xFFu) * 2u) + ((acc5 >> 24) * 3u);
        acc7 += ((acc6 & 0xFFu) * 3u) + (((acc6 >> 8) & 0xFFu) * 4u) + (((acc6 >> 16) & 0xFFu) * 9u) + ((acc6 >> 24) * 7u);
    }
    uint s = acc0 ^ acc1 ^ acc2 ^ acc3 ^ acc4 ^ acc5 ^ acc6 ^ acc7;
    g_out[id.x & 1023u] = s;
}";

        // ================================= Kiểu COM / D3D nội bộ =================================

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int CmdAllocResetFn(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int CmdListCloseFn(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void CmdListCopyBufferFn(IntPtr self, IntPtr dst, ulong dstOff, IntPtr src, ulong srcOff, ulong numBytes);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int CmdListResetFn(IntPtr self, IntPtr alloc, IntPtr pso);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void CmdListResourceBarrierFn(IntPtr self, uint count, ref DmlMatMulCore.D3D12ResourceBarrier barriers);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void CmdListSetDescriptorHeapsFn(IntPtr self, uint count, ref IntPtr heaps);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int CreateAllocFn(IntPtr self, int type, ref Guid riid, out IntPtr alloc);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int CreateCmdListFn(IntPtr self, uint nodeMask, int type, IntPtr alloc, IntPtr initState, ref Guid riid, out IntPtr list);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int CreateCommittedResFn(IntPtr self, ref D3D12HeapProperties heapProps, int heapFlags, ref D3D12ResourceDesc desc, int initialState, IntPtr clearVal, ref Guid riid, out IntPtr resource);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int CreateFenceFn(IntPtr self, ulong initialValue, int flags, ref Guid riid, out IntPtr fence);
        /// <summary>
        /// The attribute array is marshalled as a pointer to count contiguous GUIDs.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int CreateListFn(IntPtr self, uint count, [In] Guid[] attrs, ref Guid riid, out IntPtr list);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int CreateQueueFn(IntPtr self, ref QueueDesc desc, ref Guid riid, out IntPtr queue);

        private struct D3D11Box
        {
            public uint Left;
            public uint Top;
            public uint Front;
            public uint Right;
            public uint Bottom;
            public uint Back;
        }
        private struct D3D11BufferDesc
        {
            public uint ByteWidth;
            public uint Usage;
            public uint BindFlags;
            public uint CPUAccessFlags;
            public uint MiscFlags;
            public uint StructureByteStride;
        }
        private struct D3D11MappedSubresource
        {
            public IntPtr pData;
            public uint RowPitch;
            public uint DepthPitch;
        }
        private struct D3D11QueryDesc
        {
            public uint Query;
            public uint MiscFlags;
        }
        private struct D3D11UavDesc
        {
            public uint Format;
            public uint ViewDimension;
            public uint FirstElement;
            public uint NumElements;
            public uint Flags;
        }

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private unsafe delegate int D3D12CheckFeatureFn(IntPtr self, int feature, void* data, uint size);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int D3D12CreateDescriptorHeapFn(IntPtr self, ref DmlMatMulCore.D3D12DescriptorHeapDesc desc, ref Guid riid, out IntPtr heap);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate ulong D3D12HeapGetCpuHandleFn(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate ulong D3D12HeapGetGpuHandleFn(IntPtr self);

        /// <summary>
        /// Field order and types must match the native heap-properties layout, because the struct
        /// is passed by ref to CreateCommittedResource.
        /// </summary>
        private struct D3D12HeapProperties
        {
            public int Type;
            public int CPUPageProperty;
            public int MemoryPoolPreference;
            public uint CreationNodeMask;
            public uint VisibleNodeMask;
        }
        /// <summary>
        /// Default sequential layout pads after Dimension so that Alignment lands at offset 8, as
        /// the native resource description expects.
        /// </summary>
        private struct D3D12ResourceDesc
        {
            public int Dimension;
            public ulong Alignment;
            public ulong Width;
            public uint Height;
            public ushort DepthOrArraySize;
            public ushort MipLevels;
            public uint Format;
            public uint SampleCount;
            public uint SampleQuality;
            public int Layout;
            public int Flags;
        }

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void DmlBindInputsFn(IntPtr self, uint count, ref DmlMatMulCore.DmlBindingDesc bindings);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void DmlBindOutputsFn(IntPtr self, uint count, ref DmlMatMulCore.DmlBindingDesc bindings);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void DmlBindPersistFn(IntPtr self, ref DmlMatMulCore.DmlBindingDesc binding);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void DmlBindTempFn(IntPtr self, ref DmlMatMulCore.DmlBindingDesc binding);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int DmlCheckFn(IntPtr self, int feature, uint qSize, IntPtr q, uint sSize, IntPtr s);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int DmlCompileOperatorFn(IntPtr self, IntPtr op, int flags, ref Guid riid, out IntPtr compiled);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int DmlCreateBindingTableFn(IntPtr self, ref DmlMatMulCore.DmlBindingTableDesc desc, ref Guid riid, out IntPtr table);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int DmlCreateCommandRecorderFn(IntPtr self, ref Guid riid, out IntPtr recorder);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int DmlCreateFn(IntPtr d3d12, int flags, ref Guid riid, out IntPtr dml);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int DmlCreateOperatorFn(IntPtr self, ref DmlMatMulCore.DmlOperatorDesc desc, ref Guid riid, out IntPtr op);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int DmlCreateOperatorInitializerFn(IntPtr self, uint count, ref IntPtr ops, ref Guid riid, out IntPtr init);
        /// <summary>
        /// The binding properties struct is returned by value straight from the vtable call.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate DmlMatMulCore.DmlBindingProperties DmlGetBindingPropertiesFn(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void DmlRecordDispatchFn(IntPtr self, IntPtr cmdList, IntPtr dispatchable, IntPtr bindings);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate ulong FenceGetCompletedFn(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int FenceSetEventFn(IntPtr self, ulong value, IntPtr hEvent);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int GetAdapterFn(IntPtr self, uint index, ref Guid riid, out IntPtr adapter);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate uint GetCountFn(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int GetPropFn(IntPtr self, uint prop, nuint size, IntPtr buf);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int GetPropSizeFn(IntPtr self, uint prop, out nuint size);
        /// <summary>
        /// Marshalled as a one-byte bool, so only the low byte of the native return value is read.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.U1)]
        private delegate bool IsAttrFn(IntPtr self, ref Guid attr);

        /// <summary>
        /// Matches the native command-queue description: type, priority, flags and node mask, each
        /// 32 bits.
        /// </summary>
        private struct QueueDesc
        {
            public int Type;
            public int Priority;
            public int Flags;
            public uint NodeMask;
        }

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void QueueExecFn(IntPtr self, uint count, ref IntPtr cmdList);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int QueueGetFreqFn(IntPtr self, out ulong freq);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int QueueSignalFn(IntPtr self, IntPtr fence, ulong value);
        /// <summary>
        /// Returns the remaining reference count. Release ignores it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate uint ReleaseFn(IntPtr self);
        /// <summary>
        /// A null read range is passed, and data receives the CPU address of the mapped
        /// subresource.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int ResourceMapFn(IntPtr self, uint subresource, IntPtr readRange, out IntPtr data);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void ResourceUnmapFn(IntPtr self, uint subresource, IntPtr writtenRange);
    }
}
