namespace SysInfoWpf.Services.BrowserExt;

/// <summary>How a browser extension can be removed.</summary>
public enum ExtRemoveAction
{
    None,
    DeleteRegistry,
    OpenExtensionsPage,
}
