/*
 * Turns values that were looked up or computed, rather than measured, into user-facing text. It
 * supplies short badge and tooltip strings for the table, and a filled GuessDetail for the
 * explanation window. Infer maps a page name to a GuessContext, and that context selects every
 * per-category text, icon and default below. Build joins those texts with what it parses from the
 * value and source strings (model, confidence, a machine-info marker) and with a Google search
 * URL. Language is read from LanguageManager.IsEnglish at each call, so a detail already built
 * keeps its old language after a switch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;

namespace SysInfoWpf.Services
{
    /// <summary>
    /// Thông báo giá trị phỏng đoán (không đo trên máy): chữ badge, tiêu đề, ghi chú
    /// và dữ liệu cho cửa sổ giải thích loại giá trị + cách tra cứu (nút Google).
    /// </summary>
    public static class GuessNotice
    {
        /// <summary>
        /// Read on every access, so each text property and method below chooses its language when
        /// it is called, not once at startup.
        /// </summary>
        private static bool En => LanguageManager.IsEnglish;

        // Suy cảnh phỏng đoán theo trang hiện tại.
        public static GuessContext Infer(string page)
        {
            // Null becomes empty, and the match ignores case and surrounding spaces, e.g. " RAM "
            // gives Ram. Any unlisted page, null included, gives Generic. Estimate is never
            // returned here, so callers that need it must pass it directly.
            switch ((page ?? "").Trim().ToLowerInvariant())
            {
                case "disp": return GuessContext.Panel;
                case "ram": return GuessContext.Ram;
                case "gpu": return GuessContext.Gpu;
                case "disk": return GuessContext.Disk;
                default: return GuessContext.Generic;
            }
        }

        // -------- Badge ✨ --------

        /// <summary>Text hiển thị bên cạnh giá trị phỏng đoán trong bảng Thông số: "AI estimate  ›".</summary>
        public static string BadgeText => En ? "AI estimate  ›" : "Phỏng đoán AI  ›";

        /// <summary>Nhãn nhỏ cạnh tiêu đề mục - gọn để không chiếm nhiều chỗ.</summary>
        public static string TagText => En ? "AI estimate" : "Phỏng đoán AI";

        /// <summary>Text badge cho giá trị ước lượng.</summary>
        public static string EstimateBadgeText => En ? "Approx.  ›" : "Ước lượng  ›";

        public static string BadgeTip => En
            ? "This value is NOT measured on this machine. Click to see why, the AI model, confidence and a Google cross-check."
            : "Số này KHÔNG đo trên máy. Bấm để xem lý do, mô hình AI, độ tin cậy và nút tra Google đối chiếu.";

        public static string PillTip => En
            ? "Estimated value, not measured on this machine. Click (or press Enter) to see the source and how to verify it."
            : "Giá trị phỏng đoán, không đo trên máy này. Bấm (hoặc nhấn Enter) để xem nguồn và cách kiểm lại.";

        // -------- Cửa sổ chi tiết ✨ --------

        /// <summary>Tóm tắt ngắn theo loại giá trị.</summary>
        public static string Summary(GuessContext c) => c switch
        {
            GuessContext.Panel => En
                ? "Estimated value - may be inaccurate. It is inferred from the EVVOVO panel database / AI (Gemini) by panel code, not measured on this machine. Verify it on the manufacturer's spec page."
                : "Giá trị phỏng đoán - có thể không chuẩn. Đây là dữ liệu suy ra từ CSDL tấm nền EVVOVO / AI (Gemini) theo mã tấm nền, không đo trực tiếp trên máy này. Nên kiểm lại trên trang thông số của hãng.",
            GuessContext.Disk => En
                ? "Estimated value - may be inaccurate. It is inferred from EVVOVO web data by drive model, not measured on this machine. Verify it on the manufacturer's spec page."
                : "Giá trị phỏng đoán - có thể không chuẩn. Đây là dữ liệu suy ra từ dữ liệu web EVVOVO theo model ổ, không đo trực tiếp trên máy này. Nên kiểm lại trên trang thông số của hãng.",
            GuessContext.Ram => En
                ? "Estimated value - may be inaccurate. It is inferred from EVVOVO web data by Part Number, not read from the module. Verify it on the manufacturer's spec page."
                : "Giá trị phỏng đoán - có thể không chuẩn. Đây là dữ liệu suy ra từ dữ liệu web EVVOVO theo Part Number, không đọc trực tiếp từ thanh RAM. Nên kiểm lại trên trang thông số của hãng.",
            GuessContext.Gpu => En
                ? "Estimated value - may be inaccurate. It comes from the GPU reference database by Device ID, not read from the card. Verify it on the manufacturer's spec page."
                : "Giá trị phỏng đoán - có thể không chuẩn. Đây là dữ liệu lấy từ CSDL tham chiếu GPU theo Device ID, không đọc trực tiếp từ card. Nên kiểm lại trên trang thông số của hãng.",
            GuessContext.Estimate => En
                ? "Approximate value - may be inaccurate. EVVOVO calculates it from related readings; it is not measured directly. Verify it on the manufacturer's spec page."
                : "Giá trị ước lượng - có thể không chuẩn. Đây là số EVVOVO tự tính từ các số đo liên quan, không đo trực tiếp. Nên kiểm lại trên trang thông số của hãng.",
            _ => En
                ? "Estimated value - may be inaccurate. It is inferred from web data / AI by part code, not measured on this machine. Verify it on the manufacturer's spec page."
                : "Giá trị phỏng đoán - có thể không chuẩn. Đây là dữ liệu suy ra từ dữ liệu web / AI theo mã linh kiện, không đo trực tiếp trên máy này. Nên kiểm lại trên trang thông số của hãng.",
        };

        // -------- Dữ liệu cho thẻ "Kết quả phỏng đoán" --------

        public static string Title(GuessContext c) => c switch
        {
            GuessContext.Disk => En ? "✨ Estimated spec (AI) - not measured on this machine" : "✨ Số liệu phỏng đoán (AI) - không phải đo trên máy",
            GuessContext.Panel => En ? "✨ Estimated panel spec - not measured on this machine" : "✨ Thông số tấm nền phỏng đoán - không phải đo trên máy",
            GuessContext.Ram => En ? "✨ Estimated RAM spec (by part number) - not read from the module" : "✨ Thông số RAM phỏng đoán theo Part Number - không đọc từ thanh RAM",
            GuessContext.Gpu => En ? "✨ Some GPU specs are reference estimates - not read from the card" : "✨ Một số thông số GPU là số tham chiếu (phỏng đoán) - không đọc từ card",
            _ => En ? "✨ Estimated value - not measured on this machine" : "✨ Số liệu phỏng đoán - không phải đo trên máy",
        };

        /// <summary>
        /// Unlike Summary, Title and Note have no Estimate case, so an Estimate context gets the
        /// generic wording from both.
        /// </summary>
        public static string Note(GuessContext c) => c switch
        {
            GuessContext.Disk => En ? "May be inaccurate. Click the badge for the source & confidence." : "Có thể không chính xác. Bấm vào badge để xem chi tiết nguồn & độ chắc.",
            GuessContext.Panel => En
                ? "Windows / EDID do not report brightness, panel type, contrast or gamut. These values come from web data / AI by panel code (the real variant may differ) and may be wrong. To be sure: ask the seller, check the datasheet, or press the Google button."
                : "Windows / EDID không khai báo độ sáng, loại tấm nền, tương phản, dải màu. Số này tra từ dữ liệu web / AI theo mã tấm nền (biến thể thật có thể khác) nên có thể sai. Muốn chắc: hỏi người bán, xem datasheet hoặc bấm nút Google để đối chiếu.",
            GuessContext.Ram => En
                ? "Bus, timings, voltage and rank come from web data / AI by the Part Number, not from the module's SPD, so they may differ from the real module. Press the Google button to verify."
                : "Bus, timing, điện áp, rank tra từ dữ liệu web / AI theo Part Number chứ không đọc từ SPD của thanh RAM, có thể khác thực tế. Bấm nút Google để đối chiếu.",
            GuessContext.Gpu => En
                ? "Rows marked \"estimated\" come from a reference database by Device ID. Cards sharing the same ID can differ (bus width, memory...). Check the card / seller's listing if it matters."
                : "Các dòng ghi \"Phỏng đoán\" lấy từ cơ sở dữ liệu tham chiếu theo Device ID. Card dùng chung ID có thể khác nhau (bus, bộ nhớ...). Cần chắc chắn thì đối chiếu thông tin trên card / người bán.",
            _ => En
                ? "Looked up from web data / AI by part code, so it can be wrong. Please double-check (ask the seller, or use the lookup button) before relying on it."
                : "Tra từ dữ liệu web / AI theo mã linh kiện nên có thể sai. Vui lòng kiểm tra lại (hỏi người bán hoặc bấm nút tra cứu Google) trước khi dùng làm căn cứ.",
        };

        /// <summary>
        /// Giá trị có chứa "phỏng đoán" / "estimated guess" thì là giá trị phỏng đoán.
        /// </summary>
        public static bool IsWebGuessText(string? value) =>
            !string.IsNullOrEmpty(value)
            && ((value.IndexOf("phỏng đoán", StringComparison.OrdinalIgnoreCase) >= 0)
                || (value.IndexOf("estimated guess", StringComparison.OrdinalIgnoreCase) >= 0));

        /// <summary>
        /// Values without a guess marker, including null and empty, come back unchanged. Marked
        /// ones are shortened and prefixed with "≈ ", e.g. "Phỏng đoán: 300 nits - biến thể B"
        /// becomes "≈ 300 nits".
        /// </summary>
        public static string? DisplayValue(string? value)
        {
            if (!IsWebGuessText(value)) return value;
            return "≈ " + ShortValue(value!);
        }

        /// <summary>
        /// Gọn giá trị phỏng đoán trước khi hiển thị trong bảng - bỏ các đuôi chú thích dài
        /// sau dấu " - " / "·" vì tiêu đề + mô hình + độ tin cậy đã nằm trong thẻ chi tiết,
        /// nếu hiển thị nguyên sẽ chiếm hai dòng.
        /// </summary>
        public static string ShortValue(string value)
        {
            // The prefix goes first so the tail search runs on the value itself; "Phỏng đoán: 300
            // nits - biến thể B" becomes "300 nits - biến thể B" here.
            string s = StripGuessWord(value);
            Match tail = RxGuessTail.Match(s);
            // In that example the tail matches at index 8, which cuts the value to "300 nits". A
            // match at index 0 is ignored, so a value that is all tail is not cut down to nothing.
            if (tail.Success && tail.Index > 0) s = s.Substring(0, tail.Index);
            // Also drops a separator left dangling at the end of a cut, such as a trailing "·" or
            // "-".
            return s.Trim().TrimEnd('·', '-', ' ');
        }

        /// <summary>Bỏ tiền tố "phỏng đoán:" / "estimated guess -" khỏi giá trị.</summary>
        public static string StripGuessWord(string? value)
        {
            // Null gives an empty string, so this method never returns null.
            string s = (value ?? "").Trim();
            // The prefix pattern is anchored at the start and also consumes an optional colon,
            // hyphen or en dash after the marker, e.g. "estimated guess - 16 GB" becomes "16 GB".
            return RxGuessPrefix.Replace(s, "").Trim();
        }

        /// <summary>
        /// Tạo chi tiết cho một giá trị phỏng đoán.
        /// </summary>
        public static GuessDetail Build(GuessContext ctx, string attribute, string value,
            string? source, string? googleUrl, string? lookupSubject)
        {
            // A missing source counts as empty, so SourceTextFor later shows only its header.
            string src = (source ?? "").Trim();
            // Only the leading marker is removed here, not the tail that ShortValue cuts, so the
            // detail card shows the full annotation; an empty result is shown as a dash.
            string clean = StripGuessWord(value);
            // This initializer fills every field that depends only on context and language.
            // Estimate changes the badge, result header and model label. Model, confidence,
            // machine-info text, source and URL are set afterwards from the strings.
            GuessDetail d = new GuessDetail
            {
                Icon = IconFor(ctx),
                Title = CleanAttribute(attribute, ctx),
                Subtitle = SubtitleFor(ctx, lookupSubject),
                Summary = Summary(ctx),
                BadgeText = ctx == GuessContext.Estimate
                    ? (En ? "APPROXIMATE - NOT MEASURED DIRECTLY, VERIFY" : "ƯỚC LƯỢNG - KHÔNG ĐO TRỰC TIẾP, CẦN ĐỐI CHIẾU")
                    : (En ? "AI / WEB DATA ESTIMATE - VERIFY BEFORE USE" : "AI / DỮ LIỆU WEB PHỎNG ĐOÁN - CẦN ĐỐI CHIẾU"),
                ResultHeader = ctx == GuessContext.Estimate
                    ? (En ? "🎯 1 · APPROXIMATE VALUE" : "🎯 1 · GIÁ TRỊ ƯỚC LƯỢNG")
                    : (En ? "🎯 1 · ESTIMATED RESULT" : "🎯 1 · KẾT QUẢ PHỎNG ĐOÁN"),
                ValueText = clean.Length > 0 ? clean : "—",
                ModelLabel = ctx == GuessContext.Estimate
                    ? (En ? "🧮 Method:" : "🧮 Cách tính:")
                    : (En ? "🤖 Model / basis:" : "🤖 Mô hình / cơ sở:"),
                ConfidenceLabel = En ? "● Confidence:" : "● Độ tin cậy:",
                NoteHeader = En ? "⚠ 2 · IMPORTANT NOTE" : "⚠ 2 · LƯU Ý QUAN TRỌNG",
                Reason = ReasonFor(ctx),
                Caution = CautionFor(ctx),
                SourceHeader = En ? "🔎 3 · DATA SOURCE & LOOKUP" : "🔎 3 · NGUỒN DỮ LIỆU & TRA CỨU",
                GoogleButtonText = En ? "Search Google to cross-check" : "Tra cứu trên Google để đối chiếu",
            };

            // Mẫu "(mô hình, độ chắc: trung bình)" - lấy mô hình + độ chắc từ chính chuỗi
            // nếu đã ghi; nếu không, dùng mô hình mặc định theo loại.
            string probe = src + " " + value;
            // The source comes before the value in probe, so an annotation in the source wins,
            // because Match returns the first hit. Example: "(web-db, độ chắc: cao)" gives group 1
            // "web-db" and group 2 "cao", so ModelText is "web-db" and confidence is High.
            Match mc = RxModelConf.Match(probe);
            if (mc.Success)
            {
                d.ModelText = PrettyModel(mc.Groups[1].Value.Trim());
                SetConfidence(d, mc.Groups[2].Value.Trim());
            }
            else
            {
                // Without that pattern, the first gemini-style token anywhere in source or value
                // becomes the model. Failing that, the per-context default basis is shown, and
                // confidence comes from DefaultConfidence.
                Match mg = RxGemini.Match(probe);
                d.ModelText = mg.Success ? PrettyModel(mg.Value) : DefaultBasis(ctx);
                SetConfidence(d, DefaultConfidence(ctx, probe));
            }

            // MachineInfoText is assigned only when the source mentions real machine data, in
            // either language; otherwise it keeps the value GuessDetail starts with.
            if (src.IndexOf("thông tin thật", StringComparison.OrdinalIgnoreCase) >= 0
                || src.IndexOf("machine info", StringComparison.OrdinalIgnoreCase) >= 0)
                d.MachineInfoText = En
                    ? "🖥 Combined with real data read from this machine"
                    : "🖥 Kèm thông tin thật đọc từ máy này";

            d.SourceText = SourceTextFor(ctx, src);
            // A caller-supplied URL is used as given after trimming. Otherwise one is built from
            // the lookup subject and the cleaned, possibly translated attribute title.
            d.GoogleUrl = !string.IsNullOrWhiteSpace(googleUrl)
                ? googleUrl!.Trim()
                : BuildGoogleUrl(lookupSubject, d.Title);
            return d;
        }

        /// <summary>Tạo URL tra Google cho tên linh kiện + thông số.</summary>
        public static string? BuildGoogleUrl(string? subject, string? attribute)
        {
            // Example in English: subject "ABC(R) X100" and attribute "Bus" give "ABC(R) X100 Bus
            // specifications", which the next two steps turn into "ABC X100 Bus specifications".
            string q = ((subject ?? "") + " " + (attribute ?? "") + (En ? " specifications" : " thông số kỹ thuật")).Trim();
            // Bỏ ký hiệu thương mại/đăng ký ((R) (TM) ® ™) - chúng không giúp gì cho tra cứu
            // và có thể dính vào mã model làm Google không còn khớp.
            q = Regex.Replace(q, @"\((?:R|TM)\)|®|™", " ", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            // Marks were replaced with a space rather than removed so words stay apart; this step
            // then collapses the resulting double spaces.
            q = Regex.Replace(q, @"\s+", " ").Trim();
            if (q.Length == 0) return null;
            // Each word is percent-escaped on its own and the words are joined with '+', which
            // stands for a space in the query string, e.g. q=ABC+X100+Bus+specifications.
            string[] words = q.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var enc = new List<string>();
            foreach (string w in words) enc.Add(Uri.EscapeDataString(w));
            return "https://www.google.com/search?q=" + string.Join("+", enc);
        }

        /// <summary>
        /// ConfidenceLevel is a fixed English key (High, Medium, Low or empty), while
        /// ConfidenceText follows the UI language. English and Vietnamese spellings, with or
        /// without diacritics, map to the same key.
        /// </summary>
        private static void SetConfidence(GuessDetail d, string raw)
        {
            string v = (raw ?? "").Trim().ToLowerInvariant();
            switch (v)
            {
                case "high": case "cao":
                    d.ConfidenceLevel = "High"; d.ConfidenceText = En ? "High" : "Cao"; break;
                case "med": case "medium": case "trung bình": case "trung binh":
                    d.ConfidenceLevel = "Medium"; d.ConfidenceText = En ? "Medium" : "Trung bình"; break;
                case "thấp": case "thap": case "low":
                    d.ConfidenceLevel = "Low"; d.ConfidenceText = En ? "Low" : "Thấp"; break;
                case "":
                    d.ConfidenceLevel = ""; d.ConfidenceText = ""; break;
                default:
                    // An unrecognised word is shown as written, trimmed but keeping its original
                    // case, and gets no level.
                    d.ConfidenceLevel = ""; d.ConfidenceText = raw.Trim(); break;
            }
        }

        /// <summary>"gemini-3.1-flash-preview" -> "Gemini 3.1 Flash Preview (gemini-3.1-flash-preview)"; tên khác giữ nguyên.</summary>
        private static string PrettyModel(string raw)
        {
            string s = (raw ?? "").Trim();
            if (s.Length == 0) return "";
            if (!s.StartsWith("gemini", StringComparison.OrdinalIgnoreCase)) return s;
            // Splits on hyphen and underscore only, so a dotted part stays whole. Parts that start
            // with a digit are left as they are, e.g. "gemini-pro" becomes "Gemini Pro".
            string[] parts = s.Split(new[] { '-', '_' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
                if (parts[i].Length > 0 && char.IsLetter(parts[i][0]))
                    parts[i] = char.ToUpperInvariant(parts[i][0]) + parts[i].Substring(1);
            string joined = string.Join(" ", parts);
            // A bare "gemini" names no variant, so it is shown as "Gemini Flash".
            if (string.Equals(joined, "Gemini", StringComparison.OrdinalIgnoreCase)) joined = "Gemini Flash";
            // The raw name is added in parentheses only when prettifying changed it, e.g.
            // "gemini-pro" gives "Gemini Pro (gemini-pro)".
            return string.Equals(joined, s, StringComparison.Ordinal) ? joined : $"{joined} ({s})";
        }

        /// <summary>
        /// Shown only when the strings carry neither a model annotation nor a gemini token.
        /// </summary>
        private static string DefaultBasis(GuessContext c) => c switch
        {
            GuessContext.Panel => En ? "Gemini Flash (Google AI Studio) + EVVOVO panel database" : "Gemini Flash (Google AI Studio) + CSDL tấm nền EVVOVO",
            GuessContext.Gpu => En ? "EVVOVO GPU reference database (by Device ID)" : "CSDL tham chiếu GPU EVVOVO (theo Device ID)",
            GuessContext.Ram => En ? "EVVOVO web data (rampart set, by Part Number)" : "Dữ liệu web EVVOVO (bộ rampart, theo Part Number)",
            GuessContext.Disk => En ? "EVVOVO web data (by drive model)" : "Dữ liệu web EVVOVO (theo model ổ)",
            GuessContext.Estimate => En ? "Computed by EVVOVO on this machine" : "EVVOVO tự tính trên máy này",
            _ => En ? "EVVOVO web data" : "Dữ liệu web EVVOVO",
        };

        /// <summary>
        /// Only panels can default to high, and only when the text mentions a variant or an EDID
        /// code match. Every other case, including null text, yields medium, which SetConfidence
        /// turns into Medium.
        /// </summary>
        private static string DefaultConfidence(GuessContext c, string text)
        {
            string t = text ?? "";
            if (c == GuessContext.Panel)
            {
                if (t.IndexOf("biến thể", StringComparison.OrdinalIgnoreCase) >= 0
                    || t.IndexOf("mã EDID", StringComparison.OrdinalIgnoreCase) >= 0)
                    return "high";
            }
            return "medium";
        }

        private static string IconFor(GuessContext c) => c switch
        {
            GuessContext.Panel => "🖥",
            GuessContext.Disk => "💽",
            GuessContext.Ram => "🧩",
            GuessContext.Gpu => "🎮",
            GuessContext.Estimate => "📐",
            _ => "✨",
        };

        private static string CleanAttribute(string attribute, GuessContext c)
        {
            // Removes a "(phỏng đoán)" or "(estimated)" marker anywhere in the attribute and puts
            // a space in its place so neighbouring words stay apart, e.g. "Độ sáng (phỏng đoán)"
            // becomes "Độ sáng".
            string trimmed = Regex.Replace(attribute ?? "", @"\s*\((?:phỏng đoán|estimated)\)\s*", " ",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Trim();
            // In English mode a non-empty name is passed through LanguageManager.Translate. An
            // empty name falls back to a generic title for the context.
            if (trimmed.Length > 0) return En ? LanguageManager.Translate(trimmed, true) : trimmed;
            switch (c)
            {
                case GuessContext.Panel: return En ? "Display panel spec" : "Thông số tấm nền màn hình";
                case GuessContext.Disk: return En ? "Drive size & form factor" : "Kích thước & Form factor ổ cứng";
                case GuessContext.Ram: return En ? "RAM module spec" : "Thông số thanh RAM";
                case GuessContext.Gpu: return En ? "GPU reference spec" : "Thông số GPU tham chiếu";
                case GuessContext.Estimate: return En ? "Approximate value" : "Số liệu ước lượng";
                default: return En ? "Estimated value" : "Số liệu phỏng đoán";
            }
        }

        private static string SubtitleFor(GuessContext c, string? subject)
        {
            // Runs of whitespace in the subject are collapsed so a multi-line device name fits on
            // one line. With no subject only the category is returned; Ram with "ABC 16GB" gives
            // "RAM  ·  ABC 16GB".
            string sub = Regex.Replace(subject ?? "", @"\s+", " ").Trim();
            string cat = c switch
            {
                GuessContext.Panel => En ? "Display" : "Màn hình",
                GuessContext.Disk => En ? "Storage" : "Ổ cứng",
                GuessContext.Ram => "RAM",
                GuessContext.Gpu => "GPU",
                GuessContext.Estimate => En ? "Estimate" : "Ước lượng",
                _ => En ? "Hardware" : "Phần cứng",
            };
            return sub.Length > 0 ? cat + "  ·  " + sub : cat;
        }

        private static string ReasonFor(GuessContext c) => c switch
        {
            GuessContext.Panel => En
                ? "Windows (DXGI) and the panel's EDID only declare resolution, refresh rate, size and colour depth. They do NOT report peak brightness (nits), panel type (IPS / OLED / VA / TN), contrast or colour gamut, and no command can measure these on the machine - so the value is looked up by panel code."
                : "Windows (DXGI) và EDID của tấm nền chỉ khai báo độ phân giải, tần số quét, kích thước, độ sâu màu. Chúng KHÔNG khai báo độ sáng tối đa (nits), loại tấm nền (IPS / OLED / VA / TN), độ tương phản hay dải màu, và không có lệnh nào đo được các thông số này trên máy - nên số được tra theo mã tấm nền.",
            GuessContext.Disk => En
                ? "Windows only exposes capacity, interface and model name. There is no API that reads a drive's physical size (M.2 2230 / 2242 / 2280, 2.5\"...), so the form factor is inferred from the model code."
                : "Windows chỉ cho biết dung lượng, giao tiếp và tên model. Không có API nào đọc được kích thước vật lý của ổ (M.2 2230 / 2242 / 2280, 2.5\"...), nên form factor được suy ra từ mã model.",
            GuessContext.Ram => En
                ? "Windows (SMBIOS) does not publish the module's SPD timings, rank or rated voltage reliably. These values are looked up by Part Number instead of being read from the SPD chip."
                : "Windows (SMBIOS) không công bố đầy đủ timing, rank, điện áp định mức của thanh RAM từ chip SPD. Các số này được tra theo Part Number chứ không đọc trực tiếp từ SPD.",
            GuessContext.Gpu => En
                ? "The driver does not expose every architecture figure (shader / RT / Tensor cores, bus width, memory type...) for every card. Rows marked \"estimated\" come from a reference database by Device ID, not from the card itself."
                : "Driver không công bố mọi thông số kiến trúc (số nhân Shader / RT / Tensor, độ rộng bus, loại bộ nhớ...) cho mọi card. Các dòng ghi \"Phỏng đoán\" lấy từ CSDL tham chiếu theo Device ID, không đọc từ chính card.",
            GuessContext.Estimate => En
                ? "This machine (its sensors, firmware or Windows) does not report this value directly, so EVVOVO derives it from related readings (load, power, rated specs...). It is an approximation, not a measurement."
                : "Máy này (cảm biến, firmware hay Windows) không báo trực tiếp thông số này, nên EVVOVO suy ra từ các số đo liên quan (tải, công suất, thông số định mức...). Đây là số ước lượng, không phải số đo.",
            _ => En
                ? "This value cannot be read from the hardware by a direct command, so it is looked up from web data / AI by part code."
                : "Không có lệnh trực tiếp nào đọc được thông số này từ phần cứng, nên số được tra từ dữ liệu web / AI theo mã linh kiện.",
        };

        private static string CautionFor(GuessContext c) => c switch
        {
            GuessContext.Panel => En
                ? "The same laptop model can ship with different panels (BOE, AUO, LG, Sharp...), and one panel code can have several variants - the real panel may differ. To be sure: check the datasheet / seller, or use the Google button."
                : "Cùng một model laptop có thể lắp nhiều tấm nền khác nhau (BOE, AUO, LG, Sharp...), một mã tấm nền cũng có thể có nhiều biến thể - tấm nền thật có thể khác. Muốn chắc: xem datasheet / hỏi người bán, hoặc bấm nút Google.",
            GuessContext.Disk => En
                ? "Manufacturers may ship several hardware revisions under one model name. Check the label on the drive to be sure."
                : "Nhà sản xuất có thể có nhiều phiên bản phần cứng dưới cùng một tên model. Muốn chắc chắn: xem nhãn dán trên ổ.",
            GuessContext.Ram => En
                ? "Vendors sometimes change memory chips under the same Part Number, so timings / rank can differ between batches."
                : "Hãng đôi khi đổi chip nhớ trong cùng một Part Number, nên timing / rank có thể khác giữa các lô sản xuất.",
            GuessContext.Gpu => En
                ? "Laptop variants sharing a Device ID can differ (TGP, Max-Q, cut-down SMs, memory bus). Compare with the card / seller's listing if it matters."
                : "Các biến thể laptop dùng chung Device ID có thể khác nhau (TGP, Max-Q, cắt giảm SM, bus bộ nhớ). Cần chắc chắn thì đối chiếu thông tin trên card / người bán.",
            GuessContext.Estimate => En
                ? "The result changes with load, temperature and power plan; use it as a reference. For exact figures use a dedicated tool (e.g. HWiNFO) or the manufacturer's specification."
                : "Kết quả thay đổi theo tải, nhiệt độ và chế độ nguồn; chỉ nên dùng để tham khảo. Muốn số chính xác: dùng công cụ đo chuyên dụng (VD HWiNFO) hoặc thông số của hãng.",
            _ => En
                ? "Variants of the same model can differ, so treat this as a reference only."
                : "Các biến thể của cùng một model có thể khác nhau, chỉ nên xem đây là số tham khảo.",
        };

        private static string SourceTextFor(GuessContext c, string src)
        {
            // A trailing " - phỏng đoán" (hyphen or en dash) is dropped, since the card already
            // labels the value as a guess.
            string s = Regex.Replace(src ?? "", @"\s*[-–]\s*phỏng đoán\s*$", "",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Trim();
            string header;
            // Ram, Disk and Generic share the [WEB] header; only Gpu, Estimate and Panel get
            // headers of their own.
            switch (c)
            {
                case GuessContext.Gpu:
                    header = En ? "[REF] EVVOVO reference database (compiled from public web data such as TechPowerUp)." : "[REF] CSDL tham chiếu EVVOVO (tổng hợp từ dữ liệu web công khai như TechPowerUp)."; break;
                case GuessContext.Estimate:
                    header = En ? "[EST] Calculated by EVVOVO on this machine from related sensor / Windows readings." : "[EST] EVVOVO tự tính trên máy này từ các số đo cảm biến / Windows liên quan."; break;
                case GuessContext.Panel:
                    header = En ? "[AI] EVVOVO web data - the server looks panels up with Gemini (Google AI Studio) and public datasheets." : "[AI] Dữ liệu web EVVOVO - máy chủ tra tấm nền bằng Gemini (Google AI Studio) và datasheet công khai."; break;
                default:
                    header = En ? "[WEB] EVVOVO web data (looked up on the EVVOVO server by part code)." : "[WEB] Dữ liệu web EVVOVO (máy chủ EVVOVO tra theo mã linh kiện)."; break;
            }
            // The cleaned source goes on its own line under the header; an empty source leaves
            // just the header.
            return s.Length > 0 ? header + "\n" + s : header;
        }

        /// <summary>
        /// Captures the model (no commas or parentheses) and the confidence word from a
        /// parenthesised "model, confidence: level" note, with "độ chắc" accepted as the Vietnamese
        /// label.
        /// </summary>
        private static readonly Regex RxModelConf = new Regex(
            @"\(\s*([^,()]+?)\s*,\s*(?:độ chắc|confidence)\s*:\s*([^)]+?)\s*\)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Takes word characters, dots and hyphens greedily, so it grabs the whole model token up
        /// to the next space or other punctuation.
        /// </summary>
        private static readonly Regex RxGemini = new Regex(
            @"gemini[\w\.\-]*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex RxGuessPrefix = new Regex(
            @"^\s*(?:phỏng đoán|estimated guess)\s*[:\-–]?\s*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Three tails mark where ShortValue cuts: " - variant" and " · Confidence" (each in either
        /// language) and " (tra theo". Each needs whitespace before it, so a hyphen inside a value
        /// does not match.
        /// </summary>
        private static readonly Regex RxGuessTail = new Regex(
            @"\s+-\s+(?:biến thể|variant)\b|\s+·\s+(?:Độ tin cậy|Confidence)\b|\s+\(tra theo\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}
