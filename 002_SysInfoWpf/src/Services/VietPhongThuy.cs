using System;
using System.Collections.Generic;
using System.Linq;

namespace SysInfoWpf.Services;

/// <summary>
/// These are stateless lookups. Every method reads fixed tables indexed by VietLunarCalendar values
/// (stems 0..9, branches 0..11) and returns Vietnamese text unless en is true.
/// </summary>
public static class VietPhongThuy
{
    // Trực Thập Nhị Kiến: 12 officers in a fixed cycle.
    private static readonly (string Vi, string En, int Rating, string Good, string GoodEn, string Avoid, string AvoidEn)[] Trucs =
    [
        ("Kiến", "Kien (Establish)", 1, "xuất hành, khai trương, nhậm chức", "travel, openings, taking office", "động thổ, đào giếng", "groundbreaking, digging wells"),
        ("Trừ", "Tru (Remove)", 1, "chữa bệnh, dọn dẹp, cúng giải hạn", "medical care, cleaning, purification rites", "cưới hỏi, khai trương", "weddings, openings"),
        ("Mãn", "Man (Full)", 1, "cầu tài, cúng tế, mở kho", "seeking wealth, offerings, opening storage", "kiện tụng, nhậm chức", "lawsuits, taking office"),
        ("Bình", "Binh (Balance)", 0, "sửa đường, trát tường, việc thường ngày", "road repair, plastering, routine work", "đào đất, khai trương lớn", "digging, big openings"),
        ("Định", "Dinh (Stable)", 1, "cưới hỏi, hội họp, ký kết, nhập học", "weddings, meetings, contracts, enrolment", "kiện tụng, đi xa", "lawsuits, long trips"),
        ("Chấp", "Chap (Hold)", 0, "xây đắp, trồng cây, nhận người làm", "building, planting, hiring", "xuất hành, chuyển nhà, mở kho", "travel, moving house, opening storage"),
        ("Phá", "Pha (Break)", -1, "phá dỡ nhà cũ, chữa bệnh", "demolition, medical care", "cưới hỏi, khai trương, ký kết, xuất hành", "weddings, openings, contracts, travel"),
        ("Nguy", "Nguy (Danger)", -1, "cúng lễ, việc nhỏ làm cẩn thận", "offerings, small careful tasks", "leo cao, đi sông nước, việc lớn", "climbing, water travel, big plans"),
        ("Thành", "Thanh (Success)", 1, "khai trương, cưới hỏi, nhập trạch, ký kết", "openings, weddings, moving in, contracts", "kiện tụng", "lawsuits"),
        ("Thu", "Thu (Receive)", 0, "thu nợ, nhập kho, thu hoạch", "collecting debts, stocking up, harvesting", "an táng, xuất hành, khai trương", "burials, travel, openings"),
        ("Khai", "Khai (Open)", 1, "khai trương, động thổ, nhập học, cưới hỏi", "openings, groundbreaking, enrolment, weddings", "an táng, đào huyệt", "burials, digging graves"),
        ("Bế", "Be (Close)", -1, "đắp đê, lấp hố, xây tường", "dikes, filling holes, walls", "khai trương, chữa mắt, việc lớn", "openings, eye treatment, big plans"),
    ];

    /// <summary>
    /// Rating is 1, 0 or −1, as set in Trucs.
    /// </summary>
    public readonly struct Truc { public readonly string Name, Good, Avoid; public readonly int Rating; public Truc(string name, int rating, string good, string avoid) { Name = name; Rating = rating; Good = good; Avoid = avoid; } }

    /// <summary>Truc index: taken from HoangLich when it has one, else anchored at the chi after the lunar month.</summary>
    public static int TrucIndex(DateTime solar, LunarDate l)
    {
        int zi = HoangLich.ZhiXingIndex(solar);
        // Only a non-negative result from HoangLich is used; anything else falls through to the
        // chi rule.
        if (zi >= 0) return zi;
        int start = (l.Month + 1) % 12;
        // The fallback counts from chi (Month + 1) mod 12. In month 1 a day with chi 2 is Kiến
        // (0), and chi 0 gives −2, then 10, which is Khai. The +12 and second modulo undo C#'s
        // negative remainder.
        return ((VietLunarCalendar.DayChiIndex(solar) - start) % 12 + 12) % 12;
    }

    public static Truc TrucOf(DateTime solar, LunarDate l, bool en = false)
    {
        var t = Trucs[TrucIndex(solar, l)];
        return en ? new Truc(t.En, t.Rating, t.GoodEn, t.AvoidEn) : new Truc(t.Vi, t.Rating, t.Good, t.Avoid);
    }

