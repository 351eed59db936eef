/*
 * Declares private value types laid out like the Win32 monitor-info, rectangle and point
 * structures, nested inside the lunar calendar window class.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace SysInfoWpf.Services;

internal sealed partial class LunarCalendarWindow : Window
{
    #region Win32 monitor info

    private struct MonInfo { public int cbSize; public MonRect rcMonitor; public MonRect rcWork; public int dwFlags; }
    private struct MonRect { public int Left, Top, Right, Bottom; }
    private struct MonPoint { public int X, Y; }

    #endregion
}
