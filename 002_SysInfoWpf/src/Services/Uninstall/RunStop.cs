namespace SysInfoWpf.Services.Uninstall;

/// <summary>Why the wait on one uninstaller run stopped.</summary>
internal enum RunStop
{
    Completed,
    Cancelled,
    Timeout,
    UacDeclined,
    StartFailed,
    Skipped,
}
