namespace SysInfoWpf.Services.SettingsFile;

/// <summary>Result of applying the seed settings file placed beside the program at start.</summary>
public enum SeedOutcome
{
    None,
    Applied,
    Error,
}
