namespace SysInfoWpf.Services;

/// <summary>
/// A battery-test load profile (BatteryProfiles): CPU load range, expected power draw and dGPU
/// load. Texts come from the language file under "bt.profile.{Key}".
/// </summary>
public sealed class BatteryProfileInfo
{
    public BatteryTestProfile Profile { get; set; }
    public string Key { get; set; } = "";
    public int MinCpuPercent { get; set; }
    public int MaxCpuPercent { get; set; }
    public double MinWatts { get; set; }
    public double MaxWatts { get; set; }
    /// <summary>True when MaxWatts is only a floor of the top range ("50 W+").</summary>
    public bool WattsOpenEnded { get; set; }
    public int DgpuPercent { get; set; }
    /// <summary>True when the profile also loads the discrete GPU.</summary>
    public bool UsesDgpu => DgpuPercent > 0;

    public string NameKey => "bt.profile." + Key;
    public string LoadKey => "bt.profile." + Key + ".load";
}
