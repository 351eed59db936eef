using System.Windows;

namespace SysInfoWpf.Views;

/// <summary>Tools window: the Tray page hosts the tray settings panel (TraySettingsPanel).</summary>
public sealed partial class ToolsWindow
{
    partial void BuildTrayPanel(ref FrameworkElement? panel) => panel = new TraySettingsPanel();
}
