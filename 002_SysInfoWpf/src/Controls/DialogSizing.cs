using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace SysInfoWpf.Controls;

/// <summary>
/// Kích thước hộp thoại theo vùng làm việc (trừ thanh tác vụ) của màn hình chứa cửa sổ, tính bằng
/// DIP theo DPI của màn hình đó: không để hộp thoại tràn khỏi màn hình.
/// </summary>
public static class DialogSizing
{
    private sealed class DesignCap { public double MaxWidth, MaxHeight; }

    /// <summary>The MaxWidth/MaxHeight a window had before the first clamp, so a later refresh
    /// can restore the design cap instead of only ever shrinking it.</summary>
    private static readonly ConditionalWeakTable<Window, DesignCap> _caps = new();

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MONITORINFO
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public int dwFlags;
    }

    private const int MONITOR_DEFAULTTONEAREST = 2;

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, int flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO info);

    /// <summary>Vùng làm việc (DIP) của màn hình chứa cửa sổ; chưa có handle thì dùng màn hình chính.</summary>
    public static Rect GetWorkAreaDips(Window w)
    {
        try
        {
            var hwnd = w == null ? IntPtr.Zero : new WindowInteropHelper(w).Handle;
            if (hwnd == IntPtr.Zero && w?.Owner != null) hwnd = new WindowInteropHelper(w.Owner).Handle;
            if (hwnd != IntPtr.Zero)
            {
                var mon = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
                var mi = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
                if (mon != IntPtr.Zero && GetMonitorInfo(mon, ref mi))
                {
                    double sx = 1, sy = 1;
                    try
                    {
                        var dpi = VisualTreeHelper.GetDpi(w!);
                        sx = dpi.DpiScaleX > 0 ? dpi.DpiScaleX : 1;
                        sy = dpi.DpiScaleY > 0 ? dpi.DpiScaleY : 1;
                    }
                    catch (Exception ex) { Services.Diag.Silent("DialogSizing.Dpi", ex); }
                    var r = mi.rcWork;
                    return new Rect(r.Left / sx, r.Top / sy, Math.Max(1, (r.Right - r.Left) / sx), Math.Max(1, (r.Bottom - r.Top) / sy));
                }
            }
        }
        catch (Exception ex) { Services.Diag.Silent("DialogSizing.WorkArea", ex); }
        return SystemParameters.WorkArea;
    }

    private static DesignCap CapOf(Window w) =>
        _caps.GetValue(w, x => new DesignCap { MaxWidth = x.MaxWidth, MaxHeight = x.MaxHeight });

    /// <summary>Giới hạn MaxWidth/MaxHeight (và kích thước hiện tại) theo vùng làm việc.</summary>
    public static void ClampMaxSize(Window w)
    {
        if (w == null) return;
        try
        {
            var cap = CapOf(w);
            var wa = GetWorkAreaDips(w);
            w.MaxWidth = Math.Min(cap.MaxWidth, wa.Width);
            w.MaxHeight = Math.Min(cap.MaxHeight, wa.Height);
            if (!double.IsNaN(w.Width) && w.Width > w.MaxWidth) w.Width = w.MaxWidth;
            if (!double.IsNaN(w.Height) && w.Height > w.MaxHeight) w.Height = w.MaxHeight;
        }
        catch (Exception ex) { Services.Diag.Silent("DialogSizing.ClampMax", ex); }
    }

    /// <summary>MinWidth/MinHeight không vượt quá vùng làm việc (màn hình nhỏ vẫn mở được).</summary>
    public static void ClampMinSize(Window w)
    {
        if (w == null) return;
        try
        {
            var wa = GetWorkAreaDips(w);
            if (w.MinWidth > wa.Width) w.MinWidth = wa.Width;
            if (w.MinHeight > wa.Height) w.MinHeight = wa.Height;
        }
        catch (Exception ex) { Services.Diag.Silent("DialogSizing.ClampMin", ex); }
    }

    /// <summary>Đặt lại trần kích thước sau khi thôi phóng to (hoặc đổi màn hình).</summary>
    public static void RefreshMaxBounds(Window w) => ClampMaxSize(w);

    /// <summary>Kích thước mong muốn của hộp thoại, thu lại cho vừa vùng làm việc.</summary>
    public static void ApplyDialog(Window w, double width, double height, double minWidth = 0, double minHeight = 0)
    {
        if (w == null) return;
        try
        {
            var wa = GetWorkAreaDips(w);
            w.MinWidth = Math.Min(minWidth, wa.Width);
            w.MinHeight = Math.Min(minHeight, wa.Height);
            w.Width = Math.Max(w.MinWidth, Math.Min(width, wa.Width));
            w.Height = Math.Max(w.MinHeight, Math.Min(height, wa.Height));
            ClampMaxSize(w);
        }
        catch (Exception ex) { Services.Diag.Silent("DialogSizing.Apply", ex); }
    }
}
