namespace SysInfoWpf.Services;

/// <summary>Result of one poll, fed to PollCadence.Next.</summary>
public enum PollOutcome
{
    Unchanged,
    Changed,
    Failed,
    Busy,
}
