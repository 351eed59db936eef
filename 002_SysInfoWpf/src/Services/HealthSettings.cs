namespace SysInfoWpf.Services;

/// <summary>
/// Health and custom reminder settings, stored with the lunar reminders
/// (LunarReminderData.Health) and read by LunarReminderRunner and HealthLogic.
/// </summary>
public sealed class HealthSettings
{
    /// <summary>The built-in reminders, one per kind (Custom excluded); all off until the user turns one on.</summary>
    public List<HealthItem> Items { get; set; } =
    [
        new() { Kind = HealthKind.Water },
        new() { Kind = HealthKind.Stretch, IntervalMinutes = 60 },
        new() { Kind = HealthKind.Eyes, IntervalMinutes = 20 },
        new() { Kind = HealthKind.Posture, IntervalMinutes = 45 },
        new() { Kind = HealthKind.Breathe, IntervalMinutes = 120 },
        new() { Kind = HealthKind.Bedtime, Hour = 23, Minute = 0 },
    ];

    public List<CustomReminder> Custom { get; set; } = new();

    /// <summary>Reminder hours for the interval kinds (HealthLogic.InHours): whole hours, Start &gt; End wraps past midnight.</summary>
    public int StartHour { get; set; } = 8;
    public int EndHour { get; set; } = 18;
    public bool WeekdaysOnly { get; set; }

    /// <summary>Play a sound with the cards.</summary>
    public bool Sound { get; set; } = true;
    /// <summary>Read the card aloud (HealthSpeech).</summary>
    public bool Speak { get; set; }
    /// <summary>Health cards close by themselves after a while.</summary>
    public bool AutoClose { get; set; }
    /// <summary>Sound id for date reminders; null picks the tone by the card's icon.</summary>
    public string? DateSound { get; set; }

    public bool AnyEnabled => Items.Any(i => i.Enabled) || (Custom?.Any(c => c.Enabled) ?? false);

    /// <summary>The item of one kind; added with its defaults when the stored file has none.</summary>
    public HealthItem Get(HealthKind k)
    {
        var it = Items.FirstOrDefault(i => i.Kind == k);
        if (it == null) Items.Add(it = new HealthItem { Kind = k });
        return it;
    }
}
