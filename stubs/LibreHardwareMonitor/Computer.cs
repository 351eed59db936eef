// Stand-in for LibreHardwareMonitorLib (LibreHardwareMonitor.Hardware.Computer), which no registry
// here serves. A plain stand-in: it opens and closes, reads no device and finds no hardware, so the
// program's own fallbacks (WMI and its other readers) run.
namespace LibreHardwareMonitor.Hardware;

public class Computer
{
    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }
    public bool IsControllerEnabled { get; set; }
    public bool IsMemoryEnabled { get; set; }
    public bool IsStorageEnabled { get; set; }
    public bool IsBatteryEnabled { get; set; }
    public bool IsNetworkEnabled { get; set; }

    /// <summary>The hardware found on Open: always empty here.</summary>
    public IList<IHardware> Hardware { get; } = new List<IHardware>();

    public void Open() { }

    public void Close() { }
}
