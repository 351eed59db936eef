using System.Collections.Generic;

namespace SysInfoWpf.Services;

/// <summary>
/// Stand-in: reading fan speed straight from the laptop's embedded controller needs ring-0 port
/// access that the program has no driver for here. It reports no fans, so SensorService's
/// "fan not readable" path (Dell Command | Monitor, HWiNFO shared memory, GPU fan) applies.
/// </summary>
public static class EcFanReader
{
    public static List<SensorReading> Read() => new();
}
