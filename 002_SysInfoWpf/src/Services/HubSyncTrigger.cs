namespace SysInfoWpf.Services;

/// <summary>What asks the hub to check the catalog.</summary>
public enum HubSyncTrigger
{
    Timer,
    Activated,
    Resume,
    Force,
}
