using System.Runtime.InteropServices;

namespace SysInfoWpf.Services;

/// <summary>Which screen edge the primary taskbar is docked on (SHAppBarMessage ABM_GETTASKBARPOS).</summary>
internal static class TaskbarDock
{
    [StructLayout(LayoutKind.Sequential)]
    struct RECT { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    struct APPBARDATA { public uint cbSize; public nint hWnd; public uint uCallbackMessage; public uint uEdge; public RECT rc; public nint lParam; }

    [DllImport("shell32.dll")] static extern nuint SHAppBarMessage(uint msg, ref APPBARDATA data);

    const uint ABM_GETTASKBARPOS = 5;

    /// <summary>Bottom when the position can't be read.</summary>
    public static TaskbarEdge GetEdge()
    {
        try
        {
            var d = new APPBARDATA { cbSize = (uint)Marshal.SizeOf<APPBARDATA>() };
            if (SHAppBarMessage(ABM_GETTASKBARPOS, ref d) == 0) return TaskbarEdge.Bottom;
            // ABE_LEFT 0, ABE_TOP 1, ABE_RIGHT 2, ABE_BOTTOM 3.
            return d.uEdge switch { 0 => TaskbarEdge.Left, 1 => TaskbarEdge.Top, 2 => TaskbarEdge.Right, _ => TaskbarEdge.Bottom };
        }
        catch (Exception ex) { Diag.Silent("TaskbarDock.GetEdge", ex); return TaskbarEdge.Bottom; }
    }
}
