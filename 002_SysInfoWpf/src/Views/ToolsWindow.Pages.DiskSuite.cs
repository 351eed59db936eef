using System.Windows.Controls;

namespace SysInfoWpf.Views;

/// <summary>Tools window, page "Disk": the disk speed test tab (DiskSuitePanel).</summary>
public sealed partial class ToolsWindow
{
    partial void AddDiskSuiteTab(TabControl tabs)
        => tabs.Items.Add(new TabItem
        {
            Header = L("Đo tốc độ ổ", "Disk benchmark"),
            Content = new ScrollViewer { Content = new DiskSuitePanel(), VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
        });
}
