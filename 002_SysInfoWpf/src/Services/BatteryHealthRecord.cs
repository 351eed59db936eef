using System;

namespace SysInfoWpf.Services;

/// <summary>A battery capacity reading kept with a Full Check session.</summary>
public sealed class BatteryHealthRecord
{
    public DateTimeOffset CapturedAt { get; set; }
    public long DesignedMWh { get; set; }
    public long FullChargedMWh { get; set; }
    public long CycleCount { get; set; }

    /// <summary>Full-charge capacity as a percentage of design capacity (0 when design is unknown).</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public double HealthPercent => DesignedMWh > 0 ? 100.0 * FullChargedMWh / DesignedMWh : 0;
}
