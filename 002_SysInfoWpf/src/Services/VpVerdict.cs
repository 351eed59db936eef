namespace SysInfoWpf.Services;

/// <summary>What the version policy says about this build now (VersionPolicyStore.Evaluate).</summary>
public sealed class VpVerdict
{
    /// <summary>No lock: the app runs normally.</summary>
    public static readonly VpVerdict Open = new();

    public VpLockKind Kind { get; init; } = VpLockKind.None;
    public bool Locked => Kind != VpLockKind.None;
    public string? Title { get; init; }
    public string? Reason { get; init; }
    /// <summary>Where to get a build that is allowed; null when the policy names none.</summary>
    public string? DownloadUrl { get; init; }
}
