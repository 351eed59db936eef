namespace SysInfoWpf.Views;

using System;
using System.Windows;
using System.Windows.Controls;
using SysInfoWpf.Services;

/// <summary>The Network monitor in its own window, roomier than a tab. Closing the window stops
/// monitoring. In English mode the panel's texts are translated once it has loaded (ToolsI18n).</summary>
public sealed class NetMonitorWindow : Window
{
    /// <summary>Single instance: reopening just focuses the existing monitor window instead of
    /// stacking duplicates.</summary>
    private static NetMonitorWindow? _open;

    /// <summary>VI/EN literal helper.</summary>
    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    /// <summary>Focus the already-open monitor, or open it (caller = the main window — icon).</summary>
    public static void ShowOrActivate(Window from)
    {
        if (_open is not null)
        {
            // Activate does not restore a minimized window, so bring it back to Normal first or
            // reopening would leave it hidden in the taskbar.
            if (_open.WindowState == WindowState.Minimized) _open.WindowState = WindowState.Normal;
            _open.Activate();
            return;
        }
        _open = new NetMonitorWindow(from);
        // Clearing the static on Closed lets the next call build a fresh window; otherwise it
        // would keep pointing at the closed one.
        _open.Closed += (_, _) => _open = null;
        _open.Show();
    }

    private NetMonitorWindow(Window from)
    {
        // ~92% of the work area (min 900×600), so DataGrids have width to breathe.
        var wa = SystemParameters.WorkArea;
        // Example: a 1920×1040 work area gives 1766.4×956.8; an 800-wide area still gets 900,
        // wider than the screen.
        Width = Math.Max(900, wa.Width * 0.92);
        Height = Math.Max(600, wa.Height * 0.92);
        // MinHeight is below the 600 starting floor, so the user can shrink the window shorter
        // than it opened.
        MinWidth = 900; MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        if (from?.Icon is not null) Icon = from.Icon;
        SetResourceReference(BackgroundProperty, "WindowBgBrush");

        var panel = new NetMonitorPanel { Margin = new Thickness(16, 12, 16, 12) };
        Content = panel;
        // The language is read once here, so switching it while the window is open does not
        // retranslate the panel.
        if (LanguageManager.IsEnglish)
            // EN-only: translate the panel's texts once it has loaded.
            Loaded += (_, _) => ToolsI18n.Apply(panel, true);
    }

    /// <summary>Placeholder content that points to the separate monitor window.</summary>
    public static FrameworkElement Placeholder(Window from)
    {
        var pad = new StackPanel { Margin = new Thickness(24), VerticalAlignment = VerticalAlignment.Top };
        var head = new TextBlock { Text = L("Giám sát mạng", "Network monitor"), FontSize = 22, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) };
        head.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        var note = new TextBlock { Text = L("Giám sát mạng mở trong cửa sổ riêng cho rộng. Đóng cửa sổ đó thì dừng giám sát.",
                                           "Network monitor opens in its own window for more room. Closing that window stops monitoring."), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14) };
        note.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
        var open = new Button { Content = L("Mở cửa sổ Giám sát mạng", "Open Network Monitor Window"), HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(16, 6, 16, 6) };
        open.Click += (_, _) => ShowOrActivate(from);
        pad.Children.Add(head); pad.Children.Add(note); pad.Children.Add(open);
        return pad;
    }
}
