namespace SysInfoWpf.Services;

/// <summary>Whether the hub checks the catalog now.</summary>
public enum HubSyncDecision
{
    None,
    Defer,
    Check,
}
