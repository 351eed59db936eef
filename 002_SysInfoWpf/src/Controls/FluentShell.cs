using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using SysInfoWpf.Services;

namespace SysInfoWpf.Controls;

/// <summary>
/// Khung dialog hiện đại:
/// bỏ title bar Windows, thay bằng hàng nút tối giản, kéo để di chuyển,
/// giữ viền/bóng mềm.
/// </summary>
public static class FluentShell
{
    /// <summary>Font glyph icon hệ thống.</summary>
    public const string IconFont = "Segoe Fluent Icons, Segoe MDL2 Assets";

    // ── Kéo giãn cửa sổ không khung ─────────────────────
    private const uint WM_SYSCOMMAND = 0x0112;
    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();
    /// <summary>
    /// Only acts on a non-maximized window with a created handle; before the window is shown the
    /// handle is zero and the call does nothing.
    /// </summary>
    private static void BeginResize(Window w, int direction)
    {
        // Cửa sổ đang phóng to thì không co giãn.
        if (w == null || w.WindowState == WindowState.Maximized) return;
        try
        {
            var hwnd = new WindowInteropHelper(w).Handle;
            if (hwnd == IntPtr.Zero) return;
            // WPF captures the mouse on button press, so capture is released first to let the
            // system sizing loop started by SC_SIZE track the pointer.
            ReleaseCapture();
            // 61440 = SC_SIZE, cộng hướng kéo (1..8)
            SendMessage(hwnd, WM_SYSCOMMAND, (IntPtr)(61440 + direction), IntPtr.Zero);
        }
        catch (Exception ex) { Diag.Silent("FluentShell.Catch", ex); }
    }