    // 28 lunar mansions (nhị thập bát tú) with native good/bad flags.
    private static readonly (string Vi, string En, bool Good)[] Stars =
    [
        ("Giác", "Giac", true), ("Cang", "Cang", false), ("Đê", "De", false), ("Phòng", "Phong", true), ("Tâm", "Tam", false),
        ("Vĩ", "Vi", true), ("Cơ", "Co", true), ("Đẩu", "Dau", true), ("Ngưu", "Nguu", false), ("Nữ", "Nu", false),
        ("Hư", "Hu", false), ("Nguy", "Nguy", false), ("Thất", "That", true), ("Bích", "Bich", true), ("Khuê", "Khue", false),
        ("Lâu", "Lau", true), ("Vị", "Vi (Stomach)", true), ("Mão", "Mao", false), ("Tất", "Tat", true), ("Chủy", "Chuy", false),
        ("Sâm", "Sam", true), ("Tỉnh", "Tinh (Well)", true), ("Quỷ", "Quy", false), ("Liễu", "Lieu", false), ("Tinh", "Tinh (Star)", false),
        ("Trương", "Truong", true), ("Dực", "Duc", false), ("Chẩn", "Chan", true),
    ];

    /// <summary>
    /// The mansion advances one per day in a 28-day cycle keyed on the Julian day number. The index
    /// stays 0..27 only while Jd + 11 is non-negative.
    /// </summary>
    public static int StarIndex(DateTime solar) => (VietLunarCalendar.Jd(solar) + 11) % 28;

    public static (string Name, bool Good) StarOf(DateTime solar, bool en = false)
    {
        var s = Stars[StarIndex(solar)];
        return (en ? s.En : s.Vi, s.Good);
    }

    // Good-direction tables per Heavenly Stem (Can): [0]=Giap,... [9]=Quy; values index Dirs.
    private static readonly int[] HyThan = [1, 7, 5, 4, 3, 1, 7, 5, 4, 3];
    private static readonly int[] TaiThan = [3, 3, 2, 2, 0, 4, 5, 5, 6, 7];
    private static readonly (string Vi, string En)[] Dirs = [
        ("Bắc", "North"), ("Đông Bắc", "Northeast"), ("Đông", "East"), ("Đông Nam", "Southeast"),
        ("Nam", "South"), ("Tây Nam", "Southwest"), ("Tây", "West"), ("Tây Bắc", "Northwest")];

    public static (string HyThan, string TaiThan) Directions(DateTime solar, bool en = false)
    {
        int c = VietLunarCalendar.DayCanIndex(solar);
        var h = Dirs[HyThan[c]]; var t = Dirs[TaiThan[c]];
        return en ? (h.En, t.En) : (h.Vi, t.Vi);
    }

    public static (List<string> Enemies, string Worship) Ages(DateTime solar, bool en = false)
    {
        int dc = VietLunarCalendar.DayChiIndex(solar);
        // These are the branches four and eight away from the day branch, plus the one that sums
        // with it to 1 mod 12. They are the same offsets Couple scores as triple and six harmony.
        // For dc=0 they are 4, 8 and 1, and (13 − dc) stays positive for dc 0..11.
        var enemies = new List<string>
        {
            VietLunarCalendar.ChiName((dc + 4) % 12, en),
            VietLunarCalendar.ChiName((dc + 8) % 12, en),
            VietLunarCalendar.ChiName((13 - dc) % 12, en),
        };
        // The worship branch is the one six apart, e.g. 6 for dc 0.
        return (enemies, VietLunarCalendar.ChiName((dc + 6) % 12, en));
    }

    // ---- Bad-day timing tables ----

    /// <summary>Tam Nương days (lunar): 3, 7, 13, 18, 22, 27.</summary>
    public static bool IsTamNuong(LunarDate l) => l.Day is 3 or 7 or 13 or 18 or 22 or 27;

    /// <summary>Nguyet Ky days (lunar): 5, 14, 23.</summary>
    public static bool IsNguyetKy(LunarDate l) => l.Day is 5 or 14 or 23;

    /// <summary>Duong Cong Ky days, by lunar day and month.</summary>
    public static bool DuongCongKy(LunarDate l) => Array.IndexOf(DuongCong, (l.Day, l.Month)) >= 0;
    /// <summary>
    /// Matching compares the (Day, Month) pair, so month 7 has two entries, days 8 and 29.
    /// </summary>
    private static readonly (int Day, int Month)[] DuongCong = [(13, 1), (11, 2), (9, 3), (7, 4), (5, 5), (3, 6), (8, 7), (29, 7), (27, 8), (25, 9), (23, 10), (21, 11), (19, 12)];

