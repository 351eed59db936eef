/*
 * Decides which health reminders are due and builds the text shown for them, in Vietnamese or
 * English depending on the en flag. Due and DueCustom take the current time, idle seconds and a
 * busy flag, and they read and write the caller's last-fired dictionaries, so state carries from
 * one call to the next. DueCustom also switches off one-shot reminders once they fire. WaterSlots,
 * ParseTimes and DayOn turn settings into concrete times of day; the due checks and Upcoming,
 * which lists the next fire times, both use them.
 */
namespace SysInfoWpf.Services;

/// <summary>Logic nhac nho suc khoe: nghi mat khi di di, trong khung gio, con/qua han.</summary>
public static class HealthLogic
{
    /// <summary>
    /// The check is idleSeconds &gt;= AwaySeconds, so exactly 300 idle seconds already counts as
    /// away.
    /// </summary>
    public const double AwaySeconds = 300; // 5 phut khong cham = nghi
    /// <summary>
    /// A slot that was reached up to this many minutes ago can still fire; after that it is
    /// skipped. Custom reminders with set times use the same window.
    /// </summary>
    public const int WaterGraceMinutes = 90;

    // Uong nuoc: chia deu trong khung gio (vd 08:30-17:00, 8 lan -> dung moc)
    public static List<DateTime> WaterSlots(HealthItem it, DateTime day)
    {
        var list = new List<DateTime>();
        // The glass count is limited to 1..24, and each bound is clamped to a valid hour and
        // minute, so bad settings still produce a usable range.
        int n = Math.Clamp(it.Times, 1, 24);
        int a = Math.Clamp(it.FromHour, 0, 23) * 60 + Math.Clamp(it.FromMinute, 0, 59);
        int b = Math.Clamp(it.ToHour, 0, 23) * 60 + Math.Clamp(it.ToMinute, 0, 59);
        // A reversed range is swapped instead of wrapping past midnight, so all slots fall on the
        // given day.
        if (b < a) (a, b) = (b, a);
        for (int i = 0; i < n; i++)
        {
            // Slots are spaced evenly and include both ends. For example, 08:30-17:00 is 510..1020
            // minutes, and 8 glasses give a step of 510/7 ≈ 72.86, so the slots are 08:30, 09:43,
            // and so on up to 17:00. With n == 1 the only slot is the start time.
            double m = n == 1 ? a : a + (b - a) * (double)i / (n - 1);
            list.Add(day.Date.AddMinutes(Math.Round(m)));
        }
        // When the range is shorter than the number of glasses, rounding can produce the same
        // minute twice, and Distinct merges those slots.
        return list.Distinct().ToList();
    }

    public static bool InHours(HealthSettings s, DateTime now)
    {
        // With WeekdaysOnly set, Saturday and Sunday are never in hours.
        if (s.WeekdaysOnly && (now.DayOfWeek == DayOfWeek.Saturday || now.DayOfWeek == DayOfWeek.Sunday)) return false;
        int h = now.Hour;
        // When StartHour is greater than EndHour, the window crosses midnight. For example, 22 to
        // 6 accepts 22:00-23:59 and 00:00-05:59. Equal start and end hours leave no hour in range.
        if (s.StartHour > s.EndHour) return h >= s.StartHour || h < s.EndHour; // xuyen dem
        return h >= s.StartHour && h < s.EndHour;
    }

