namespace SysInfoWpf.Services;

/// <summary>
/// Kind of a sensor reading (the program's own mapping of the sensor library's types). The
/// order is the display order: the sensor grid sorts by it and its filter lists it in this order.
/// </summary>
public enum SensorKind
{
    Temperature,
    Fan,
    Voltage,
    Power,
    Clock,
    Load,
    Current,
    Data,
    SmallData,
    Throughput,
    Energy,
    Frequency,
}
