namespace SysInfoWpf.Services;

/// <summary>The Get-MpComputerStatus / Get-MpPreference fields DefenderLogic judges; null = not read.</summary>
public sealed class DefenderMpStatus
{
    public bool? AMServiceEnabled { get; set; }
    public bool? RealTimeProtectionEnabled { get; set; }
    public bool? IsTamperProtected { get; set; }
    public bool? AntivirusEnabled { get; set; }
    public string? AMRunningMode { get; set; }
    public bool? DisableRealtimeMonitoringPref { get; set; }
    /// <summary>The query's error text, when it failed.</summary>
    public string? Error { get; set; }
}