    /// <summary>Ham nay can nhac nhung nhac nao (idle/don tinh gio).</summary>
    public static List<HealthKind> Due(HealthSettings s, Dictionary<HealthKind, DateTime> last,
        DateTime now, double idleSeconds, bool busy)
    {
        var due = new List<HealthKind>();
        // Null settings, or settings with nothing enabled, yield an empty list and leave last
        // untouched.
        if (s == null || !s.AnyEnabled) return due;
        bool away = idleSeconds >= AwaySeconds;
        bool inHours = InHours(s, now);

        foreach (var it in s.Items.Where(i => i.Enabled))
        {
            switch (it.Kind)
            {
                case HealthKind.Water:
                    // Water ignores the working-hours window and only follows the weekday rule;
                    // its own time range sets when it fires.
                    if (s.WeekdaysOnly && (now.DayOfWeek == DayOfWeek.Saturday || now.DayOfWeek == DayOfWeek.Sunday)) break;
                    // LastOrDefault gives default(DateTime) before the day's first slot, and the
                    // next check filters that case out.
                    var slot = WaterSlots(it, now).Where(x => x <= now).LastOrDefault(); // moc gan nhat
                    // The reminder fires once per slot: writing now into last makes lw >= slot
                    // true until a later slot is passed. While the user is away or busy, nothing
                    // is recorded, so the slot can still fire later within the grace window.
                    if (slot != default && !away && !busy &&
                        !(last.TryGetValue(HealthKind.Water, out var lw) && lw >= slot) &&
                        (now - slot).TotalMinutes <= HealthLogic.WaterGraceMinutes)
                    {
                        due.Add(HealthKind.Water);
                        last[HealthKind.Water] = now;
                    }
                    break;

                case HealthKind.Bedtime:
                    // Today's bedtime is rebuilt from Hour and Minute on each call.
                    var bt = now.Date.AddHours(it.Hour).AddMinutes(it.Minute);
                    bool doneToday = last.TryGetValue(HealthKind.Bedtime, out var lb) &&
                                     lb.Date == now.Date && lb >= bt;
                    // Bedtime can fire during the two hours that follow the set time, and only
                    // once per date.
                    if (!away && !busy && !doneToday && now >= bt && now < bt.AddHours(2))
                    {
                        due.Add(HealthKind.Bedtime);
                        last[HealthKind.Bedtime] = now;
                    }
                    break;

                default:
                    // The interval is limited to 5..600 minutes.
                    int iv = Math.Clamp(it.IntervalMinutes, 5, 600);
                    // The first call, and any call outside working hours, only starts the clock.
                    // The first reminder therefore comes a full interval after tracking begins or
                    // after hours resume.
                    if (!last.TryGetValue(it.Kind, out var lt) || !inHours)
                    {
                        last[it.Kind] = now; // chua tung / ngoai gio: tinh tu gio
                        break;
                    }
                    if (away) { last[it.Kind] = now; break; } // dang di -> tinh lai tu gio
                    // Being busy does not reset the clock, so an interval that ran out during busy
                    // time fires on the first call after busy ends.
                    if (busy) break;                 // dang full man/hop -> cho
                    if ((now - lt).TotalMinutes >= iv)
                    {
                        due.Add(it.Kind);
                        last[it.Kind] = now;
                    }
                    break;
            }
        }
        return due;
    }

    /// <summary>Cac nhac nho sap toi (hom nay) — cho phan Thoi quen.</summary>
    public sealed record UpcomingItem(DateTime? At, string Icon, string Title, int EveryMinutes);

