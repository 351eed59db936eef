using System;
using System.Collections.Generic;

namespace SysInfoWpf.Services;

/// <summary>
/// One memory module read from its SPD chip through the sensor library (SensorService.CaptureSpd):
/// SPD slot index, timings in ns keyed by short name, capacity and DIMM temperature.
/// </summary>
public sealed class SpdModule
{
    public string Name { get; set; } = "";
    public string Identifier { get; set; } = "";
    public int Index { get; set; }
    public string Manufacturer { get; set; } = "";
    public string PartNumber { get; set; } = "";
    /// <summary>Timings in nanoseconds, keyed by SpdTimings.ShortName.</summary>
    public Dictionary<string, float> Ns { get; } = new(StringComparer.OrdinalIgnoreCase);
    public long CapacityBytes { get; set; }
    public float? TemperatureC { get; set; }

    /// <summary>The sensor library reports module capacity in (binary) GB; e.g. 16 gives 17179869184 bytes.</summary>
    public static long CapacityBytesFromLhmGb(float gb)
        => gb > 0 && !float.IsNaN(gb) && !float.IsInfinity(gb) ? (long)Math.Round(gb * 1073741824.0) : 0;
}
