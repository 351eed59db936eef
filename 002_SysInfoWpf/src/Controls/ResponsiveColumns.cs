/*
 * Custom WPF panel that puts its visible children in equal-width columns when the offered width is
 * finite, at least Threshold, and there are two or more of them; otherwise it stacks them at their
 * own desired heights. Measure and arrange both decide through Wide, so the two passes agree on
 * the mode for a given width. Collapsed children get zero size and take no column or gap.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace SysInfoWpf.Controls {

    /// <summary>
    /// Lays its children out side by side when there's room, and stacked when there isn't.
    ///
    /// Children stack at NATURAL height, by design.
    /// </summary>
    public sealed class ResponsiveColumns : Panel {
        /// <summary>
        /// Both properties use AffectsMeasure, so changing either re-runs measure and then arrange.
        /// </summary>
        public static readonly DependencyProperty ThresholdProperty =
            DependencyProperty.Register(nameof(Threshold), typeof(double), typeof(ResponsiveColumns),
                new FrameworkPropertyMetadata(640.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

        public static readonly DependencyProperty GapProperty =
            DependencyProperty.Register(nameof(Gap), typeof(double), typeof(ResponsiveColumns),
                new FrameworkPropertyMetadata(16.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

        /// <summary>Below this the children stack rather than sharing width.</summary>
        public double Threshold { get => (double)GetValue(ThresholdProperty); set => SetValue(ThresholdProperty, value); }

        /// <summary>Gap between side-by-side children and between stacked children.</summary>
        public double Gap { get => (double)GetValue(GapProperty); set => SetValue(GapProperty, value); }

        List<UIElement> Visible() {
            var list = new List<UIElement>();
            foreach (UIElement c in InternalChildren)
                if (c.Visibility != Visibility.Collapsed) list.Add(c);
            return list;
        }

        /// <summary>
        /// A single visible child always stacks, and so does an unbounded width.
        /// </summary>
        bool Wide(double width, int n) => n > 1 && !double.IsInfinity(width) && width >= Threshold;

        protected override Size MeasureOverride(Size available) {
            var kids = Visible();
            foreach (UIElement c in InternalChildren)
                if (c.Visibility == Visibility.Collapsed) c.Measure(new Size(0, 0));

            int n = kids.Count;
            if (n == 0) return new Size(0, 0);

            if (Wide(available.Width, n)) {
                // Columns split what is left after the gaps: 1000 wide, Gap 16, three children
                // gives (1000 − 32) / 3 ≈ 322.7 each; clamped at 0 for tiny widths.
                double each = Math.Max(0, (available.Width - Gap * (n - 1)) / n);
                double h = 0;
                foreach (UIElement c in kids) {
                    // Height is unbounded so each child reports its natural height; the row is as
                    // tall as the tallest.
                    c.Measure(new Size(each, double.PositiveInfinity));
                    h = Math.Max(h, c.DesiredSize.Height);
                }
                return new Size(available.Width, h);
            }

            double total = 0, widest = 0;
            for (int i = 0; i < n; i++) {
                kids[i].Measure(new Size(available.Width, double.PositiveInfinity));
                // Gaps are added only between children, so n children add n − 1 gaps.
                total += kids[i].DesiredSize.Height + (i > 0 ? Gap : 0);
                widest = Math.Max(widest, kids[i].DesiredSize.Width);
            }
            // With unbounded width the panel reports its widest child, since measure cannot return
            // an infinite size.
            return new Size(double.IsInfinity(available.Width) ? widest : available.Width, total);
        }

        protected override Size ArrangeOverride(Size final) {
            var kids = Visible();
            foreach (UIElement c in InternalChildren)
                if (c.Visibility == Visibility.Collapsed) c.Arrange(new Rect(0, 0, 0, 0));

            int n = kids.Count;
            if (n == 0) return final;

            if (Wide(final.Width, n)) {
                double each = Math.Max(0, (final.Width - Gap * (n - 1)) / n);
                for (int i = 0; i < n; i++)
                    kids[i].Arrange(new Rect(i * (each + Gap), 0, each, final.Height));
                return final;
            }

            double y = 0;
            for (int i = 0; i < n; i++) {
                double h = kids[i].DesiredSize.Height;
                // Stacked children get their measured height, not a share of the final height, so
                // extra space stays empty below them.
                kids[i].Arrange(new Rect(0, y, final.Width, h));
                y += h + Gap;
            }
            return final;
        }
    }
}
