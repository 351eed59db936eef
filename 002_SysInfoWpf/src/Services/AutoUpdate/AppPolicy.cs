namespace SysInfoWpf.Services.AutoUpdate;

/// <summary>Auto-update policy of one app, ordered from least to most strict (AutoUpdatePolicy.Stricter relies on it).</summary>
public enum AppPolicy
{
    Auto,
    Ask,
    Never,
}
