namespace SysInfoWpf.Services.SoftwareCenter.Install;

/// <summary>Status of one item in a download-first install flow.</summary>
public enum FlowStatus
{
    Waiting,
    Downloading,
    Downloaded,
    DownloadFailed,
    Installing,
    Installed,
    InstallFailed,
    AlreadyPresent,
    Cancelled,
    Done,
}
