namespace SysInfoWpf.Models.RamDeepTest;

/// <summary>How a phase covers the region: full sweep, sampled sweep, or traffic under load only.</summary>
public enum RamDeepSweepKind
{
    FullSweep,
    SampledSweep,
    StressOnly,
}
