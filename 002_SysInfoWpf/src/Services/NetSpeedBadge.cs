/*
 * Draws two right-aligned text lines of upload and download rates as a WPF element. SetData stores
 * the strings, theme flag and font size, then invalidates measure and render only when one of them
 * changed; DpiChanged forces the same after a scale change. MeasureOverride and OnRender both
 * build their text through Text, which reads the current pixels-per-dip, so sizes follow the
 * monitor's DPI.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace SysInfoWpf.Services;

/// <summary>Stacked two-line ↑/↓ rate block drawn in one DPI-aware DrawingContext pass.
/// Each FormattedText gets the live pixels-per-dip, so the text renders crisp in native
/// device pixels at 100/125/150%; lines too wide for the badge are trimmed with an ellipsis.</summary>
internal sealed class NetSpeedBadge : FrameworkElement
{
    private static readonly Typeface Face = new(new FontFamily("Segoe UI, Tahoma, Arial"),
        FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

    private const double SideMargin = 1;

    private bool _light;
    private string _up = "↑: 0 B/s";
    private string _down = "↓: 0 B/s";
    private double _size = 12;

    public NetSpeedBadge()
    {
        SnapsToDevicePixels = true;
        UseLayoutRounding = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
        TextOptions.SetTextRenderingMode(this, TextRenderingMode.ClearType);
    }

    /// <summary>Feed a fresh reading; a redraw happens only when something changed.</summary>
    public void SetData(string up, string down, bool light, double fontSize)
    {
        // Font size is compared with a 0.01 tolerance, so tiny floating-point differences don't
        // cause a relayout.
        if (up == _up && down == _down && light == _light && Math.Abs(fontSize - _size) < 0.01) return;
        _up = up; _down = down; _light = light; _size = fontSize;
        InvalidateMeasure();
        InvalidateVisual();
    }

    /// <summary>Monitor/DPI move — re-measure + repaint at the new scale.</summary>
    public void DpiChanged()
    {
        InvalidateMeasure();
        InvalidateVisual();
    }

    private FormattedText Text(string s, Brush b)
    {
        double ppd = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        return new FormattedText(s, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            Face, _size, b, null, TextFormattingMode.Display, ppd);
    }

    /// <summary>
    /// Line height is 1.3 times the font size, rounded up: 12 gives 15.6, which becomes 16, so the
    /// element measures 2×16+2 = 34 high.
    /// </summary>
    private double LineH => Math.Ceiling(_size * 1.3);

    protected override Size MeasureOverride(Size available)
    {
        // Width is the widest of the two current lines and the sample "↓888.8 MB/s", so the badge
        // keeps a steady minimum width as the values change.
        var wanted = Math.Ceiling(Math.Max(Math.Max(Text(_up, Brushes.Black).Width,
            Text(_down, Brushes.Black).Width), Text("↓888.8 MB/s", Brushes.Black).Width)) + SideMargin * 2;
        if (!double.IsInfinity(available.Width)) wanted = Math.Min(wanted, available.Width);
        return new Size(Math.Max(0, wanted), LineH * 2 + SideMargin * 2);
    }

    protected override void OnRender(DrawingContext dc)
    {
        // Filling the whole bounds with a transparent brush makes the entire area hit-testable,
        // not just the glyphs.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
        var fg = _light ? new SolidColorBrush(Color.FromRgb(0x1B, 0x1B, 0x1B)) : Brushes.White;
        if (fg.CanFreeze) fg.Freeze();
        const double y0 = 1;
        var avail = Math.Max(0, ActualWidth - SideMargin * 2);
        var u = Text(_up, fg);
        var d = Text(_down, fg);
        // Capping each line at the width left after margins means text wider than the clamped
        // measure ends in an ellipsis.
        u.MaxTextWidth = avail;
        u.Trimming = TextTrimming.CharacterEllipsis;
        d.MaxTextWidth = avail;
        d.Trimming = TextTrimming.CharacterEllipsis;
        // Right edge minus margin minus text width right-aligns each line; the second line sits
        // one LineH lower.
        dc.DrawText(u, new Point(ActualWidth - SideMargin - u.Width, y0));
        dc.DrawText(d, new Point(ActualWidth - SideMargin - d.Width, y0 + LineH));
    }
}
