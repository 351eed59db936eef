using System;
using System.Globalization;
using System.Windows.Data;
using SysInfoWpf.Models;

namespace SysInfoWpf;

// Info row value: a Google lookup, a link, or normal text. ContentPresenter swaps it in.
public sealed class InfoValueTemplateSelector : System.Windows.Controls.DataTemplateSelector
{
    public System.Windows.DataTemplate NormalTemplate { get; set; } = null!;
    public System.Windows.DataTemplate LinkTemplate { get; set; } = null!;
    public System.Windows.DataTemplate GoogleTemplate { get; set; } = null!;

    public override System.Windows.DataTemplate? SelectTemplate(object item, System.Windows.DependencyObject container)
    {
        // Items other than InfoRow always get the normal template.
        if (item is InfoRow r)
        {
            // Google lookup wins over a hyperlink; without a Google template the row falls through
            // to the link check.
            if (r.HasGoogleLookup && GoogleTemplate is not null) return GoogleTemplate;
            if (r.IsHyperlink) return LinkTemplate;
        }
        return NormalTemplate;
    }
}

// Bench combo option: size in MB -> formatted size, or drive string -> with trailing "\".
public sealed class BenchOptionTextConverter : IValueConverter
{
    public object Convert(object value, System.Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is int n) return DiskViewModel.FormatFileSizeMB(n);
        // "C:" and "C:\\" both become "C:\"; an empty string stays empty.
        if (value is string s) return s.Length > 0 ? (s.TrimEnd('\\') + @"\") : s;
        // Null shows as empty text.
        return value ?? "";
    }
    /// <summary>
    /// Display only; the combo never writes text back.
    /// </summary>
    public object ConvertBack(object value, System.Type targetType, object? parameter, CultureInfo culture)
        => throw new System.NotSupportedException();
}
