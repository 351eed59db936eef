namespace SysInfoWpf.Services;

/// <summary>
/// A user's own timed reminder (HealthLogic.DueCustom): once at OnceAt, at the times of day in
/// Times on the weekdays in Days, or every IntervalMinutes within the reminder hours.
/// </summary>
public sealed class CustomReminder
{
    /// <summary>Key of the runner's last-shown times.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public bool Enabled { get; set; } = true;
    public string Title { get; set; } = "";
    public string Icon { get; set; } = "⏰";
    public string Note { get; set; } = "";
    /// <summary>Bit 0 Monday .. bit 6 Sunday (HealthLogic.DayOn); 127 is every day.</summary>
    public int Days { get; set; } = 0b1111111;
    /// <summary>True: Times ("08:30, 12:00"); false: every IntervalMinutes.</summary>
    public bool UseTimes { get; set; } = true;
    public string Times { get; set; } = "";
    public int IntervalMinutes { get; set; } = 60;
    /// <summary>Set for a one-time reminder; it switches itself off once shown.</summary>
    public DateTime? OnceAt { get; set; }
    /// <summary>Sound id (HealthSound.PlayId); null is the default tone.</summary>
    public string? Sound { get; set; }
}
