// Stand-in for WPF-UI (Wpf.Ui.Appearance.ApplicationThemeManager), which no registry here serves.
// The program imports the Wpf.Ui.Appearance namespace and calls none of its members; the program's
// own ThemeManager sets the theme.
namespace Wpf.Ui.Appearance;

public static class ApplicationThemeManager
{
}
