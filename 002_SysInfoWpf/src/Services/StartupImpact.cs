namespace SysInfoWpf.Services;

/// <summary>How much a startup entry slows the sign-in (Task Manager's startup impact).</summary>
public enum StartupImpact
{
    Low,
    Medium,
    High,
}
