namespace SysInfoWpf.Services;

/// <summary>How safe a bloatware item is to remove (<see cref="BloatwareItem.SafetyText"/>).</summary>
public enum BloatwareSafety
{
    Optional,
    Recommended,
    Caution,
}
