/*
 * Builds the "official specs" section of the cpu page for one CPU from its CpuOfficialSpec record,
 * blending in values measured on this machine: MSR clocks and power limits, CPUID or BIOS clocks,
 * the SMBIOS memory array, the Intel iGPU PCI id and Level Zero. With no record it adds one N/A
 * row carrying the Google lookup URL and stops. Otherwise it calls ReportCpuGaps first, then
 * writes groups in a fixed order: identity, cores and threads, base clock, max clocks, cache,
 * power, temperature, RAM, iGPU, AI TOPS, platform I/O and the vendor link. Rows go to _cur when
 * it is set, else to _out, and the local helpers annotate whichever row was added last.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using SysInfoWpf.Models;
using static SysInfoWpf.Services.Native;

namespace SysInfoWpf.Services;

public sealed partial class Collector
{
    // =================================================================
    //  THONG SO CHINH HANG - Intel ARK + AMD Product Specs cho tung CPU.
    //  Mau khong co trong CSDL: ghi N/A (khong suy doan theo dong tuong tu).
    //  Khi may nay do duoc gia tri (CPUID / MSR / SMBIOS / Level Zero) thi
    //  uu tien so do, kem chu thich so hang cong bo neu khac.
    // =================================================================
    private void PutCpuOfficialSpecs(int idx, string brand, CpuOfficialSpec off,
                                     CpuBaseByType? meas = null, int biosBaseMhz = 0,
                                     int maxMhz = 0, int measThreads = 0, string measL3 = "",
                                     CpuMsrSpec? msr = null)
    {
        // The lookup URL comes from the raw brand string before the null check, so the N/A row and
        // every official row carry the same link; it may be null.
        string? g = GoogleSpecUrl(brand);
        if (off is null)
        {
            string sec = $"Thông số chính hãng (Intel ARK / AMD)  -  CPU #{idx}";
            // There are two N/A texts. If the database loaded (LoadError is null), the model is
            // simply absent and the known-model count is shown with invariant grouping, e.g. 12345
            // becomes "12,345". Otherwise the load error itself is shown. No similar model is ever
            // substituted.
            string v = CpuOfficialDb.LoadError is null
                ? $"N/A - mẫu \"{CleanCpuName(brand)}\" không có trong dữ liệu Intel ARK / AMD Product Specs ({CpuOfficialDb.Count.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)} mẫu) - không suy đoán theo dòng tương tự"
                : $"N/A - không nạp được CSDL thông số chính hãng ({CpuOfficialDb.LoadError})";
            (_cur ?? _out).Add(new InfoRow { Page = "cpu", Section = sec, Icon = "search",
                Field = "Thông số chính hãng", Value = v, GoogleUrl = g,
                GoogleButtonText = "Tra cứu trên Google để đối chiếu thông số chuẩn",
                State = "", Source = "CSDL CpuSpecs (Intel ARK + AMD)" });
            // Without a record none of the rows below are written, so measured values never appear
            // in this section for an unknown CPU.
            return;
        }
        // Every row below shares this title, which names the vendor database and the CPU index, so
        // each CPU gets its own section.
        string section = $"Thông số chính hãng ({(off.IsAmd ? "AMD Product Specs" : "Intel ARK")})  -  CPU #{idx}";

        // Gia tri do duoc + nguon; neu hang cong bo so khac thi ghi chu thich.
        void PutMeasured(string icon, string field, string value, string src, string official)
        {
            // The measured row is written through PutOfficial with the measured source label. The
            // last row is then checked by Field so the tip never lands on an unrelated row if
            // nothing new ended up last.
            PutOfficial(section, icon, field, value, off, g, false, src);
            var last = (_cur ?? _out).LastOrDefault();
            // The comparison is exact text, so a vendor "3.5 GHz" against a measured "3.50 GHz"
            // would still count as different; an empty official value never adds a tip.
            if (last is not null && last.Field == field && official.Length > 0 && official != value)
                last.Tip = $"Hãng công bố: {official} - máy này đo được {value}.";
        }
        // Gioi han cong suat dang dat tren may nay (hang khong cong bo muc nay).
        void PutLimit(string field, int w)
        {
            // PL1 and PL2 are the limits set on this machine, so the row gets the MSR-limit source
            // and the fixed TipMmioLimit tip rather than a vendor comparison.
            PutOfficial(section, "clock", field, w + " W", off, g, false, SrcMsrLimit);
            var last = (_cur ?? _out).LastOrDefault();
            if (last is not null && last.Field == field) last.Tip = TipMmioLimit;
        }

        // A default CpuMsrSpec lets the many msr.X > 0 checks below run without null checks.
        msr ??= new CpuMsrSpec();

        // Thong so lech / thieu so voi ban ghi: bao rieng
        ReportCpuGaps(brand, off, meas, maxMhz, measThreads, measL3, msr);

        // ---- Nhan dien
        bool intel = off.IsIntel;
        // Identity rows are passed even when their value is empty; only Status is skipped when
        // blank.
        PutOfficial(section, "cpu", "Tên sản phẩm (theo hãng)", off.Name, off, g, true);
        PutOfficial(section, "cpu", "Dòng sản phẩm", off.Family, off, g);
        PutOfficial(section, "cpu", "Tên mã (Code Name)", off.Codename, off, g);
        PutOfficial(section, "cpu", "Phân khúc", off.Segment, off, g);
        PutOfficial(section, "cpu", "Ngày ra mắt", off.Launch, off, g);
        if (off.Status.Length > 0) PutOfficial(section, "cpu", "Tình trạng", off.Status, off, g);
        PutOfficial(section, "cpu", "Tiến trình sản xuất (Lithography)", off.Litho, off, g);

        // Int returns null for missing fields, which the core and thread text below turns into an
        // empty value.
        int? cores = off.Int("Cores"), p = off.Int("PCores"), e = off.Int("ECores"), lpe = off.Int("LPECores");
        int? th = off.Int("Threads");

        // ---- So nhan
        string coresV = cores is null ? "" : cores + " nhân";
        // The breakdown is added only when there are E or LP E cores. For example, Cores=14,
        // PCores=6, ECores=8 and no LPECores give "14 nhân   (6 P-core + 8 E-core)", while a
        // non-hybrid 8-core part shows just "8 nhân".
        if (cores is not null && p is not null && (e ?? 0) + (lpe ?? 0) > 0)
        {
            var parts = new System.Collections.Generic.List<string> { p + " P-core" };
            if ((e ?? 0) > 0) parts.Add(e + " E-core");
            if ((lpe ?? 0) > 0) parts.Add(lpe + " LP E-core");
            coresV += "   (" + string.Join(" + ", parts) + ")";
        }
        PutOfficial(section, "cpu", "Số nhân (theo hãng)", coresV, off, g);

        // The measured thread count uses the same "N luồng" wording as the vendor value, so
        // PreferMeasured compares like with like; an empty string means nothing was measured.
        string threadsMeas = measThreads > 0 ? measThreads + " luồng" : "";
        if (off.PreferMeasured(threadsMeas, "Threads"))
            PutOfficial(section, "cpu", "Số luồng (theo hãng)", threadsMeas, off, g, false, SrcMeasThreads);
        else
            PutOfficial(section, "cpu", "Số luồng (theo hãng)", th is null ? "" : th + " luồng", off, g, false, null, "Threads");

        // ---- Xung co ban - hybrid (theo loai nhan)
        double? baseAll = off.Dbl("BaseGHz"), pB = off.Dbl("PBaseGHz"),
                eB = off.Dbl("EBaseGHz"), lpB = off.Dbl("LPEBaseGHz");
        string baseV;
        // If any per-core-type base clock exists, the joined P/E/LP E text replaces the single
        // BaseGHz value entirely.
        if (pB is not null || eB is not null || lpB is not null)
            baseV = Join(pB is not null ? "P-core " + GhzText(pB) : "",
                         eB is not null ? "E-core " + GhzText(eB) : "",
                         lpB is not null ? "LP E-core " + GhzText(lpB) : "");
        else
            baseV = GhzText(baseAll);

        // Gia tri lay tu web (khong phai ban ghi hang) bi bo khi co so do; neu lech > 50 MHz thi ghi chu thich.
        string? baseFrom = null, baseTip = null;
        // Per the comment above, base values flagged by IsAi are dropped once a P-core measurement
        // exists. An E-core measurement is also required when an E-core base is listed. The web
        // text is kept as a tip only when it is stale.
        if (baseV.Length > 0 && meas is not null && meas.PMhz > 0 && off.IsAi("BaseGHz", "PBaseGHz", "EBaseGHz")
            && (eB is null || meas.EMhz > 0))
        {
            // The reference is the P-core base, falling back to the single base; 0 turns off the P
            // comparison. Example: 2.1 GHz gives 2100 MHz against a measured 2000 MHz, a gap of
            // 100 > 50, so the value is stale.
            double refMhz = pB ?? baseAll ?? 0;
            bool stale = (refMhz > 0 && System.Math.Abs(refMhz * 1000 - meas.PMhz) > 50) ||
                         (eB is not null && meas.EMhz > 0 && System.Math.Abs(eB.Value * 1000 - meas.EMhz) > 50);
            if (stale)
                baseTip = $"Dữ liệu web ghi {baseV} - khác số đo thật trên máy này nên không dùng.";
            // baseV is cleared whether or not it was stale, so the measured value below always
            // replaces it.
            baseV = "";
        }
        // Fallback order when no vendor base remains: measured P0 (AMD P-state MSR or CPUID 0x16),
        // then the BIOS MaxClockSpeed; otherwise the row stays empty.
        if (baseV.Length == 0 && meas is not null && meas.PMhz > 0)
        {
            baseV = meas.Hybrid
                ? Join("P-core " + GhzText(meas.PMhz / 1000.0),
                       meas.EMhz > 0 ? "E-core " + GhzText(meas.EMhz / 1000.0) : "")
                : GhzText(meas.PMhz / 1000.0);
            // The measurement source is named in the row, together with a note that the vendor
            // publishes no such item.
            baseFrom = meas.FromAmdPstate
                ? "Đo từ CPU (MSR P-state P0) - hãng không công bố mục này"
                : "Đo từ CPU (CPUID 0x16) - hãng không công bố mục này";
        }
        else if (baseV.Length == 0 && biosBaseMhz >= 300)
        {
            // The 300 MHz floor keeps a zero or very low BIOS reading from being shown as the base
            // clock.
            baseV = GhzText(biosBaseMhz / 1000.0);
            baseFrom = "Windows / BIOS khai báo (MaxClockSpeed) - hãng không công bố mục này";
        }
        // A measured or BIOS source is passed in place of the vendor key list; otherwise all four
        // base keys are passed.
        PutOfficial(section, "clock", "Xung cơ bản (Base)", baseV, off, g, false, baseFrom,
                    baseFrom is not null ? null : "BaseGHz,PBaseGHz,EBaseGHz,LPEBaseGHz");
        if (baseTip is not null)
        {
            // The stale-web tip is attached only if the last row really is the base clock row.
            var baseRow = (_cur ?? _out).LastOrDefault();
            if (baseRow is not null && baseRow.Field == "Xung cơ bản (Base)") baseRow.Tip = baseTip;
        }

        // ---- Xung toi da: Max Turbo Frequency (Intel) / Max. Boost Clock (AMD).
        //      Intel: uu tien gia tri do duoc (MSR turbo, hoac xung toi da CPUID).
        double? turboAll = off.Dbl("TurboGHz"), pT = off.Dbl("PTurboGHz"),
                eT = off.Dbl("ETurboGHz"), lpT = off.Dbl("LPETurboGHz");
        // TBM3GHz and AllCoreGHz are each shown only when present.
        double? tbm = off.Dbl("TBM3GHz"), allC = off.Dbl("AllCoreGHz");
        double? burst = off.Dbl("BurstGHz");
        // For Intel, the MSR P-core turbo wins over maxMhz, and either needs at least 400 MHz to
        // count. AMD, or Intel without a usable reading, falls back to the vendor TurboGHz, unless
        // only a Burst value exists.
        int bestIntel = msr.PTurboMhz > 0 ? msr.PTurboMhz : maxMhz;
        if (!off.IsAmd && bestIntel >= 400)
        {
            PutMeasured("clock", "Xung tối đa (Max Turbo Frequency)",
                        GhzText(bestIntel / 1000.0),
                        msr.PTurboMhz > 0 ? (msr.BclkAssumed ? SrcMsrTurboAssumed : SrcMsrTurbo) : "Phần cứng: CPUID 0x16",
                        GhzText(turboAll));
        }
        else if (turboAll is not null || burst is null)
        {
            // The field label follows vendor terminology: Max Boost Clock for AMD, Max Turbo
            // Frequency for Intel.
            PutOfficial(section, "clock", off.IsAmd ? "Xung tối đa (Max. Boost Clock)" : "Xung tối đa (Max Turbo Frequency)",
                        GhzText(turboAll), off, g, true, null, "TurboGHz");
        }
        // A Burst row is added whenever BurstGHz exists, alongside any turbo row above.
        if (burst is not null)
            PutOfficial(section, "clock", "Xung tối đa (Burst Frequency)", GhzText(burst), off, g,
                        turboAll is null);

        // Turbo theo loai nhan: so do MSR khi co ca P va E, nguoc lai so cua hang.
        string ptStr = Join(
            pT is not null ? "P-core " + GhzText(pT) : "",
            eT is not null ? "E-core " + GhzText(eT) : "",
            lpT is not null ? "LP E-core " + GhzText(lpT) : "");
        // The measured per-type turbo needs both P and E MSR values. ptStr, the vendor text,
        // becomes the comparison tip.
        if (msr.PTurboMhz > 0 && msr.ETurboMhz > 0)
            PutMeasured("clock", "Turbo theo loại nhân",
                        Join("P-core " + GhzText(msr.PTurboMhz / 1000.0),
                             "E-core " + GhzText(msr.ETurboMhz / 1000.0)),
                        msr.BclkAssumed ? SrcMsrTurboAssumed : SrcMsrTurbo, ptStr);
        else if (pT is not null || eT is not null || lpT is not null)
            PutOfficial(section, "clock", "Turbo theo loại nhân",
                        Join(pT is not null ? "P-core " + GhzText(pT) : "",
                             eT is not null ? "E-core " + GhzText(eT) : "",
                             lpT is not null ? "LP E-core " + GhzText(lpT) : ""),
                        off, g, false, null, "PTurboGHz,ETurboGHz,LPETurboGHz");
        // Intel Turbo Boost Max 3.0 and All Core Boost rows appear only when the record has them.
        if (tbm is not null)
            PutOfficial(section, "clock", "Intel Turbo Boost Max 3.0", GhzText(tbm), off, g);
        if (allC is not null)
            PutOfficial(section, "clock", "All Core Boost", GhzText(allC), off, g);

        // ---- Cache (Intel: tong cache; AMD: L1/L2/L3 rieng)
        if (intel)
        {
            // On Intel, the measured L3 can replace the vendor's total Cache figure when
            // PreferMeasured allows it; L2 is shown only if recorded.
            if (off.PreferMeasured(measL3, "Cache"))
                PutOfficial(section, "cpu", "Cache", measL3, off, g, false, SrcMeasCache);
            else
                PutOfficial(section, "cpu", "Cache", off["Cache"], off, g, false, null, "Cache");
            if (off["L2"].Length > 0)
                PutOfficial(section, "cpu", "Tổng cache L2", off["L2"], off, g);
        }
        else
        {
            // AMD lists L1 only when present, always passes L2, and lets the measured L3 replace
            // the vendor L3 under the same PreferMeasured rule.
            if (off["L1"].Length > 0)
                PutOfficial(section, "cpu", "Cache L1", off["L1"], off, g);
            PutOfficial(section, "cpu", "Cache L2", off["L2"], off, g);
            if (off.PreferMeasured(measL3, "L3"))
                PutOfficial(section, "cpu", "Cache L3", measL3, off, g, false, SrcMeasCache);
            else
                PutOfficial(section, "cpu", "Cache L3", off["L3"], off, g, false, null, "L3");
        }

        // ---- TDP / cong suat
        int? baseW = off.Int("BasePowerW"), turboW = off.Int("TurboPowerW"), minW = off.Int("MinAssuredW");
        // Intel TDP comes from MSR 0x614 when it reads above 0, with the vendor BasePowerW as the
        // comparison; otherwise the vendor value is used.
        if (intel)
        {
            // Base power (TDP): do duoc tu MSR 0x614 neu co
            if (msr.TdpW > 0)
                PutMeasured("clock", "Processor Base Power / TDP", msr.TdpW + " W",
                            "Phần cứng: MSR 0x614 (PKG_POWER_SKU)", baseW is null ? "" : baseW + " W");
            else
                PutOfficial(section, "clock", "Processor Base Power / TDP", baseW is null ? "" : baseW + " W",
                            off, g, false, null, "BasePowerW");
            // Max Turbo Power: PL2 dang dat trung so cua hang => danh dau do duoc
            if (turboW is not null && msr.Pl2W > 0 && msr.Pl2W == turboW.Value)
                PutMeasured("clock", "Maximum Turbo Power", turboW + " W", SrcPl2Match, "");
            else if (turboW is not null || p is not null)
                PutOfficial(section, "clock", "Maximum Turbo Power", turboW is null ? "" : turboW + " W", off, g,
                            false, null, "TurboPowerW");
            // The PL1 and PL2 currently set are listed whenever readable, even when they equal the
            // vendor power figures.
            if (msr.Pl1W > 0) PutLimit("PL1 máy này đang đặt", msr.Pl1W);
            if (msr.Pl2W > 0) PutLimit("PL2 máy này đang đặt", msr.Pl2W);
            // Minimum Assured Power and cTDP rows appear only when recorded.
            if (minW is not null) PutOfficial(section, "clock", "Minimum Assured Power", minW + " W", off, g);
            if (off["cTDP"].Length > 0) PutOfficial(section, "clock", "Configurable TDP (cTDP)", off["cTDP"], off, g);
        }
        else
        {
            // AMD: Default TDP + cTDP theo ban ghi hang
            PutOfficial(section, "clock", "Default TDP", baseW is null ? "" : baseW + " W", off, g, false, null,
                        "BasePowerW");
            // AMD takes both TDP figures straight from the vendor record; no MSR power reading is
            // used on this path.
            PutOfficial(section, "clock", "AMD Configurable TDP (cTDP)", off["cTDP"], off, g);
        }

        // ---- Nhiet do (chi Intel)
        int? maxOpC = off.Int("MaxOpC"), tCase = off.Int("TCaseC");
        // Temperature limits are written only for Intel records.
        if (intel)
        {
            if (maxOpC is not null) PutOfficial(section, "temp", "Max Operating Temperature", maxOpC + " °C", off, g);
            if (tCase is not null) PutOfficial(section, "temp", "T case", tCase + " °C", off, g);
        }

        // ---- RAM & I/O
        int? maxMemGB = off.Int("MaxMemGB"), chans = off.Int("MemChannels");
        double? memBw = off.Dbl("MemBwGBs");
        // Supported memory types always come from the vendor record, passed with the MemTypes key.
        PutOfficial(section, "ram", "Loại RAM hỗ trợ", off["MemTypes"], off, g, false, null, "MemTypes");
        // Dung luong RAM toi da: SMBIOS Physical Memory Array (KB -> GB);
        // ngoai khoang hop ly thi dung so cua hang.
        long szEx = _arr?.L("MaxCapacityEx") ?? 0;
        // MaxCapacityEx is tried first, then MaxCapacity if it is not positive, and the KB value
        // is divided by 1048576 into GB: 67108864 KB gives 64 GB. Only 1 to 16384 GB is accepted;
        // a null _arr or any value outside that range falls back to the vendor MaxMemGB.
        if (szEx <= 0) szEx = _arr?.L("MaxCapacity") ?? 0;
        long memDev = _arr?.L("MemoryDevices") ?? 0;
        int smbMax = szEx > 0 ? (int)System.Math.Round(szEx / 1048576.0) : 0;
        if (smbMax >= 1 && smbMax <= 16384)
            PutMeasured("ram", "Dung lượng RAM tối đa",
                        memDev > 0 ? $"{smbMax} GB ({memDev} khe)" : smbMax + " GB",
                        SrcSmbiosMem, maxMemGB is null ? "" : maxMemGB + " GB");
        else
            PutOfficial(section, "ram", "Dung lượng RAM tối đa", maxMemGB is null ? "" : maxMemGB + " GB",
                        off, g, false, null, "MaxMemGB");
        // The channel count comes only from the vendor record; bandwidth is printed with up to two
        // decimals in invariant format, e.g. 89.6 gives "89.6 GB/s".
        PutOfficial(section, "ram", "Số kênh bộ nhớ tối đa", chans is null ? "" : chans + " kênh", off, g);
        if (memBw is not null)
            PutOfficial(section, "ram", "Băng thông bộ nhớ tối đa", memBw.Value.ToString("0.##",
                        System.Globalization.CultureInfo.InvariantCulture) + " GB/s", off, g);
        // ECC: kieu sua loi cua mang RAM theo SMBIOS (3 = khong co ECC)
        long ecc = _arr?.L("MemoryErrorCorrection") ?? 0;
        // Only SMBIOS codes 3 to 7 count as a reading, with 3 meaning no ECC and 4 to 7 meaning
        // ECC. Any other code, including 0 when the array is missing, falls back to the vendor ECC
        // text.
        if (ecc is >= 3 and <= 7)
            PutMeasured("ram", "Hỗ trợ ECC",
                        ecc == 3 ? "Không - RAM đang chạy không có ECC" : "Có - RAM đang chạy có ECC",
                        SrcSmbiosMem, off["ECC"]);
        else if (off["ECC"].Length > 0)
            PutOfficial(section, "ram", "Hỗ trợ ECC", off["ECC"], off, g);
        // ---- GPU tich hop
        if (off["IGpu"].Length > 0)
        {
            // These vendor iGPU figures serve as the comparison values when a Level Zero reading
            // exists.
            int? baseMhz = off.Int("IGpuBaseMHz"), igpuMaxMhz = off.Int("IGpuMaxMHz");
            int? eu = off.Int("IGpuEU"), xcs = off.Int("IGpuXe");
            int? cus = off.Int("IGpuCU");
            // On Intel, the PCI ids of listed GPUs with vendor 0x8086 and a nonzero device are
            // collected. AMD gets null here, so realDev stays 0.
            var activeGpus = intel ? (_gpus ?? new()).Select(x => NpuCatalog.ParsePci(x.S("PNPDeviceID")))
                .Where(p => p.Item1 == 0x8086 && p.Item2 > 0).ToList() : null;
            // A real device id is taken only when exactly one Intel GPU is found; two Intel
            // adapters leave it at 0.
            int realDev = activeGpus is not null && activeGpus.Count == 1 ? activeGpus[0].Item2 : 0;
            // The stored id is normalised to "0x" plus uppercase hex, e.g. "0x7d55" becomes
            // "0x7D55", so it can be compared with realDev formatted as four hex digits.
            string devHex = off["IGpuDevId"].Length > 0
                ? "0x" + off["IGpuDevId"].Replace("0x", "").Replace("0X", "").ToUpperInvariant() : "";

            // When the recorded iGPU matches the PCI id present on this machine, it is shown as
            // measured with no tip.
            if (realDev > 0 && devHex == $"0x{realDev:X4}")
                PutMeasured("gpu", "GPU tích hợp", off["IGpu"], SrcIgpuMatch, "");
            else
                PutOfficial(section, "gpu", "GPU tích hợp", off["IGpu"], off, g);

            // Thong tin iGPU qua Intel Level Zero (chi dung khi trung Device ID)
            IgpuL0Info? igpu = null;
            // Level Zero is queried only when a real Intel device id is known. Any exception is
            // logged silently, so the rest of the section is still written.
            if (realDev > 0) try { igpu = LevelZeroNpu.ReadIntegratedGpu(); } catch (Exception ex) { Diag.Silent("CpuOfficial.L0", ex); }
            // A Level Zero reading for a different device than the PCI one is discarded, so
            // mismatched numbers never reach the rows.
            if (igpu is not null && igpu.DeviceId != realDev) igpu = null;

            // The iGPU base clock comes only from the vendor record.
            if (baseMhz is not null)
                PutOfficial(section, "gpu", "Xung cơ bản GPU tích hợp", baseMhz + " MHz", off, g);
            int? burstMhz = off.Int("IGpuBurstMHz");
            // The Level Zero max clock is compared against the vendor IGpuMaxMHz, or against the
            // burst clock when no max is recorded.
            if (igpu is not null && igpu.MaxClockMhz > 0)
                PutMeasured("gpu", "Xung tối đa GPU tích hợp", igpu.MaxClockMhz + " MHz",
                            SrcL0, igpuMaxMhz is not null ? igpuMaxMhz + " MHz"
                                 : burstMhz is not null ? burstMhz + " MHz" : "");
            else if (igpuMaxMhz is not null || burstMhz is null)
                PutOfficial(section, "gpu", "Xung tối đa GPU tích hợp",
                            igpuMaxMhz is null ? "" : igpuMaxMhz + " MHz", off, g);
            // Graphics Burst Frequency gets its own row whenever recorded.
            if (burstMhz is not null)
                PutOfficial(section, "gpu", "Graphics Burst Frequency", burstMhz + " MHz", off, g);
            // EU / Xe-core: so do qua Level Zero neu co
            if (eu is not null && igpu is not null && igpu.Eus > 0)
                PutMeasured("gpu", "Execution Units (EU)", igpu.Eus.ToString(System.Globalization.CultureInfo.InvariantCulture),
                            SrcL0, eu.ToString()!);
            else if (eu is not null)
                PutOfficial(section, "gpu", "Execution Units (EU)", eu.ToString()!, off, g);
            // EU and Xe-core counts use the Level Zero value only when the vendor also lists that
            // item and the reading is positive.
            if (xcs is not null && igpu is not null && igpu.XeCores > 0)
                PutMeasured("gpu", "Số Xe-core", igpu.XeCores.ToString(System.Globalization.CultureInfo.InvariantCulture),
                            SrcL0, xcs.ToString()!);
            else if (xcs is not null)
                PutOfficial(section, "gpu", "Số Xe-core", xcs.ToString()!, off, g);
            // The compute-unit count comes only from the vendor record.
            if (cus is not null) PutOfficial(section, "gpu", "Số nhân đồ họa (CU)", cus.ToString()!, off, g);
            // The real PCI id is shown as measured. devHex becomes the tip when it differs; an
            // empty devHex adds none.
            if (realDev > 0)
                PutMeasured("gpu", "Device ID GPU tích hợp", $"0x{realDev:X4}", SrcPciDev, devHex);
            else if (off["IGpuDevId"].Length > 0)
                PutOfficial(section, "gpu", "Device ID GPU tích hợp", off["IGpuDevId"], off, g);
        }

        // NpuTops, GpuTops and TotalTops are the vendor AI performance figures shown below.
        int? npu = off.Int("NpuTops"), gpuT = off.Int("GpuTops"), totT = off.Int("TotalTops");
        // The AI group appears only if any TOPS figure exists; inside it, the NPU and total rows
        // are written even when empty.
        if (npu is not null || gpuT is not null || totT is not null)
        {
            // The NPU row passes NpuTops as its key, so an empty value still refers back to that
            // field.
            PutOfficial(section, "cpu", "NPU (TOPS, Int8)", npu is null ? "" : npu + " TOPS", off, g,
                false, null, "NpuTops");
            // The GPU TOPS row appears only when recorded.
            if (gpuT is not null) PutOfficial(section, "cpu", "GPU (TOPS, Int8)", gpuT + " TOPS", off, g);
            PutOfficial(section, "cpu", "Tổng hiệu năng AI (TOPS, Int8)",
                        totT is null ? "" : totT + " TOPS", off, g);
        }
        // The PCIe revision, lane count and socket come from the vendor record and are passed even
        // when empty.
        PutOfficial(section, "cpu", "PCI Express", off["PcieRev"], off, g);
        int? lanes = off.Int("PcieLanes");
        PutOfficial(section, "cpu", "Số lane PCIe tối đa", lanes is null ? "" : lanes + " lane", off, g);
        PutOfficial(section, "cpu", "Socket (theo hãng)", off["Socket"], off, g);
        // The Unlocked flag appears only when the record has a value.
        if (off["Unlocked"].Length > 0)
            PutOfficial(section, "cpu", "Mở khóa ép xung (Unlocked)", off["Unlocked"], off, g);
        // The ISA extensions list appears only when the record has a value.
        if (off["ISA"].Length > 0)
            PutOfficial(section, "cpu", "Tập lệnh mở rộng (theo hãng)", off["ISA"], off, g);

        // ---- Lien ket den trang thong so goc cua hang
        if (off.DirectUrl != null)
            PutLink("cpu", section, "Trang thông số chính hãng",
                    "Mở " + (off.IsAmd ? "amd.com" : "Intel ARK") + ": " + off.Name, off.DirectUrl,
                    off.IsAmd ? "amd.com" : "intel.com");
        else if (off.IsAmd)
            PutLink("cpu", section, "Trang thông số chính hãng",
                    "Mở bảng thông số AMD (amd.com/en/products/specifications/processors.html)",
                    "https://www.amd.com/en/products/specifications/processors.html", "amd.com");
    }
}
