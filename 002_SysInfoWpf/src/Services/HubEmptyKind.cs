namespace SysInfoWpf.Services;

/// <summary>Why the hub list is empty.</summary>
public enum HubEmptyKind
{
    NoResults,
    NoMatch,
    AllUpToDate,
}
