namespace SysInfoWpf.Services.SettingsFile;

/// <summary>State of one key in a settings preview: it changes, stays the same, or may not be applied here.</summary>
public enum PreviewItemState
{
    Change,
    Same,
    Blocked,
}
