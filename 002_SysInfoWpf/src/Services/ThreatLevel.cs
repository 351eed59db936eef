namespace SysInfoWpf.Services;

/// <summary>How worrying a connection is (<see cref="NetThreatLogic.Assess"/>); ordered, higher is worse.</summary>
public enum ThreatLevel
{
    Info,
    Caution,
    Warn,
    Danger,
}
