namespace SysInfoWpf.Services;

/// <summary>How a tray icon slot draws its value. Saved by name.</summary>
public enum TrayIconKind
{
    None,
    Tile,
    Bar,
    Graph,
    Gauge,
    Alternate,
    Text1,
    Text2,
    Battery,
    /// <summary>The user's own PNG image.</summary>
    Custom,
}
