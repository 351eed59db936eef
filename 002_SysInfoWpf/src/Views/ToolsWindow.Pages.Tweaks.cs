using System.Windows;

namespace SysInfoWpf.Views;

/// <summary>Tools window: the Tweaks page hosts the Windows tweaks panel (TweaksPanel).</summary>
public sealed partial class ToolsWindow
{
    partial void BuildTweaksPanel(ref FrameworkElement? panel) => panel = new TweaksPanel();
}
