namespace SysInfoWpf.Controls.Wizard;

/// <summary>Where a pixel-scrolled view goes for one wheel step (WheelRouter). Pure arithmetic.</summary>
public static class WheelScrollMath
{
    /// <summary>Height of one wheel line in device-independent pixels (WPF's own line step).</summary>
    public const double LineHeight = 16;

    /// <summary>
    /// The new vertical offset: per 120 units of <paramref name="delta"/> (one notch), <paramref name="lines"/>
    /// lines (0 counts as 3, a negative value as one viewport), up for a positive delta; clamped to the
    /// scrollable range.
    /// </summary>
    public static double NextOffset(double from, double scrollable, double viewport, int delta, int lines)
    {
        double notches = delta / 120.0;
        double step = lines < 0 ? Math.Max(viewport, LineHeight) : (lines == 0 ? 3 : lines) * LineHeight;
        double next = from - notches * step;
        return Math.Clamp(next, 0, Math.Max(0, scrollable));
    }
}
