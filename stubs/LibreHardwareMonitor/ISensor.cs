// Stand-in for LibreHardwareMonitorLib (LibreHardwareMonitor.Hardware.ISensor), which no registry
// here serves. The stand-in finds no hardware, so no sensor is ever reported.
namespace LibreHardwareMonitor.Hardware;

public interface ISensor
{
    SensorType SensorType { get; }
    string Name { get; }
    float? Value { get; }
}
