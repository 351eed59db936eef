using System;
using System.Collections.Generic;
using System.Linq;

namespace SysInfoWpf.Services;

/// <summary>One reminder that is due right now, with the bilingual text already chosen.</summary>
public readonly struct DueReminder
{
    public DueReminder(string key, string title, string body, DateTime eventDate, int daysLeft, string icon = "🔔")
    { Key = key; Title = title; Body = body; EventDate = eventDate; DaysLeft = daysLeft; Icon = icon; }

    public readonly string Key;
    public readonly string Title;
    public readonly string Body;
    public readonly string Icon;
    public readonly DateTime EventDate;  // occurrence the reminder is about, for snoozing
    public readonly int DaysLeft;        // 0 today, 1 tomorrow, n ahead
}

/// <summary>
/// Which date a reminder refers to and when it should be shown. Pure date math.
/// </summary>
public static class LunarReminderLogic
{
    static string L(bool en, string vi, string e) => en ? e : vi;

    /// <summary>
    /// The next occurrence of this reminder in solar calendar terms, on or after from.
    /// Lunar occurrences are walked forward a lunar month at a time, so a date that
    /// falls on the 30th in a 29-day lunar month still fires, on the 29th.
    /// </summary>
    public static DateTime? NextOccurrence(LunarReminder r, DateTime from)
    {
        // Occurrences are date-only, and callers compare them with == and whole-day differences.
        from = from.Date;
        if (r.Repeat == ReminderRepeat.Once)
        {
            var d = r.Lunar ? LunarToSolar(r.Day, r.Month, r.Year, r.Leap) : SafeSolar(r.Year, r.Month, r.Day);
            // A one-off date already past yields null rather than a later year.
            return d.HasValue && d.Value >= from ? d : null;
        }

        if (r.Repeat == ReminderRepeat.Monthly)
        {
            if (!r.Lunar)
            {
                // The clamped day in the month after from's month is always on or after from, so
                // the loop never reaches its third pass. Day 30 from 31 March gives 30 March,
                // which is too early, then 30 April.
                for (int k = 0; k < 3; k++)
                {
                    // Only Year and Month of c are used, so AddMonths clamping from the 31st does
                    // no harm.
                    var c = from.AddMonths(k);
                    var d = new DateTime(c.Year, c.Month, Math.Min(r.Day, DateTime.DaysInMonth(c.Year, c.Month)));
                    if (d >= from) return d;
                }
                return null;
            }
            // Walk lunar months forward from from; the day is clamped into short months.
            var lf = VietLunarCalendar.ToLunar(from);
            // Back to the 1st of from's lunar month: from on lunar day 12 moves back 11 days.
            var cur = from.AddDays(1 - lf.Day);
            for (int k = 0; k < 3; k++)
            {
                int len = VietLunarCalendar.MonthLength(cur);
                // Day 30 in a 29-day month lands on its last day.
                var d = cur.AddDays(Math.Min(r.Day, len) - 1);
                if (d >= from) return d;
                // cur + len is the 1st of the next lunar month.
                cur = cur.AddDays(len);
            }
            return null;
        }

        // A lunar date in early solar January belongs to the previous lunar year, so lunar
        // reminders count in lunar years. Years are tried in ascending order, so the first hit is
        // the earliest.
        int baseYear = r.Lunar ? VietLunarCalendar.ToLunar(from).Year : from.Year;
        for (int dy = baseYear - 1; dy <= baseYear + 2; dy++)
        {
            // Leap is passed as false, so a leap-month date repeats on the regular month. Outside
            // lunar years 1800–2199 no occurrence exists.
            var d = r.Lunar ? LunarToSolar(r.Day, r.Month, dy, false) : SafeSolar(dy, r.Month, r.Day);
            if (d.HasValue && d.Value >= from) return d;
        }
        return null;
    }

    static DateTime? SafeSolar(int y, int m, int d)
    {
        // This also covers Year 0.
        if (y < 1 || m < 1 || m > 12 || d < 1) return null;
        return new DateTime(y, m, Math.Min(d, DateTime.DaysInMonth(y, m)));
    }