    // Lich lap custom cua cac nhac tu dat: moc trong ngay (cac gio) / chu ky
    public static List<UpcomingItem> Upcoming(HealthSettings s, DateTime now, bool en, int max = 6)
    {
        var list = new List<UpcomingItem>();
        var periodic = new List<UpcomingItem>();
        if (s == null) return list;
        foreach (var it in s.Items.Where(i => i.Enabled))
        {
            string ic = Icon(it.Kind), nm = Name(it.Kind, en);
            switch (it.Kind)
            {
                case HealthKind.Water:
                    // Next looks for the following water slot and skips weekend days when
                    // WeekdaysOnly is set.
                    var slot = Next(d => WaterSlots(it, d), d => !s.WeekdaysOnly || !IsWeekend(d));
                    if (slot != null) list.Add(new UpcomingItem(slot, ic, nm, 0));
                    break;
                case HealthKind.Bedtime:
                    var bt = Next(d => new[] { d.AddHours(it.Hour).AddMinutes(it.Minute) }, d => true);
                    if (bt != null) list.Add(new UpcomingItem(bt, ic, nm, 0));
                    break;
                default:
                    // Built-in periodic reminders have no fixed clock time, so they are listed by
                    // interval only.
                    periodic.Add(new UpcomingItem(null, ic, nm, Math.Clamp(it.IntervalMinutes, 5, 600)));
                    break;
            }
        }
        // Nhac nho tu dat (custom): theo gio trong ngay / chu ky (+ nhac 1 lan con han)
        foreach (var c in (s.Custom ?? new List<CustomReminder>()).Where(x => x.Enabled))
        {
            string ci = string.IsNullOrWhiteSpace(c.Icon) ? "⏰" : c.Icon.Trim();
            string ct = string.IsNullOrWhiteSpace(c.Title) ? (en ? "Reminder" : "Nhắc nhở") : c.Title.Trim();
            // A one-shot reminder is listed only while it lies in the future, and its time-list or
            // interval settings are then ignored.
            if (c.OnceAt is { } once) { if (once > now) list.Add(new UpcomingItem(once, ci, ct, 0)); continue; }
            if (c.UseTimes)
            {
                var mins = ParseTimes(c.Times);
                // The next slot is taken from the parsed times on days allowed by the Days mask.
                // An empty time list or an empty mask gives null, and the entry is left out.
                var slotC = Next(d => mins.Select(m => d.AddMinutes(m)), d => DayOn(c.Days, d.DayOfWeek));
                if (slotC != null) list.Add(new UpcomingItem(slotC, ci, ct, 0));
            }
            else periodic.Add(new UpcomingItem(null, ci, ct, Math.Clamp(c.IntervalMinutes, 5, 1440)));
        }
        // Mo dau: nhac sap toi (ngay + gio), roi tat ca nhac dinh ky theo chu ky
        return list.OrderBy(x => x.At).Take(max).Concat(periodic.OrderBy(x => x.EveryMinutes)).ToList();

        // Moc gan nhat sau "now" trong 8 ngay toi (ke ca hom nay)
        DateTime? Next(Func<DateTime, IEnumerable<DateTime>> slotsOfDay, Func<DateTime, bool> dayOk)
        {
            // Days 0..7 are checked so that a slot with a weekly day mask is found even when
            // today's times have already passed.
            for (int k = 0; k < 8; k++)
            {
                var day = now.Date.AddDays(k);
                if (!dayOk(day)) continue;
                // Only times strictly after now count, so a slot at exactly now is treated as
                // passed.
                DateTime? first = slotsOfDay(day).Where(x => x > now).OrderBy(x => x).Select(x => (DateTime?)x).FirstOrDefault();
                if (first != null) return first;
            }
            return null;
        }
    }

    // gio con (<12h: "Xhh nǔa"); qua hoac xa: hien ngay
    public static string Until(DateTime at, DateTime now, bool en)
    {
        var left = at - now;
        // A time on another date that is at least 12 hours away is shown as a clock time and date.
        // Anything else is shown as a remaining duration.
        if (at.Date != now.Date && left.TotalHours >= 12)
            return en ? $"{at:HH:mm} on {at:dd/MM}" : $"{at:HH:mm} ngày {at:dd/MM}";
        // The remaining time is rounded up and is at least 1 minute. For example, 90.2 minutes
        // becomes 91, which reads "in 1 h 31 min"; a time already past shows "in 1 min".
        int mins = Math.Max(1, (int)Math.Ceiling(left.TotalMinutes));
        int h = mins / 60, m = mins % 60;
        if (h == 0) return en ? $"in {m} min" : $"còn {m} phút";
        if (m == 0) return en ? $"in {h} h" : $"còn {h} giờ";
        return en ? $"in {h} h {m} min" : $"còn {h} giờ {m} phút";
    }

    // "08:30, 12:00 chieu, 5:15pm" -> phut trong ngay
    public static List<int> ParseTimes(string text)
    {
        var list = new List<int>();
        if (string.IsNullOrWhiteSpace(text)) return list;
        // "8:30", "8h30", "8h", "8:30 chieu" (bo qua hau to chieu/sang/pm/am)
        foreach (System.Text.RegularExpressions.Match m in
                 System.Text.RegularExpressions.Regex.Matches(text, @"(\d{1,2})\s*(?:[:hHgG.]\s*(\d{1,2})?)?"))
        {
            int h = int.Parse(m.Groups[1].Value);
            int mi = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 0;
            // Out-of-range values such as "25:00" or "8:75" are dropped without an error.
            if (h < 24 && mi < 60) list.Add(h * 60 + mi);
        }
        // The result is sorted and has no duplicates, so the slot lookups can take the last or
        // first match directly.
        return list.Distinct().OrderBy(x => x).ToList();
    }

