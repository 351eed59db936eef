namespace SysInfoWpf.Services.SoftwareCenter;

/// <summary>Stage of one install as reported by the engine.</summary>
public enum SoftwareInstallStage
{
    Queued,
    Resolving,
    Preparing,
    Downloading,
    Verifying,
    VerifyingHash,
    WaitingForUser,
    Installing,
    VerifyingInstall,
    Verified,
    Applied,
    Done,
    Failed,
    Cancelled,
}
