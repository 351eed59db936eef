using System.IO;
using System.Text.Json.Nodes;

namespace SysInfoWpf.Services.Prefs;

/// <summary>Where the legacy stores are.</summary>
public sealed class LegacySources
{
    /// <summary>settings.ini.</summary>
    public string? SettingsIni;
    /// <summary>theme.txt.</summary>
    public string? ThemeTxt;
    /// <summary>language.txt.</summary>
    public string? LanguageTxt;
    /// <summary>battery_test_config.json, in the temp folder.</summary>
    public string? BatteryConfigJson;
    /// <summary>technician.json, in the local folder.</summary>
    public string? TechnicianJson;
    /// <summary>ad_state.json, in the local folder.</summary>
    public string? AdStateJson;

    /// <summary>
    /// Settings, theme and language sit beside prefs.json in Dir and share its APPDATA fallback.
    /// The other three live under AppPaths folders instead.
    /// </summary>
    public static LegacySources Default() => new()
    {
        SettingsIni = Path.Combine(PrefsFile.Dir, "settings.ini"),
        ThemeTxt = Path.Combine(PrefsFile.Dir, "theme.txt"),
        LanguageTxt = Path.Combine(PrefsFile.Dir, "language.txt"),
        BatteryConfigJson = Path.Combine(AppPaths.Temp, "battery_test_config.json"),
        TechnicianJson = Path.Combine(AppPaths.Local, "technician.json"),
        AdStateJson = Path.Combine(AppPaths.Local, "ad_state.json"),
    };
}
