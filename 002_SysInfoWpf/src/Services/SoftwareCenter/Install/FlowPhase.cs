namespace SysInfoWpf.Services.SoftwareCenter.Install;

/// <summary>Phase of a download-first install flow.</summary>
public enum FlowPhase
{
    Downloading,
    Installing,
    Done,
}
