using System.Windows;
using System.Windows.Interop;

namespace SysInfoWpf.Controls;

/// <summary>
/// Toàn cục: mọi dialog khi Loaded được kẹp kích thước tối thiểu/tối đa và vị trí vào vùng
/// làm việc của màn hình nó nằm trên. Bỏ qua cửa sổ chính, tray dock, cửa sổ test màn hình,
/// cửa sổ đang ẩn ngoài màn hình và cửa sổ không ở trạng thái Normal.
/// </summary>
internal static class WindowFitAll
{
    private static bool _registered;

    /// <summary>
    /// Safe to call more than once. The class handler then fires for every Window loaded
    /// afterwards.
    /// </summary>
    public static void Register() {
        if (_registered)
            return;
        _registered = true;
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((s, _) => Apply(s as Window)));
    }

    private static void Apply(Window? w) {
        try {
            // Windows placed beyond -10000 are parked off screen on purpose and are left where
            // they are.
            if (w == null || w is MainWindow || w.Left < -10000 || w.Top < -10000)
                return;
            if (w is Services.CustomTrayDockWindow)
                return;
            if (w is Views.DisplayTestWindow)
                return;   // full screen

            DialogSizing.ClampMinSize(w);

            DialogSizing.ClampMaxSize(w);
            // Maximized or minimized windows, and windows without an explicit position, only get
            // the size clamps.
            if (w.WindowState != WindowState.Normal || double.IsNaN(w.Left) || double.IsNaN(w.Top))
                return;
            var wa = DialogSizing.GetWorkAreaDips(w);
            // Capped at MaxWidth and MaxHeight, since ActualWidth may not yet reflect the clamp
            // above.
            double ew = Math.Min(w.ActualWidth, w.MaxWidth), eh = Math.Min(w.ActualHeight, w.MaxHeight);
            if (ew <= 0 || eh <= 0)
                return;
            // When the window is wider than the area, the left edge wins. For example, area 0–1920
            // with width 800 and Left 1500 gives Left 1120.
            double nl = Math.Max(wa.Left, Math.Min(w.Left, wa.Right - ew));
            double nt = Math.Max(wa.Top, Math.Min(w.Top, wa.Bottom - eh));
            // Moves under half a DIP are skipped.
            if (Math.Abs(nl - w.Left) > 0.5)
                w.Left = nl;
            if (Math.Abs(nt - w.Top) > 0.5)
                w.Top = nt;
        } catch (Exception ex) {
            Services.Diag.Silent("WindowFitAll", ex); 
        }
    }
}
