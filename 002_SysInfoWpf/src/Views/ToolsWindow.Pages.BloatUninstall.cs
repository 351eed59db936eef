using System.Windows.Controls;

namespace SysInfoWpf.Views;

/// <summary>Tools window, page "Bloatware": removal goes through the install hub's uninstall page
/// (InstallHubWindow.OpenUninstall).</summary>
public sealed partial class ToolsWindow
{
    partial void AddBloatUninstallButton(WrapPanel row)
        => Opener(row, "BtnBloatUninstall", L("Mở trang Gỡ cài đặt", "Open the Uninstall page"), () => InstallHubWindow.OpenUninstall(this));
}
