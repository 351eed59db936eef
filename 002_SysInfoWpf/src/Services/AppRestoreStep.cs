namespace SysInfoWpf.Services;

/// <summary>How AppRestoreService.RestoreAsync ended for one app.</summary>
public enum AppRestoreStep
{
    /// <summary>Re-registered or reinstalled (or asked Windows to reinstall).</summary>
    Requested,
    /// <summary>Automatic steps failed; the Store page was opened for the user.</summary>
    StoreOpened,
    /// <summary>Automatic steps failed and the Store page could not be opened.</summary>
    StoreFailed,
}
