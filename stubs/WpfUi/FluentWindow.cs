// Stand-in for WPF-UI (Wpf.Ui.Controls.FluentWindow), which no registry here serves. Built on
// WPF's own Window, so it shows and behaves as one.
namespace Wpf.Ui.Controls;

public class FluentWindow : System.Windows.Window
{
}
