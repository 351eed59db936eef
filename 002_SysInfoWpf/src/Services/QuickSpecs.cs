/*
 * Builds a one-line hardware summary from an already-collected QuickSpecInfo plus a disk list.
 * Format assembles the model, CPU, RAM, internal storage, GPU and display segments in that fixed
 * order and joins them with " | ". Each segment is left out when its source data is missing or
 * zero. The other public helpers normalize raw inventory strings (maker, model, CPU, GPU and panel
 * names) and classify GPUs, resolutions and touch support. Labels come out in Vietnamese or
 * English depending on LanguageManager.IsEnglish at the moment of the call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using SysInfoWpf.Models;

namespace SysInfoWpf.Services
{
    /// <summary>
    /// QuickSpecs: ghép dòng đặc tả ngắn (model, CPU, RAM, ổ cứng, GPU, màn hình).
    /// </summary>
    public static class QuickSpecs
    {
        /// <summary>
        /// Invariant culture keeps decimal points as '.' (for example "4.5 GHz", "15.6\"") whatever
        /// the user's regional settings are.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Dòng specs ngắn, các phần ngăn cách bởi " | ".
        /// </summary>
        public static string Format(QuickSpecInfo q, IEnumerable<DiskDriveInfo> disks,
            bool includeServiceTag = true)
        {
            // A null info object yields an empty line rather than an exception, so callers can
            // pass results straight through.
            if (q == null) return "";
            const string Sep = " | ";
            var parts = new System.Collections.Generic.List<string>();

            if (!string.IsNullOrWhiteSpace(q.ModelName))
                parts.Add(q.ModelName.Trim());
            if (includeServiceTag && !string.IsNullOrWhiteSpace(q.ServiceTag))
                parts.Add("Service Tag: " + q.ServiceTag.Trim());

            if (!string.IsNullOrWhiteSpace(q.Cpu))
            {
                var cpuSeg = new System.Collections.Generic.List<string>();
                // At most one count text is added. Threads are shown only when both counts are
                // positive, and a thread count without a core count is dropped.
                if (q.Cores > 0 && q.Threads > 0) cpuSeg.Add(L($"{q.Cores} nhân / {q.Threads} luồng", $"{q.Cores} cores / {q.Threads} threads"));
                else if (q.Cores > 0) cpuSeg.Add(L($"{q.Cores} nhân", $"{q.Cores} cores"));
                // Turbo values of 0.5 GHz or less are treated as absent. For example, 8 cores, 16
                // threads and 4.5 GHz give "CPU: name (8 cores / 16 threads - Turbo 4.5 GHz)".
                string turbo = q.TurboGhz.HasValue && q.TurboGhz.Value > 0.5
                    ? "Turbo " + q.TurboGhz.Value.ToString("0.0#", Inv) + " GHz" : "";
                // Empty pieces are filtered out before joining, so a missing turbo leaves no stray
                // " - " and an empty result drops the parentheses.
                var joined = string.Join(" - ", new[] { string.Join("", cpuSeg), turbo }.Where(x => x.Length > 0));
                parts.Add("CPU: " + q.Cpu.Trim() + (joined.Length > 0 ? " (" + joined + ")" : ""));
            }
            if (q.RamGB > 0)
            {
                string ram = "RAM: " + q.RamGB.ToString("0.#", Inv) + "GB";
                // A RamType of "Unknown" in any case is suppressed so it never reaches the
                // summary.
                if (!string.IsNullOrWhiteSpace(q.RamType) && !q.RamType.Equals("Unknown", StringComparison.OrdinalIgnoreCase))
                    ram += " " + q.RamType.Trim();
                if (q.RamMts > 0) ram += " " + q.RamMts.ToString(Inv) + " MT/s";
                // Onboard RAM replaces the per-stick breakdown entirely, giving for example "RAM:
                // 16GB LPDDR5 (Onboard)".
                var sticks = q.RamOnboard ? "Onboard" : RamSticksText(q.RamStickBytes);
                if (sticks.Length > 0) ram += " (" + sticks + ")";
                parts.Add(ram);
            }

            // ---- Storage (ổ vật lý) ----
            var diskText = (disks ?? Enumerable.Empty<DiskDriveInfo>())
                .Where(d => d != null && !IsExternal(d)).Select(DiskText).Where(x => x.Length > 0).ToList();
            // USB and adapter-attached drives are excluded earlier, and drives whose DiskText is
            // empty (unknown capacity) disappear here. Several drives are joined with " + ".
            if (diskText.Count > 0)
                parts.Add(L("Ổ cứng: ", "Storage: ") + string.Join(" + ", diskText));

            // ---- GPU (onboard + discrete) ----
            var gpuRows = (q.Gpus ?? new System.Collections.Generic.List<QuickGpu>())
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Name)).ToList();
            // Names are trimmed and de-duplicated case-insensitively per group, so two identical
            // adapters are listed once. The Discrete flag on each row decides the group, not the
            // name.
            var onboardNames = gpuRows.Where(x => !x.Discrete)
                .Select(x => x.Name.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var discreteNames = gpuRows.Where(x => x.Discrete)
                .Select(x => x.Name.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (onboardNames.Count > 0)
                parts.Add(L("Card đồ họa onboard: ", "Integrated graphics: ") + string.Join(" + ", onboardNames));
            if (discreteNames.Count > 0)
                parts.Add(L("Card đồ họa rời: ", "Discrete graphics: ") + string.Join(" + ", discreteNames));

            // ---- Display ----
            var disp = DisplayText(q);
            // DisplayText returns "" when no size, resolution, panel type or high refresh rate is
            // known, and then the whole Display segment is skipped.
            if (disp.Length > 0) parts.Add(L("Màn hình: ", "Display: ") + disp);

            return string.Join(Sep, parts);
        }

        /// <summary>ổ "ngoài" (USB hoặc gắn qua adapter) = không đưa vào specs.</summary>
        private static bool IsExternal(DiskDriveInfo d)
        {
            // Any USB bus type counts as external. Otherwise the drive is external only when its
            // display name contains the literal marker "(qua ".
            if (string.Equals(d.BusType, "USB", StringComparison.OrdinalIgnoreCase)) return true;
            var t = d.DisplayName ?? "";
            return t.IndexOf("(qua ", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Chuỗi ổ kiểu "SSD 512GB M.2 PCIe Gen3 NVMe" / "HDD 1TB SATA 2.5"".
        /// - NVMe luôn coi là SSD.
        /// - NVMe: "M.2" nếu FormFactor bắt đầu bằng M.2, rồi "PCIe GenX NVMe" (hoặc "PCIe NVMe").
        /// - SATA: "M.2"/"mSATA", "SATA", "2.5"" theo FormFactor.
        /// </summary>
        public static string DiskText(DiskDriveInfo d)
        {
            // The disk is dropped whenever the formatted capacity is empty. Spaces are removed so
            // a value like "512 GB" reads "512GB".
            if (d == null) return "";
            var cap = DiskViewModel.FormatNominalCapacity(d.CapacityBytes).Replace(" ", "");
            if (cap.Length == 0) return "";

            bool nvme = d.InterfaceKind == DiskInterfaceKind.NVMe;
            // NVMe always reports SSD. Other buses use MediaType only when it is exactly SSD or
            // HDD, otherwise no media word is emitted.
            string media = nvme ? "SSD"
                : string.Equals(d.MediaType, "SSD", StringComparison.OrdinalIgnoreCase) ? "SSD"
                : string.Equals(d.MediaType, "HDD", StringComparison.OrdinalIgnoreCase) ? "HDD"
                : "";
            string ff = d.FormFactor ?? "";

            var bits = new System.Collections.Generic.List<string>();
            if (media.Length > 0) bits.Add(media);
            bits.Add(cap);

            if (nvme)
            {
                if (ff.StartsWith("M.2", StringComparison.OrdinalIgnoreCase)) bits.Add("M.2");
                // The maximum PCIe generation is preferred over the current link generation. A
                // missing or non-positive value gives the generic "PCIe NVMe".
                int? pc = d.PcieMaxGen ?? d.PcieCurrentGen;
                bits.Add((pc.HasValue && pc.Value > 0) ? "PCIe Gen" + pc.Value.ToString(Inv) + " NVMe" : "PCIe NVMe");
            }
            else if (d.InterfaceKind == DiskInterfaceKind.SATA)
            {
                if (ff.StartsWith("M.2", StringComparison.OrdinalIgnoreCase)) bits.Add("M.2");
                else if (ff.Equals("mSATA", StringComparison.OrdinalIgnoreCase)) bits.Add("mSATA");
                bits.Add("SATA");
                // This check is ordinal while the M.2 and mSATA checks ignore case. Drives on any
                // other interface get only media and capacity.
                if (ff.StartsWith("2.5", StringComparison.Ordinal)) bits.Add("2.5\"");
            }
            return string.Join(" ", bits);
        }

        /// <summary>
        /// Chuỗi panel kiểu "16.0" FHD IPS 1920x1080 144Hz TOUCH".
        /// </summary>
        public static string DisplayText(QuickSpecInfo q)
        {
            var bits = new System.Collections.Generic.List<string>();
            if (q.PanelInches > 0) bits.Add(q.PanelInches.ToString("0.0", Inv) + "\"");
            string sales = SalesResolution(q.ResW, q.ResH);
            // SalesResolution falls back to "WxH", which starts with a digit, so only named tiers
            // like "FHD" are added here. The numeric size is appended separately below.
            if (sales.Length > 0 && !char.IsDigit(sales[0])) bits.Add(sales); // dán QHD/FHD/4K ngay
            string pt = NormalizePanelType(q.PanelType);
            bool hasRes = q.ResW > 0 && q.ResH > 0;
            if (pt.Length > 0) bits.Add(q.PanelTypeGuess ? pt + L(" (phỏng đoán)", " (estimated)") : pt);
            // The larger dimension is always printed first, so a rotated 1080x1920 panel shows
            // "1920x1080".
            if (hasRes)
                bits.Add(Math.Max(q.ResW, q.ResH).ToString(Inv) + "x" + Math.Min(q.ResW, q.ResH).ToString(Inv));
            // Rates up to 61 Hz are hidden, so ordinary 60 Hz panels add nothing and 144 shows
            // "144Hz".
            if (q.RefreshHz > 61) bits.Add(q.RefreshHz.ToString(Inv) + "Hz");
            if (bits.Count == 0) return "";
            // TOUCH is appended only after the emptiness check, so touch support alone never
            // creates a Display segment.
            if (q.Touch) bits.Add("TOUCH");
            return string.Join(" ", bits);
        }

        /// <summary>Chuẩn hoá loại panel: OLED / WVA / IPS / AHVA... (IPS) / TN / VA; còn lại giữ tối đa 20 ký tự.</summary>
        public static string NormalizePanelType(string t)
        {
            if (string.IsNullOrWhiteSpace(t)) return "";
            var u = t.Trim().ToUpperInvariant();
            // Checks run in priority order. OLED is a plain substring test, so "AMOLED" also maps
            // to OLED, and WVA is tested before IPS.
            if (u.Contains("OLED")) return "OLED";
            if (Regex.IsMatch(u, @"\bWVA\b")) return "WVA";
            if (Regex.IsMatch(u, @"\bIPS\b")) return "IPS";
            // IPS-family technology names keep their own label with " (IPS)" added, for example
            // "AHVA (IPS)".
            if (Regex.IsMatch(u, @"\b(AHVA|ADS|PLS|AAS|FFS)\b")) return Regex.Match(u, @"\b(AHVA|ADS|PLS|AAS|FFS)\b").Value + " (IPS)";
            if (Regex.IsMatch(u, @"\bTN\b")) return "TN";
            if (Regex.IsMatch(u, @"\b(MVA|PVA|VA)\b")) return "VA";
            // Unrecognized types keep their original casing and are cut to 20 characters after
            // trimming.
            if (t.Trim().Length <= 20) return t.Trim();
            return t.Trim().Substring(0, 20).Trim();
        }

        // ================================ RAM info ================================

        /// <summary>«2 x 16GB + 2 x 4GB» (thanh to trước), "" nếu không có thanh nào lớn hơn 0.</summary>
        public static string RamSticksText(IEnumerable<long> sticks)
        {
            // Each positive byte count is rounded to whole GiB, and sticks that round to 0 are
            // dropped. Three sticks of 16, 16 and 4 GiB become "2 x 16GB + 1 x 4GB", with the
            // largest size first.
            var gb = (sticks ?? Enumerable.Empty<long>()).Where(b => b > 0).Select(b => Math.Round(b / 1_073_741_824d)).Where(g => g > 0).ToList();
            if (gb.Count == 0) return "";
            return string.Join(" + ", gb.GroupBy(g => g).OrderByDescending(g => g.Key).Select(g => g.Count().ToString(Inv) + " x " + g.Key.ToString("0", Inv) + "GB"));
        }

        // ================================ GPU ================================

        /// <summary>GPU rời theo tên (NVIDIA/GeForce/Quadro/Tesla/RX/Pro/Arc) — không phụ thuộc cờ AdapterRAM.</summary>
        public static bool IsDiscreteGpu(string name)
        {
            string n = name ?? "";
            // NVIDIA-family words win outright, so a name containing any of them is always
            // discrete.
            if (Regex.IsMatch(n, @"(?i)\b(NVIDIA|GeForce|Quadro|Tesla|RTX|GTX|TITAN)\b")) return true;
            // Excluded before the Radeon RX rule, which would otherwise classify "Radeon RX Vega 8
            // Graphics" as discrete.
            if (Regex.IsMatch(n, @"(?i)\bRX\s+Vega\s*\d{1,2}\s+Graphics\b")) return false; // RX Vega xx Graphics = iGPU đi kèm Ryzen
            if (Regex.IsMatch(n, @"(?i)Radeon\s*(\(TM\)\s*)?(RX|Pro|R[5-9]\b|HD\s*\d)|FirePro")) return true;
            // Requires a letter A or B followed by three digits somewhere after "Arc", so "Intel
            // Arc Graphics" falls through to false.
            if (Regex.IsMatch(n, @"(?i)\bArc\b.*\b[AB]\d{3}")) return true;  // "Arc A770M" (Arc iGPU: "Arc Graphics")
            return false;
        }

        /// <summary>
        /// Tên bán hàng của độ phân giải (máy xoay dọc thì đổi chiều):
        /// HD, HD+, FHD, FHD+, 2K, QHD, QHD+, 3K, 3.5K, 4K UHD, 4K UHD+; không khớp -> "WxH".
        /// </summary>
        public static string SalesResolution(int w, int h)
        {
            // Non-positive dimensions give "". Portrait input is swapped first, so 1200x1920 is
            // looked up as 1920x1200 ("FHD+").
            if (w <= 0 || h <= 0) return "";
            if (w < h) { int t = w; w = h; h = t; }
            // The pair is packed into one number, width times 10000 plus height, so 1920x1080
            // becomes 19201080. This stays unambiguous while the height is below 10000.
            switch ((long)w * 10000 + h)
            {
                case 1280 * 10000 + 720:
                case 1366 * 10000 + 768:
                    return "HD";
                case 1600 * 10000 + 900:
                    return "HD+";
                case 1920 * 10000 + 1080:
                    return "FHD";
                case 1920 * 10000 + 1200:
                    return "FHD+";
                case 2160 * 10000 + 1440:
                case 2256 * 10000 + 1504:
                    return "2K";
                case 2560 * 10000 + 1440:
                    return "QHD";
                case 2560 * 10000 + 1600:
                    return "QHD+";
                case 2880 * 10000 + 1620:
                case 2880 * 10000 + 1800:
                    return "3K";
                case 3000 * 10000 + 2000:
                    return "3K";
                case 3200 * 10000 + 1800:
                    return "QHD+ (3200x1800)";
                case 3456 * 10000 + 2160:
                    return "3.5K";
                case 3840 * 10000 + 2160:
                    return "4K UHD";
                case 3840 * 10000 + 2400:
                    return "4K UHD+";
                default:
                    return w.ToString(Inv) + "x" + h.ToString(Inv);
            }
        }

        /// <summary>
        /// Win32 call used only by DetectTouch and MaxTouchPoints.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetSystemMetrics")]
        private static extern int GetSystemMetrics(int index);

        /// <summary>Tên máy = hãng + model (bỏ chuỗi placeholder OEM, không lặp tên hãng).</summary>
        public static string ModelName(string manufacturer, string model, string productVersion)
        {
            // Placeholder OEM strings are blanked on maker, model and version, so fillers never
            // appear in the name.
            string mfr = NormalizeMaker(manufacturer);
            string mdl = (model ?? "").Trim();
            string ver = (productVersion ?? "").Trim();
            if (RxJunk.IsMatch(mdl)) mdl = "";
            if (RxJunk.IsMatch(ver)) ver = "";

            // Lenovo Model = mã nội bộ "VBCNH" -> lấy Version ("ThinkPad X1 Carbon Gen 12").
            if (mfr.Equals("Lenovo", StringComparison.OrdinalIgnoreCase) && ver.Length > 0 &&
                (Regex.IsMatch(mdl, @"^[0-9A-Z]{4,10}$") || mdl.Length == 0))
            {
                // Lenovo reports an internal code of 4–10 uppercase letters or digits as Model.
                // When Version is present, it replaces that code or an empty model.
                mdl = ver;
            }
            else if (mdl.Length == 0 && ver.Length > 0 && Regex.IsMatch(ver, @"[A-Za-z]{3,}"))
            {
                // Another maker's Version is used only when the model is empty and the version has
                // three letters in a row, which rejects purely numeric versions.
                mdl = ver; // board/laptop không có Model -> dùng Version nếu nhìn giống tên
            }

            if (mdl.Length == 0) return mfr;
            // The maker is not prefixed when it already appears in the model, so "Dell Inc." with
            // "Dell Latitude 5440" gives "Dell Latitude 5440" and not "Dell Dell …". Without a
            // maker, the model stands alone.
            if (mfr.Length == 0 || mdl.IndexOf(mfr, StringComparison.OrdinalIgnoreCase) >= 0) return mdl;
            if (mfr == "HP" && mdl.StartsWith("HP", StringComparison.OrdinalIgnoreCase)) return mdl; // "HP OMEN..."
            return mfr + " " + mdl;
        }

        /// <summary>Bỏ hậu tố công ty & gọi chuẩn tên hãng (case-insensitive), đủ hãng phổ biến.</summary>
        public static string NormalizeMaker(string manufacturer)
        {
            string m = (manufacturer ?? "").Trim();
            // Empty or placeholder makers give "", and ModelName then returns only the model.
            if (m.Length == 0 || RxJunk.IsMatch(m)) return "";
            string up = m.ToUpperInvariant();
            // Prefix tests run on the uppercased name. "LG" requires a following space and MSI
            // matches only "MICRO-STAR…" or exactly "MSI".
            if (up.StartsWith("DELL")) return "Dell";
            if (up.StartsWith("LENOVO")) return "Lenovo";
            if (up.StartsWith("ASUS")) return "ASUS";
            if (up.StartsWith("HP") || up.StartsWith("HEWLETT")) return "HP";
            if (up.StartsWith("MICRO-STAR") || up == "MSI") return "MSI";
            if (up.StartsWith("ACER")) return "Acer";
            if (up.StartsWith("SAMSUNG")) return "Samsung";
            if (up.StartsWith("MICROSOFT")) return "Microsoft";
            if (up.StartsWith("APPLE")) return "Apple";
            if (up.StartsWith("GIGABYTE")) return "Gigabyte";
            if (up.StartsWith("RAZER")) return "Razer";
            if (up.StartsWith("TOSHIBA") || up.StartsWith("DYNABOOK")) return up.StartsWith("DYNABOOK") ? "Dynabook" : "Toshiba";
            if (up.StartsWith("LG ")) return "LG";
            if (up.StartsWith("HUAWEI")) return "Huawei";
            if (up.StartsWith("XIAOMI")) return "Xiaomi";
            if (up.StartsWith("FUJITSU")) return "Fujitsu";
            if (up.StartsWith("PANASONIC")) return "Panasonic";
            // mặc định: cắt hậu tố công ty, giữ nguyên phần tên thương hiệu đầu
            return RxMfr.Replace(m, "").Trim().TrimEnd(',', '.').Trim();
        }

        /// <summary>"Intel(R) Core(TM) i7-13700HX @ 2.3GHz" -> "i7-13700HX"; "AMD Ryzen 7 7735HS" -> "Ryzen 7 7735HS".</summary>
        public static string ShortCpu(string name)
        {
            string n = (name ?? "").Trim();
            if (n.Length == 0) return "";
            // Trademark marks go first so "Core(TM) i7" becomes "Core i7", which the vendor and
            // Core patterns below rely on.
            n = Regex.Replace(n, @"\((R|TM|tm|r)\)|®|™", "");
            n = Regex.Replace(n, @"(?i)\s*@\s*[\d.]+\s*GHz.*$", "");
            n = Regex.Replace(n, @"(?i)\b(\d+(st|nd|rd|th)\s+Gen(eration)?)\b", ""); // Intel "11th Gen"
            n = Regex.Replace(n, @"(?i)\s+(with|w/)\s+Radeon.*$", "");           // AMD "with Radeon Graphics"
            // Runs before the generic word removal on the next line. "AMD Ryzen 9 5900X 12-Core
            // Processor" therefore loses the whole " 12-Core Processor" instead of leaving
            // "12-Core".
            n = Regex.Replace(n, @"(?i)\s+\d+-Core\s+Processor$", "");            // "16-Core Processor" cuối chuỗi
            n = Regex.Replace(n, @"(?i)\b(CPU|Processor|Mobile)\b", "");
            n = Regex.Replace(n, @"(?i)^\s*(Intel|AMD)\s+", "");
            n = Regex.Replace(n, @"\s{2,}", " ").Trim();
            // "Core i7-13700HX" -> "i7-13700HX".
            var c2 = Regex.Match(n, @"(?i)^Core\s+(i[3579]-\S+)$");
            if (c2.Success) return c2.Groups[1].Value;
            return n;
        }

        /// <summary>GPU ảo / remote / virtual (Parsec, Citrix, Hyper-V, TeamViewer...).</summary>
        public static bool IsVirtualGpu(string name)
            => Regex.IsMatch(name ?? "", @"(?i)Basic (Display|Render)|Remote Display|Virtual|VMware|VirtualBox|Parsec|Hyper-V|Citrix|TeamViewer|Meta Virtual|DisplayLink|Spacedesk|Idd");

        /// <summary>Bỏ ™® rườm rà và khoảng trắng thừa trong tên GPU.</summary>
        public static string CleanGpu(string name)
            => Regex.Replace(Regex.Replace(name ?? "", @"\((R|TM|tm|r)\)|®|™", ""), @"\s{2,}", " ").Trim();

        // ================================ TOUCH ================================

        /// <summary>Probe qua Win32 GetSystemMetrics(SM_DIGITIZER).</summary>
        public static bool DetectTouch()
        {
            // A failing native call (for example user32 not available) is reported as no touch
            // rather than thrown.
            try
            {
                int flags = GetSystemMetrics(SM_DIGITIZER);
                // All three conditions are needed: at least one touch point, an integrated or
                // external digitizer bit (0x0003 is both NID_INTEGRATED_TOUCH and
                // NID_EXTERNAL_TOUCH), and the ready bit.
                return GetSystemMetrics(SM_MAXIMUMTOUCHES) > 0 && (flags & 0x0003) != 0 && (flags & NID_READY) != 0;
            }
            catch (Exception) { return false; }
        }

        public static int MaxTouchPoints()
        {
            // Negative results are clamped to 0, and a failed call also gives 0.
            try { return Math.Max(0, GetSystemMetrics(SM_MAXIMUMTOUCHES)); } catch (Exception) { return 0; }
        }

        private const int SM_DIGITIZER = 94;
        private const int SM_MAXIMUMTOUCHES = 95;
        private const int NID_INTEGRATED_TOUCH = 0x00000001;
        private const int NID_EXTERNAL_TOUCH = 0x00000002;
        private const int NID_READY = 0x00000080;

        /// <summary>
        /// Chooses the Vietnamese text unless English is active. It is evaluated on every call, so
        /// a language switch affects the next Format.
        /// </summary>
        private static string L(string vi, string en) => !LanguageManager.IsEnglish ? vi : en;

        // Hậu tố công ty thừa ("Inc", "Corporation", "Ltd"...).
        private static readonly Regex RxMfr = new Regex(
            @"(?i)\b(Inc\.?|Corporation|Corp\.?|Co\.?,?\s*Ltd\.?|Ltd\.?|Computer\s+Inc\.?|COMPUTER\s+INC\.?|International|Technology|Technologies|GmbH)\b",
            RegexOptions.CultureInvariant);

        // Chuỗi placeholder mặc định của OEM.
        private static readonly Regex RxJunk = new Regex(
            @"(?i)O\.E\.M|Default\s*string|To be filled|System Product Name|System Version|Not\s*(Specified|Applicable)|^None$|^N/A$|^\s*$",
            RegexOptions.CultureInvariant);
    }
}
