using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services;

/// <summary>
/// Colour gamut coverage in CIE 1931 xy: how much of a reference gamut triangle (sRGB, NTSC,
/// DCI-P3, Adobe RGB) the panel's R/G/B primaries (from EDID) cover.
/// </summary>
public static class Gamut
{
    public static readonly (double, double)[] SRgb = { (0.640, 0.330), (0.300, 0.600), (0.150, 0.060) };
    public static readonly (double, double)[] Ntsc = { (0.670, 0.330), (0.210, 0.710), (0.140, 0.080) };
    public static readonly (double, double)[] P3 = { (0.680, 0.320), (0.265, 0.690), (0.150, 0.060) };
    public static readonly (double, double)[] AdobeRgb = { (0.640, 0.330), (0.210, 0.710), (0.150, 0.060) };

    /// <summary>Percent (0..100, rounded) of the reference triangle's area inside the panel triangle.</summary>
    public static int Cover((double, double)[] panel, (double, double)[] reference)
    {
        double refArea = Math.Abs(Area(reference));
        if (panel is null || panel.Length != 3 || refArea <= 0) return 0;
        var poly = new List<(double, double)>(reference);
        var clip = Area(panel) < 0 ? new[] { panel[0], panel[2], panel[1] } : panel;   // counter-clockwise
        for (int i = 0; i < 3 && poly.Count > 0; i++)
        {
            var a = clip[i]; var b = clip[(i + 1) % 3];
            var input = poly; poly = new List<(double, double)>();
            for (int j = 0; j < input.Count; j++)
            {
                var p = input[j]; var q = input[(j + 1) % input.Count];
                bool pIn = Side(a, b, p) >= 0, qIn = Side(a, b, q) >= 0;
                if (pIn) poly.Add(p);
                if (pIn != qIn) poly.Add(Cross(a, b, p, q));
            }
        }
        double inter = poly.Count >= 3 ? Math.Abs(Area(poly.ToArray())) : 0;
        return (int)Math.Round(Math.Min(100, inter / refArea * 100));
    }

    /// <summary>
    /// True when a stored gamut text ("72% NTSC", "100% sRGB") names an sRGB or NTSC figure more
    /// than tolerance points away from the computed one.
    /// </summary>
    public static bool Conflicts(string? stored, int srgb, int ntsc, int tolerance)
    {
        if (string.IsNullOrWhiteSpace(stored)) return false;
        foreach (Match m in Regex.Matches(stored, @"(\d+(?:[.,]\d+)?)\s*%\s*(sRGB|NTSC)", RegexOptions.IgnoreCase))
        {
            if (!double.TryParse(m.Groups[1].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) continue;
            int calc = m.Groups[2].Value.Equals("NTSC", StringComparison.OrdinalIgnoreCase) ? ntsc : srgb;
            if (Math.Abs(v - calc) > tolerance) return true;
        }
        return false;
    }

    private static double Area((double X, double Y)[] p)
    {
        double s = 0;
        for (int i = 0; i < p.Length; i++) { var a = p[i]; var b = p[(i + 1) % p.Length]; s += a.X * b.Y - b.X * a.Y; }
        return s / 2;
    }

    private static double Side((double X, double Y) a, (double X, double Y) b, (double X, double Y) p)
        => (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);

    private static (double, double) Cross((double X, double Y) a, (double X, double Y) b, (double X, double Y) p, (double X, double Y) q)
    {
        double sp = Side(a, b, p), sq = Side(a, b, q), t = sp / (sp - sq);
        return (p.X + (q.X - p.X) * t, p.Y + (q.Y - p.Y) * t);
    }
}
