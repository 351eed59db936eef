namespace SysInfoWpf;

/// <summary>
/// Where a GPU field's value came from: read from the hardware itself, reported by the driver,
/// taken from the reference spec database, or not known.
/// </summary>
public enum DataSource
{
    Unknown = 0,
    HardwareDirect,
    DriverReport,
    DatabaseRef,
}
