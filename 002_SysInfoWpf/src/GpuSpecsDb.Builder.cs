using System.Collections.Generic;

namespace SysInfoWpf;

public static partial class GpuSpecsDb
{
    /// <summary>
    /// Collects the embedded spec rows while the catalog is built: every record in insertion
    /// order (the name index is built from it) and the (vendor, device id) table. The first record
    /// given an id keeps it.
    /// </summary>
    private sealed class Builder
    {
        public Dictionary<(uint, uint), GpuSpecRecord> Table { get; } = new();
        public List<KeyValuePair<uint, GpuSpecRecord>> Records { get; } = new();
        /// <summary>Record used for an Iris Xe iGPU whose device id is not listed.</summary>
        public GpuSpecRecord? FamilyIrisXe { get; set; }
        /// <summary>Record used for a UHD iGPU whose device id is not listed.</summary>
        public GpuSpecRecord? FamilyIntelUhd { get; set; }
    }
}
