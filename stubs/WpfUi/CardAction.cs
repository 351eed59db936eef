// Stand-in for WPF-UI (Wpf.Ui.Controls.CardAction, a clickable card), which no registry here
// serves. Built on WPF's own Button (and its theme style), so it shows and clicks as one.
namespace Wpf.Ui.Controls;

public class CardAction : System.Windows.Controls.Button
{
}
