using System.IO;
using SysInfoWpf.Services;
using SysInfoWpf.Services.LunarClock;
using Xunit;

namespace SysInfoWpf.Tests;

// Lunar area: solar↔lunar conversion, holidays, lunar reminder scheduling, snooze rules, quick
// reminder text, health reminders, age checks, good days, the almanac fallback, the taskbar-clock
// rules and trimming an uploaded sound.
public class LunarTests
{
    [Fact]
    public void Conversion_KnownTetAndLeapMonth()
    {
        Assert.Equal(new LunarDate(1, 1, 2024, false), VietLunarCalendar.ToLunar(new DateTime(2024, 2, 10)));
        // 2023 has a leap 2nd month: its 1st day is 22 March 2023, and the round trip holds.
        Assert.Equal(2, VietLunarCalendar.LeapMonthOf(2023));
        Assert.Equal(new DateTime(2023, 3, 22), VietLunarCalendar.ToSolar(1, 2, 2023, true));
        Assert.Equal(new LunarDate(1, 2, 2023, true), VietLunarCalendar.ToLunar(new DateTime(2023, 3, 22)));
        // A leap month the year doesn't have gives no date.
        Assert.Null(VietLunarCalendar.ToSolar(1, 5, 2024, true));
    }

    [Fact]
    public void Holidays_LunarAndSolar()
    {
        Assert.Contains(VietLunarCalendar.Holidays(new DateTime(2024, 2, 10)), h => h.Lunar && h.Day == 1 && h.Month == 1 && h.Major);
        Assert.Contains(VietLunarCalendar.Holidays(new DateTime(2025, 9, 2)), h => !h.Lunar && h.Day == 2 && h.Month == 9);
        var next = VietLunarCalendar.NextMajorHoliday(new DateTime(2024, 2, 1));
        Assert.NotNull(next);
        Assert.True(next!.Value.Solar > new DateTime(2024, 2, 1));
    }

    [Fact]
    public void NextMajorHoliday_SkipsMidAutumnWhichIsNoDayOff()
    {
        // Mid-Autumn (15/8 lunar) fell on 6 Oct 2025; the next public holiday is New Year's Day.
        Assert.Equal(new DateTime(2026, 1, 1), VietLunarCalendar.NextMajorHoliday(new DateTime(2025, 9, 3))!.Value.Solar);
    }

    [Fact]
    public void Reminder_YearlyLunarNextOccurrence()
    {
        // Rằm tháng 7 (15/7 lunar) fell on 6 Sep 2025.
        var r = new LunarReminder { Kind = ReminderKind.DeathAnniversary, Lunar = true, Day = 15, Month = 7, Repeat = ReminderRepeat.Yearly };
        Assert.Equal(new DateTime(2025, 9, 6), LunarReminderLogic.NextOccurrence(r, new DateTime(2025, 1, 1)));
        // Once in the past: nothing; once without a year: nothing.
        var once = new LunarReminder { Lunar = false, Day = 1, Month = 3, Year = 2020, Repeat = ReminderRepeat.Once };
        Assert.Null(LunarReminderLogic.NextOccurrence(once, new DateTime(2025, 1, 1)));
        once.Year = 0;
        Assert.Null(LunarReminderLogic.NextOccurrence(once, new DateTime(2025, 1, 1)));
        // Solar day 31 is clamped to the month's end.
        var monthly = new LunarReminder { Lunar = false, Day = 31, Repeat = ReminderRepeat.Monthly };
        Assert.Equal(new DateTime(2025, 4, 30), LunarReminderLogic.NextOccurrence(monthly, new DateTime(2025, 4, 1)));
    }

