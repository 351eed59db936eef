// Stand-in for LibreHardwareMonitorLib (LibreHardwareMonitor.Hardware.HardwareType), which no
// registry here serves. Holds the values the program uses.
namespace LibreHardwareMonitor.Hardware;

public enum HardwareType
{
    Memory,
    GpuNvidia,
    GpuAmd,
    GpuIntel,
    Storage,
    Network,
    Battery,
}
