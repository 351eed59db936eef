namespace SysInfoWpf.Services;

/// <summary>Kinds of anomaly the battery test raises while it measures.</summary>
public enum BatteryAlertKind
{
    AcPlugged,
    Overheat,
    VoltageSag,
    FakeBattery,
}
