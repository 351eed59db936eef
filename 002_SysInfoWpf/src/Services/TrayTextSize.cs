namespace SysInfoWpf.Services;

/// <summary>Size of the digits on tray icons; Max (digits fill the cell) is the default.</summary>
public enum TrayTextSize
{
    Normal,
    Large,
    Max,
}
