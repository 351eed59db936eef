namespace SysInfoWpf.Services.AutoUpdate;

/// <summary>Kind of a winget pin on a package (winget pin list); None when unpinned.</summary>
public enum PinKind
{
    None,
    Pinning,
    Gating,
    Blocking,
    Unknown,
}
