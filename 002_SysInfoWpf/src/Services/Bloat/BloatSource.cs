namespace SysInfoWpf.Services.Bloat;

/// <summary>Where a bloat row comes from, for the source filter (<see cref="BloatScopePlan.MatchSource"/>).</summary>
public enum BloatSource
{
    All,
    Provisioned,
    CurrentUserOnly,
    OtherAccounts,
    Win32,
}
