using System.Collections.Generic;

namespace SysInfoWpf;

public static partial class GpuSpecsDb
{
    /// <summary>
    /// One immutable state of the database (embedded rows plus the JSON cache), swapped whole on
    /// reload.
    /// </summary>
    private sealed class Snapshot
    {
        public Dictionary<(uint, uint), GpuSpecRecord> Table { get; init; } = new();
        /// <summary>Normalized commercial name or alias to its records, in lookup order.</summary>
        public Dictionary<string, List<KeyValuePair<uint, GpuSpecRecord>>> Index { get; init; } = new();
        public GpuSpecRecord? FamilyIrisXe { get; init; }
        public GpuSpecRecord? FamilyIntelUhd { get; init; }
        public int JsonCount { get; init; }
        public string? JsonVersion { get; init; }
        public string? JsonSource { get; init; }
    }
}
