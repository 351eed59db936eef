/*
 * Builds the CPU rows of the hardware report and provides helpers that describe RAM modules. Cpu
 * reads frequency, MSR and cache data once, then walks each processor in _cpus. For each one it
 * appends rows to _cur when that is set and to _out otherwise, and picks each value from a chain
 * of sources. It finishes each processor by merging its rows and moving the expert fields into a
 * sub-section. The first processor also fills the _qs quick summary and runs the deep CPUID
 * section. The RAM helpers turn WMI memory-module properties into display text, mounting type,
 * channel labels and a comparison signature.
 */
using System.Management;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using SysInfoWpf.Models;

namespace SysInfoWpf.Services;

/// <summary>
/// Thu thập thông tin phần cứng/OS qua WMI + Registry.
/// Mỗi bước chạy riêng trong try-catch để một lớp lỗi không làm sập cả ứng dụng.
/// </summary>
public sealed partial class Collector
{
    private static CpuSpecLink BuildSpecLink(string name, string manufacturer)
    {
        // The Intel test runs first, so a name matching both patterns is treated as Intel. The `??
        // ""` guards keep Regex.IsMatch from receiving null.
        bool isIntel = Regex.IsMatch(manufacturer ?? "", "(?i)intel") || Regex.IsMatch(name ?? "", "(?i)intel");
        // The manufacturer check is a plain substring match, so a vendor string such as
        // "AuthenticAMD" qualifies. The name check needs a whole word such as "Ryzen".
        bool isAmd = Regex.IsMatch(manufacturer ?? "", "(?i)amd")
                  || Regex.IsMatch(name ?? "", @"(?i)\b(amd|ryzen|athlon|epyc)\b");

        if (isIntel)
        {
            var term = IntelSearchTerm(name);
            // A direct ARK page from CpuSpecsDb wins. Without one, the link is a Google search
            // limited to ark.intel.com with the term in quotes, and Direct is false.
            if (CpuSpecsDb.TryGetArkUrl(name, out var direct))
                return new CpuSpecLink { Site = "Intel ARK", Term = term, Domain = "ark.intel.com", Url = direct!, Direct = true };
            return new CpuSpecLink
            {
                Site = "Intel ARK", Term = term, Domain = "ark.intel.com", Direct = false,
                Url = GoogleUrl($"site:ark.intel.com \"{term}\"")
            };
        }
        if (isAmd)
        {
            var term = AmdSearchTerm(name);
            var amdSpec = CpuOfficialDb.Find(name);
            // The direct AMD link needs a CpuOfficialDb match that is flagged AMD and carries a
            // URL. Any missing piece falls back to a Google search of amd.com.
            if (amdSpec != null && amdSpec.IsAmd && amdSpec.DirectUrl != null)
                return new CpuSpecLink { Site = "AMD Product Specs", Term = term, Domain = "amd.com", Url = amdSpec.DirectUrl!, Direct = true };
            return new CpuSpecLink
            {
                Site = "AMD Product Specs", Term = term, Domain = "amd.com", Direct = false,
                Url = GoogleUrl("site:amd.com " + term + " specifications")
            };
        }
        // Any other vendor gets a generic search on the cleaned name. Unlike the vendor search
        // fallbacks above, Direct stays true here.
        var g = CleanCpuName(name);
        return new CpuSpecLink { Site = "Google", Term = g, Domain = "google.com", Url = SpecSearch.Cpu(g), Direct = true };
    }

    private static string MicroArch(string vendor, int family, int model)
        => HwLogic.MicroArch(vendor, family, model);

