namespace SysInfoWpf.Services;

/// <summary>CPU maker, as the spec tables know them.</summary>
public enum CpuVendor
{
    Unknown,
    Intel,
    Amd,
}
