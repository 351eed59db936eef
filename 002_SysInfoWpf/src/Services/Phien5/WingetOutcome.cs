namespace SysInfoWpf.Services.Phien5;

/// <summary>Outcome of one winget run as the hub counts it.</summary>
public enum WingetOutcome
{
    Failed,
    Done,
    Unverified,
}
