namespace SysInfoWpf.Services.AutoUpdate;

/// <summary>What happened about the restore point of an auto-update session.</summary>
public enum RestoreOutcome
{
    NotNeeded,
    SkippedByMode,
    SkippedAskMode,
    ProtectionOff,
    Created,
    ExistingRecent,
    Failed,
}
