namespace SysInfoWpf.Services;

/// <summary>
/// What a lunar reminder marks. The order is the order of the kind picker in the lunar tools
/// window (index 0 picks the lunar calendar, 1 the solar one); the reminders file stores names.
/// </summary>
public enum ReminderKind
{
    DeathAnniversary,
    Birthday,
    Anniversary,
    Other,
}
