/*
 * Holds one batch of nullable GPU readings, where an unset property means no value was reported,
 * plus an error text and a map of integers by string key. DescribeThrottle is static: it tests a
 * throttle bitmask against fixed flags and returns the matching labels joined by commas.
 * HasAnyData tells whether any core reading is present.
 */
using System.Collections.Generic;

namespace SysInfoWpf;

/// <summary>
/// Latest NVML measurement batch returned for a single GPU device.
/// Every value is nullable so values NVML could not report stay empty.
/// </summary>
public sealed class NvmlTelemetryData
{
    /// <summary>
    /// Single-bit flags tested one by one in DescribeThrottle; a bit not listed here, such as 0x10,
    /// adds no label.
    /// </summary>
    private const ulong ThrottleGpuIdle = 0x1;
    private const ulong ThrottleApplicationsClocks = 0x2;
    private const ulong ThrottleSwPowerCap = 0x4;
    private const ulong ThrottleHwSlowdown = 0x8;
    private const ulong ThrottleSwThermal = 0x20;
    private const ulong ThrottleHwThermal = 0x40;
    private const ulong ThrottleHwPowerBrake = 0x80;
    private const ulong ThrottleDisplayClock = 0x100;

    public double?   TemperatureC { get; set; }
    public double?   GraphicsClockMhz { get; set; }
    public double?   MemoryClockMhz { get; set; }
    public double?   CurrentPowerWatts { get; set; }
    public double?   PowerLimitWatts { get; set; }
    public double?   PowerInstantWatts { get; set; }
    public double?   PowerAverageWatts { get; set; }
    public double?   PowerMaxLimitWatts { get; set; }
    public ulong?    ThrottleReasons { get; set; }
    public double?   GpuUtilPercent { get; set; }
    public ulong?    MemoryUsedBytes { get; set; }
    public ulong?    MemoryTotalBytes { get; set; }

    /// <summary>Decodes the native NVML bitmask into the canonical human-readable description.</summary>
    public static string DescribeThrottle(ulong r)
    {
        // Labels follow the order of these checks, not bit order: r = 0x44 gives the power-cap
        // label, then the thermal label.
        var parts = new System.Collections.Generic.List<string>();
        if ((r & ThrottleSwPowerCap) != 0)         parts.Add("Power (chạm giới hạn công suất)");
        if ((r & ThrottleSwThermal) != 0 || (r & ThrottleHwThermal) != 0) parts.Add("Thermal (quá nhiệt)");
        if ((r & ThrottleHwSlowdown) != 0)         parts.Add("HW Slowdown (phần cứng hạ xung)");
        if ((r & ThrottleHwPowerBrake) != 0)       parts.Add("Power Brake (nguồn ngoài yêu cầu hạ)");
        if ((r & ThrottleDisplayClock) != 0)       parts.Add("Display clock");
        if ((r & ThrottleApplicationsClocks) != 0) parts.Add("Application clocks");
        // Idle shows only when no other label matched: 0x1 gives the idle label, 0x3 gives just
        // "Application clocks", and 0 gives an empty string.
        if (parts.Count == 0 && (r & ThrottleGpuIdle) != 0) parts.Add("Idle (đang nghỉ)");
        return string.Join(", ", parts);
    }
    public string? Error { get; set; }
    public Dictionary<string, int> ErrorCodes { get; } = new();

    /// <summary>
    /// Only these five readings count, so a batch holding just utilization or memory values reports
    /// no data.
    /// </summary>
    public bool HasAnyData =>
        TemperatureC.HasValue       || GraphicsClockMhz.HasValue ||
        MemoryClockMhz.HasValue     || CurrentPowerWatts.HasValue ||
        PowerLimitWatts.HasValue;

}
