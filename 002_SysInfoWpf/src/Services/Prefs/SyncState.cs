namespace SysInfoWpf.Services.Prefs;

/// <summary>
/// State of the prefs sync service (PrefsSyncService.State). None means no pass has run yet in
/// this session; Off and SignedOut are derived from the switch and the sign-in.
/// </summary>
public enum SyncState
{
    None,
    Off,
    SignedOut,
    NotLinked,
    Disabled,
    Waiting,
    RateLimited,
    Error,
    Syncing,
    Ok,
    Paused,

    // Names the profile library (ProfileService.SyncStatus) uses for the failed states: a network
    // failure is Waiting, a server or storage failure is Error.
    NetworkError = Waiting,
    Offline = Waiting,
    RemoteCorrupt = Error,
    WriteFailed = Error,
}