    private static string CpuFeatures()
    {
        // Each named pair is kept only when Native.Feature reports its number as present, so the
        // output keeps the table's order.
        var f = new List<string>(
            new[] { ("MMX", 3), ("SSE", 6), ("SSE2", 10), ("SSE3", 13), ("SSSE3", 36), ("SSE4.1", 37),
                    ("SSE4.2", 38), ("AVX", 39), ("AVX2", 40), ("AVX-512F", 41) }
            .Where(m => Native.Feature((uint)m.Item2)).Select(m => m.Item1));
        // These checks use the .NET hardware-intrinsic flags, which reflect what the running
        // runtime can use on this machine.
        if (System.Runtime.Intrinsics.X86.Aes.IsSupported) f.Add("AES-NI");
        if (System.Runtime.Intrinsics.X86.Pclmulqdq.IsSupported) f.Add("PCLMULQDQ");
        if (System.Runtime.Intrinsics.X86.Fma.IsSupported) f.Add("FMA3");
        if (System.Runtime.Intrinsics.X86.Bmi1.IsSupported) f.Add("BMI1");
        if (System.Runtime.Intrinsics.X86.Bmi2.IsSupported) f.Add("BMI2");
        if (System.Runtime.Intrinsics.X86.Popcnt.IsSupported) f.Add("POPCNT");
        if (System.Runtime.Intrinsics.X86.Lzcnt.IsSupported) f.Add("LZCNT");
        // The ARM list is added only when x86 intrinsics are unavailable and ARM ones are
        // available. On x86 this block is skipped entirely. If nothing matches, the result is an
        // empty string.
        if (!System.Runtime.Intrinsics.X86.X86Base.IsSupported
            && System.Runtime.Intrinsics.Arm.ArmBase.IsSupported)
        {
            f.Add("ARMv8");
            if (System.Runtime.Intrinsics.Arm.AdvSimd.IsSupported) f.Add("NEON (AdvSIMD)");
            if (System.Runtime.Intrinsics.Arm.Aes.IsSupported) f.Add("AES");
            if (System.Runtime.Intrinsics.Arm.Sha1.IsSupported) f.Add("SHA1");
            if (System.Runtime.Intrinsics.Arm.Sha256.IsSupported) f.Add("SHA256");
            if (System.Runtime.Intrinsics.Arm.Crc32.IsSupported) f.Add("CRC32");
            if (System.Runtime.Intrinsics.Arm.Dp.IsSupported) f.Add("DotProd");
        }
        return string.Join(", ", f);
    }

    private static string CpuGen(string name) => HwLogic.CpuGen(name);  // logic thuần → HwLogic

    /// <summary>"32 MB   (32768 KB, 1 khối)" - đủ dung lượng + diện tích hiểu luôn cả máy lẫn người.</summary>
    private static string FmtCache(long kb, int blocks)
    {
        // A zero or negative size gives an empty cell. A block count of 0 leaves out the block
        // suffix, which is how the Win32_Processor cache sizes are shown.
        if (kb <= 0) return "";
        var b = blocks > 0 ? ", " + blocks + " khối" : "";
        if (kb < 1024) return N0(kb) + " KB" + (blocks > 0 ? "   (" + blocks + " khối)" : "");
        double mb = kb / 1024.0;
        // Sizes within 0.005 MB of a whole number print as an integer. For example, 32768 KB gives
        // "32 MB   (32768 KB, 1 khối)", while 1536 KB gives "1.5 MB" through the invariant "0.##"
        // format.
        var mbs = Math.Abs(mb - Math.Round(mb)) < 0.005 ? N0(mb) : mb.ToString("0.##", Inv);
        return mbs + " MB   (" + N0(kb) + " KB" + b + ")";
    }

    private string CacheOf(List<WmiObj> caches, int lvl)
    {
        // Selects the Win32_CacheMemory rows of one level (callers pass 3, 4 and 5 for L1, L2 and
        // L3). It sums their InstalledSize and uses the row count as the block count. No rows
        // gives "".
        var lst = caches.Where(x => x.L("Level") == lvl).ToList();
        return lst.Count == 0 ? "" : FmtCache(lst.Sum(x => x.L("InstalledSize")), lst.Count);
    }

    /// <summary>Put nhưng cho phép giá trị rỗng (None) - dùng cho nhãn khe.</summary>
    private void PutBlankable(string page, string section, string icon, string field, string? value, string? src = null)
    {
        // A null value becomes an empty string, so the row is still added. It goes to _cur when
        // that list is set, otherwise to _out.
        var v = (value ?? "").Trim();
        (_cur ?? _out).Add(new InfoRow { Page = page, Section = section, Icon = icon, Field = field, Value = v, State = "", Source = src });
    }

