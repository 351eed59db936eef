namespace SysInfoWpf.Services;

/// <summary>Font of the digits on tray icons.</summary>
public enum TrayFont
{
    Tahoma,
    SegoeUi,
    Bahnschrift,
    Consolas,
    Arial,
}
