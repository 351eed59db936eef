/*
 * Builds extra calendar content on top of VietLunarCalendar and LunarReminderLogic. Cards takes a
 * start date and assembles countdown cards: Gregorian New Year, the next Tết, the first qualifying
 * holiday and the next personal reminder. Holiday titles are shortened through the Short table.
 * Seasonal24 and Zodiac are separate lookups into fixed tables. Every text-producing member takes
 * an en flag and uses L to choose English or Vietnamese, and the only shared state is these
 * read-only static tables.
 */
using System;
using System.Collections.Generic;

namespace SysInfoWpf.Services;

/// <summary>
/// Feature packs on top of <see cref="VietLunarCalendar"/>: countdown cards
/// (New Year, Tết, next holiday, your next reminder), short holiday names,
/// wellness tips for the 24 solar terms, and a zodiac sign. Pure and unit-testable.
/// </summary>
public static class LunarExtras
{
    /// <summary>
    /// Returns the English text when en is true, otherwise the Vietnamese; note the argument order
    /// is Vietnamese first, then English.
    /// </summary>
    private static string L(bool en, string vi, string e) => en ? e : vi;

    /// Countdown cards: New Year's Day, Lunar New Year, the next holiday and the next personal reminder.
    public static List<LunarCountdownCard> Cards(DateTime from, LunarReminderData? mine, bool en)
    {
        // Truncating to midnight matters because TimeSpan.Days truncates. With a 15:00 start, a
        // day nine hours after the next midnight would count one day short.
        from = from.Date;
        var cards = new List<LunarCountdownCard>();

        // Next Tết Dương lịch
        var ny = new DateTime(from.Year + 1, 1, 1);
        // The target is always 1 January of the following year, even when from is 1 January
        // itself. So 31 December gives 1, and 1 January gives 365 or 366, never 0.
        cards.Add(new LunarCountdownCard(L(en, "Tết Dương lịch", "New Year's Day"),
            L(en, "Tết Dương lịch", "New Year's Day"), ny, (ny - from).Days, false, "🎆"));

        // Next Tết Âm lịch
        int lny = VietLunarCalendar.ToLunar(from).Year;
        // Starts from Tết of the lunar year containing from. If that Tết is today or already past,
        // the next year's Tết is used instead, so on Tết day the countdown shows roughly a year
        // rather than 0.
        var tet = VietLunarCalendar.TetOf(lny);
        if (tet <= from) tet = VietLunarCalendar.TetOf(lny + 1);
        // The year name comes from the lunar year of the chosen tet date rather than from lny, so
        // it follows whichever of the two Tết dates was picked.
        string yearName = VietLunarCalendar.YearName(VietLunarCalendar.ToLunar(tet).Year, en);
        cards.Add(new LunarCountdownCard(L(en, "Tết Âm lịch", "Lunar New Year"),
            L(en, "Tết " + yearName, "Tet " + yearName), tet, (tet - from).Days, false, "🏮"));

        // Next holiday (excluding the two already covered above)
        for (var d = from.AddDays(1); d <= from.AddDays(400); d = d.AddDays(1))
        {
            // Scans day by day from tomorrow through 400 days ahead. On each day the first holiday
            // that survives the filters is taken, and the outer break stops at the first such day.
            // If nothing qualifies in that window, no holiday card is added.
            VietHoliday? next = null;
            foreach (var h in VietLunarCalendar.Holidays(d))
            {
                // skip New Year's Day and the days around Tết, which have their own cards
                if (!h.Lunar && h.Day == 1 && h.Month == 1) continue;
                // Lunar days 1–4 of month 1 and lunar days 29 and later of month 12 are excluded,
                // along with solar 1 January, because the two cards above already cover those
                // dates.
                if (h.Lunar && h.Month == 1 && h.Day <= 4) continue;
                if (h.Lunar && h.Month == 12 && h.Day >= 29) continue;
                next = h;
                break;
            }
            // Days with no holidays, or with only excluded ones, move on to the next day.
            if (next is null) continue;
            cards.Add(new LunarCountdownCard(L(en, "Ngày lễ gần nhất", "Next holiday"),
                ShortName(next, en), d, (d - from).Days, false, next.Lunar ? "🪷" : "🎉"));
            break;
        }

        // Next personal reminder
        (LunarReminder r, DateTime d)? rem = LunarReminderLogic.Next(mine, from.AddDays(1), 400);
        // The reminder search also starts tomorrow and spans 400 days, and mine may be null. This
        // is the only card built with true as its fifth argument. When nothing is found the card
        // is omitted, so the list holds two to four cards.
        if (rem is not null)
            cards.Add(new LunarCountdownCard(L(en, "Nhắc nhở sắp tới", "Next reminder"),
                rem.Value.r.Title, rem.Value.d, (rem.Value.d - from).Days, true,
                LunarReminderLogic.KindIcon(rem.Value.r.Kind)));

        // Cards keep a fixed order (New Year, Tết, holiday, reminder) and are not sorted by days
        // remaining.
        return cards;
    }

