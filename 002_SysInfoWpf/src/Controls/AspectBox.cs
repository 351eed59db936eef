using System;
using System.Windows;
using System.Windows.Controls;

namespace SysInfoWpf.Controls;

/// <summary>Gives its child the full width and a height of width × <see cref="Ratio"/> (hero banners).</summary>
public sealed class AspectBox : Decorator
{
    /// <summary>Height divided by width.</summary>
    public double Ratio { get; set; } = 0.3125;

    protected override Size MeasureOverride(Size constraint)
    {
        double w = double.IsInfinity(constraint.Width) ? (Child?.DesiredSize.Width ?? 0) : constraint.Width;
        double h = Math.Min(w * Ratio, constraint.Height);
        Child?.Measure(new Size(w, h));
        return new Size(w, h);
    }

    protected override Size ArrangeOverride(Size arrangeSize)
    {
        double h = arrangeSize.Width * Ratio;
        Child?.Arrange(new Rect(0, 0, arrangeSize.Width, Math.Min(h, arrangeSize.Height)));
        return new Size(arrangeSize.Width, Math.Min(h, arrangeSize.Height));
    }
}