    private void Cpu()
    {
        // These WMI queries and hardware reads run once, before the loop. Their results are shared
        // by every processor in _cpus.
        var caches = Wmi.Query("Win32_CacheMemory", @"root\cimv2", null, "CPU", "*", false, 30);
        var freqW = CpuFreq.ReadLeaf16();        // bus THẬT dựng lại từ leaf 0x16 - Win32_Processor.ExtClock hay gắn 0
        var freqAmd = CpuFreq.ReadBaseByCoreType();
        // When the core-type base read returns nothing, the AMD P-state P0 MSR is tried. A
        // positive result is wrapped as a non-hybrid P-core base flagged FromAmdPstate, which
        // later switches the source label.
        if (freqAmd == null)
        {
            int amdP0 = CpuMsrSpecs.ReadAmdBaseMhz();
            if (amdP0 > 0)
                freqAmd = new CpuBaseByType { PMhz = amdP0, FromAmdPstate = true };
        }

        var ct = CpuFreq.CoreTypeThreads(); int nP = ct.p, nE = ct.e;
        // P and E thread counts and the leaf 0x16 bus speed (0 when leaf 0x16 is unavailable) feed
        // one MSR spec read that is used later for the official specs block.
        var specs = CpuMsrSpecs.Read(nP, nE, freqW?.BusMhz ?? 0);

        int idx = 0;
        foreach (var c in _cpus)
        {
            idx++;
            // Row count before this CPU's rows. MergeCpuRows and the sub-section loop below work
            // only from this index onward, so rows of earlier processors are left alone.
            int mark = (_cur ?? _out).Count;
            var name = c.S("Name");
            var section = $"CPU #{idx}  -  {name}";
            int cores = (int)c.L("NumberOfCores");
            int threads = (int)c.L("NumberOfLogicalProcessors");
            int maxC = (int)c.L("MaxClockSpeed");
            var gen = CpuGen(name);
            var eff = Native.GetCoreEfficiencyClasses(threads);
            // The CPU counts as hybrid only when some logical processor has an efficiency class
            // above 0. A null array skips the core-type rows.
            bool hybrid = eff != null && eff.Max() > 0;
            var psl = BuildSpecLink(name, c.S("Manufacturer"));
            var cpuDisp = CleanCpuName(name);
            var matchCpu = CpuOfficialDb.Find(name);
            // A CPU missing from CpuOfficialDb is reported through telemetry, unless its name is
            // blank.
            if (matchCpu == null && !string.IsNullOrWhiteSpace(name))
                AppTelemetryService.ReportMissing("cpu", name.Trim());

            // Only the first processor feeds the quick-specs summary. The turbo value is filled
            // per branch further down.
            if (idx == 1) { _qs.Cpu = QuickSpecs.ShortCpu(name); _qs.Cores = cores; _qs.Threads = threads; }

            Put("cpu", section, "cpu", "Tên đầy đủ", name, true);
            Put("cpu", section, "cpu", "Hãng sản xuất", c.S("Manufacturer"));
            if (matchCpu != null && matchCpu.Family.Length > 0)
                Put("cpu", section, "cpu", "Dòng / Thế hệ", matchCpu.Family + (matchCpu.Codename.Length > 0 ? "   (" + matchCpu.Codename + ")" : ""), src: "Phần cứng: CPUID / tên bộ xử lý");
            else if (gen.Length > 0)
                Put("cpu", section, "cpu", "Dòng / Thế hệ", gen + "   (giải mã theo quy tắc đặt tên của hãng)");

            // Chassis Types: 8/9/10/11/14/30/31/32 = mobile form factor; 3/4/5/6/7/13/15 = desktop form factor.
            if (_enc?.Raw("ChassisTypes") is ushort[] ch && ch.Length > 0)
            {
                // The first chassis type is masked to its low seven bits before classification.
                // For example, 10 gives "Mobile", 3 gives "Desktop", and any unlisted code adds no
                // row.
                int ctype = ch[0] & 0x7F;
                string seg = (ctype is 8 or 9 or 10 or 11 or 14 or 30 or 31 or 32) ? "Mobile"
                    : (ctype is 3 or 4 or 5 or 6 or 7 or 13 or 15) ? "Desktop"
                    : "";
                if (seg.Length > 0)
                    Put("cpu", section, "cpu", "Phân khúc", seg, src: "WMI Win32_SystemEnclosure");
            }

            var sock = c.S("SocketDesignation");
            // Mã dạng "U1E2" = tên khe do BIOS đặt, CPU hàn trên bo
            if (Regex.IsMatch(sock, @"^U\dE\d$", RegexOptions.IgnoreCase))
                sock += "   (mã BIOS khai báo - CPU laptop hàn trực tiếp lên main, không thay được)";
            Put("cpu", section, "cpu", "Socket", sock);
            Put("cpu", section, "cpu", "Tổng số lõi (nhân)", cores + " lõi");
            if (eff != null)
            {
                if (hybrid)
                {
                    var maxEf = eff.Max();
                    // Counts the logical processors below the top efficiency class, reports that
                    // count as E-cores, and reports the remaining physical cores as P-cores. For
                    // example, 12 cores and 16 threads with eight entries of class 0 and eight of
                    // class 1 give 8 E-cores and 4 P-cores.
                    int p = eff.Count(x => x < maxEf);
                    Put("cpu", section, "cpu", "Số P-core (lõi hiệu năng)", (cores - p) + " lõi");
                    Put("cpu", section, "cpu", "Số E-core (lõi tiết kiệm điện)", p + " lõi");
                }
                else Put("cpu", section, "cpu", "Kiểu nhân", "Đồng nhất (không phải CPU lai P-core/E-core)");
            }
            Put("cpu", section, "cpu", "Tổng số luồng", threads + " luồng");
            // SMT is reported as on whenever there are more logical processors than cores.
            Put("cpu", section, "cpu", "Siêu phân luồng (HT/SMT)", threads > cores ? "Có - đang bật" : "Không / đang tắt");

            // A measured base frequency wins. Hybrid parts list "P-core …, E-core …", with the E
            // part dropped when EMhz is 0. Without a measurement, the WMI MaxClockSpeed is
            // labelled as the BIOS value, and a 0 there leaves the cell empty.
            var baseTxt = freqAmd != null && freqAmd.PMhz > 0
                ? freqAmd.Hybrid
                    ? string.Join(", ",
                        new[] { "P-core " + FmtMhz(freqAmd.PMhz), freqAmd.EMhz > 0 ? "E-core " + FmtMhz(freqAmd.EMhz) : "" }
                            .Where(x => x.Length > 0))
                    : FmtMhz(freqAmd.PMhz)
                : "";
            var baseCell = baseTxt.Length > 0
                ? freqAmd?.FromAmdPstate == true
                    ? baseTxt + "   -   đo từ CPU (MSR P-state P0)"
                    : baseTxt + "   -   đo từ CPU (CPUID 0x16)"
                : maxC > 0 ? FmtMhz(maxC) + "   -   theo BIOS khai báo" : "";
            Put("cpu", section, "clock", "Xung nhịp cơ bản (Base)", baseCell, src: freqAmd?.PMhz > 0
                ? freqAmd!.FromAmdPstate ? "MSR 0xC0010064 (AMD P-state P0)" : "CPUID leaf 0x16"
                : "WMI Win32_Processor");

            // True when the spec link points at ark.intel.com. This flag is passed as the first
            // argument of the MSR turbo read below.
            bool amd = psl.Domain == "ark.intel.com";
            var specDb = CpuSpecsDb.GetCpuSpecs(name);
            var gUrl = GoogleSpecUrl(name);
            bool turboFallback = false;

            // Turbo sources are tried in order: leaf 0x16, the turbo-ratio MSR, the local spec
            // database, then CallNtPowerInformation. Leaf 0x16 is accepted only with base ≥ 400
            // MHz, max above base, max ≥ the WMI clock and max ≤ 7500 MHz.
            if (freqW != null && freqW.BaseMhz >= 400 && freqW.MaxMhz > freqW.BaseMhz && freqW.MaxMhz >= maxC && freqW.MaxMhz <= 7500)
            {
                if (idx == 1) _qs.TurboGhz = freqW.MaxMhz / 1000.0;
                Put("cpu", section, "clock", "Xung nhịp tối đa (Turbo Boost)",
                    FmtMhz(freqW.MaxMhz) + (hybrid ? "   (P-core)" : "") + "   -   đọc từ CPUID 0x16",
                    highlight: true, src: "CPUID leaf 0x16");
            }
            else if (TurboFallback.TryReadMsrMaxTurboMhz(amd, freqW?.BusMhz ?? 100, out int msrMhz, out var msrTxt) && msrMhz >= maxC && msrMhz <= 7500)
            {
                if (idx == 1) _qs.TurboGhz = msrMhz / 1000.0;
                Put("cpu", section, "clock", "Xung nhịp tối đa (Turbo Boost)",
                    FmtMhz(msrMhz) + (hybrid ? "   (P-core)" : "") + "   -   " + MeasuredText.MsrTurboSourceText(MeasuredText.BclkMeasured(freqW?.BusMhz)),
                    highlight: true, src: @"MSR_TURBO_RATIO_LIMIT (0x1AD)");
            }
            else if (specDb != null && specDb.MaxTurbo * 1000.0 >= maxC)
            {
                var sl = matchCpu != null ? matchCpu.SourceLabel : ((specDb.Vendor == CpuVendor.Amd ? "AMD Product Specs" : "Intel ARK") + " (danh mục nhập tay)");
                // Only this branch builds the turbo row with the Google URL already attached. The
                // flag stops the later AttachGoogleButton call from running for it.
                turboFallback = true;
                if (idx == 1) _qs.TurboGhz = specDb.MaxTurbo;
                (_cur ?? _out).Add(new InfoRow
                {
                    Page = "cpu", Section = section, Icon = "clock",
                    Field = "Xung nhịp tối đa (Turbo Boost)",
                    Value = FmtSpecTurbo(specDb),
                    GoogleUrl = gUrl,
                    GoogleButtonText = "Tra cứu trên Google để đối chiếu thông số chuẩn",
                    IsHighlight = true,
                    State = "", Source = sl
                });
            }
            else
            {
                int wnpt = TurboFallback.ReadNtPowerMaxMhz(maxC);
                if (wnpt > 0)
                {
                    if (idx == 1) _qs.TurboGhz = wnpt / 1000.0;
                    Put("cpu", section, "clock", "Xung nhịp tối đa (Turbo Boost)",
                        FmtMhz(wnpt) + "   -   Windows báo (CallNtPowerInformation), chưa đối chiếu được với hãng",
                        highlight: true, src: @"powrprof!CallNtPowerInformation");
                }
                else
                {
                    // msrTxt is always assigned here, because the MSR attempt in the second
                    // condition ran once the leaf 0x16 test had failed.
                    var why = string.IsNullOrEmpty(msrTxt) ? "" : " (MSR: " + msrTxt + ")";
                    Put("cpu", section, "clock", "Xung nhịp tối đa (Turbo Boost)",
                        "N/A - " + cpuDisp + " chưa có trong cơ sở dữ liệu nội bộ và phần cứng không cho đọc" + why);
                }
            }

            // Uses the same database gate as the turbo fallback. Power rows therefore appear
            // whenever the database entry passes the clock check, even if turbo came from a
            // hardware source.
            if (specDb != null && specDb.MaxTurbo * 1000.0 >= maxC)
            {
                var sl = matchCpu != null ? matchCpu.SourceLabel : ((specDb.Vendor == CpuVendor.Amd ? "AMD Product Specs" : "Intel ARK") + " (danh mục nhập tay)");
                // AMD entries are labelled as default TDP and cTDP max. Other vendors are labelled
                // PL1 and PL2. Each row appears only when its value is present.
                if (specDb.Vendor == CpuVendor.Amd)
                {
                    if (specDb.BasePower.HasValue)
                        Put("cpu", section, "clock", "Công suất mặc định (Default TDP)", specDb.BasePower.Value + " W", src: sl);
                    if (specDb.TurboPower.HasValue)
                        Put("cpu", section, "clock", "Giới hạn công suất tối đa (cTDP max)", specDb.TurboPower.Value + " W", src: sl + " - hãng laptop có thể đặt khác");
                }
                else
                {
                    if (specDb.BasePower.HasValue)
                        Put("cpu", section, "clock", "Công suất cơ bản (PL1 / Processor Base Power)", specDb.BasePower.Value + " W", src: sl + " - hãng laptop có thể đặt khác");
                    if (specDb.TurboPower.HasValue)
                        Put("cpu", section, "clock", "Giới hạn công suất Turbo (PL2 / Max Turbo Power)", specDb.TurboPower.Value + " W", src: sl + " - hãng laptop có thể đặt khác");
                }
            }

            if (freqW != null && freqW.BusMhz > 0)
                Put("cpu", section, "clock", "Bus tham chiếu (BCLK)", freqW.BusMhz + " MHz");

            // For every non-database turbo branch, the Google search is attached afterwards by
            // field name.
            if (!turboFallback)
                AttachGoogleButton("cpu", "Xung nhịp tối đa (Turbo Boost)", gUrl, "Tra cứu trên Google để đối chiếu thông số chuẩn");

            Put("cpu", section, "cpu", "Cache L1", CacheOf(caches, 3));
            // L2 and L3 prefer the single size from Win32_Processor, shown without a block count.
            // They fall back to summing the Win32_CacheMemory rows for levels 4 and 5.
            Put("cpu", section, "cpu", "Cache L2", c.L("L2CacheSize") > 0 ? FmtCache(c.L("L2CacheSize"), 0) : CacheOf(caches, 4));
            var l3 = c.L("L3CacheSize") > 0 ? FmtCache(c.L("L3CacheSize"), 0) : CacheOf(caches, 5);
            Put("cpu", section, "cpu", "Cache L3", l3);

            // The L3 text computed above is passed on so the official specs block can use it.
            PutCpuOfficialSpecs(idx, name, matchCpu, freqAmd, maxC, freqW?.MaxMhz ?? 0, threads, l3, specs);

            // Maps the WMI Architecture code (0, 5, 9, 12) to a label. Any other code gives null.
            var archMap = new Dictionary<int, string> { [0] = "x86", [5] = "ARM", [9] = "x64", [12] = "ARM64" }
                .TryGetValue((int)c.L("Architecture"), out var a) ? a : null;
            Put("cpu", section, "cpu", "Kiến trúc", archMap);
            Put("cpu", section, "cpu", "Processor ID", c.S("ProcessorId"));
            var sig = HwLogic.DecodeSignature(c.S("ProcessorId"));
            // A ProcessorId that cannot be decoded is logged, and the CPUID signature and
            // microarchitecture rows are skipped.
            if (sig == null) Diag.Log("CPU", "Info", "ProcessorId rỗng/ngắn - không giải mã được CPUID");
            if (sig != null)
            {
                Put("cpu", section, "cpu", "CPUID signature (EAX, CPUID.1)", $"0x{sig.Eax:X8}");
                Put("cpu", section, "cpu", "Family (giải mã CPUID)", $"{sig.Family}   (base={sig.BaseFamily}, ext={sig.ExtFamily})");
                Put("cpu", section, "cpu", "Model (giải mã CPUID)", $"{sig.Model}   (0x{sig.Model:X}   -   base={sig.BaseModel}, ext={sig.ExtModel})");
                Put("cpu", section, "cpu", "Stepping (giải mã CPUID)", sig.Stepping.ToString());
                var arch = MicroArch(c.S("Manufacturer"), sig.Family, sig.Model);
                if (arch.Length > 0) Put("cpu", section, "cpu", "Vi kiến trúc (tra theo Family/Model)", arch, highlight: true);
            }

            Put("cpu", section, "cpu", "Tập lệnh hỗ trợ", CpuFeatures());

            // Ảo hóa: tín hiệu trực tiếp từ firmware hoặc đang được Hypervisor dùng.
            bool vt = c.B("VirtualizationFirmwareEnabled") || Native.Feature(21)
                      || (_cs != null && _cs.B("HypervisorPresent"));
            Put("cpu", section, "cpu", "Ảo hóa (VT-x / AMD-V)", vt ? "Đang bật" : "Tắt / không hỗ trợ");
            // Nếu Win32_ComputerSystem.HypervisorPresent = true
            // thì VT-x/SLAT chắc chắn đang tồn tại (Windows Hypervisor/VBS cần SLAT).
            bool hypervisorRunning = _cs != null && _cs.B("HypervisorPresent");
            // SLAT is reported from Native.Feature(20) first. When that is false, a running
            // hypervisor is taken as proof of support, as the comment above explains.
            Put("cpu", section, "cpu", "SLAT (EPT / NPT)",
                Native.Feature(20) ? "Có hỗ trợ"
                    : hypervisorRunning ? "Có hỗ trợ (đang dùng bởi Windows Hypervisor / VBS)"
                    : "Không");

            Put("cpu", section, "cpu", "DEP / NX", Native.Feature(12) ? "Đang bật" : "Tắt");

            // Merging runs before regrouping, so the section filter below sees the rows as they
            // are after merging.
            MergeCpuRows(mark, section);

            // Dời các hàng kỹ thuật chuyên sâu sang nhóm phụ "Thông số kỹ thuật thêm"
            var lite = section + "  ·  Thông số kỹ thuật thêm (dành cho người rành)";
            var liteRows = _cur ?? _out;
            for (int li = mark; li < liteRows.Count; li++)
            {
                var lr = liteRows[li];
                if (lr.Page != "cpu" || lr.Section != section) continue;
                // Prefixes are anchored at the start of the field and matched regardless of case.
                // For example, "Cache L1", "Family (giải mã CPUID)" and "DEP / NX" move to the
                // sub-section, while "Tổng số lõi (nhân)" stays.
                if (Regex.IsMatch(lr.Field ?? "",
                    @"^(CPUID|Processor ID|Family|Model|Stepping|Revision|Kiến trúc|Vi kiến trúc|Tên mã|Tình trạng|Ngày ra mắt|Cache|Tổng cache|Tập lệnh|Bảo mật|DEP|SLAT|Ảo hóa|Configurable|cTDP|AMD Configurable|Minimum Assured|Intel Turbo Boost Max|Max\.? Operating|T junction|Bus|Hệ số nhân|Xung nhịp hiện tại|Số khe|Loại socket|Bộ nhớ hỗ trợ|Loại RAM hỗ trợ|RAM tối đa|Kênh bộ nhớ|Băng thông|PCI Express|Số làn|NPU|GPU \(TOPS|Tổng hiệu năng AI|Đồ họa tích hợp|Instruction|ISA)",
                    RegexOptions.IgnoreCase)) lr.Section = lite;
            }

            // The deep CPUID section runs once, for the first processor only, inside Safe under
            // the label "CPUID sâu".
            if (idx == 1) Safe("CPUID sâu", CpuDeepSection);
        }
    }

