namespace SysInfoWpf.Services.Printers;

/// <summary>
/// One printer or scanner seen on this PC: a PnP device, an installed queue or a printer found on
/// the network (<see cref="PrinterDriverCatalogService"/>), in one row shape for the driver plan.
/// </summary>
public sealed class DetectedPrinter
{
    public enum Origin { Usb, Network, Queue, Wsd }

    public Origin Source;
    public bool Scanner;
    public string Brand = "";
    public string Model = "";
    public string Name = "";
    /// <summary>IEEE 1284 model string (MDL:) when the device reported one.</summary>
    public string Mdl = "";
    public List<string> HardwareIds = new();
    /// <summary>True when Windows has no usable driver for it (PnP code 28, or a generic queue driver).</summary>
    public bool NeedsDriver;
    public int ErrorCode;
    public string PnpId = "";
    public string QueueName = "";
    public string PortName = "";
    public string CurrentDriver = "";
    public string Ip = "";
    public bool Raw9100, Ipp631, Lpd515, Wsd;
    public string IppPath = "/ipp/print";
}
