namespace SysInfoWpf.Services;

/// <summary>State of a battery test session (engine and report).</summary>
public enum BatterySessionStatus
{
    Running,
    TargetReached,
    Stopped,
    Interrupted,
    Error,
}