    private static string RamVendor(WmiObj m)
        => HwLogic.RamVendor(m.S("Manufacturer"), m.S("PartNumber"));  // logic thuần → HwLogic

    private static string RamTypeDetail(long td) => HwLogic.RamTypeDetail(td);

    /// <summary>Mô tả 1 thanh RAM: capacity + loại + xung nhịp (DDR4/DDR5 nuốt được hết).</summary>
    private static string DimmDesc(WmiObj m)
    {
        // An unknown SMBIOS memory type falls back to the generic label "RAM".
        MemType.TryGetValue((int)m.L("SMBIOSMemoryType"), out var mt);
        if (string.IsNullOrEmpty(mt)) mt = "RAM";
        var spd  = m.L("Speed");
        // The effective speed is the configured clock when it is reported, otherwise the rated
        // Speed.
        var conf = m.L("ConfiguredClockSpeed") > 0 ? m.L("ConfiguredClockSpeed") : spd;
        var s = $"{GB0(m.L("Capacity"))}  {mt}-{spd}";
        if (conf > 0)
        {
            // The MT/s figure is halved for the real clock. For example, 3200 MT/s shows as 1600
            // MHz.
            s += $"   |   đang chạy {conf} MT/s  (xung thật {N0(conf / 2.0)} MHz)";
        }
        // The rated speed is added only when the module runs below it. For example, a DDR4-3200
        // stick configured at 2666 gets "danh định 3200 MT/s".
        if (spd > 0 && conf > 0 && conf < spd)
            s += $"   |   danh định {spd} MT/s";
        return s;
    }

