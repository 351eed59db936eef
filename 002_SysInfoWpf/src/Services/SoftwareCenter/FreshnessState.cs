namespace SysInfoWpf.Services.SoftwareCenter;

/// <summary>Freshness of the signed catalog / its freshness document.</summary>
public enum FreshnessState
{
    Ok,
    NoDoc,
    Missing,
    MissingAfterObserved,
    Expired,
    Invalid,
    FreshnessUnverified,
}
