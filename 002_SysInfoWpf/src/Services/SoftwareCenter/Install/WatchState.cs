namespace SysInfoWpf.Services.SoftwareCenter.Install;

/// <summary>Installer watchdog state.</summary>
public enum WatchState
{
    Active,
    Progressing,
    Stalled,
    GiveUp,
}
