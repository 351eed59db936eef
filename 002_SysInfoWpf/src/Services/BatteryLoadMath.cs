namespace SysInfoWpf.Services;

/// <summary>
/// Position within the load cycle of the glyph at `slot` of `n` glyphs at
/// time `nowMs`: each slot is offset by cycle/n, so the glyphs progress at
/// the same rate with evenly interleaved phases.
/// </summary>
public static class BatteryLoadMath
{
    /// <summary>
    /// Adding cyc before the second modulo keeps the result in [0, cyc) when the offset exceeds
    /// nowMs. Example: nowMs 100, slot 1, n 4, cyc 1000 gives -150, which becomes 850. n and cyc
    /// must be nonzero.
    /// </summary>
    public static double CyclePos(double nowMs, int slot, int n, int cyc)
        => (((nowMs - (double)slot * cyc / n) % cyc) + cyc) % cyc;
}
