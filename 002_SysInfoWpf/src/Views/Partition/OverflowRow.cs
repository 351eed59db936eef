using System.Windows;
using System.Windows.Controls;

namespace SysInfoWpf.Views.Partition;

/// <summary>
/// A one-line row of tool buttons: children are laid out left to right and those that no longer
/// fit the width are not shown (the toolbar's "more" menu lists every tool anyway).
/// </summary>
public sealed class OverflowRow : Panel
{
    protected override Size MeasureOverride(Size available)
    {
        double x = 0, h = 0;
        foreach (UIElement c in InternalChildren)
        {
            c.Measure(new Size(double.PositiveInfinity, available.Height));
            if (x + c.DesiredSize.Width > available.Width) continue;
            x += c.DesiredSize.Width;
            h = Math.Max(h, c.DesiredSize.Height);
        }
        return new Size(double.IsInfinity(available.Width) ? x : Math.Min(x, available.Width), h);
    }

    protected override Size ArrangeOverride(Size final)
    {
        double x = 0;
        bool full = false;
        foreach (UIElement c in InternalChildren)
        {
            // Once one child does not fit, the rest are hidden too, so the order stays as given.
            full |= x + c.DesiredSize.Width > final.Width;
            c.Arrange(full ? new Rect(0, 0, 0, 0) : new Rect(x, 0, c.DesiredSize.Width, final.Height));
            if (!full) x += c.DesiredSize.Width;
        }
        return final;
    }
}
