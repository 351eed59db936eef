namespace SysInfoWpf.Services.SoftwareCenter.Install;

/// <summary>State of an install job in the persistent job store.</summary>
public enum JobState
{
    Queued,
    Pending,
    Preparing,
    PreCheck,
    Running,
    Downloading,
    Retrying,
    VerifyingFile,
    Installing,
    VerifyingInstalled,
    PausedReboot,
    Cancelling,
    Installed,
    /// <summary>Same value as <see cref="Installed"/>: a job that finished well.</summary>
    Done = Installed,
    Unverified,
    Failed,
    Cancelled,
    Interrupted,
}
