using System;

namespace SysInfoWpf.Services;

/// <summary>Notices programs installed or removed outside the hub: a throttled probe of the uninstall
/// list fingerprint, compared with the last one accepted.</summary>
public sealed class HubInstalledWatch
{
    /// <summary>Timer period of the background probe.</summary>
    public static readonly TimeSpan TickEvery = TimeSpan.FromSeconds(20);
    /// <summary>Shortest gap between two probes that are not forced.</summary>
    public static readonly TimeSpan MinGap = TimeSpan.FromSeconds(15);

    private string? _baseline;
    private DateTime _lastProbeUtc = DateTime.MinValue;

    /// <summary>Takes a fingerprint as the known state (after the hub's own refresh or install).</summary>
    public void Accept(string? fingerprint) { if (fingerprint != null) _baseline = fingerprint; }

    /// <summary>Whether to probe now: never while work runs, the list loads or the window is hidden;
    /// otherwise when forced or the minimum gap has passed.</summary>
    public bool TryBeginProbe(DateTime nowUtc, bool busy, bool loading, bool visible, bool force = false)
    {
        if (busy || loading || !visible) return false;
        if (!force && nowUtc - _lastProbeUtc < MinGap) return false;
        _lastProbeUtc = nowUtc;
        return true;
    }

    /// <summary>True when the fingerprint differs from the known one (and then becomes the known one).
    /// The first fingerprint seen, or an unreadable one (null), is not a change.</summary>
    public bool Observe(string? fingerprint)
    {
        if (fingerprint == null) return false;
        if (_baseline == null) { _baseline = fingerprint; return false; }
        if (string.Equals(_baseline, fingerprint, StringComparison.Ordinal)) return false;
        _baseline = fingerprint;
        return true;
    }
}
