namespace SysInfoWpf.Services;

/// <summary>A value a tray icon or the taskbar dock can show. Saved by name.</summary>
public enum TrayMetric
{
    None,
    CpuLoad,
    CpuTemp,
    DiskTemp,
    CpuClock,
    CpuPower,
    RamUsage,
    RamUsedGb,
    RamFree,
    GpuLoad,
    GpuTemp,
    GpuHotspot,
    MoboTemp,
    NpuLoad,
    BatteryPercent,
    BatteryPower,
    BatteryTime,
    NetDown,
    NetUp,
    NetTotal,
    DiskRead,
    DiskWrite,
    FanRpm,
    Clock,
    LunarDate,
    Weather,
}
