using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace SysInfoWpf.Services;

/// <summary>
/// Reads Windows GPU Engine PerformanceCounter utilization for the currently running
/// adapter only (identified by LUID). Matches Task Manager per LUID rather than across
/// all adapter instances, so non-dedicated GPUs do not inflate readings.
/// </summary>
public sealed class GpuEngineUtil : IDisposable
{
    private readonly PerformanceCounterCategory _cat;
    private Dictionary<string, CounterSample> _prev;
    public const int WindowMs = 1000;
    private long _prevTick;

    /// <summary>
    /// Any failure while probing the category marks the reader unavailable, and every Read3D then
    /// returns NaN.
    /// </summary>
    public GpuEngineUtil()
    {
        try
        {
            _available = PerformanceCounterCategory.Exists("GPU Engine");
            if (_available)
                _cat = new PerformanceCounterCategory("GPU Engine");
        }
        catch { _available = false; }
    }

    /// <summary>
    /// This initializer runs before the constructor body, so the value set by the constructor
    /// always wins.
    /// </summary>
    private bool _available = true;
    public bool Available => _available;
    private double _last = double.NaN;
    private long _lastLuid;
    private List<(string instance, double util)> _lastSamples;

    /// <summary>Utilization of the busiest engine across all adapters (0–100, NaN when unavailable).</summary>
    public double Read3D() => Read3D(adapterLuid: 0);

    /// <summary>
    /// Utilization for the specified adapter LUID. Task Manager filters counters to the
    /// selected adapter; we merge only that LUID's engine groups. If the adapter is present
    /// in the snapshot but has no samples, returns 0 instead of falling back to all adapters.
    /// </summary>
    public double Read3D(long adapterLuid)
    {
        if (!_available) return double.NaN;
        try
        {
            long now = Environment.TickCount64;
            // Within WindowMs of the last snapshot, the cached result is reused. Rereading sooner
            // would give deltas over too short a span.
            if (_prev != null && now - _prevTick < WindowMs)
            {
                // A cache hit requires the same LUID as the last real read; a different LUID is
                // recomputed from the cached samples.
                if (adapterLuid == _lastLuid)
                    return _last;
                // The cached samples are null when the last real read produced no delta, so there
                // is nothing to recompute.
                if (_lastSamples == null)
                    return double.NaN;
                bool haveLuidInCache = adapterLuid != 0 && GpuEngineMath.HasLuid(_prev.Keys, adapterLuid);
                return _lastSamples.Count == 0
                    ? (haveLuidInCache ? 0 : double.NaN)
                    : GpuEngineMath.TaskManagerUtil(_lastSamples, adapterLuid, haveLuidInCache);
            }

            // Utilization is a delta between two raw samples, so the first read only primes _prev.
            var category = _cat.ReadCategory();
            var util = category["Utilization Percentage"];
            if (util == null) return double.NaN;

            var cur = new Dictionary<string, CounterSample>(StringComparer.OrdinalIgnoreCase);
            var samples = new List<(string, double)>();
            bool haveDelta = false;
            foreach (InstanceData kv in util.Values)
            {
                string key = kv.InstanceName;
                cur[key] = kv.Sample;
                if (_prev != null && _prev.TryGetValue(key, out var p))
                {
                    double u;
                    // A failed calculation for one instance drops only that instance.
                    try { u = CounterSample.Calculate(p, kv.Sample); }
                    catch { continue; }
                    samples.Add((key, u));
                    haveDelta = true;
                }
            }

            bool haveLuid = adapterLuid != 0 && GpuEngineMath.HasLuid(cur.Keys, adapterLuid);

            // The snapshot is stored before the no-delta check, so the next call always has a
            // baseline.
            _prev = cur;
            _prevTick = now;
            _lastSamples = samples;
            _lastLuid = adapterLuid;

            if (!haveDelta)
            {
                _lastSamples = null;
                // With no delta, the result is 0 if the adapter already shows up in the counters,
                // otherwise NaN.
                return _last = haveLuid ? 0 : double.NaN;
            }

            _last = GpuEngineMath.TaskManagerUtil(samples, adapterLuid, haveLuid);
            return _last;
        }
        catch { return double.NaN; }
    }

    /// <summary>
    /// Dropping the snapshot makes the next Read3D a priming read again.
    /// </summary>
    public void Dispose() => _prev = null;
}