    /// Holiday name shortened for cards.
    private static readonly Dictionary<string, (string vi, string en)> Short = new()
    {
        ["Ngày thành lập Quân đội Nhân dân Việt Nam"] = ("Ngày Quân đội Nhân dân", "People's Army Day"),
        ["Ngày thành lập Đảng Cộng sản Việt Nam"] = ("Ngày thành lập Đảng", "Party Founding Day"),
        ["Ngày thành lập Đoàn TNCS Hồ Chí Minh"] = ("Ngày thành lập Đoàn", "Youth Union Day"),
        ["Ngày Báo chí Cách mạng Việt Nam"] = ("Ngày Báo chí Việt Nam", "Press Day"),
        ["Ngày sinh Chủ tịch Hồ Chí Minh"] = ("Sinh nhật Bác Hồ", "Ho Chi Minh's Birthday"),
        ["Rằm tháng Giêng (Tết Nguyên Tiêu)"] = ("Rằm tháng Giêng", "Lantern Festival"),
        ["Ngày Giải phóng miền Nam"] = ("Giải phóng miền Nam", "Reunification Day"),
        ["Ngày Thương binh Liệt sĩ"] = ("Thương binh Liệt sĩ", "Martyrs' Day"),
    };

    /// <summary>
    /// Matches on the holiday's full Vietnamese name. Names not found in Short fall back to the
    /// holiday's own En or Vi text.
    /// </summary>
    public static string ShortName(VietHoliday h, bool en)
        => Short.TryGetValue(h.Vi, out var s) ? (en ? s.en : s.vi) : (en ? h.En : h.Vi);

    /// <summary>
    /// 24 tiết khí: two wellness tips per solar term, in Vietnamese and English.
    /// </summary>
    private static readonly (string i1, string i2, string e1, string e2)[] Seasonal =
    {
        ("Rau xanh, đậu, cá; bớt đồ chiên rán.", "Ngủ sớm dậy sớm, đi bộ nhẹ buổi sáng.",
         "Greens, beans, fish; less fried food.", "Early to bed, early to rise, light morning walks."),
        ("Ăn thanh đạm, nhiều rau mầm, trái cây.", "Dọn dẹp, phơi nắng sớm, giữ ấm khi trời ẩm.",
         "Light meals, sprouts and fruit.", "Tidy up, get early sun, keep warm in damp weather."),
        ("Ý dĩ, đậu đỏ giúp bớt ẩm; hạn chế đồ ngọt.", "Giữ nhà khô thoáng, tránh ngồi lâu chỗ ẩm.",
         "Barley and red beans against damp; limit sweets.", "Keep the house dry and airy; avoid sitting in damp spots."),
        ("Uống đủ nước, ăn rau má, bí xanh.", "Ngủ trưa ngắn, tránh nắng gắt 11–15 giờ.",
         "Drink enough water; pennywort, winter melon.", "Short naps; avoid harsh sun 11 am–3 pm."),
        ("Canh chua, rau đắng, dưa hấu vừa phải.", "Tập nhẹ sáng sớm, mặc đồ thoáng.",
         "Sour soups, bitter greens, some watermelon.", "Light exercise at dawn; wear airy clothes."),
        ("Ăn nhạt, nhiều rau; bổ sung điện giải khi ra mồ hôi.", "Giữ phòng thoáng, ngủ đủ giấc.",
         "Less salt, more greens; electrolytes when sweating.", "Ventilate rooms; get enough sleep."),
        ("Chè đậu xanh, nước sắn, trái cây mát.", "Hạn chế ra nắng trưa; nghỉ ngơi xen kẽ.",
         "Mung bean soup, cooling fruit.", "Limit midday sun; take regular breaks."),
        ("Uống nước thường xuyên, ăn cháo loãng khi mệt.", "Tránh máy lạnh quá lạnh, chênh nhiệt lớn.",
         "Drink often; thin porridge when tired.", "Avoid very cold air-con and big temperature swings."),
        ("Thực phẩm mát, ít dầu mỡ, ít rượu bia.", "Nghỉ trưa, tránh vận động mạnh lúc nóng nhất.",
         "Cooling food, less grease and alcohol.", "Rest at noon; no heavy exercise at peak heat."),
        ("Lê, mật ong, củ sen giúp nhuận phổi.", "Đi ngủ sớm hơn, giữ ấm cổ họng buổi tối.",
         "Pear, honey, lotus root for the lungs.", "Sleep a bit earlier; keep the throat warm at night."),
        ("Bớt cay nóng, thêm rau củ, khoai.", "Tập hít thở sâu, đi bộ chiều mát.",
         "Less spicy food, more vegetables and sweet potato.", "Deep breathing; evening walks."),
        ("Ăn ấm, uống nước ấm; hạn chế đồ lạnh.", "Mặc thêm áo sáng sớm, giữ ấm chân.",
         "Warm food and drinks; fewer cold items.", "Add a layer at dawn; keep feet warm."),
        ("Ngũ cốc, hạt, bí đỏ; ăn đủ bữa.", "Ngủ sớm dậy sớm, giữ tinh thần thư thái.",
         "Grains, nuts, pumpkin; regular meals.", "Early to bed and rise; stay calm."),
        ("Canh nóng, gừng nhẹ; giữ ấm bụng.", "Giữ ấm cổ, ngực khi ra ngoài sáng sớm.",
         "Hot soups, a little ginger; keep the belly warm.", "Keep neck and chest warm early in the day."),
        ("Bổ sung đạm vừa phải, khoai, củ cải.", "Dưỡng da, uống đủ nước vì hanh khô.",
         "Moderate protein, sweet potato, radish.", "Moisturise and drink water in dry air."),
        ("Ăn ấm nóng, thêm thịt nạc, đậu.", "Ngủ đủ, tập nhẹ trong nhà khi lạnh.",
         "Warm food, lean meat, beans.", "Sleep well; light indoor exercise when cold."),
        ("Súp nóng, gừng, hành; bớt đồ sống lạnh.", "Giữ ấm đầu, cổ, chân; tránh gió lạnh.",
         "Hot soup, ginger, scallion; fewer raw cold foods.", "Keep head, neck and feet warm; avoid cold wind."),
        ("Ăn ấm, đủ chất; uống nước ấm.", "Khởi động kỹ trước khi tập; ngủ sớm.",
         "Warm, nourishing food; warm drinks.", "Warm up well before exercise; sleep early."),
        ("Bữa ăn ấm, thêm ngũ cốc nguyên hạt.", "Nghỉ ngơi nhiều, tránh thức khuya.",
         "Warm meals, whole grains.", "Rest more; avoid late nights."),
        ("Canh xương, gừng, quế vừa phải.", "Giữ ấm khi ra ngoài; ngâm chân nước ấm.",
         "Bone broth, some ginger and cinnamon.", "Bundle up outdoors; warm foot soaks."),
        ("Ăn nóng, đủ năng lượng; hạn chế rượu.", "Giữ ấm tối đa, cẩn thận rét đậm với người già.",
         "Hot, filling food; limit alcohol.", "Stay warm; take extra care of the elderly in deep cold."),
        ("Rau xuân, hẹ, giá; ăn nhẹ sau Tết.", "Vận động lại từ từ, ngủ đúng giờ.",
         "Spring greens, chives, sprouts; light meals after Tet.", "Ease back into exercise; keep regular sleep."),
        ("Ăn ấm, bớt ngọt béo; uống trà gừng.", "Giữ ấm khi mưa phùn, phòng cảm cúm.",
         "Warm food, fewer sweets and fats; ginger tea.", "Stay warm in drizzle; guard against flu."),
        ("Rau xanh, trái cây giàu vitamin C.", "Mở cửa thoáng khi trời khô, tập thể dục đều.",
         "Greens and vitamin C fruit.", "Air the house on dry days; exercise regularly."),
    };

