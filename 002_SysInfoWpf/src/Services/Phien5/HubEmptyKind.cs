namespace SysInfoWpf.Services.Phien5;

/// <summary>Why the hub list is empty.</summary>
public enum HubEmptyKind
{
    NoResults,
    NoMatch,
    AllUpToDate,
}
