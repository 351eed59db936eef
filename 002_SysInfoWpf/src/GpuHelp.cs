using System.Windows;

namespace SysInfoWpf;

/// <summary>
/// Attached help key of a GPU dashboard tile ("vramcap", "temp", "clocks"...). The card finds the
/// tile under the mouse by this key and opens the help flyout for it (texts from GpuHelpText).
/// </summary>
public static class GpuHelp
{
    public static readonly DependencyProperty KeyProperty = DependencyProperty.RegisterAttached(
        "Key", typeof(string), typeof(GpuHelp), new PropertyMetadata(null));

    public static string? GetKey(DependencyObject d) => d?.GetValue(KeyProperty) as string;

    public static void SetKey(DependencyObject d, string? value) => d.SetValue(KeyProperty, value);
}