    /// Both tips for a solar term, indexed by <paramref name="termIndex"/> (wrapped to 0..23).
    public static (string food, string daily) Seasonal24(int termIndex, bool en)
    {
        // The double modulo maps any integer into 0..23, including negatives. For example, -1 % 24
        // is -1, plus 24 gives 23, and 23 % 24 stays 23; an index of 25 maps to 1.
        var t = Seasonal[((termIndex % 24) + 24) % 24];
        return en ? (t.e1, t.e2) : (t.i1, t.i2);
    }

    /// Western zodiac name.
    public static string Zodiac(DateTime d, bool en)
    {
        // Encodes the date as an MMDD integer, so calendar order becomes numeric order; 21 March
        // becomes 321.
        int md = d.Month * 100 + d.Day;
        // Each entry holds the MMDD on which that sign begins, and the list must stay in ascending
        // order for the scan below to work.
        var signs = new[] { (120, "Bảo Bình", "Aquarius"), (219, "Song Ngư", "Pisces"), (321, "Bạch Dương", "Aries"),
            (420, "Kim Ngưu", "Taurus"), (521, "Song Tử", "Gemini"), (621, "Cự Giải", "Cancer"), (723, "Sư Tử", "Leo"),
            (823, "Xử Nữ", "Virgo"), (923, "Thiên Bình", "Libra"), (1023, "Thiên Yết", "Scorpio"),
            (1122, "Nhân Mã", "Sagittarius"), (1222, "Ma Kết", "Capricorn") };
        // The default is the last entry, Capricorn, which covers 1–19 January because values below
        // 120 match no start. The loop keeps the last start not greater than md. For example, 10
        // January (110) gives Capricorn, 25 December (1225) gives Capricorn, and 21 May (521)
        // gives Gemini.
        var sel = signs[11];
        foreach (var s in signs) if (md >= s.Item1) sel = s;
        return en ? sel.Item3 : sel.Item2;
    }
}
