// Stand-in for LibreHardwareMonitorLib (LibreHardwareMonitor.Hardware.SensorType), which no registry
// here serves. Holds the values the program uses.
namespace LibreHardwareMonitor.Hardware;

public enum SensorType
{
    Voltage,
    Current,
    Power,
    Clock,
    Temperature,
    Load,
    Frequency,
    Fan,
    Control,
    Level,
    Factor,
    Data,
    SmallData,
    Throughput,
    Timing,
    Energy,
}
