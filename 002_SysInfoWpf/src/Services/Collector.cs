/*
 * Builds the rows of a system report's AI page and its CPU "deep detail" section, and ranks CPU
 * rows into groups. CollectAi asks AiHardware and NpuCatalog about NPUs, DXCore adapters, GPUs, AI
 * runtimes and CPU instruction sets, then adds InfoRow entries under three AI sections. Some rows
 * carry click actions that open test windows on the WPF dispatcher, and some carry Live delegates
 * that recompute a value when called. CpuDeepSection reads CPUID and topology data through
 * CpuTopology and adds live clock and voltage rows that filter App.Sensors readings down to CPU
 * hardware. Every row goes to the thread's _cur list when it is set, otherwise to _out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using SysInfoWpf.Models;

namespace SysInfoWpf.Services
{
    public sealed partial class Collector
    {
        /// <summary>
        /// Each row on the "ai" page uses one of these three titles as its Section.
        /// </summary>
        const string AiSec = "1. Bộ xử lý AI chuyên dụng (NPU)";
        const string GpuAiSec = "2. Tăng tốc AI trên Card đồ họa (GPU)";
        const string CpuAiSec = "3. Tăng tốc AI trên CPU & Hệ sinh thái";

        /// <summary>
        /// DeepSec is the Section of every row that CpuDeepSection and PutSrc add; the Src* strings
        /// are stored in each row's Source field.
        /// </summary>
        const string DeepSec = "Chi tiết kỹ thuật: CPUID, cache, xung từng nhân (dành cho người rành)";
        const string SrcCpuid = "Phần cứng: CPUID (lệnh CPU) - đọc trực tiếp";
        const string SrcGlpi = "Phần cứng: Windows GetLogicalProcessorInformationEx (bảng nhân / cache của CPU)";
        const string SrcLhm = "Phần cứng: cảm biến CPU qua LibreHardwareMonitor (MSR / SMU) - thời gian thực";
        /// <summary>
        /// The text starts with "N/A", so CpuRowIsNa treats any row whose value is this string as
        /// missing.
        /// </summary>
        internal const string NaOfficial = "N/A - hãng không công bố mục này trong dữ liệu chính thức";
        const string SrcMsrTurbo = "Phần cứng: MSR 0x1AD (Turbo Ratio Limit, đọc riêng P-core / E-core)";
        const string SrcMsrTurboAssumed = "Phần cứng: MSR 0x1AD (Turbo Ratio Limit, đọc riêng P-core / E-core) x BCLK 100 MHz (giả định)";
        const string TipMmioLimit = "Số đọc từ MSR 0x610. Hãng máy có thể đặt thêm giới hạn qua MMIO (MCHBAR); CPU chạy theo số nhỏ hơn, nên mức thật có thể thấp hơn số này.";
        const string SrcL0 = "Phần cứng: Intel Level Zero (driver đồ họa)";
        const string SrcSmbiosMem = "Phần cứng: SMBIOS Type 16 (bo mạch máy này khai báo)";
        const string SrcPl2Match = "Phần cứng: MSR 0x610 - PL2 máy này trùng số Intel công bố";
        const string SrcIgpuMatch = "Phần cứng: Device ID PCI trùng mã Intel công bố cho CPU này";
        const string SrcPciDev = "Phần cứng: mã PCI của GPU (PNPDeviceID)";
        const string SrcMsrLimit = "Phần cứng: MSR 0x610 (PKG_POWER_LIMIT) - hãng máy đặt";
        const string SrcMeasThreads = "Phần cứng: Windows (NumberOfLogicalProcessors) - hãng không công bố mục này";
        const string SrcMeasCache = "Phần cứng: Windows (Win32_Processor / Win32_CacheMemory, cache L3) - hãng không công bố mục này";
        internal const string GoogleBtnVerify = "Tra cứu trên Google để đối chiếu thông số chuẩn";
        internal const string GoogleBtnLookup = "Tra cứu trên Google để đối chiếu thông số chuẩn";

        /// <summary>
        /// ThreadStatic gives each thread its own _cur, starting as null on every thread, so rows
        /// fall back to _out unless the current thread has assigned a list.
        /// </summary>
        [ThreadStatic] static List<InfoRow> _cur;
        WmiObj _cs, _csp, _bios, _enc, _bb, _os, _arr;
        List<WmiObj> _cpus, _sticks, _gpus, _disks;
        string _tag, _model, _cpuName, _firstType, _chassis;
        long _totalRam;
        Action<int, int> _onProgress;
        int _sectionsDone;
        const bool ShowPanelKeyRow = false;
        public const string NaDataset = "nafield";
        const string EstChargeBasis = "(ước tính theo tốc độ nạp hiện tại)";
        const string EstDischargeBasis = "(ước tính theo mức xả hiện tại)";

        /// <summary>
        /// P/Invoke to the kernel32 GetFirmwareType call; SetLastError lets
        /// Marshal.GetLastWin32Error read the failure code after a false return.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetFirmwareType", SetLastError = true)]
        static extern bool GetFirmwareType(ref uint firmwareType);

        /// <summary>
        /// Rows are added in a fixed order: NPU rows, one group per GPU, DirectML and runtime rows,
        /// and finally the CPU benchmark row.
        /// </summary>
        void CollectAi()
        {
            // Stays null unless the catalog reports a positive TopsMin for the NPU; the CPU
            // benchmark window receives it through the click closure at the end.
            int? npuTops = null;
            var npus = AiHardware.FindNpus(false);
            var dx = AiHardware.DxCoreAdapters();
            string cpuAiIsa = AiHardware.CpuAiIsa();
            string runtimes;

            // With no NPU found, only two explanatory rows are written, and the reason text comes
            // from GuessWhyNoNpu.
            if (npus.Count == 0)
            {
                string why = GuessWhyNoNpu();
                Put("ai", AiSec, "cpu", "NPU (Bộ xử lý AI chuyên dụng)", "Không có trên máy này   ·   " + why);
                Put("ai", AiSec, "cpu", "Chuẩn Windows Copilot+ PC", "Không đạt (cần NPU chuyên dụng ≥ 40 TOPS)");
            }
            else
            {
                // Sorting descending on a bool puts working devices first, and OrderBy keeps the
                // original order among ties; First cannot throw because the list is non-empty
                // here.
                var npu = npus.OrderByDescending(x => x.Working).First();
                // A zero vendor or device ID means it was not found, and the code below then falls
                // back to the matching DX adapter's IDs.
                var (ven, dev, rev) = NpuCatalog.ParsePci(npu.DeviceId);
                // Matches the adapter by LUID when the NPU has one; otherwise it takes the first
                // adapter the catalog classes as an NPU. da stays null when nothing matches.
                DxAdapter da = npu.Luid != 0 ? dx.FirstOrDefault(a => a.Luid == npu.Luid)
                                             : dx.FirstOrDefault(a => NpuCatalog.IsNpuCandidate(a.Ml, a.Graphics, a.Compute, a.VendorId, a.DeviceId, a.Description));
                // PnP IDs win over adapter IDs, and 0 is passed when neither source has an ID.
                var arch = NpuCatalog.Identify(ven != 0 ? ven : (da != null ? da.VendorId : 0),
                                               dev != 0 ? dev : (da != null ? da.DeviceId : 0), npu.Name);
                // The property pattern checks both that arch is non-null and that TopsMin is
                // positive.
                if (arch is { TopsMin: > 0 })
                    npuTops = arch.TopsMin;
                string status = npu.Working ? "Hoạt động tốt" : "Đang lỗi: " + AiHardware.ErrorText(npu.ErrorCode);
                // A faulty NPU is flagged as an alert, and a working one is highlighted instead.
                Put("ai", AiSec, "cpu", "NPU (Bộ xử lý AI chuyên dụng)", npu.Name + "   —   " + status,
                    alert: !npu.Working, highlight: npu.Working);
                if (arch != null)
                {
                    Put("ai", AiSec, "cpu", "Kiến trúc & Sức tính toán AI",
                        arch.Display + (arch.TopsText.Length > 0 ? "   ·   " + arch.TopsText + " (INT8)" : "") +
                        (arch.CopilotPlus ? "   ·   Đạt chuẩn Copilot+ PC (≥ 40 TOPS)" : "   ·   Tăng tốc AI cục bộ (dưới ngưỡng 40 TOPS của Copilot+ PC)"));
                    if (arch.Engines.Length > 0)
                        Put("ai", AiSec, "cpu", "Cấu trúc Nhân NPU & Khung AI",
                            arch.Engines + "   ·   Chuẩn dữ liệu: " + arch.Precision + "   ·   Hỗ trợ: " + arch.Frameworks);
                }
                // Optional details are gathered first, and the row is emitted only when at least
                // one exists.
                var bits = new List<string>();
                if (npu.DriverVersion.Length > 0)
                    bits.Add("Driver " + npu.DriverVersion + (npu.DriverDate.Length > 0 ? " (" + npu.DriverDate + ")" : ""));
                // X4/X2 pad to uppercase hex, e.g. ven 0x1A2B, dev 0x3C, rev 4 give "PCI VEN_1A2B
                // · DEV_003C · REV_04"; REV is omitted when rev is 0.
                if (ven != 0)
                    bits.Add(string.Format(Inv, "PCI VEN_{0:X4} · DEV_{1:X4}", ven, dev) + (rev != 0 ? string.Format(Inv, " · REV_{0:X2}", rev) : ""));
                if (da != null && da.SharedSystemMemory > 0)
                    bits.Add("Bộ nhớ chia sẻ tối đa " + NpuCatalog.Bytes(da.SharedSystemMemory));
                if (bits.Count > 0)
                    Put("ai", AiSec, "cpu", "Driver & Thông số kỹ thuật NPU", string.Join("   ·   ", bits));

                // The click closure captures this local, so the window always opens for the NPU
                // chosen above.
                NpuDevice npuForClick = npu;
                string testVal;
                // A previous test result is reused only when its device ID equals this NPU's;
                // otherwise the row invites the user to start the test.
                if (AiHardware.LastNpuTest is { } r && r.Device?.DeviceId == npu.DeviceId)
                {
                    // Summarize returns a tuple, and only its second item, the summary text, is
                    // shown here.
                    testVal = NpuCatalog.Summarize(r.Checks).Item2
                              + (r.DispatchLatencyUs > 0 ? string.Format(Inv, " · Độ trễ lệnh: {0:0.0} µs ({1:N0} lệnh/s)", r.DispatchLatencyUs, r.CommandRateOps) : "")
                              + (r.SupportedDataTypes.Length > 0 ? " · Tensor: " + r.SupportedDataTypes : "")
                              + "  ·  bấm để kiểm tra lại";
                }
                else
                    testVal = "🔍 Bấm để mở bảng kiểm tra 12 bước: PnP → Driver → DXCore → DirectX 12 → Đo độ trễ Fence (µs) & Bộ nhớ AI → DirectML Tensor";
                (_cur ?? _out).Add(new InfoRow
                {
                    Page = "ai", Section = AiSec, Icon = "cpu",
                    Field = "Kiểm tra tổng thể & Đo hiệu năng NPU",
                    Value = testVal, IsHighlight = true,
                    ClickAction = () =>
                    {
                        // BeginInvoke queues the window on the UI dispatcher, so the click handler
                        // returns its message at once. If Application.Current is null, nothing
                        // opens but the message is still returned.
                        System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                            Views.NpuTestWindow.ShowFor(System.Windows.Application.Current.MainWindow, npuForClick)));
                        return "Đã mở cửa sổ Kiểm tra tổng thể & Đo hiệu năng NPU";
                    },
                });
                // The live load row needs a LUID because AiHardware.NpuLoad is queried by LUID; a
                // faulty NPU gets no load row.
                if (npu.Working && npu.Luid != 0)
                {
                    // The value is copied to a local so the Live delegate captures only the LUID.
                    long luid = npu.Luid;
                    (_cur ?? _out).Add(new InfoRow
                    {
                        Page = "ai", Section = AiSec, Icon = "cpu",
                        Field = "Tải NPU (thời gian thực)", Value = "Đang đo...",
                        Live = () =>
                        {
                            double? u = AiHardware.NpuLoad(luid);
                            // Math.Round uses banker's rounding, so 37.6 gives "38 %" and 36.5
                            // gives "36 %".
                            return u == null ? "Windows chưa công bố tải NPU" : Math.Round(u.Value) + " %";
                        },
                    });
                }
            }

            // --- Liệt kê tất cả GPU hỗ trợ DirectX Compute và khả năng AI của từng GPU ---
            var gpuAi = AiHardware.ListGpuAiAdapters();
            // An empty list yields a single notice row, and no benchmark row is added for GPUs.
            if (gpuAi.Count == 0)
                Put("ai", GpuAiSec, "gpu", "Card đồ họa (GPU) cho AI", "Không tìm thấy GPU hỗ trợ DirectX Compute");
            else
                foreach (var g in gpuAi)
                {
                    // A prefix appears only when there are several GPUs, e.g. "[dGPU] " and
                    // "[iGPU] ", so their rows stay distinguishable.
                    string pfx = gpuAi.Count > 1 ? "[" + (g.IsDiscrete ? "dGPU" : "iGPU") + "] " : "";
                    // The icon is "dgpu" for discrete cards and "gpu" otherwise, and the same
                    // choice is repeated on each row of this GPU.
                    Put("ai", GpuAiSec, g.IsDiscrete ? "dgpu" : "gpu", pfx + "Card đồ họa (GPU)", g.Name + "   (" + g.RoleText + ")",
                        highlight: g.HasDedicatedAiCores);
                    // An adapter whose initial tier is BasicShader is flagged as an alert.
                    Put("ai", GpuAiSec, g.IsDiscrete ? "dgpu" : "gpu", pfx + "Khả năng hỗ trợ AI của GPU", g.AiSupportSummary,
                        alert: g.InitialTier == GpuAiSupportTier.BasicShader, highlight: g.HasDedicatedAiCores);
                    Put("ai", GpuAiSec, g.IsDiscrete ? "dgpu" : "gpu", pfx + "Kiến trúc Nhân AI trên GPU", g.AiEngineName);
                    // Discrete cards report dedicated VRAM plus shared RAM and their total;
                    // integrated ones report reserved VRAM and shared system RAM. "0.#" prints
                    // 7.96 as "8" and 15.9 as "15.9".
                    Put("ai", GpuAiSec, g.IsDiscrete ? "dgpu" : "gpu", pfx + "Bộ nhớ AI của GPU",
                        g.IsDiscrete
                            ? string.Format(Inv, "VRAM riêng: {0:0.#} GB  ·  RAM chia sẻ thêm: {1:0.#} GB  (Tổng vùng nhớ AI: {2:0.#} GB)", g.VramGb, g.SharedGb, g.TotalAiMemGb)
                            : string.Format(Inv, "VRAM đặt trước: {0:0.#} GB  ·  RAM hệ thống chia sẻ tối đa: {1:0.#} GB (Unified Memory)", g.VramGb, g.SharedGb));
                    // Test phần cứng thường trực (dù CÓ hay KHÔNG có lõi AI chuyên dụng) — bấm để mở
                    string gName = g.Name;
                    (_cur ?? _out).Add(new InfoRow
                    {
                        Page = "ai", Section = GpuAiSec, Icon = g.IsDiscrete ? "dgpu" : "gpu",
                        Field = pfx + "Kiểm tra & Đo hiệu năng AI của GPU",
                        Value = AiHardware.LastGpuAiBench is { Adapter.Name: var an } && string.Equals(an, g.Name, StringComparison.OrdinalIgnoreCase)
                            ? AiHardware.LastGpuAiBench.Summary + "  ·  bấm để xem / đo lại"
                            : "⚡ Bấm để kiểm tra hỗ trợ AI phần cứng & đo thông lượng (~3 giây): INT8 (TOPS) + FP16 (TFLOPS) + FP32 + DirectML",
                        IsHighlight = true,
                        ClickAction = () =>
                        {
                            // This uses the same dispatcher pattern as the NPU test, and the
                            // window receives the GPU name captured in gName.
                            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                                Views.GpuAiBenchWindow.ShowFor(System.Windows.Application.Current.MainWindow, gName)));
                            return "Đã mở cửa sổ Kiểm tra & Đo hiệu năng AI của GPU";
                        },
                    });
                }

            // --- Windows ML / DirectML ---
            if (dx.Count > 0)
            {
                // Each adapter is tagged "[NPU]" if the catalog treats it as an NPU, else "[GPU]"
                // if it has graphics, else "[ML]".
                string names = string.Join("   ·   ", dx.Select(a => a.Description + (NpuCatalog.IsNpuCandidate(a.Ml, a.Graphics, a.Compute, a.VendorId, a.DeviceId, a.Description) ? " [NPU]" : a.Graphics ? " [GPU]" : " [ML]")));
                Put("ai", CpuAiSec, "cpu", "Windows ML / DirectML nhìn thấy", names);
                // An empty string means no system DirectML version was found, and the row is
                // skipped.
                string dml = AiHardware.SystemDirectMlVersion();
                if (dml.Length > 0)
                    Put("ai", CpuAiSec, "cpu", "DirectML của Windows", dml + "   (ứng dụng AI có thể kèm bản DirectML / ONNX Runtime mới hơn)", item: "System32\\DirectML.dll");
                // The alert fires when PnP has a working NPU but no DXCore adapter passes the NPU
                // test.
                if (npus.Any(n => n.Working) && !dx.Any(a => NpuCatalog.IsNpuCandidate(a.Ml, a.Graphics, a.Compute, a.VendorId, a.DeviceId, a.Description)))
                    Put("ai", CpuAiSec, "cpu", "Phát hiện bất thường (DirectML)", "NPU có trong Device Manager nhưng DXCore không liệt kê adapter NPU nào — mở bài Kiểm tra tổng thể NPU để xem DXCore thực tế thấy gì", alert: true);
            }
            // Detected runtimes get a row only when the returned text is non-empty.
            runtimes = AiHardware.DetectAiRuntimes();
            if (runtimes.Length > 0)
                Put("ai", CpuAiSec, "cpu", "Thư viện Runtime AI sẵn có", runtimes);
            // An empty ISA string falls back to a basic-instructions message.
            Put("ai", CpuAiSec, "cpu", "Tập lệnh AI trên CPU", cpuAiIsa.Length > 0 ? cpuAiIsa : "Chỉ tập lệnh cơ bản (không có VNNI / AMX)");
            // Đo tốc độ AI của CPU (INT8 lượng tử hóa + FP32) — bài test trong Device Manager
            // chỉ kiểm tra thiết bị có hoạt động hay không; đây là benchmark hiệu năng.
            string cpuNameForClick = _cpuName ?? "";
            // The CPU name and NPU TOPS are copied into locals so the benchmark window gets the
            // values known when the row was built.
            int? npuTopsForClick = npuTops;
            (_cur ?? _out).Add(new InfoRow
            {
                Page = "ai", Section = CpuAiSec, Icon = "cpu",
                Field = "Đo tốc độ AI thực tế trên CPU",
                Value = AiHardware.LastBench is { } b ? b.Summary + "  ·  bấm để đo lại"
                    : "▶ Bấm để mở bảng đo (~3 giây): INT8 (mô hình lượng tử hóa) + FP32 (FMA) trên CPU của máy",
                ClickAction = () =>
                {
                    System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                        Views.AiBenchWindow.ShowFor(System.Windows.Application.Current.MainWindow, cpuNameForClick, npuTopsForClick)));
                    return "Đã mở cửa sổ đo tốc độ AI trên CPU";
                },
            });
        }

        /// <summary>
        /// Does a lowercase substring match on the CPU name, where the first matching rule wins; a
        /// null name becomes "" and falls through to the generic text. E.g. "AMD Ryzen 7 7840HS"
        /// contains "ryzen" and "7840", so it gets the Ryzen AI hint, while other Ryzen names
        /// continue to the Intel checks and then the generic text.
        /// </summary>
        string GuessWhyNoNpu()
        {
            string n = (_cpuName ?? "").ToLowerInvariant();
            // These name families are reported as having a built-in NPU, so the message points to
            // BIOS and driver settings.
            if (n.Contains("core ultra") || n.Contains("ryzen ai") || n.Contains("snapdragon x"))
                return "CPU này VỐN CÓ NPU — kiểm tra BIOS (Intel VPU / AMD IPU = Enabled) và cài driver NPU từ trang hãng máy";
            if (n.Contains("ryzen"))
            {       // Ryzen 7040/8040 (Phoenix/Hawk Point) đã có Ryzen AI
                bool has = n.Contains("7040") || n.Contains("7840") || n.Contains("7940")
                        || n.Contains("8840") || n.Contains("8845") || n.Contains("8945");
                if (has) return "Dòng Ryzen 7040/8040 có Ryzen AI (XDNA) — kiểm tra BIOS (IPU) và cài driver AMD Ryzen AI";
            }
            // Matches names such as "i7-" and reports that the chip has no NPU.
            if (n.Contains("i3-") || n.Contains("i5-") || n.Contains("i7-") || n.Contains("i9-"))
                return "Dòng Intel Core i (thế hệ 14 trở về trước) chưa tích hợp NPU (Intel chỉ đưa NPU vào từ dòng Core Ultra)";
            return "Dòng CPU này không tích hợp NPU; các tác vụ AI chạy trên GPU (DirectML / CUDA) hoặc CPU (AVX2 / VNNI)";
        }

        // Nhóm Chi tiết kỹ thuật: đọc trực tiếp phần cứng (CPUID lệnh CPU), bảng nhân/cache, xung & điện áp từng nhân.
        void CpuDeepSection()
        {
            // An empty signature means no CPUID row is added.
            string sig = CpuTopology.Signature();
            if (sig.Length > 0)
                PutSrc("Định danh CPUID", sig, SrcCpuid);
            var cores = new List<CoreInfo>();
            var caches = new List<CacheInstance>();
            // Parse fills both lists from the raw topology data, and the rows below are added only
            // for what it found.
            CpuTopology.Parse(CpuTopology.ReadRaw(), cores, caches);
            if (cores.Count > 0)
                PutSrc("Cấu trúc nhân", CpuTopology.DescribeCores(cores), SrcGlpi);
            // Each tuple gives a cache level, a type code passed to Describe, and a row label;
            // pairs that Describe returns as empty are skipped.
            foreach (var (lv, ct, label) in new[] { (1, 2, "Cache L1 Data"), (1, 1, "Cache L1 Instruction"),
                                                    (2, 0, "Cache L2"), (3, 0, "Cache L3") })
            {
                string d = CpuTopology.Describe(caches, cores, lv, ct);
                if (d.Length > 0) PutSrc(label + " (chi tiết)", d, SrcGlpi);
            }
            string isa = CpuTopology.InstructionSets();
            if (isa.Length > 0)
                PutSrc("Tập lệnh (CPUID)", isa, SrcCpuid);
            // When the sensor reader has started, the row shows a placeholder and the Live
            // delegate supplies values later. Otherwise the value is computed now, which yields
            // the explanatory no-data text.
            bool livePending = App.Sensors?.IsStarted == true;
            (_cur ?? _out).Add(new InfoRow
            {
                Page = "cpu", Section = DeepSec, Icon = "cpu",
                Field = "Xung từng loại nhân (thời gian thực)", Value = livePending ? "Đang đọc..." : LiveCoreClocks(), Source = SrcLhm,
                Live = LiveCoreClocks,
            });
            (_cur ?? _out).Add(new InfoRow
            {
                Page = "cpu", Section = DeepSec, Icon = "cpu",
                Field = "Điện áp VID / Vcore (thời gian thực)", Value = livePending ? "Đang đọc..." : LiveCpuVolts(), Source = SrcLhm,
                Live = LiveCpuVolts,
            });
        }

        /// <summary>
        /// Adds a row on the "cpu" page under DeepSec with the given source label.
        /// </summary>
        void PutSrc(string field, string value, string src)
            => (_cur ?? _out).Add(new InfoRow
            {
                Page = "cpu", Section = DeepSec, Icon = "cpu",
                Field = field, Value = value, Source = src,
            });

        /// <summary>
        /// Keeps readings of the requested kind whose HardwareType equals "Cpu", ignoring case, and
        /// skips null entries. Any exception yields an empty array, so the live delegates never
        /// throw from here.
        /// </summary>
        static SensorReading[] CpuSensors(SensorKind k)
        {
            // Lọc theo HardwareType của cảm biến.
            try
            {
                var rs = App.Sensors?.Latest ?? System.Array.Empty<SensorReading>();
                return rs.Where(r => r is not null && r.Kind == k
                    && string.Equals(r.HardwareType, "Cpu", StringComparison.OrdinalIgnoreCase)).ToArray();
            }
            catch (Exception)
            {
                return System.Array.Empty<SensorReading>();
            }
        }

        /// <summary>
        /// The input is enumerated once. Empty input gives "", values within 1e-9 of each other
        /// give a single number, otherwise "lo – hi unit", e.g. {3.1, 4.5} with "0.00" gives "3.10
        /// – 4.50 GHz".
        /// </summary>
        static string Range(IEnumerable<double> v, string fmt, string unit)
        {
            var a = v.ToArray(); if (a.Length == 0) return "";
            double lo = a.Min(), hi = a.Max();
            return (Math.Abs(hi - lo) < 1e-9 ? hi.ToString(fmt, Inv) : lo.ToString(fmt, Inv) + " – " + hi.ToString(fmt, Inv)) + " " + unit;
        }

        static string LiveCoreClocks()
        {
            // Clock values are divided by 1000 and shown as GHz, e.g. 4500 becomes "4.50", while
            // the bus value below is printed unchanged as MHz.
            var s = CpuSensors(SensorKind.Clock);
            if (s.Length == 0) return "Chưa có số đo (bộ đọc cảm biến đang khởi động hoặc thiếu quyền Admin / driver PawnIO)";
            // Rows must pass CoreSensors and carry "P-Core" or "E-Core" in the name to count
            // toward the split groups.
            var p = s.Where(r => CoreSensors(r) && (r.Name ?? "").IndexOf("P-Core", StringComparison.OrdinalIgnoreCase) >= 0).Select(r => r.Value / 1000d).ToList();
            var e = s.Where(r => CoreSensors(r) && (r.Name ?? "").IndexOf("E-Core", StringComparison.OrdinalIgnoreCase) >= 0).Select(r => r.Value / 1000d).ToList();
            var p2 = new List<string>();
            // The P/E split is used when either group has readings; otherwise all CoreSensors
            // readings form one range.
            if (p.Count > 0 || e.Count > 0)
            {
                // CPU lai (Intel Core Ultra/12+): sensor đã phân P-core/E-core
                if (p.Count > 0) p2.Add("P-core " + Range(p, "0.00", "GHz") + " (" + p.Count + " nhân)");
                if (e.Count > 0) p2.Add("E-core " + Range(e, "0.00", "GHz") + " (" + e.Count + " nhân)");
            }
            else
            {
                var all = s.Where(CoreSensors).Select(r => r.Value / 1000d).ToList();
                if (all.Count > 0) p2.Add(Range(all, "0.00", "GHz") + " (" + all.Count + " nhân)");
            }
            // The first clock reading with "Bus" in its name and a positive value is reported as
            // BCLK.
            var bus = s.FirstOrDefault(r => (r.Name ?? "").IndexOf("Bus", StringComparison.OrdinalIgnoreCase) >= 0 && r.Value > 0);
            if (bus != null) p2.Add("BCLK " + bus.Value.ToString("0.0", Inv) + " MHz");
            // Parts are joined with the same separator used elsewhere, and a fallback text is
            // returned when no parts were built.
            return p2.Count > 0 ? string.Join("   ·   ", p2) : "Chưa có số đo xung từng nhân";
        }

        static string LiveCpuVolts()
        {
            var s = CpuSensors(SensorKind.Voltage);
            // Readings at or below 0.2 V are ignored, so zero or idle placeholders do not widen
            // the range.
            var vids = s.Where(r => (r.Name ?? "").IndexOf("VID", StringComparison.OrdinalIgnoreCase) >= 0 && r.Value > 0.2).Select(r => r.Value).ToList();
            // Vcore: cảm biến đầu tiên có chữ "Core" nhưng không phải VID
            var vcore = s.FirstOrDefault(r => (r.Name ?? "").IndexOf("VID", StringComparison.OrdinalIgnoreCase) < 0
                                           && (r.Name ?? "").IndexOf("Core", StringComparison.OrdinalIgnoreCase) >= 0
                                           && r.Value > 0.2);
            var p = new List<string>();
            // The core count is appended only when more than one VID reading exists.
            if (vids.Count > 0) p.Add("VID " + Range(vids, "0.000", "V") + (vids.Count > 1 ? " (" + vids.Count + " nhân)" : ""));
            if (vcore != null) p.Add("Vcore " + vcore.Value.ToString("0.000", Inv) + " V");
            // The fallback text is returned when neither VID nor Vcore readings are available.
            return p.Count > 0 ? string.Join("   ·   ", p) : "CPU / bo mạch không công bố cảm biến điện áp (thường gặp trên laptop AMD và một số đời Intel)";
        }

        /// <summary>
        /// A value counts as missing when it is null, blank, or starts with "N/A" in any letter
        /// case.
        /// </summary>
        static bool CpuRowIsNa(InfoRow r) => string.IsNullOrWhiteSpace(r.Value) || r.Value.StartsWith("N/A", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Returns a group number from 0 to 9 based on field text and icon, and the checks run in
        /// order so the first match wins. E.g. a field "Cache L2 (mỗi nhân)" gets 1 from the
        /// core-word test before the cache test can give 5.
        /// </summary>
        static int CpuRank(InfoRow r)
        {
            string f = r.Field ?? "";
            if (f.StartsWith("Kiến trúc", StringComparison.Ordinal) || f == "Processor ID"
                || f.Contains("giải mã CPUID") || f.StartsWith("Vi kiến trúc", StringComparison.Ordinal)
                || f == "Tập lệnh hỗ trợ" || f.StartsWith("Ảo hóa", StringComparison.Ordinal)
                || f.StartsWith("SLAT", StringComparison.Ordinal) || f.StartsWith("DEP", StringComparison.Ordinal)) return 9;
            // A GPU-icon row ranks 7 unless its field already matched the architecture and
            // instruction list above.
            if (r.Icon == "gpu") return 7;                                     // GPU
            // Fields listed in CpuIdentityFields rank 0, provided the two earlier checks did not
            // match.
            if (CpuIdentityFields.Contains(f)) return 0;
            if (f.Contains("nhân") || f.Contains("lõi") || f.Contains("luồng")
                || f.StartsWith("Siêu phân luồng", StringComparison.Ordinal)) return 1;
            if (f.IndexOf("cache", StringComparison.OrdinalIgnoreCase) >= 0) return 5; // Cache L1/L2/L3
            switch (r.Icon)
            {
                case "clock":
                    // A clock-icon row ranks 2 unless its field mentions power, TDP or công suất;
                    // in that case it breaks out and gets 3.
                    if (f.IndexOf("power", StringComparison.OrdinalIgnoreCase) < 0
                        && !f.Contains("TDP") && f.IndexOf("công suất", StringComparison.OrdinalIgnoreCase) < 0) return 2; // Tốc gốc / Boost
                    break;                                                     // mục PL1/PL2 → final
                case "temp": return 4;                                         // Tjmax / nhiệt
                case "ram": return 6;                                          // Bộ nhớ
                // Any other icon, including null, ranks 8.
                default: return 8;                                             // khác
            }
            // Reached only from the clock case when the field has power wording.
            return 3;                                                          // Power Limit / TDP
        }
    }
}
