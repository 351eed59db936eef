/*
 * Keeps licensing watermarks that only move forward and derives a trusted current time from them.
 * ShopMarks collects the highest values and sticky flags from stored records, and ShopClock
 * combines the machine clock, an optional server offset, the high-water mark, the last server
 * time, event-log time and build time into an effective time and a rollback flag.
 */
using System;

namespace SysInfoWpf.Services.Licensing;

public sealed class ShopMarks
{
    public long MaxVersionSeen, HighWaterMark, LastServerTime, LastClockCheck, EventLogFloor, EventLogUpdated;
    public bool SeenOffline, GhostMarked, MarkKeyed, HadState;

    public void Merge(ShopMarks r, bool trusted)
    {
        // Null or untrusted records are ignored entirely, including HadState; trusted ones raise
        // each counter to the larger value and OR each flag, so merging never lowers anything.
        if (r == null || !trusted) return;
        HadState = true;
        MaxVersionSeen = Math.Max(MaxVersionSeen, r.MaxVersionSeen);
        HighWaterMark = Math.Max(HighWaterMark, r.HighWaterMark);
        LastServerTime = Math.Max(LastServerTime, r.LastServerTime);
        LastClockCheck = Math.Max(LastClockCheck, r.LastClockCheck);
        EventLogFloor = Math.Max(EventLogFloor, r.EventLogFloor);
        EventLogUpdated = Math.Max(EventLogUpdated, r.EventLogUpdated);
        SeenOffline |= r.SeenOffline; GhostMarked |= r.GhostMarked; MarkKeyed |= r.MarkKeyed;
    }
}

public static class ShopClock
{
    public const long HwmTolerance = 600;
    public const long EventLogTolerance = 3600;

    public struct Result
    {
        public long EffectiveNow;
        public bool Rollback;
    }

    public static Result Evaluate(long machineNow, long hwm, long lastServerTime, long eventLogNewest,
        Nullable<long> serverSkew, long buildUnix = 0)
    {
        // With a known server skew the machine clock is shifted to server time before any
        // comparison.
        long machSrv = serverSkew.HasValue ? machineNow + serverSkew.Value : machineNow;

        // Rollback needs the adjusted clock to be more than 600 s below the high-water mark: with
        // hwm 10000, 9300 is a rollback and 9500 is not. An hwm of 0 disables the check.
        bool rollback = hwm > 0 && machSrv < hwm - HwmTolerance;
        // The event-log test applies only when there is no server skew: a newest event more than
        // 3600 s ahead of the clock flags a rollback.
        if (!serverSkew.HasValue && eventLogNewest > 0 && eventLogNewest > machSrv + EventLogTolerance)
            rollback = true;

        // Effective time is the largest of the adjusted clock, build time, high-water mark and
        // last server time, so with clock 9300 and hwm 10000 it stays 10000.
        long effectiveNow = Math.Max(Math.Max(machSrv, buildUnix), Math.Max(hwm, lastServerTime));
        return new Result { EffectiveNow = effectiveNow, Rollback = rollback };
    }
}
