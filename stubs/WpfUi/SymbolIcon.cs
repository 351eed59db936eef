// Stand-in for WPF-UI (Wpf.Ui.Controls.SymbolIcon, a glyph of its icon font), which no registry
// here serves. Built on WPF's own Control, so it takes its place in layout with the size, margin and
// brushes set on it; the stand-in has no icon font, so it draws no glyph.
using System.Windows;
using System.Windows.Controls;

namespace Wpf.Ui.Controls;

public class SymbolIcon : Control
{
    public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(
        nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon),
        new PropertyMetadata(default(SymbolRegular)));

    public SymbolRegular Symbol
    {
        get => (SymbolRegular)GetValue(SymbolProperty);
        set => SetValue(SymbolProperty, value);
    }
}
