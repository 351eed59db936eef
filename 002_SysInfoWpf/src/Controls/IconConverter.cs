/*
 * Turns a non-empty string key into the result of Icons.Get for XAML bindings, yielding null
 * otherwise; converting back always throws NotSupportedException.
 */
using System;
using System.Windows.Data;

namespace SysInfoWpf.Controls;

public sealed class IconConverter : IValueConverter {
    public object? Convert(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => value is string key && !string.IsNullOrEmpty(key) ? Icons.Get(key) : null;

    public object ConvertBack(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
