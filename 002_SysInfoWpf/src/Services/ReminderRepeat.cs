namespace SysInfoWpf.Services;

/// <summary>How a lunar reminder repeats. The order matches the repeat picker: 0 yearly, 1 monthly, 2 once.</summary>
public enum ReminderRepeat
{
    Yearly,
    Monthly,
    Once,
}
