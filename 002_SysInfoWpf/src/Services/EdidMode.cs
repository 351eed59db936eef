namespace SysInfoWpf.Services;

/// <summary>A display mode from an EDID detailed timing descriptor: width, height and refresh rate.</summary>
public sealed record EdidMode(int W, int H, double Hz)
{
    /// <summary>
    /// True for a mode the panel itself can show: at least 640 x 480 and, when the native mode is
    /// known, no larger than it (larger modes are scaled or virtual).
    /// </summary>
    public static bool IsReal(int w, int h, EdidMode? nat)
        => w >= 640 && h >= 480 && (nat is null || (w <= nat.W && h <= nat.H));
}
