namespace SysInfoWpf.Services.SoftwareCenter.Install;

/// <summary>Result of fetching a winget manifest.</summary>
public enum WingetManifestState
{
    Ok,
    NotFound,
    Unavailable,
}
