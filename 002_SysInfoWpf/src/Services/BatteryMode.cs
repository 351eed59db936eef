namespace SysInfoWpf.Services;

/// <summary>Battery power modes offered in New PC setup (BatteryPowerService.PreviewMode/ApplyMode).</summary>
public enum BatteryMode
{
    /// <summary>No boost on battery or plugged in; Energy Saver always on.</summary>
    EcoMax,
    /// <summary>Efficient boost on battery, full boost plugged in; Energy Saver from 30 %.</summary>
    Balanced,
    /// <summary>Full boost everywhere with the Ultimate Performance plan.</summary>
    MaxPerformance,
}
