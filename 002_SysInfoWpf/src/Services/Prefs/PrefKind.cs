namespace SysInfoWpf.Services.Prefs;

/// <summary>JSON shape a preference value must have (PrefDef.Accepts).</summary>
public enum PrefKind
{
    Bool,
    Int,
    Text,
    /// <summary>Array of distinct strings.</summary>
    TextSet,
    /// <summary>Any JSON value.</summary>
    Json,
}
