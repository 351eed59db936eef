namespace SysInfoWpf.Services.NewPc;

/// <summary>
/// Layout helpers for the NewPC page.
/// </summary>
public static class NewPcLayout
{
    /// <summary>Horizontal shift that keeps a flyout inside its host, with an 8 px margin.</summary>
    public static double FlyoutShift(double anchorX, double width, double hostWidth)
    {
        // With anchor 500, width 300 and host 760, over is 48 and the shift is -48. With anchor 20
        // and over 100, the shift is -20, so the left edge stops at 0.
        double over = anchorX + width - (hostWidth - 8), x = 0;
        if (over > 0) x = -Math.Min(over, Math.Max(0, anchorX));   // inward; clamped so x stays ≤ 0
        return x;
    }
}
