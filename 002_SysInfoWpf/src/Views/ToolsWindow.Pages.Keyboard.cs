using System.Windows.Controls;

namespace SysInfoWpf.Views;

/// <summary>Tools window, page "Device": the keyboard test (KeyboardTestWindow).</summary>
public sealed partial class ToolsWindow
{
    partial void AddKeyboardButton(WrapPanel row)
        => Opener(row, "BtnKeyboardTest", L("⌨ Test bàn phím", "⌨ Keyboard test"), () => new KeyboardTestWindow { Owner = this }.Show());
}
