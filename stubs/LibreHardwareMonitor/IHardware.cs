// Stand-in for LibreHardwareMonitorLib (LibreHardwareMonitor.Hardware.IHardware), which no registry
// here serves. The stand-in Computer finds no hardware, so nothing implements this.
namespace LibreHardwareMonitor.Hardware;

public interface IHardware
{
    HardwareType HardwareType { get; }
    string Name { get; }
    Identifier Identifier { get; }
    ISensor[] Sensors { get; }
    IHardware[] SubHardware { get; }
    void Update();
}
