// Stand-in for WPF-UI (Wpf.Ui.Controls.SymbolRegular, the names of its icon-font glyphs), which no
// registry here serves. Holds the values the program uses; the stand-in has no icon font.
namespace Wpf.Ui.Controls;

public enum SymbolRegular
{
    Apps24,
    ArrowDownload24,
    ArrowSync24,
    CheckmarkCircle24,
    ChevronRight12,
    CodeCircle24,
    HardDrive24,
    LockShield24,
    Package24,
    Settings24,
    ShieldCheckmark24,
    Storefront20,
    Warning24,
}
