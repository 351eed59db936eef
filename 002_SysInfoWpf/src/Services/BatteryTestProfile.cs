namespace SysInfoWpf.Services;

/// <summary>
/// Load profile of the battery test. The first five values index BatteryProfiles (keep the
/// order); PowerOff clears the load; Default is the passive profile.
/// </summary>
public enum BatteryTestProfile
{
    PassiveDefault = 0,
    OfficeWeb = 1,
    MediaVideo = 2,
    GraphicsCreative = 3,
    GamingMaxLoad = 4,
    PowerOff = 5,
    Default = PassiveDefault,
}
