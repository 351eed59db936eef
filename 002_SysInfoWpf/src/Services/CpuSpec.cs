namespace SysInfoWpf.Services;

/// <summary>
/// One curated CPU spec entry (CpuSpecsDb): model key as TryNormalize produces it, max turbo,
/// P-/E-core turbo (null when not recorded), and the power pair (Intel PL1/PL2, AMD TDP/cTDP max).
/// </summary>
public sealed record CpuSpec(
    CpuVendor Vendor,
    string ModelPattern,
    double MaxTurboGhz,
    double? PCoreTurboGhz,
    double? ECoreTurboGhz,
    int? BaseTdp,
    int? MaxTdp);
