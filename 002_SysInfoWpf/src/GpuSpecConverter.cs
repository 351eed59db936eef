/*
 * Builds the display text for each GPU spec card from a WPF multi-binding. Convert splits the
 * converter parameter at its first colon into a layout key and an optional argument. Each layout
 * then reads bound values by fixed position through the Str, Num, Flag, Vendor and Src helpers,
 * which turn null, out-of-range or DependencyProperty.UnsetValue entries into empty, null, false,
 * 0 or DataSource.Unknown. Every layout returns either With, which is text plus a source badge
 * from GpuTabViewModel.WithBadge, or Fb, which is text marked with a leading zero-width space as
 * unverified. Both pass the text through LanguageManager.Translate when English is active. Nothing
 * is shared between calls except the static culture, and ConvertBack throws, so the converter is
 * one-way only.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using SysInfoWpf.Services;

namespace SysInfoWpf
{
    /// <summary>
    /// GpuDashboardView Spec Cards: multi-binding converter — the converter parameter picks the field layout.
    /// Convention: \u200B prefix = UNVERIFIED fallback value.
    /// </summary>
    public sealed class GpuSpecConverter : IMultiValueConverter
    {
        /// <summary>
        /// Every number is formatted with the invariant culture, so "N0" groups with commas
        /// whatever the user's culture is: 16384 becomes "16,384", and "0.#" always uses a dot as
        /// the decimal separator.
        /// </summary>
        private static readonly CultureInfo Ci = CultureInfo.InvariantCulture;

        /// <summary>
        /// Generic unverified text, used by several layouts and by the default case. Because it is
        /// a property, it calls L on every read instead of caching one language's text.
        /// </summary>
        private static string Missing => L("Hãng chưa công bố cho SKU này - bấm 🔍 Google để đối chiếu",
                                           "Not published for this SKU - use 🔍 Google to verify");

        // Delegates to the single shared GpuHelpText.L
        private static string L(string vi, string en) => GpuHelpText.L(vi, en);

        /// <summary>
        /// Returns a string for every key, including unknown ones, and never returns null or
        /// UnsetValue. The culture argument is ignored in favour of Ci. Each case reads values by
        /// the fixed positions listed in its comment, so the binding order in the view must match
        /// those positions exactly.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // A null or non-string parameter becomes an empty key, which ends up in the default
            // case.
            var spec = parameter as string ?? string.Empty;
            var key = spec;
            string? arg = null;
            // The parameter is split only at the first colon: "Text:Model name" gives key "Text"
            // and arg "Model name", while "A:b:c" gives arg "b:c". Without a colon, arg stays
            // null.
            var colon = spec.IndexOf(':');
            if (colon >= 0)
            {
                key = spec.Substring(0, colon);
                arg = spec.Substring(colon + 1);
            }
            switch (key)
            {
                // Text:placeholder (Model/Family) — binding null/empty -> UNVERIFIED + placeholder
                case "Text":
                    {
                        var v = Str(values, 0);
                        // An empty bound value selects the fallback. The placeholder after the
                        // colon is used when there is one. An empty placeholder ("Text:") is
                        // non-null, so it gives a bare marked empty string instead of Missing.
                        return v.Length == 0 ? Fb(arg ?? Missing) : With(v, Src(values, 1));
                    }

                // Shaders: {0}=Count 1=Text 2=Source 3=ExtraCount 4=ExtraSource 5=Vendor 6=ExtraText
                case "Shaders":
                    {
                        var count = Num(values, 0);
                        var text = Str(values, 1);
                        var src = Src(values, 2);
                        var alt = Num(values, 3);
                        var altText = Str(values, 6);
                        // A count of zero or less is treated as missing. The count, the source
                        // and, when non-empty, the text are then swapped for the alternate set at
                        // indexes 3, 4 and 6.
                        if (!count.HasValue || count.Value <= 0)
                        {
                            count = alt;
                            src = Src(values, 4);
                            if (altText.Length > 0)
                                text = altText;
                        }

                        // When no text is bound at all, the unit label is derived from the vendor
                        // id at index 5.
                        if (text.Length == 0)
                            text = ShaderUnitByVendor(Vendor(values, 5));
                        // The unit keeps only the text before " (" or, failing that, before " / ".
                        // For example, "Shader Units (x)" gives "Shader Units" and the vendor
                        // label "EUs / Shaders" gives "EUs". A match at index 0 keeps the whole
                        // text.
                        var paren = text.IndexOf(" (", StringComparison.Ordinal);
                        if (paren < 0)
                            paren = text.IndexOf(" / ", StringComparison.Ordinal);
                        var unit = paren > 0 ? text.Substring(0, paren) : text;
                        // If there is still no positive count after the fallback, the result is
                        // unverified text that names the unit and says the count depends on the
                        // SKU.
                        if (!count.HasValue || count.Value <= 0)
                            return Fb(L("Số " + unit + " tùy SKU - bấm 🔍 Google để đối chiếu",
                                        "Number of " + unit + " depends on SKU - use 🔍 Google to verify"));
                        var line = count.Value.ToString("N0", Ci) + " " + unit;
                        // The alternate count is appended only when it differs from the main one
                        // by more than 0.5 and has its own text. After the swap above, count
                        // equals alt, so no note is added in that case. Otherwise, vendor 0x1002
                        // with a count that is a multiple of 64 gets a quotient note: 2560 becomes
                        // "2,560 Stream Processors (40 CU)".
                        if (alt.HasValue && alt.Value > 0 && Math.Abs(alt.Value - count.Value) > 0.5 && altText.Length > 0)
                            line += " (" + alt.Value.ToString("N0", Ci) + " " + altText + ")";
                        else if (Vendor(values, 5) == 0x1002 && count.Value >= 64 && count.Value % 64 == 0)
                            line += " (" + (count.Value / 64).ToString("N0", Ci) + " CU)";

                        // The badge source is index 2, or index 4 when the alternate set was used.
                        return With(line, src);
                    }

                // ArchDie: {0}=Arch 1=ArchSrc 2=Die 3=Process 4=ProcessNum 5=FallbackSrc 6=NotInDatabase
                case "ArchDie":
                    {
                        var arch = Str(values, 0);
                        var die = Str(values, 2);
                        var process = Str(values, 3);
                        var processNum = Num(values, 4);
                        // A numeric process is used only when the text form is empty. It is
                        // rounded with "0": 4.6 becomes "5 nm".
                        if (process.Length == 0 && processNum.HasValue && processNum.Value > 0)
                            process = processNum.Value.ToString("0", Ci) + " nm";
                        // The card falls back only when all three parts are empty, so a die name
                        // or a process alone is still shown under a placeholder architecture
                        // label.
                        if (arch.Length == 0 && die.Length == 0 && process.Length == 0)
                            return Fb(L("Kiến trúc chưa có hồ sơ - bấm 🔍 Google để đối chiếu",
                                        "Architecture has no profile yet - use 🔍 Google to verify"));
                        var archLine = arch.Length > 0 ? arch : L("Kiến trúc chưa công bố", "Architecture not published");
                        // The die is skipped if the architecture text already contains it,
                        // ignoring case. Otherwise it is joined with " · " when the text already
                        // has a parenthesis, or wrapped in one when it does not. For example, arch
                        // "ArchA", die "D1" and process "5 nm" give "ArchA (D1) • 5 nm".
                        if (die.Length > 0 && archLine.IndexOf(die, StringComparison.OrdinalIgnoreCase) < 0)
                            archLine += archLine.IndexOf('(') >= 0 ? " · " + die : " (" + die + ")";
                        if (process.Length > 0)
                            archLine += " • " + process;
                        // Only a true bool at index 6 adds the not-in-database tag. The tag is
                        // always the Vietnamese text, with no L pair, and is translated only
                        // through With.
                        if (Flag(values, 6))
                            archLine += " • [N/A - Chưa có trong CSDL]";
                        // The architecture's own source is used when the architecture is known.
                        // Otherwise the fallback source at index 5 is used, even when the die or
                        // process was the value actually shown.
                        return With(archLine, arch.Length > 0 ? Src(values, 1) : Src(values, 5));
                    }

                // TensorFull: {0}=Count 1=Source 2=Generation 3=Vendor ; composite "N unit (Gen G)" uniform across all vendors
                case "TensorFull":
                    {
                        // A null count and a zero count mean different things here. Null means
                        // unknown and gives an unverified fallback. Zero or less means the card
                        // has no such cores, which is badged with the bound source.
                        var count = Num(values, 0);
                        var gen = Num(values, 2);
                        var vendor = Vendor(values, 3);
                        var unit = TensorLabel(vendor);
                        // The generation is rounded with "0": 3 gives " (Gen 3)". A missing or
                        // non-positive generation adds nothing.
                        var genLine = gen.HasValue && gen.Value > 0 ? " (Gen " + gen.Value.ToString("0", Ci) + ")" : string.Empty;
                        if (!count.HasValue)
                        {
                            // With no count but a known generation, the card says the unit exists,
                            // for example "Has Tensor Cores (Gen 4) - count depends on SKU".
                            if (gen.HasValue && gen.Value > 0)
                                return Fb(L("Có " + unit + genLine + " - số lượng tùy SKU",
                                            "Has " + unit + genLine + " - count depends on SKU"));
                            return Fb(L("Hãng chưa công bố nhân AI cho SKU này", "AI cores not published for this SKU"));
                        }
                        if (count.Value <= 0)
                            return With(L("Không trang bị nhân AI chuyên dụng", "No dedicated AI cores"), Src(values, 1));
                        // The two L texts carry the same number, unit and generation, and differ
                        // only in wording. For example, 512 cores with generation 4 give "512
                        // Tensor Cores (Gen 4)".
                        return With(L(count.Value.ToString("N0", Ci) + " nhân " + unit + genLine,
                                      count.Value.ToString("N0", Ci) + " " + unit + genLine), Src(values, 1));
                    }

                // RtFull: {0}=Count 1=Source 2=Generation 3=Vendor ; composite "N unit (Gen G)" uniform across all vendors
                case "RtFull":
                    {
                        // This layout follows TensorFull exactly, except that the unit comes from
                        // RayTracingLabel and the none and unknown texts refer to ray tracing.
                        var count = Num(values, 0);
                        var gen = Num(values, 2);
                        var vendor = Vendor(values, 3);
                        var unit = RayTracingLabel(vendor);
                        var genLine = gen.HasValue && gen.Value > 0 ? " (Gen " + gen.Value.ToString("0", Ci) + ")" : string.Empty;
                        if (!count.HasValue)
                        {
                            if (gen.HasValue && gen.Value > 0)
                                return Fb(L("Có " + unit + genLine + " - số lượng tùy SKU",
                                            "Has " + unit + genLine + " - count depends on SKU"));
                            return Fb(L("Hãng chưa công bố nhân Ray Tracing cho SKU này",
                                        "Ray Tracing cores not published for this SKU"));
                        }
                        if (count.Value <= 0)
                            return With(L("Không có Ray Tracing phần cứng", "No hardware Ray Tracing"), Src(values, 1));
                        return With(L(count.Value.ToString("N0", Ci) + " nhân " + unit + genLine,
                                      count.Value.ToString("N0", Ci) + " " + unit + genLine), Src(values, 1));
                    }

                // TmuRop: {0}=TMU 1=Source 2=ROP 3=SourceR ; per-value fallback + dash on null
                case "TmuRop":
                    {
                        var tmu = Num(values, 0);
                        var rop = Num(values, 2);
                        // The card falls back only when neither the TMU count nor the ROP count is
                        // positive. With just one of them known, a dash replaces the missing
                        // number.
                        if (!tmu.HasValue || tmu.Value <= 0)
                        {
                            if (!rop.HasValue || rop.Value <= 0)
                                return Fb(Missing);
                            // only ROP known -> show ROP without a dangling TMU label
                        }

                        var t = tmu.HasValue && tmu.Value > 0 ? tmu.Value.ToString("N0", Ci) + " TMUs" : "- TMUs";
                        var r = rop.HasValue && rop.Value > 0 ? rop.Value.ToString("N0", Ci) + " ROPs" : "- ROPs";
                        // The source follows the TMU count when it is known, and the ROP source
                        // otherwise. For example, TMU null and ROP 64 give "- TMUs | 64 ROPs",
                        // badged with index 3.
                        var src = tmu.HasValue && tmu.Value > 0 ? Src(values, 1) : Src(values, 3);
                        return With(t + " | " + r, src);
                    }

                // Fp32: {0}=TFLOPs 1=Source
                case "Fp32":
                    {
                        var tflops = Num(values, 0);
                        if (!tflops.HasValue || tflops.Value <= 0)
                            return Fb(L("Chưa công bố cho dòng này", "Not published for this model"));
                        // "0.0#" keeps one to two decimals: 20 gives "~20.0" and 82.584 gives
                        // "~82.58".
                        return With("~" + tflops.Value.ToString("0.0#", Ci) + " TFLOPS", Src(values, 1));
                    }

                // Clocks: {0}=Base 1=BaseSrc 2=Boost 3=BoostSrc ; "Base X MHz | Boost Y MHz"
                case "Clocks":
                    {
                        var baseMhz = Num(values, 0);
                        var boostMhz = Num(values, 2);
                        var hasBase = baseMhz.HasValue && baseMhz.Value > 0;
                        var hasBoost = boostMhz.HasValue && boostMhz.Value > 0;
                        if (!hasBase && !hasBoost)
                            return Fb(Missing);
                        // When both clocks are known, the boost source at index 3 is used for the
                        // combined line.
                        if (hasBase && hasBoost)
                            return With("Base " + baseMhz!.Value.ToString("N0", Ci) + " MHz | Boost " + boostMhz!.Value.ToString("N0", Ci) + " MHz", Src(values, 3));
                        if (hasBase)
                            return With("Base " + baseMhz!.Value.ToString("N0", Ci) + " MHz", Src(values, 1));
                        // With only a boost clock, the text notes that there is no fixed base
                        // clock and uses the boost source.
                        return With("Boost " + boostMhz!.Value.ToString("N0", Ci) +
                                    L(" MHz (xung động, không có Base cố định)", " MHz (dynamic clock, no fixed Base)"), Src(values, 3));
                    }

                // Process: {0}=NM 1=Source
                case "Process":
                    {
                        var nm = Num(values, 0);
                        if (!nm.HasValue || nm.Value <= 0)
                            return Fb(L("Chưa công bố", "Not published"));
                        // The process is rounded to a whole number: 4.6 gives "5 nm".
                        return With(nm.Value.ToString("0", Ci) + " nm", Src(values, 1));
                    }

                // Transistors: {0}=Million 1=Source 2=IsDedicated
                case "Transistors":
                    {
                        var million = Num(values, 0);
                        if (!million.HasValue || million.Value <= 0)
                        {
                            // The shared-die message needs an explicit false at index 2. A missing
                            // or non-bool value gets the generic text, unlike the Flag-based
                            // checks in other cases.
                            if (values != null && values.Length > 2 && values[2] is bool dedicated && !dedicated)
                                return Fb(L("Nằm chung die với CPU (hãng không công bố riêng cho GPU)",
                                            "Shares the CPU die (not published separately for the GPU)"));
                            return Fb(L("Chưa công bố cho dòng này", "Not published for this model"));
                        }
                        // Millions are grouped with "N0". From 1000 upward, a billions note is
                        // added with up to two decimals: 76300 gives "76,300 million transistors
                        // (~76.3 billion)".
                        var line = million.Value.ToString("N0", Ci) + L(" triệu bóng", " million transistors");
                        if (million.Value >= 1000)
                            line += " (~" + (million.Value / 1000.0).ToString("0.##", Ci) + L(" tỷ)", " billion)");
                        return With(line, Src(values, 1));
                    }

                // Tdp: {0}=W 1=Source 2=IsDedicated 3=RuntimeW 4=RuntimeSrc — board TDP preferred,
                // current power limit as fallback.
                case "Tdp":
                    {
                        var watts = Num(values, 0);
                        // The board TDP wins whenever it is positive. It is formatted with "0.#",
                        // so 115.24 gives "115.2 W".
                        if (watts.HasValue && watts.Value > 0)
                            return With(watts.Value.ToString("0.#", Ci) + " W", Src(values, 1));
                        // The runtime power limit is used only without a board TDP. It is shown
                        // with "~" and badged with its own source at index 4.
                        var runtime = Num(values, 3);
                        if (runtime.HasValue && runtime.Value > 0)
                            return With("~" + runtime.Value.ToString("0.#", Ci) +
                                        L(" W (giới hạn công suất đang áp dụng)", " W (current power limit in effect)"), Src(values, 4));
                        // Flag treats a missing IsDedicated value as false, so unbound data gets
                        // the shared-power SoC text instead of the generic one.
                        if (!Flag(values, 2))
                            return Fb(L("Dùng chung ngân sách điện với CPU (SoC)", "Shares the power budget with the CPU (SoC)"));
                        return Fb(L("Chưa công bố cho dòng này", "Not published for this model"));
                    }

                // Pcie: {0}=Gen 1=Source 2=CurrentGen 3=CurrentSrc 4=IsDedicated
                case "Pcie":
                    {
                        var gen = Str(values, 0);
                        var running = Str(values, 2);
                        if (gen.Length == 0 && running.Length == 0)
                        {
                            // A missing IsDedicated value counts as not dedicated, which gives the
                            // internal SoC text.
                            if (!Flag(values, 4))
                                return Fb(L("Kết nối nội bộ SoC (không qua khe PCIe)",
                                            "Internal SoC connection (no PCIe slot)"));
                            return Fb(L("Chưa đọc được liên kết PCIe", "PCIe link could not be read"));
                        }
                        // The running link is shown only when both strings exist and differ,
                        // ignoring case. For example, "PCIe 4.0 x16" running at "PCIe 3.0 x16"
                        // gives "PCIe 4.0 x16 (running PCIe 3.0 x16)". Equal strings show just the
                        // maximum.
                        if (gen.Length > 0 && running.Length > 0 &&
                            !string.Equals(gen, running, StringComparison.OrdinalIgnoreCase))
                            return With(gen + L(" (đang chạy ", " (running ") + running + ")", Src(values, 1));
                        if (gen.Length > 0)
                            return With(gen, Src(values, 1));
                        return With(L("Đang chạy ", "Running ") + running, Src(values, 3));
                    }

                // MemType: {0}=Type 1=Source 2=IsDedicated
                case "MemType":
                    {
                        var mem = Str(values, 0);
                        if (mem.Length == 0)
                        {
                            // An unbound IsDedicated value is read as false, so the shared-memory
                            // text wins over the SKU-dependent text.
                            if (!Flag(values, 2))
                                return Fb(L("Bộ nhớ dùng chung (Shared System RAM)", "Shared memory (Shared System RAM)"));
                            return Fb(L("Loại VRAM tùy SKU - bấm 🔍 Google để đối chiếu",
                                        "VRAM type depends on SKU - use 🔍 Google to verify"));
                        }
                        return With(mem, Src(values, 1));
                    }

                // BusBw: {0}=BusBits 1=BitSource 2=BwGbs 3=BwSource 4=IsDedicated — "384-bit • 432.0 GB/s"
                case "BusBw":
                    {
                        var bits = Num(values, 0);
                        var bw = Num(values, 2);
                        var hasBits = bits.HasValue && bits.Value > 0;
                        var hasBw = bw.HasValue && bw.Value > 0;
                        if (!hasBits && !hasBw)
                        {
                            if (!Flag(values, 4))
                                return Fb(L("Dùng chung bus RAM hệ thống (băng thông = RAM đang chạy)",
                                            "Shares the system RAM bus (bandwidth = installed RAM)"));
                            return Fb(Missing);
                        }

                        // Bits are rounded with "0" and bandwidth with "0.#": 256 and 448.5 give
                        // "256-bit • 448.5 GB/s", and 448 gives "448 GB/s".
                        var bitsStr = hasBits ? bits!.Value.ToString("0", Ci) + "-bit" : null;
                        var bwStr = hasBw ? bw!.Value.ToString("0.#", Ci) + " GB/s" : null;
                        // The bits source is used whenever the bus width is known, even when
                        // bandwidth is also shown. The bandwidth source is used only when bus
                        // width is missing.
                        var bwSrc = hasBits ? Src(values, 1) : Src(values, 3);
                        var bwLine = bitsStr == null || bwStr == null ? (bitsStr ?? bwStr) : bitsStr + " • " + bwStr;
                        return With(bwLine!, bwSrc);
                    }

                // Shared: {0}=UsedBytes 1=Source 2=IsDedicated
                case "Shared":
                    {
                        var src0 = Src(values, 1);
                        // An Unknown source marks that no shared-memory reading exists. The
                        // dedicated flag then chooses between the shared-RAM text and the
                        // has-own-VRAM text.
                        if (src0 == DataSource.Unknown)
                        {
                            if (!Flag(values, 2))
                                return Fb(L("Dùng chung RAM hệ thống (cấp phát động)",
                                            "Shares system RAM (allocated dynamically)"));
                            return Fb(L("Không dùng - card có VRAM riêng", "Not used - the card has its own VRAM"));
                        }
                        // Bytes are truncated to a whole ulong. A missing, zero or negative value
                        // becomes 0, which is still shown as in use.
                        var bytes = Num(values, 0) is double b && b > 0 ? (ulong)b : 0UL;
                        return With(L("Đang dùng " + GpuTabViewModel.FormatBytes(bytes),
                                      "In use: " + GpuTabViewModel.FormatBytes(bytes)), src0);
                    }

                // Tensor: {0}=Count 1=Source 2=Generation 3=Vendor — the unit label follows the vendor.
                case "Tensor":
                    {
                        // This is the simpler tensor form, with the same null versus zero rule as
                        // TensorFull but shorter texts. The vendor is read from index 3.
                        var count = Num(values, 0);
                        if (!count.HasValue)
                            return Fb(L("Không công bố", "Not published"));
                        if (count.Value <= 0)
                            return With(L("Không trang bị", "Not equipped"), Src(values, 1));
                        var label = count.Value.ToString("N0", Ci) + " " + TensorLabel(Vendor(values, 3));
                        var gen = Num(values, 2);
                        if (gen.HasValue && gen.Value > 0)
                            label += " (Gen " + gen.Value.ToString("0", Ci) + ")";
                        return With(label, Src(values, 1));
                    }

                // RayTracing: same vendor-label rule
                case "RayTracing":
                    {
                        var count = Num(values, 0);
                        if (!count.HasValue)
                            return Fb(L("Không công bố", "Not published"));
                        if (count.Value <= 0)
                            return With(L("Không hỗ trợ bằng phần cứng", "No hardware support"), Src(values, 1));
                        // The vendor is read from index 2 here, one position earlier than in the
                        // Tensor layout.
                        return With(count.Value.ToString("N0", Ci) + " " + RayTracingLabel(Vendor(values, 2)), Src(values, 1));
                    }

                // Tops: {0}=Tops 1=Source
                case "Tops":
                    {
                        var tops = Num(values, 0);
                        if (!tops.HasValue || tops.Value <= 0)
                            return Fb(L("Không công bố cho dòng này", "Not published for this model"));
                        // TOPS are formatted with "0.#" and always carry the estimated label.
                        return With("~" + tops.Value.ToString("0.#", Ci) +
                                    L(" TOPS INT8 (dense, ước tính)", " TOPS INT8 (dense, estimated)"),
                                    Src(values, 1));
                    }

                // DxFl: {0}=FL 1=FlSrc 2=ApiName 3=ApiSrc
                case "DxFl":
                    {
                        var fl = Str(values, 0);
                        var api = Str(values, 2);
                        if (fl.Length == 0 && api.Length == 0)
                            return Fb(L("Chưa dò được Feature Level", "Feature Level not detected"));
                        // Without an API name, the line defaults to "DirectX". The source is the
                        // API's own source when the API is known, and the feature level's source
                        // otherwise.
                        var apiLine = api.Length > 0 ? api : "DirectX";
                        if (fl.Length > 0)
                            apiLine += " (Feature Level " + fl + ")";
                        return With(apiLine, api.Length > 0 ? Src(values, 3) : Src(values, 1));
                    }

                // ShaderModel: {0}=FL 1=Source — derived from the Feature Level
                case "ShaderModel":
                    {
                        var fl = Str(values, 0);
                        // A feature level with no mapping gives the driver fallback, even when the
                        // level string itself is present.
                        var sm = ShaderModelFromFeatureLevel(fl);
                        if (sm.Length == 0)
                            return Fb(L("Theo driver (chưa dò được Feature Level)",
                                        "Per driver (Feature Level not detected)"));
                        return With("Shader Model " + sm + L(" (suy ra từ FL ", " (derived from FL ") + fl + ")",
                                    Src(values, 1));
                    }

                // Cuda: {0}=ComputeCapability 1=Source 2=Vendor 3=CudaCores
                case "Cuda":
                    {
                        var cc = Str(values, 0);
                        if (cc.Length > 0)
                        {
                            // The cores string is cut at " (" and appended only when the
                            // capability text does not already contain it. For example, capability
                            // "8.9" with cores "16384 (x)" gives "8.9 (16384)".
                            var cores = Str(values, 3);
                            var paren = cores.IndexOf(" (", StringComparison.Ordinal);
                            if (paren > 0)
                                cores = cores.Substring(0, paren);
                            return With(cores.Length > 0 && cc.IndexOf(cores, StringComparison.OrdinalIgnoreCase) < 0
                                            ? cc + " (" + cores + ")"
                                            : cc, Src(values, 1));
                        }

                        // A missing vendor reads as 0, so an empty capability with no vendor bound
                        // gives the not-applicable text.
                        if (Vendor(values, 2) != 0x10DE)
                            return Fb(L("Không áp dụng (chỉ dành cho NVIDIA CUDA)", "Not applicable (NVIDIA CUDA only)"));
                        return Fb(L("Chưa đọc được từ driver", "Could not be read from the driver"));
                    }

                // DriverVer: {0}=Version 1=Source 2=Provider
                case "DriverVer":
                    {
                        var version = Str(values, 0);
                        if (version.Length == 0)
                            return Fb(L("Chưa đọc được từ Windows", "Could not be read from Windows"));
                        var prov = Str(values, 2);
                        // The provider is appended after " - " only when it is non-empty.
                        return With(prov.Length > 0 ? version + " - " + prov : version, Src(values, 1));
                    }

                // DriverDate: {0}=DateTime 1=Source
                case "DriverDate":
                    {
                        var raw = values != null && values.Length > 0 ? values[0] : null;
                        // Only a boxed DateTime is accepted. A date sent as a string falls back,
                        // and the fixed "dd/MM/yyyy" pattern ignores the user's culture.
                        if (raw is DateTime dt)
                            return With(dt.ToString("dd/MM/yyyy", Ci), Src(values, 1));
                        return Fb(L("Chưa đọc được từ Windows", "Could not be read from Windows"));
                    }

                // ArchProcess: {0}=Arch 1=ArchSrc 2=NM 3=ProcessSrc
                case "ArchProcess":
                    {
                        var arch = Str(values, 0);
                        var nm = Num(values, 2);
                        var hasNm = nm.HasValue && nm.Value > 0;
                        if (arch.Length == 0 && !hasNm)
                            return Fb(L("Chưa công bố kiến trúc / tiến trình", "Architecture / process not published"));
                        var line = arch.Length > 0 ? arch : L("Kiến trúc chưa công bố", "Architecture not published");
                        if (hasNm)
                            line += " • " + nm!.Value.ToString("0", Ci) + " nm";
                        // The architecture's source is used when the architecture is known. The
                        // process source at index 5's neighbour, index 3, is used only for a
                        // process-only line.
                        return With(line, arch.Length > 0 ? Src(values, 1) : Src(values, 3));
                    }

                // MemBw: {0}=Type 1=TypeSrc 2=IsDedicated 3=GBs 4=BwSrc 5=Bits — "GDDR6 256-bit • 448 GB/s"
                case "MemBw":
                    {
                        var type = Str(values, 0);
                        // Text from the first '(' onward is removed and the rest is trimmed:
                        // "GDDR6 (x)" gives "GDDR6". A '(' at index 0 leaves the text unchanged.
                        var typeParen = type.IndexOf('(');
                        if (typeParen > 0)
                            type = type.Substring(0, typeParen).Trim();

                        var gbs = Num(values, 3);
                        var bits = Num(values, 5);
                        var hasGbs = gbs.HasValue && gbs.Value > 0;
                        var hasBits = bits.HasValue && bits.Value > 0;
                        // The bus width alone does not prevent the fallback. An empty type with no
                        // bandwidth falls back even when the bits are known.
                        if (type.Length == 0 && !hasGbs)
                        {
                            if (!Flag(values, 2))
                                return Fb(L("Dùng chung RAM hệ thống", "Shares system RAM"));
                            return Fb(L("Loại VRAM tùy SKU - bấm 🔍 Google để đối chiếu",
                                        "VRAM type depends on SKU - use 🔍 Google to verify"));
                        }

                        // With no type, the label depends on the dedicated flag, so a
                        // bandwidth-only line reads "VRAM • 448 GB/s" or "System RAM • …".
                        var bwLine = type.Length > 0 ? type : Flag(values, 2) ? "VRAM" : L("RAM hệ thống", "System RAM");
                        if (hasBits)
                            bwLine += " " + bits!.Value.ToString("0", Ci) + "-bit";

                        if (hasGbs)
                            bwLine += " • " + gbs!.Value.ToString("0.#", Ci) + " GB/s";
                        return With(bwLine, type.Length > 0 ? Src(values, 1) : Src(values, 4));
                    }

                // Media: {0}=Vendor 1=Codec 2=Source
                case "Media":
                    {
                        var vendorLabel = Str(values, 0);
                        var codec = Str(values, 1);
                        if (codec.Length == 0)
                        {
                            if (vendorLabel.Length > 0)
                                return Fb(L("Phỏng đoán ", "Estimated ") + vendorLabel +
                                          L(" (codec theo driver)", " (codecs per driver)"));
                            return Fb(L("Bộ giải mã video phần cứng theo driver", "Hardware video decoder per driver"));
                        }
                        // already-prefixed vendor strings (NVENC/NVDEC/Chỉ/Quick Sync/VCN) stay as-is; bare codec lists get the vendor prefix
                        var selfPrefixed = codec.StartsWith("NVENC", StringComparison.Ordinal) ||
                                           codec.StartsWith("NVDEC", StringComparison.Ordinal) ||
                                           codec.StartsWith("Chỉ", StringComparison.Ordinal) ||
                                           codec.StartsWith("Quick Sync", StringComparison.Ordinal) ||
                                           codec.StartsWith("Intel Quick Sync", StringComparison.Ordinal) ||
                                           codec.StartsWith("VCN", StringComparison.Ordinal) ||
                                           codec.StartsWith("AMD VCN", StringComparison.Ordinal);
                        // The vendor label and ": " are prefixed only to codec text that does not
                        // start with one of the listed prefixes. The prefix check is ordinal and
                        // case-sensitive.
                        return With(vendorLabel.Length > 0 && !selfPrefixed ? vendorLabel + ": " + codec : codec, Src(values, 2));
                    }

                // Ai: {0}=DmlReady 1=Source 2=TensorCount 3=TensorGen 4=Vendor 5=Tops
                case "Ai":
                    {
                        var parts = new List<string>();
                        // The DirectML status is always the first part, so the result is never
                        // empty. The tensor and TOPS parts follow only when they are positive.
                        parts.Add(Flag(values, 0) ? "DirectML ✔ Available" : L("DirectML ✖ Chưa khả dụng", "DirectML ✖ Not available"));
                        var count = Num(values, 2);
                        if (count.HasValue && count.Value > 0)
                        {
                            var label = count.Value.ToString("N0", Ci) + " " + TensorLabel(Vendor(values, 4));
                            var gen = Num(values, 3);
                            if (gen.HasValue && gen.Value > 0)
                                label += " (Gen " + gen.Value.ToString("0", Ci) + ")";
                            parts.Add(label);
                        }
                        var tops = Num(values, 5);
                        if (tops.HasValue && tops.Value > 0)
                            parts.Add("~" + tops.Value.ToString("0.#", Ci) + " TOPS INT8");
                        // Parts are joined with " • " and all of them share the source at index 1.
                        return With(string.Join(" • ", parts), Src(values, 1));
                    }

                // Driver: {0}=Version 1=Source 2=DateTime
                case "Driver":
                    {
                        var version = Str(values, 0);
                        if (version.Length == 0)
                            return Fb(L("Chưa đọc được từ Windows", "Could not be read from Windows"));
                        var line = version;
                        // The date is read from index 2 and added only when it is a boxed
                        // DateTime, using the same fixed pattern as DriverDate.
                        var raw = values != null && values.Length > 2 ? values[2] : null;
                        if (raw is DateTime dt)
                            line += " • " + dt.ToString("dd/MM/yyyy", Ci);
                        return With(line, Src(values, 1));
                    }

                // DxSm: {0}=FL 1=Source 2=ApiName 3=Extra
                case "DxSm":
                    {
                        var fl = Str(values, 0);
                        var api = Str(values, 2);
                        var extra = Str(values, 3);
                        if (fl.Length == 0 && api.Length == 0 && extra.Length == 0)
                            return Fb(L("Chưa dò được Feature Level", "Feature Level not detected"));
                        var parts = new List<string>();
                        // A feature level produces the API entry, plus a shader model entry when
                        // ShaderModelFromFeatureLevel maps it. For example, "12_1" gives "DirectX
                        // FL 12_1 • SM 6.5+". Without a level, the bare API name is used.
                        if (fl.Length > 0)
                        {
                            parts.Add((api.Length > 0 ? api : "DirectX") + " FL " + fl);
                            var sm = ShaderModelFromFeatureLevel(fl);
                            if (sm.Length > 0)
                                parts.Add("SM " + sm);
                        }
                        else if (api.Length > 0)
                        {
                            parts.Add(api);
                        }

                        // The extra text is added last, even when it is the only part present.
                        if (extra.Length > 0)
                            parts.Add(extra);
                        return With(string.Join(" • ", parts), Src(values, 1));
                    }

                // AiTops: {0}=TopsText 1=Source 2=DmlReady
                case "AiTops":
                    {
                        var txt = Str(values, 0);
                        var dml = Flag(values, 2) ? "DirectML ✔" : L("DirectML ✖ chưa khả dụng", "DirectML ✖ not available");
                        // The DirectML status is part of the fallback text too, so this card
                        // always shows it.
                        if (txt.Length == 0)
                            return Fb(L("Hãng chưa công bố AI TOPS • ", "AI TOPS not published • ") + dml);
                        return With(txt + " • " + dml, Src(values, 1));
                    }

                // AiFw: {0}=Frameworks 1=Source 2=DmlReady — DirectML prefix swapped only when DmlReady is false
                case "AiFw":
                    {
                        var fw = Str(values, 0);
                        if (fw.Length == 0)
                            return Fb(L("DirectML • ONNX Runtime (theo driver)", "DirectML • ONNX Runtime (per driver)"));
                        // The leading "DirectML Available" is replaced only when DirectML is not
                        // ready. The rest of the string is kept: "DirectML Available • ONNX"
                        // becomes "DirectML not available on this PC • ONNX".
                        if (!Flag(values, 2) && fw.StartsWith("DirectML Available", StringComparison.Ordinal))
                            fw = L("DirectML chưa khả dụng trên máy này",
                                   "DirectML not available on this PC") + fw.Substring("DirectML Available".Length);
                        return With(fw, Src(values, 1));
                    }

                // VramTypeCap: {0}=VRAM 1=VRAM source 2=IsDedicated 3=DedicatedBytes 4=SharedBytes
                case "VramTypeCap":
                    {
                        var vram = Str(values, 0);
                        var dedicated = Flag(values, 2);
                        if (vram.Length == 0)
                            vram = dedicated ? "VRAM" : L("RAM hệ thống dùng chung", "Shared system RAM");
                        var vramLine = vram;
                        // Dedicated cards take the capacity from index 3, while shared ones take
                        // the dynamic maximum from index 4. Each is truncated to ulong before
                        // GpuTabViewModel.FormatGb.
                        if (dedicated && Num(values, 3) is double cap && cap > 0)
                            vramLine += " • " + GpuTabViewModel.FormatGb((ulong)cap);
                        else if (!dedicated && Num(values, 4) is double shm && shm > 0)
                            vramLine += L(" • cấp phát động tối đa ", " • dynamic up to ") +
                                        GpuTabViewModel.FormatGb((ulong)shm);
                        return With(vramLine, Src(values, 1));
                    }

                // Tgp: {0}=Text 1=TextSrc 2=W 3=WSrc (HardwareDirect→"Máy này:", otherwise "Danh định:") 4=IsDedicated 5=RuntimeW
                case "Tgp":
                    {
                        var wTxt = Str(values, 0);
                        var wNum = Num(values, 2);
                        var wSrc = Src(values, 3);
                        var runtimeW = Num(values, 5);
                        var line = wTxt;
                        // The numeric wattage is added when it comes straight from hardware,
                        // labelled "This PC:", or when no text exists, labelled "Nominal:". For
                        // example, an empty text with 150 from any other source gives "Nominal:
                        // 150 W".
                        if (wNum.HasValue && wNum.Value > 0 && (wSrc == DataSource.HardwareDirect || line.Length == 0))
                        {
                            var rated = (wSrc == DataSource.HardwareDirect ? L("Máy này: ", "This PC: ") : L("Danh định: ", "Nominal: ")) +
                                        wNum.Value.ToString("0", Ci) + " W";
                            line = line.Length > 0 ? line + " • " + rated : rated;
                        }
                        else if (runtimeW.HasValue && runtimeW.Value > 0 && line.Length == 0)
                        {
                            line = L("Giới hạn đang áp dụng ~", "Current limit ~") + runtimeW.Value.ToString("0", Ci) + " W";
                        }

                        // If no text, rated value or runtime limit was found, the result is a
                        // fallback. A missing IsDedicated value is read as the SoC case.
                        if (line.Length == 0)
                        {
                            if (!Flag(values, 4))
                                return Fb(L("Dùng chung ngân sách điện với CPU (SoC)", "Shares the power budget with the CPU (SoC)"));
                            return Fb(L("Theo thiết kế máy - bấm 🔍 Google để đối chiếu",
                                        "Depends on the PC design - use 🔍 Google to verify"));
                        }

                        // The text source is used when text was bound. Otherwise wSrc is used,
                        // including on the runtime-limit-only path.
                        return With(line, wTxt.Length > 0 ? Src(values, 1) : wSrc);
                    }

                // PcieFull: {0}=Max(text) 1=MaxSource 2=Running 3=RunSource 4=Link(text) 5=IsDedicated
                case "PcieFull":
                    {
                        var maxStr = Str(values, 0);
                        var runStr = Str(values, 2);
                        var linkStr = Str(values, 4);
                        if (maxStr.Length == 0 && runStr.Length == 0 && linkStr.Length == 0)
                        {
                            if (!Flag(values, 5))
                                return Fb(L("SoC Bus nội bộ (không qua khe PCIe)", "Internal SoC bus (no PCIe slot)"));
                            return Fb(L("Chưa đọc được liên kết PCIe", "PCIe link could not be read"));
                        }

                        // The maximum comes from the max text, or from "Max " plus the link text
                        // when the max text is empty.
                        var pair = maxStr.Length > 0 ? maxStr : linkStr.Length > 0 ? L("Tối đa ", "Max ") + linkStr : string.Empty;
                        if (runStr.Length > 0)
                        {
                            // catalog estimate marked; live value not
                            if (maxStr.Length > 0 && Src(values, 1) == DataSource.DatabaseRef)
                                pair += L(" (phỏng đoán)", " (estimated)");
                            pair = pair.Length > 0 ? pair + L(" • Đang chạy: ", " • Running: ") + runStr : runStr;
                        }

                        // The running value's source wins whenever a running value is shown.
                        return With(pair, runStr.Length > 0 ? Src(values, 3) : Src(values, 1));
                    }

                // Apis: {0}=Legacy 1=Source 2=DxFl 3=DxSrc 4=Vulkan 5=OpenGL 6=OpenCL 7=Cuda — "DirectX 12 Ultimate (FL 12_2)"
                case "Apis":
                    {
                        var legacy = Str(values, 0);
                        var dxRaw = Str(values, 2);
                        var vkVer = Str(values, 4);
                        var glVer = Str(values, 5);
                        var clVer = Str(values, 6);
                        var cuda = Str(values, 7);
                        var parts = new List<string>();
                        DataSource axis = Src(values, 1);
                        if (dxRaw.Length > 0)
                        {
                            // Only the raw level "12_2" gets the Ultimate label. Every other level
                            // is shown as DirectX 12 with that level: "11_1" gives "DirectX 12 (FL
                            // 11_1)". A known DirectX level also moves the badge source to index
                            // 3.
                            parts.Add(dxRaw == "12_2" ? "DirectX 12 Ultimate (FL 12_2)" : "DirectX 12 (FL " + dxRaw + ")");
                            axis = Src(values, 3);
                        }
                        else if (legacy.Length > 0)
                        {
                            parts.Add(legacy);
                        }

                        var px = new List<string>();
                        // The product name is prefixed only to versions that start with a digit.
                        // For example, "1.3" gives "Vulkan 1.3", while "Vulkan 1.3" is kept as it
                        // is.
                        if (vkVer.Length > 0) px.Add(char.IsDigit(vkVer[0]) ? "Vulkan " + vkVer : vkVer);
                        if (glVer.Length > 0) px.Add(char.IsDigit(glVer[0]) ? "OpenGL " + glVer : glVer);
                        if (clVer.Length > 0) px.Add(char.IsDigit(clVer[0]) ? "OpenCL " + clVer : clVer);
                        // The CUDA text joins the primary parts, not the secondary version list,
                        // so it is badged with the primary source.
                        if (cuda.Length > 0) parts.Add(cuda);
                        if (parts.Count == 0 && px.Count == 0)
                            return Fb(L("DirectX 12 / Vulkan / OpenGL theo driver", "DirectX 12 / Vulkan / OpenGL per driver"));
                        // When the primary source is the database reference, or there is no
                        // primary part, every entry is joined into one line badged as a database
                        // reference.
                        if (axis == DataSource.DatabaseRef || parts.Count == 0)
                        {
                            parts.AddRange(px);
                            return With(string.Join(" • ", parts), DataSource.DatabaseRef); // estimate = database line
                        }

                        var hard = With(string.Join(" • ", parts), axis);
                        // The secondary versions are appended after the badged primary text, with
                        // " / " between them and an estimated tag, so they sit outside the badge.
                        return px.Count > 0 ? hard + " • " + string.Join(" / ", px) + L(" (phỏng đoán)", " (estimated)") : hard;
                    }

                // Isv: {0}=Certification 1=Source 2=Workstation flag
                case "Isv":
                    {
                        var cert = Str(values, 0);
                        if (cert.Length == 0)
                        {
                            // The workstation flag chooses between the no-certification text and a
                            // fixed Vietnamese line, which is translated only through Fb.
                            if (!Flag(values, 2))
                                return Fb(L("Không thuộc dòng Workstation (không có chứng nhận ISV)",
                                            "Not a Workstation card (no ISV certification)"));
                            return Fb("Đạt chuẩn tối ưu ISV cho AutoCAD, SolidWorks, Maya, Blender, Adobe Premiere");
                        }
                        return With(cert, Src(values, 1));
                    }

                // Unknown or empty keys fall back to the generic Missing text rather than
                // throwing.
                default:
                    return Fb(Missing);
            }
        }

        /// <summary>
        /// The converter supports only one-way bindings.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
            => throw new NotSupportedException();

        /// <summary>
        /// Marks the text as unverified with a leading U+200B. The mark is added after translation,
        /// so it stays first in either language.
        /// </summary>
        private static string Fb(string text) =>
            "\u200B" + (LanguageManager.IsEnglish ? LanguageManager.Translate(text, true) : text);

        /// <summary>
        /// Translates first when English is active, then hands the text and its source to
        /// GpuTabViewModel.WithBadge.
        /// </summary>
        private static string With(string text, DataSource src) =>
            GpuTabViewModel.WithBadge(LanguageManager.IsEnglish ? LanguageManager.Translate(text, true) : text, src);

        /// <summary>
        /// Reads an entry as trimmed text. Null, missing, UnsetValue and whitespace-only values all
        /// become the empty string, which the cases test with Length == 0.
        /// </summary>
        private static string Str(object[] v, int i)
        {
            if (v == null || i >= v.Length || v[i] == null || ReferenceEquals(v[i], DependencyProperty.UnsetValue))
                return string.Empty;
            // Conversion uses the invariant culture, so a bound double such as 4.5 becomes "4.5"
            // in any locale.
            var s = System.Convert.ToString(v[i], Ci);
            return string.IsNullOrWhiteSpace(s) ? string.Empty : s.Trim();
        }

        /// <summary>
        /// Reads an entry as a double, or null when it is absent. Strings such as "12" convert to
        /// numbers, and bools convert to 1 or 0.
        /// </summary>
        private static double? Num(object[] v, int i)
        {
            if (v == null || i >= v.Length || v[i] == null || ReferenceEquals(v[i], DependencyProperty.UnsetValue))
                return null;
            // Values that are not IConvertible return null without throwing. Format, cast and
            // overflow errors are logged through Diag.Silent and also give null.
            try { if (v[i] is IConvertible) return System.Convert.ToDouble(v[i], Ci); }
            catch (FormatException ex) { Diag.Silent("GpuDashboardCard.Catch", ex); }
            catch (InvalidCastException ex) { Diag.Silent("GpuDashboardCard.Catch", ex); }
            catch (OverflowException ex) { Diag.Silent("GpuDashboardCard.Catch", ex); }
            return null;
        }

        /// <summary>
        /// True only for a boxed bool that is true. A missing entry, a null or a non-bool value all
        /// read as false.
        /// </summary>
        private static bool Flag(object[] v, int i) => v != null && i < v.Length && v[i] is bool b && b;

        /// <summary>
        /// Converts the entry to a vendor id. Negative or missing values give 0, and fractions are
        /// truncated by the uint cast.
        /// </summary>
        private static uint Vendor(object[] v, int i)
        {
            var d = Num(v, i);
            return d.HasValue && d.Value >= 0 ? (uint)d.Value : 0u;
        }

        // DataSource passed through unchanged; anything else -> Unknown
        private static DataSource Src(object[] v, int i)
            => v != null && i < v.Length && v[i] is DataSource ds ? ds : DataSource.Unknown;

        /// <summary>
        /// Unknown vendor ids, including 0, get the generic "Shader Units" label.
        /// </summary>
        private static string ShaderUnitByVendor(uint vendor) =>
            vendor == 0x10DE ? "CUDA Cores" : vendor == 0x1002 ? "Stream Processors" : vendor == 0x8086 ? "EUs / Shaders" : "Shader Units";

        /// <summary>
        /// Any vendor other than the two listed ids falls through to "Tensor Cores".
        /// </summary>
        private static string TensorLabel(uint vendor) =>
            vendor == 0x1002 ? "AI Accelerators" : vendor == 0x8086 ? "XMX Engines" : "Tensor Cores";

        /// <summary>
        /// Any vendor other than the two listed ids falls through to "RT Cores".
        /// </summary>
        private static string RayTracingLabel(uint vendor) =>
            vendor == 0x1002 ? "Ray Accelerators" : vendor == 0x8086 ? "RT Units" : "RT Cores";

        /// <summary>
        /// Maps a feature level to a shader model label. Empty or unmapped levels return the empty
        /// string, which callers treat as unknown.
        /// </summary>
        private static string ShaderModelFromFeatureLevel(string fl)
        {
            if (string.IsNullOrEmpty(fl))
                return string.Empty;
            // The level is trimmed and dots are replaced with underscores first, so "12.1" and
            // "12_1" both map to "6.5+".
            return fl.Trim().Replace('.', '_') switch
            {
                "12_2" => "6.6+",
                "12_1" or "12_0" => "6.5+",
                "11_1" or "11_0" => "5.1",
                "10_1" or "10_0" => "4.x",
                _ => string.Empty
            };
        }
    }
}