    [Fact]
    public void Reminder_DueFiresOnceAtTheHour()
    {
        var data = new LunarReminderData { RemindHolidays = false, RemindNewFullMoon = false };
        data.Items.Add(new LunarReminder { Title = "Giỗ", Lunar = false, Day = 10, Month = 3, Repeat = ReminderRepeat.Yearly, DaysBefore = [0], Hour = 7 });
        var fired = new HashSet<string>();
        Assert.Empty(LunarReminderLogic.Due(data, new DateTime(2025, 3, 10, 6, 59, 0), fired, false));
        var due = LunarReminderLogic.Due(data, new DateTime(2025, 3, 10, 7, 0, 0), fired, false);
        Assert.Single(due);
        fired.Add(due[0].Key);
        Assert.Empty(LunarReminderLogic.Due(data, new DateTime(2025, 3, 10, 7, 30, 0), fired, false));
    }

    [Fact]
    public void Snooze_BoundsAndTakeDue()
    {
        var now = new DateTime(2025, 5, 1, 10, 0, 0);
        Assert.Equal(now.AddHours(3), ReminderSnoozeLogic.At(now, 3, SnoozeUnit.Hours));
        Assert.Null(ReminderSnoozeLogic.At(now, 0, SnoozeUnit.Minutes));
        Assert.Null(ReminderSnoozeLogic.At(now, 61, SnoozeUnit.Days));
        Assert.Null(ReminderSnoozeLogic.At(now, 60 * 24 + 1, SnoozeUnit.Hours));
        var all = new List<ReminderSnooze> { new() { Title = "b", At = now }, new() { Title = "a", At = now.AddMinutes(-5) }, new() { Title = "later", At = now.AddMinutes(1) } };
        var due = ReminderSnoozeLogic.TakeDue(all, now);
        Assert.Equal(["a", "b"], due.Select(x => x.Title));
        Assert.Equal("later", Assert.Single(all).Title);
    }

    [Fact]
    public void QuickReminder_ParsesDailyTimeAndInterval()
    {
        var now = new DateTime(2025, 5, 1, 10, 0, 0);
        var r = QuickReminderParser.Parse("nhắc tôi uống thuốc lúc 8h30 mỗi ngày", now);
        Assert.NotNull(r);
        Assert.Equal([510], r!.Times);
        Assert.Equal("Uống thuốc", r.Title);
        var c = r.ToReminder();
        Assert.True(c.UseTimes);
        Assert.Equal("08:30", c.Times);
        Assert.Null(c.OnceAt);

        var every = QuickReminderParser.Parse("remind me to stretch every 2 hours", now)!.ToReminder();
        Assert.False(every.UseTimes);
        Assert.Equal(120, every.IntervalMinutes);
        Assert.Null(QuickReminderParser.Parse("   ", now));
    }

    [Fact]
    public void QuickReminder_MinuteUnitIsNotHours()
    {
        var now = new DateTime(2025, 5, 1, 10, 0, 0);
        Assert.Equal(30, QuickReminderParser.Parse("nhắc tôi đứng dậy mỗi 30 phút", now)!.IntervalMinutes);
        Assert.Equal(now.AddMinutes(15), QuickReminderParser.Parse("sau 15 phút gọi mẹ", now)!.At);
        Assert.Equal(now.AddHours(2), QuickReminderParser.Parse("sau 2 tiếng gọi mẹ", now)!.At);
    }

    [Fact]
    public void QuickReminder_PeriodWordsShiftOnlyTheHoursTheyMean()
    {
        var now = new DateTime(2025, 5, 1, 10, 0, 0);
        TimeSpan At(string s) => QuickReminderParser.Parse(s, now)!.At!.Value.TimeOfDay;
        Assert.Equal(new TimeSpan(11, 0, 0), At("ăn cơm lúc 11 giờ trưa"));
        Assert.Equal(new TimeSpan(12, 0, 0), At("ăn cơm lúc 12 giờ trưa"));
        Assert.Equal(new TimeSpan(13, 0, 0), At("ăn cơm lúc 1 giờ trưa"));
        Assert.Equal(new TimeSpan(16, 0, 0), At("họp chiều 4h"));
        Assert.Equal(new TimeSpan(4, 0, 0), At("dậy lúc 4 giờ sáng"));
        Assert.Equal(new TimeSpan(20, 0, 0), At("gọi mẹ 8 giờ tối"));
        Assert.Equal(new TimeSpan(22, 0, 0), At("ngủ lúc 10 giờ đêm"));
        Assert.Equal(new TimeSpan(2, 0, 0), At("xem trận bóng lúc 2 giờ đêm"));
        Assert.Equal(new TimeSpan(23, 0, 0), At("tắt máy lúc 11 giờ khuya"));
    }

