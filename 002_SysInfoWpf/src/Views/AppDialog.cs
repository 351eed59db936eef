using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SysInfoWpf.Services;

namespace SysInfoWpf.Views;

/// <summary>
/// Hộp thoại thông báo của app (thay MessageBox): dựng bằng code, theo màu giao diện hiện tại,
/// song ngữ. Gọi được từ luồng nền (tự chuyển sang luồng giao diện). Nếu không dựng được cửa sổ
/// thì rơi về MessageBox của hệ thống.
/// </summary>
public static class AppDialog
{
    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    private readonly record struct Btn(string Label, MessageBoxResult Result, bool Primary);

    /// <summary>Thông báo không có cửa sổ cha.</summary>
    public static MessageBoxResult Show(string text, string title,
        MessageBoxButton s = MessageBoxButton.OK, MessageBoxImage i = MessageBoxImage.None)
        => Show(null, text, title, s, i, MessageBoxResult.None);

    /// <summary>Thông báo; glyph (Segoe Fluent Icons) thay biểu tượng mặc định của i.</summary>
    public static MessageBoxResult Show(Window? owner, string text, string title = "",
        MessageBoxButton s = MessageBoxButton.OK, MessageBoxImage i = MessageBoxImage.None, string? glyph = null)
        => Run(owner, text, title, i, glyph, ButtonsFor(s), DefaultFor(s, MessageBoxResult.None), CloseFor(s), s);

    /// <summary>Thông báo với nút mặc định chỉ định (VD chọn sẵn "Không" cho việc nguy hiểm).</summary>
    public static MessageBoxResult Show(Window? owner, string text, string title,
        MessageBoxButton s, MessageBoxImage i, MessageBoxResult defaultResult)
        => Run(owner, text, title, i, null, ButtonsFor(s), DefaultFor(s, defaultResult), CloseFor(s), s);

    /// <summary>Hỏi xác nhận với nhãn nút riêng. true khi người dùng bấm nút đồng ý.</summary>
    public static bool Confirm(Window? owner, string text, string title, string okText, string cancelText,
        MessageBoxImage icon = MessageBoxImage.Question, string? glyph = null)
    {
        var r = Run(owner, text, title, icon, glyph,
            new[] { new Btn(okText, MessageBoxResult.OK, true), new Btn(cancelText, MessageBoxResult.Cancel, false) },
            MessageBoxResult.OK, MessageBoxResult.Cancel, MessageBoxButton.OKCancel);
        return r == MessageBoxResult.OK;
    }

    /// <summary>Ba lựa chọn với nhãn riêng: Yes / No / Cancel (đóng hộp thoại = Cancel).</summary>
    public static MessageBoxResult Choice(Window? owner, string text, string title, string yes, string no, string cancel,
        MessageBoxImage icon = MessageBoxImage.Question)
        => Run(owner, text, title, icon, null,
            new[] { new Btn(yes, MessageBoxResult.Yes, true), new Btn(no, MessageBoxResult.No, false), new Btn(cancel, MessageBoxResult.Cancel, false) },
            MessageBoxResult.Yes, MessageBoxResult.Cancel, MessageBoxButton.YesNoCancel);

    private static Btn[] ButtonsFor(MessageBoxButton s) => s switch
    {
        MessageBoxButton.OKCancel => new[] { new Btn(L("OK", "OK"), MessageBoxResult.OK, true), new Btn(L("Huỷ", "Cancel"), MessageBoxResult.Cancel, false) },
        MessageBoxButton.YesNo => new[] { new Btn(L("Có", "Yes"), MessageBoxResult.Yes, true), new Btn(L("Không", "No"), MessageBoxResult.No, false) },
        MessageBoxButton.YesNoCancel => new[] { new Btn(L("Có", "Yes"), MessageBoxResult.Yes, true), new Btn(L("Không", "No"), MessageBoxResult.No, false), new Btn(L("Huỷ", "Cancel"), MessageBoxResult.Cancel, false) },
        _ => new[] { new Btn(L("Đóng", "OK"), MessageBoxResult.OK, true) },
    };

    private static MessageBoxResult DefaultFor(MessageBoxButton s, MessageBoxResult wanted)
    {
        if (wanted != MessageBoxResult.None && ButtonsFor(s).Any(b => b.Result == wanted)) return wanted;
        return s is MessageBoxButton.YesNo or MessageBoxButton.YesNoCancel ? MessageBoxResult.Yes : MessageBoxResult.OK;
    }

    /// <summary>The result of closing the window without a button, as MessageBox gives it.</summary>
    private static MessageBoxResult CloseFor(MessageBoxButton s) => s switch
    {
        MessageBoxButton.OK => MessageBoxResult.OK,
        MessageBoxButton.YesNo => MessageBoxResult.No,
        _ => MessageBoxResult.Cancel,
    };

