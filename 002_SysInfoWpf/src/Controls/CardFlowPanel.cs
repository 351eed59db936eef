using System;
using System.Windows;
using System.Windows.Controls;

namespace SysInfoWpf.Controls;

/// <summary>Rows of the browser-extension lists: one full-width row per child in list view
/// (<see cref="IsGrid"/> false), or equal-width cards flowing into as many columns as fit in grid view.</summary>
public sealed class CardFlowPanel : Panel
{
    public static readonly DependencyProperty IsGridProperty = DependencyProperty.Register(
        nameof(IsGrid), typeof(bool), typeof(CardFlowPanel),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>Narrowest card in grid view.</summary>
    public double MinCell { get; set; } = 300;

    public bool IsGrid
    {
        get => (bool)GetValue(IsGridProperty);
        set => SetValue(IsGridProperty, value);
    }

    private int Columns(double width) =>
        !IsGrid || double.IsInfinity(width) ? 1 : Math.Max(1, (int)(width / MinCell));

    protected override Size MeasureOverride(Size available)
    {
        int cols = Columns(available.Width);
        double cellW = double.IsInfinity(available.Width) ? double.PositiveInfinity : available.Width / cols;
        double total = 0, rowH = 0, maxW = 0;
        for (int i = 0; i < InternalChildren.Count; i++)
        {
            var c = InternalChildren[i];
            c.Measure(new Size(cellW, double.PositiveInfinity));
            rowH = Math.Max(rowH, c.DesiredSize.Height);
            maxW = Math.Max(maxW, c.DesiredSize.Width);
            if ((i + 1) % cols == 0 || i == InternalChildren.Count - 1) { total += rowH; rowH = 0; }
        }
        double w = double.IsInfinity(available.Width) ? maxW : available.Width;
        return new Size(w, total);
    }

    protected override Size ArrangeOverride(Size final)
    {
        int cols = Columns(final.Width);
        double cellW = final.Width / cols, y = 0;
        for (int start = 0; start < InternalChildren.Count; start += cols)
        {
            double rowH = 0;
            for (int i = start; i < Math.Min(start + cols, InternalChildren.Count); i++)
                rowH = Math.Max(rowH, InternalChildren[i].DesiredSize.Height);
            for (int i = start; i < Math.Min(start + cols, InternalChildren.Count); i++)
                InternalChildren[i].Arrange(new Rect((i - start) * cellW, y, cellW, rowH));
            y += rowH;
        }
        return final;
    }
}
