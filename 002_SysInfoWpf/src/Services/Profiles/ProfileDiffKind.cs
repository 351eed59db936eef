namespace SysInfoWpf.Services.Profiles;

/// <summary>How an item differs from the sealed profile.</summary>
public enum ProfileDiffKind
{
    Added,
    Removed,
    Changed,
}
