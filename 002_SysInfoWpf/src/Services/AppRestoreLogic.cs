namespace SysInfoWpf.Services;

/// <summary>Choices of the bloat removal and restore path.</summary>
public static class AppRestoreLogic
{
    /// <summary>Whom a Store package is removed for: this account only, or every account plus the
    /// provisioned package (so new accounts no longer get it).</summary>
    public enum AppxScope
    {
        ThisUserOnly,
        AllUsersAndProvisioned,
    }
}
