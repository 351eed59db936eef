using System;

namespace SysInfoWpf.Services.SoftwareCenter.Queue;

/// <summary>
/// The dock's elapsed-time line, in Vietnamese and English.
/// Over an hour: hours and minutes. Over a minute: minutes and seconds.
/// Otherwise seconds only.
/// </summary>
public static class DockQueueText
{
    public static (string Vi, string En) Elapsed(TimeSpan t)
    {
        // A negative span is shown as zero.
        if (t < TimeSpan.Zero) t = TimeSpan.Zero;
        // Example: 1 h 5 min 3 s reads "1 h 05 min", 90 s reads "1 min 30 s" and 59.9 s reads "59
        // s". Hours come from TotalHours, so 25 h stays "25 h".
        if (t.TotalHours >= 1)
            return ($"Đã chạy {(int)t.TotalHours} giờ {t.Minutes:00} phút", $"Running for {(int)t.TotalHours} h {t.Minutes:00} min");
        if (t.TotalMinutes >= 1)
            return ($"Đã chạy {(int)t.TotalMinutes} phút {t.Seconds:00} giây", $"Running for {(int)t.TotalMinutes} min {t.Seconds:00} s");
        return ($"Đã chạy {t.Seconds} giây", $"Running for {t.Seconds} s");
    }

    // Current, failed and unverified rows stay visible when the list is collapsed.
    public static bool KeepWhenCollapsed(bool current, bool failed, bool unverified) => current || failed || unverified;
}
