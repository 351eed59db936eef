namespace SysInfoWpf.Services.Phien5;

/// <summary>winget command.</summary>
public enum WingetAction
{
    Install,
    Upgrade,
    Uninstall,
}