    // Sat Chu day chi per lunar month.
    private static readonly int[] SatChuChi = [5, 0, 7, 3, 8, 10, 11, 1, 6, 9, 2, 4];

    /// <summary>Sat Chu day: the day's chi equals the month's Sat Chu chi.</summary>
    public static bool SatChu(DateTime solar, LunarDate l) => VietLunarCalendar.DayChiIndex(solar) == SatChuChi[l.Month - 1];

    // Thu Tu day chi per lunar month.
    private static readonly int[] ThuTuChi = [10, 4, 11, 5, 0, 6, 1, 7, 2, 8, 3, 9];
    /// <summary>Thu Tu day: the day's chi equals the month's Thu Tu chi.</summary>
    public static bool ThuTu(DateTime solar, LunarDate l) => VietLunarCalendar.DayChiIndex(solar) == ThuTuChi[l.Month - 1];

    /// <summary>Label the avoid-days (lunar).</summary>
    public static List<string> BadDayNotes(DateTime solar, LunarDate l, bool en = false)
    {
        // Labels are added in a fixed order, and several can apply to one day. An ordinary day
        // returns an empty list.
        var notes = new List<string>();
        if (IsTamNuong(l)) notes.Add(en ? "Tam Nuong day" : "Tam nương");
        if (IsNguyetKy(l)) notes.Add(en ? "Nguyet Ky day" : "Nguyệt kỵ");
        if (DuongCongKy(l)) notes.Add(en ? "Duong Cong Ky day" : "Dương công kỵ");
        if (SatChu(solar, l)) notes.Add(en ? "Sat Chu day" : "Sát chủ");
        if (ThuTu(solar, l)) notes.Add(en ? "Thu Tu day" : "Thụ tử");
        return notes;
    }

    // ---- Lý Thuần Phong (Ly - Thuan - Phong) hour table ----

    // Six states (lục diệu) by lunar month+day, counted from Đại An; native Vi/En names.
    private static readonly (string Vi, string En, bool Good)[] LucNham =
    [
        ("Đại an", "Dai An (Great Peace)", true), ("Lưu niên", "Luu Nien (Delay)", false), ("Tốc hỷ", "Toc Hy (Quick Joy)", true),
        ("Xích khẩu", "Xich Khau (Quarrel)", false), ("Tiểu cát", "Tieu Cat (Small Luck)", true), ("Không vong", "Khong Vong (Void)", false),
    ];

    /// <summary>Twelve 2-hour windows of a day, each carrying its state; hours start at Tý (23:00).</summary>
    public static List<(string Chi, int StartHour, int EndHour, string State, bool Good)> LyThuanPhong(LunarDate l, bool en = false)
    {
        var list = new List<(string, int, int, string, bool)>();
        for (int b = 0; b < 12; b++)
        {
            // This equals (Month + Day + b − 2) mod 6. On month 1, day 1 the Tý window is Đại an,
            // and each later window, day or month moves one state on. With month and day from 1
            // upward the index is never negative.
            var s = LucNham[(l.Month + l.Day + b + 1 - 3) % 6];
            // Tý straddles midnight. b=0 gives 23–1, b=1 gives 1–3 and b=11 gives 21–23. The +24
            // keeps Tý's start from becoming −1.
            list.Add((VietLunarCalendar.ChiName(b, en), (b * 2 - 1 + 24) % 24, (b * 2 + 1) % 24, en ? s.En : s.Vi, s.Good));
        }
        return list;
    }

    // ---- Cửu Trạch, Kim Lâu, Hoang Ốc, Tam Tai ----

    private static readonly (string Vi, string En, bool Good)[] HoangOcs =
    [
        ("Nhất cát", "Nhat Cat (Good luck)", true), ("Nhì nghi", "Nhi Nghi (Favourable)", true), ("Tam địa sát", "Tam Dia Sat (Earth curse)", false),
        ("Tứ tấn tài", "Tu Tan Tai (Wealth)", true), ("Ngũ thọ tử", "Ngu Tho Tu (Death)", false), ("Lục hoang ốc", "Luc Hoang Oc (Empty house)", false),
    ];

