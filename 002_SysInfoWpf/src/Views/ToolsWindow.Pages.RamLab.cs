using System.Windows.Controls;

namespace SysInfoWpf.Views;

/// <summary>Tools window, page "Device": the RAM lab (RamLabWindow, behind its own licence
/// check).</summary>
public sealed partial class ToolsWindow
{
    partial void AddRamLabButton(WrapPanel row)
        => Opener(row, "BtnRamLab", L("🧪 Phòng thử RAM", "🧪 RAM lab"), () => RamLabWindow.ShowFor(this));
}
