namespace SysInfoWpf;

/// <summary>GPU memory in use by one adapter (keyed by its LUID), summed from the PDH counters.</summary>
public struct GpuMemoryUsage
{
    public long AdapterLuid;
    public ulong DedicatedUsedBytes;
    public ulong SharedUsedBytes;
}