    private static readonly (string Vi, string En, bool Good)[] CuuTrachs =
    [
        ("Trạch Lộc", "Trach Loc (Prosperity)", true), ("Trạch Phúc", "Trach Phuc (Blessing)", true), ("Trạch Đức", "Trach Duc (Virtue)", true),
        ("Trạch Bại", "Trach Bai (Ruin)", false), ("Trạch Hư", "Trach Hu (Decay)", false), ("Trạch Khốc", "Trach Khoc (Grief)", false),
        ("Trạch Quỷ", "Trach Quy (Ghost)", false), ("Trạch Tử", "Trach Tu (Death)", false), ("Trạch Bảo", "Trach Bao (Treasure)", true),
    ];

    /// <summary>One of nine house states by lunar age.</summary>
    public static (string State, bool Good) CuuTrach(int lunarAge, bool en = false)
    {
        // The double modulo keeps any age, even zero or negative, in 0..8. Age 9 gives Trạch Lộc
        // and age 10 gives Trạch Phúc.
        var em = CuuTrachs[((lunarAge % 9) + 9) % 9];
        return (en ? em.En : em.Vi, em.Good);
    }

    // Tam Tai: first chi of the three-year window, by birth-year chi group (chi % 4).
    private static readonly int[] TamTaiStart = [2, 11, 8, 5];

    public sealed record AgeInfo(int Age, string CanChi, string Animal, string Element, string KimLau, string HoangOc, bool HoangOcGood, bool TamTai, string TamTaiYears, bool GoodForBuilding, bool GoodForWedding);

    /// <summary>Per-year age report: Kim Lâu, Hoang Ốc and Tam Tai for a birth year in a given lunar year.</summary>
    public static AgeInfo AgeReport(int birthYearLunar, int forLunarYear, bool en = false)
    {
        // Ages count inclusively: someone born in 1990 is 36 in 2025.
        int age = forLunarYear - birthYearLunar + 1;
        int can = VietLunarCalendar.YearCanIndex(birthYearLunar), chi = VietLunarCalendar.YearChiIndex(birthYearLunar);
        // Kim Lâu applies when age mod 9 is 1, 3, 6 or 8. Null means none, and both suitability
        // flags test that null.
        var star = (age % 9) switch { 1 => en ? "Kim Lau Than (self)" : "Kim lâu thân", 3 => en ? "Kim Lau The (spouse)" : "Kim lâu thê", 6 => en ? "Kim Lau Tu (children)" : "Kim lâu tử", 8 => en ? "Kim Lau Luc Suc (livestock)" : "Kim lâu lục súc", _ => null };
        // Hoang Ốc is the age's tens plus units, plus 5, mod 6. Age 20 gives 7, which is Nhì nghi,
        // and age 36 gives 14, which is Tam địa sát. From age 100 the tens term is age / 10, e.g.
        // 10.
        var oc = HoangOcs[((age / 10) + (age % 10) + 5) % 6];
        string ocv = en ? oc.En : oc.Vi;
        bool ocGood = oc.Good;
        // Branches four apart share chi % 4, so each triple-harmony group shares one Tam Tai
        // window.
        int taiStart = TamTaiStart[chi % 4];
        // True when the target year's branch is the start branch or one of the two after it. The
        // +12 keeps the difference non-negative.
        bool tai = (VietLunarCalendar.YearChiIndex(forLunarYear) - taiStart + 12) % 12 < 3;
        string taiYears = string.Join(", ", [VietLunarCalendar.ChiName(taiStart, en), VietLunarCalendar.ChiName((taiStart + 1) % 12, en), VietLunarCalendar.ChiName((taiStart + 2) % 12, en)]);
        // Building needs no Kim Lâu, a good Hoang Ốc and no Tam Tai. A wedding only needs no Kim
        // Lâu.
        return new AgeInfo(age, VietLunarCalendar.YearName(birthYearLunar, en), VietLunarCalendar.YearAnimal(birthYearLunar, en),
            VietLunarCalendar.NapAmName(can, chi, en), star, ocv, ocGood, tai, taiYears, star == null && ocGood && !tai, star == null);
    }

    /// <summary>Borrow-year scan: birth years whose age is Hoang Ốc-auspicious, not Kim Lâu and not Tam Tai, within the range.</summary>
    public static int[] BorrowYears(int forLunarYear, int minAge = 20, int maxAge = 70)
    {
        var list = new List<int>();
        // Birth years run so that ages go from maxAge down to minAge inclusive. For 2025 with
        // 20..70 that is 1956..2006, returned in ascending order. If minAge is above maxAge the
        // result is empty.
        for (int by = forLunarYear - maxAge + 1; by <= forLunarYear - minAge + 1; by++)
            if (AgeReport(by, forLunarYear, false).GoodForBuilding) list.Add(by);
        return [.. list];
    }

