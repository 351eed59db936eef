// Stand-in for WPF-UI (Wpf.Ui.Controls.ButtonAppearance, the colour scheme of a button), which no
// registry here serves. The program names the type but uses none of its values.
namespace Wpf.Ui.Controls;

public enum ButtonAppearance
{
}
