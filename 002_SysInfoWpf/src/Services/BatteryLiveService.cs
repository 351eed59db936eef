namespace SysInfoWpf.Services;

/// <summary>
/// The battery snapshot the live power rows show: the latest one BatteryService holds, read
/// once (cached) when none exists yet; null when reading fails.
/// </summary>
public static class BatteryLiveService
{
    public static BatterySnapshot? Current()
    {
        var s = BatteryService.Latest;
        if (s is not null) return s;
        try { return BatteryService.Read(false); }
        catch (System.Exception ex) { Diag.Silent("BatteryLive.Current", ex); return null; }
    }
}
