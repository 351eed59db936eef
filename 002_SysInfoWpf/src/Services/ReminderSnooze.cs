using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace SysInfoWpf.Services;

/// <summary>A snoozed reminder, kept until it is due again.</summary>
public sealed class ReminderSnooze
{
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public string Icon { get; set; } = "🔔";
    public HealthKind? Health { get; set; }
    public bool Today { get; set; }
    public DateTime At { get; set; }
}

/// <summary>Pure snooze-time math.</summary>
public static class ReminderSnoozeLogic
{
    /// <summary>Bounded to at most 60 days: 1–86400 minutes, 1–1440 h, 1–60 days.</summary>
    public static DateTime? At(DateTime now, int amount, SnoozeUnit unit) => unit switch
    {
        SnoozeUnit.Minutes when amount > 0 && amount <= 60 * 24 * 60 => now.AddMinutes(amount),
        SnoozeUnit.Hours when amount > 0 && amount <= 60 * 24 => now.AddHours(amount),
        SnoozeUnit.Minutes or SnoozeUnit.Hours => null,
        _ when amount > 0 && amount <= 60 => now.AddDays(amount),
        _ => null,
    };

    /// <summary>Splits out due snoozes, leaving the rest, earliest first.</summary>
    public static List<ReminderSnooze> TakeDue(List<ReminderSnooze> all, DateTime now)
    {
        // Collect before removing, with the same At <= now test, so every snooze that leaves the
        // list is returned. One due exactly at now counts as due.
        var due = all.Where(x => x.At <= now).OrderBy(x => x.At).ToList();
        // The caller's list is changed in place and keeps only snoozes still in the future.
        all.RemoveAll(x => x.At <= now);
        return due;
    }
}
