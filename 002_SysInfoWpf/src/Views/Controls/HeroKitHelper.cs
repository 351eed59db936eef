/*
 * Builds themed status chips and maps raw readings (free-space percent, maximum temperature, task
 * progress) to a HeroKind level for page code-behind. Chip colors come from resource keys picked
 * by an integer kind, while the classifiers are pure threshold checks.
 */
using System.Windows;
using System.Windows.Controls;
using SysInfoWpf.Views;

namespace SysInfoWpf.Views.Controls
{
    /// <summary>
    /// Hero Redesign V4 kit - dùng chung trong code-behind các trang.
    /// </summary>
    public static class HeroKitHelper
    {
        /// <summary>
        /// Any kind outside 1 to 3, including negatives, falls back to neutral styling and the ○
        /// glyph.
        /// </summary>
        public static Border BuildStatusChip(string text, int kind, string? tooltip = null)
        {
            // kind: 0=neutral(○), 1=ok(✓), 2=warn(⚠), 3=err(✕)
            var b = new Border
            {
                CornerRadius = new CornerRadius(999),
                Padding = new Thickness(12, 6, 12, 6),
                Margin = new Thickness(0, 0, 8, 8),
                BorderThickness = new Thickness(1),
                ToolTip = tooltip,
            };
            // SetResourceReference keeps a live link to the key, so a theme switch repaints
            // existing chips.
            b.SetResourceReference(Border.BackgroundProperty, kind switch
            {
                3 => "HeroChipErrBg",
                2 => "HeroChipWarnBg",
                1 => "HeroChipOkBg",
                _ => "HeroChipNeutralBg",
            });
            b.SetResourceReference(Border.BorderBrushProperty, kind switch
            {
                3 => "HeroChipErrBorder",
                2 => "HeroChipWarnBorder",
                1 => "HeroChipOkBorder",
                _ => "HeroChipNeutralBorder",
            });
            var tb = new TextBlock
            {
                Text = (kind switch { 3 => "✕  ", 2 => "⚠  ", 1 => "✓  ", _ => "○  " }) + text,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
            };
            tb.SetResourceReference(TextBlock.ForegroundProperty, kind switch
            {
                3 => "HeroChipErrFg",
                2 => "HeroChipWarnFg",
                1 => "HeroChipOkFg",
                _ => "HeroChipNeutralFg",
            });
            b.Child = tb;
            return b;
        }

        /// <summary>
        /// Thresholds are strict: 9.9 gives Error, exactly 10 gives Partial, exactly 20 gives Open.
        /// </summary>
        public static HeroKind KindFromFreePercent(double freePct)
            => freePct < 10 ? HeroKind.Error : freePct < 20 ? HeroKind.Partial : HeroKind.Open;

        public static HeroKind KindFromMaxTemp(double maxTemp)
        {
            // A NaN or infinite reading counts as no reading and raises no alarm.
            if (double.IsNaN(maxTemp) || double.IsInfinity(maxTemp)) return HeroKind.Open;
            // For example, 72 gives Partial and 85 gives Error.
            return maxTemp >= 85 ? HeroKind.Error : maxTemp >= 70 ? HeroKind.Partial : HeroKind.Open;
        }

        public static HeroKind KindFromProgress(int finished, int total, int failed)
        {
            // Empty or unfinished work stays Open, so 3 of 5 with failures is still Open.
            if (total <= 0 || finished < total) return HeroKind.Open;
            // When all are finished, zero failures gives Locked and any failure gives Partial.
            return failed <= 0 ? HeroKind.Locked : HeroKind.Partial;
        }
    }
}
