namespace SysInfoWpf.Services;

/// <summary>Background behind a tray icon's value. Saved by name.</summary>
public enum TrayBackground
{
    None,
    Dark,
    Light,
}