    /// <summary>
    /// A lunar date as a solar one. A missing 30th becomes the 29th in that month, the
    /// old calendar's rule for short months, so recurring lunar dates keep firing.
    /// </summary>
    public static DateTime? LunarToSolar(int day, int month, int year, bool leap)
    {
        if (day < 1 || day > 30 || month < 1 || month > 12 || year < 1800 || year > 2199) return null;
        var d = VietLunarCalendar.ToSolar(day, month, year, leap);
        // Only the 30th is retried. Any other failed conversion stays null.
        if (d == null && day == 30) d = VietLunarCalendar.ToSolar(29, month, year, leap);
        return d;
    }

    /// <summary>
    /// Which anniversary this occurrence is, for text like "giỗ lần thứ 5". Only
    /// recurring reminders have one, and only once the added year is actually known:
    /// an unknown birth year must not produce "tròn -2003 tuổi".
    /// </summary>
    public static string Ordinal(LunarReminder r, DateTime occurrence, bool en)
    {
        if (r.Year <= 0 || r.Repeat != ReminderRepeat.Yearly) return "";
        // The occurrence is converted back to its lunar year. Year 2020, lunar occurrence year
        // 2025: n = 5, "giỗ lần thứ 5" or "5th anniversary".
        int lunarYear = r.Lunar ? VietLunarCalendar.ToLunar(occurrence).Year : occurrence.Year;
        int n = lunarYear - r.Year;
        // The founding year itself, or a Year later than the occurrence, gets no text.
        if (n <= 0) return "";

        if (r.Kind == ReminderKind.DeathAnniversary) return L(en, $"giỗ lần thứ {n}", $"{n}{Suffix(n)} anniversary");
        if (r.Kind == ReminderKind.Birthday)         return L(en, $"tròn {n} tuổi", $"turns {n}");
        return L(en, $"tròn {n} năm", $"{n} years");
    }

    static string Suffix(int n)
    {
        // 11–13 take "th" at any hundred: 111th, 112th, but 21st, 22nd, 101st.
        int m = n % 100;
        if (m >= 11 && m <= 13) return "th";
        return (n % 10) switch { 1 => "st", 2 => "nd", 3 => "rd", _ => "th" };
    }

    public static string KindName(ReminderKind k, bool en) => k switch
    {
        ReminderKind.DeathAnniversary => L(en, "Ngày giỗ", "Death anniversary"),
        ReminderKind.Birthday         => L(en, "Sinh nhật", "Birthday"),
        ReminderKind.Anniversary      => L(en, "Ngày kỷ niệm", "Anniversary"),
        _                             => L(en, "Ngày nhắc", "Reminder"),
    };

    /// <summary>"12/8 (lunar) every year", for the manager's list only.</summary>
    public static string DateText(LunarReminder r, bool en)
    {
        string d = r.Repeat == ReminderRepeat.Monthly
            ? $"{r.Day}"
            : $"{r.Day}/{r.Month}" + (r.Repeat == ReminderRepeat.Once && r.Year > 0 ? $"/{r.Year}" : "");
        // Leap appears only on Once, the only repeat that uses it.
        string leap = r.Lunar && r.Leap && r.Repeat == ReminderRepeat.Once ? L(en, " (nhuận)", " (leap)") : "";
        string cal = r.Lunar ? L(en, "âm lịch", "lunar") : L(en, "dương lịch", "solar");
        string rep = r.Repeat switch
        {
            ReminderRepeat.Yearly => L(en, "hằng năm", "every year"),
            ReminderRepeat.Monthly => L(en, "hằng tháng", "every month"),
            _ => L(en, "một lần", "once"),
        };
        return r.Repeat == ReminderRepeat.Monthly
            ? L(en, $"ngày {d} {cal} {rep}", $"day {d} ({cal}) {rep}")
            : L(en, $"{d}{leap} {cal} {rep}", $"{d}{leap} ({cal}) {rep}");
    }

