namespace SysInfoWpf.Models.RamDeepTest;

/// <summary>Life-cycle state of a stored RAM deep-test run.</summary>
public enum RamDeepSessionState
{
    Prepared,
    Running,
    Completed,
    Failed,
}
