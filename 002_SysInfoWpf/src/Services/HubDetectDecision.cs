namespace SysInfoWpf.Services;

/// <summary>Whether the hub shows a catalog app as installed.</summary>
public enum HubDetectDecision
{
    Unknown,
    NotInstalled,
    Installed,
}