    /// <summary>Activities for the good-day finder.</summary>
    public enum GoodDayActivity { Wedding, Opening, Groundbreaking, MoveIn, Travel, Contract, Burial }

    public sealed record GoodDayResult(DateTime Date, string Lunar, string Truc, string Star, bool StarGood, string GoodHours, string Reason, int Score);

    private static readonly (string Vi, string En)[] Activities =
    [
        ("Cưới hỏi", "Wedding"), ("Khai trương", "Opening"), ("Động thổ", "Groundbreaking"), ("Nhập trạch", "Moving In"),
        ("Xuất hành", "Travel"), ("Ký kết", "Signing Contracts"), ("An táng", "Burial"),
    ];

    /// <summary>
    /// Activities rows follow GoodDayActivity declaration order, because the cast uses the enum's
    /// position.
    /// </summary>
    public static string ActivityName(GoodDayActivity a, bool en = false) => en ? Activities[(int)a].En : Activities[(int)a].Vi;

    // Suitable Truc indexes per activity, best first.
    private static readonly int[][] ActivityTrucs =
    [
        [4, 8, 10, 2], // wedding
        [0, 2, 8, 10], // opening
        [4, 8, 10], // groundbreaking
        [4, 8, 10, 2], // moving in
        [0, 4, 8, 10], // travel
        [4, 8, 10], // contract
        [1, 4, 8], // burial
    ];
    // Almanac activity codes per activity.
    private static readonly string[][] ActivityCodes =
    [
        ["嫁娶"], ["开市"], ["动土"], ["入宅", "移徙"], ["出行"], ["立券", "交易"], ["安葬"],
    ];

    /// <summary>
    /// Good days of one solar month for an activity: hoàng đạo days whose trực suits the activity
    /// or whose almanac lists it as advised, leaving out days the almanac warns against for it,
    /// the avoid-days (Tam nương, Nguyệt kỵ, Dương công kỵ, Sát chủ, Thụ tử) and, with a lunar
    /// birth year, days whose chi clashes with that year's chi. Score: 2 when the almanac advises
    /// the activity, plus 1 when the trực suits it. In date order.
    /// </summary>
    public static List<GoodDayResult> FindGoodDays(int year, int month, GoodDayActivity activity, int? bornLunarYear, bool en = false)
    {
        var list = new List<GoodDayResult>();
        var trucs = ActivityTrucs[(int)activity];
        var codes = ActivityCodes[(int)activity];
        for (int d = 1; d <= DateTime.DaysInMonth(year, month); d++)
        {
            var day = new DateTime(year, month, d);
            var l = VietLunarCalendar.ToLunar(day);
            if (!VietLunarCalendar.DayGod(day, l).good) continue;
            if (BadDayNotes(day, l).Count > 0) continue;
            if (bornLunarYear is int by && (VietLunarCalendar.DayChiIndex(day) - VietLunarCalendar.YearChiIndex(by) + 12) % 12 == 6) continue;
            var (yi, ji) = HoangLich.Raw(day);
            if (codes.Any(ji.Contains)) continue;
            bool almanac = codes.Any(yi.Contains);
            int ti = TrucIndex(day, l);
            bool trucOk = Array.IndexOf(trucs, ti) >= 0;
            if (!almanac && !trucOk) continue;
            var truc = TrucOf(day, l, en);
            var star = StarOf(day, en);
            string reason = almanac
                ? (en ? "The almanac advises " + ActivityName(activity, true).ToLowerInvariant() : "Hoàng lịch ghi nên " + ActivityName(activity).ToLowerInvariant())
                : (en ? "Truc " + truc.Name + " suits it" : "Trực " + truc.Name + " hợp việc");
            list.Add(new GoodDayResult(day, VietLunarCalendar.LongLunar(l, en), truc.Name, star.Name, star.Good,
                VietLunarCalendar.GoodHoursText(day, en), reason, (almanac ? 2 : 0) + (trucOk ? 1 : 0)));
        }
        return list;
    }

    // Five elements.
    private static readonly (string Vi, string En)[] Elements =
    [
        ("Kim", "Metal"), ("Thủy", "Water"), ("Mộc", "Wood"), ("Hỏa", "Fire"), ("Thổ", "Earth"),
    ];
    // Nạp âm element of each sexagenary pair (index = cycle position / 2).
    private static readonly int[] NapAmElement =
    [
        0, 3, 2, 4, 0, 3, 1, 4, 0, 2,
        1, 4, 3, 2, 1, 0, 3, 2, 4, 0,
        3, 1, 4, 0, 2, 1, 4, 3, 2, 1,
    ];

