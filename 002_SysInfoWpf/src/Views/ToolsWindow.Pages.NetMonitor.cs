using System.Windows.Controls;

namespace SysInfoWpf.Views;

/// <summary>Tools window, page "Firewall": the network monitor window (NetMonitorWindow).</summary>
public sealed partial class ToolsWindow
{
    partial void AddNetMonitorButton(WrapPanel row)
        => Opener(row, "BtnNetMonitor", L("Giám sát mạng…", "Network monitor…"), () => NetMonitorWindow.ShowOrActivate(this));
}
