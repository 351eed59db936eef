using System;
using System.Collections.Generic;

namespace SysInfoWpf.Services;

// Pure per-key time-window gate; the caller supplies the current tick.
public sealed class FeatureThrottle
{
    private readonly long _windowMs;
    private readonly Dictionary<string, long> _last = new(StringComparer.Ordinal);

    public FeatureThrottle(long windowMs) => _windowMs = windowMs;

    // True = caller should send (and this tick becomes the key's new window start).
    public bool ShouldSend(string name, long nowMs)
    {
        lock (_last)
        {
            // The comparison is strict, so a call exactly windowMs later is sent. A rejected call
            // does not move the window start.
            if (_last.TryGetValue(name, out var prev) && nowMs - prev < _windowMs) return false;
            // Pruning only starts at 256 keys. If every key is still inside its window, nothing is
            // removed and the map keeps growing.
            if (_last.Count >= 256)
            {
                // Evict only keys whose window has expired, so live keys keep their window.
                var stale = new List<string>();
                foreach (var (k, t) in _last)
                {
                    if (nowMs - t >= _windowMs) stale.Add(k);
                }
                foreach (var k in stale) _last.Remove(k);
            }
            _last[name] = nowMs;
            return true;
        }
    }
}
