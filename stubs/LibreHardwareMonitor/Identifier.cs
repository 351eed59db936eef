// Stand-in for LibreHardwareMonitorLib (LibreHardwareMonitor.Hardware.Identifier), which no registry
// here serves: the name of a piece of hardware. The stand-in finds no hardware, so none is made.
namespace LibreHardwareMonitor.Hardware;

public class Identifier
{
}
