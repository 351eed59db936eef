// Stand-in for WPF-UI (Wpf.Ui.Controls.PasswordBox), which no registry here serves. WPF's own
// PasswordBox is sealed, so this one is built on the stand-in TextBox (itself WPF's TextBox).
namespace Wpf.Ui.Controls;

public class PasswordBox : TextBox
{
}
