namespace SysInfoWpf.Services.AutoUpdate;

/// <summary>What an auto-update run does with one app that has a policy (AutoUpdatePolicy.Decide).</summary>
public enum AppDecision
{
    Skip,
    Pending,
    SkipInteractive,
    SkipScanOnly,
    SkipRunning,
    Install,
}
