/*
 * Builds the human-readable "pillar" descriptions of one GPU (die, process, compute, tensor and RT
 * generation, ECC, power, PCIe, AI TOPS, media, display, APIs and ISV certification) into a
 * GpuPillarInfo. DescribePillars fills each field through a fallback chain: values the driver
 * reported on GpuInfo, then the matched GpuSpecRecord, then the known-name tables, then the
 * architecture profile, and finally neutral placeholder text. PcieFor derives the bus link from
 * the record, then name patterns, then codename substrings. DescribeMedia starts from a profile's
 * video texts and overrides them for specific product-name patterns. GenOf parses a generation
 * number out of record text.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace SysInfoWpf
{
    public static partial class GpuSpecsDb
    {
        /// <summary>
        /// Returns null when the text is null or empty, when GenNumberRegex finds no match, or when
        /// the named group "n" is not plain digits that fit in an int; NumberStyles.None rejects
        /// signs and surrounding spaces.
        /// </summary>
        static int? GenOf(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            Match m = GenNumberRegex.Match(text);
            return m.Success && int.TryParse(m.Groups["n"].Value, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out int g) ? g : (int?)null;
        }

        /// <summary>
        /// A null GpuInfo yields a GpuPillarInfo with every field left at its default; otherwise
        /// every field is assigned before returning.
        /// </summary>
        public static GpuPillarInfo DescribePillars(GpuInfo g, GpuSpecRecord rec)
        {
            var p = new GpuPillarInfo();
            if (g == null) return p;
            string name = g.Name ?? string.Empty;
            string norm = NormalizeName(name);

            // A record with MatchTier 3 or higher still feeds later steps (laptop, ECC, TGP, TOPS,
            // display); it only stops counting towards "known".
            bool hasRec = rec != null && rec.MatchTier < 3; // không phải là khối lượng được tính toán (khối lượng thương mại chung của cả dòng chip)
            // A registry architecture counts only when its source is the driver report, so
            // inferred architectures do not make the GPU known.
            bool hasReg = g.ArchitectureSource == DataSource.DriverReport && !string.IsNullOrWhiteSpace(g.Architecture);
            bool known = hasRec || hasReg;
            // Unknown GPUs go straight to the GENERIC profile without running detection; the
            // detector's out value is discarded.
            string profKey = known ? DetectProfileKey(g.VendorId, g.DeviceId, g.Architecture, name, out _) : "GENERIC";
            // An unmapped key falls back to GENERIC, which must exist in Profiles or the indexer
            // throws.
            if (!Profiles.TryGetValue(profKey, out var prof)) prof = Profiles["GENERIC"];
            p.ProfileKey = profKey;

            bool dedicated = g.IsDedicatedGpu;
            // Either the record flag or a regex match on the normalized name is enough to mark a
            // laptop or workstation part.
            bool laptop = (rec != null && rec.IsLaptop) || LaptopRegex.IsMatch(norm);
            bool workstation = (rec != null && rec.IsWorkstation) || WorkstationRegex.IsMatch(norm);
            p.IsWorkstation = workstation;
            // The driver codename (trimmed) wins over the record codename, which wins over the
            // profile die.
            p.ChipDie = !string.IsNullOrWhiteSpace(g.Codename) ? g.Codename.Trim()
                : (rec != null && !string.IsNullOrWhiteSpace(rec.Codename) ? rec.Codename : prof.Die);
            // A numeric process from the driver is formatted invariantly with an "nm" suffix, e.g.
            // 5 becomes "5nm", and is used only when the record has no process text.
            p.ProcessText = rec != null && !string.IsNullOrWhiteSpace(rec.ProcessNm) ? rec.ProcessNm
                            : g.ProcessNm.HasValue
                                ? g.ProcessNm.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + "nm"
                                : prof.Process;
            // Only NVIDIA GPUs get a compute capability; other vendors keep the default value.
            if (g.VendorId == VendorNvidia)
                p.ComputeCapability = !string.IsNullOrWhiteSpace(g.CudaComputeCapability)
                    ? g.CudaComputeCapability
                    : (rec != null && !string.IsNullOrWhiteSpace(rec.CudaComputeCapability) ? rec.CudaComputeCapability : prof.ComputeCapability ?? string.Empty);
            // The profile generation is used only if it is positive and the counts do not prove
            // zero cores; e.g. a profile gen 4 with TensorCoresCount 0 and no record gives null,
            // but a record with CountsKnown false restores gen 4.
            p.TensorGen = (g.TensorCoreGen ?? GenOf(rec != null ? rec.TensorCoreGen : null))
                          ?? (prof.TensorGen > 0 && (!g.TensorCoresCount.HasValue || g.TensorCoresCount.Value > 0 || (rec != null && !rec.CountsKnown)) ? prof.TensorGen : (int?)null);
            // Same rule as TensorGen, except there is no driver-reported RT generation to try
            // first.
            p.RtGen = GenOf(rec != null ? rec.RtCoreGen : null) ?? (prof.RtGen > 0 && (!g.RayTracingCoresCount.HasValue || g.RayTracingCoresCount.Value > 0 || (rec != null && !rec.CountsKnown)) ? prof.RtGen : (int?)null);
            p.ShaderUnitLabel = rec != null && !string.IsNullOrWhiteSpace(rec.ShaderUnitLabel) ? rec.ShaderUnitLabel : string.Empty;

            // ECC - Chỉ bật khi SKU được xác nhận (Non-ECC classified hoặc ECC kiểm tra), ngược lại là NaRef trung lập.
            bool? eccFlag = rec?.EccSupported;
            string memDesc = g.MemoryType ?? string.Empty;
            // A memory type mentioning ECC implies ECC only when the record gives no answer.
            if (!eccFlag.HasValue && memDesc.IndexOf("ECC", StringComparison.OrdinalIgnoreCase) >= 0) eccFlag = true;
            // Branch order matters: an undetermined dedicated GPU gets NaRef, while an integrated
            // GPU gets its shared-RAM text even when the record says false.
            if (!eccFlag.HasValue && dedicated) p.EccText = NaRef;
            else if (eccFlag == true) p.EccText = EccYesText;
            else if (!dedicated) p.EccText = "Non-ECC (đồ họa tích hợp dùng chung RAM hệ thống - chỉ có ECC nếu RAM & bo mạch hỗ trợ)";
            else if (workstation && laptop) p.EccText = "Non-ECC (bản Laptop Workstation không bật ECC cho VRAM)";
            else p.EccText = EccNoText;

            // TGP
            string tgp = rec != null ? rec.TgpRange : null;
            // TGP comes from the record range, then the known-TGP table by normalized name, then a
            // text derived from TDP.
            if (string.IsNullOrEmpty(tgp)) tgp = FindKnown(KnownTgp, norm);
            if (string.IsNullOrEmpty(tgp))
            {
                // Record TDP is preferred over driver TDP; the "0" format rounds, so 115.4 prints
                // as "115W", and zero or negative values count as missing.
                double? tdp = rec != null && rec.TdpWatts.HasValue ? rec.TdpWatts : g.TdpWatts;
                if (!dedicated) tgp = "Không có TGP riêng - dùng chung giới hạn công suất của CPU / SoC";
                else if (tdp.HasValue && tdp.Value > 0) tgp = laptop
                    ? "Tối đa ~" + tdp.Value.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "W (Dynamic Boost tùy thiết kế máy)"
                    : "TBP " + tdp.Value.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "W (card để bàn)";
                else tgp = laptop ? "Theo thiết kế máy (xem giới hạn công suất đang áp dụng)" : "Theo nhà sản xuất card";
            }
            p.TgpText = tgp;

            // PCIe
            p.PcieText = PcieFor(g, rec, prof, norm, dedicated, laptop);

            // TOPS
            string tops = rec != null ? rec.AiTopsText : null;
            // TOPS likewise falls back from record text to the known table before anything is
            // derived.
            if (string.IsNullOrEmpty(tops)) tops = FindKnown(KnownAiTops, norm);
            if (string.IsNullOrEmpty(tops))
            {
                int tcC = g.TensorCoresCount ?? 0;
                // "N0" adds group separators, e.g. 1024 cores prints "1,024"; the generation
                // suffix uses the TensorGen already resolved above.
                if (tcC > 0) tops = tcC.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " " + prof.TensorLabel
                    + (p.TensorGen.HasValue ? " (Gen " + p.TensorGen.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")" : string.Empty)
                    + " - hãng chưa công bố TOPS cho SKU này (không tự tính / ước lượng)";
                else if (!known) tops = NaRef;
                else tops = prof.TensorGen > 0 ? "Có " + prof.TensorLabel + " (Gen " + prof.TensorGen.ToString(System.Globalization.CultureInfo.InvariantCulture) + ") - hãng chưa công bố TOPS cho SKU này"
                    : "Không có nhân AI chuyên dụng - suy luận AI chạy trên nhân đổ bóng qua DirectML";
            }
            p.AiTopsText = tops;

            // Media / Màn hình
            string engine = NaRef;
            string codecs = NaRef;
            // Media is described only for known GPUs; DescribeMedia resolves its own profile
            // through ProfileFor rather than reusing prof.
            if (known) DescribeMedia(g.VendorId, g.DeviceId, g.Architecture, name, out engine, out codecs);
            p.VideoEngine = engine;
            p.Codecs = codecs;
            string disp = rec != null ? rec.DisplayOutputs : null;
            // The profile display text plus a wiring note is used only when the record lists no
            // outputs, and the note is added only for known GPUs.
            if (string.IsNullOrEmpty(disp))
            {
                disp = prof.Display;
                if (known) { if (laptop && dedicated) disp += " (cổng thực tế do hãng laptop đi dây - thường qua iGPU / MUX)"; else if (laptop || !dedicated) disp += " (cổng thực tế tùy thiết kế máy)"; }
            }
            p.Display = disp;

            // API
            p.DirectX = prof.DirectX; p.Vulkan = prof.Vulkan; p.OpenGl = prof.OpenGl; p.OpenCl = prof.OpenCl;
            p.AiFrameworks = prof.AiFrameworks;
            // NVIDIA GPUs with counted tensor cores switch to the NVIDIA tensor framework list
            // when the profile's list lacks TensorRT.
            if (g.VendorId == VendorNvidia && g.TensorCoresCount.GetValueOrDefault() > 0 && !prof.AiFrameworks.Contains("TensorRT")) p.AiFrameworks = AiFwNvidiaTensor;

            // ISV (dòng Quadro/RTX Pro/W-series/Instinct/Radeon PRO/Arc Pro)
            if (workstation)
            {
                // 0x1022u shares the AMD label with VendorAmd; unmatched vendors get no driver
                // suffix.
                string driverLabel = g.VendorId switch { VendorNvidia => " (driver NVIDIA RTX Enterprise / Quadro)", VendorAmd or 0x1022u => " (driver AMD Radeon PRO)", 0x8086u => " (driver Intel Arc Pro)", _ => string.Empty };
                p.IsvText = IsvYesText + driverLabel;
            }
            else if (!dedicated) p.IsvText = "Không áp dụng (đồ họa tích hợp - không thuộc chương trình chứng nhận ISV)";
            else p.IsvText = "Không thuộc dòng Workstation - driver Game Ready / Studio / Adrenalin vẫn chạy tốt phần mềm đồ họa nhưng không có chứng nhận ISV";
            return p;
        }

        /// <summary>
        /// Order: record interface, shared bus for integrated GPUs, MX name patterns, codename
        /// substrings, then the profile's discrete-GPU link unless it equals SocBus, else NaRef.
        /// </summary>
        static string PcieFor(GpuInfo g, GpuSpecRecord rec, GpuArchProfile p, string norm, bool dedicated, bool laptop)
        {
            if (rec != null && !string.IsNullOrEmpty(rec.PcieInterface)) return rec.PcieInterface;
            if (!dedicated) return SocBus;
            // Driver and record codenames are joined and upper-cased, so a match in either source
            // counts.
            string codename = ((g.Codename ?? string.Empty) + " " + (rec != null ? rec.Codename : string.Empty)).ToUpperInvariant();
            string memo = laptop ? " (Laptop: tùy thiết kế máy)" : string.Empty;
            // MX name checks run before codename checks and never get the laptop memo.
            if (Regex.IsMatch(norm, @"\bMX\s*[45]\d0\b", RegexOptions.CultureInvariant)) return "PCIe 4.0 x4";
            if (Regex.IsMatch(norm, @"\bMX\s*[123]\d0\b", RegexOptions.CultureInvariant)) return "PCIe 3.0 x4";
            // Blackwell GB202/GB203/GB205 = PCIe 5.0 x16; GB206/GB207 = x8
            if (codename.Contains("GB202") || codename.Contains("GB203") || codename.Contains("GB205")) return "PCIe 5.0 x16" + memo;
            if (codename.Contains("GB206") || codename.Contains("GB207")) return "PCIe 5.0 x8" + memo;
            // Specific dies are tested before broad prefixes, since "AD10", "GA10", "GP10" and
            // "NAVI" would also match them.
            if (codename.Contains("AD106") || codename.Contains("AD107")) return "PCIe 4.0 x8" + memo;
            if (codename.Contains("AD10")) return "PCIe 4.0 x16" + memo;
            // GA107 gets its own laptop wording instead of the memo.
            if (codename.Contains("GA107")) return laptop ? "PCIe 4.0 x16 / x8 (tùy thiết kế máy)" : "PCIe 4.0 x8";
            if (codename.Contains("GA10")) return "PCIe 4.0 x16" + memo;
            if (codename.Contains("TU1")) return "PCIe 3.0 x16" + memo;
            if (codename.Contains("GP108")) return "PCIe 3.0 x4";
            if (codename.Contains("GP10")) return "PCIe 3.0 x16" + memo;
            if (codename.Contains("NAVI 4")) return "PCIe 5.0 x16" + memo;
            if (codename.Contains("NAVI 24")) return "PCIe 4.0 x4" + memo;
            if (codename.Contains("NAVI 23") || codename.Contains("NAVI 33") || codename.Contains("NAVI 14")) return "PCIe 4.0 x8" + memo;
            if (codename.Contains("NAVI")) return "PCIe 4.0 x16" + memo;
            if (codename.Contains("POLARIS 11") || codename.Contains("POLARIS 12") || codename.Contains("POLARIS 21")) return "PCIe 3.0 x8" + memo;
            if (codename.Contains("POLARIS")) return "PCIe 3.0 x16" + memo;
            if (codename.Contains("ACM-G10")) return "PCIe 4.0 x16" + memo;
            if (codename.Contains("ACM-G11") || codename.Contains("ACM-G12") || codename.Contains("BMG")) return "PCIe 4.0 x8" + memo;
            // Copying a profile that reports SocBus is skipped so a discrete GPU is never shown
            // with the shared-bus text.
            if (!string.IsNullOrEmpty(p.DgpuPcie) && !string.Equals(p.DgpuPcie, SocBus, StringComparison.Ordinal))
                return p.DgpuPcie + memo;
            return NaRef;
        }

        /// <summary>
        /// Outputs always start as the profile's texts; the branches below only override them for
        /// matched names.
        /// </summary>
        public static void DescribeMedia(uint vendorId, uint deviceId, string architecture, string name, out string engine, out string codecs)
        {
            GpuArchProfile p = ProfileFor(vendorId, deviceId, architecture, name);
            string n = NormalizeName(name);
            engine = p.VideoEngine;
            codecs = p.Codecs;
            // Any NVIDIA name with MX and three digits is treated as decode-only.
            if (vendorId == VendorNvidia && System.Text.RegularExpressions.Regex.IsMatch(n, @"\bMX\s*\d{3}\b", System.Text.RegularExpressions.RegexOptions.CultureInvariant))
            {
                engine = "NVIDIA NVDEC (dòng MX không có NVENC)";
                codecs = "Chỉ giải mã phần cứng NVDEC (HEVC 10-bit, AVC H.264, VP9) - dòng MX không có bộ mã hóa NVENC";
            }
            else if (vendorId == VendorNvidia && System.Text.RegularExpressions.Regex.IsMatch(n, @"\bGTX\s*1650\b(?!\s*SUPER)|\bGTX\s*1630\b|\bT(?:400|500|550|600|1000|1200|2000)\b", System.Text.RegularExpressions.RegexOptions.CultureInvariant) && !n.Contains("1650 TI"))
            {
                // The regex lookahead only excludes "1650 SUPER", so the Contains check separately
                // excludes the 1650 Ti.
                engine = "NVIDIA NVENC thế hệ 6 (Volta) / NVDEC thế hệ 4";
                codecs = "NVENC (HEVC, AVC H.264) • NVDEC (HEVC 10-bit, VP9)";
            }
            else if (vendorId == VendorAmd || vendorId == 0x1022u)
            {
                // Only these AMD names are overridden; other AMD GPUs keep the profile texts.
                if (System.Text.RegularExpressions.Regex.IsMatch(n, @"\bRX\s*6[45]00\b|\bRX\s*6500M\b|\bW6[34]00\b", System.Text.RegularExpressions.RegexOptions.CultureInvariant))
                {
                    engine = "AMD Video Core Next (VCN 3.0, Navi 24 - chỉ giải mã)";
                    codecs = "Chỉ giải mã H.264 / HEVC / VP9 - Navi 24 không có bộ mã hóa video phần cứng, không giải mã AV1";
                }
            }
        }
    }
}
