namespace SysInfoWpf.Services.Profiles;

/// <summary>A parsed profile file: its status, the profile when it can be opened, and why not.</summary>
public sealed class ProfileOpenResult
{
    public ProfileOpenStatus Status { get; init; }
    public Profile? Profile { get; init; }
    public string ReasonVi { get; init; } = "";
    public string ReasonEn { get; init; } = "";
    /// <summary>Items that differ from the sealed hashes (Modified only).</summary>
    public List<ProfileDiff> Diff { get; init; } = [];

    /// <summary>A profile is there to run: rejected and newer-format files never run.</summary>
    public bool CanRun => Profile is not null && Status is ProfileOpenStatus.Ok or ProfileOpenStatus.Modified
        or ProfileOpenStatus.NoIntegrity or ProfileOpenStatus.Unapproved;
}
