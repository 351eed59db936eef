namespace SysInfoWpf;

public static partial class GpuSpecsDb
{
    /// <summary>One record read from the JSON cache, with its vendor and device ids.</summary>
    private sealed class JsonEntry
    {
        public uint Vendor { get; init; }
        public GpuSpecRecord Rec { get; init; } = new();
        public uint[] Ids { get; init; } = System.Array.Empty<uint>();
    }
}
