namespace SysInfoWpf.Services.NewPc;

/// <summary>What a fresh open begins from — always the app's own detection, never a previous run's checkboxes.</summary>
public static class NewPcDefaults
{
    /// <summary>Bumped whenever <see cref="SystemWants"/> changes, so remembered stale selections reset once after upgrade.</summary>
    public const int Version = 6;
    /// <summary>
    /// The preference key under which the applied Version is remembered.
    /// </summary>
    public const string VersionKey = "newpc.defaults_v";
    public const string AutoBrightId = "win:autobright";

    /// <summary>The system tasks a fresh open recommends, with the state each should reach.</summary>
    public static readonly IReadOnlyDictionary<string, string> SystemWants = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["battery:recommended"] = "on",
        ["win:sleeps3"] = "on",
        ["bitlocker:os"] = "off",
        ["tweak:ads"] = "off",
        ["tweak:no_web_search"] = "off",
        ["tweak:activity_off"] = "off",
        ["tweak:autoplay_off"] = "off",
        ["win:telemetry"] = "off",
        [AutoBrightId] = "off",
        ["win:vntime"] = "on",
        ["tweak:region_date_vn"] = "on",
        ["tweak:region_time_24h"] = "on"
    };

    /// <summary>
    /// A system task is recommended just by being listed in SystemWants, whether its wanted state
    /// is "on" or "off". An app is recommended when it is selected by default and its hardware
    /// matches.
    /// </summary>
    public static bool Recommended(NewPcTask? t) => t != null && (t.SystemTask ? SystemWants.ContainsKey(t.Id) : t.DefaultSelected && !t.HwMismatch);

    /// <summary>True when stored prefs are an <b>old-shaped</b> remembered default set that must be reset once.</summary>
    public static bool ResetRemembered(int stored) => stored < Version;
}
