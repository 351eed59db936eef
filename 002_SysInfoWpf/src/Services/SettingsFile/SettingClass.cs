namespace SysInfoWpf.Services.SettingsFile;

/// <summary>
/// Class of a setting key or store. A roams (settings file and account); B belongs to this PC
/// (settings file only, "machine" group); C stays on this PC and is never exported (identity,
/// licence, counters); D is data or history, not a setting. SettingsGroups.InFile relies on A and B
/// having the lowest values.
/// </summary>
public enum SettingClass
{
    A,
    B,
    C,
    D,
}
