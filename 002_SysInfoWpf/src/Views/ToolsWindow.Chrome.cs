using SysInfoWpf.Services;

namespace SysInfoWpf.Views;

/// <summary>Tools window: the Windows 11 title bar and backdrop.</summary>
public sealed partial class ToolsWindow
{
    partial void ApplyChrome() => Win11Chrome.Apply(this);
}
