namespace SysInfoWpf.Services;

/// <summary>
/// One built-in health reminder. Water uses Times spread over From..To (HealthLogic.WaterSlots),
/// Bedtime uses Hour:Minute, the others repeat every IntervalMinutes within the reminder hours.
/// </summary>
public sealed class HealthItem
{
    public HealthKind Kind { get; set; }
    public bool Enabled { get; set; }
    /// <summary>Interval kinds; HealthLogic clamps it to 5–600.</summary>
    public int IntervalMinutes { get; set; } = 60;
    /// <summary>Water: glasses a day, also the day's goal on the card.</summary>
    public int Times { get; set; } = 8;
    public int FromHour { get; set; } = 8;
    public int FromMinute { get; set; } = 30;
    public int ToHour { get; set; } = 17;
    public int ToMinute { get; set; }
    /// <summary>Bedtime.</summary>
    public int Hour { get; set; } = 23;
    public int Minute { get; set; }
    /// <summary>Sound id (HealthSound.PlayId); null is the kind's default tone.</summary>
    public string? Sound { get; set; }
}
