namespace SysInfoWpf.Services.SoftwareCenter;

/// <summary>CPU architecture of a machine or of a catalog installer.</summary>
public enum CpuArch
{
    Unknown,
    Neutral,
    X86,
    X64,
    Arm64,
}