    /// <summary>
    /// The bit mask starts at Monday: Monday is bit 0 and Sunday is bit 6. For example, 31 (bits
    /// 0-4) selects Monday to Friday.
    /// </summary>
    public static bool DayOn(int days, DayOfWeek d) => (days & (1 << (((int)d + 6) % 7))) != 0;

    // Nhac tu dat (custom): "08:30, 12:00" moi dong 1 moc; hoac chu ky tao trinh.
    // Tra cac muc den gio (ca ngay/xuyen dem) van con hen; moc trong ngay da nhac thi bo qua.
    public static List<CustomReminder> DueCustom(HealthSettings s, Dictionary<string, DateTime> last,
        DateTime now, double idleSeconds, bool busy)
    {
        var due = new List<CustomReminder>();
        if (s?.Custom == null) return due;
        bool away = idleSeconds >= AwaySeconds;
        foreach (var it in s.Custom.Where(x => x.Enabled))
        {
            // 1 lan duy nhat: den gio la nhac, nhac xong tu tat
            if (it.OnceAt is { } once)
            {
                // A one-shot reminder waits while the user is away or busy. Once delivered, or
                // once it is more than 24 hours late, it is switched off for good by setting
                // Enabled to false on the settings object.
                if (now >= once && !away && !busy)
                {
                    if ((now - once).TotalHours <= 24) due.Add(it);
                    it.Enabled = false;
                }
                continue;
            }
            // On days that are off, the clock is reset to now, so an interval reminder does not
            // fire as soon as an allowed day begins.
            if (!DayOn(it.Days, now.DayOfWeek)) { last[it.Id] = now; continue; }
            if (it.UseTimes)
            {
                var mins = ParseTimes(it.Times);
                // This picks the latest of today's times that has already been reached, and the
                // same once-per-slot and grace-window rule as water applies.
                DateTime? slot = mins.Select(m => now.Date.AddMinutes(m)).Where(x => x <= now).Select(x => (DateTime?)x).LastOrDefault();
                if (slot != null && !away && !busy && !(last.TryGetValue(it.Id, out var lt) && lt >= slot.Value)
                    && (now - slot.Value).TotalMinutes <= HealthLogic.WaterGraceMinutes)
                {
                    due.Add(it); last[it.Id] = now;
                }
            }
            else
            {
                int iv = Math.Clamp(it.IntervalMinutes, 5, 1440);
                // Custom intervals use the global working-hours window, including its weekday
                // rule, and use the same reset-on-start, reset-on-away and wait-when-busy steps as
                // the built-in periodic reminders.
                if (!last.TryGetValue(it.Id, out var lt) || !InHours(s, now) || away) { last[it.Id] = now; continue; }
                if (busy) continue;
                if ((now - lt).TotalMinutes >= iv) { due.Add(it); last[it.Id] = now; }
            }
        }
        return due;
    }

    // Noi dung the hien thi cua nhac tu dat (de giu nguyen cho cac nhac builtin hien dong)
    public static HealthCardText CustomCard(CustomReminder c, bool en)
    {
        string icon = string.IsNullOrWhiteSpace(c.Icon) ? "⏰" : c.Icon.Trim();
        string title = string.IsNullOrWhiteSpace(c.Title) ? (en ? "Reminder" : "Nhắc nhở") : c.Title.Trim();
        string note = string.IsNullOrWhiteSpace(c.Note) ? (en ? "Time for what you planned." : "Đến giờ việc bạn đã hẹn.") : c.Note.Trim();
        // The last argument is 0, so unlike Card's eye and breathing reminders this card starts no
        // countdown.
        return new HealthCardText(icon, title, note, en ? "Done" : "Đã xong", 0);
    }

    // Tra noi dung khi 1 nhac duoc "den gio"
    static (string vi, string en) Pick((string vi, string en)[] tips, DateTime now)
        => tips[(now.DayOfYear * 24 + now.Hour) % tips.Length];
    /// <summary>
    /// This picks one of the pair for the language chosen by the en flag.
    /// </summary>
    static string T((string vi, string en) t, bool en) => en ? t.en : t.vi;

