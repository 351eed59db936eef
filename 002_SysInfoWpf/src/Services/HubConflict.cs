namespace SysInfoWpf.Services;

/// <summary>Which side blocks the other in the install hub (<see cref="HubListLogic.Conflict"/>).</summary>
internal enum HubConflict
{
    None,
    /// <summary>App installs / removals are running; the Office page waits.</summary>
    AppsBusy,
    /// <summary>Office work is running; app installs wait.</summary>
    OfficeBusy,
}
