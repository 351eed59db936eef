namespace SysInfoWpf.Services;

/// <summary>How the battery icon is drawn: Windows-style battery with % (default) or a colour block.</summary>
public enum TrayBatteryStyle
{
    Windows,
    Block,
}
