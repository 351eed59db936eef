namespace SysInfoWpf.Services;

/// <summary>Which winget command printed a table.</summary>
public enum WingetTableKind
{
    List,
    Search,
    Upgrade,
}
