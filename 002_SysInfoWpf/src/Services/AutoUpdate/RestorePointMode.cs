namespace SysInfoWpf.Services.AutoUpdate;

/// <summary>When an auto-update session creates a restore point (Settings).</summary>
public enum RestorePointMode
{
    AlwaysWhen3Plus,
    AskEachTime,
    Never,
}