    static string WhenText(int daysLeft, bool en) => daysLeft switch
    {
        0 => L(en, "hôm nay", "today"),
        1 => L(en, "ngày mai", "tomorrow"),
        _ => L(en, $"còn {daysLeft} ngày", $"in {daysLeft} days"),
    };

    /// <summary>All enabled reminders that fall on one day.</summary>
    public static List<LunarReminder> On(LunarReminderData data, DateTime day)
    {
        var list = new List<LunarReminder>();
        if (data == null) return list;
        foreach (var r in data.Items)
        {
            if (!r.Enabled) continue;
            var occ = NextOccurrence(r, day);
            // The match counts only when the next occurrence from that day is the day itself.
            if (occ != null && occ.Value == day.Date) list.Add(r);
        }
        return list;
    }

    /// <summary>The nearest reminder within a few weeks, for the Details card.</summary>
    public static (LunarReminder Reminder, DateTime Occurrence)? Next(LunarReminderData data, DateTime from, int withinDays = 60)
    {
        (LunarReminder, DateTime)? best = null;
        if (data == null) return null;
        foreach (var r in data.Items)
        {
            if (!r.Enabled) continue;
            var occ = NextOccurrence(r, from);
            if (occ == null) continue;
            // from is reduced to its date because occurrences are date-only. Exactly withinDays
            // ahead still counts.
            if ((occ.Value - from.Date).TotalDays > withinDays) continue;
            // Strict < keeps the first reminder in list order on ties.
            if (best == null || occ.Value < best.Value.Item2) best = (r, occ.Value);
        }
        return best;
    }

    /// <summary>The icon for a reminder's kind.</summary>
    public static string KindIcon(ReminderKind k) => k switch
    {
        ReminderKind.Anniversary => "💞",
        ReminderKind.Birthday => "🎂",
        ReminderKind.DeathAnniversary => "🕯",
        _ => "📌",
    };

