/*
 * Draws a battery glyph with a percentage label as a custom WPF element. SetData stores the
 * charge, charging flag, light-theme flag and height, then invalidates the element.
 * MeasureOverride and OnRender each call Layout, which derives every dimension from the height and
 * the current DPI, so the reported size always matches the drawing. Rendering draws the shell
 * ring, a state-coloured fill, the terminal nub, an optional bolt cut out of the shell and fill
 * with a margin, and finally the label.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace SysInfoWpf.Services;

// ============================================================================
// LIVE CHARGE GLYPH (header): battery outline, charge fill, optional charging
// bolt and a percentage label, with geometry snapped to physical pixels.
// ============================================================================
internal sealed class BatteryBadge : FrameworkElement
{
    private const double TextGap = 4;
    /// <summary>
    /// Font size is the body height times this factor, so a 24 DIP body gets 27.6 DIP text; the
    /// label's vertical placement uses the same factor.
    /// </summary>
    private const double TextEm = 1.15;

    /// <summary>
    /// The fill is Green while charging, otherwise Red at 5% or less, Amber at 20% or less, and the
    /// foreground colour above that.
    /// </summary>
    private static readonly Color Green = Color.FromRgb(16, 137, 62);
    private static readonly Color Amber = Color.FromRgb(255, 169, 0);
    private static readonly Color Red   = Color.FromRgb(232, 17, 35);
    /// <summary>
    /// ShellDark is the foreground for the light theme; white is used otherwise.
    /// </summary>
    private static readonly Color ShellDark = Color.FromRgb(27, 27, 27);
    private static readonly Typeface Face = new(
        new FontFamily("Segoe UI, Tahoma, Arial"),
        FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

    private bool _charging, _light;
    /// <summary>
    /// A negative value means the charge is unknown: the label reads "--%" and no fill is drawn.
    /// </summary>
    private int _pct = -1;
    private double _h = 24;

    public BatteryBadge()
    {
        SnapsToDevicePixels = true;
        UseLayoutRounding = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
        TextOptions.SetTextRenderingMode(this, TextRenderingMode.ClearType);
    }

    public void SetData(int pct, bool charging, bool light, double heightDip)
    {
        // Identical repeated calls return early without invalidating; a height change under 0.01
        // DIP counts as unchanged.
        if (pct == _pct && charging == _charging && light == _light &&
            Math.Abs(heightDip - _h) < 0.01) return;
        _pct = pct; _charging = charging; _light = light; _h = heightDip;
        InvalidateMeasure();
        InvalidateVisual();
    }

    /// <summary>DPI changed: re-measure + repaint at the new physical pixel.</summary>
    public void DpiChanged() { InvalidateMeasure(); InvalidateVisual(); }

    private sealed class Metrics
    {
        public double Dpi, BodyH, BodyW, NubW, NubH, Gap, VPad, T, GapIn, R,
                      TextW, TotalW, TotalH;
        public Brush Fg = null!;
    }

    // Every geometry value is derived from the body height and snapped to the
    // pixel grid of the current DPI.
    private static double Snap(double v, double dpi) => Math.Round(v * dpi) / dpi;
    /// <summary>
    /// Keeps thin parts at least one physical pixel wide; at 1.5 pixels per DIP that minimum is
    /// 0.667 DIP.
    /// </summary>
    private static double SnapMin(double v, double dpi) => Math.Max(1.0 / dpi, Snap(v, dpi));

    /// <summary>
    /// Worked example at 1 pixel per DIP with a 24 DIP body: BodyW 48, NubW 4, NubH 10, Gap 7, VPad
    /// 6, T 2, GapIn 1, R 5, TotalH 36.
    /// </summary>
    private Metrics Layout()
    {
        var m = new Metrics { Dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip };
        double dpi = m.Dpi;
        // Bodies shorter than 10 DIP are raised to 10.
        double bodyH = Math.Max(10, Snap(_h, dpi));
        m.BodyH = bodyH;
        m.BodyW = Snap(bodyH * 2, dpi);
        m.NubW = SnapMin(bodyH * 0.15, dpi);
        m.NubH = Snap(bodyH * 0.42, dpi);
        m.Gap = Snap(Math.Max(4, bodyH * 0.30), dpi);
        m.VPad = Snap(Math.Max(3, bodyH * 0.24), dpi);
        m.T = SnapMin(bodyH * 0.1, dpi);
        m.GapIn = SnapMin(bodyH * 0.06, dpi);
        // The corner radius stays between 2 DIP and half the body height.
        m.R = Math.Min(bodyH / 2, Math.Max(2, Snap(bodyH * 0.22, dpi)));
        var fgC = _light ? ShellDark : Colors.White;
        m.Fg = Frozen(fgC);
        m.TextW = MakeText(Label(), m).Width;
        // Text width is rounded up so the measured width is not smaller than the drawn label.
        m.TotalW = m.BodyW + m.NubW + m.Gap + Math.Ceiling(m.TextW);
        m.TotalH = m.BodyH + 2 * m.VPad;
        return m;
    }

    private string Label() => _pct < 0 ? "--%" :
        Math.Max(0, Math.Min(100, _pct)).ToString(CultureInfo.InvariantCulture) + "%";

    private static Brush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

    private FormattedText MakeText(string s, Metrics m) => new(
        s, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Face,
        m.BodyH * TextEm, m.Fg, null, TextFormattingMode.Display, m.Dpi);

    protected override Size MeasureOverride(Size availableSize)
    {
        var m = Layout();
        return new Size(m.TotalW, m.TotalH);
    }

    protected override void OnRender(DrawingContext dc)
    {
        Metrics m = Layout();
        double dpi = m.Dpi;
        // The percentage is clamped to 0..100 for drawing; above 100 renders as full and shows
        // "100%".
        int pct = Math.Max(0, Math.Min(100, _pct));

        // A transparent rectangle over the whole area makes every point of it hit-testable,
        // including gaps between shapes.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));

        double sx = 0, sy = Snap((ActualHeight - m.BodyH) / 2, dpi);
        Brush fillBr = Frozen(_charging ? Green
                          : pct <= 5 ? Red
                          : pct <= 20 ? Amber
                          : _light ? ShellDark : Colors.White);

        var bodyG = new RectangleGeometry(new Rect(sx, sy, m.BodyW, m.BodyH), m.R, m.R);
        double r2 = Math.Max(0.5, m.R - m.T);
        Geometry hole = new RectangleGeometry(
            new Rect(sx + m.T, sy + m.T, m.BodyW - 2 * m.T, m.BodyH - 2 * m.T), r2, r2);
        // The shell is drawn as a ring: the outer rounded body minus an inner hole inset by the
        // wall thickness T.
        Geometry cavity = Geometry.Combine(bodyG, hole, GeometryCombineMode.Exclude, null);

        double ix = m.T + m.GapIn, iy = m.T + m.GapIn;
        double innerW = m.BodyW - 2 * ix, innerH = m.BodyH - 2 * ix;
        // With innerW 42, 50% gives a 21 DIP fill; 1% gives 0.42, which snaps to 0 and is raised
        // by the floor below.
        double fillW = _pct < 0 ? 0 : Snap(innerW * pct / 100.0, dpi);
        if (_pct > 0 && fillW < 1.0 / dpi) fillW = 1.0 / dpi; // sub-pixel floor
        Geometry? fillG = null;
        if (fillW > 0 && innerH > 0)
        {
            // Fill corners follow the shell's inner curve, capped at half the fill's smaller side
            // and at least 1; in the 24 DIP example at 50% this is 3.
            double fr = Math.Max(1, Math.Min(m.R - ix + 1, Math.Min(fillW, innerH) / 2));
            fillG = new RectangleGeometry(new Rect(sx + ix, sy + iy, fillW, innerH), fr, fr);
        }

        Geometry? bolt = null;
        if (_charging)
        {
            double boltH = Snap(m.BodyH * 0.95, dpi);
            double boltW = boltH * 0.56;
            // The bolt is centred horizontally, but its centre sits 27% down a 0.95-tall shape, so
            // it rises above the body's top edge.
            double ccx = sx + m.BodyW / 2, ccy = sy + m.BodyH * 0.27;
            var s = new[] {
                new Point(0.66, 0), new Point(0.1, 0.56), new Point(0.44, 0.56),
                new Point(0.32, 1), new Point(0.9, 0.4), new Point(0.55, 0.4) };
            var pts = new Point[s.Length];
            for (int i = 0; i < s.Length; i++)
                pts[i] = new Point(ccx - boltW / 2 + s[i].X * boltW,
                                   ccy - boltH / 2 + s[i].Y * boltH);
            var fig = new PathFigure { StartPoint = pts[0], IsClosed = true, IsFilled = true };
            var rest = new Point[pts.Length - 1];
            Array.Copy(pts, 1, rest, 0, rest.Length);
            fig.Segments.Add(new PolyLineSegment(rest, true));
            var real = new PathGeometry(); real.Figures.Add(fig);
            bolt = real;
            // Widening the bolt with this pen and uniting the result with the bolt produces a halo
            // around it. Cutting that halo from the shell and fill leaves a visible gap around the
            // bolt, which is drawn last on top.
            double strokeW = SnapMin(m.BodyH * 0.075, dpi) * 2;
            var boltPen = new Pen(Brushes.Black, strokeW) { LineJoin = PenLineJoin.Round };
            var boltOutline = real.GetWidenedPathGeometry(boltPen);
            var boltGap = Geometry.Combine(real, boltOutline, GeometryCombineMode.Union, null);
            cavity = Geometry.Combine(cavity, boltGap, GeometryCombineMode.Exclude, null);
            if (fillG is not null)
                fillG = Geometry.Combine(fillG, boltGap, GeometryCombineMode.Exclude, null);
        }

        dc.DrawGeometry(m.Fg, null, cavity);
        if (fillG != null) dc.DrawGeometry(fillBr, null, fillG);
        double nubY = Snap(sy + (m.BodyH - m.NubH) / 2, dpi);
        double nr = Math.Min(m.NubW, m.NubH / 2);
        // The nub starts T inside the body's right edge so it overlaps the shell wall instead of
        // leaving a seam.
        dc.DrawGeometry(m.Fg, null, new RectangleGeometry(
            new Rect(sx + m.BodyW - m.T, nubY, m.NubW + m.T, m.NubH), nr, nr));
        if (bolt != null) dc.DrawGeometry(m.Fg, null, bolt);

        var ft = MakeText(Label(), m);
        double tx = Snap(sx + m.BodyW + m.NubW + m.Gap, dpi);
        // Center the point 0.35 em above the baseline on the body's vertical center.
        double xmid = 0.35 * m.BodyH * TextEm;
        // Baseline is measured from the text's top, so subtracting (Baseline - xmid) from the body
        // centre gives the text's top edge.
        double ty = Snap(sy + m.BodyH / 2 - (ft.Baseline - xmid), dpi);
        dc.DrawText(ft, new Point(tx, ty));
    }
}
