namespace SysInfoWpf.Services.SettingsFile;

/// <summary>Outcome of reading a settings file (SettingsFileFormat.Parse).</summary>
public enum SettingsOpenStatus
{
    Ok,
    Rejected,
    NeedsNewerApp,
}