    /// <summary>Nạp âm element index 0..4 of a lunar year.</summary>
    public static int YearElement(int lunarYear)
    {
        int c = VietLunarCalendar.YearCanIndex(lunarYear), k = VietLunarCalendar.YearChiIndex(lunarYear);
        // (6c − 5k) mod 60 is the cycle position whose stem is c and whose branch is k. This holds
        // because a year's stem and branch indexes share parity. Two consecutive positions share
        // one element, so halving gives 0..29. Example: c=2, k=2 gives position 2, entry 1, which
        // is Fire.
        return NapAmElement[((6 * c - 5 * k) % 60 + 60) % 60 / 2];
    }

    public static string ElementName(int e, bool en = false) => en ? Elements[e].En : Elements[e].Vi;

    public sealed record CoupleItem(string Label, string Verdict, int Points);
    public sealed record CoupleInfo(string A, string B, List<CoupleItem> Items, int Score, string Summary);
    public sealed record PersonInfo(int LunarYear, string YearName, int Element, int Cung);
    public sealed record CoupleFull(PersonInfo Male, PersonInfo Female, List<CoupleItem> Items, int Score, string Summary);

    // Trigram of each Cung palace number (1..9, 5 unused): name, element, East group.
    private static readonly (string Vi, string En, int Element, bool East)[] Trigrams =
    [
        default, ("Khảm", "Kan", 1, true), ("Khôn", "Kun", 4, false), ("Chấn", "Zhen", 2, true), ("Tốn", "Xun", 2, true),
        default, ("Càn", "Qian", 0, false), ("Đoài", "Dui", 0, false), ("Cấn", "Gen", 4, false), ("Ly", "Li", 3, true),
    ];

    /// <summary>A person's Cung palace (1..9) from the birth lunar year: (11 − y mod 9) mod 9 for men, (4 + y mod 9) mod 9 for women, 0→9, with 5→2 (men) / 5→8 (women).</summary>
    public static int CungPhi(int lunarYear, bool male)
    {
        // The double modulo keeps r in 0..8 even for negative years. For 1990, r = 1: a man gets
        // (11 − 1) mod 9 = 1 (Khảm), and a woman gets 5, which is moved to 8 (Cấn).
        int r = ((lunarYear % 9) + 9) % 9;
        int cung = male ? (11 - r) % 9 : (r + 4) % 9;
        // A result of 0 stands for palace 9. Palace 5 has no trigram, so the next line moves it
        // according to sex.
        if (cung == 0) cung = 9;
        if (cung == 5) cung = male ? 2 : 8;
        return cung;
    }

    /// <summary>
    /// Entries 0 and 5 are default, giving a null name, element 0 and not East. CungPhi never
    /// returns either.
    /// </summary>
    public static string CungName(int n, bool en = false) => en ? Trigrams[n].En : Trigrams[n].Vi;
    public static int CungElement(int n) => Trigrams[n].Element;
    public static bool CungEast(int n) => Trigrams[n].East;

    // Du Nien relation between two Cung palaces (either order); Kind indexes DuNienNames.
    private static readonly (int A, int B, int Kind)[] DuNien =
    [
        (1, 4, 1), (9, 3, 1), (6, 7, 1), (2, 8, 1), // Sinh Khí
        (1, 3, 2), (9, 4, 2), (6, 8, 2), (2, 7, 2), // Thiên Y
        (1, 9, 3), (3, 4, 3), (6, 2, 3), (8, 7, 3), // Diên Niên
        (1, 2, 4), (9, 6, 4), (3, 7, 4), (4, 8, 4), // Tuyệt Mệnh
        (1, 8, 5), (9, 7, 5), (3, 6, 5), (4, 2, 5), // Ngũ Quỷ
        (1, 6, 6), (9, 2, 6), (3, 8, 6), (4, 7, 6), // Lục Sát
        (1, 7, 7), (9, 8, 7), (3, 2, 7), (4, 6, 7), // Họa Hại
    ];
    /// <summary>
    /// Index 0 is Phục vị and is reached only through DuNienKind's fallbacks. Rows 1..7 match the
    /// Kind values in DuNien. Points top out at 4, which the divisor 16 in CoupleByBirth assumes.
    /// </summary>
    private static readonly (string Vi, string En, int Points)[] DuNienNames =
    [
        ("Phục vị (tốt)", "Stability (good)", 3), ("Sinh khí (rất tốt)", "Prosperity (very good)", 4),
        ("Thiên y (rất tốt)", "Heavenly doctor (very good)", 4), ("Diên niên (rất tốt)", "Longevity (very good)", 4),
        ("Tuyệt mệnh (rất xấu)", "Total loss (very bad)", 0), ("Ngũ quỷ (xấu)", "Five ghosts (bad)", 0),
        ("Lục sát (xấu)", "Six killings (bad)", 1), ("Họa hại (xấu)", "Mishap (bad)", 1),
    ];