    private static bool RamIsOnboard(WmiObj m)
        => RamSlotMath.IsOnboardDevice((int)m.L("FormFactor"), (int)m.L("SMBIOSMemoryType"), null, null);

    /// <summary>
    /// Converts KB to GB by dividing by 1048576, with one decimal in the UI culture. For example,
    /// 16777216 KB gives "16.0 GB". A null, zero or negative value gives "N/A".
    /// </summary>
    private static string RamKbToGb(double? kb)
        => kb is > 0 ? (kb.Value / 1048576.0).ToString("0.0", LanguageManager.Culture) + " GB" : "N/A";

    private static string RamOnboardLine(long bytes, string type)
    {
        // Zero or negative byte counts give an empty line. The type in parentheses is added only
        // when it is not empty.
        if (bytes <= 0)
            return "";

        return type.Length > 0
            ? GB0(bytes) + " hàn sẵn trên bo mạch (" + type + ")"
            : GB0(bytes) + " hàn sẵn trên bo mạch";
    }

    private static bool RamIsSocket(WmiObj m)
    {
        var ff = (int)m.L("FormFactor");
        // Form factors 8, 12 and 13 are the removable DIMM, SODIMM and SRIMM cases of
        // RamMountText. An onboard module never counts as socketed, whatever its form factor.
        return !RamIsOnboard(m) && (ff is 8 or 12 or 13);
    }

