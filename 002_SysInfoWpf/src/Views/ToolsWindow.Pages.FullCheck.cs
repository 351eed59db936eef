using System.Windows.Controls;

namespace SysInfoWpf.Views;

/// <summary>Tools window, page "Device": the button that opens the technician's full check
/// (FullCheckWindow).</summary>
public sealed partial class ToolsWindow
{
    partial void AddFullCheckButton(WrapPanel row)
        => Opener(row, "BtnFullCheck", L("✅ Kiểm tra toàn bộ máy", "✅ Full machine check"), () => FullCheckWindow.Open(this));
}