    /// <summary>
    /// The discard arm covers Bedtime and any other value.
    /// </summary>
    public static string Name(HealthKind k, bool en) => k switch
    {
        HealthKind.Water => en ? "Drink water" : "Uống nước",
        HealthKind.Stretch => en ? "Stand up and move" : "Đứng dậy vận động",
        HealthKind.Eyes => en ? "Rest your eyes (20-20-20)" : "Cho mắt nghỉ (20-20-20)",
        HealthKind.Posture => en ? "Check your posture" : "Ngồi thẳng lưng",
        HealthKind.Breathe => en ? "Deep breathing" : "Hít thở sâu",
        _ => en ? "Bedtime" : "Giờ đi ngủ",
    };

    public static string Icon(HealthKind k) => k switch
    {
        HealthKind.Water => "💧", HealthKind.Stretch => "🤸", HealthKind.Eyes => "👀",
        HealthKind.Posture => "💺", HealthKind.Breathe => "🍃", _ => "🌙",
    };

    public static string Description(HealthKind k, bool en) => k switch
    {
        HealthKind.Water => en ? "Pick a time range and how many glasses; reminders are spread evenly, with a pouring sound." : "Chọn từ mấy giờ đến mấy giờ, uống mấy lần: tự chia đều giờ uống, nhắc kèm tiếng rót nước.",
        HealthKind.Stretch => en ? "Sitting too long hurts your back and circulation. Get up and move a little." : "Ngồi lâu hại lưng, chân, tuần hoàn máu. Đứng lên vận động nhẹ.",
        HealthKind.Eyes => en ? "Every 20 minutes, look 6 m away for 20 seconds. Built-in 20-second timer." : "Cứ 20 phút nhìn xa 6 m trong 20 giây, giảm mỏi, khô mắt. Có đồng hồ đếm 20 giây.",
        HealthKind.Posture => en ? "A quick check of back, shoulders, screen height." : "Nhắc chỉnh lưng, vai, độ cao màn hình cho đỡ đau cổ vai gáy.",
        HealthKind.Breathe => en ? "One minute of slow breathing to calm down and refocus." : "1 phút thở chậm cho đỡ căng thẳng, tỉnh táo lại.",
        _ => en ? "A nudge to wind down and sleep on time." : "Nhắc tắt máy, đi ngủ đúng giờ.",
    };

    /// <summary>
    /// Each case matches the countdown seconds to its button text: Eyes uses 20, and Breathe uses
    /// 56, which is four 14-second cycles of 4 + 4 + 6.
    /// </summary>
    public static HealthCardText Card(HealthKind k, DateTime now, int waterToday, int goal, bool en)
    {
        switch (k)
        {
            case HealthKind.Water:
                // waterToday + 1 is the number of the glass about to be drunk, so the first
                // reminder reads "glass 1 of goal".
                return new HealthCardText(Icon(k), en ? "Time to drink water" : "Đến giờ uống nước",
                    en ? $"Have a glass of water (~250 ml). Today: glass {waterToday + 1} of {goal}."
                       : $"Uống một cốc nước (~250 ml) nhé. Hôm nay: cốc thứ {waterToday + 1} / {goal}.",
                    en ? "Done 💧" : "Đã uống 💧");
            case HealthKind.Stretch:
                return new HealthCardText(Icon(k), en ? "Time to stand up and move" : "Đứng dậy vận động thôi", T(Pick(StretchTips, now), en), en ? "Done" : "Đã làm");
            case HealthKind.Eyes:
                return new HealthCardText(Icon(k), en ? "Give your eyes a break" : "Cho mắt nghỉ một chút",
                    (en ? "Look at something about 6 m away for 20 seconds. " : "Nhìn vật cách xa khoảng 6 m trong 20 giây. ") + T(Pick(EyeTips, now), en), en ? "Start 20 s" : "Bắt đầu 20 giây", 20);
            case HealthKind.Posture:
                return new HealthCardText(Icon(k), en ? "Check your posture" : "Ngồi thẳng lưng nào", T(Pick(PostureTips, now), en), en ? "Done" : "Đã chỉnh");
            case HealthKind.Breathe:
                return new HealthCardText(Icon(k), en ? "One minute of deep breathing" : "Hít thở sâu 1 phút",
                    en ? "Breathe in 4 s, hold 4 s, breathe out 6 s. Repeat 4 times." : "Hít vào 4 giây, giữ 4 giây, thở ra 6 giây. Lặp lại 4 lần.", en ? "Start 1 min" : "Bắt đầu 1 phút", 56);
            default:
                return new HealthCardText(Icon(k), en ? "Bedtime is coming" : "Sắp đến giờ đi ngủ",
                    en ? "Wind down, dim the screen and get ready to rest for tomorrow." : "Tắt bớt màn hình, chuẩn bị nghỉ ngơi để mai tỉnh táo.", en ? "Got it" : "Đã biết");
        }
    }

