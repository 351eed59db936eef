namespace SysInfoWpf.Services;

/// <summary>
/// Kind of lock the server's version policy puts on this build. Version: this version is below the
/// minimum or withdrawn, so every mode stops (also --auto-update and headless reports). Service:
/// the app is suspended for now; headless reports still run.
/// </summary>
public enum VpLockKind
{
    None,
    Version,
    Service,
}
