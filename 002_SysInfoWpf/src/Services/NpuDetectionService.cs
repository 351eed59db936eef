using Microsoft.Win32;

namespace SysInfoWpf.Services;

/// <summary>An NPU found among the system's devices, with its driver and Level Zero registration.</summary>
public sealed class NpuDevice
{
    /// <summary>
    /// An empty Status counts as working; any other Status must be "OK" (any case), and ErrorCode
    /// must be 0.
    /// </summary>
    public bool Working => ErrorCode == 0 && (Status.Length == 0 || Status.Equals("OK", StringComparison.OrdinalIgnoreCase));
    public string Name = "";
    public string Manufacturer = "";
    public string PnpClass = "";
    public string DeviceId = "";
    public string Status = "";
    public int ErrorCode;
    public long Luid;
    /// <summary>
    /// Has three states; null is kept distinct from false.
    /// </summary>
    public bool? D3D12UmdRegistered;
    public bool LevelZeroRegistered;
    public string DriverVersion = "";
    public string DriverDate = "";
    public string LevelZeroDriverPath = "";
    public string InfSection = "";
    public string InfPath = "";
}

/// <summary>A graphics or compute adapter with its capabilities; an NPU only does machine learning.</summary>
public sealed class DxAdapter
{
    public long Luid;
    public bool Graphics, Compute, Ml, Hardware, Integrated;
    public ulong DedicatedMemory, DriverVersion, DedicatedSystemMemory, SharedSystemMemory;
    public uint KmdModel;
    public int VendorId, DeviceId, Revision;
    public string Description = "";

    /// <summary>
    /// An adapter with any graphics or compute support is never an NPU.
    /// </summary>
    public bool IsNpu => Ml && !Graphics && !Compute;
}
