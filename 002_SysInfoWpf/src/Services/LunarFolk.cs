/*
 * Static tables and pure helpers behind a folk-customs feature. Unit conversion runs through
 * TryParse, then Convert over a UnitGroup chosen from Groups, then Format for display. Numerology
 * reduces birth-date digits with Reduce, then looks up meanings in LifeText and YearText. Prayer
 * templates in Prayers get the user's details from FillPrayer. Cast picks a fortune from Ques by
 * arithmetic on a lunar date, and FindDreams searches Dreams through the accent-stripping Fold.
 * The shared state is static tables built at type initialization, and no method here writes to
 * them, so calls can happen in any order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SysInfoWpf.Services
{
    /// <summary>
    /// Folk customs for feast days: altar prayers, unit conversion, fortune casting,
    /// numerology and dream meanings. All framework-free and pure.
    /// </summary>
    public static class LunarFolk
    {
        private const string Open = "Nam mô A Di Đà Phật! (3 lần)\n";
        private const string OpenEn = "Namo Amitabha Buddha! (3 times)\n";

        private static string L(bool en, string vi, string e) => en ? e : vi;

        // ---------------------------------------------------- unit conversion

        /// <summary>One unit; Factor relates a value to the group's base unit.</summary>
        public sealed record Unit(string Vi, string En, double Factor);
        /// <summary>
        /// When Temperature is true, Convert ignores every Factor and uses fixed offset formulas
        /// keyed by position: index 0 is Celsius, 1 is Fahrenheit and 2 is Kelvin.
        /// </summary>
        public sealed record UnitGroup(string Vi, string En, Unit[] Units, bool Temperature = false);

        /// <summary>
        /// Convert takes unit positions, not names, so reordering a group changes what callers'
        /// indices mean. Factor is how many base units one unit holds: 1 km is 1000 m, and 1 m/s is
        /// 3.6 km/h because the Speed base is km/h. The Temperature group must keep Celsius,
        /// Fahrenheit and Kelvin at indices 0, 1 and 2, because Convert hard-codes those positions.
        /// </summary>
        public static readonly UnitGroup[] Groups =
        {
            new("Độ dài", "Length", new[]{
                new Unit("Milimét (mm)","Millimetre (mm)",0.001),
                new Unit("Xentimét (cm)","Centimetre (cm)",0.01),
                new Unit("Mét (m)","Metre (m)",1),
                new Unit("Kilômét (km)","Kilometre (km)",1000),
                new Unit("Inch (in)","Inch (in)",0.0254),
                new Unit("Foot (ft)","Foot (ft)",0.3048),
                new Unit("Yard (yd)","Yard (yd)",0.9144),
                new Unit("Dặm (mile)","Mile",1609.344),
                new Unit("Hải lý","Nautical mile",1852)}),
            new("Khối lượng", "Weight", new[]{
                new Unit("Miligam (mg)","Milligram (mg)",0.000001),
                new Unit("Gam (g)","Gram (g)",0.001),
                new Unit("Lạng (100 g)","Lang (100 g)",0.1),
                new Unit("Kilôgam (kg)","Kilogram (kg)",1),
                new Unit("Yến (10 kg)","Yen (10 kg)",10),
                new Unit("Tạ (100 kg)","Ta (100 kg)",100),
                new Unit("Tấn (1000 kg)","Tonne (1000 kg)",1000),
                new Unit("Ounce (oz)","Ounce (oz)",0.028349523125),
                new Unit("Pound (lb)","Pound (lb)",0.45359237),
                new Unit("Chỉ vàng (3,75 g)","Chi of gold (3.75 g)",0.00375),
                new Unit("Cây / lượng vàng (37,5 g)","Tael of gold (37.5 g)",0.0375)}),
            new("Diện tích", "Area", new[]{
                new Unit("Mét vuông (m²)","Square metre (m²)",1),
                new Unit("Kilômét vuông (km²)","Square kilometre (km²)",1e6),
                new Unit("Hécta (ha)","Hectare (ha)",1e4),
                new Unit("Sào Bắc Bộ (360 m²)","Sao, North (360 m²)",360),
                new Unit("Mẫu Bắc Bộ (3.600 m²)","Mau, North (3,600 m²)",3600),
                new Unit("Sào Trung Bộ (500 m²)","Sao, Central (500 m²)",500),
                new Unit("Mẫu Trung Bộ (5.000 m²)","Mau, Central (5,000 m²)",5000),
                new Unit("Công Nam Bộ (1.000 m²)","Cong, South (1,000 m²)",1000),
                new Unit("Mẫu Nam Bộ (10.000 m²)","Mau, South (10,000 m²)",10000),
                new Unit("Foot vuông (ft²)","Square foot (ft²)",0.09290304),
                new Unit("Mẫu Anh (acre)","Acre",4046.8564224)}),
            new("Thể tích", "Volume", new[]{
                new Unit("Mililít (ml)","Millilitre (ml)",0.001),
                new Unit("Lít (l)","Litre (l)",1),
                new Unit("Mét khối (m³)","Cubic metre (m³)",1000),
                new Unit("Gallon Mỹ","US gallon",3.785411784),
                new Unit("Gallon Anh","UK gallon",4.54609),
                new Unit("Thìa canh (15 ml)","Tablespoon (15 ml)",0.015)}),
            new("Tốc độ", "Speed", new[]{
                new Unit("Km/giờ","km/h",1),
                new Unit("Mét/giây","m/s",3.6),
                new Unit("Dặm/giờ (mph)","mph",1.609344),
                new Unit("Hải lý/giờ (knot)","Knot",1.852)}),
            new("Nhiệt độ", "Temperature", new[]{
                new Unit("Độ C (°C)","Celsius (°C)",0),
                new Unit("Độ F (°F)","Fahrenheit (°F)",0),
                new Unit("Độ K (K)","Kelvin (K)",0)}, Temperature: true),
        };

        /// <summary>Convert value[from] -> value[to]. Same group is assumed.</summary>
        public static double Convert(UnitGroup g, int from, int to, double v)
        {
            // A linear group converts through its base unit: multiply by the source factor, then
            // divide by the target factor. For example, 5 km to miles is 5 × 1000 / 1609.344 ≈
            // 3.107. An index outside Units throws IndexOutOfRangeException.
            if (!g.Temperature) return v * g.Units[from].Factor / g.Units[to].Factor;
            // First normalize to Celsius. Index 1 is read as Fahrenheit, so 212 °F gives (212 −
            // 32) × 5/9 = 100, and index 2 as Kelvin. Any other index, including an out-of-range
            // one, is taken as Celsius without throwing.
            double c = from == 1 ? (v - 32) * 5.0 / 9.0 : from == 2 ? v - 273.15 : v;
            // Then convert out of Celsius with the same index convention. For example, 100 °C to
            // index 2 gives 373.15 K, and to index 1 gives 100 × 9/5 + 32 = 212 °F.
            return to == 1 ? c * 9.0 / 5.0 + 32 : to == 2 ? c + 273.15 : c;
        }

        /// <summary>
        /// Produces the display string for a converted value. The English form uses comma thousands
        /// and a dot decimal; the Vietnamese form swaps the two. Numbers are rounded to about six
        /// significant digits so that floating-point noise is hidden.
        /// </summary>
        public static string Format(double v, bool en)
        {
            // NaN or infinity, for example from a zero divisor upstream, shows as a dash instead
            // of a framework symbol.
            if (double.IsNaN(v) || double.IsInfinity(v)) return "—";
            // The magnitude decides both the notation and how many decimals are kept.
            double a = Math.Abs(v);
            // Magnitudes of at least 1e12, or nonzero ones below 1e-6, use scientific notation, so
            // 0.0000005 becomes "5E-7". Otherwise the number of decimals is 6 minus the count of
            // integer digits, clamped to 0–10. For 1234.56789 that is 6 − 4 = 2, giving
            // "1,234.57". Values below 1 keep 6 decimals, so 0.123456789 becomes "0.123457".
            // Math.Round uses banker's rounding by default, and the "#" format drops trailing
            // zeros.
            string s = (a != 0 && (a >= 1e12 || a < 1e-6))
                ? v.ToString("0.#####E+0", CultureInfo.InvariantCulture)
                : Math.Round(v, Math.Max(0, Math.Min(10, 6 - (a < 1 ? 0 : (int)Math.Floor(Math.Log10(a)) + 1)))).ToString("#,0.##########", CultureInfo.InvariantCulture);
            // The swap goes through a placeholder character so the two replacements don't undo
            // each other: "1,234.57" becomes "1.234,57" and "1.5E+12" becomes "1,5E+12".
            return en ? s : s.Replace(",", "\u0001").Replace(".", ",").Replace("\u0001", ".");
        }

        /// <summary>
        /// Accepts either the English or the Vietnamese separator convention and returns false,
        /// with v set to 0, when the text still isn't a number.
        /// </summary>
        public static bool TryParse(string s, out double v)
        {
            // Null becomes empty, which then fails to parse. Ordinary spaces are removed so that
            // "1 234" reads as 1234; other whitespace characters inside the text are not removed.
            s = (s ?? "").Trim().Replace(" ", "");
            // A lone comma is taken as the decimal mark, so "3,75" reads as 3.75 and "1,234" as
            // 1.234. When both marks appear, the later one is the decimal mark and the other is
            // dropped as a thousands separator: "1.234,5" and "1,234.5" both become "1234.5".
            if (s.Contains(',') && !s.Contains('.')) s = s.Replace(',', '.');
            else if (s.Contains(',') && s.Contains('.'))
                s = s.LastIndexOf(',') > s.LastIndexOf('.') ? s.Replace(".", "").Replace(',', '.') : s.Replace(",", "");
            // NumberStyles.Float allows a sign, a single decimal point and an exponent but no
            // group separators, so leftovers such as "1.2.3" fail here.
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }

        // ------------------------------------------------------- numerology

        /// <summary>Reduce to a single digit (11, 22 and 33 are master numbers).</summary>
        private static int Reduce(int n, bool keepMaster)
        {
            // Keeps summing decimal digits until one digit remains. With keepMaster it stops early
            // at 11, 22 or 33: 38 stops at 11 when masters are kept, otherwise it goes on 38 → 11
            // → 2. Zero and negative inputs skip the loop and come back unchanged.
            while (n > 9 && !(keepMaster && (n == 11 || n == 22 || n == 33)))
            {
                int s = 0;
                // Subtracting '0' turns each invariant-culture digit character into its numeric
                // value.
                foreach (char c in n.ToString(CultureInfo.InvariantCulture)) s += c - '0';
                n = s;
            }
            return n;
        }

        /// <summary>
        /// Day, month and the year's digit sum are each reduced on their own with masters kept,
        /// then the total is reduced again. For example, 29 Nov 1987 gives day 29 → 11 (kept),
        /// month 11 (kept) and year 1+9+8+7 = 25 → 7. The total is 29 → 11, a master number. Every
        /// result is a key of LifeText.
        /// </summary>
        public static int LifePath(DateTime birth)
            => Reduce(Reduce(birth.Day, true) + Reduce(birth.Month, true) + Reduce(DigitSum(birth.Year), true), true);

        /// <summary>
        /// Same scheme but using the target year and never keeping master numbers. Day and month
        /// are at least 1, so the result is always 1–9, the range PersonalYearText covers. For
        /// example, birth 29 Nov and year 2025 give 2 + 2 + 9 = 13 → 4.
        /// </summary>
        public static int PersonalYear(DateTime birth, int year)
            => Reduce(Reduce(birth.Day, false) + Reduce(birth.Month, false) + Reduce(DigitSum(year), false), false);

        /// <summary>
        /// Sums the digits once without reducing. Callers pass the sum to Reduce, which brings it
        /// below 10.
        /// </summary>
        private static int DigitSum(int n)
        {
            int s = 0;
            // The absolute value keeps a minus sign out of the digit loop, where it would not be a
            // digit.
            foreach (char c in Math.Abs(n).ToString(CultureInfo.InvariantCulture)) s += c - '0';
            return s;
        }

        /// <summary>
        /// Keys cover every value LifePath can return: 1–9 plus the masters 11, 22 and 33. In each
        /// tuple, T1 and B1 are Vietnamese and T2 and B2 are English, and LifePathText depends on
        /// that pairing.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, (string T1, string T2, string B1, string B2)>
            LifeText = new()
        {
            [1]  = ("Người tiên phong", "The Pioneer", "Độc lập, quyết đoán, thích tự mở đường. Nên rèn sự kiên nhẫn và biết lắng nghe.",
                    "Independent and decisive, likes to blaze a trail. Work on patience and listening."),
            [2]  = ("Người hòa giải", "The Peacemaker", "Tinh tế, giàu cảm xúc, giỏi kết nối và hợp tác. Nên tự tin hơn, bớt lo nghĩ.",
                    "Sensitive and caring, good at connecting people. Build confidence, worry less."),
            [3]  = ("Người truyền cảm hứng", "The Communicator", "Sáng tạo, vui vẻ, nói và viết tốt. Nên giữ tập trung, làm đến nơi đến chốn.",
                    "Creative and cheerful, expressive in speech and writing. Stay focused and finish things."),
            [4]  = ("Người xây dựng", "The Builder", "Thực tế, kỷ luật, đáng tin cậy, làm việc có hệ thống. Nên linh hoạt, bớt cứng nhắc.",
                    "Practical, disciplined and reliable. Allow more flexibility."),
            [5]  = ("Người tự do", "The Free Spirit", "Thích trải nghiệm, thay đổi, xê dịch; thích nghi nhanh. Nên giữ cam kết và tiết chế.",
                    "Loves change, travel and new experiences; adapts fast. Keep commitments, practise moderation."),
            [6]  = ("Người chăm sóc", "The Nurturer", "Trách nhiệm, yêu gia đình, thích giúp đỡ người khác. Nên chăm lo cho bản thân nữa.",
                    "Responsible, family-minded, loves to help. Remember to care for yourself too."),
            [7]  = ("Người tìm tòi", "The Seeker", "Sâu sắc, thích nghiên cứu, cần không gian riêng để suy ngẫm. Nên cởi mở, chia sẻ nhiều hơn.",
                    "Thoughtful and analytical, needs quiet time. Open up and share more."),
            [8]  = ("Người điều hành", "The Achiever", "Có tham vọng, giỏi quản lý và tài chính, hướng tới thành tựu. Nên cân bằng công việc và cuộc sống.",
                    "Ambitious, good with management and money. Balance work and life."),
            [9]  = ("Người nhân ái", "The Humanitarian", "Bao dung, lý tưởng, muốn đóng góp cho cộng đồng. Nên biết buông bỏ chuyện cũ.",
                    "Generous and idealistic, wants to serve others. Learn to let go of the past."),
            [11] = ("Số bậc thầy 11 — Người soi đường", "Master 11 — The Illuminator",
                    "Trực giác mạnh, giàu cảm hứng, dễ truyền động lực cho người khác; cần giữ cân bằng cảm xúc.",
                    "Strong intuition and inspiration, motivates others; keep emotions balanced."),
            [22] = ("Số bậc thầy 22 — Người kiến tạo", "Master 22 — The Master Builder",
                    "Biến ước mơ lớn thành hiện thực bằng kế hoạch và bền bỉ; tránh tự tạo áp lực quá lớn.",
                    "Turns big dreams into reality through planning; avoid putting too much pressure on yourself."),
            [33] = ("Số bậc thầy 33 — Người thầy", "Master 33 — The Master Teacher",
                    "Yêu thương, chữa lành, dẫn dắt bằng sự tận tâm; cần đặt giới hạn để không kiệt sức.",
                    "Compassionate healer and guide; set limits to avoid burnout.")
        };

        public static (string Title, string Plain) LifePathText(int n, bool en)
        {
            // A number with no entry gives two empty strings rather than throwing, so callers can
            // pass any int.
            if (!LifeText.TryGetValue(n, out var t)) return ("", "");
            // The en flag picks the English title and body together, so the pair never mixes
            // languages.
            return (en ? t.T2 : t.T1, en ? t.B2 : t.B1);
        }

        /// <summary>
        /// Row n − 1 holds personal year n; column 0 is Vietnamese and column 1 is English. The
        /// nine rows match the 1–9 range that PersonalYear produces.
        /// </summary>
        private static readonly string[,] YearText =
        {
            {"Khởi đầu mới: đặt mục tiêu, bắt tay việc mới.",          "New beginnings: set goals, start new things."},
            {"Kiên nhẫn, hợp tác, vun đắp các mối quan hệ.",          "Patience and partnership; nurture relationships."},
            {"Sáng tạo, giao lưu, thể hiện bản thân.",                  "Creativity, socialising, self-expression."},
            {"Làm việc chăm chỉ, xây nền tảng, kỷ luật.",              "Hard work, foundations, discipline."},
            {"Thay đổi, tự do, đi lại nhiều.",                          "Change, freedom, travel."},
            {"Gia đình, trách nhiệm, chăm sóc nhà cửa.",                "Family, responsibility, home."},
            {"Học hỏi, nghỉ ngơi, nhìn lại bản thân.",                  "Study, rest, reflection."},
            {"Sự nghiệp, tài chính, gặt hái thành quả.",                "Career, money, results."},
            {"Kết thúc chu kỳ: dọn dẹp, buông bỏ, chuẩn bị cho chu kỳ mới.",
             "End of a cycle: clear out, let go, prepare for the next."}
        };

        /// <summary>Meaning of personal year n (1–9); any other number gives "".</summary>
        public static string PersonalYearText(int n, bool en)
            => n is >= 1 and <= 9 ? YearText[n - 1, en ? 1 : 0] : "";

        // ----------------------------------------------------------- prayers

        /// <summary>Prayers to read at a religious altar for each occasion.</summary>
        public sealed record Prayer(string Vi, string En, string WhenVi, string WhenEn,
                                    string Offer, string OfferEn, string TextVi, string TextEn);

        /// <summary>
        /// Each entry pairs a Vietnamese and an English template. FillPrayer replaces only the
        /// brace placeholders it knows in the chosen language, so a placeholder's spelling must
        /// match exactly for the user's details to appear. Any other braced text, or a template
        /// that has no such placeholder, is left as written.
        /// </summary>
        public static readonly Prayer[] Prayers =
        {
            new("Mùng 1 và ngày Rằm",
                "1st and 15th of the lunar month",
                "Sáng mùng 1 và ngày 15 âm lịch",
                "Morning of the 1st and 15th lunar day",
                "Hương, hoa tươi, đèn nến, trầu cau, trái cây, nước sạch.",
                "Incense, fresh flowers, candles, betel, fruit, clean water.",
                // VI
                "Nam mô A Di Đà Phật! (3 lần)\n" +
                "Con lạy chín phương Trời, mười phương chư Phật, chư Phật mười phương.\n" +
                "Con kính lạy Hoàng thiên Hậu thổ chư vị Tôn thần, ngài Bản cảnh Thành hoàng, ngài Bản xứ Thổ địa, ngài Bản gia Táo quân cùng chư vị Tôn thần.\n" +
                "Con kính lạy tổ tiên nội ngoại họ {họ}.\n" +
                "Tín chủ con là {tên}, ngụ tại {địa chỉ}.\n" +
                "Hôm nay là ngày {ngày âm}, tín chủ con thành tâm sắm lễ, hương hoa trà quả, thắp nén tâm hương dâng lên trước án.\n" +
                "Kính mời các ngài và tổ tiên về chứng giám lòng thành, phù hộ độ trì cho cả gia đình con bình an, mạnh khỏe, công việc hanh thông, vạn sự tốt lành.\n" +
                "Tín chủ con lễ bạc tâm thành, cúi xin chứng giám.\n" +
                "Nam mô A Di Đà Phật! (3 lần)",
                // EN
                "Namo Amitabha Buddha! (3 times)\n" +
                "We bow to the heavens, the Buddhas of the ten directions, the guardian deities of this land, this place and this home, and to our ancestors of the {family} family.\n" +
                "I am {name}, living at {address}.\n" +
                "Today, {lunar date}, we sincerely offer incense, flowers, tea and fruit.\n" +
                "We humbly ask the deities and our ancestors to witness our devotion and bless our whole family with peace, good health, smooth work and good fortune.\n" +
                "Namo Amitabha Buddha! (3 times)"),

            new("Thần Tài – Thổ Địa",
                "God of Wealth and Earth God",
                "Hằng ngày, mùng 1, Rằm, mùng 10 tháng Giêng",
                "Daily, the 1st, 15th and 10th of the first month",
                "Hương, hoa, trái cây, nước, rượu, thuốc lá; có thể thêm heo quay, bánh.",
                "Incense, flowers, fruit, water, rice wine; optionally roast pork, cakes.",
                // VI
                "Nam mô A Di Đà Phật! (3 lần)\n" +
                "Con kính lạy Hoàng thiên Hậu thổ chư vị Tôn thần.\n" +
                "Con kính lạy ngài Thần Tài vị tiền, ngài Thổ Địa cai quản nơi này.\n" +
                "Tín chủ con là {tên}, ngụ tại {địa chỉ}.\n" +
                "Hôm nay ngày {ngày âm}, tín chủ con thành tâm sắm lễ dâng lên trước án.\n" +
                "Cúi xin các ngài thương xót, phù hộ cho công việc làm ăn thuận lợi, buôn may bán đắt, tài lộc dồi dào, gia đạo bình an.\n" +
                "Tín chủ con lễ bạc tâm thành, cúi xin chứng giám.\n" +
                "Nam mô A Di Đà Phật! (3 lần)",
                // EN
                "Namo Amitabha Buddha! (3 times)\n" +
                "We bow to the deities of heaven and earth, the God of Wealth and the Earth God who look after this place.\n" +
                "I am {name}, living at {address}. Today, {lunar date}, I sincerely make these offerings.\n" +
                "Please bless our business with success, steady income and a peaceful home.\n" +
                "Namo Amitabha Buddha! (3 times)"),

            new("Ông Công Ông Táo – Táo quân (23 tháng Chạp)",
                "Kitchen Gods (23rd of the 12th month)",
                "Trước 12 giờ trưa ngày 23 tháng Chạp",
                "Before noon on the 23rd of the 12th lunar month",
                "Mũ ông Công (2 mũ ông, 1 mũ bà), cá chép, hương hoa, mâm cỗ hoặc lễ chay.",
                "Kitchen God hats, live carp, incense, flowers, a meal or vegetarian tray.",
                "Nam mô A Di Đà Phật! (3 lần)\n" +
                "Con kính lạy ngài Đông Trù Tư Mệnh Táo phủ Thần quân.\n" +
                "Tín chủ con là {tên}, ngụ tại {địa chỉ}.\n" +
                "Hôm nay ngày 23 tháng Chạp, tín chủ con thành tâm sắm lễ, hương hoa phẩm vật, xiêm hài áo mũ, dâng lên trước án.\n" +
                "Một năm qua ngài đã soi xét, giữ gìn bếp lửa gia đình. Nay ngài về chầu Thiên đình, cúi xin ngài tâu những điều tốt lành, bỏ qua lỗi lầm của gia đình con.\n" +
                "Cầu cho năm mới cả nhà mạnh khỏe, bình an, làm ăn phát đạt.\n" +
                "Tín chủ con lễ bạc tâm thành, cúi xin chứng giám.\n" +
                "Nam mô A Di Đà Phật! (3 lần)",
                "Namo Amitabha Buddha! (3 times)\n" +
                "We bow to the Kitchen God who watches over our hearth.\n" +
                "I am {name}, living at {address}. Today, the 23rd of the 12th month, we offer incense, gifts, robes and hats.\n" +
                "You have watched over our family all year. As you return to the Heavenly Court, please report the good and forgive our faults.\n" +
                "We pray for health, peace and prosperity in the new year.\n" +
                "Namo Amitabha Buddha! (3 times)"),

            new("Giao thừa (ngoài trời)",
                "New Year's Eve (outdoors)",
                "Đúng thời khắc Giao thừa, đặt lễ ngoài sân",
                "At the stroke of midnight, offerings set outdoors",
                "Hương, hoa, gà luộc hoặc lễ chay, bánh chưng, mứt, rượu, nước, vàng mã.",
                "Incense, flowers, boiled chicken or vegetarian tray, banh chung, candied fruit, wine, water.",
                "Nam mô A Di Đà Phật! (3 lần)\n" +
                "Con kính lạy chín phương Trời, mười phương chư Phật.\n" +
                "Con kính lạy Đức Đương lai hạ sinh Di Lặc Tôn Phật.\n" +
                "Con kính lạy ngài Cựu niên Hành khiển, ngài Tân niên Hành khiển cùng các vị Phán quan.\n" +
                "Nay phút Giao thừa năm cũ qua, năm mới {năm} đến, tín chủ con là {tên}, ngụ tại {địa chỉ}, thành tâm sắm lễ dâng lên trước án.\n" +
                "Kính tiễn quan cũ, đón rước quan mới, cầu xin phù hộ cho cả gia đình con năm mới an khang thịnh vượng, vạn sự như ý.\n" +
                "Tín chủ con lễ bạc tâm thành, cúi xin chứng giám.\n" +
                "Nam mô A Di Đà Phật! (3 lần)",
                "Namo Amitabha Buddha! (3 times)\n" +
                "We bow to the heavens and the Buddhas of the ten directions, the deity of the old year and the deity of the new year.\n" +
                "As the old year ends and the year of {year} begins, I, {name}, living at {address}, sincerely make these offerings.\n" +
                "We see off the old year's guardian and welcome the new, and pray for a peaceful, prosperous new year for our whole family.\n" +
                "Namo Amitabha Buddha! (3 times)"),

            new("Cúng giỗ tổ tiên (ngày giỗ chính)",
                "Death anniversary (main day)",
                "Ngày giỗ theo âm lịch",
                "On the lunar death anniversary",
                "Mâm cỗ, hương hoa, trái cây, rượu, nước, trầu cau.",
                "A meal, incense, flowers, fruit, wine, water, betel.",
                "Nam mô A Di Đà Phật! (3 lần)\n" +
                "Con kính lạy Hoàng thiên Hậu thổ chư vị Tôn thần, các ngài Thổ công, Táo quân cai quản trong nhà.\n" +
                "Con kính lạy tổ tiên nội ngoại họ {họ}.\n" +
                "Hôm nay ngày {ngày âm}, là ngày giỗ của {người mất}.\n" +
                "Chúng con là {tên}, ngụ tại {địa chỉ}, cùng toàn thể con cháu thành tâm sắm lễ, hương hoa phẩm vật dâng lên trước linh vị.\n" +
                "Kính mời hương linh về hưởng lễ, phù hộ độ trì cho con cháu mạnh khỏe, bình an, gia đạo hưng long.\n" +
                "Chúng con lễ bạc tâm thành, cúi xin chứng giám.\n" +
                "Nam mô A Di Đà Phật! (3 lần)",
                "Namo Amitabha Buddha! (3 times)\n" +
                "We bow to the deities of heaven and earth and the guardians of this home, and to our ancestors of the {family} family.\n" +
                "Today, {lunar date}, is the death anniversary of {deceased}.\n" +
                "We, {name} and all descendants, living at {address}, sincerely offer this meal, incense and flowers.\n" +
                "We invite the spirit to come and receive our offerings, and to bless the family with health, peace and harmony.\n" +
                "Namo Amitabha Buddha! (3 times)"),

            new("Nhập trạch (về nhà mới)",
                "Moving into a new home",
                "Ngày giờ tốt khi dọn vào nhà mới",
                "On a good day and hour when moving in",
                "Hương, hoa, trái cây, gạo, muối, nước, bếp lửa (bếp than / bếp điện), mâm cỗ.",
                "Incense, flowers, fruit, rice, salt, water, a lit stove, a meal.",
                "Nam mô A Di Đà Phật! (3 lần)\n" +
                "Con kính lạy Hoàng thiên Hậu thổ chư vị Tôn thần, ngài Bản cảnh Thành hoàng, ngài Bản xứ Thổ địa, ngài Bản gia Táo quân.\n" +
                "Tín chủ con là {tên}, nay dọn đến ở tại {địa chỉ}.\n" +
                "Hôm nay ngày {ngày âm}, ngày lành tháng tốt, tín chủ con thành tâm sắm lễ, dâng lên trước án.\n" +
                "Kính mời các ngài chứng giám, cho phép gia đình con được nhập trạch, cư ngụ lâu dài; phù hộ cho cả nhà bình an, mạnh khỏe, làm ăn phát đạt.\n" +
                "Tín chủ con lễ bạc tâm thành, cúi xin chứng giám.\n" +
                "Nam mô A Di Đà Phật! (3 lần)",
                "Namo Amitabha Buddha! (3 times)\n" +
                "We bow to the deities of heaven and earth and the guardians of this land and home.\n" +
                "I am {name}, moving in at {address}. Today, {lunar date}, a good day, I sincerely make these offerings.\n" +
                "Please allow our family to live here for many years and bless us with peace, health and prosperity.\n" +
                "Namo Amitabha Buddha! (3 times)")
        };

        // ------------------------------------------------ xem que (fortune)

        /// <summary>Life domains the topic readings of each outcome refer to, in order.</summary>
        public static readonly (string Vi, string En)[] Topics =
        {
            ("Công việc", "Work"),
            ("Tài lộc", "Money"),
            ("Tình cảm", "Love"),
            ("Sức khỏe", "Health"),
            ("Đi xa", "Travel")
        };

        /// <summary>One of the six casting outcomes with general readings per life-domain.</summary>
        public sealed record Que(string Vi, string En, bool Good, string SumVi, string SumEn,
                                 string[] TopicVi, string[] TopicEn);

        /// <summary>
        /// Cast returns an element by position, so the order of these six entries fixes which sum
        /// gives which reading. Each TopicVi and TopicEn array holds five readings aligned
        /// index-for-index with Topics. Good marks the three favourable outcomes.
        /// </summary>
        public static readonly Que[] Ques =
        {
            new("Đại An", "Dai An (Great Peace)", true,
                "Mọi việc yên ổn, vững vàng; cứ giữ nhịp hiện tại.",
                "Calm and steady; keep your current pace.",
                new[]{"Ổn định, được cấp trên tin tưởng.", "Thu nhập đều, giữ của tốt.",
                      "Êm ấm, hiểu nhau.", "Khỏe mạnh, ăn ngủ điều độ.",
                      "Đi đường bình an."},
                new[]{"Stable; trusted by superiors.", "Steady income, savings hold.",
                      "Warm and harmonious.", "Healthy; keep regular habits.",
                      "Safe journey."}),
            new("Lưu Niên", "Luu Nien (Delay)", false,
                "Việc dễ chậm trễ, kéo dài; chưa nên vội.",
                "Things drag on; don't rush yet.",
                new[]{"Hồ sơ, giấy tờ dễ bị chậm.", "Tiền về muộn, chưa nên đầu tư lớn.",
                      "Cần thêm thời gian tìm hiểu.", "Bệnh cũ lâu khỏi, nên khám lại.",
                      "Dễ trễ chuyến, nên dời ngày."},
                new[]{"Paperwork may be delayed.", "Money comes late; hold big investments.",
                      "Give it more time.", "Slow recovery; get a check-up.",
                      "Delays likely; consider rescheduling."}),
            new("Tốc Hỷ", "Toc Hy (Quick Joy)", true,
                "Tin vui đến nhanh; nên làm ngay.",
                "Good news comes fast; act now.",
                new[]{"Có cơ hội tốt, nên nắm bắt.", "Có lộc bất ngờ.",
                      "Có tin vui, dễ gặp người hợp ý.", "Sức khỏe tiến triển tốt.",
                      "Đi nhanh về nhanh, thuận lợi."},
                new[]{"A good chance appears; take it.", "Unexpected gains.",
                      "Happy news; a good match may appear.", "Health improves.",
                      "Quick, smooth trip."}),
            new("Xích Khẩu", "Xich Khau (Quarrel)", false,
                "Dễ cãi vã, thị phi; giữ lời nói ôn hòa.",
                "Arguments and gossip; speak gently.",
                new[]{"Dễ bất đồng với đồng nghiệp.", "Cẩn thận tranh chấp tiền bạc.",
                      "Dễ hiểu lầm, nên nhường nhịn.", "Giữ gìn cổ họng, nóng trong.",
                      "Cẩn thận va chạm, giấy tờ."},
                new[]{"Disagreements at work.", "Watch for money disputes.",
                      "Misunderstandings; be patient.", "Mind your throat and heat.",
                      "Beware of incidents and paperwork."}),
            new("Tiểu Cát", "Tieu Cat (Small Luck)", true,
                "May mắn vừa phải, có quý nhân giúp.",
                "Modest luck; helpful people appear.",
                new[]{"Có người giúp đỡ, việc suôn sẻ.", "Tài lộc khá, buôn bán thuận.",
                      "Hòa hợp, có tin vui nhỏ.", "Bình thường, nghỉ ngơi đủ.",
                      "Đi xa gặp may."},
                new[]{"Helped by others; things go well.", "Fair income, trade goes well.",
                      "Harmony, small good news.", "Normal; rest enough.",
                      "Lucky trip."}),
            new("Không Vong", "Khong Vong (Void)", false,
                "Việc khó thành, dễ mất mát; nên chờ thời.",
                "Hard to succeed; wait for a better time.",
                new[]{"Kế hoạch dễ đổ vỡ, chưa nên khởi sự.", "Dễ hao tài, giữ chặt ví.",
                      "Tình cảm nhạt, cần quan tâm hơn.", "Dễ mệt mỏi, nên nghỉ ngơi.",
                      "Dễ thất lạc đồ, nên hoãn."},
                new[]{"Plans may fall through; don't start yet.", "Money may slip away; be careful.",
                      "Feelings cool; show more care.", "Fatigue likely; rest.",
                      "Things may get lost; postpone."})
        };

        /// <summary>Cast a fortune from a lunar date, the hour's branch and an extra figure.</summary>
        public static Que Cast(LunarDate l, int hourChi, int extra)
        {
            // Adds lunar month, lunar day, hourChi plus one, and the extra figure. The month and
            // day come from LunarDate, whose meaning is outside this code.
            int sum = l.Month + l.Day + hourChi + 1 + extra;
            // Subtracting 3 and taking a non-negative modulo maps any sum to 0–5; the +6 fixes
            // C#'s negative remainders. For example, month 3, day 15, hourChi 6 and extra 0 give 3
            // + 15 + 7 + 0 = 25, then (25 − 3) % 6 = 4, which is Tieu Cat.
            int idx = ((sum - 3) % 6 + 6) % 6;
            // idx is always in 0–5, so this index into the six-element table cannot go out of
            // range.
            return Ques[idx];
        }

        /// <summary>Dream encyclopaedia — what common dreams mean in Vietnamese folk belief.</summary>
        public sealed record Dream(string Vi, string En, string MeanVi, string MeanEn, bool? Good);

        /// <summary>
        /// Good is true for a favourable sign, false for an unfavourable one, and null where the
        /// reading depends on detail, such as a bite versus a friendly dog. FindDreams returns
        /// matches in this array's order.
        /// </summary>
        public static readonly Dream[] Dreams =
        {
            new("Rắn", "Snake", "Sắp có tin vui hoặc gặp quý nhân; rắn cắn: cẩn thận người xấu.",
                "Good news or a helpful person; a bite: beware of bad people.", true),
            new("Chó", "Dog", "Có bạn bè trung thành giúp đỡ; chó cắn: dễ xích mích.",
                "Loyal friends will help; a bite: quarrels ahead.", null),
            new("Mèo", "Cat", "Cần cẩn thận lời nói, dễ bị nói xấu.",
                "Watch your words; gossip possible.", false),
            new("Cá", "Fish", "Điềm tài lộc; bắt được cá to: có tiền.",
                "Sign of wealth; catching a big fish: money coming.", true),
            new("Nước", "Water", "Nước trong: may mắn, thuận lợi; nước đục: lo âu, bệnh vặt.",
                "Clear water: luck; muddy water: worries, minor illness.", null),
            new("Lửa", "Fire", "Lửa cháy to: việc làm ăn hưng thịnh; cháy nhà: thay đổi lớn.",
                "Big fire: thriving business; a house fire: big change.", true),
            new("Mưa", "Rain", "Gột rửa phiền muộn, sắp có khởi đầu mới.",
                "Washing away worries; a fresh start soon.", true),
            new("Tiền", "Money", "Nhặt được tiền: dễ hao tài; cho tiền: có lộc quay về.",
                "Finding money: you may lose some; giving money: it comes back.", null),
            new("Vàng", "Gold", "Điềm may về tài chính, công việc được ghi nhận.",
                "Financial luck; your work gets recognised.", true),
            new("Rụng răng", "Losing teeth", "Lo lắng về sức khỏe người thân, nên quan tâm gia đình.",
                "Worry about family health; care for loved ones.", false),
            new("Người chết", "A dead person", "Dân gian cho là điềm thọ, thay đổi tốt, sắp có tin vui.",
                "Folk belief: long life and good change ahead.", true),
            new("Đám cưới", "A wedding", "Có thay đổi lớn; dân gian cho là nên cẩn trọng.",
                "A big change; be careful, folk belief says.", null),
            new("Em bé", "A baby", "Khởi đầu mới, ý tưởng mới, may mắn.",
                "New beginnings and ideas, good luck.", true),
            new("Mang thai", "Pregnancy", "Sắp có kế hoạch hoặc dự án mới thành hình.",
                "A new plan or project is taking shape.", true),
            new("Bay", "Flying", "Mong muốn tự do, sắp vượt qua khó khăn.",
                "Longing for freedom; overcoming difficulties.", true),
            new("Rơi, ngã", "Falling", "Lo âu, mất kiểm soát; nên bình tĩnh, nghỉ ngơi.",
                "Anxiety, loss of control; stay calm and rest.", false),
            new("Bị đuổi", "Being chased", "Đang né tránh một việc cần đối mặt.",
                "Avoiding something you need to face.", false),
            new("Thi cử", "An exam", "Áp lực, sợ bị đánh giá; chuẩn bị kỹ là ổn.",
                "Pressure and fear of judgement; prepare well.", null),
            new("Nhà mới", "A new house", "Thay đổi cuộc sống theo hướng tốt.",
                "Life changes for the better.", true),
            new("Xe hơi", "A car", "Lái êm: mọi việc trong tầm tay; tai nạn: nên thận trọng.",
                "Smooth drive: in control; accident: be careful.", null),
            new("Máu", "Blood", "Dân gian cho là có tài lộc; chảy máu nhiều: giữ sức khỏe.",
                "Folk belief: wealth; heavy bleeding: mind your health.", null),
            new("Ma", "Ghost", "Lo lắng chuyện cũ chưa giải quyết.",
                "Worry about unresolved past matters.", false),
            new("Hổ", "Tiger", "Gặp người có quyền thế; bị hổ đuổi: áp lực công việc.",
                "Meeting a powerful person; chased: work pressure.", null),
            new("Rồng", "Dragon", "Điềm đại cát, công danh thăng tiến.",
                "Very auspicious; career advancement.", true),
            new("Chim", "Bird", "Tin tức tốt từ xa; chim bay vào nhà: có khách.",
                "Good news from afar; a bird flies in: visitors.", true),
            new("Hoa", "Flowers", "Niềm vui, tình cảm nảy nở.",
                "Joy and blossoming love.", true),
            new("Cây xanh", "Green trees", "Sức khỏe tốt, sự nghiệp phát triển.",
                "Good health, career growth.", true),
            new("Núi", "Mountain", "Leo lên đỉnh: thành công; tụt xuống: trở ngại.",
                "Reaching the top: success; sliding down: obstacles.", null),
            new("Biển", "Sea", "Biển lặng: bình yên; sóng lớn: biến động.",
                "Calm sea: peace; big waves: upheaval.", null),
            new("Mất đồ", "Losing things", "Sợ mất cơ hội hoặc người thân; nên giữ gìn.",
                "Fear of losing a chance or someone; be careful.", false),
            new("Khóc", "Crying", "Giải tỏa cảm xúc, chuyện buồn sắp qua.",
                "Emotional release; sadness will pass.", true),
            new("Cười", "Laughing", "Dân gian cho là dễ có chuyện phiền nhỏ.",
                "Folk belief: minor troubles ahead.", false),
            new("Tóc rụng", "Hair falling out", "Lo lắng, mệt mỏi; nên nghỉ ngơi.",
                "Worry and fatigue; get rest.", false),
            new("Gà", "Chicken", "Gà trống gáy: tin vui; gà đẻ trứng: có lộc nhỏ.",
                "Rooster crowing: good news; laying eggs: small gains.", true),
            new("Trâu, bò", "Buffalo, cow", "Chăm chỉ được đền đáp, làm ăn khấm khá.",
                "Hard work pays off; business improves.", true),
            new("Chuột", "Rat", "Cẩn thận hao hụt tiền bạc, kẻ tiểu nhân.",
                "Watch for money leaks and petty people.", false),
            new("Ong", "Bees", "Siêng năng, có thu hoạch; bị đốt: lời nói làm tổn thương.",
                "Diligence and reward; stung: hurtful words.", null),
            new("Nhện", "Spider", "Có khách hoặc tin vui đến.",
                "Visitors or good news coming.", true),
            new("Áo trắng", "White clothes", "Thanh thản; dân gian cũng cho là nên giữ sức khỏe.",
                "Peace of mind; also mind your health.", null),
            new("Ăn uống", "Eating", "Ăn ngon: đủ đầy; ăn không no: thiếu thốn tình cảm.",
                "Tasty food: plenty; still hungry: emotional need.", null),
            new("Bị thương", "Getting hurt", "Cần cẩn trọng khi đi lại, làm việc.",
                "Be careful when travelling and working.", false),
            new("Người yêu cũ", "An ex", "Còn vương vấn chuyện cũ; nên khép lại để bước tiếp.",
                "Lingering feelings; close the chapter and move on.", null),
            new("Sét, sấm", "Thunder, lightning", "Tin bất ngờ, thay đổi đột ngột.",
                "Sudden news or change.", null),
            new("Trăng", "Moon", "Trăng tròn: viên mãn; trăng khuyết: còn dang dở.",
                "Full moon: fulfilment; crescent: unfinished business.", null),
            new("Mặt trời", "Sun", "Thành công, danh tiếng, sức khỏe tốt.",
                "Success, recognition, good health.", true),
            new("Cầu", "Bridge", "Sắp vượt qua giai đoạn chuyển tiếp.",
                "About to cross a transition.", true),
            new("Chùa, đền", "Temple, pagoda", "Bình an, được che chở; nên làm việc thiện.",
                "Peace and protection; do good deeds.", true),
            new("Quan tài", "Coffin", "Dân gian cho là điềm thăng quan phát tài.",
                "Folk belief: promotion and wealth.", true)
        };

        /// <summary>Find dreams matching a (possibly partial) Vietnamese or English query.
        /// Empty query returns the whole list.</summary>
        public static List<Dream> FindDreams(string q)
        {
            // Folds the query the same way as the entries, so matching ignores case, diacritics
            // and the đ/d difference. A null or whitespace query folds to "".
            var k = Fold(q);
            // An empty folded query returns a new list holding every dream. Otherwise an entry
            // matches when the folded query is a substring of its Vietnamese name, English name or
            // Vietnamese meaning; the English meaning is not searched. For example, "ca" finds
            // Fish ("Cá") but also Cat and "A car".
            return string.IsNullOrEmpty(k)
                ? Dreams.ToList()
                : Dreams.Where(d => Fold(d.Vi).Contains(k) || Fold(d.En).Contains(k) || Fold(d.MeanVi).Contains(k)).ToList();
        }

        /// <summary>
        /// Builds the comparison key: trimmed, lower-case and without Vietnamese tone or vowel
        /// marks, so "Đám cưới" becomes "dam cuoi". Null or whitespace gives "".
        /// </summary>
        public static string Fold(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";
            // Lower-casing comes first so 'Đ' becomes 'đ', which is then mapped by hand. đ is its
            // own letter with no decomposition, so FormD would not turn it into a d. FormD splits
            // the other accented letters into a base letter plus combining marks.
            string n = s.Trim().ToLowerInvariant().Replace('đ', 'd').Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(n.Length);
            // Dropping the NonSpacingMark characters removes the combining marks, leaving the bare
            // base letters.
            foreach (char c in n)
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
            return sb.ToString();
        }

        /// <summary>Insert the user's own details into a prayer template. Blank fields
        /// keep their generic placeholder so the text always reads naturally.</summary>
        public static string FillPrayer(string text, string name, string address,
                                        string family, string lunarDate, string year, bool en)
        {
            // Only the placeholder of the selected language is replaced, in every place it occurs,
            // with the trimmed value. A blank value leaves the placeholder untouched.
            string R(string s, string vi, string e, string v)
                => string.IsNullOrWhiteSpace(v) ? s : s.Replace(en ? e : vi, v.Trim());
            // Each call takes the previous step's output, so the five replacements run in sequence
            // on one string.
            text = R(text, "{tên}",      "{name}",       name);
            text = R(text, "{địa chỉ}",  "{address}", address);
            text = R(text, "{họ}",        "{family}",  family);
            text = R(text, "{ngày âm}",   "{lunar date}", lunarDate);
            text = R(text, "{năm}",       "{year}",       year);
            return text;
        }
    }
}
