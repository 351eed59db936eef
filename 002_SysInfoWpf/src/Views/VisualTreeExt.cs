using System.Windows;
using System.Windows.Media;

namespace SysInfoWpf.Views;

/// <summary>Walks up the visual tree (logical parent for non-visuals) to the nearest element of a type.</summary>
internal static class VisualTreeExt
{
    public static T? FindAncestor<T>(this DependencyObject? d) where T : DependencyObject
    {
        while (d != null)
        {
            if (d is T t) return t;
            d = d is Visual || d is System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(d)
                : LogicalTreeHelper.GetParent(d);
        }
        return null;
    }
}
