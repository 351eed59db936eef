using System;
using System.Collections.Generic;
using System.Linq;

namespace SysInfoWpf.Services
{
    /// <summary>
    /// Rate / usage / total logic for "Active connections". Each poll produces a list of TCP samples
    /// <b>per connection</b>: <c>(connection key, row key, byte/segment counters)</c>. Counters are
    /// cumulative for the connection, so the Δ of 2 consecutive samples = what that connection moved between the polls.
    /// <para><b>Rate</b>: computed per <i>connection</i> then summed per row, so connections that share a row
    /// look like 1 app with several connections.</para>
    /// <para><b>Totals (used)</b>: each connection's Δ is added to its row. Samples whose byte counters are
    /// negative (not exported by the OS) are skipped.</para>
    /// </summary>
    public sealed class NetRateTracker
    {
        /// <summary>One active TCP sample: connection (<c>Conn</c>), panel row (<c>Row</c>;
        /// connections with the same row are summed together),
        /// and byte counters at that moment + segment counters (<c>SegIn/SegOut</c>, =-1 when the OS does not give them).</summary>
        public readonly struct Sample
        {
            public readonly string Conn, Row;
            public readonly long In, Out, SegIn, SegOut;
            public Sample(string conn, string row, long inB, long outB, long segIn = -1, long segOut = -1)
            { Conn = conn; Row = row; In = inB; Out = outB; SegIn = segIn; SegOut = segOut; }
        }

        /// <summary>Accumulated totals per row (lifetime of the monitor, no window).
        /// <c>BytesIn/BytesOut</c> = bytes received/sent; <c>SegsIn/SegsOut</c> = TCP segments
        /// (0 when the OS doesn't export them).</summary>
        public struct Totals
        {
            public long BytesIn, BytesOut, SegsIn, SegsOut;
        }

        private Dictionary<string, (long, long, long, long)> _last = new(StringComparer.Ordinal); // conn -> (inB, outB, segIn, segOut)
        private Dictionary<string, (double, double)> _rate = new(StringComparer.Ordinal);         // row  -> instantaneous bytes/s
        private readonly Dictionary<string, long> _used = new(StringComparer.Ordinal);             // row  -> bytes moved (down + up)
        private readonly Dictionary<string, Totals> _tot = new(StringComparer.Ordinal);            // row  -> LIFETIME totals (no window)
        private System.DateTime _at;

        /// <summary>
        /// Counters are cumulative per connection, so each Δ is what moved since the previous poll.
        /// Example: a row with connections A (+3000 B) and B (+1000 B) over dt = 2 s gets a rate of
        /// 1500 + 500 = 2000 B/s.
        /// </summary>
        public void Update(IEnumerable<Sample> samples, System.DateTime now)
        {
            // _at starts at DateTime.MinValue, so the first Update gets a huge dt and records only
            // baselines.
            double dt = (now - _at).TotalSeconds; _at = now;
            // Only intervals of 0.2 s to 15 s produce rates and totals. Shorter polls are too
            // noisy, and longer gaps or the first call are skipped, but the counters still become
            // the next baseline.
            bool gap = dt > 0.2 && dt <= 15;
            var cur = new Dictionary<string, (long, long, long, long)>(StringComparer.Ordinal);
            var rate = new Dictionary<string, (double, double)>(StringComparer.Ordinal);
            foreach (var s in samples)
            {
                // Connections without byte counters are left out of the baseline too, so they
                // never produce a Δ.
                if (s.In < 0 || s.Out < 0) continue;
                cur[s.Conn] = (s.In, s.Out, s.SegIn, s.SegOut);
                // A counter that went backwards has no usable Δ; its new value just becomes the
                // baseline.
                if (!gap || !_last.TryGetValue(s.Conn, out var p) || s.In < p.Item1 || s.Out < p.Item2) continue;
                long dIn = s.In - p.Item1, dOut = s.Out - p.Item2;
                rate.TryGetValue(s.Row, out var a);
                rate[s.Row] = (a.Item1 + dIn / dt, a.Item2 + dOut / dt);
                // _used and _tot are never reset or pruned, so rows keep their totals after all
                // their connections close.
                _used[s.Row] = (_used.TryGetValue(s.Row, out var u) ? u : 0) + dIn + dOut;
                var t = _tot.TryGetValue(s.Row, out var x) ? x : default;
                t.BytesIn += dIn; t.BytesOut += dOut;
                // Segment counters: only add if both poll samples have them (>= 0) - when 1 of the 2 lacks, Segs for that connection doesn't change.
                if (p.Item3 >= 0 && s.SegIn >= p.Item3) t.SegsIn += s.SegIn - p.Item3;
                if (p.Item4 >= 0 && s.SegOut >= p.Item4) t.SegsOut += s.SegOut - p.Item4;
                _tot[s.Row] = t;
            }
            // Changed rows: rows with a rate > 0 in the previous or in this sample.
            Changed = _rate.Concat(rate).Where(kv => kv.Value.Item1 + kv.Value.Item2 > 0).Select(kv => kv.Key).ToHashSet(StringComparer.Ordinal);
            // Replacing both maps drops connections missing from this poll, so one that reappears
            // starts from a new baseline. Rows with no Δ this poll read as rate 0.
            _last = cur; _rate = rate;
        }

        /// <summary>Instantaneous download/upload speed (bytes/s). Zero when the row moved nothing measurable in the last poll.</summary>
        public (double In, double Out) Rate(string row) => _rate.TryGetValue(row, out var v) ? v : (0, 0);

        /// <summary>Total bytes (down + up) the row has moved over the lifetime of the monitor. 0 if the
        /// row has never moved.</summary>
        public long Used(string row) => _used.TryGetValue(row, out var v) ? v : 0;

        /// <summary>LIFETIME totals (bytes + segments) for the row. 0/0/0/0 when the row has never moved.</summary>
        public Totals Total(string row) => _tot.TryGetValue(row, out var v) ? v : default;

        /// <summary>Set of rows that had a rate &gt; 0 in the previous or in the sample that has just run.
        /// Replaced every time Update completes.</summary>
        public System.Collections.Generic.IReadOnlyCollection<string> Changed { get; private set; } = System.Array.Empty<string>();
    }
}
