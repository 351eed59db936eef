namespace SysInfoWpf.Services;

/// <summary>
/// Resolved official CPU specs (CpuSpecsDb.GetCpuSpecs): turbo clocks in GHz, base and turbo
/// power in W (AMD: TDP and cTDP max) and TjMax in °C; null where unknown.
/// </summary>
public sealed record CpuSpecInfo(
    CpuVendor Vendor,
    string Model,
    double MaxTurbo,
    double? PCoreTurbo,
    double? ECoreTurbo,
    int? BasePower,
    int? TurboPower,
    int? TjMax);
