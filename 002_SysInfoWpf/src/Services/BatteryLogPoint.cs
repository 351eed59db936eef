using System;

namespace SysInfoWpf.Services;

/// <summary>One battery-test measurement (one CSV line): time, percent, voltage, discharge rate (negative while charging) and temperatures (NaN when unknown).</summary>
public sealed class BatteryLogPoint
{
    public DateTime Timestamp { get; set; }
    public int Percent { get; set; }
    public double VoltageVolts { get; set; }
    public double DischargeRateWatts { get; set; }
    public double BatteryTempC { get; set; } = double.NaN;
    public double CpuTempC { get; set; } = double.NaN;
}
