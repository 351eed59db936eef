namespace SysInfoWpf.Services.SoftwareCenter.Install;

/// <summary>Class of an installer exit code.</summary>
public enum ExitClass
{
    Success,
    SuccessReboot,
    AlreadyCurrent,
    RetryBusy,
    UserCancelled,
    UacDeclined,
    HashMismatch,
    Failed,
}