    /// <summary>Everything that should be shown now: custom reminders, new/full moon days and major lunar holidays.</summary>
    public static List<DueReminder> Due(LunarReminderData data, DateTime now, ISet<string> fired, bool en)
    {
        var due = new List<DueReminder>();
        if (data == null) return due;

        var today = now.Date;

        void Builtin(string id, string title, DateTime occ, int daysBefore, string extra)
        {
            int left = (occ - today).Days;
            // Days outside the window produce nothing.
            if (left < 0 || left > daysBefore) return;
            // A built-in occasion gets only two keys, heads-up and day-of. A heads-up fires once
            // however many days it spends in the window.
            int kind = left == 0 ? 0 : 1;
            // The heads-up fires on the first day of the window at DefaultHour. With ahead 1 and a
            // 15th on day d, it fires on d − 1 at 07:00.
            DateTime fire = kind == 0 ? occ : occ.AddDays(-daysBefore);
            if (fire.AddHours(data.DefaultHour) > now) return;
            // SaveFired prunes by the yyyyMMdd segment. Holidays are keyed by their Vietnamese
            // name, so two on one day stay distinct.
            string key = $"{id}|{occ:yyyyMMdd}|{kind}";
            if (fired.Contains(key)) return;
            string when = WhenText(left, en);
            string lunar = VietLunarCalendar.LongLunar(VietLunarCalendar.ToLunar(occ), en);
            string body = L(en, $"{occ:dd/MM/yyyy} ({lunar}) · {when}", $"{occ:dd/MM/yyyy} ({lunar}) · {when}")
                        + (extra.Length > 0 ? "\n" + extra : "");
            // Only ids starting with "hol" get the lantern. The moon ids get the moon.
            due.Add(new DueReminder(key, title, body, occ, left, id.StartsWith("hol", StringComparison.Ordinal) ? "🏮" : "🌕"));
        }

        foreach (var r in data.Items)
        {
            if (!r.Enabled) continue;
            // An empty DaysBefore means not even a day-of reminder.
            if (r.DaysBefore == null || r.DaysBefore.Count == 0) continue;
            // NextOccurrence is bounded and cheap; run it on every check.
            var occ = NextOccurrence(r, today);
            if (occ == null) continue;
            int left = (occ.Value - today).Days;
            // Several heads-up times already passed collapse to the nearest, fired once.
            int best = -1;
            foreach (int d in r.DaysBefore.Distinct())
            {
                // An offset counts only once the event is within d days. Offsets above 60 are
                // ignored.
                if (d < 0 || d > 60 || d < left) continue;
                // With occurrence on the 10th, d = 1 and 07:00, this fires on the 9th at 07:00.
                var fire = occ.Value.AddDays(-d).AddHours(r.Hour);
                if (fire.AddMinutes(r.Minute) > now) continue;
                // With DaysBefore {0,1}: after 07:00 on the 9th best is 1. Before 07:00 on the
                // 10th best is still 1, a key already fired. After 07:00 on the 10th best is 0, a
                // new key. A first check after 07:00 on the 10th shows only the day-of reminder.
                if (best < 0 || d < best) best = d;
            }
            if (best < 0) continue;
            // Keyed per occurrence date, so the next year's occurrence fires afresh.
            var key = $"{r.Id}|{occ.Value:yyyyMMdd}|{best}";
            if (fired.Contains(key)) continue;

            string ord = Ordinal(r, occ.Value, en);
            string title = string.IsNullOrWhiteSpace(r.Title) ? KindName(r.Kind, en) : r.Title.Trim();
            string head = left == 0 ? L(en, "Hôm nay: " + title, "Today: " + title)
                                    : L(en, "Sắp tới: " + title, "Coming up: " + title);
            string body = BodyText(r, occ.Value, left, ord, en);
            due.Add(new DueReminder(key, head, body, occ.Value, left, KindIcon(r.Kind)));
        }

        if (data.RemindNewFullMoon)
        {
            int ahead = Math.Clamp(data.NewFullMoonDaysBefore, 0, 7);
            // Each 1st or 15th found in the window is handed the same ahead, which sets its
            // heads-up day.
            for (int i = 0; i <= ahead; i++)
            {
                var d = today.AddDays(i);
                var l = VietLunarCalendar.ToLunar(d);
                if (l.Day == 1)
                    Builtin("moon1", L(en, "Mùng 1 âm lịch", "1st day of the lunar month"), d, ahead,
                        L(en, "Chuẩn bị hương hoa, lễ cúng đầu tháng.", "Prepare incense, flowers and the monthly offering."));
                else if (l.Day == 15)
                    Builtin("moon15", L(en, "Rằm âm lịch", "Full moon day"), d, ahead,
                        L(en, "Chuẩn bị hương hoa, lễ cúng Rằm.", "Prepare incense, flowers and the full-moon offering."));
            }
        }

        if (data.RemindHolidays)
        {
            int ahead = Math.Clamp(data.HolidayDaysBefore, 0, 14);
            for (int i = 0; i <= ahead; i++)
            {
                var d = today.AddDays(i);
                var l = VietLunarCalendar.ToLunar(d);
                foreach (var h in VietLunarCalendar.Holidays(d, l))
                    if (h.Major || h.Lunar)
                        Builtin("hol:" + h.Vi, h.Label(en), d, ahead, "");
            }
        }

        return due;
    }

    static string BodyText(LunarReminder r, DateTime occ, int left, string ord, bool en)
    {
        string lunar = VietLunarCalendar.LongLunar(VietLunarCalendar.ToLunar(occ), en);
        string when = WhenText(left, en);
        string head = L(en, $"{occ:dd/MM/yyyy} ({lunar}) · {when}", $"{occ:dd/MM/yyyy} ({lunar}) · {when}");
        string body = ord.Length > 0 ? head + " · " + ord : head;
        // The note goes on its own line, trimmed.
        if (!string.IsNullOrWhiteSpace(r.Note)) body += "\n" + r.Note.Trim();
        return body;
    }
}
