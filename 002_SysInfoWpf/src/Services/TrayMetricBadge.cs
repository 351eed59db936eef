using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace SysInfoWpf.Services;

/// <summary>
/// A two-line reading for the taskbar dock and its preview (e.g. the lunar date: top and bottom
/// line), drawn like <see cref="NetSpeedBadge"/> in one DPI-aware pass. Level 1 or more marks the
/// reading with the accent colour (a first/full-moon day or a holiday for the lunar tile).
/// </summary>
internal sealed class TrayMetricBadge : FrameworkElement
{
    private static readonly Typeface Face = new(new FontFamily("Segoe UI, Tahoma, Arial"),
        FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

    private const double SideMargin = 1;

    private readonly string _sample;
    private string _top;
    private string _bottom = "";
    private int _level = -1;
    private bool _light;
    private double _size = 12;

    /// <param name="title">Name of the reading (used for accessibility and as the first top line).</param>
    /// <param name="sample">A wide sample value, so the badge keeps a steady width as the value changes.</param>
    public TrayMetricBadge(string title, string sample)
    {
        _top = title ?? "";
        _sample = sample ?? "";
        System.Windows.Automation.AutomationProperties.SetName(this, _top);
        SnapsToDevicePixels = true;
        UseLayoutRounding = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
    }

    /// <summary>Feed a fresh reading; a redraw happens only when something changed.</summary>
    public void SetLines(string top, string bottom, int level, bool light, double fontSize)
    {
        top ??= ""; bottom ??= "";
        if (top == _top && bottom == _bottom && level == _level && light == _light && Math.Abs(fontSize - _size) < 0.01) return;
        _top = top; _bottom = bottom; _level = level; _light = light; _size = fontSize;
        InvalidateMeasure();
        InvalidateVisual();
    }

    private FormattedText Text(string s, Brush b, bool bold = false)
    {
        double ppd = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        return new FormattedText(s, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            bold ? new Typeface(Face.FontFamily, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal) : Face,
            _size, b, null, TextFormattingMode.Display, ppd);
    }

    private double LineH => Math.Ceiling(_size * 1.3);

    protected override Size MeasureOverride(Size available)
    {
        var wanted = Math.Ceiling(Math.Max(Math.Max(Text(_top, Brushes.Black).Width, Text(_bottom, Brushes.Black, true).Width),
            Text(_sample, Brushes.Black, true).Width)) + SideMargin * 2;
        if (!double.IsInfinity(available.Width)) wanted = Math.Min(wanted, available.Width);
        return new Size(Math.Max(0, wanted), LineH * 2 + SideMargin * 2);
    }

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
        Brush fg = _light ? new SolidColorBrush(Color.FromRgb(0x1B, 0x1B, 0x1B)) : Brushes.White;
        Brush mark = _level >= 1
            ? new SolidColorBrush(_light ? Color.FromRgb(0xC4, 0x2B, 0x1C) : Color.FromRgb(0xFF, 0x8A, 0x80))
            : fg;
        if (fg.CanFreeze) fg.Freeze();
        if (mark.CanFreeze) mark.Freeze();
        var avail = Math.Max(0, ActualWidth - SideMargin * 2);
        var t = Text(_top, fg);
        var b = Text(_bottom, mark, true);
        t.MaxTextWidth = avail; t.Trimming = TextTrimming.CharacterEllipsis;
        b.MaxTextWidth = avail; b.Trimming = TextTrimming.CharacterEllipsis;
        dc.DrawText(t, new Point((ActualWidth - t.Width) / 2, SideMargin));
        dc.DrawText(b, new Point((ActualWidth - b.Width) / 2, SideMargin + LineH));
    }
}
