namespace SysInfoWpf.Services.Prefs;

/// <summary>
/// Where a preference lives. Synced prefs travel with the account (the sync code calls this scope
/// Server, the catalogue Sync: one value); device prefs stay on this machine (Device, also called
/// Local).
/// </summary>
public enum PrefScope
{
    Device = 0,
    Local = Device,
    Sync = 1,
    Server = Sync,
}
