/*
 * Builds the bilingual help tooltip for one CPU info row. A catalog key is derived from the row's
 * field, and catalog text supplies the title and explanations. The row's value is cleaned and
 * turned into a plain-language interpretation, and the row's source string is mapped to a
 * provenance tag and label. The language is read from LanguageManager on every call, so each text
 * pair picks Vietnamese or English at the moment Build runs. The only shared state is the
 * processor name, which is read from the registry and cached for spec-search links.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using SysInfoWpf.Models;

namespace SysInfoWpf.Services
{
    public static class CpuHelpText
    {
        /// <summary>
        /// Cached processor name for spec searches. Null means it has not been read yet, while an
        /// empty string means it was read and nothing was found. Once this field is set, later
        /// calls reuse it without touching the registry.
        /// </summary>
        private static string _lookupName;

        private static bool En
        {
            get { return LanguageManager.IsEnglish; }
        }

        /// <summary>
        /// Picks the Vietnamese or English member of a pair using the current language. Both
        /// strings must be supplied because the choice is made at call time.
        /// </summary>
        private static string L(string vi, string en)
        {
            return En ? en : vi;
        }

        /// <summary>
        /// Maps a row field to its key in the CPU section of the catalog and strips the 'cpu.'
        /// prefix, so 'cpu.clock' becomes 'clock'. It returns null when the catalog has no key or
        /// the key belongs to another section, and that null is what makes Has and Build reject the
        /// field.
        /// </summary>
        private static string KeyOf(string field)
        {
            string s = HelpCatalog.KeyFor("cpu", field);
            if (s == null || !s.StartsWith("cpu.", StringComparison.Ordinal)) return null;
            return s.Substring(4);
        }

        /// <summary>
        /// True when a CPU catalog key exists for the field, so callers can test for help before
        /// building a tip.
        /// </summary>
        public static bool Has(string field)
        {
            return KeyOf(field) != null;
        }

        /// <summary>
        /// Returns null for a null row, an unknown field or any exception. Otherwise it fills the
        /// tip in this order: catalog text, cleaned value and its meaning, provenance, icon,
        /// verdict, evaluator enrichment, then the lookup link.
        /// </summary>
        public static ValrolioTip Build(InfoRow row)
        {
            if (row == null) return null;
            try
            {
                string fieldName = row.Field;
                string key = KeyOf(fieldName);
                if (key == null) return null;

                string title;
                string abbr;
                string tech;
                string plain;
                Content(key, fieldName, out title, out abbr, out tech, out plain);

                string val = CleanValue(row.Value);
                // Meaning is only computed for a non-empty cleaned value. Blank rows therefore get
                // no interpretation, and the verdict merge below is skipped.
                string meaning = val.Length > 0 ? Meaning(key, fieldName, val) : string.Empty;

                // The tag is computed from the raw source and raw value, not the cleaned value,
                // because SourceTag inspects value text such as 'CPUID' for the max-clock row.
                string tag = SourceTag(key, fieldName, row.Source, row.Value);
                string src = tag.Length > 0 ? SourceText(tag, row.Source) : string.Empty;
                // SourceCode folds the tag into one of the LIVE, OS or REF codes that
                // ValrolioSource.Label expects. An unknown tag gives an empty code.
                string provLabel = ValrolioSource.Label(SourceCode(tag));

                var tip = new ValrolioTip();
                // The first layout puts the meaning in its own section and leaves the
                // plain-language slot empty.
                tip.Set(title, abbr,
                    L("Ý NGHĨA KỸ THUẬT & TÁC DỤNG THỰC TẾ", "TECHNICAL MEANING & REAL-WORLD ROLE"), tech,
                    L("Con số trên máy:", "On your PC:"), val,
                    L("Ý NGHĨA VỚI MÁY BẠN", "WHAT IT MEANS FOR YOUR PC"), meaning,
                    string.Empty, string.Empty,
                    L("MINH BẠCH NGUỒN GỐC", "DATA PROVENANCE"), provLabel, src);

                tip.SetIcon(ValrolioIcons.For(key));
                // The verdict is judged on the raw value and field, using the full 'cpu.'-prefixed
                // key.
                HelpVerdict verdict = HelpCatalog.Judge("cpu." + key, row.Value, row.Field);
                // When both a verdict and a meaning exist, the meaning becomes the verdict's text
                // in both languages. The tip is then rebuilt with an empty meaning section and the
                // plain-language analogy in that slot, so the meaning is not shown twice.
                if (verdict != null && meaning.Length > 0)
                {
                    // Gộp chẩn đoán vào cột "Ý nghĩa" để không dư khung (Apple-clean).
                    verdict = new HelpVerdict(verdict.Level, verdict.Label.Vi, verdict.Label.En, meaning, meaning);
                    tip.Set(title, abbr,
                        L("Ý NGHĨA KỸ THUẬT & TÁC DỤNG THỰC TẾ", "TECHNICAL MEANING & REAL-WORLD ROLE"), tech,
                        L("Con số trên máy:", "On your PC:"), val,
                        L("Ý NGHĨA VỚI MÁY BẠN", "WHAT IT MEANS FOR YOUR PC"), string.Empty,
                        L("GIẢI THÍCH DỄ HIỂU (VÍ VON ĐỜI THƯỜNG)", "PLAIN-LANGUAGE EXPLANATION (EVERYDAY ANALOGY)"), plain,
                        L("MINH BẠCH NGUỒN GỐC", "DATA PROVENANCE"), provLabel, src);
                }
                tip.SetVerdict(HelpCatalog.Ui("value", En), verdict, En);
                // Enrichment receives the cleaned value, and the title is used in place of the
                // field name when the field name is null.
                HelpEvaluator.Enrich(tip, "cpu." + key, fieldName ?? title, val, En);
                // A row's own lookup URL takes priority. Otherwise a CPU spec search is built from
                // the cached registry processor name.
                tip.SetLookup(row.HasGoogleLookup ? row.GoogleUrl : SpecSearch.Cpu(LookupName()), HelpCatalog.Ui("lookup", En));
                return tip;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Turns a cleaned value into a one-sentence interpretation, chosen by catalog key and
        /// field prefix. It returns empty for unknown keys, unparsable numbers and zero or negative
        /// values, which Build treats as having no meaning.
        /// </summary>
        private static string Meaning(string key, string field, string value)
        {
            switch (key)
            {
                case "cores":
                {
                    // FirstInt takes the first run of digits, so '8 / 16' gives 8. The
                    // hyper-threading field is handled before the n check because its value is
                    // yes/no text, not a count.
                    int n = FirstInt(value);
                    if (field.StartsWith("Siêu phân luồng", StringComparison.Ordinal))
                        return value.StartsWith("Có", StringComparison.Ordinal)
                            ? L("Mỗi nhân chạy được 2 luồng, giúp đa nhiệm và render nhanh hơn ở các tác vụ chia nhỏ được.", "Each core runs 2 threads, helping multitasking and rendering of work that can be split up.")
                            : L("Mỗi nhân chạy 1 luồng: mát và tiết kiệm điện; với đa nhiệm rất nặng, chip có siêu phân luồng xử lý được nhiều việc song song hơn.", "Each core runs 1 thread: cool and power-efficient; for very heavy multitasking, chips with Hyper-Threading run more work in parallel.");
                    if (n <= 0) return string.Empty;
                    // A field that mentions threads counts logical threads, so every tier limit
                    // doubles. For example, 8 threads is mainstream (8 <= 8), while 8 cores is the
                    // good tier (8 > 4 and 8 <= 8).
                    bool ht = field.IndexOf("luồng", StringComparison.OrdinalIgnoreCase) >= 0; // có tính luồng logic
                    // P-core and E-core counts get fixed messages whatever the number is, provided
                    // it is positive.
                    if (field.StartsWith("Số P-core", StringComparison.Ordinal))
                        return L("Đây là các nhân mạnh nhất, quyết định tốc độ game và ứng dụng đơn nhân.", "These are the strongest cores and decide game and single-thread app speed.");
                    if (field.StartsWith("Số E-core", StringComparison.Ordinal))
                        return L("Các nhân tiết kiệm điện gánh việc nền (chat, trình duyệt, cập nhật) để P-core rảnh tay cho việc chính.", "The efficiency cores carry background work (chat, browser, updates) so the P-cores are free for the main job.");
                    if (n <= (ht ? 4 : 2)) // 2 nhân / 4 luồng
                        return L("Mức cơ bản: đủ cho văn phòng nhẹ, xem phim, học online; đa nhiệm nặng cần thêm thời gian.", "Entry level: enough for light office work, movies and online classes; heavy multitasking takes a bit longer.");
                    if (n <= (ht ? 8 : 4)) // 4 nhân / 8 luồng
                        return L("Mức phổ thông: văn phòng, học tập, đa nhiệm vừa phải và chơi game nhẹ khá thoải mái.", "Mainstream level: office, study, moderate multitasking and light gaming are comfortable.");
                    if (n <= (ht ? 16 : 8)) // 8 nhân / 16 luồng
                        return L("Mức khá - tốt: đa nhiệm mượt, chơi game, dựng video cơ bản và chạy 1 - 2 máy ảo.", "Good level: smooth multitasking, gaming, basic video editing and 1 - 2 virtual machines.");
                    if (n <= (ht ? 24 : 12)) // 12 nhân / 24 luồng
                        return L("Mức cao: dựng video, render 3D, biên dịch code và nhiều máy ảo đều nhanh.", "High level: video editing, 3D rendering, code compiling and many virtual machines are all fast.");
                    // Reached above 24 threads, or above 12 cores when the field does not count
                    // threads.
                    return L("Mức rất cao (workstation): dành cho render, mô phỏng và máy ảo quy mô lớn.", "Very high (workstation) level: built for rendering, simulation and large-scale virtual machines.");
                }

                case "clock":
                {
                    // ParseMhz normalizes to MHz, so '4.7 GHz' gives 4700 and lands in the
                    // high-Turbo tier (>= 4000 and < 5000).
                    double mhz = ParseMhz(value);
                    if (mhz <= 0) return string.Empty;
                    // Only fields naming Turbo or a maximum are graded by speed. Any other clock
                    // field, except the reference bus checked next, is described as the base
                    // clock.
                    bool turbo = field.IndexOf("Turbo", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                 field.IndexOf("tối đa", StringComparison.Ordinal) >= 0;
                    if (field.StartsWith("Bus tham chiếu", StringComparison.Ordinal))
                        return L("Xung nền để CPU nhân lên ra xung thật (xung = hệ số × BCLK); gần như luôn là 100 MHz.", "The base clock the CPU multiplies into its real clock (clock = multiplier × BCLK); almost always 100 MHz.");
                    if (!turbo)
                        return L("Xung nền đảm bảo ổn định khi tải kéo dài; đây không phải tốc độ tối đa của chip.", "The guaranteed clock under sustained load; it is not the chip's top speed.");
                    if (mhz >= 5000.0)
                        return L("Turbo rất cao: ứng dụng đơn nhân và game phản hồi cực nhanh (khi tản nhiệt đủ tốt).", "Very high Turbo: single-thread apps and games respond extremely fast (with good enough cooling).");
                    if (mhz >= 4000.0)
                        return L("Turbo cao: thao tác hằng ngày và game nhanh, mượt.", "High Turbo: daily tasks and games feel fast and smooth.");
                    if (mhz >= 3000.0)
                        return L("Turbo trung bình: đủ cho công việc thường ngày, chơi game nhẹ.", "Medium Turbo: enough for everyday work and light gaming.");
                    return L("Turbo thiên về tiết kiệm điện: mát, pin bền; tác vụ nặng cần thêm thời gian.", "Turbo tuned for efficiency: cool with long battery life; heavy tasks take a bit longer.");
                }

                case "cache":
                {
                    // ParseMb converts to MB, so '512 KB' becomes 0.5 and '36 MB' stays 36. Only
                    // L3 is graded by size, at the 24 MB and 8 MB thresholds.
                    double mb = ParseMb(value);
                    if (mb <= 0) return string.Empty;
                    if (field.StartsWith("Cache L3", StringComparison.Ordinal))
                    {
                        if (mb >= 24) return L("L3 lớn: giảm mạnh độ trễ khi chơi game và xử lý dữ liệu lớn.", "Large L3: sharply lowers latency in games and big-data work.");
                        if (mb >= 8) return L("L3 mức phổ thông, đủ cho game và đa nhiệm thường ngày.", "Mainstream L3, enough for games and everyday multitasking.");
                        return L("L3 nhỏ: tiết kiệm diện tích và điện, đủ cho tác vụ cơ bản.", "Small L3: saves die area and power, enough for basic tasks.");
                    }
                    if (field.StartsWith("Cache L2", StringComparison.Ordinal))
                        return L("L2 lớn giúp mỗi nhân ít phải chờ dữ liệu từ L3 / RAM, tăng hiệu năng đơn nhân.", "A large L2 means each core waits less for data from L3 / RAM, raising single-thread performance.");
                    // Any cache field that starts with neither L3 nor L2 falls through to the L1
                    // text.
                    return L("L1 là tầng nhanh nhất, nằm sát từng nhân; dung lượng nhỏ là bình thường.", "L1 is the fastest tier, right next to each core; a small size is normal.");
                }

                // Only the virtualization and SLAT fields are interpreted. Virtualization counts
                // as on when the value contains 'bật' (case-insensitive), and SLAT counts as
                // present when the value starts with 'Có'.
                case "isa":
                    if (field.StartsWith("Ảo hóa", StringComparison.Ordinal))
                        return value.IndexOf("bật", StringComparison.OrdinalIgnoreCase) >= 0
                            ? L("Ảo hóa đang bật: chạy được máy ảo, giả lập Android (WSA / BlueStacks), WSL2, Docker.", "Virtualization is on: virtual machines, Android emulators (WSA / BlueStacks), WSL2 and Docker can run.")
                            : L("Ảo hóa đang tắt hoặc không có: nếu cần máy ảo / giả lập Android, hãy bật VT-x / SVM trong BIOS.", "Virtualization is off or missing: if you need virtual machines / Android emulators, enable VT-x / SVM in the BIOS.");
                    if (field.StartsWith("SLAT", StringComparison.Ordinal))
                        return value.StartsWith("Có", StringComparison.Ordinal)
                            ? L("Có SLAT: máy ảo và Hyper-V chạy nhanh hơn, là yêu cầu của Windows 11 / WSL2.", "SLAT present: virtual machines and Hyper-V run faster; it is a requirement for Windows 11 / WSL2.")
                            : L("Không có SLAT: một số tính năng ảo hóa của Windows sẽ không dùng được.", "No SLAT: some Windows virtualization features will not be usable.");
                    return string.Empty;

                case "tjmax":
                {
                    // The first integer is placed in the message as the throttle temperature, so
                    // '100 °C' gives 100.
                    int c = FirstInt(value);
                    if (c <= 0) return string.Empty;
                    return L("CPU sẽ tự giảm xung khi lõi chạm khoảng " + c + " °C; giữ nhiệt thấp hơn mức này thì hiệu năng ổn định hơn.", "The CPU lowers its clock when the core nears about " + c + " °C; keeping it cooler than this keeps performance stable.");
                }

                case "power":
                {
                    // Wattage tiers are: up to 15 W is low-power, 16 to 35 W is balanced, and
                    // above 35 W is high-performance. For example, '28 W' is balanced.
                    int w = FirstInt(value);
                    if (w <= 0) return string.Empty;
                    if (w <= 15) return L("Mức tiết kiệm điện: máy mỏng nhẹ, pin bền, ít nóng nhưng hiệu năng kéo dài hạn chế.", "Low-power level: thin-and-light, long battery life and cool, but sustained performance is limited.");
                    if (w <= 35) return L("Mức cân bằng: đủ cho làm việc và game vừa phải, cần quạt tản nhiệt khá.", "Balanced level: enough for work and moderate gaming, needs a decent cooling fan.");
                    return L("Mức hiệu năng cao: mạnh khi chạy nặng nhưng nóng, tốn pin và cần tản nhiệt tốt.", "High-performance level: strong under heavy load but hot, battery-hungry and in need of good cooling.");
                }

                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Reads the brand string of the first processor entry in the registry, trims it and caches
        /// it. A missing key, a missing or non-string value, or any exception caches an empty
        /// string, so a failed read is not retried.
        /// </summary>
        internal static string LookupName()
        {
            if (_lookupName != null) return _lookupName;
            string name = string.Empty;
            try
            {
                using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
                {
                    name = ((k != null) ? (k.GetValue("ProcessorNameString") as string) : (null)) ?? string.Empty;
                    name = name.Trim();
                }
            }
            catch (Exception) { name = string.Empty; }
            _lookupName = name;
            return name;
        }

        /// <summary>
        /// Collapses each run of two or more whitespace characters into two spaces and caps the
        /// result at 160 characters. Longer text keeps its first 157 characters and gains '...',
        /// which makes exactly 160.
        /// </summary>
        private static string CleanValue(string v)
        {
            if (string.IsNullOrWhiteSpace(v)) return string.Empty;
            string one = Regex.Replace(v.Trim(), @"\s{2,}", "  ");
            return one.Length > 160 ? one.Substring(0, 157) + "..." : one;
        }

        /// <summary>
        /// Falls back to the 'cpu.cpuid' entry when the key has no entry of its own. Only when both
        /// are missing does the title become the raw field name, with the other texts left empty.
        /// </summary>
        private static void Content(string key, string field, out string title, out string abbr, out string tech, out string plain)
        {
            HelpEntry entry = HelpCatalog.Get("cpu." + key) ?? HelpCatalog.Get("cpu.cpuid");
            bool en = En;
            title = (entry != null) ? entry.Title.Get(en) : field;
            abbr = (entry != null) ? entry.Abbr : string.Empty;
            tech = (entry != null) ? entry.Tech.Get(en) : string.Empty;
            plain = (entry != null) ? entry.Plain.Get(en) : string.Empty;
        }

        /// <summary>
        /// Decides provenance by priority. Keywords in the source string win (checked
        /// case-insensitively); then identity fields are DERIVED and the reference bus is LIVE. The
        /// max-clock field is decided by its value text, power defaults to REF, tjmax to LIVE, and
        /// everything else to OS.
        /// </summary>
        private static string SourceTag(string key, string field, string src, string value)
        {
            string s = src ?? string.Empty;
            if (s.IndexOf("CSDL", StringComparison.OrdinalIgnoreCase) >= 0 ||
                s.IndexOf("Intel ARK", StringComparison.OrdinalIgnoreCase) >= 0 ||
                s.IndexOf("Product Spec", StringComparison.OrdinalIgnoreCase) >= 0) return "[REF]";
            if (s.IndexOf("CPUID leaf", StringComparison.OrdinalIgnoreCase) >= 0 ||
                s.IndexOf("MSR", StringComparison.OrdinalIgnoreCase) >= 0 ||
                s.IndexOf("LibreHardwareMonitor", StringComparison.OrdinalIgnoreCase) >= 0 ||
                s.IndexOf("LHM", StringComparison.OrdinalIgnoreCase) >= 0) return "[LIVE]";
            if (s.IndexOf("powrprof", StringComparison.OrdinalIgnoreCase) >= 0 ||
                s.IndexOf("CallNtPower", StringComparison.OrdinalIgnoreCase) >= 0) return "[OS]";
            bool identity = field.StartsWith("Dòng / Thế hệ", StringComparison.Ordinal) ||
                field.StartsWith("Vi kiến trúc", StringComparison.Ordinal) ||
                field.StartsWith("Family", StringComparison.Ordinal) ||
                field.StartsWith("Model", StringComparison.Ordinal) ||
                field.StartsWith("Stepping", StringComparison.Ordinal);
            if (identity) return "[DERIVED]"; // derived from CPUID, never "OS"
            if (field.StartsWith("Bus tham chiếu", StringComparison.Ordinal)) return "[LIVE]";

            // For the max-clock row the value text carries its origin. A mention of CPUID or MSR
            // means measured, a Windows note means OS, and anything else is treated as looked up.
            if (field.StartsWith("Xung nhịp tối đa", StringComparison.Ordinal))
            {
                string v = value ?? string.Empty;
                if (v.IndexOf("CPUID", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    v.IndexOf("MSR", StringComparison.OrdinalIgnoreCase) >= 0)
                    return "[LIVE]";
                if (v.IndexOf("Windows báo", StringComparison.Ordinal) >= 0) return "[OS]";
                return "[REF]";
            }
            if (key == "power") return "[REF]";
            if (key == "tjmax") return "[LIVE]";
            return "[OS]"; // only Windows API left → honestly [OS]
        }

        /// <summary>
        /// Converts a bracketed tag to the provider code used for the label. DERIVED shares REF's
        /// code, DRIVER shares OS's code, and unknown tags give an empty code.
        /// </summary>
        private static string SourceCode(string rawTag)
        {
            switch (rawTag)
            {
                case "[LIVE]": return "LIVE";
                case "[OS]":
                case "[DRIVER]": return "OS";
                case "[REF]":
                case "[DERIVED]": return "REF"; // derived from measured CPUID = reference-grade
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Returns the localized explanation for the tag, followed by the trimmed raw source in
        /// parentheses. When the source is blank, only the explanation is returned; unknown tags
        /// return empty text without the source.
        /// </summary>
        private static string SourceText(string tag, string src)
        {
            string a = string.IsNullOrWhiteSpace(src) ? string.Empty : "  (" + src.Trim() + ")";
            switch (tag)
            {
                case "[OS]": return L("Do Windows báo cáo (WMI Win32_Processor / API hệ thống).", "Reported by Windows (WMI Win32_Processor / system API).") + a;
                case "[DRIVER]": return L("Do driver báo cáo.", "Reported by the driver.") + a;
                case "[LIVE]": return L("Đọc trực tiếp từ CPU / cảm biến (CPUID, MSR, LibreHardwareMonitor).", "Read directly from the CPU / sensors (CPUID, MSR, LibreHardwareMonitor).") + a;
                case "[REF]": return L("Tra từ cơ sở dữ liệu thông số của hãng (Intel ARK / AMD) - không đo trực tiếp.", "Looked up in the maker's spec database (Intel ARK / AMD) - not measured directly.") + a;
                case "[DERIVED]": return L("Tính / giải mã từ dữ liệu khác (tên CPU, CPUID Family / Model).", "Calculated / decoded from other data (CPU name, CPUID Family / Model).") + a;
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Returns the first run of digits as an int, or 0 when there is none or it does not parse.
        /// For example, 'TDP 45 W' gives 45, and a minus sign is ignored. Callers treat 0 as no
        /// value.
        /// </summary>
        private static int FirstInt(string s)
        {
            Match m = Regex.Match(s ?? string.Empty, @"\d+");
            int v;
            return (m.Success && int.TryParse(m.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) ? v : 0;
        }

        private static double ParseMhz(string s)
        {
            // Takes the first number followed by GHz or MHz. For GHz a comma is a decimal mark
            // ('3,6 GHz' gives 3600); for MHz commas are dropped as thousands separators ('3,600
            // MHz' gives 3600). Any parse failure gives 0.
            Match m = Regex.Match(s ?? string.Empty, @"(\d[\d.,]*)\s*(GHz|MHz)", RegexOptions.IgnoreCase);
            if (!m.Success) return 0;
            string num = m.Groups[1].Value;
            bool ghz = string.Equals(m.Groups[2].Value, "GHz", StringComparison.OrdinalIgnoreCase);
            if (ghz) num = num.Replace(',', '.');
            else num = num.Replace(",", string.Empty);
            double v;
            if (!double.TryParse(num, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return 0;
            return ghz ? v * 1000.0 : v;
        }

        private static double ParseMb(string s)
        {
            // KB, MB and GB are matched case-insensitively, and every comma becomes a decimal
            // point. So '1,5 MB' is 1.5 and '2 GB' is 2048, but '1,024 KB' reads as 1.024 KB.
            Match m = Regex.Match(s ?? string.Empty, @"(\d[\d.,]*)\s*(MB|KB|GB)", RegexOptions.IgnoreCase);
            if (!m.Success) return 0;
            double v;
            if (!double.TryParse(m.Groups[1].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return 0;
            string unit = m.Groups[2].Value.ToUpperInvariant();
            if (unit == "KB") return v / 1024.0;
            if (unit == "GB") return v * 1024.0;
            return v;
        }
    }
}
