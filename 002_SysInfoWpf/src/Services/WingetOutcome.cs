namespace SysInfoWpf.Services;

/// <summary>Outcome of one winget run as the hub counts it.</summary>
public enum WingetOutcome
{
    Failed,
    Done,
    Unverified,
}
