using System.Windows.Controls;

namespace SysInfoWpf.Views;

/// <summary>Tools window, page "Saver": opens Battery saver &amp; protection (BatterySaverWindow).</summary>
public sealed partial class ToolsWindow
{
    partial void AddBatterySaverButton(WrapPanel row)
        => Opener(row, "BtnBatterySaver", L("⚡ Mở Tiết kiệm pin & Bảo vệ pin", "⚡ Open Battery saver & protection"), () => BatterySaverWindow.ShowDialogOn(this));
}
