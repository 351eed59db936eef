using System;
using System.Windows;

namespace SysInfoWpf.Services;

/// <summary>
/// Keeps the app's title on its windows: a window opened without a title (dialogs and tool
/// windows built in code) takes the main window's current title when it loads, so the taskbar and
/// Alt+Tab never show a blank entry. MainWindow.ApplyBrand sets the title through <see cref="Set"/>.
/// </summary>
public static class AppWindowTitle
{
    private static bool _installed;

    /// <summary>The title given to untitled windows.</summary>
    public static string Current { get; private set; } = "EVVOVO";

    public static void Install()
    {
        if (_installed) return;
        _installed = true;
        try
        {
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
                new RoutedEventHandler((s, _) =>
                {
                    try { if (s is Window w && string.IsNullOrWhiteSpace(w.Title)) w.Title = Current; }
                    catch (Exception ex) { Diag.Silent("AppWindowTitle.Loaded", ex); }
                }));
        }
        catch (Exception ex) { Diag.Silent("AppWindowTitle.Install", ex); }
    }

    public static void Set(string? title)
    {
        if (!string.IsNullOrWhiteSpace(title)) Current = title.Trim();
    }
}
