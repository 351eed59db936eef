using System;
using System.Globalization;

namespace SysInfoWpf.Services.SoftwareCenter.Health;

/// <summary>
/// When the link-health list (LinkHealthService) may be fetched again, and the small meta file it
/// keeps beside the last body: ETag, time of the last attempt, the wait that attempt set, and the
/// count of failures in a row. A success waits <see cref="OkWaitSec"/>; failures back off
/// 60 s, 120 s, 240 s … up to <see cref="MaxFailWaitSec"/>; a server Retry-After is never cut short.
/// </summary>
public static class AvailabilityFetchPolicy
{
    public const int OkWaitSec = 900;
    public const int FirstFailWaitSec = 60;
    public const int MaxFailWaitSec = 3600;

    /// <summary>(ETag, last attempt in Unix seconds, wait set then in seconds, failures in a row); zeros for a missing or damaged meta.</summary>
    public static (string tag, long at, int wait, int fails) ParseMeta(string? text)
    {
        var l = (text ?? "").Replace("\r", "").Split('\n');
        static long Num(string[] a, int i) => i < a.Length && long.TryParse(a[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) && v >= 0 ? v : 0;
        return (l.Length > 0 ? l[0].Trim() : "", Num(l, 1), (int)Math.Min(int.MaxValue, Num(l, 2)), (int)Math.Min(int.MaxValue, Num(l, 3)));
    }

    public static string FormatMeta(string? tag, long at, int wait, int fails)
        => string.Join("\n", (tag ?? "").Replace("\r", "").Replace("\n", ""),
            at.ToString(CultureInfo.InvariantCulture), wait.ToString(CultureInfo.InvariantCulture),
            fails.ToString(CultureInfo.InvariantCulture));

    /// <summary>True once the wait set at the last attempt has passed (or the clock went back before it).</summary>
    public static bool Due(long now, long lastAt, int wait) => lastAt <= 0 || now < lastAt || now >= lastAt + wait;

    /// <summary>Seconds until the next fetch: the success or back-off wait, at least the server's Retry-After, plus jitter.</summary>
    public static int WaitSec(int fails, int retryAfter, int jitter)
    {
        int baseWait = fails <= 0 ? OkWaitSec : Math.Min(MaxFailWaitSec, FirstFailWaitSec << Math.Min(fails - 1, 6));
        return Math.Max(baseWait, Math.Max(0, retryAfter)) + Math.Max(0, jitter);
    }
}
