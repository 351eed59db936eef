// Stand-in for WPF-UI (Wpf.Ui.Controls.Button), which no registry here serves. Built on WPF's own
// Button (and its theme style), so it shows and behaves as one.
namespace Wpf.Ui.Controls;

public class Button : System.Windows.Controls.Button
{
}
