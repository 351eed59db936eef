namespace SysInfoWpf.Services.SettingsFile;

/// <summary>Where the settings being previewed or applied come from.</summary>
public enum SettingsSource
{
    File,
    Backup,
    Defaults,
    Account,
    Seed,
}
