namespace SysInfoWpf.Services;

/// <summary>
/// The health reminders. Custom marks a card of a user's own timed reminder (CustomReminder).
/// The snooze and fired files store the value as a number, so the order stays.
/// </summary>
public enum HealthKind
{
    Water,
    Stretch,
    Eyes,
    Posture,
    Breathe,
    Bedtime,
    Custom,
}
