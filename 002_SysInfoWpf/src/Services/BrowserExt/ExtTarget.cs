namespace SysInfoWpf.Services.BrowserExt;

/// <summary>Where an extension install goes: Chrome, Edge, or both (see BrowserExtTarget).</summary>
public enum ExtTarget
{
    Chrome,
    Edge,
    Both,
}