    /// <summary>Du Nien kind between two Cung palaces; same palace or unlisted pair gives 0 (Phục vị).</summary>
    public static int DuNienKind(int a, int b)
    {
        // The lookup ignores argument order and scans all 28 rows. A pair missing from the table
        // is treated like the same palace, Phục vị (3 points).
        if (a == b) return 0;
        foreach (var (x, y, kind) in DuNien) if ((x == a && y == b) || (x == b && y == a)) return kind;
        return 0;
    }

    /// <summary>One person's lunar year, year name, year element and Cung palace from the birth date.</summary>
    public static PersonInfo Person(DateTime birth, bool male, bool en = false)
    {
        // The year comes from the lunar calendar, so a birth before the lunar new year counts
        // toward the previous year. The time of day is dropped.
        int y = VietLunarCalendar.ToLunar(birth.Date).Year;
        return new PersonInfo(y, VietLunarCalendar.YearName(y, en), YearElement(y), CungPhi(y, male));
    }

    /// <summary>Couple compatibility from both birth dates (male first): year items + palace du-nien + palace-element fit, scaled to 0..10.</summary>
    public static CoupleFull CoupleByBirth(DateTime maleBirth, DateTime femaleBirth, bool en = false)
    {
        // The palace depends on sex, so the male birth date must be passed first.
        var m = Person(maleBirth, true, en);
        var f = Person(femaleBirth, false, en);

        // Start from the couple-year items (max 10 pts), then append two palace items (max 6 pts).
        var items = new List<CoupleItem>(Couple(m.LunarYear, f.LunarYear, en).Items);

        // Du Nien between the two palaces.
        int duNien = DuNienKind(m.Cung, f.Cung);
        items.Add(new CoupleItem(
            en ? $"Life palace {CungName(m.Cung, true)} – {CungName(f.Cung, true)}" : $"Cung {CungName(m.Cung, false)} – {CungName(f.Cung, false)}",
            en ? DuNienNames[duNien].En : DuNienNames[duNien].Vi, DuNienNames[duNien].Points));

        // Palace elements: generating / same / conflicting.
        int me = CungElement(m.Cung), fe = CungElement(f.Cung);
        int eTerm; string eName;
        // Elements run Metal, Water, Wood, Fire, Earth, so each one generates the next and Earth
        // wraps back to Metal. Adjacency in either direction counts.
        if ((me + 1) % 5 == fe || (fe + 1) % 5 == me) { eTerm = 2; eName = en ? "generating (good)" : "tương sinh (tốt)"; }
        else if (me == fe) { eTerm = 1; eName = en ? "same element (fair)" : "bình hòa (khá)"; }
        else { eTerm = 0; eName = en ? "conflicting (bad)" : "tương khắc (xấu)"; }
        items.Add(new CoupleItem(
            en ? $"Palace element {ElementName(me, true)} – {ElementName(fe, true)}" : $"Thiên mệnh {ElementName(me, false)} – {ElementName(fe, false)}",
            eName, eTerm));

        // The divisor 16 is the most the five items can give: 4+4+2 from the year items, 4 from Du
        // Nien and 2 from the palace elements. A raw 12 gives 7.5, which rounds away from zero to
        // 8, and 13 gives 8.125, which becomes 8. The verdict thresholds then read this 0..10
        // value, not the inner Couple total.
        int totalScore = (int)Math.Round(items.Sum(i => i.Points) * 10.0 / 16, MidpointRounding.AwayFromZero);
        string verdict = totalScore >= 8 ? (en ? "Very compatible" : "Rất hợp")
            : totalScore >= 6 ? (en ? "Compatible" : "Hợp")
            : totalScore >= 4 ? (en ? "Average" : "Trung bình")
            : (en ? "Not compatible (folk remedies exist)" : "Không hợp (dân gian có cách hóa giải)");
        return new CoupleFull(m, f, items, totalScore, verdict);
    }