    [Fact]
    public void QuickReminder_DailyPeriodOnWeekdayRepeatsOnThatDay()
    {
        var r = QuickReminderParser.Parse("mỗi sáng thứ 2 họp nhóm", new DateTime(2025, 5, 1, 10, 0, 0))!;
        Assert.Equal(1, r.Days);
        Assert.Equal([480], r.Times);
        Assert.Equal("Họp nhóm", r.Title);
    }

    [Fact]
    public void Health_WaterSlotFiresOnceWithinGrace()
    {
        var s = new HealthSettings();
        var water = s.Get(HealthKind.Water);
        water.Enabled = true; water.Times = 2; water.FromHour = 9; water.FromMinute = 0; water.ToHour = 15; water.ToMinute = 0;
        var last = new Dictionary<HealthKind, DateTime>();
        var mon = new DateTime(2025, 5, 5, 9, 10, 0); // a Monday
        Assert.Equal([HealthKind.Water], HealthLogic.Due(s, last, mon, 0, false));
        Assert.Empty(HealthLogic.Due(s, last, mon.AddMinutes(5), 0, false));
        // Away or busy users are not reminded; a slot older than the grace is skipped.
        Assert.Empty(HealthLogic.Due(s, new(), new DateTime(2025, 5, 5, 15, 5, 0), HealthLogic.AwaySeconds, false));
        Assert.Empty(HealthLogic.Due(s, new(), new DateTime(2025, 5, 5, 16, 31, 0), 0, false));
        Assert.False(new HealthSettings().AnyEnabled);
    }

    [Fact]
    public void Health_CustomOnceSwitchesOffAndDaysMask()
    {
        var once = new CustomReminder { Title = "Gọi mẹ", OnceAt = new DateTime(2025, 5, 5, 8, 0, 0) };
        var s = new HealthSettings { Custom = [once] };
        var last = new Dictionary<string, DateTime>();
        Assert.Empty(HealthLogic.DueCustom(s, last, new DateTime(2025, 5, 5, 7, 59, 0), 0, false));
        Assert.Single(HealthLogic.DueCustom(s, last, new DateTime(2025, 5, 5, 8, 1, 0), 0, false));
        Assert.False(once.Enabled);
        // Bit 0 is Monday, bit 6 Sunday; 31 is Monday–Friday.
        Assert.True(HealthLogic.DayOn(31, DayOfWeek.Friday));
        Assert.False(HealthLogic.DayOn(31, DayOfWeek.Sunday));
        Assert.Equal([510, 720], HealthLogic.ParseTimes("12:00, 8h30, 25:00, 8:30"));
    }

    [Fact]
    public void Age_KimLauAndCouple()
    {
        // Born 1990, lunar year 2025: age 36, 36 % 9 == 0 → no Kim Lâu, fine for a wedding.
        var a = VietPhongThuy.AgeReport(1990, 2025);
        Assert.Equal(36, a.Age);
        Assert.True(a.GoodForWedding);
        // Age 28 (28 % 9 == 1) is Kim Lâu: no wedding, no building.
        var k = VietPhongThuy.AgeReport(1998, 2025);
        Assert.NotNull(k.KimLau);
        Assert.False(k.GoodForWedding);
        Assert.False(k.GoodForBuilding);
        Assert.All(VietPhongThuy.BorrowYears(2025), y => Assert.True(VietPhongThuy.AgeReport(y, 2025).GoodForBuilding));
    }

