namespace SysInfoWpf.Services.BrowserExt;

/// <summary>Sort order of the extension list.</summary>
public enum ExtSort
{
    Featured,
    Users,
    Rating,
}