    private static MessageBoxResult Run(Window? owner, string text, string title, MessageBoxImage icon, string? glyph,
        Btn[] buttons, MessageBoxResult defaultResult, MessageBoxResult closeResult, MessageBoxButton fallbackButtons)
    {
        text ??= "";
        title ??= "";
        var app = Application.Current;
        var disp = owner?.Dispatcher ?? app?.Dispatcher;
        if (disp != null && !disp.CheckAccess())
        {
            try
            {
                return disp.Invoke(() => Run(owner, text, title, icon, glyph, buttons, defaultResult, closeResult, fallbackButtons));
            }
            catch (Exception ex) { Diag.Silent("AppDialog.Invoke", ex); return closeResult; }
        }
        try
        {
            return ShowWindow(owner, text, title, icon, glyph, buttons, defaultResult, closeResult);
        }
        catch (Exception ex)
        {
            Diag.Silent("AppDialog.Window", ex);
            try
            {
                var r = owner != null && owner.IsVisible
                    ? MessageBox.Show(owner, text, title, fallbackButtons, icon)
                    : MessageBox.Show(text, title, fallbackButtons, icon);
                // A custom-label dialog maps its answers onto the same results as the buttons.
                return r;
            }
            catch (Exception ex2) { Diag.Silent("AppDialog.MessageBox", ex2); return closeResult; }
        }
    }

    private static (string Glyph, string Brush) IconFor(MessageBoxImage icon) => icon switch
    {
        MessageBoxImage.Error => ("\uEA39", "ErrBrush"),
        MessageBoxImage.Warning => ("\uE7BA", "WarnBrush"),
        MessageBoxImage.Question => ("\uE9CE", "AccentBrush"),
        MessageBoxImage.Information => ("\uE946", "AccentBrush"),
        _ => ("", "AccentBrush"),
    };

    private static MessageBoxResult ShowWindow(Window? owner, string text, string title, MessageBoxImage icon, string? glyph,
        Btn[] buttons, MessageBoxResult defaultResult, MessageBoxResult closeResult)
    {
        var result = closeResult;
        var win = new Window
        {
            Title = title,
            Width = 480,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            WindowStyle = WindowStyle.SingleBorderWindow,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
        };
        win.SetResourceReference(Control.BackgroundProperty, "WindowBgBrush");
        win.SetResourceReference(Control.ForegroundProperty, "TextBrush");

        var ownerWin = owner;
        if (ownerWin == null || !ownerWin.IsVisible)
        {
            try { ownerWin = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w.IsVisible); }
            catch (Exception) { ownerWin = null; }
        }
        if (ownerWin != null && ownerWin.IsVisible && !ReferenceEquals(ownerWin, win))
        {
            try
            {
                win.Owner = ownerWin;
                win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            catch (Exception ex) { Diag.Silent("AppDialog.Owner", ex); }
        }
        else win.ShowInTaskbar = true;

        var root = new Grid { Margin = new Thickness(20, 18, 20, 16) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var (defGlyph, brushKey) = IconFor(icon);
        var g = string.IsNullOrEmpty(glyph) ? defGlyph : glyph;
        if (!string.IsNullOrEmpty(g))
        {
            var ic = new TextBlock
            {
                Text = g,
                FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 28,
                Margin = new Thickness(0, 2, 16, 0),
                VerticalAlignment = VerticalAlignment.Top,
            };
            ic.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
            Grid.SetColumn(ic, 0);
            root.Children.Add(ic);
        }

        // A read-only text box so the user can select and copy error details.
        var body = new TextBox
        {
            Text = text,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            FontSize = 14,
            Padding = new Thickness(0),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = 460,
            Focusable = true,
        };
        body.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        Grid.SetColumn(body, 1);
        root.Children.Add(body);

        var bar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0),
        };
        Grid.SetRow(bar, 1);
        Grid.SetColumnSpan(bar, 2);
        root.Children.Add(bar);

        Button? focus = null;
        foreach (var b in buttons)
        {
            var btn = new Button
            {
                Content = b.Label,
                MinWidth = 96,
                Padding = new Thickness(14, 6, 14, 6),
                Margin = new Thickness(8, 0, 0, 0),
                IsDefault = b.Result == defaultResult,
                IsCancel = b.Result == closeResult && buttons.Length > 1,
            };
            if (b.Primary)
            {
                btn.SetResourceReference(Control.BackgroundProperty, "AccentBrush");
                btn.Foreground = Brushes.White;
            }
            else
            {
                btn.SetResourceReference(Control.BackgroundProperty, "SurfaceBrush");
                btn.SetResourceReference(Control.ForegroundProperty, "TextBrush");
            }
            btn.SetResourceReference(Control.BorderBrushProperty, "LineBrush");
            var r = b.Result;
            btn.Click += (_, _) => { result = r; win.DialogResult = true; };
            if (b.Result == defaultResult) focus = btn;
            bar.Children.Add(btn);
        }

        win.Content = root;
        win.PreviewKeyDown += (_, e) =>
        {
            // Esc closes a one-button dialog too, as MessageBox does.
            if (e.Key == Key.Escape && buttons.Length == 1) { result = closeResult; win.Close(); e.Handled = true; }
        };
        win.Loaded += (_, _) => { try { (focus ?? (IInputElement)body).Focus(); } catch (Exception ex) { Diag.Silent("AppDialog.Focus", ex); } };
        win.ShowDialog();
        return result;
    }
}
