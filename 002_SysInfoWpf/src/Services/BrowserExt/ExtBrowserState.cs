namespace SysInfoWpf.Services.BrowserExt;

/// <summary>State of one catalog extension in one browser (ExtBulkLogic.StateOf maps disk facts to it).</summary>
public enum ExtBrowserState
{
    Unknown,
    /// <summary>The extension has no build for this browser.</summary>
    NotSupported,
    /// <summary>The browser is not on this PC.</summary>
    BrowserMissing,
    NotInstalled,
    /// <summary>The install key is written; the browser enables it on its next launch.</summary>
    Pending,
    /// <summary>In the profile, put there by someone else.</summary>
    Installed,
    /// <summary>In the profile, with the program's install key.</summary>
    InstalledByQa,

    // Names NewPcBrowserExt reads for the same two states.
    NoBrowser = BrowserMissing,
    Unsupported = NotSupported,
}
