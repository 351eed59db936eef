namespace SysInfoWpf.Services.SoftwareCenter.Install;

/// <summary>How a winget-listed package is installed.</summary>
public enum WingetRouteKind
{
    WingetCli,
    DirectPinned,
    Blocked,
}
