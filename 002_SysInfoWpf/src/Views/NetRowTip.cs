using System.Windows;
using SysInfoWpf.Views;

namespace SysInfoWpf.Views;

/// <summary>Tooltip dòng — dựng nội dung lúc nạp; lấy dòng từ DataContext,
/// không có thì từ phần tử đang gắn tooltip.</summary>
public sealed class NetRowTip : System.Windows.Controls.ContentControl
{
    public NetRowTip()
    {
        // Built on Loaded, when DataContext and the hosting ToolTip are available. Every load
        // rebuilds the content from the current row.
        Loaded += (_, _) => Content = Build();
    }

    private FrameworkElement? Build()
    {
        var ctx = DataContext;
        // A ToolTip may not carry the row as its DataContext, so the placement target's
        // DataContext is used instead.
        if (ctx is not NetMonitorPanel.RowVm && Parent is System.Windows.Controls.ToolTip tt
            && tt.PlacementTarget is FrameworkElement fe)
        {
            ctx = fe.DataContext;
        }
        // Anything other than a row yields empty content.
        return ctx is NetMonitorPanel.RowVm vm ? vm.BuildTip() : null;
    }
}
