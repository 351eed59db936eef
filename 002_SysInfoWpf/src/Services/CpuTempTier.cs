namespace SysInfoWpf.Services;

/// <summary>
/// Levels of CpuTempResult.Tier (CpuThermal): where the CPU temperature came from.
/// Tier 4 is a SoC / iGPU zone, not a CPU sensor: no CPU reading is available from it.
/// </summary>
public static class CpuTempTier
{
    public const int Lhm = 1;
    public const int WindowsCounter = 2;
    public const int VendorOrAcpi = 3;
    public const int Unavailable = 4;
}