    private static string RamMountText(WmiObj m)
    {
        // The onboard check comes first, so soldered memory reporting a SODIMM form factor is
        // still shown as onboard. Form factor 0 and codes missing from FormMap give the unknown
        // text.
        if (RamIsOnboard(m)) return "Onboard - hàn chết trên bo";
        var ff = (int)m.L("FormFactor");
        if (ff == 12) return "SODIMM - tháo rời";
        if (ff == 8) return "DIMM - tháo rời";
        if (ff == 13) return "SRIMM - tháo rời";
        if (ff == 0 || !FormMap.TryGetValue(ff, out var fl0)) return "Không rõ dạng chân";
        return fl0;
    }

    private static string NatKey(string s)
        => Regex.Replace(s ?? "", @"\d+", x => x.Value.PadLeft(8, '0'));

    private void PutRamUpgradeLink(string page, string section)
    {
        // Model and tag values matching common firmware placeholder text are treated as empty.
        // With both empty, no upgrade link is written.
        string mdl = Regex.IsMatch(_model ?? "", @"(?i)O\.E\.M|Default|None|Not\s*Specified|To be filled|System Product Name|System Serial") ? "" : (_model ?? "").Trim();
        string tag = Regex.IsMatch(_tag ?? "", @"(?i)O\.E\.M|Default|None|Not\s*Specified|To be filled|System Product Name|System Serial") ? "" : (_tag ?? "").Trim();
        if (mdl.Length == 0 && tag.Length == 0)
            return;
        // The search URL is built from the model, the tag and fixed RAM-upgrade keywords. A null
        // result is stored as an empty URL.
        var url = SpecSearch.Url((mdl + " " + tag + " ram memory upgrade slots max capacity form factor sodimm manual specs").Trim(), true) ?? "";
        PutLink(page, section, "Khả năng nâng cấp RAM", "Xem số khe, chuẩn RAM hỗ trợ & dung lượng tối đa", url, "google.com");
    }

