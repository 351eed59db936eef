namespace SysInfoWpf.Services.BrowserExt;

/// <summary>Error of an extension web search; None on success.</summary>
public enum ExtWebError
{
    None,
    Network,
    RateLimited,
    Busy,
    BadQuery,
}
