/*
 * Turns a free-form Vietnamese or English reminder sentence into a QuickReminderResult, which
 * ToReminder then converts into a CustomReminder. Parse lowercases the text, pads it with spaces
 * and runs a fixed sequence of regex passes. Each pass that matches records a value and replaces
 * its match with one space, and whatever text is left becomes the title. Interval and relative
 * phrases are taken before daily, weekday, date, period and clock phrases. The final decision
 * prefers an interval, then daily or weekly repetition, then a relative time, then an absolute
 * date and time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services;

/// <summary>Kết quả phân tích một câu nhắc tự nhiên.</summary>
public sealed class QuickReminderResult
{
    public string Title = "";
    public DateTime? At;                          // nhắc 1 lần lúc thời điểm này
    public List<int> Times = new();               // giờ chạy (phút trong ngày) — lặp
    public int IntervalMinutes;                   // lặp mỗi N phút (nếu > 0)
    public int Days = 0b1111111;                  // thứ áp dụng (bit 0=T2 .. 6=CN)
    public bool Repeating => IntervalMinutes > 0 || Times.Count > 0;

    /// <summary>Tạo một mục nhắc từ kết quả phân tích.</summary>
    public CustomReminder ToReminder()
    {
        var r = new CustomReminder { Title = Title, Icon = "⏰", Days = Days };
        // The modes are tried in the same priority Parse uses: an interval wins over fixed times,
        // and fixed times win over a one-off At.
        if (IntervalMinutes > 0)
        {
            r.UseTimes = false;
            r.IntervalMinutes = IntervalMinutes;
        }
        else if (Times.Count > 0)
        {
            r.UseTimes = true;
            // Each minute-of-day value is formatted as HH:mm, e.g. 570 becomes "09:30".
            r.Times = string.Join(", ", Times.Select(m => $"{m / 60:00}:{m % 60:00}"));
        }
        else
        {
            r.UseTimes = true;
            r.OnceAt = At;
            // When At is null, the one-off reminder gets an empty Times string.
            r.Times = At.HasValue ? At.Value.ToString("HH:mm", CultureInfo.InvariantCulture) : "";
        }
        return r;
    }
}

/// <summary>
/// Phân tích một câu tiếng Việt/Anh thành lời nhắc: nội dung + lúc + lặp.
/// </summary>
public static class QuickReminderParser
{
    const RegexOptions O = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    public static QuickReminderResult? Parse(string text, DateTime now)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // The padding lets every pattern require whitespace on both sides even at the ends of the
        // text, e.g. "Mai họp" becomes " mai họp ".
        string t = " " + text.Trim().ToLowerInvariant() + " ";
        t = Regex.Replace(t, @"[!?;,]+", " ");
        t = Regex.Replace(t, @"\s+", " ");
        var r = new QuickReminderResult();

        // ── dẫn đề: "nhắc tôi", "remind me", "hãy", lặt vặt ──
        t = Rx(t, @"^\s*(hãy\s+|nhớ\s+)?(nhắc|báo|nhớ)(\s+(nhở|giùm|giúp|hộ|cho))?(\s+(tôi|anh|em|mình|tao|tớ|bố|mẹ|con|chị|ông|bà))?\s", " ");
        // Both lead-in patterns are anchored at the start and replaced with a space, which keeps
        // the leading-space invariant the later patterns rely on.
        t = Rx(t, @"^\s*remind\s+me(\s+to)?\s", " ");

        // ── lặp bằng KHOẢNG — "mỗi 30 phút" (kèm "một lần"/"1 lần") ──
        var m = Regex.Match(t, @"\s(mỗi|cứ|every)\s+(\d{1,4})\s*(phút|p|tiếng|giờ|h|minutes?|mins?|hours?)(\s+một\s+lần|\s+1\s+lần)?\s", O);
        if (m.Success)
        {
            int v = int.Parse(m.Groups[2].Value);
            // Hour units are multiplied by 60 before clamping to 5..1440, so "mỗi 2 tiếng" gives
            // 120, "every 1 min" gives 5 and "mỗi 48 giờ" gives 1440.
            r.IntervalMinutes = Math.Clamp(IsHourUnit(m.Groups[3].Value) ? v * 60 : v, 5, 1440);
            t = t.Remove(m.Index, m.Length).Insert(m.Index, " ");
        }

        // ── thời điểm tương đối: "sau 15 phút", "in 2 hours", "1 ngày nữa" ──
        DateTime? relative = null;
        m = Regex.Match(t, @"\s(sau|in)\s+(\d{1,4})\s*(phút|p|tiếng|giờ|ngày|minutes?|mins?|hours?|days?)(\s+nữa)?\s", O);
        if (!m.Success)  // "1 ngày nữa"
            m = Regex.Match(t, @"\s()(\d{1,4})\s*(phút|tiếng|giờ|ngày)\s+nữa\s", O);
        if (m.Success)
        {
            int v = int.Parse(m.Groups[2].Value);
            string u = m.Groups[3].Value;
            // Day units are detected by prefix first, then hour units, and anything else counts as
            // minutes.
            relative = u.StartsWith("ngày") || u.StartsWith("day") ? now.AddDays(v)
                : IsHourUnit(u) ? now.AddHours(v) : now.AddMinutes(v);
            t = t.Remove(m.Index, m.Length).Insert(m.Index, " ");
        }

        // ── lặp theo ngày — "mỗi ngày/sáng/tối/chiều/trưa" ──
        bool repeatsDaily = false, dailyPeriod = false;
        // Only the Vietnamese alternative fills group 2, so "daily" or "every day" leaves
        // dailyPeriod false.
        m = Regex.Match(t, @"\s(mỗi|hằng|hàng)\s+(ngày|sáng|tối|chiều|trưa)\s|\s(every\s*day|daily)\s", O);
        if (m.Success)
        {
            repeatsDaily = true;
            string g = m.Groups[2].Value;
            dailyPeriod = Is(g, "sáng|tối|chiều|trưa");
            // A matched part of day is put back into the text so the later part-of-day pass can
            // still pick it up and set the time.
            t = t.Remove(m.Index, m.Length).Insert(m.Index, dailyPeriod ? " " + g + " " : " ");
        }

        // ── thứ trong tuần — "thứ 3 hàng tuần", "chủ nhật", "mỗi sáng thứ 2" ──
        int weekDays = 0;
        foreach (Match wm in Regex.Matches(t, @"\s(?:(mỗi|hằng|hàng|every)\s+)?(thứ\s*(\d|hai|ba|tư|năm|sáu|bảy)|chủ\s*nhật|cn)(\s+(hằng|hàng)\s+tuần)?(?=\s)", O))
        {
            // A weekday counts as recurring only with a leading "every" word, a trailing weekly
            // phrase, or an earlier daily part of day; e.g. "mỗi sáng thứ 2" sets bit 0 (Monday).
            bool rec = wm.Groups[1].Success || wm.Groups[4].Success || dailyPeriod;
            if (rec) weekDays |= 1 << WeekdayIndex(wm.Groups[2].Value);
        }
        // Once any weekday is recurring, every weekday phrase is removed, including ones that did
        // not count as recurring.
        if (weekDays != 0)
            t = Rx(t, @"\s(?:(mỗi|hằng|hàng|every)\s+)?(thứ\s*(\d|hai|ba|tư|năm|sáu|bảy)|chủ\s*nhật|cn)(\s+(hằng|hàng)\s+tuần)?(?=\s)", " ");

        // ── ngày cụ thể: dd/mm, "ngày mai", "ngày kia", "hôm nay" ──
        DateTime? date = null;
        // The day-after-tomorrow phrases are checked first because "day after tomorrow" contains
        // "tomorrow".
        if (Take(ref t, @"\s(ngày\s+kia|ngày\s+mốt|mốt|day\s+after\s+tomorrow)\s")) date = now.Date.AddDays(2);
        else if (Take(ref t, @"\s(ngày\s+mai|mai|tomorrow)\s")) date = now.Date.AddDays(1);
        else if (Take(ref t, @"\s(hôm\s+nay|today)\s")) date = now.Date;
        // A numeric day/month found here replaces any keyword date chosen just above.
        m = Regex.Match(t, @"\s(?:ngày\s+)?(\d{1,2})[/-](\d{1,2})(?:[/-](\d{2,4}))?\s", O);
        if (m.Success)
        {
            int day = int.Parse(m.Groups[1].Value), mon = int.Parse(m.Groups[2].Value);
            int yr = m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : now.Year;
            // Two-digit years are read as 2000-based, e.g. 26 becomes 2026.
            if (yr < 100) yr += 2000;
            // An invalid date such as 31/2 is left in the text, where later passes or the title
            // can pick it up.
            if (TryDate(yr, mon, day, out var dt))
            {
                // Without an explicit year, a day already past this year moves to next year, e.g.
                // "5/1" said in March means January of the following year.
                if (!m.Groups[3].Success && dt < now.Date && TryDate(yr + 1, mon, day, out var next)) dt = next;
                date = dt;
                t = t.Remove(m.Index, m.Length).Insert(m.Index, " ");
            }
        }
        else
        {
            m = Regex.Match(t, @"\sngày\s+(\d{1,2})(?:\s+tháng\s+(\d{1,2}))?\s", O);
            if (m.Success)
            {
                int day = int.Parse(m.Groups[1].Value);
                int mon = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : now.Month;
                if (TryDate(now.Year, mon, day, out var dt))
                {
                    // A past day rolls to next year when a month was given, or else to next month;
                    // if that day does not exist in the new month or year, the past date is kept.
                    if (dt < now.Date) { var nm = now.AddMonths(1); dt = (m.Groups[2].Success ? TryDate(now.Year + 1, mon, day, out var n2) ? n2 : dt : TryDate(nm.Year, nm.Month, day, out var n3) ? n3 : dt); }
                    date = dt;
                    t = t.Remove(m.Index, m.Length).Insert(m.Index, " ");
                }
            }
        }
        // "thứ 3" không có "hàng tuần" → chỉ thứ đó
        if (date == null && weekDays == 0)
        {
            // With no date and no recurring weekday, a bare weekday means its next occurrence.
            m = Regex.Match(t, @"\s(thứ\s*(\d|hai|ba|tư|năm|sáu|bảy)|chủ\s*nhật|cn)(\s+(này|tới|sau|tuần\s+sau))?\s", O);
            if (m.Success)
            {
                int target = WeekdayIndex(m.Groups[1].Value);
                // DayOfWeek counts Sunday as 0, so this shifts it to the Monday = 0 indexing used
                // by WeekdayIndex and Days.
                int todayIdx = ((int)now.DayOfWeek + 6) % 7;
                int add = (target - todayIdx + 7) % 7;
                // The same weekday as today means one week ahead, never today.
                if (add == 0) add = 7;
                // "tuần sau" adds another week only when the target is less than a week away, e.g.
                // on a Monday "thứ 3 tuần sau" gives 1 + 7 = 8 days.
                if (m.Groups[4].Value.Contains("tuần sau") && add < 7) add += 7;
                date = now.Date.AddDays(add);
                t = t.Remove(m.Index, m.Length).Insert(m.Index, " ");
            }
        }

        // ── buổi trong ngày: sáng/trưa/chiều/tối (VN: chiều = PM) ──
        string? period = null;
        // A trailing "nay" or "mai" sets the date only if no date has been found yet.
        m = Regex.Match(t, @"\s(sáng|trưa|chiều|tối|đêm|khuya)(\s+(nay|mai))?\s", O);
        if (m.Success)
        {
            period = m.Groups[1].Value;
            if (m.Groups[3].Value == "mai" && date == null) date = now.Date.AddDays(1);
            if (m.Groups[3].Value == "nay" && date == null) date = now.Date;
            t = t.Remove(m.Index, m.Length).Insert(m.Index, " ");
        }

        // ── giờ: "9h10", "9:10", "9 giờ 10 phút", "9 giờ", "7 giờ rưỡi", "7 am" ──
        int? tod = null;
        m = Regex.Match(t, @"\s(?:lúc\s+|vào\s+lúc\s+|vào\s+|at\s+)?(\d{1,2})\s*(?:(h|giờ|g|:)\s*(\d{1,2})?\s*(?:phút|p)?|(rưỡi)|\s*(am|pm))(\s+rưỡi)?(?=\s)", O);
        // The match must have a unit, a half-hour word or am/pm, so a bare number is never read as
        // an hour.
        if (m.Success && (m.Groups[2].Success || m.Groups[4].Success || m.Groups[5].Success))
        {
            int h = int.Parse(m.Groups[1].Value);
            int min = m.Groups[3].Success ? int.Parse(m.Groups[3].Value)
                : (m.Groups[4].Success || m.Groups[6].Success ? 30 : 0);
            // This is 12-hour conversion: "7 pm" gives 19 and "12 am" gives 0.
            if (m.Groups[5].Value == "pm" && h < 12) h += 12;
            if (m.Groups[5].Value == "am" && h == 12) h = 0;
            // An out-of-range time such as 25h stays in the text and is not used.
            if (h < 24 && min < 60)
            {
                tod = h * 60 + min;
                t = t.Remove(m.Index, m.Length).Insert(m.Index, " ");
            }
        }

        // ── "lúc 7 giờ tối" / "vào 2 giờ chiều": đổi giờ theo buổi ──
        if (tod is { } tt && period != null)
        {
            int hourPart = tt / 60;
            // Afternoon and evening words move morning hours to PM, e.g. "7 giờ tối" turns 420
            // into 1140; night words move only hours 5–11, so 2 at night stays 02:00; the noon
            // word moves hours under 5, so 1 at noon becomes 13:00.
            if (Is(period, "chiều|tối") && hourPart < 12) tod += 720;            // chiều/tối = PM
            else if (Is(period, "đêm|khuya") && hourPart >= 5 && hourPart < 12) tod += 720;
            else if (Is(period, "trưa") && hourPart < 5) tod += 720;
        }

        // A part of day with no clock time gets a default: 08:00, 12:00, 15:00, 20:00, or 22:00
        // for the night words.
        if (tod == null && period != null)
            tod = Is(period, "sáng") ? 8 * 60 : Is(period, "trưa") ? 12 * 60 : Is(period, "chiều") ? 15 * 60 : Is(period, "tối") ? 20 * 60 : 22 * 60;

        // ── tiêu đề: phần còn lại, bỏ chữ nối vấn vơ ──
        string title = Regex.Replace(t, @"\s+", " ").Trim();
        // Three passes strip up to three stacked connector words from the start and up to three
        // filler words from the end.
        for (int i = 0; i < 3; i++)
        {
            title = Regex.Replace(title, @"^(lúc|vào|là|để|thì|rồi|phải|cần|to|at|on)\s+", "", O);
            title = Regex.Replace(title, @"\s+(nhé|nha|nhá|nhe|với|giùm|giúp|hộ|đấy|đó|please)$", "", O);
        }
        title = title.Trim(' ', '.', ':', '-');
        if (title.Length > 0) title = char.ToUpper(title[0], CultureInfo.CurrentCulture) + title[1..];
        r.Title = title;

        // ── quyết định ──
        if (r.IntervalMinutes > 0) return r;                                              // lặp theo khoảng
        // Daily or weekly reminders keep any found date out of the result and use one time, 08:00
        // by default, on the weekday mask or on all seven days (127).
        if (repeatsDaily || weekDays != 0)
        {
            r.Times.Add(tod ?? 8 * 60);
            r.Days = weekDays != 0 ? weekDays : 127;
            return r;
        }
        // A clock time with a relative offset but no date is placed on the offset's day, e.g. "1
        // ngày nữa lúc 9h" gives tomorrow at 09:00; otherwise the exact offset instant is used.
        if (relative != null) { r.At = tod != null && date == null ? relative.Value.Date.AddMinutes(tod.Value) : relative; return r; }
        // With no date and no time, At stays null and the result has no time at all.
        if (date == null && tod == null) return r;                                        // không tìm thấy thời điểm
        DateTime d = date ?? now.Date;
        DateTime at = d.AddMinutes(tod ?? 8 * 60);
        // Only a time with no stated date rolls to tomorrow when it has already passed; an
        // explicit past date is kept as is.
        if (date == null && at <= now) at = at.AddDays(1);                                // giờ đã qua hôm nay → mai
        r.At = at;
        return r;
    }

    // ── helpers ──
    static bool IsHourUnit(string u) => Is(u, "^(giờ|giờ|g|h|tiếng|hour|hours)$");
    /// <summary>
    /// A null word is never a match; unanchored patterns also match substrings.
    /// </summary>
    static bool Is(string? w, string pattern) => w != null && Regex.IsMatch(w, pattern, O);

    static int WeekdayIndex(string w)
    {
        w = Regex.Replace(w, @"\s+", " ").Trim();
        if (w.StartsWith("chủ") || w == "cn") return 6;
        string n = w.Replace("thứ", "").Trim();
        // Numbered days subtract 2 and are clamped: "thứ 2" gives 0, "thứ 1" gives 0 and "thứ 8"
        // gives 6.
        if (int.TryParse(n, out var num)) return Math.Clamp(num - 2, 0, 6);   // thứ 1 = T2
        if (Is(n, "hai")) return 0; if (Is(n, "ba")) return 1; if (Is(n, "tư")) return 2;
        // An unrecognised weekday word falls back to 0, which is Monday.
        if (Is(n, "năm")) return 3; if (Is(n, "sáu")) return 4; if (Is(n, "bảy")) return 5; return 0;
    }

    static bool TryDate(int y, int m, int d, out DateTime dt)
    {
        dt = default;
        // The month is checked before DaysInMonth is called, because DaysInMonth throws for months
        // outside 1–12; years are limited to 1900–2199.
        if (m < 1 || m > 12 || y < 1900 || y > 2199 || d < 1 || d > DateTime.DaysInMonth(y, m)) return false;
        dt = new DateTime(y, m, d);
        return true;
    }

    /// <summary>Thay pattern bằng repl theo RegexOptions O.</summary>
    static string Rx(string t, string pattern, string repl) => Regex.Replace(t, pattern, repl, O);

    /// <summary>
    /// Only the first match is removed, and the return value tells the caller whether it matched.
    /// </summary>
    static bool Take(ref string t, string pattern)
    {
        var m = Regex.Match(t, pattern, O);
        if (!m.Success) return false;
        t = t.Remove(m.Index, m.Length).Insert(m.Index, " ");
        return true;
    }
}
