namespace SysInfoWpf.Services.BrowserExt;

/// <summary>Whether an installed extension is turned on in a browser profile, as its Preferences
/// file says (<see cref="BrowserExtTarget.ReadEnableState"/>).</summary>
public enum ExtEnableState
{
    Unknown,
    Enabled,
    Disabled,
}
