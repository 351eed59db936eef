/*
 * Converts a temperature into a TempScale brush. A double is taken as Celsius and a string must
 * parse through TempScale.TryParse. Anything else gets the TextBrush resource, or black when there
 * is none.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace SysInfoWpf.Controls;

public sealed class TempBrushConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) {
        double c;
        if (value is double d)
            c = d;
        else if (!TempScale.TryParse(value as string, out c))
            return Application.Current?.TryFindResource("TextBrush") ?? Brushes.Black;
        return TempScale.BrushOf(c);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
