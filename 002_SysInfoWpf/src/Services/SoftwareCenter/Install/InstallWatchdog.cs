#nullable enable
using System;

namespace SysInfoWpf.Services.SoftwareCenter.Install;

/// <summary>
/// The one rule for "is this installer stuck?": progress means the installer's verbose log is growing, or the
/// child it runs has changed.
///
/// Stdout can never be the signal: an install legitimately spends minutes in stretches with no stdout, and
/// Windows Update may hold the MSI mutex (0x80070652) all the while. The log can: Inno (<c>/LOG</c>),
/// Burn (<c>/log</c>) and msiexec (<c>/l*v</c>) all write a verbose log, to a file we chose.
///
/// The budget is in <b>time</b>, never in bytes, because a byte budget punishes exactly the installers that
/// are silent.
///
/// <para>This class has no clock and no log reader — it is handed both.</para>
/// </summary>
public sealed class InstallWatchdog
{
    /// <summary>
    /// Stall budgets are in time, never in log bytes; a 1 GB or larger installer gets the 10-minute
    /// silence.
    /// </summary>
    public static readonly TimeSpan DefaultStall = TimeSpan.FromMinutes(4);
    public static readonly TimeSpan LargeStall = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan DefaultGiveUp = TimeSpan.FromMinutes(20);

    /// <summary>1 GB — at or above this an installer is allowed the longer silence.</summary>
    public const long LargeInstallerBytes = 1024L * 1024 * 1024;

    public TimeSpan StallAfter { get; }
    public TimeSpan GiveUpAfter { get; }

    public InstallWatchdog(DateTime start, TimeSpan stallAfter, TimeSpan giveUpAfter)
    {
        StallAfter = stallAfter;
        // Give-up is never shorter than stall. With stall 10 min and give-up 5, both become 10,
        // and GiveUp is then reported instead of Stalled.
        GiveUpAfter = giveUpAfter < stallAfter ? stallAfter : giveUpAfter;
        _lastProgress = start;
        _snoozeUntil = DateTime.MinValue;
    }

    /// <summary>How long silence is allowed, sized to the installer about to run.</summary>
    public static TimeSpan StallFor(long installerBytes)
        => installerBytes >= LargeInstallerBytes ? LargeStall : DefaultStall;

    public WatchState Observe(DateTime now, long logBytes, long childSignature)
    {
        lock (_lock)
        {
            // A changed child signature counts only when a non-zero one was seen before, so the
            // first child to appear is not progress.
            var grew = _bytes >= 0 && logBytes > _bytes
                    || childSignature != 0 && childSignature != _child && _child != 0;
            if (_bytes < 0 && logBytes > 0) grew = true; // the first byte of a log that appeared is itself progress

            // The high-water mark only rises: a log that shrinks or is replaced must pass its old
            // size before it counts as growth again.
            if (logBytes > _bytes) _bytes = logBytes;
            if (childSignature != 0) _child = childSignature;

            if (grew)
            {
                _lastProgress = now;
                _snoozeUntil = DateTime.MinValue;
            }

            var idle = now - _lastProgress;
            if (idle >= GiveUpAfter) return WatchState.GiveUp;
            // A snooze hides Stalled only; GiveUp still fires once idle reaches GiveUpAfter.
            if (idle >= StallAfter && now >= _snoozeUntil) return WatchState.Stalled;
            return WatchState.Active;
        }
    }

    /// <summary>How long the installer has been silent — the confirmation dialog reports it.</summary>
    public int IdleMinutes(DateTime now)
    {
        // Clamped at zero and truncated, so 4.9 idle minutes report as 4.
        lock (_lock) return (int)Math.Max(0, (now - _lastProgress).TotalMinutes);
    }

    public void Snooze(DateTime now) { lock (_lock) _snoozeUntil = now + StallAfter; }
    public bool Snoozed(DateTime now) { lock (_lock) return now < _snoozeUntil; }

    private readonly object _lock = new();
    private long _bytes = -1;
    private DateTime _lastProgress;
    private DateTime _snoozeUntil;
    private long _child;
}
