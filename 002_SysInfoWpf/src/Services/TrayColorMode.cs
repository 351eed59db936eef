namespace SysInfoWpf.Services;

/// <summary>Tray digit colour: by threshold level (default) or one fixed colour.</summary>
public enum TrayColorMode
{
    Threshold,
    Fixed,
}
