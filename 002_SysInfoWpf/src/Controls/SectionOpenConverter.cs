using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SysInfoWpf.Controls;

/// <summary>
/// Title của section -> mở mặc định hay không.
/// Mặc định mở mọi mục; mục dành cho người rành (“người rành” / “for experts”) thì thu gọn.
/// </summary>
public sealed class SectionOpenConverter : IValueConverter
{
    /// <summary>
    /// Open unless the title contains either expert phrase, ignoring case. A null or non-string
    /// title counts as empty and stays open.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
        var title = value as string ?? "";
        bool expertOnly = title.IndexOf("người rành", StringComparison.OrdinalIgnoreCase) >= 0
            || title.IndexOf("for experts", StringComparison.OrdinalIgnoreCase) >= 0;
        return !expertOnly;
    }

    /// <summary>
    /// Expanding or collapsing never writes back to the title.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