    private static string RamBrandShort(WmiObj m)
    {
        var b = RamVendor(m) ?? "";
        // Unresolved or "Unknown" vendors collapse to "OEM". Otherwise everything from the first
        // parenthesis onward is cut. For example, "Samsung (xyz)" gives "Samsung".
        if (b.StartsWith("Không xác định", StringComparison.OrdinalIgnoreCase)) return "OEM";
        b = Regex.Replace(b, @"\s*\(.*$", "").Trim();
        return b.Length > 0 && !b.Equals("Unknown", StringComparison.OrdinalIgnoreCase) ? b : "OEM";
    }

    internal static List<string>? RamChannelLabels(IEnumerable<WmiObj> sticks)
    {
        var ch = new SortedSet<string>(StringComparer.Ordinal);
        int n = 0;
        foreach (var m in sticks)
        {
            n++;
            // Each module's DeviceLocator and BankLabel are matched together against RxRamChannel.
            // A single module that does not match makes the whole result null.
            var dev = (m.S("DeviceLocator") + " " + m.S("BankLabel")).Trim();
            var mt = RxRamChannel.Match(dev);
            if (!mt.Success)
                return null;
            string c = mt.Groups[2].Value.ToUpperInvariant();
            // Group 2 is upper-cased. It is prefixed by group 1 and a hyphen when group 1 matched
            // something. The sorted set removes duplicates, so two modules in the same channel
            // produce one label.
            ch.Add(mt.Groups[1].Success && mt.Groups[1].Value.Length > 0 ? mt.Groups[1].Value + "-" + c : c);
        }
        // An empty module list returns null rather than an empty list.
        return n == 0 ? null : ch.Select(c => "Channel " + c).ToList();
    }

    private static string RamSig(WmiObj m)
    {
        // Strings are trimmed and only the low four bits of Attributes are used. Two modules with
        // equal values for all these fields produce the same "|"-joined signature.
        var parts = new object[]
        {
            m.S("Manufacturer").Trim(), m.S("PartNumber").Trim(),
            m.L("Capacity"), m.L("Speed"), m.L("ConfiguredClockSpeed"),
            m.L("SMBIOSMemoryType"), m.L("FormFactor"), m.L("DataWidth"), m.L("TotalWidth"),
            m.L("Attributes") & 0xF, m.L("ConfiguredVoltage"),
            m.L("MinVoltage"), m.L("MaxVoltage"), m.L("TypeDetail")
        };
        return string.Join("|", parts);
    }
}
