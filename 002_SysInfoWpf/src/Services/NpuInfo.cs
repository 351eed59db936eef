/*
 * Identifies a neural processing unit from PCI IDs or its name, picks its DXCore adapter, formats
 * driver and DirectML values, and turns a list of checks into a green, yellow or red verdict.
 * NpuCatalog is the hub: ParsePci feeds Identify, Identify backs IsNpuCandidate, and
 * MatchNpuAdapter runs adapters through IsNpuCandidate and NameSimilar before narrowing by LUID,
 * hardware IDs and name. The same file holds helpers used alongside it: latency statistics, an
 * NVAPI lookup of VRAM makers cached after its first call, NVIDIA architecture and die tables
 * keyed by compute capability, and a rule that treats a quiet hybrid-laptop dGPU as asleep.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.InteropServices.Marshalling;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Wpf.Ui.Controls;
using ML = Microsoft.ML.OnnxRuntime;

namespace SysInfoWpf.Services
{
    /// <summary>
    /// Nhận diện bộ xử lý thần kinh (NPU) và tổng hợp kết quả chẩn đoán theo thứ tự phụ thuộc.
    /// Quy ước:
    ///   ● ĐỎ    - bước bắt buộc thực sự không đạt → NPU chưa thể dùng được.
    ///   ● VÀNG   - hoạt động nhưng có điểm đáng lưu ý.
    ///   ● XANH   - kết luận "hoạt động" chỉ khi mọi bước bắt buộc đã xác nhận; không suy ngược lại.
    /// </summary>
    public static class NpuCatalog
    {
        /// <summary>
        /// Each pattern captures the hex digits after its tag: four for vendor and device, two for
        /// revision.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex RxVen = new("VEN_([0-9A-F]{4})", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        static readonly System.Text.RegularExpressions.Regex RxDev = new("DEV_([0-9A-F]{4})", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        static readonly System.Text.RegularExpressions.Regex RxRev = new("REV_([0-9A-F]{2})", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        /// <summary>
        /// Invariant culture keeps hex parsing and number text the same in every system locale.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>VEN/DEV/REV từ PnP-ID của thiết bị PCI.</summary>
        public static (int Vendor, int Device, int Rev) ParsePci(string pnpId)
        {
            // A null ID becomes empty, so every field reads as 0 instead of throwing.
            string s = pnpId ?? "";
            // The first match is read as hex and a missing tag gives 0, so
            // "PCI\VEN_8086&DEV_7D1D&REV_04" yields (0x8086, 0x7D1D, 4).
            int P(System.Text.RegularExpressions.Regex r) { var m = r.Match(s); return m.Success ? int.Parse(m.Groups[1].Value, NumberStyles.HexNumber, Inv) : 0; }
            return (P(RxVen), P(RxDev), P(RxRev));
        }

        /// <summary>Nhận diện kiến trúc/thế hệ/số lượng NPU theo Device ID của Intel/AMD/Qualcomm.</summary>
        public static NpuArch Identify(int ven, int dev, string name)
        {
            string n = name ?? "";
            // Exact Intel device IDs come first because they give generation, platform and a TOPS
            // range; name-only matches leave those empty or zero.
            if (ven == 0x8086)
            {
                switch (dev)
                {
                    case 0x7D1D: return A("Intel", "Intel AI Boost", "NPU 3720", "Core Ultra Series 1 - Meteor Lake", 10, 11, "2 Neural Compute Engines", "INT8 · FP16", "DirectML · ONNX Runtime · OpenVINO");
                    case 0xAD1D: return A("Intel", "Intel AI Boost", "NPU 3720", "Core Ultra 200S / 200H - Arrow Lake", 13, 13, "2 Neural Compute Engines (Xung cao)", "INT8 · FP16", "DirectML · ONNX Runtime · OpenVINO");
                    case 0x643E: return A("Intel", "Intel AI Boost", "NPU 4", "Core Ultra 200V - Lunar Lake", 40, 48, "6 Neural Compute Engines (SHAVE DSP + MAC)", "INT8 · FP16 · INT4", "DirectML · ONNX Runtime · OpenVINO · Copilot+");
                    case 0xB03E:
                    case 0xFD3E: return A("Intel", "Intel AI Boost", "NPU 5", "Core Ultra Series 3 - Panther Lake", 50, 50, "Thế hệ NPU 5 (Kiến trúc mở rộng)", "INT8 · FP16 · BF16 · INT4", "DirectML · ONNX Runtime · OpenVINO · Copilot+");
                }
                // An Intel vendor ID whose device is not in the table still counts as AI Boost if
                // the name says so.
                if (n.IndexOf("AI Boost", StringComparison.OrdinalIgnoreCase) >= 0)
                    return A("Intel", "Intel AI Boost", "", "", 0, 0, "Neural Compute Engine", "INT8 · FP16", "DirectML · ONNX Runtime · OpenVINO");
            }

            // An AMD vendor ID with an unknown device falls through to the name checks below.
            if (ven == 0x1022)
            {
                switch (dev)
                {
                    case 0x1502: return A("AMD", "AMD Ryzen AI", "XDNA (NPU1)", "Ryzen 7040 / 8040 - Phoenix / Hawk Point", 10, 16, "20 AI Engine Tiles", "INT8 · BF16", "DirectML · ONNX Runtime · Ryzen AI Software");
                    case 0x150E:
                    case 0x17F0:
                    case 0x17F1: return A("AMD", "AMD Ryzen AI", "XDNA 2", "Ryzen AI 300 - Strix / Krackan Point", 45, 55, "32 AI Engine Tiles", "Block FP16 · INT8 · INT4", "DirectML · ONNX Runtime · Ryzen AI · Copilot+");
                }
            }

            // Qualcomm is matched by name alone, whatever the vendor ID, using either "Hexagon" or
            // both "Qualcomm" and "NPU".
            if (n.IndexOf("Hexagon", StringComparison.OrdinalIgnoreCase) >= 0 ||
                (n.IndexOf("Qualcomm", StringComparison.OrdinalIgnoreCase) >= 0 && n.IndexOf("NPU", StringComparison.OrdinalIgnoreCase) >= 0))
                return A("Qualcomm", "Qualcomm Hexagon NPU", "", "Snapdragon X", 45, 45, "Hexagon Tensor Accelerator (HMX)", "INT8 · INT16 · FP16 · INT4", "DirectML · ONNX Runtime · Qualcomm QNN · Copilot+");

            // Name fallbacks let a device whose IDs are zero or unknown still be recognised as AMD
            // XDNA.
            if (n.IndexOf("XDNA", StringComparison.OrdinalIgnoreCase) >= 0 || n.StartsWith("AMD IPU", StringComparison.OrdinalIgnoreCase))
                return A("AMD", "AMD Ryzen AI", "XDNA", "", 0, 0, "AMD XDNA AI Engine", "INT8 · BF16", "DirectML · ONNX Runtime · Ryzen AI Software");

            if (n.IndexOf("AI Boost", StringComparison.OrdinalIgnoreCase) >= 0)
                return A("Intel", "Intel AI Boost", "", "", 0, 0, "Neural Compute Engine", "INT8 · FP16", "DirectML · ONNX Runtime · OpenVINO");

            // Null means "not a known NPU", and IsNpuCandidate relies on that to reject GPUs.
            return null;
        }

        /// <summary>
        /// lo and hi become TopsMin and TopsMax; name-only matches pass 0 for both to mean the
        /// rating is unknown.
        /// </summary>
        static NpuArch A(string v, string f, string g, string p, int lo, int hi, string eng = "", string prec = "INT8 · FP16", string fw = "DirectML · ONNX Runtime") =>
            new() { Vendor = v, Family = f, Generation = g, Platform = p, TopsMin = lo, TopsMax = hi, Engines = eng, Precision = prec, Frameworks = fw };

        /// <summary>
        /// Thông tin adapter DXCore dùng để xác minh NPU.
        /// </summary>
        public sealed class NpuAdapterInfo
        {
            /// <summary>
            /// LUID of the adapter; MatchNpuAdapter compares it first, and 0 there means none was
            /// given.
            /// </summary>
            public long Luid;
            public int VendorId;
            public int DeviceId;
            public string Description = "";
            /// <summary>
            /// Adapter attribute flags; IsNpuCandidate uses them to tell an NPU from a GPU that
            /// also supports ML.
            /// </summary>
            public bool Graphics, Compute, Ml;
        }

        /// <summary>Ứng viên NPU theo thuộc tính DXCore (ML) hoặc PCI (AI Boost).</summary>
        public static bool IsNpuCandidate(NpuAdapterInfo a) => a != null &&
            IsNpuCandidate(a.Ml, a.Graphics, a.Compute, a.VendorId, a.DeviceId, a.Description);

        /// <summary>
        /// Ứng viên NPU theo thuộc tính DXCore (ML) hoặc PCI (AI Boost).
        /// Không dùng ML thuần để tránh GPU iGPU FP16 bị đánh nhầm.
        /// </summary>
        public static bool IsNpuCandidate(bool ml, bool graphics, bool compute, int vendorId, int deviceId, string description)
        {
            // An ML adapter that also reports graphics or compute, such as an iGPU, must be a
            // known NPU by IDs or name; ML alone is accepted outright.
            if (ml)
            {
                if (graphics || compute) return Identify(vendorId, deviceId, description) != null;
                return true;
            }

            // Without the ML flag, only a non-graphics adapter that Identify recognises counts,
            // e.g. a compute-only Intel AI Boost device.
            return !graphics && Identify(vendorId, deviceId, description) != null;
        }

        public static bool NameSimilar(string a, string b)
        {
            // Empty names never match, so an adapter with no description cannot be picked by name.
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            // Both names are lower-cased and stripped of spaces and punctuation before comparing,
            // so "AI Boost" and "Intel AI Boost" become "aiboost" and "intelaiboost", and the
            // second contains the first.
            string x = Norm(a), y = Norm(b);
            return x.Contains(y) || y.Contains(x) ||
                   (x.Length > 6 && y.Length > 6 && x[..6] == y[..6]);
        }

        /// <summary>
        /// Builds the comparison key for NameSimilar by keeping only some of the lower-cased
        /// letters and digits.
        /// </summary>
        static string Norm(string s)
        {
            var list = new List<char>(s.Length);
            string lo = s.ToLowerInvariant();
            for (int i = 0; i < lo.Length; i++)
            {
                char c = lo[i];
                if (char.IsLetterOrDigit(c) && c != 'r') list.Add(c);
            }
            return new string(list.ToArray());
        }

        /// <summary>
        /// Chọn đúng adapter NPU trong DXCore list (đa-GPU laptop).
        /// Ưu tiên LUID phần cứng; sau đó VEN+DEV+tên model.
        /// Không dùng "adapter ML đầu tiên" — có thể là iGPU/dGPU, không phải NPU.
        /// </summary>
        public static NpuAdapterInfo MatchNpuAdapter(
            IList<NpuAdapterInfo> adapters, long luid, int vendorId, int deviceId, string npuName, bool allowSingleFallback)
        {
            // Null means DXCore could not be queried, which callers report separately from an
            // empty list.
            if (adapters == null) return null;
            var mlAdapters = new List<NpuAdapterInfo>();
            foreach (var a in adapters)
                if (IsNpuCandidate(a)) mlAdapters.Add(a);
            // Adapters that fail IsNpuCandidate are never returned, even by the single-adapter
            // fallback.
            if (mlAdapters.Count == 0) return null;

            // A nonzero LUID wins over every other test, because it names one adapter directly.
            if (luid != 0)
                foreach (var a in mlAdapters)
                    if (a.Luid == luid) return a;
            // Matching vendor and device is skipped when both IDs are zero, so unknown hardware
            // goes straight to name matching.
            if (vendorId != 0 || deviceId != 0)
            {
                NpuAdapterInfo hw = null; int hwCount = 0;
                foreach (var a in mlAdapters)
                    if (a.VendorId == vendorId && a.DeviceId == deviceId) { hw = a; hwCount++; }
                // Exactly one candidate with these IDs is returned without looking at its name.
                if (hwCount == 1) return hw;
                // Several candidates with the same IDs are told apart by name; if none is similar,
                // the search goes on over all candidates by name.
                if (hwCount > 1)
                    foreach (var a in mlAdapters)
                        if (a.VendorId == vendorId && a.DeviceId == deviceId &&
                            NameSimilar(a.Description, npuName)) return a;
            }
            // A name match can pick an adapter whose IDs differ from the requested ones.
            foreach (var a in mlAdapters)
                if (NameSimilar(a.Description, npuName)) return a;

            // Returning the only candidate is opt-in, because without a LUID, ID or name match it
            // is a guess.
            if (allowSingleFallback && mlAdapters.Count == 1) return mlAdapters[0];
            return null;
        }

        /// <summary>
        /// Mô tả danh sách adapter DXCore để chẩn đoán khi không ghép được với NPU.
        /// </summary>
        public static string DescribeDxCoreAdapters(IList<NpuAdapterInfo> adapters)
        {
            // Null and empty lists get distinct messages, matching what MatchNpuAdapter treats as
            // "not queried" and "no adapters".
            if (adapters == null) return "Không gọi được DXCore để liệt kê adapter.";
            if (adapters.Count == 0) return "DXCore trả về 0 adapter có thuộc tính ML.";
            var sb = new StringBuilder();
            // Each entry lists index, description, the three flags, hex IDs and LUID, so a failed
            // match can be compared by hand with the NPU's PnP ID.
            sb.Append("DXCore trả về ").Append(adapters.Count).Append(" adapter có thuộc tính ML: ");
            for (int i = 0; i < adapters.Count; i++)
            {
                var a = adapters[i];
                if (i > 0) sb.Append("; ");
                sb.Append("[").Append(i).Append("] \"").Append(a.Description)
                  .Append("\" (Graphics=").Append(a.Graphics ? "Có" : "Không")
                  .Append(", Compute=").Append(a.Compute ? "Có" : "Không")
                  .Append(", ML=").Append(a.Ml ? "Có" : "Không")
                  .Append(", VEN_").Append(a.VendorId.ToString("X4"))
                  .Append("&DEV_").Append(a.DeviceId.ToString("X4"))
                  .Append(", LUID=").Append(a.Luid)
                  .Append(")");
            }
            return sb.ToString();
        }

        /// <summary>Giải thích lý do không ghép được adapter DXCore với NPU.</summary>
        public static string DxCoreNoMatchMessage(int windowsBuild, bool dxCoreQueried, int adapterCount)
        {
            // The query failing is checked before the adapter count, since a count of 0 means
            // nothing then.
            if (!dxCoreQueried)
                return "Không gọi được DXCore để liệt kê adapter — máy có thể thiếu dxcore.dll hoặc Windows quá cũ (cần Windows 10 2004 trở lên).";
            if (adapterCount <= 0)
            {
                // With zero adapters, build 19041 or newer points at the driver or BIOS, and older
                // builds at the Windows version named in the message.
                if (windowsBuild >= 19041)
                    return "DXCore không trả về adapter ML nào — kiểm tra driver MCDM / NPU có bật trong BIOS không.";
                return "Windows quá cũ (cần Windows 10 2004 trở lên để có DXCore / Windows ML).";
            }
            return "DXCore thấy " + adapterCount + " adapter nhưng không ghép được với NPU này (xem chi tiết bên dưới).";
        }

        // ---------- Định dạng số theo KMD/DX/hiển thị ------------------------------------

        public static string KmdModelText(uint v, bool computeOnly)
        {
            // Values outside 1000 to 9900 give an empty string, so callers show nothing rather
            // than a nonsense version.
            if (v < 1000 || v > 9900) return "";
            // Thousands give the major part and hundreds the minor, so 3100 becomes "3.1" and 2750
            // becomes "2.7", since tens and units are dropped.
            string ver = (v / 1000).ToString(Inv) + "." + (v % 1000 / 100).ToString(Inv);
            // A compute-only driver is reported as MCDM, with the same number shown as its WDDM
            // level.
            return computeOnly ? "MCDM " + ver + " (driver chỉ tính toán, khung WDDM " + ver + ")" : "WDDM " + ver;
        }

        public static string DriverVersionText(ulong v) => v == 0 ? "" :
            string.Join(".", (ulong)((v >> 48) & 0xFFFF), (ulong)((v >> 32) & 0xFFFF), (ulong)((v >> 16) & 0xFFFF), (ulong)(v & 0xFFFF));

        /// <summary>
        /// Bits 12 to 15 give the major and bits 8 to 11 the minor, so 0x6300 becomes "6.3"; zero
        /// or negative gives "".
        /// </summary>
        public static string DmlLevelText(int fl) => fl > 0 ?
            ((fl >> 12) & 0xF).ToString(Inv) + "." + ((fl >> 8) & 0xF).ToString(Inv) : "";

        /// <summary>
        /// Known DirectML feature levels in ascending order, in the same packed form that
        /// DmlLevelText decodes.
        /// </summary>
        public static readonly int[] DmlLevels =
            { 0x1000, 0x2000, 0x2100, 0x3000, 0x3100, 0x4000, 0x4100, 0x5000, 0x5100, 0x5200, 0x6000, 0x6100, 0x6200, 0x6300, 0x6400 };

        // Đổi số byte thành chuỗi GB/MB.
        public static string Bytes(ulong b)
        {
            // Zero prints as a bare "0" with no unit.
            if (b == 0) return "0";
            // Units are binary: 1073741824 bytes is 1 GB and 1048576 bytes is 1 MB.
            double gb = b / 1073741824.0;
            // From 1 GB up, values under 10 keep one decimal (1.5 GB) and larger ones are whole
            // (12 GB); below 1 GB the value is whole MB, e.g. 524288000 bytes gives "500 MB".
            if (gb >= 1)
                return gb.ToString(gb >= 10 ? "0" : "0.#", Inv) + " GB";
            return (b / 1048576.0).ToString("0", Inv) + " MB";
        }

        // ---------- Kết luận trạng thái tổng thể (chỉ xanh lá khi mọi bước bắt buộc đã xác nhận) ----------

        public static (HelpLevel level, string verdict, string detail) Summarize(IReadOnlyList<NpuCheck> checks)
        {
            // No checks means nothing has run yet, which is neither a pass nor a failure.
            if (checks == null || checks.Count == 0)
                return (HelpLevel.None, "Chưa kiểm tra", "");
            // Checks are expected in dependency order, so the first critical failure is reported
            // as the step where the chain stopped.
            var blockers = checks.Where(c => c.Critical && c.State == NpuCheckState.Fail).ToList();
            int pass = checks.Count(c => c.State == NpuCheckState.Pass);
            // Skip and Info steps are left out of the denominator, while Warn and non-critical
            // Fail still count, so 5 Pass, 1 Warn and 1 Info give "5/6".
            int needed = checks.Count(c => c.State != NpuCheckState.Skip && c.State != NpuCheckState.Info);

            // Any critical failure gives red, whatever else passed.
            if (blockers.Count > 0)
                return (HelpLevel.Bad, "NPU chưa dùng được",
                    "Dừng ở bước: " + blockers[0].Title + (blockers[0].Detail.Length > 0 ? " - " + blockers[0].Detail : "") +
                    ". Phần mềm AI sẽ chạy bằng CPU / GPU thay cho NPU.");

            // Warnings and non-critical failures both lower the result to yellow, and their titles
            // are listed in check order.
            var soft = checks.Where(c => c.State == NpuCheckState.Warn || c.State == NpuCheckState.Fail).ToList();
            if (soft.Count > 0)
                return (HelpLevel.Warn, "NPU hoạt động, có điểm cần xem",
                    pass + "/" + needed + " bước đạt. Cần xem: " + string.Join("; ", soft.Select(w => w.Title)) + ".");

            // Green is reached only when no check is Warn or Fail.
            return (HelpLevel.Ok, "NPU hoạt động tốt",
                pass + "/" + needed + " bước đạt: driver, Windows, DirectX 12, bộ nhớ, hàng lệnh và DirectML " +
                "đều nhận và thực thi lệnh trên NPU ổn định - phần mềm AI hỗ trợ NPU dùng được ngay.");
        }
    }

    /// <summary>Thống kê độ trễ: trung bình, trung vị, p95, nhỏ nhất, lớn nhất.</summary>
    public static class NpuLatencyStats
    {
        public struct Result { public double Mean, Median, P50, P95, Min, Max; public int Count; }

        public static Result Compute(IList<double> samples)
        {
            // An empty or null sample list returns all zeros with Count 0.
            var r = new Result();
            if (samples == null || samples.Count == 0) return r;
            // Sorting a copy leaves the caller's list in its original order.
            var v = new List<double>(samples); v.Sort();
            r.Count = v.Count;

            double sum = 0; foreach (double x in v) sum += x;
            r.Mean = sum / v.Count;
            r.Min = v[0]; r.Max = v[v.Count - 1];

            int mid = v.Count / 2;
            // With an even count the median is the mean of the two middle values, e.g. sorted
            // {1,2,3,4} gives 2.5.
            r.Median = (v.Count % 2 == 1) ? v[mid] : (v[mid - 1] + v[mid]) / 2.0;
            r.P50 = r.Median;

            // p95: nearest-rank rồi kẹp
            int idx = (int)Math.Ceiling(0.95 * v.Count) - 1;
            // The clamps keep the index inside the list; with 10 samples, ceil(9.5) - 1 = 9, so
            // p95 is the maximum.
            if (idx < 0) idx = 0;
            if (idx >= v.Count) idx = v.Count - 1;
            r.P95 = v[idx];
            return r;
        }
    }

    /// <summary>Hãng sản xuất bộ nhớ VRAM của từng GPU NVIDIA, đọc qua NVAPI.</summary>
    public static class NvApiInfo
    {
        /// <summary>
        /// A list read once is cached, so later calls return the same list without calling NVAPI
        /// again.
        /// </summary>
        public static IReadOnlyList<string> RamMakers()
        {
            if (_cache != null) return _cache;
            var list = new List<string>();
            try
            {
                // Only 64-bit processes on Windows try the 64-bit library; others get an empty
                // list, which is also cached.
                if (!Environment.Is64BitProcess || !OperatingSystem.IsWindows()) return list;
                IntPtr lib = LoadLibrary("nvapi64.dll");
                // Functions are looked up through the library's query export by numeric ID rather
                // than by name, so a missing library or export ends with an empty list.
                IntPtr qSym = lib != IntPtr.Zero ? GetProcAddress(lib, "nvapi_QueryInterface") : IntPtr.Zero;
                if (qSym == IntPtr.Zero) return list;

                // Each returned pointer is wrapped in a cdecl delegate matching its declaration
                // below.
                var query = Marshal.GetDelegateForFunctionPointer<QueryFn>(qSym);
                IntPtr initP = query(ID_Initialize);
                IntPtr enumP = query(ID_EnumPhysicalGPUs);
                IntPtr ramP = query(ID_GetRamMaker);
                if (initP == IntPtr.Zero || enumP == IntPtr.Zero || ramP == IntPtr.Zero) return list;

                var init = Marshal.GetDelegateForFunctionPointer<InitFn>(initP);
                // A nonzero status from initialisation stops the lookup before any GPU is
                // enumerated.
                if (init() != 0) return list;
                var enumGpus = Marshal.GetDelegateForFunctionPointer<EnumFn>(enumP);
                var ram = Marshal.GetDelegateForFunctionPointer<RamMakerFn>(ramP);

                // The buffer holds up to 64 GPU handles, and the loop below also stops at 64
                // whatever count is returned.
                var handles = new IntPtr[64];
                if (enumGpus(handles, out int count) != 0) return list;
                for (int i = 0; i < count && i < 64; i++)
                {
                    string m = "";
                    try
                    {
                        // A maker index of 0, a failed call or an index past the table leaves an
                        // empty name, and a failure on one GPU does not stop the others.
                        if (ram(handles[i], out int maker) == 0 && maker > 0 && maker < Makers.Length)
                            m = Makers[maker];
                    }
                    catch (Exception ex) { Diag.Silent("NvApiInfo.Catch", ex); }
                    // One entry is added per GPU, empty when unknown, so positions follow the
                    // enumeration order.
                    list.Add(m);
                }
            }
            catch (Exception ex) { Diag.Silent("NvApiInfo", ex); }
            finally { _cache = list; }
            return list;
        }

        public static string SingleRamMaker()
        {
            // Gives a name only when every GPU reports the same non-empty maker: one unknown or
            // two different makers give "", and so does having no GPUs.
            var all = RamMakers();
            string found = null;
            foreach (var m in all)
            {
                if (m.Length == 0) return "";
                if (found == null) found = m;
                else if (found != m) return "";
            }
            return found ?? "";
        }

        /// <summary>
        /// The index returned by the maker query selects a name here, and index 0 stays empty.
        /// </summary>
        static readonly string[] Makers = { "", "Samsung", "Qimonda", "Elpida", "Etron", "Nanya", "SK Hynix", "Mosel Vitelic", "Winbond", "Elite", "Micron" };
        static List<string> _cache;

        /// <summary>
        /// Numeric IDs passed to the query function to obtain initialisation, GPU enumeration and
        /// the maker query.
        /// </summary>
        const uint ID_Initialize = 0x0150E828u;
        const uint ID_EnumPhysicalGPUs = 0xE5AC921Fu;
        const uint ID_GetRamMaker = 0x42AEA16Au;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int EnumFn([Out] IntPtr[] handles, out int count);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int InitFn();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr QueryFn(uint id);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int RamMakerFn(IntPtr gpu, out int maker);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr LoadLibrary(string name);
        [DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Ansi)]
        static extern IntPtr GetProcAddress(IntPtr h, string name);
    }

    /// <summary>Thông số silicon NVIDIA suy từ compute capability: kiến trúc, số lõi mỗi SM, tiến trình.</summary>
    public sealed class NvSilicon
    {
        public string Architecture;     // "Turing", "Ampere", ...
        public int CoresPerSm;           // lõi CUDA mỗi SM
        public int TensorPerSm;          // lõi Tensor mỗi SM
        public int TensorGen;            // 0 = không, 1 = Volta, 2 = Turing, 3 = Ampere, 4 = Ada, 5 = Blackwell
        public int RtPerSm;              // lõi RT mỗi SM
        public int TmuPerSm;             // TMU mỗi SM
        public int? ProcessNm;           // tiến trình sản xuất (nm)
        public string Memo;              // ghi chú (tùy chọn)
    }

    /// <summary>Một die GPU trong một kiến trúc.</summary>
    public sealed class NvDie
    {
        public string Codename;
        public int MaxSm;
        public double TransistorsMillion;
        public int ProcessNm;

        public NvDie(string codename, int maxSm, double transistorsMillion, int processNm)
        {
            Codename = codename;
            MaxSm = maxSm;
            TransistorsMillion = transistorsMillion;
            ProcessNm = processNm;
        }
    }

    /// <summary>
    /// Maps NVIDIA compute capability and name to per-SM figures, finds the likely die from an SM
    /// count, and maps architecture names to generations, typical capabilities and memory types.
    /// </summary>
    public static class NvidiaSilicon
    {
        // Tên GPU Turing không có lõi Tensor (GTX, MX, T-series, GT).
        static readonly System.Text.RegularExpressions.Regex NoTensorRx = new System.Text.RegularExpressions.Regex(
            @"\bGTX\b|\bMX\s?\d{3}\b|\bT[1-9]\d{2,3}\b|\bGT\s?\d{3}\b",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        // Bảng die theo kiến trúc, xếp theo số SM tối đa tăng dần.
        private static readonly NvDie[] Pascal = new[] { new NvDie("GP108", 3, 1850, 14), new NvDie("GP107", 6, 3300, 14), new NvDie("GP106", 10, 4400, 16), new NvDie("GP104", 20, 7200, 16), new NvDie("GP102", 30, 11800, 16) };
        private static readonly NvDie[] Turing = new[] { new NvDie("TU117", 16, 4700, 12), new NvDie("TU116", 24, 6600, 12), new NvDie("TU106", 36, 10800, 12), new NvDie("TU104", 48, 13600, 12), new NvDie("TU102", 72, 18600, 12) };
        private static readonly NvDie[] Ampere = new[] { new NvDie("GA107", 20, 8700, 8), new NvDie("GA106", 30, 12000, 8), new NvDie("GA104", 48, 17400, 8), new NvDie("GA103", 60, 22000, 8), new NvDie("GA102", 84, 28300, 8) };
        private static readonly NvDie[] Ada = new[] { new NvDie("AD107", 24, 18900, 4), new NvDie("AD106", 36, 22900, 4), new NvDie("AD104", 60, 35800, 4), new NvDie("AD103", 80, 45900, 4), new NvDie("AD102", 144, 76300, 4) };
        private static readonly NvDie[] Blackwell = new[] { new NvDie("GB207", 20, 16900, 4), new NvDie("GB206", 36, 21900, 4), new NvDie("GB205", 50, 31100, 4), new NvDie("GB203", 84, 45600, 4), new NvDie("GB202", 192, 92200, 4) };

        /// <summary>Suy ra kiến trúc và thông số mỗi SM từ compute capability.</summary>
        public static NvSilicon FromComputeCapability(int major, int minor, string gpuName)
        {
            // A null name is treated as empty, so the Turing name test simply finds no match.
            string name = gpuName ?? string.Empty;
            switch (major)
            {
                case 5:
                    return new NvSilicon { Architecture = "Maxwell", CoresPerSm = 128, TmuPerSm = 8, ProcessNm = 28 };
                case 6:
                    return minor == 0
                        ? new NvSilicon { Architecture = "Pascal", CoresPerSm = 64, TmuPerSm = 4, ProcessNm = 16 }   // GP100
                        : new NvSilicon { Architecture = "Pascal", CoresPerSm = 128, TmuPerSm = 8, ProcessNm = 16 };
                case 7:
                    if (minor == 0)   // Volta (GV100)
                        return new NvSilicon { Architecture = "Volta", CoresPerSm = 64, TensorPerSm = 8, TensorGen = 1, TmuPerSm = 4, ProcessNm = 12 };
                    // Dãy 7.5: Turing có và không có core Tensor.
                    bool noTensor = NoTensorRx.IsMatch(name) && name.IndexOf("RTX", StringComparison.OrdinalIgnoreCase) < 0;
                    // Capability 7.x other than 7.0 is treated as Turing; a name such as "GeForce
                    // GTX 1660" or "Quadro T1000" with no "RTX" gets zero Tensor and RT cores.
                    return new NvSilicon
                    {
                        Architecture = "Turing",
                        CoresPerSm = 64,
                        TmuPerSm = 4,
                        ProcessNm = 12,
                        TensorPerSm = noTensor ? 0 : 8,
                        TensorGen = noTensor ? 0 : 2,
                        RtPerSm = noTensor ? 0 : 1,
                    };
                case 8:
                    if (minor == 0)   // GA100: 64 FP32 mỗi SM
                        return new NvSilicon { Architecture = "Ampere", CoresPerSm = 64, TensorPerSm = 4, TensorGen = 3, TmuPerSm = 4, ProcessNm = 7, Memo = "GA100" };
                    if (minor == 9)   // Ada
                        return new NvSilicon { Architecture = "Ada Lovelace", CoresPerSm = 128, TensorPerSm = 4, TensorGen = 4, RtPerSm = 1, TmuPerSm = 4, ProcessNm = 4 };
                    return new NvSilicon { Architecture = "Ampere", CoresPerSm = 128, TensorPerSm = 4, TensorGen = 3, RtPerSm = 1, TmuPerSm = 4, ProcessNm = 8 };
                case 9:
                    return new NvSilicon { Architecture = "Hopper", CoresPerSm = 128, TensorPerSm = 4, TensorGen = 4, TmuPerSm = 4, ProcessNm = 4 };
                case 10:
                case 12:
                    return new NvSilicon { Architecture = "Blackwell", CoresPerSm = 128, TensorPerSm = 4, TensorGen = 5, RtPerSm = 1, TmuPerSm = 4, ProcessNm = 4 };
            }
            return null;
        }

        /// <summary>Die nhỏ nhất của kiến trúc có số SM tối đa không nhỏ hơn số SM thực tế.</summary>
        public static NvDie FindDie(string architecture, int sm)
        {
            // Unknown or empty architectures and non-positive SM counts give null.
            if (sm <= 0 || string.IsNullOrEmpty(architecture)) return null;
            NvDie[] list = null;
            // Names must match exactly, unlike the substring tests below; Maxwell, Volta and
            // Hopper have no table and give null.
            switch (architecture)
            {
                case "Pascal": list = Pascal; break;
                case "Turing": list = Turing; break;
                case "Ampere": list = Ampere; break;
                case "Ada Lovelace": list = Ada; break;
                case "Blackwell": list = Blackwell; break;
            }
            if (list == null) return null;
            // The tables are sorted by MaxSm, so the first fit is the smallest die: 46 Ampere SMs
            // give GA104 (48), and more SMs than the largest die gives null.
            foreach (var d in list)
                if (sm <= d.MaxSm) return d;
            return null;
        }
        /// <summary>Compute capability tiêu biểu của một kiến trúc NVIDIA.</summary>
        public static string ComputeCapabilityForArchitecture(string architecture)
        {
            // Tests run in order on the upper-cased name, so any name containing "ADA" gives
            // "8.9", and an unmatched name gives null.
            string a = (architecture ?? string.Empty).ToUpperInvariant();
            if (a.Contains("BLACKWELL")) return "12.0";
            if (a.Contains("HOPPER"))    return "9.0";
            if (a.Contains("ADA"))       return "8.9";
            if (a.Contains("AMPERE"))    return "8.6";
            if (a.Contains("TURING"))    return "7.5";
            if (a.Contains("VOLTA"))     return "7.0";
            if (a.Contains("PASCAL"))    return "6.1";
            if (a.Contains("MAXWELL"))   return "5.2";
            return null;
        }

        /// <summary>Thế hệ lõi RT theo kiến trúc (0 = không có).</summary>
        public static int RtCoreGeneration(string architecture)
        {
            string a = (architecture ?? string.Empty).ToUpperInvariant();
            if (a.Contains("BLACKWELL")) return 4;
            if (a.Contains("ADA"))       return 3;
            if (a.Contains("AMPERE"))    return 2;
            if (a.Contains("TURING"))    return 1;
            return 0;
        }

        /// <summary>Thế hệ lõi Tensor theo kiến trúc (0 = không có).</summary>
        public static int TensorCoreGeneration(string architecture)
        {
            string a = (architecture ?? string.Empty).ToUpperInvariant();
            if (a.Contains("BLACKWELL")) return 5;
            if (a.Contains("ADA") || a.Contains("HOPPER")) return 4;
            if (a.Contains("AMPERE"))    return 3;
            if (a.Contains("TURING"))    return 2;
            if (a.Contains("VOLTA"))     return 1;
            return 0;
        }

        /// <summary>Đoán loại bộ nhớ theo kiến trúc và tốc độ hiệu dụng mỗi chân (Gbps).</summary>
        public static string GuessMemoryType(string architecture, double effectiveGbps)
        {
            // Only the exact names used by FromComputeCapability are recognised; others, or a
            // non-positive speed, give null.
            if (effectiveGbps <= 0 || string.IsNullOrEmpty(architecture)) return null;
            // Ngưỡng tốc độ mỗi chân theo kiến trúc.
            switch (architecture)
            {
                // 10 Gbps on Pascal gives GDDR5X and 8 gives GDDR5; 19 Gbps on Ampere or Ada gives
                // GDDR6X and 14 gives GDDR6.
                case "Pascal":  return effectiveGbps >= 9.5 ? "GDDR5X" : "GDDR5";                 // GDDR5X 10-12; giá trị thấp hơn là GDDR5
                case "Turing":  return effectiveGbps > 8.5 ? "GDDR6" : "GDDR5";
                case "Ampere":
                case "Ada Lovelace": return effectiveGbps >= 18.5 ? "GDDR6X" : "GDDR6";
                case "Blackwell":    return effectiveGbps >= 24   ? "GDDR7"  : "GDDR6";
            }
            return null;
        }
    }

    public sealed class NvGpuInfo
    {
        /// <summary>
        /// String fields stay null until set.
        /// </summary>
        public string Name, Driver, Vbios, PciBusId, PcieGenMax, PcieWidthMax;
        /// <summary>
        /// NaN marks a value that was not read, so it can be told apart from a real zero.
        /// </summary>
        public double VramMiB = double.NaN, MaxGraphicsMhz = double.NaN, MaxMemoryMhz = double.NaN;
    }

    /// <summary>Một quạt GPU.</summary>
    public sealed class NvGpuFan
    {
        public string Name;
        public double Percent;
    }

    /// <summary>
    /// Nhận biết dGPU đang ngủ trên laptop lai (iGPU + dGPU): tải và công suất gần 0 nghĩa là NGỦ, không phải lỗi.
    /// </summary>
    public static class DgpuPowerState
    {
        public const string SleepLabel = "💤 Đang ngủ (Tiết kiệm pin)";
        public const string SleepDetail = "Ngắt điện (D3 Cold) • tự bật khi cần";

        /// <summary>Tải (%) dưới mức này coi là dGPU đang ngủ.</summary>
        public const double IdleLoadPercent = 0.5;
        /// <summary>Tải (%) từ mức này coi là dGPU đang bận.</summary>
        public const double BusyLoadPercent = 5;
        /// <summary>
        /// Power at or below this many watts counts as idle when power is known.
        /// </summary>
        public const double IdlePowerWatts = 0.5;

        /// <summary>
        /// Decides whether a dGPU is asleep, with power readings taking precedence over load when
        /// both exist.
        /// </summary>
        public static bool IsAsleep(bool telemetrySuspended, bool hybridLaptop, bool loadKnown, double loadPercent, double? powerWatts)
        {
            // Suspended telemetry counts as asleep even when the machine is not a hybrid laptop.
            if (telemetrySuspended) return true;
            // Apart from suspended telemetry, only hybrid laptops are treated as possibly asleep,
            // so a desktop GPU reading zero is not.
            if (!hybridLaptop) return false;
            // Có số đo công suất: ưu tiên công suất, trừ khi tải cho thấy đang bận.
            if (powerWatts.HasValue && !double.IsNaN(powerWatts.Value))
            {
                // Load of at least 5% overrides low power, so 0.3 W at 10% load is awake and 0.3 W
                // at 2% load is asleep.
                bool busy = loadKnown && !double.IsNaN(loadPercent) && loadPercent >= BusyLoadPercent;
                return powerWatts.Value <= IdlePowerWatts && !busy;
            }
            // With neither power nor load known, the GPU is not reported asleep.
            if (!loadKnown) return false;
            // A known but NaN load counts as asleep, as does any load under 0.5%.
            return double.IsNaN(loadPercent) || loadPercent < IdleLoadPercent;
        }
    }
}
