namespace SysInfoWpf.Services.BrowserExt;

/// <summary>How the extension web search runs (catalog browser_extension_search.mode): off, in the
/// client against the store search URL, or through the server.</summary>
public enum ExtSearchMode
{
    Off,
    Client,
    Server,
}
