using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SysInfoWpf.Services;

namespace SysInfoWpf.Views;

/// <summary>
/// Full-screen display test: fills one screen with plain colours in turn (red, green, blue, white,
/// black, grey) so dead or stuck pixels, bleeding and uneven backlight show. Click, Space or
/// Right arrow: next colour; Left arrow: previous; Esc: close.
/// </summary>
public sealed class DisplayTestWindow : Window
{
    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    private static readonly Color[] Colors =
    {
        System.Windows.Media.Colors.Red, System.Windows.Media.Colors.Lime, System.Windows.Media.Colors.Blue,
        System.Windows.Media.Colors.White, System.Windows.Media.Colors.Black, Color.FromRgb(0x80, 0x80, 0x80),
    };

    private readonly TextBlock _hint;
    private int _index;

    /// <param name="screen">Index of the screen to cover (0 = the first one); out of range gives the first.</param>
    public DisplayTestWindow(int screen)
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        Cursor = Cursors.None;
        Title = L("Kiểm tra màn hình", "Display test");
        PlaceOn(screen);
        _hint = new TextBlock
        {
            Text = L("Bấm chuột / Space: màu tiếp · ← →: đổi màu · Esc: thoát",
                     "Click / Space: next colour · ← →: change colour · Esc: exit"),
            FontSize = 16, Foreground = Brushes.Gray, Margin = new Thickness(24),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom,
            IsHitTestVisible = false,
        };
        Content = new Grid { Children = { _hint } };
        Paint();
        MouseLeftButtonUp += (_, _) => Step(1);
        MouseRightButtonUp += (_, _) => Step(-1);
        KeyDown += (_, e) =>
        {
            switch (e.Key)
            {
                case Key.Escape: Close(); break;
                case Key.Space: case Key.Right: case Key.Enter: Step(1); break;
                case Key.Left: case Key.Back: Step(-1); break;
            }
        };
    }

    private void PlaceOn(int screen)
    {
        try
        {
            var all = System.Windows.Forms.Screen.AllScreens;
            var b = (screen >= 0 && screen < all.Length ? all[screen] : System.Windows.Forms.Screen.PrimaryScreen ?? all[0]).Bounds;
            // Placed by device pixels first, then maximized on that screen.
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = b.Left; Top = b.Top; Width = Math.Max(200, b.Width); Height = Math.Max(200, b.Height);
            Loaded += (_, _) => WindowState = WindowState.Maximized;
        }
        catch (Exception ex)
        {
            Diag.Silent("DisplayTest.Place", ex);
            WindowState = WindowState.Maximized;
        }
    }

    private void Step(int d)
    {
        _index = (_index + d + Colors.Length) % Colors.Length;
        // The hint goes after the first change so the colours are clean.
        _hint.Visibility = Visibility.Collapsed;
        Paint();
    }

    private void Paint() => Background = new SolidColorBrush(Colors[_index]);
}
