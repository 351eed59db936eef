using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SysInfoWpf.Services;

/// <summary>
/// User reminders on both calendars. A reminder either repeats on the lunar date
/// (death anniversary, a lunar birthday) or once on a solar date, and may fire a few
/// days ahead of the day itself.
/// </summary>
public sealed class LunarReminder
{
    /// <summary>
    /// The "N" format has no hyphens and no '|', so the id cannot disturb the "id|yyyyMMdd|n" fired
    /// keys.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public bool Enabled { get; set; } = true;
    /// <summary>Optional; the kind's name is the fallback title.</summary>
    public string Title { get; set; } = "";
    public ReminderKind Kind { get; set; } = ReminderKind.Other;
    /// <summary>True: Day/Month (and Leap) are a lunar date. False: they are a solar date.</summary>
    public bool Lunar { get; set; } = true;
    /// <summary>
    /// Lunar days outside 1–30 never convert. A solar day past the month's end is clamped, so 31
    /// fires on 30 April and 28 or 29 February.
    /// </summary>
    public int Day { get; set; } = 1;
    public int Month { get; set; } = 1;
    /// <summary>0 means unknown.</summary>
    public int Year { get; set; }
    /// <summary>
    /// Read only for Once reminders. Yearly lunar reminders always use the regular month.
    /// </summary>
    public bool Leap { get; set; }
    /// <summary>
    /// Monthly ignores Month and Year. Once needs a known Year, because Year 0 gives no occurrence.
    /// </summary>
    public ReminderRepeat Repeat { get; set; } = ReminderRepeat.Yearly;
    /// <summary>Days before the event to remind; 0 is the day itself. Duplicates and negatives are ignored.</summary>
    public List<int> DaysBefore { get; set; } = new() { 0, 1 };
    /// <summary>Time of day the reminders fire.</summary>
    public int Hour { get; set; } = 7;
    /// <summary>
    /// Added after Hour, so 7 and 30 fire at 07:30.
    /// </summary>
    public int Minute { get; set; } = 0;
    /// <summary>User's own words, shown under the reminder.</summary>
    public string Note { get; set; } = "";
}

public sealed class LunarReminderData
{
    public List<LunarReminder> Items { get; set; } = new();

    /// <summary>New moon (1st) and full moon (15th), at the default hour.</summary>
    public bool RemindNewFullMoon { get; set; } = true;
    /// <summary>Ahead of the 1st and the 15th.</summary>
    public int NewFullMoonDaysBefore { get; set; } = 1;

    /// <summary>Major and lunar holidays from the calendar.</summary>
    public bool RemindHolidays { get; set; } = true;
    /// <summary>
    /// Clamped to 0–14 when used. NewFullMoonDaysBefore is clamped to 0–7.
    /// </summary>
    public int HolidayDaysBefore { get; set; } = 1;

    /// <summary>Time of day for reminders with no time of their own.</summary>
    public int DefaultHour { get; set; } = 7;

    /// <summary>
    /// Reminders should not require Details to be open. On: a due reminder is
    /// presented like time and weather — a display window with no extra inputs
    /// required. Off: a quiet balloon the user opens via Calendar reminders.
    /// </summary>
    public bool ClockTakeover { get; set; } = true;

    public HealthSettings Health { get; set; } = new();
}
