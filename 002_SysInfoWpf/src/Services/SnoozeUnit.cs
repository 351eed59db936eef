namespace SysInfoWpf.Services;

/// <summary>Unit of a reminder card's "remind me later" amount (ReminderSnoozeLogic.At).</summary>
public enum SnoozeUnit
{
    Minutes,
    Hours,
    Days,
}
