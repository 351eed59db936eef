namespace SysInfoWpf.Services.Power;

/// <summary>Battery policy values the new-PC battery modes write. Pure.</summary>
public static class BatteryPolicyLogic
{
    /// <summary>
    /// Critical-battery action (powercfg CRITACT): hibernate (2) while hibernation stays on,
    /// otherwise shut down (3) — the same choice the 1-click optimisation makes.
    /// </summary>
    public static int CriticalAction(bool hibernateOff) => hibernateOff ? 3 : 2;
}