    /// <summary>Couple compatibility from both lunar years (male first); score 0..10 from three judgments (4+4+2).</summary>
    public static CoupleInfo Couple(int yearA, int yearB, bool en = false) // yearA = male, yearB = female
    {
        // The stem label is the first space-separated word of the year name.
        string sName(int y) => VietLunarCalendar.YearName(y, en).Split(' ')[0];
        var items = new List<CoupleItem>();

        // Element: metal(0), water(1), wood(2), fire(3), earth(4)
        int me = YearElement(yearA), fe = YearElement(yearB);
        int eS; string eVerdict;
        // This is the same adjacency rule as the palace check, scored 4 for generating, 2 for same
        // and 0 otherwise.
        if ((me + 1) % 5 == fe || (fe + 1) % 5 == me) { eS = 4; eVerdict = en ? "generating (very good)" : "tương sinh (rất tốt)"; }
        else if (me == fe) { eS = 2; eVerdict = en ? "same element (fair)" : "bình hòa (khá)"; }
        else { eS = 0; eVerdict = en ? "conflicting (bad)" : "tương khắc (xấu)"; }
        items.Add(new CoupleItem(en ? $"Element {ElementName(me, true)} – {ElementName(fe, true)}" : $"Mệnh {ElementName(me, false)} – {ElementName(fe, false)}", eVerdict, eS));

        // Chi: tam hop 4 / luc hop 4 / luc xung 0 / tu hanh xung 1 / same 2 / other 2
        int zi = VietLunarCalendar.YearChiIndex(yearA), zj = VietLunarCalendar.YearChiIndex(yearB);
        // Checks run in order and the first match wins. Branches 11 and 2 are three apart, yet
        // they sum to 1, so they score six harmony (4) rather than four-way clash (1). The +12
        // keeps diff in 0..11.
        int diff = (zj - zi + 12) % 12;
        int zS; string zVerdict;
        if (diff is 4 or 8) { zS = 4; zVerdict = en ? "triple harmony (very good)" : "tam hợp (rất tốt)"; }
        else if ((zi + zj) % 12 == 1) { zS = 4; zVerdict = en ? "six harmony (very good)" : "lục hợp (rất tốt)"; }
        else if (diff == 6) { zS = 0; zVerdict = en ? "direct clash (bad)" : "lục xung (xấu)"; }
        else if (diff is 3 or 9) { zS = 1; zVerdict = en ? "four-way clash (not good)" : "tứ hành xung (không tốt)"; }
        else if (diff == 0) { zS = 2; zVerdict = en ? "same sign (fair)" : "cùng tuổi (khá)"; }
        else { zS = 2; zVerdict = en ? "neutral" : "bình thường"; }
        items.Add(new CoupleItem(en ? $"Branch {VietLunarCalendar.ChiName(zi, true)} – {VietLunarCalendar.ChiName(zj, true)}" : $"Chi {VietLunarCalendar.ChiName(zi, false)} – {VietLunarCalendar.ChiName(zj, false)}", zVerdict, zS));

        // Stem (Can): five apart combines (2), four or six apart clashes (0), otherwise neutral (1).
        int kI = VietLunarCalendar.YearCanIndex(yearA), kJ = (VietLunarCalendar.YearCanIndex(yearB) - kI + 10) % 10;
        int kS = kJ == 5 ? 2 : kJ is 4 or 6 ? 0 : 1;
        string kVerdict = kJ == 5 ? (en ? "harmonious (good)" : "tương hợp (tốt)") : kS == 0 ? (en ? "clashing (bad)" : "tương xung (xấu)") : (en ? "neutral" : "bình thường");
        items.Add(new CoupleItem(en ? $"Stem {sName(yearA)} – {sName(yearB)}" : $"Can {sName(yearA)} – {sName(yearB)}", kVerdict, kS));

        // The maximum is 4+4+2 = 10, so the thresholds read the raw sum directly.
        int total = eS + zS + kS;
        string verdict = total >= 8 ? (en ? "Very compatible" : "Rất hợp") : total >= 6 ? (en ? "Compatible" : "Hợp") : total >= 4 ? (en ? "Average" : "Trung bình") : (en ? "Not compatible (folk remedies exist)" : "Không hợp (dân gian có cách hóa giải)");
        return new CoupleInfo(VietLunarCalendar.YearName(yearA, en), VietLunarCalendar.YearName(yearB, en), items, total, verdict);
    }
}