    [Fact]
    public void Almanac_EmptyLibraryValueFallsBackToChiRule()
    {
        // The almanac library gives no 建除 name here, so TrucIndex must use its own chi rule.
        var d = new DateTime(2025, 3, 3);
        var l = VietLunarCalendar.ToLunar(d);
        Assert.Equal(-1, HoangLich.ZhiXingIndex(d));
        int start = (l.Month + 1) % 12;
        Assert.Equal(((VietLunarCalendar.DayChiIndex(d) - start) % 12 + 12) % 12, VietPhongThuy.TrucIndex(d, l));
    }

    [Fact]
    public void Clock_ButtonNameNeedsTimeAndDate()
    {
        Assert.True(LunarClockLogic.IsClockButtonName("Clock 10:05 PM 12/13/2026"));
        Assert.True(LunarClockLogic.IsClockButtonName("Đồng hồ 22:05 13/12/2026"));
        Assert.False(LunarClockLogic.IsClockButtonName("Notification Center, 3 new notifications"));
        Assert.False(LunarClockLogic.IsClockButtonName("Chrome - 10:05"));
        Assert.False(LunarClockLogic.IsClockButtonName(""));
    }

    [Fact]
    public void Sound_WavHeaderAndIds()
    {
        Assert.Null(HealthSound.ReadWav([1, 2, 3]));
        Assert.Null(HealthSound.ReadWav(System.Text.Encoding.ASCII.GetBytes("ID3 not a wave file at all")));
        Assert.Equal(HealthSound.Tone.Water, HealthSound.ToneFor(HealthKind.Water));
        var s = new HealthSettings();
        s.Get(HealthKind.Eyes).Sound = "rain";
        Assert.Equal("rain", HealthSound.IdFor(HealthKind.Eyes, s));
        Assert.Null(HealthSound.IdFor(HealthKind.Custom, s));
    }

    [Fact]
    public void GoodDays_OnlyAuspiciousCleanDaysAndNoClashWithBirthYear()
    {
        // The good-days page lists FindGoodDays for the chosen month and activity.
        var all = VietPhongThuy.FindGoodDays(2025, 3, VietPhongThuy.GoodDayActivity.Wedding, null);
        Assert.NotEmpty(all);
        Assert.All(all, g =>
        {
            var l = VietLunarCalendar.ToLunar(g.Date);
            Assert.Equal(3, g.Date.Month);
            Assert.True(VietLunarCalendar.DayGod(g.Date, l).good);
            Assert.Empty(VietPhongThuy.BadDayNotes(g.Date, l));
            Assert.True(g.Score >= 1);
        });
        // With a lunar birth year, days whose chi is opposite the year's chi are left out.
        var born = VietPhongThuy.FindGoodDays(2025, 3, VietPhongThuy.GoodDayActivity.Wedding, 1990);
        Assert.All(born, g => Assert.NotEqual(6, (VietLunarCalendar.DayChiIndex(g.Date) - VietLunarCalendar.YearChiIndex(1990) + 12) % 12));
    }

