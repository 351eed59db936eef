namespace SysInfoWpf.Services;

/// <summary>
/// Measured base clock per core type in MHz (P-cores, and E-cores on a hybrid CPU); FromAmdPstate
/// marks a value read from the AMD P0 P-state MSR.
/// </summary>
public sealed class CpuBaseByType
{
    public int PMhz { get; set; }
    public int EMhz { get; set; }
    public bool FromAmdPstate { get; set; }

    /// <summary>True when both core types have a base clock (hybrid P/E CPU).</summary>
    public bool Hybrid => PMhz > 0 && EMhz > 0;
}
