namespace SysInfoWpf.Services;

/// <summary>Why a battery test session stopped.</summary>
public enum BatteryStopReason
{
    User,
    TargetReached,
    Error,
}
