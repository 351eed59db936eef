using System;

namespace SysInfoWpf.Services.SoftwareCenter.Inventory;

/// <summary>
/// Thread-safe read-cache with an invalidation epoch: an Invalidate() that
/// lands while a load is running wins, and the stale load result is returned
/// to its caller but NOT cached (single-flight).
///
/// A <c>keep</c> predicate keeps a transient failure (e.g. ReadOk=false
/// from a lock race) out of the cache: not a truth, not stored, re-read next call.
/// On failure the FRESH load result is returned — the caller's own degraded
/// status / retry message stays accurate for its own read.
/// </summary>
public sealed class SnapshotCache<T> where T : class
{
    private readonly Func<T> _load;
    private readonly Func<DateTime> _now;
    private readonly Func<T, bool> _keep;
    private readonly object _state = new();
    private readonly object _loadGate = new();

    /// <summary>How long a stored snapshot counts as fresh.</summary>
    public TimeSpan Ttl { get; }

    private T _snap;
    private DateTime _at;
    private long _gen;   // bumped by every invalidation

    public SnapshotCache(Func<T> load, TimeSpan ttl, Func<DateTime> now = null, Func<T, bool> keep = null)
    {
        _load = load ?? throw new ArgumentNullException(nameof(load));
        Ttl = ttl;
        _now = now ?? (() => DateTime.UtcNow);
        _keep = keep;
    }

    public T Get()
    {
        // Fast path without the load gate.
        lock (_state)
            if (Fresh()) return _snap;

        // Single-flight: only one load runs at a time.
        lock (_loadGate)
        {
            long gen;
            lock (_state)
            {
                // A caller that waited on the gate picks up the snapshot the previous loader just
                // stored.
                if (Fresh()) return _snap;   // winner of the previous load already stored it
                // An Invalidate during the load bumps _gen, and the result below is then not
                // stored.
                gen = _gen;
            }

            // The load runs outside _state, so Invalidate and fresh reads are not blocked by it.
            var fresh = _load();
            lock (_state)
            {
                // Null results are never stored.
                if (gen == _gen && fresh != null && (_keep == null || _keep(fresh)))
                {
                    _snap = fresh;
                    // Stamped after the load finishes, so the TTL counts from store time.
                    _at = _now();
                }
            }
            return fresh;
        }
    }

    public void Invalidate()
    {
        lock (_state) { _snap = null; _gen++; }
    }

    private bool Fresh()
    {
        if (_snap is null) return false;
        var age = _now() - _at;
        // A negative age, from a clock set back, counts as stale.
        return age >= TimeSpan.Zero && age < Ttl;
    }
}
