namespace SysInfoWpf.Services.SoftwareCenter;

/// <summary>Install state of a catalog package on this machine.</summary>
public enum SoftwareInstallState
{
    Unknown,
    NotInstalled,
    Installed,
    UpToDate,
    UpdateAvailable,
    Newer,
    NewerThanCatalog,
}