    [Fact]
    public void Sound_CutWavWholeFramesCappedAndClamped()
    {
        // 40 s of 16-bit stereo at 1000 Hz: 4 bytes a frame.
        static byte[] Wav(int seconds)
        {
            int bytes = seconds * 1000 * 4;
            using var ms = new MemoryStream();
            using var w = new BinaryWriter(ms);
            w.Write("RIFF"u8); w.Write(36 + bytes); w.Write("WAVE"u8);
            w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)2); w.Write(1000); w.Write(4000); w.Write((short)4); w.Write((short)16);
            w.Write("data"u8); w.Write(bytes); w.Write(new byte[bytes]);
            w.Flush();
            return ms.ToArray();
        }
        var wav = Wav(40);
        var part = HealthSound.ReadWav(HealthSound.CutWav(wav, 1.5, 2.0)!)!;
        Assert.Equal((2, 16, 1000, 8000), (part.Channels, part.Bits, part.SampleRate, part.DataLength));
        // At most MaxTrimSeconds are kept, and a part running past the end stops at the end.
        Assert.Equal(HealthSound.MaxTrimSeconds, HealthSound.ReadWav(HealthSound.CutWav(wav, 0, 100)!)!.Seconds);
        Assert.Equal(1.0, HealthSound.ReadWav(HealthSound.CutWav(wav, 39, 5)!)!.Seconds);
        Assert.Null(HealthSound.CutWav(wav, 40, 5));
        Assert.Null(HealthSound.CutWav([1, 2, 3], 0, 1));
    }

    [Fact]
    public void Units_GoldAndTemperatureWithVietnameseNumbers()
    {
        var weight = LunarFolk.Groups[1];
        int chi = Array.FindIndex(weight.Units, u => u.Factor == 0.00375), cay = Array.FindIndex(weight.Units, u => u.Factor == 0.0375);
        Assert.Equal(10, LunarFolk.Convert(weight, cay, chi, 1), 9);
        var temp = LunarFolk.Groups.Single(g => g.Temperature);
        Assert.Equal(100, LunarFolk.Convert(temp, 1, 0, 212), 9);
        Assert.True(LunarFolk.TryParse("1,5", out var v) && v == 1.5);
        Assert.Equal("1.234,5", LunarFolk.Format(1234.5, false));
    }

    [Fact]
    public void Folk_NumerologyDreamsAndPrayers()
    {
        var born = new DateTime(1990, 11, 29);
        Assert.Equal(5, LunarFolk.LifePath(born));
        Assert.Equal(4, LunarFolk.PersonalYear(born, 2025));
        Assert.NotEmpty(LunarFolk.PersonalYearText(4, true));
        Assert.Empty(LunarFolk.PersonalYearText(11, true));
        Assert.Contains(LunarFolk.FindDreams("ran"), d => d.En == "Snake");
        // A blank field keeps its placeholder; a filled one replaces it.
        Assert.Equal("Con là An, ở {địa chỉ}", LunarFolk.FillPrayer("Con là {tên}, ở {địa chỉ}", " An ", "", "", "", "", false));
    }

    [Fact]
    public void Reminders_SavedByToolsWindow_AreReadBackByTheClockProcess()
    {
        var data = new LunarReminderData { RemindHolidays = false, RemindNewFullMoon = false };
        data.Items.Add(new LunarReminder { Title = "Giỗ ông", Kind = ReminderKind.DeathAnniversary, Lunar = true, Day = 15, Month = 7, Repeat = ReminderRepeat.Yearly, DaysBefore = [0], Hour = 7 });
        data.Health.Get(HealthKind.Water).Enabled = true;
        LunarReminderStore.Save(data);
        Assert.Contains("\"DeathAnniversary\"", File.ReadAllText(LunarReminderStore.FilePath));

        var back = LunarReminderStore.Load();
        var r = Assert.Single(back.Items);
        Assert.Equal((ReminderKind.DeathAnniversary, 15, 7, ReminderRepeat.Yearly), (r.Kind, r.Day, r.Month, r.Repeat));
        Assert.True(back.Health.AnyEnabled);
        Assert.Equal(6, back.Health.Items.Count);
        // 15/7 lunar 2025 is 6 Sep 2025: the runner's check fires it at 7:00.
        Assert.Single(LunarReminderLogic.Due(back, new DateTime(2025, 9, 6, 7, 0, 0), new HashSet<string>(), false));
    }

    [Fact]
    public void Marks_SetGetAndClear_UnknownColourReadsAsNone()
    {
        var d = new DateTime(2031, 2, 3);
        LunarMarks.Set(d.AddHours(15), 2);
        Assert.Equal(2, LunarMarks.Get(d));
        LunarMarks.Set(d, LunarMarks.Colors.Length);
        Assert.Equal(-1, LunarMarks.Get(d));
        LunarMarks.Set(d, 0);
        LunarMarks.Set(d, -1);
        Assert.Equal(-1, LunarMarks.Get(d));
    }

    [Fact]
    public void Weather_ForecastParsesDaysAndThreeHourly_GpsSpotNamesItsProvince()
    {
        const string json = """
            {"current":{"temperature_2m":31.5,"relative_humidity_2m":70.4,"weather_code":61},
             "daily":{"time":["2025-06-01","bad"],"weather_code":[3,0],"temperature_2m_max":[33,0],"precipitation_probability_max":[40.6,0],"sunrise":["2025-06-01T05:16"]},
             "hourly":{"time":["2025-06-01T03:00","2025-06-01T04:00","2025-06-02T03:00"],"temperature_2m":[27,28,29],"weather_code":[1,2,3]}}
            """;
        var w = LunarWeatherLogic.ParseForecast(json)!;
        Assert.Equal((31.5, 70, 61), (w.Temp, w.Humidity, w.Code));
        var day = Assert.Single(w.Days);
        Assert.Equal((3, 33.0, 41, "05:16"), (day.Code, day.Max, day.Rain, day.Sunrise));
        Assert.Equal(3, Assert.Single(day.Hours).Hour);
        Assert.Null(LunarWeatherLogic.ParseForecast("{}"));
        Assert.Null(LunarWeatherLogic.ParseForecast("not json"));

        var hanoi = LunarWeatherLogic.FromGps(21.0285, 105.8542);
        Assert.Equal("gps:21.03,105.85", hanoi.Id);
        Assert.StartsWith(LunarWeatherLogic.Nearest(21.03, 105.85)!.En, hanoi.En);
        Assert.Equal("Your location", LunarWeatherLogic.FromGps(48.85, 2.35).En);
    }

    [Fact]
    public void Weather_OffSwitchIsSavedWithACachedReadingThatLacksValues()
    {
        // A reading leaves NaN in the values it did not get (pressure, air); the save must still land.
        LunarWeatherService.State.Cache = LunarWeatherLogic.ParseForecast("""{"current":{"temperature_2m":30}}""");
        LunarWeatherService.SetEnabled(false);
        var text = File.ReadAllText(Path.Combine(AppPaths.Local, "lunar_weather.json"));
        Assert.Contains("\"Enabled\":false", text);
        Assert.Contains("\"Temp\":30", text);
    }

    [Fact]
    public void Countdowns_NewYearTetHolidayAndOwnReminder()
    {
        var mine = new LunarReminderData();
        mine.Items.Add(new LunarReminder { Title = "Sinh nhật", Lunar = false, Day = 1, Month = 3, Repeat = ReminderRepeat.Yearly });
        var cards = LunarExtras.Cards(new DateTime(2025, 1, 10, 18, 0, 0), mine, true);
        Assert.Equal(4, cards.Count);
        Assert.Equal((new DateTime(2026, 1, 1), 356), (cards[0].Date, cards[0].Days));
        Assert.Equal((new DateTime(2025, 1, 29), 19), (cards[1].Date, cards[1].Days));
        Assert.InRange(cards[2].Date, new DateTime(2025, 1, 11), new DateTime(2025, 3, 1));
        Assert.Equal(("Sinh nhật", new DateTime(2025, 3, 1), true), (cards[3].Title, cards[3].Date, cards[3].Mine));
        // On Tết itself the card counts to the next Tết, never 0 days.
        Assert.Equal(new DateTime(2026, 2, 17), LunarExtras.Cards(new DateTime(2025, 1, 29), null, false)[1].Date);
    }
}
