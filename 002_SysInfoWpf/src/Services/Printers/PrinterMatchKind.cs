namespace SysInfoWpf.Services.Printers;

/// <summary>How a device was matched to a catalogue model (<see cref="PrinterDriverCatalog.MatchModel"/>).</summary>
public enum PrinterMatchKind
{
    None,
    HardwareId,
    Mdl,
    Name,
}
