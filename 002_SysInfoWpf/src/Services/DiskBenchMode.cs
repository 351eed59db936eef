namespace SysInfoWpf.Services;

/// <summary>Which directions a disk benchmark measures. Both is the same as All.</summary>
public enum DiskBenchMode
{
    All,
    ReadOnly,
    WriteOnly,
    Both = All,
}
