namespace SysInfoWpf.Services.SoftwareCenter;

/// <summary>Health of a download source (source_status, lowered by health data).</summary>
public enum SourceStatus
{
    Unknown,
    Healthy,
    Degraded,
    Broken,
    Stale,
    Live,
}
