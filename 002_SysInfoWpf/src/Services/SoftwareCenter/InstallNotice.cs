namespace SysInfoWpf.Services.SoftwareCenter;

/// <summary>Side notice while an installer runs; None when nothing to say.</summary>
public enum InstallNotice
{
    None,
    MsiBusy,
    Stalled,
    RebootPending,
}
