namespace SysInfoWpf.Services.Phien5;

/// <summary>Which winget command printed a table.</summary>
public enum WingetTableKind
{
    List,
    Search,
    Upgrade,
}
