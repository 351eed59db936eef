namespace SysInfoWpf;

/// <summary>Static per-device NVML reading captured once at refresh time.</summary>
/// <remarks>
/// Every numeric field is nullable so a query the driver declines to
/// answer stays null instead of stamping zeros.
/// </remarks>
public sealed class NvmlStaticData
{
    public string? Name;
    public string? DriverVersion;
    public string? Vbios;

    public uint? CudaCores;
    public int?  CcMajor;
    public int?  CcMinor;
    public uint? ArchCode;
    public uint? BusWidthBits;
    public uint? MaxGraphicsMhz;
    public uint? MaxMemoryMhz;
    public ulong? MemoryTotalBytes;

    public uint? PcieMaxGen;
    public uint? PcieMaxWidth;
    public uint? PcieCurGen;
    public uint? PcieCurWidth;

    public double? PowerDefaultWatts;
    public double? PowerMinWatts;
    public double? PowerMaxWatts;

    public string? Error;

    /// <summary>
    /// CcMinor, the PCIe current and max-width fields, PowerMinWatts, DriverVersion and Error are
    /// not checked. A reading holding only those counts as empty.
    /// </summary>
    public bool HasAnyData =>
        CudaCores.HasValue || CcMajor.HasValue || ArchCode.HasValue ||
        BusWidthBits.HasValue || MaxGraphicsMhz.HasValue || MaxMemoryMhz.HasValue ||
        MemoryTotalBytes.HasValue || PcieMaxGen.HasValue || PowerMaxWatts.HasValue ||
        PowerDefaultWatts.HasValue ||
        !string.IsNullOrEmpty(Vbios) || !string.IsNullOrEmpty(Name);
}
