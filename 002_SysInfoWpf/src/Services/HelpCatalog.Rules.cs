/*
 * Maps a page id plus a row label to a help-entry key by running an ordered list of per-page regex
 * rules, then falling back to a general page entry. Each result is kept in a bounded cache, and a
 * miss is stored as an empty string. Storage SMART attributes are matched separately by attribute
 * id and name. Small parsers pull numbers, clock speeds and sizes out of display text. HasHelp
 * combines the key lookup with the guessed-value, warning and error states to decide whether a row
 * gets a help marker.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services
{
    public static partial class HelpCatalog
    {
        private static void SetStrength(string key, System.Func<string, string, HelpVerdict> f)
        {
            // Get can return null for an unknown key, and then the call does nothing, so a
            // strength function for an absent entry is dropped without notice.
            var e = Get(key);
            if (e != null) e.Strength = f;
        }

        private static void SetHint(string key, string vi, string en)
        {
            // As in SetStrength, an unknown key leaves everything unchanged; otherwise the two
            // strings replace the entry's hint.
            var e = Get(key);
            if (e != null) e.Hint = new Bi(vi, en);
        }

        /// <summary>
        /// The verdict level is fixed at HelpLevel.Ok, and both text pairs pass through unchanged.
        /// </summary>
        private static HelpVerdict S(string lvi, string len, string vi, string en)
            => new(HelpLevel.Ok, lvi, len, vi, en);

        /// <summary>
        /// Null input is matched as an empty string; matching ignores case and uses the invariant
        /// culture.
        /// </summary>
        private static bool Has(string s, string pattern)
            => Regex.IsMatch(s ?? "", pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // "2,147 GB" -> 2147 ; "2.6" -> 2.6 ; "16GB" -> NaN
        private static double ParseNum(string n)
        {
            n = (n ?? "").Replace(" ", "");
            // Only a strict thousands grouping loses its commas: "12,345.5" gives 12345.5. Any
            // other comma becomes the decimal point, so "2,6" gives 2.6.
            if (Regex.IsMatch(n, @"^\d{1,3}(,\d{3})+(\.\d+)?$")) n = n.Replace(",", "");
            else n = n.Replace(',', '.');
            // A parse failure returns NaN instead of throwing, so callers must test with
            // double.IsNaN.
            return double.TryParse(n, NumberStyles.Float, Inv, out var v) ? v : double.NaN;
        }

        private static double FirstNum(string s)
        {
            // Takes the first run that starts with a digit, including any commas and dots after
            // it. A version-like run such as "1.2.3" fails to parse and yields NaN, not 1.2.
            var m = Regex.Match(s ?? "", @"(\d[\d,.]*)");
            return m.Success ? ParseNum(m.Groups[1].Value) : double.NaN;
        }

        private static double Ghz(string s)
        {
            // The decimal separator may be a dot or a comma: "2,6GHz" reaches ParseNum as "2,6"
            // and gives 2.6.
            var m = Regex.Match(s ?? "", @"(\d+(?:[.,]\d+)?)\s*GHz", RegexOptions.IgnoreCase);
            if (m.Success) return ParseNum(m.Groups[1].Value);
            // A GHz reading is preferred. The MHz fallback needs 3 to 5 digits or a thousands
            // grouping, so "4700 MHz" and "4,700 MHz" give 4.7.
            m = Regex.Match(s ?? "", @"(\d{1,2},\d{3}|\d{3,5})\s*MHz", RegexOptions.IgnoreCase);
            // The MHz value is divided by 1000 so the result is always in GHz, and a two-digit
            // reading such as "50 MHz" finds no match and gives NaN.
            return m.Success ? ParseNum(m.Groups[1].Value) / 1000.0 : double.NaN;
        }

        private static double Gb(string s)
        {
            // The grouped-thousands form is tried first so that "1,234,567.5 GB" is read whole.
            // Only TB or GB units match, so "512 MB" gives NaN.
            var m = Regex.Match(s ?? "", @"(\d{1,3}(?:,\d{3})+(?:\.\d+)?|\d+(?:[.,]\d+)?)\s*(TB|GB)", RegexOptions.IgnoreCase);
            if (!m.Success) return double.NaN;
            var v = ParseNum(m.Groups[1].Value);
            // TB is scaled by 1000, not 1024, so "1,5 TB" parses to 1.5 and returns 1500 GB.
            return m.Groups[2].Value.Equals("TB", System.StringComparison.OrdinalIgnoreCase) ? v * 1000 : v;
        }

        private static List<Rule> BuildRules()
        {
            // Rule order is significant because KeyFor stops at the first match on a page.
            // Specific labels come before the generic prefixes that would also match them, so
            // moving a rule earlier can capture rows meant for a later one.
            var r = new List<Rule>();
            // Patterns are compiled and case-sensitive, unlike Has, so labels must match the exact
            // letter case.
            void R(string page, string pattern, string key) => r.Add(new Rule
            {
                Page = page,
                Rx = new Regex(pattern, RegexOptions.Compiled | RegexOptions.CultureInvariant),
                Key = key
            });

            // Tổng quan — nhãn tổng hợp, KHÔNG khớp ô trùng tên ở tab khác
            R("sum", @"^Tình trạng pin$", "pwr.wear");
            R("sum", @"^Card đồ họa$", "gpu.kind");
            R("sum", @"^Ổ đĩa$", "sto.capacity");

            // Pin
            R("pwr", "^Độ chai pin", "pwr.wear");
            R("pwr", "^Dung lượng sạc đầy", "pwr.fullcap");
            R("pwr", "^Số chu kỳ sạc", "pwr.cycles");
            R("pwr", "^Công suất củ sạc", "pwr.adapter");
            R("pwr", @"^(Thời gian sạc đầy|Thời lượng pin)", "pwr.eta");

            // CPU
            R("cpu", @"^(Số P-core|Số E-core|Kiểu nhân|Số nhân|Số luồng|Số lõi|Tổng số lõi|Tổng số luồng|Siêu phân luồng)", "cpu.cores");
            // The "Xung tối đa \(" alternative only matches when an opening parenthesis follows
            // the words.
            R("cpu", @"^(Xung nhịp cơ bản|Xung cơ bản \(Base\)|Xung nhịp tối đa|Xung tối đa \(|Turbo theo loại nhân|Intel Turbo Boost Max)", "cpu.clock");
            R("cpu", @"^(Công suất cơ bản|Công suất mặc định|Giới hạn công suất|Processor Base Power|Maximum Turbo Power|Default TDP|Configurable TDP|AMD Configurable TDP)", "cpu.power");
            R("cpu", @"^(Nhiệt độ tối đa|T junction|Max\.? Operating Temperature)", "cpu.tjmax");
            R("cpu", "^Ảo hóa", "cpu.isa");   // CPU "Ảo hóa" là virtualization
            R("cpu", @"^Tập lệnh \(CPUID\)", "cpu.isa");
            R("cpu", @"^Cache L[123].*\(chi tiết\)", "cpu.cache");
            R("cpu", @"^Cấu trúc nhân", "cpu.cores");
            R("cpu", @"^Xung từng loại nhân", "cpu.clock");
            R("cpu", @"^Định danh CPUID", "cpu.cpuid");
            R("cpu", @"^Điện áp VID", "cpu.vid");

            // CPU — dòng GỐC
            R("cpu", @"^(Tên đầy đủ|Dòng / Thế hệ|Hãng sản xuất|Kiến trúc|Vi kiến trúc|Tên sản phẩm|Dòng sản phẩm|Tên mã|Phân khúc|Ngày ra mắt|Tình trạng)", "cpu.name");
            R("cpu", @"^(Tổng số lõi|Tổng số luồng)", "cpu.cores");     // "12 (8 hiệu năng + 4 tiết kiệm)" & "20 luồng"
            R("cpu", @"^(Xung nhịp|Bus tham chiếu|All Core Boost|Hệ số nhân)", "cpu.clock");
            R("cpu", @"^(Cache|Tổng cache)", "cpu.cache");
            R("cpu", @"^(Công suất|TDP|Minimum Assured|Default TDP)", "cpu.power");
            R("cpu", @"^(T case|Max\.? Operating)", "cpu.tjmax");
            // This is the one CPU rule with no ^ anchor, so the words can appear anywhere in the
            // label.
            R("cpu", @"(Tiến trình|Lithography)", "cpu.process");
            R("cpu", @"^(Tập lệnh|SLAT)", "cpu.isa");
            R("cpu", @"^(DEP|Bảo mật)", "cpu.security");
            R("cpu", @"^(Processor ID|CPUID|Family|Model|Stepping|Revision)", "cpu.cpuid");
            R("cpu", @"^Socket", "cpu.socket");

            // GPU
            R("gpu", @"^Bộ nhớ video", "gpu.vram");
            R("gpu", @"^Hãng sản xuất card", "gpu.boardvendor");
            R("gpu", @"^VBIOS", "gpu.vbios");
            R("gpu", @"^Loại card", "gpu.kind");
            R("gpu", @"^Xung nhịp (GPU )?tối đa \(Boost\)", "gpu.clock");

            // RAM
            R("ram", @"^Windows dùng được", "ram.usable");
            R("ram", @"^Tổng số khe RAM", "ram.slots");
            R("ram", @"^Kiểu cắm / Khả năng nâng cấp", "ram.upgrade");
            R("ram", @"^Kiểu / dạng chân", "ram.upgrade");
            R("ram", @"^Kênh bộ nhớ", "ram.channel");
            R("ram", @"^Bus \(tốc độ\)", "ram.bus");
            R("ram", @"^Thông số theo Part Number", "ram.part");
            R("ram", @"^Timing", "ram.spd");

            // Lưu trữ — SMART attr bắt ở SmartKey()
            R("sto", "^Dung lượng$", "sto.capacity");
            R("sto", "^Tình trạng sức khỏe", "sto.health");
            R("sto", "^Độ mòn", "sto.wear");
            R("sto", "^Nhiệt độ$", "sto.temp");
            R("sto", "^Thời gian bật", "sto.poh");
            R("sto", "^Tổng dữ liệu đã ghi", "sto.tbw");
            R("sto", "^Chế độ truyền", "sto.link");
            R("sto", "^Dung lượng dự phòng", "sto.spare");
            R("sto", "^Cảnh báo nghiêm trọng", "sto.critical");
            // These SMART rows are matched by their hex id followed by whitespace; SmartKey
            // handles the same attributes when an id and a name are passed separately.
            R("sto", @"^05\s+Reallocated", "sto.realloc");
            R("sto", @"^C5\s", "sto.pending");
            R("sto", @"^C6\s", "sto.uncorrect");
            R("sto", @"^0E\s", "sto.mediaerr");

            // SpecKey looks labels up on this page, and a miss here falls back to gen.sto in
            // KeyFor.
            R("stoview", "^Chuẩn truyền tải", "sto.link");
            R("stoview", @"^(Total Host Reads / Writes|Tổng đọc / ghi)", "sto.tbw");
            R("stoview", @"^(Power On Hours|Thời gian hoạt động)", "sto.poh");
            R("stoview", "^Kích thước ổ", "sto.form");

            // Màn hình
            R("disp", "^Độ sáng tối đa", "disp.nits");
            R("disp", "^Loại tấm nền", "disp.panel");
            R("disp", @"^(Dải màu|Độ phủ màu sRGB)", "disp.gamut");
            R("disp", @"^Tần số quét (tối đa|hỗ trợ)", "disp.refresh");
            R("disp", "^Độ sâu màu", "disp.depth");

            // Windows
            R("os", "^Secure Boot", "os.secureboot");
            R("os", "^TPM$", "os.tpm");
            R("os", "^Tình trạng kích hoạt", "os.activation");
            R("os", "^Loại bản quyền", "os.licchannel");
            R("os", "^BitLocker", "os.bitlocker");

            // Mạng
            R("net", "^Chuẩn Wi-Fi", "net.wifistd");
            R("net", "^Cường độ sóng", "net.signal");
            R("net", "^Tốc độ nhận / truyền", "net.linkrate");

            // AI
            R("ai", @"^(NPU \(bộ xử lý AI\)|Trạng thái NPU|Phát hiện bất thường \(NPU\))", "ai.npu");
            R("ai", @"^Tải NPU", "ai.npuload");
            R("ai", @"^(Kiến trúc NPU|Mã phần cứng NPU)", "ai.npuarch");
            R("ai", @"^(Driver NPU|Mô hình driver NPU)", "ai.npudrv");
            R("ai", @"^Bộ nhớ NPU", "ai.npumem");
            R("ai", @"^Kiểm tra tổng thể NPU", "ai.npucheck");
            R("ai", @"^DirectML của Windows", "ai.dmlver");
            R("ai", @"^Windows Studio Effects", "ai.studio");
            R("ai", @"^(Windows ML / DirectML|Phát hiện bất thường \(DirectML\))", "ai.directml");
            R("ai", @"^(Tập lệnh AI trên CPU|Đo tốc độ AI trên CPU)", "ai.cpuisa");
            // The same TOPS labels are registered on both the cpu and ai pages, so either page
            // leads to one article.
            R("cpu", @"^(NPU \(TOPS|GPU \(TOPS|Tổng hiệu năng AI)", "ai.tops");
            R("ai", @"^(NPU \(TOPS|GPU \(TOPS|Tổng hiệu năng AI)", "ai.tops");
            R("ai", @"^Yêu cầu phần cứng Copilot", "ai.copilot");

            // Hiệu năng
            R("per", @"^Quạt #\d+", "per.fan");

            return r;
        }

        public static IEnumerable<(string Page, string Pattern, string Key)> Rules
        {
            // Regex.ToString returns the pattern text, so callers see the source patterns rather
            // than the compiled objects.
            get { foreach (var r in _rules) yield return (r.Page, r.Rx.ToString(), r.Key); }
        }

        // page + nhãn -> khóa IHelp. null khi không có hướng dẫn cho ô đó.
        public static string? KeyFor(string page, string field)
        {
            // A null or empty page, or a blank field, returns null and is never cached.
            if (string.IsNullOrEmpty(page) || string.IsNullOrWhiteSpace(field)) return null;
            // The cache key uses the untrimmed field, so " TPM" and "TPM" get separate entries,
            // although matching trims both to the same text.
            var ck = page + "\n" + field;
            // An empty cached string marks a lookup that found nothing, so misses are not
            // recomputed.
            if (_keyCache.TryGetValue(ck, out var cached)) return cached.Length == 0 ? null : cached;
            string? hit = null;
            var f = field.Trim();
            foreach (var r in _rules)
                if (string.Equals(r.Page, page, System.StringComparison.Ordinal) && r.Rx.IsMatch(f)) { hit = r.Key; break; }
            // Dòng tổng quan của trang dùng bài chung — giải thích chung chung nhưng vẫn có ⓘ
            if (hit == null && _entries.ContainsKey("gen." + page)) hit = "gen." + page;
            // For stoview, gen.stoview is checked first, so gen.sto applies only when that entry
            // is absent.
            if (hit == null && page == "stoview") hit = "gen.sto";
            // Once 4096 entries exist, new lookups are still answered but are recomputed every
            // time; existing entries stay.
            if (_keyCache.Count < 4096) _keyCache[ck] = hit ?? "";
            return hit;
        }

        public static string? SpecKey(string label) => KeyFor("stoview", label);

        public static string? SmartKey(string id, string name)
        {
            // Trimming and uppercasing let " 05 " and "c5" match the fixed ids.
            var i = (id ?? "").Trim().ToUpperInvariant();
            var n = name ?? "";
            // Id 05 carries two meanings, so the name decides between them: "Reallocat" gives
            // sto.realloc, "Percentage" gives sto.wear, and any other name gives null.
            if (i == "05" && n.IndexOf("Reallocat", System.StringComparison.OrdinalIgnoreCase) >= 0) return "sto.realloc";
            if (i == "05" && n.IndexOf("Percentage", System.StringComparison.OrdinalIgnoreCase) >= 0) return "sto.wear";
            if (i == "C5") return "sto.pending";
            if (i == "C6") return "sto.uncorrect";
            if (i == "01" && n.IndexOf("Critical", System.StringComparison.OrdinalIgnoreCase) >= 0) return "sto.critical";
            // Rows naming the spare threshold are excluded, so only the spare value itself maps to
            // sto.spare.
            if (i == "03" && n.IndexOf("Available Spare", System.StringComparison.OrdinalIgnoreCase) >= 0
                          && n.IndexOf("Threshold", System.StringComparison.OrdinalIgnoreCase) < 0) return "sto.spare";
            if (i == "0E" && n.IndexOf("Media", System.StringComparison.OrdinalIgnoreCase) >= 0) return "sto.mediaerr";
            return null;
        }

        // Bài thuyết minh giá trị phỏng đoán
        public static bool IsGuessValue(string value, string effectiveState)
        {
            // The "Est" state alone is enough, compared ordinally and case-sensitively.
            if (string.Equals(effectiveState, "Est", System.StringComparison.Ordinal)) return true;
            var v = value ?? "";
            // Otherwise the value text is searched for the guess marker in either language,
            // ignoring case.
            return v.IndexOf("phỏng đoán", System.StringComparison.OrdinalIgnoreCase) >= 0
                || v.IndexOf("estimated guess", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Có đáng vẽ ⓘ cho hàng này không — vừa để gắn nút vừa để chắc là luôn có bài hiển thị được
        public static bool HasHelp(string page, string field, string value, string effectiveState)
        {
            // A null page skips this test and reaches KeyFor, which returns null for it.
            if (page != null && page.StartsWith("_", System.StringComparison.Ordinal)) return false; // trang giả lập điều hướng, không có nội dung
            // A row also gets the marker without a key when its value is a guess or its state is
            // exactly "Warn" or "Error".
            return KeyFor(page, field) != null
                || IsGuessValue(value, effectiveState)
                || string.Equals(effectiveState, "Warn", System.StringComparison.Ordinal)
                || string.Equals(effectiveState, "Error", System.StringComparison.Ordinal);
        }
    }
}