    public static string CountdownText(HealthKind k, int left, int total, bool en)
    {
        if (k == HealthKind.Breathe)
        {
            // c is the elapsed second within a 14-second cycle: 0-3 means breathe in, 4-7 means
            // hold, and 8-13 means breathe out. For example, total 56 and left 50 give c = 6,
            // which is hold.
            int c = (total - left) % 14;
            return (c < 4 ? (en ? "Breathe in…" : "Hít vào…") : c < 8 ? (en ? "Hold…" : "Giữ hơi…") : (en ? "Breathe out…" : "Thở ra…")) + (en ? $"   {left} s left" : $"   còn {left} giây");
        }
        // Every kind other than Breathe gets the eye-rest text.
        return (en ? "Look far away…" : "Nhìn ra xa…") + (en ? $"   {left} s left" : $"   còn {left} giây");
    }

    // Mỗi giờ đổi 1 mẹo (tránh lặp). (vi, en)
    static readonly (string, string)[] StretchTips =
    {
        ("Đứng lên, vươn vai thật cao, giữ 10 giây.", "Stand up and stretch tall, hold for 10 seconds."),
        ("Đi lại 2 phút: rót nước, ra cửa sổ hít thở.", "Walk for 2 minutes: get water, breathe by a window."),
        ("Xoay cổ chậm 5 vòng mỗi bên, rồi xoay vai.", "Roll your neck slowly 5 times each way, then your shoulders."),
        ("Đan tay ra sau lưng, ưỡn ngực, giữ 15 giây.", "Clasp hands behind your back, open the chest, hold 15 seconds."),
        ("Kiễng gót 15 lần cho máu lưu thông ở chân.", "Do 15 calf raises to get blood moving in your legs."),
        ("Vặn người sang trái, sang phải, mỗi bên 10 giây.", "Twist your torso left and right, 10 seconds each."),
    };
    /// <summary>
    /// Pick indexes this table by (DayOfYear * 24 + Hour) % 4, so the tip changes every hour.
    /// </summary>
    static readonly (string, string)[] EyeTips =
    {
        ("Chớp mắt chậm 10 lần để mắt đỡ khô.", "Blink slowly 10 times to refresh dry eyes."),
        ("Nhắm mắt, xoa ấm lòng bàn tay rồi áp lên mắt.", "Close your eyes, rub your palms warm and cup them over your eyes."),
        ("Đảo mắt theo hình số 8, chậm rãi 5 lần.", "Trace a slow figure 8 with your eyes, 5 times."),
        ("Nhìn ngón tay gần rồi nhìn ra xa, đổi 10 lần.", "Focus on your finger up close, then far away, 10 times."),
    };
    static readonly (string, string)[] PostureTips =
    {
        ("Lưng thẳng, vai thả lỏng, hai chân đặt phẳng sàn.", "Back straight, shoulders relaxed, feet flat on the floor."),
        ("Mép trên màn hình ngang tầm mắt, cách mắt một sải tay.", "Top of the screen at eye level, an arm's length away."),
        ("Khuỷu tay vuông góc, cổ tay thẳng khi gõ phím.", "Elbows at a right angle, wrists straight while typing."),
        ("Kéo cằm về sau nhẹ, đừng chúi đầu vào màn hình.", "Tuck your chin slightly, don't lean toward the screen."),
    };

    /// <summary>
    /// Upcoming uses this helper, while Due and InHours check for the weekend inline.
    /// </summary>
    internal static bool IsWeekend(DateTime d) => d.DayOfWeek == DayOfWeek.Saturday || d.DayOfWeek == DayOfWeek.Sunday;
}
