namespace SysInfoWpf.Models.RamDeepTest;

/// <summary>Cache handling of a test phase: normal cached stores or non-temporal (streaming) stores.</summary>
public enum RamDeepCachePolicy
{
    Cached,
    NonTemporal,
}
