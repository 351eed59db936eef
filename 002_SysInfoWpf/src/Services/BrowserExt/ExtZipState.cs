namespace SysInfoWpf.Services.BrowserExt;

/// <summary>State of a personal-build (ZIP) extension on this machine.</summary>
public enum ExtZipState
{
    NotInstalled,
    Installed,
    UpdateAvailable,
}
