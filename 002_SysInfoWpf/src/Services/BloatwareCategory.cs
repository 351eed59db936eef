namespace SysInfoWpf.Services;

/// <summary>Group of a bloatware item (<see cref="BloatwareItem.CategoryName"/>).</summary>
public enum BloatwareCategory
{
    Other,
    OEM,
    TrialAV,
    Sponsored,
    WindowsBundle,
}
