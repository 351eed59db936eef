// Stand-in for WPF-UI (Wpf.Ui.Controls.TextBox), which no registry here serves. Built on WPF's own
// TextBox (and its theme style), so it shows and behaves as one.
namespace Wpf.Ui.Controls;

public class TextBox : System.Windows.Controls.TextBox
{
}
