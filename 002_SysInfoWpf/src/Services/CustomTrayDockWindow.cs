using System.Windows;

namespace SysInfoWpf.Services;

/// <summary>
/// The tray dock bar: the window beside the taskbar that shows the dock entries of the tray
/// settings (AppSettings.TrayDock, TrayDockLayout; AppSettings.TrayDockLeft puts it on the left).
/// It places itself against the taskbar, so WindowFitAll leaves it where it is. Its drawing code is
/// not in this tree and nothing here creates one; this declares the type WindowFitAll tests for.
/// </summary>
public sealed class CustomTrayDockWindow : Window
{
}
