namespace SysInfoWpf.Services;

/// <summary>The fixed tray digit colour; Auto is white or black to suit the taskbar.</summary>
public enum TrayFixedColor
{
    Auto,
    Cyan,
    Green,
    Yellow,
    Orange,
    Pink,
    Blue,
}