    /// <summary>Nút đóng / phóng to: icon là đường vẽ vector khử răng cưa.</summary>
    private static Path MakeVectorPath(string data, Brush stroke, double thickness = 1.6)
    {
        var geo = Geometry.Parse(data);
        // A frozen geometry is read-only and cheaper to render, and it can be shared.
        geo.Freeze();
        var p = new Path
        {
            Data = geo,
            Stroke = stroke,
            StrokeThickness = thickness,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        p.SnapsToDevicePixels = true;
        return p;
    }

    private static UIElement CreateTileContent(string glyph)
    {
        // Any glyph not listed falls back to the last shape, and the two codes in the middle arm
        // share one shape.
        var data = glyph switch
        {
            "\uED15" => "M4,5 H18 A2,2 0 0 1 20,7 V14 A2,2 0 0 1 18,16 H9 L4.5,19.5 V16 H4 A2,2 0 0 1 2,14 V7 A2,2 0 0 1 4,5 Z M7,9.5 H15 M7,12.5 H12",
            "\uE72E" or "\uE8D7" => "M12,2.5 L19,5.5 V11 C19,15.8 15.8,19.2 12,20.8 C8.2,19.2 5,15.8 5,11 V5.5 Z M9,11.5 L11.2,13.7 L15.2,9.5",
            "\uE946" => "M12,3 A9,9 0 1 1 11.99,3 Z M12,10.5 V16 M12,7.5 V7.6",
            _ => "M12,2.5 L19.5,5.5 V11.2 C19.5,16 16.2,19.5 12,21 C7.8,19.5 4.5,16 4.5,11.2 V5.5 Z M8.8,11.8 L11,14 L15.5,9.5"
        };

        // The Viewbox scales the path to 20×20 whatever its coordinate range, so the shapes need
        // not share one size.
        return new Viewbox
        {
            Width = 20, Height = 20,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = MakeVectorPath(data, Brushes.White, 1.8)
        };
    }

    /// <summary>
    /// Bọc <paramref name="w"/>: thêm title bar riêng, bóng, viền.
    /// Trả về TextBlock phụ đề ở header. Gọi sau InitializeComponent.
    /// <paramref name="resizable"/> = true kéo viền/góc để đổi kích thước.
    /// <paramref name="backdrop"/> = false giữ khung đặc, không gắn nền mờ.
    /// </summary>
    public static System.Windows.Controls.TextBlock Apply(System.Windows.Window w, string glyph, string title, string? subtitle, bool resizable = false, bool backdrop = true, string accentBrush = "AccentBrush")
    {
        // A null window returns null despite the non-nullable return type, so callers must handle
        // that.
        if (w == null) return null!;

        // 1) Theo kích thước MÀN HÌNH: không để hộp thoại tràn khỏi màn.
        DialogSizing.ClampMaxSize(w);

        // 2) Lột content cũ (giữ phần thân trang)
        var body = w.Content as UIElement;
        // An element can have only one parent, so the old content is detached before it is
        // re-added under the new shell; adding it while it is still Content would throw.
        w.Content = null;

        // 3) Cửa sổ không khung + trong suốt để vẽ shell Fluent
        w.WindowStyle = WindowStyle.None;
        // AllowsTransparency needs WindowStyle.None and can only be set before the window is
        // shown, which is why this must run before Show.
        w.AllowsTransparency = true;
        w.Background = Brushes.Transparent;
        // With resizable false, ResizeMode is left as the window already had it.
        if (resizable) w.ResizeMode = ResizeMode.CanResize;

        // Nền mờ phía sau cửa sổ (tắt khi backdrop = false)
        if (backdrop) Backdrop.AttachTo(w);

        // Font giao diện chung nếu có
        if (Application.Current?.TryFindResource("UiFont") is System.Windows.Media.FontFamily uiFont)
            w.FontFamily = uiFont;

        // 4) Title bar tự vẽ
        var bar = new DockPanel
        {
            Margin = new Thickness(20, 14, 14, 8),
            Background = Brushes.Transparent  // hit-test nền để kéo được
        };

        // Ô icon ở header
        var tileBorder = new Border
        {
            Width = 38, Height = 38,
            CornerRadius = new CornerRadius(10),
            Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        // Resource references follow theme changes at runtime, unlike a brush looked up once.
        tileBorder.SetResourceReference(Border.BackgroundProperty, accentBrush);
        tileBorder.Child = CreateTileContent(glyph);
        DockPanel.SetDock(tileBorder, Dock.Left);
        bar.Children.Add(tileBorder);

        // Nút đóng bên phải
        var closeIcon = MakeVectorPath("M1,1 L11,11 M11,1 L1,11", Brushes.Gray, 1.6);
        // Gray is only the fallback until the TextMutedBrush resource resolves.
        closeIcon.SetResourceReference(Path.StrokeProperty, "TextMutedBrush");
        var close = new Button
        {
            Content = closeIcon,
            Width = 32, Height = 32,
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Top,
            Cursor = Cursors.Hand,
            ToolTip = "Đóng (Esc)",
            IsTabStop = false
        };
        close.Click += (_, _) => w.Close();
        DockPanel.SetDock(close, Dock.Right);
        bar.Children.Add(close);

        // Phóng to (chỉ dialog kéo được mới có)
        Path maxIcon = null!;
        // A window whose own ResizeMode allows resizing also gets the button, even with resizable
        // false, but without edge grips.
        if (resizable || w.ResizeMode != ResizeMode.NoResize)
        {
            maxIcon = MakeVectorPath("M1,1 H11 V11 H1 Z", Brushes.Gray, 1.5);
            maxIcon.SetResourceReference(Path.StrokeProperty, "TextMutedBrush");
            var max = new Button
            {
                Content = maxIcon,
                Width = 32, Height = 32,
                Padding = new Thickness(0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Top,
                Cursor = Cursors.Hand,
                ToolTip = "Phóng to / Thu nhỏ",
                IsTabStop = false
            };
            max.Click += (_, _) => ToggleMax(w);
            DockPanel.SetDock(max, Dock.Right);
            bar.Children.Add(max);
        }

        // Tiêu đề + phụ đề
        var titleBlock = new TextBlock
        {
            FontSize = 16.5,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        // A null title binds to Window.Title so later title changes show up; an empty string is
        // shown as is.
        if (title != null) titleBlock.Text = title;
        else titleBlock.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Title") { Source = w });
        titleBlock.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        var subText = new TextBlock
        {
            Text = subtitle ?? "",
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 0)
        };
        subText.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
        // A caller that fills the returned subtitle later must also set it back to Visible.
        if (string.IsNullOrEmpty(subtitle))
            subText.Visibility = Visibility.Collapsed;   // không có phụ đề thì ẩn
        bar.Children.Add(new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { titleBlock, subText } });

        // Only a window that can resize maximizes on double-click; otherwise a double-click falls
        // through to DragMove.
        bar.MouseLeftButtonDown += (_, e) =>
        {
            // Nhấn đúp = phóng to (dialog), nhấn giữ = kéo cửa sổ
            if (e.ClickCount == 2
                && (resizable || w.ResizeMode != ResizeMode.NoResize))
                ToggleMax(w);
            else if (e.ButtonState == MouseButtonState.Pressed)
            {
                // DragMove throws InvalidOperationException when the left button is no longer
                // down, which a fast click can cause.
                try { w.DragMove(); }
                catch (InvalidOperationException ex) { Diag.Silent("FluentShell.Catch", ex); }
            }
        };

        // 5) Lắp: title bar + body, gói trong shell có viền và bóng
        var stack = new DockPanel();
        // DockPanel fills the remaining space with its last child, so the bar is docked top and
        // added first and the body added last.
        DockPanel.SetDock(bar, Dock.Top);
        stack.Children.Add(bar);
        if (body != null) stack.Children.Add(body);

        var shellGrid = new Grid();
        shellGrid.Children.Add(stack);
        // Vùng kéo giãn ở viền và góc (qua SC_SIZE)

        const int HB = 7, CB = 14;
        // HB is the edge strip thickness and CB the corner square; a NaN size with Stretch makes a
        // strip span the whole side.
        void ResizeEdge(HorizontalAlignment ha, VerticalAlignment va, double width, double height, Cursor cur, int dir)
        {
            var e = new Border
            {
                HorizontalAlignment = ha, VerticalAlignment = va,
                Width = width, Height = height,
                Background = Brushes.Transparent,
                Cursor = cur
            };
            // Draws above the content, which stays at Z 0. Corners are added after edges, so where
            // they overlap the corner is on top.
            Panel.SetZIndex(e, 99);   // nằm trên nội dung shell
            e.MouseLeftButtonDown += (_, ev) =>
            {
                // Marked handled so the press does not bubble further up as an ordinary click.
                ev.Handled = true;
                BeginResize(w, dir);
            };
            shellGrid.Children.Add(e);
        }
        if (resizable)
        {
            ResizeEdge(HorizontalAlignment.Left, VerticalAlignment.Stretch, HB, double.NaN, Cursors.SizeWE, 1);
            ResizeEdge(HorizontalAlignment.Right, VerticalAlignment.Stretch, HB, double.NaN, Cursors.SizeWE, 2);
            ResizeEdge(HorizontalAlignment.Stretch, VerticalAlignment.Top, double.NaN, HB, Cursors.SizeNS, 3);
            ResizeEdge(HorizontalAlignment.Stretch, VerticalAlignment.Bottom, double.NaN, HB, Cursors.SizeNS, 6);
            ResizeEdge(HorizontalAlignment.Left, VerticalAlignment.Top, CB, CB, Cursors.SizeNWSE, 4);
            ResizeEdge(HorizontalAlignment.Right, VerticalAlignment.Top, CB, CB, Cursors.SizeNESW, 5);
            ResizeEdge(HorizontalAlignment.Left, VerticalAlignment.Bottom, CB, CB, Cursors.SizeNESW, 7);
            // The bottom-right grip is 18×18 rather than CB to give a larger target at the usual
            // resize corner.
            ResizeEdge(HorizontalAlignment.Right, VerticalAlignment.Bottom, 18, 18, Cursors.SizeNWSE, 8);
        }

        // Khung: bo góc, viền mảnh, bóng đổ
        var shell = new Border
        {
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(12),
            Child = shellGrid,
            Effect = new DropShadowEffect
            {
                BlurRadius = 24, ShadowDepth = 5, Direction = 270, Opacity = 0.28
            }
        };
        // The 12 margin leaves room inside the transparent window for the shadow, which has a blur
        // of 24 and a depth of 5.
        shell.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        shell.SetResourceReference(Border.BorderBrushProperty, "GlassRimBrush");
        // Phóng to: bỏ lề, viền và bo góc của shell
        w.StateChanged += (_, _) =>
        {
            bool max = w.WindowState == WindowState.Maximized;
            shell.Margin = new Thickness(max ? 0 : 12);
            shell.BorderThickness = new Thickness(max ? 0 : 1);
            shell.CornerRadius = new CornerRadius(max ? 0 : 14);
            if (maxIcon != null)
            {
                // Swaps between the restore icon of two squares and the single-square maximize
                // icon.
                var geo = Geometry.Parse(max
                    ? "M1,3.5 H8.5 V11 H1 Z M3.5,3.5 V1 H11 V8.5 H8.5"
                    : "M1,1 H11 V11 H1 Z");
                geo.Freeze();
                maxIcon.Data = geo;
            }
            if (max)
            {
                // Phóng to = vùng làm việc: giữ trần theo vùng làm việc, không che taskbar
                var work = DialogSizing.GetWorkAreaDips(w);
                w.MaxWidth = work.Width;
                w.MaxHeight = work.Height;
            }
            else
            {
                // Restores the normal window's screen-based size cap.
                DialogSizing.RefreshMaxBounds(w);   // giữ đúng trần sau khi thôi phóng to
            }
        };

        w.Content = shell;

        // 6) Esc đóng cửa sổ (trừ khi phím đã được xử lý)
        w.PreviewKeyDown += (_, e) =>
        {
            // The tunnelling event starts at the window, so only handlers attached to the window
            // earlier can already have marked it handled.
            if (e.Key == Key.Escape && !e.Handled)
            {
                // Marking it handled keeps Esc from reaching the focused control as well.
                e.Handled = true;
                w.Close();
            }
        };

        // The caller gets the subtitle block so it can fill it in later.
        return subText;
    }

    /// <summary>
    /// Apply as above, then opens the window maximised to the work area when
    /// <paramref name="maximize"/> is true.
    /// </summary>
    public static System.Windows.Controls.TextBlock Apply(System.Windows.Window w, string glyph, string title, string? subtitle, bool maximize, bool resizable, string accentKey, bool backdrop = true)
    {
        var sub = Apply(w, glyph, title, subtitle, resizable, backdrop, accentKey);
        if (maximize && w != null)
            w.SourceInitialized += (_, _) => { if (w.WindowState != WindowState.Maximized) ToggleMax(w); };
        return sub;
    }

    /// <summary>Dialog kéo giãn: phóng to / khôi phục.</summary>
    public static void ToggleMax(Window w)
    {
        if (w == null) return;
        if (w.WindowState == WindowState.Maximized)
        {
            w.WindowState = WindowState.Normal;
            // Khôi phục trần kích thước
            DialogSizing.RefreshMaxBounds(w);
        }
        else
        {
            // Phóng to trong vùng làm việc của màn hình
            var work = DialogSizing.GetWorkAreaDips(w);
            // A borderless window maximized without a cap covers the taskbar, so the size is first
            // limited to the work area in DIPs.
            w.MaxWidth = work.Width;
            w.MaxHeight = work.Height;
            w.WindowState = WindowState.Maximized;
        }
    }
}
