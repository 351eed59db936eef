namespace SysInfoWpf.Services.SettingsFile;

/// <summary>What kind of file was opened as a settings profile (other kinds are pointed to where they open).</summary>
public enum SettingsFileKind
{
    Unknown,
    Settings,
    TrayDesign,
    AppProfile,
    RawPrefs,
}
