namespace SysInfoWpf.Services.BrowserExt;

/// <summary>The browsers whose extensions the program manages. Ordered Chrome, Edge (lists sort by it).</summary>
public enum BrowserKind
{
    Chrome,
    Edge,
}
