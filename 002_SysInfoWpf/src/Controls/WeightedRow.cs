/*
 * Custom WPF panel that puts every child in one row, left to right with no gaps, taking each
 * child's width from PartitionLayoutMath.Split given the panel width, the children's Weight values
 * in order, and MinItem. Measure and arrange both go through Widths, so the split is computed the
 * same way in each pass.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using SysInfoWpf.Services.Partition;

namespace SysInfoWpf.Controls {

    /// <summary>
    /// Lays its children out in one row, splitting the width between them by each child's Weight.
    /// </summary>
    public sealed class WeightedRow : Panel {
        /// <summary>
        /// Attached, default 1.0; changing a child's Weight re-runs the parent's measure and
        /// arrange.
        /// </summary>
        public static readonly DependencyProperty WeightProperty =
            DependencyProperty.RegisterAttached("Weight", typeof(double), typeof(WeightedRow),
                new FrameworkPropertyMetadata(1.0,
                    FrameworkPropertyMetadataOptions.AffectsParentMeasure | FrameworkPropertyMetadataOptions.AffectsParentArrange));

        public static readonly DependencyProperty MinItemProperty =
            DependencyProperty.Register(nameof(MinItem), typeof(double), typeof(WeightedRow),
                new FrameworkPropertyMetadata(48.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

        public static double GetWeight(DependencyObject e) => (double)e.GetValue(WeightProperty);
        public static void SetWeight(DependencyObject e, double v) => e.SetValue(WeightProperty, v);

        /// <summary>Minimum width per child, handed to the split.</summary>
        public double MinItem { get => (double)GetValue(MinItemProperty); set => SetValue(MinItemProperty, value); }

        double[] Widths(double total) {
            var weights = new List<double>();
            foreach (UIElement c in InternalChildren)
                weights.Add(GetWeight(c));
            return PartitionLayoutMath.Split(total, weights, MinItem);
        }

        protected override Size MeasureOverride(Size available) {
            int n = InternalChildren.Count;
            // An unbounded width is replaced by n × max(MinItem, 120); for example, three children
            // with MinItem 48 measure as 360 wide.
            double width = double.IsInfinity(available.Width) ? n * Math.Max(MinItem, 120) : available.Width;
            var widths = Widths(width);
            double h = 0;
            for (int i = 0; i < n; i++) {
                // Each child is measured at its own share of the width, and the row's height is
                // the tallest child's.
                InternalChildren[i].Measure(new Size(widths[i], available.Height));
                h = Math.Max(h, InternalChildren[i].DesiredSize.Height);
            }
            return new Size(width, h);
        }

        protected override Size ArrangeOverride(Size final) {
            var widths = Widths(final.Width);
            double x = 0;
            for (int i = 0; i < InternalChildren.Count; i++) {
                InternalChildren[i].Arrange(new Rect(x, 0, widths[i], final.Height));
                // x accumulates the widths, so child i starts at the sum of the widths before it.
                x += widths[i];
            }
            return final;
        }
    }
}
