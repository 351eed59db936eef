namespace SysInfoWpf.Services;

/// <summary>
/// 60-sample rolling throughput for the Network Monitor sparkline.
/// </summary>
public sealed class NetSpeedHistory
{
    /// <summary>
    /// -1 means no baseline yet.
    /// </summary>
    private long _rx = -1, _tx = -1;
    private DateTime _at;
    private readonly List<(double down, double up)> _hist = new();

    public System.Collections.Generic.IReadOnlyList<(double down, double up)> History => _hist;

    /// <summary>
    /// One tick: feed the interface's byte counters. Null on the first tick, after a
    /// gap over 15 s or a counter reset (a new baseline), and for a call less than
    /// 0.5 s after the last one.
    /// </summary>
    public (double down, double up)? Sample(long rx, long tx, DateTime now)
    {
        // Calls under 0.5 s apart keep the existing baseline and add no point.
        {
            double sep = (now - _at).TotalSeconds;
            // A negative gap from a backward clock step is not throttled; it falls through and
            // only resets the baseline.
            if (_rx >= 0 && sep < 0.5 && sep >= 0) return null;
        }
        (double down, double up)? rate = null;
        if (_rx >= 0)
        {
            double dt = (now - _at).TotalSeconds;
            if (dt is > 0 and <= 15 && rx >= _rx && tx >= _tx) // counters went down: new baseline only
            {
                rate = ((rx - _rx) / dt, (tx - _tx) / dt);
                _hist.Add(rate.Value);
                // The oldest sample is dropped, so the history never exceeds 60 points.
                if (_hist.Count > NetGeoLogic.SparkPoints) _hist.RemoveAt(0);
            }
        }
        _rx = rx;
        _tx = tx;
        _at = now;
        return rate;
    }
}
