namespace SysInfoWpf.Services;

/// <summary>What a measurement of the NPU through Intel Level Zero (ze_loader) found.</summary>
public sealed class LevelZeroNpuResult
{
    public bool Ok;
    public string Error = "";
    public string LoaderPath = "";
    public string LoaderVersion = "";
    public string ApiVersion = "";
    public string DeviceName = "";
    public uint VendorId;
    public uint DeviceId;
    public ulong CoreClockRaw;
    public int NumSlices, SubslicesPerSlice, EusPerSubslice, TotalEus;
    public ulong MaxMemAllocSize;
    public string QueueGroups = "";
    public double InitMs;
    public int LatencySamples, LatencyTimeouts;
    public double LatencyMeanUs, LatencyMedianUs, LatencyP95Us, LatencyMinUs, LatencyMaxUs;
    public double CommandRateOps;
    public int MemoryCount;
    public ulong MemoryTotalBytes;
    public string MemoryName = "";
    public bool CopyOk, CopyVerified;
    public double CopyMb, CopyH2DGbs, CopyD2HGbs;
    public string CopyNote = "";
}
