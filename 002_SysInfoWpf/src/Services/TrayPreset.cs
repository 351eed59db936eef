namespace SysInfoWpf.Services;

/// <summary>Built-in tray layouts (TrayIconSlot.Preset); Custom is the plain default layout.</summary>
public enum TrayPreset
{
    Custom,
    Network,
    Performance,
    Compact,
    Gauges,
    Full,
}
