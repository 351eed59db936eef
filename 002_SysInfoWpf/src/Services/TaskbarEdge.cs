namespace SysInfoWpf.Services;

/// <summary>The screen edge the taskbar (or a popup anchor) sits on.</summary>
public enum TaskbarEdge
{
    Bottom,
    Top,
    Left,
    Right,
}
