namespace SysInfoWpf.Services;

/// <summary>Cooling verdict of a stress session.</summary>
public enum StressVerdict
{
    Unknown,
    Good,
    Warm,
    Hot,
}
