namespace SysInfoWpf.Services.AutoUpdate;

/// <summary>Result of one app in an auto-update session.</summary>
public enum ItemOutcome
{
    Updated,
    UpdatedNeedsReboot,
    Failed,
    Unverified,
    NotRun,
    PendingApproval,
    SkippedRunning,
    SkippedInteractive,
    SkippedScanOnly,
    SkippedBusy,
}
