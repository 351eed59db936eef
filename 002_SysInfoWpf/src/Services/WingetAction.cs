namespace SysInfoWpf.Services;

/// <summary>winget command.</summary>
public enum WingetAction
{
    Install,
    Upgrade,
    Uninstall,
}
