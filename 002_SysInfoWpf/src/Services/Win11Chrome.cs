using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace SysInfoWpf.Services;

/// <summary>
/// Lớp chrome Windows 11 (an toàn theme).
/// - Bo góc: DWMWA_WINDOW_CORNER_PREFERENCE=ROUND; cửa sổ AllowsTransparency=true bị bỏ qua.
/// - Tiêu đề tối theo theme: DWMWA_USE_IMMERSIVE_DARK_MODE.
/// - Mica: DWMWA_SYSTEMBACKDROP_TYPE (build 22621+), chỉ cho cửa sổ chính khi bật UseMica.
/// </summary>
public static class Win11Chrome
{
    /// <summary>
    /// The attribute values are passed by reference with a size of 4, which matches the int they
    /// are stored in.
    /// </summary>
    const int DWMWA_SYSTEMBACKDROP_TYPE = 38;
    const int DWMSBT_NONE = 1;
    const int DWMSBT_MAINWINDOW = 2;       // Mica cho cửa sổ chính
    const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
    const int DWMWCP_ROUND = 2;

    /// <summary>
    /// This makes Register run its body once. A second call would add another Loaded class handler
    /// and another Changed handler, so every window would be applied twice.
    /// </summary>
    static bool _registered;

    [StructLayout(LayoutKind.Sequential)]
    struct MARGINS { public int L, R, T, B; }
    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);
    [DllImport("dwmapi.dll")] static extern int DwmExtendFrameIntoClientArea(nint hwnd, ref MARGINS m);

    /// <summary>Mica cần build 22621+.</summary>
    public static bool MicaSupported => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22621);

    static bool MicaOn => MicaSupported && AppSettings.UseMica;

    static void TintForMica() { }   // no-op

    /// <summary>Áp dụng cho mọi cửa sổ đang mở (sau khi đổi UseMica / đổi theme).</summary>
    public static void ApplyAll()
    {
        try
        {
            // With Mica off, the theme is re-applied first so that the ordinary window backgrounds
            // come back before each window is updated.
            if (!MicaOn)
                ThemeManager.ApplyTheme(ThemeManager.CurrentId, false);  // restore nền thường
            else
                TintForMica();
            foreach (Window w in Application.Current.Windows)
                Apply(w);
        }
        catch (Exception ex) { Diag.Silent("Win11Chrome.ApplyAll", ex); }
    }

    /// <summary>Đăng ký 1 lần: mọi cửa sổ tạo SAU đó tự áp khi Loaded,
    /// và mọi cửa sổ đang mở được áp lại khi theme đổi.</summary>
    public static void Register()
    {
        if (_registered) return;
        _registered = true;
        try
        {
            // A class handler fires for every Window loaded after registration, so new dialogs get
            // corners and a title-bar colour without any code of their own.
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
                new RoutedEventHandler((s, _) => Apply(s as Window)));
            ThemeManager.Changed += () =>
            {
                try
                {
                    TintForMica();
                    foreach (Window w in Application.Current.Windows) Apply(w);
                }
                catch (Exception ex) { Diag.Silent("Win11Chrome.Catch", ex); }
            };
            TintForMica();
        }
        catch (Exception ex) { Diag.Silent("Win11Chrome.Register", ex); }
    }

    /// <summary>Áp cho 1 cửa sổ (Loaded/runtime). Idempotent. Cửa sổ AllowsTransparency
    /// → bỏ qua, KHÔNG đụng.</summary>
    public static void Apply(Window? w)
    {
        // Windows with AllowsTransparency are never touched.
        if (w is null || w.AllowsTransparency) return;
        try
        {
            nint h = new WindowInteropHelper(w).Handle;     // HWND ngay (Loaded đã có handle)
            // The handle is zero before the HWND exists. Nothing is applied then, and the Loaded
            // handler applies it later.
            if (h == nint.Zero) return;

            int corner = DWMWCP_ROUND;   // bo góc Win11
            DwmSetWindowAttribute(h, DWMWA_WINDOW_CORNER_PREFERENCE, ref corner, 4);

            int dark = ThemeManager.IsDark ? 1 : 0;
            DwmSetWindowAttribute(h, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, 4);

            if (MicaSupported)
            {
                // Mica CHỈ cho cửa sổ chính; các cửa sổ con không có backdrop.
                int backdrop = MicaOn && w == Application.Current?.MainWindow ? DWMSBT_MAINWINDOW : DWMSBT_NONE;
                // SetResourceReference keeps the background tied to the WindowBgBrush resource, so
                // a theme that replaces that resource also updates this window.
                var margins = new MARGINS();
                if (backdrop == DWMSBT_MAINWINDOW)
                {
                    // Mica on the main window: a transparent background and a frame extended over the client area let the backdrop show.
                    w.Background = System.Windows.Media.Brushes.Transparent;
                    if (HwndSource.FromHwnd(h)?.CompositionTarget is { } ct)
                        ct.BackgroundColor = System.Windows.Media.Colors.Transparent;
                    margins = new MARGINS { L = -1, R = -1, T = -1, B = -1 };
                }
                else
                    w.SetResourceReference(Control.BackgroundProperty, "WindowBgBrush");
                DwmExtendFrameIntoClientArea(h, ref margins);
                // Every window other than the main window is set to DWMSBT_NONE explicitly, so
                // turning Mica off removes the backdrop on the next Apply.
                DwmSetWindowAttribute(h, DWMWA_SYSTEMBACKDROP_TYPE, ref backdrop, 4);
            }
        }
        catch (Exception ex) { Diag.Silent("Win11Chrome.Catch", ex); }
    }
}
