namespace SysInfoWpf.Models;

/// <summary>Normalized disk health (DiskInfoService.EvaluateHealth).</summary>
public enum DiskHealthStatus
{
    Unknown,
    Good,
    Caution,
    Bad,
}
