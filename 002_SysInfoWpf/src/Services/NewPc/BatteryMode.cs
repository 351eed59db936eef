namespace SysInfoWpf.Services.NewPc;

/// <summary>Battery modes the new-PC page offers (modes 2, 3 and 4 of Battery Saver Pro).</summary>
public enum BatteryMode
{
    EcoMax,
    Balanced,
    MaxPerformance,
}
