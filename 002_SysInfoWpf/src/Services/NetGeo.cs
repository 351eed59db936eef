using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace SysInfoWpf.Services;

/// <summary>Hand-written db-ip reader: compact arrays + binary search.</summary>
public sealed class GeoDb
{
    /// <summary>
    /// Each array holds sorted range starts. The matching Cc entry applies up to the next start, so
    /// each pair of arrays must have equal length.
    /// </summary>
    public uint[] V4 = Array.Empty<uint>();
    public ushort[] V4Cc = Array.Empty<ushort>();
    public UInt128[] V6 = Array.Empty<UInt128>();
    public ushort[] V6Cc = Array.Empty<ushort>();
    public string Month = "";
    public bool Complete; // saw both family-max rows

    public string Lookup(string ip)
    {
        if (!IPAddress.TryParse(ip ?? "", out var a)) return "";
        if (a.IsIPv4MappedToIPv6) a = a.MapToIPv4();
        if (a.AddressFamily == AddressFamily.InterNetwork)
            return NetGeoLogic.Unpack(Find(V4, V4Cc, NetGeoLogic.V4Num(a)));
        return NetGeoLogic.Unpack(Find(V6, V6Cc, NetGeoLogic.V6Num(a)));
    }

    private static ushort Find<T>(T[] starts, ushort[] cc, T v) where T : IComparable<T>
    {
        // Finds the last start that is not greater than v.
        int lo = 0, hi = starts.Length - 1, ans = -1;
        while (lo <= hi)
        {
            // The unsigned shift keeps the midpoint correct even if lo + hi passes int.MaxValue.
            int mid = (lo + hi) >>> 1;
            if (starts[mid].CompareTo(v) <= 0) { ans = mid; lo = mid + 1; }
            else hi = mid - 1;
        }
        // An address below the first start has no country; 0 unpacks to "".
        return ans < 0 ? (ushort)0 : cc[ans];
    }
}

/// <summary>
/// Offline country by IP for the Network Monitor: the db-ip country lite CSV.GZ,
/// kept as a private compressed dump (<see cref="Write"/> / <see cref="Read"/>).
/// Free data is CC BY 4.0: show "IP geolocation by DB-IP" + db-ip.com link.
/// </summary>
public static class NetGeoLogic
{
    public const string Attribution = "IP geolocation by DB-IP";
    public const string AttributionUrl = "https://db-ip.com";

    private const string Magic = "QA98GEO1";

    // Sparkline length in samples.
    public const int SparkPoints = 60;
    public static ushort Pack(string? cc)
    {
        cc = (cc ?? "").Trim().ToUpperInvariant();
        if (cc.Length != 2 || cc[0] < 'A' || cc[0] > 'Z' || cc[1] < 'A' || cc[1] > 'Z')
            return 0;
        // ZZ is treated as no country, like an invalid code.
        if (cc == "ZZ") return 0;
        // Example: "US" packs as 0x55 << 8 | 0x53 = 0x5553.
        return (ushort)((cc[0] << 8) | cc[1]);
    }

    public static string Unpack(ushort c)
        => c == 0 ? "" : ((char)(c >> 8)) + ((char)(c & 0xFF)).ToString();

    public static uint V4Num(IPAddress a)
    {
        var b = a.GetAddressBytes();
        return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
    }

    public static UInt128 V6Num(IPAddress a)
    {
        UInt128 n = 0;
        foreach (var x in a.GetAddressBytes()) n = (n << 8) | x;
        return n;
    }

    /// <summary>Parse one CSV line: start,end,country. Extras ignored.</summary>
    public static bool TryParseLine(string? line, out bool v6,
        out UInt128 start, out UInt128 end, out ushort cc)
    {
        v6 = false;
        start = end = 0;
        cc = 0;
        var f = (line ?? "").Split(',');
        if (f.Length < 3) return false;
        if (!IPAddress.TryParse(f[0].Trim().Trim('"'), out var s)
            || !IPAddress.TryParse(f[1].Trim().Trim('"'), out var e))
            return false;
        // Rows that mix address families are rejected, so start and end are always comparable
        // numbers.
        if (s.AddressFamily != e.AddressFamily) return false;
        // An unrecognised code still parses as 0, and Build then leaves the row out.
        cc = Pack(f[2].Trim().Trim('"'));
        v6 = s.AddressFamily == AddressFamily.InterNetworkV6;
        start = v6 ? V6Num(s) : V4Num(s);
        end = v6 ? V6Num(e) : V4Num(e);
        return start <= end;
    }

    /// <summary>Sort one family's ranges and merge them into start points; gaps
    /// between ranges become country 0. A row ending at the family maximum ends
    /// the table.</summary>
    private static (UInt128[] st, ushort[] cc) Compact(
        List<(UInt128 s, UInt128 e, ushort c)> list, UInt128 max)
    {
        list.Sort((x, y) => x.s.CompareTo(y.s));
        var st = new List<UInt128>(list.Count);
        var cc = new List<ushort>(list.Count);
        UInt128 pos = 0;
        bool open = false;
        foreach (var (s0, e0, c) in list)
        {
            var s = s0;
            // A row that starts inside coverage already placed is trimmed to begin at pos, so
            // earlier rows win overlaps.
            if (open && s < pos)
            {
                if (e0 < pos) continue; // fully inside what we already placed
                s = pos;
            }
            // A gap between placed coverage and this row gets a start with country 0.
            if (open && s > pos) Add(pos, 0);
            Add(s, c);
            open = true;
            // Stops at the family maximum. For IPv6, max + 1 would wrap pos to 0.
            if (e0 == max) return (st.ToArray(), cc.ToArray());
            pos = e0 + 1;
        }
        // Addresses past the last row map to country 0.
        if (open) Add(pos, 0);
        return (st.ToArray(), cc.ToArray());
        void Add(UInt128 start, ushort c)
        {
            // Consecutive equal countries collapse into one start.
            if (cc.Count > 0 && cc[cc.Count - 1] == c) return;
            if (st.Count > 0 && st[st.Count - 1] == start)
            {
                cc[cc.Count - 1] = c; // more specific rows override empty coverage
                return;
            }
            st.Add(start);
            cc.Add(c);
        }
    }

    /// <summary>Parse db-ip lite CSV lines into a ready GeoDb.</summary>
    public static GeoDb Build(IEnumerable<string> lines, string month)
    {
        var v4 = new List<(UInt128 s, UInt128 e, ushort c)>();
        var v6 = new List<(UInt128 s, UInt128 e, ushort c)>();
        bool d4 = false, d6 = false;
        foreach (var line in lines)
        {
            if (!TryParseLine(line, out bool is6, out var s, out var e, out var cc))
                continue;
            // Completeness checks only end addresses, so rows without a country still count.
            if (is6) d6 |= e == UInt128.MaxValue;
            else d4 |= e == (UInt128)0xFFFFFFFFu;
            // Rows without a valid country are left out, and Compact fills their space with 0.
            if (cc != 0) (is6 ? v6 : v4).Add((s, e, cc));
        }
        var db = new GeoDb { Month = month ?? "", Complete = d4 && d6 };
        var (s4, c4) = Compact(v4, 0xFFFFFFFF);
        // Every v4 start is at most 0xFFFFFFFF, so this cast loses nothing.
        db.V4 = s4.Select(x => (uint)x).ToArray();
        db.V4Cc = c4;
        var (s6, c6) = Compact(v6, UInt128.MaxValue);
        db.V6 = s6;
        db.V6Cc = c6;
        return db;
    }

    /// <summary>Gunzip+parse a stream; null unless complete (sentinels+minimums).</summary>
    public static GeoDb? FromGz(Stream gz, string month, int minRows = 1000)
    {
        try
        {
            // The stream is left open, so the caller still owns and disposes it.
            using var z = new GZipStream(gz, CompressionMode.Decompress, true);
            using var r = new StreamReader(z);
            var db = Build(Lines(r), month);
            // A body cut off before the rows that end at each family maximum fails Complete and
            // yields null instead of a partial table.
            return db.Complete && db.V4.Length >= minRows && db.V6.Length >= minRows
                ? db : null;
        }
        catch (Exception ex) when (
            ex is InvalidDataException or IOException or EndOfStreamException)
        {
            return null;
        }
    }

    private static IEnumerable<string> Lines(StreamReader r)
    {
        string? line;
        while ((line = r.ReadLine()) != null)
            yield return line;
    }

    /// <summary>
    /// Try the given months in order; the first complete download wins.
    /// </summary>
    /// <param name="haveMonth">Month already installed; stop once a month tried is not newer.</param>
    /// <param name="onError">Called per month whose attempt failed OR where
    /// the response yielded no complete database (e.g. a truncated body).</param>
    public static GeoDb? Fetch(Func<string, Stream?> open, IEnumerable<string> months,
        string? haveMonth, Action<string, Exception?>? onError = null, int minRows = 1000,
        CancellationToken ct = default)
    {
        foreach (var m in months)
        {
            if (ct.IsCancellationRequested) return null;
            // "yyyy-MM" strings sort in date order under ordinal comparison. With months given
            // newest first, once one is not newer than the installed month, none after it will be.
            if (!string.IsNullOrEmpty(haveMonth) && string.CompareOrdinal(haveMonth, m) >= 0)
                return null; // nothing newer
            try
            {
                using var raw = open(m);
                if (raw == null) continue; // network off: not a failure
                using var cancel = ct.Register(() =>
                {
                    // Shutdown during a half-open connection: abort the body read
                    // promptly instead of waiting out the HTTP timeout.
                    try { raw.Dispose(); } catch (Exception) { }
                });
                var db = FromGz(raw, m, minRows);
                if (db != null) return db;
                onError?.Invoke(m, new InvalidDataException("bad or truncated file"));
            }
            catch (Exception ex) { onError?.Invoke(m, ex); }
        }
        return null;
    }

    /// <summary>
    /// Without a database, try every 30 min; while ours is older than the current
    /// month, once a day.
    /// </summary>
    public static bool NeedUpdate(string? haveMonth, DateTime lastTry, DateTime now)
    {
        if (string.IsNullOrEmpty(haveMonth)) return (now - lastTry).TotalMinutes >= 30;
        // Only the current month counts as current; a database from the previous month is retried
        // once a day.
        return string.CompareOrdinal(haveMonth, MonthsToTry(now)[0]) < 0
            && (now - lastTry).TotalHours >= 24;
    }

    /// <summary>Short down/up rate text ("↓8K ↑3M").</summary>
    public static string ShortRate(double down, double up)
        => "↓" + Short(down) + " ↑" + Short(up);

    private static string Short(double b)
    {
        // The negated test also sends NaN to "0B".
        if (!(b >= 0)) return "0B";
        if (b < 1024) return $"{b:0}B";
        if (b < 1024 * 1024) return $"{b / 1024:0}K";
        // Below 10 MB one decimal is shown, so 1,572,864 gives "1.5M".
        if (b < 1024 * 1024 * 10) return $"{b / 1024 / 1024:0.0}M";
        return $"{b / 1024 / 1024:0}M";
    }

    /// <summary>
    /// The last 60 points scaled into (0,0)-(w,h) for a Path data string. Non-finite
    /// or negative samples count as 0; the scale never drops below 1 KB/s.
    /// </summary>
    public static (List<(double x, double y)> down, List<(double x, double y)> up)
        Spark(IReadOnlyList<(double down, double up)>? hist, double w, double h)
    {
        var d = new List<(double, double)>();
        var u = new List<(double, double)>();
        if (hist == null || hist.Count == 0 || !(w > 0) || !(h > 2)) // zero-size: NaN paths
            return (d, u);
        int start = Math.Max(0, hist.Count - SparkPoints);
        int n = hist.Count - start;
        double Clean(double v) => double.IsFinite(v) && v > 0 ? v : 0;
        double max = Enumerable.Range(start, n)
            .Select(i => Math.Max(Clean(hist[i].down), Clean(hist[i].up))).Max();
        if (max < 1024) max = 1024; // floor: idle traffic stays near the baseline
        for (int i = 0; i < n; i++)
        {
            // The newest sample sits at x = w, and a shorter history is right-aligned. For
            // example, with n = 30, i = 0 gives x = w·30/59.
            double x = w * (SparkPoints - n + i) / (double)(SparkPoints - 1);
            // Zero maps to y = h - 1 and the maximum maps to y = 1, leaving a one-unit margin at
            // the top and bottom.
            d.Add((x, (h - 1) - (h - 2) * Clean(hist[start + i].down) / max));
            u.Add((x, (h - 1) - (h - 2) * Clean(hist[start + i].up) / max));
        }
        return (d, u);
    }

    /// <summary>
    /// Current month first: NeedUpdate compares against index 0, and Fetch tries months in this
    /// order.
    /// </summary>
    public static string[] MonthsToTry(DateTime now) => new[]
    {
        now.ToString("yyyy-MM", CultureInfo.InvariantCulture),
        now.AddMonths(-1).ToString("yyyy-MM", CultureInfo.InvariantCulture),
    };

    public static string DownloadUrl(string month) =>
        "https://download.db-ip.com/free/dbip-country-lite-" + month + ".csv.gz";

    public static void Write(GeoDb db, Stream s)
    {
        using var z = new GZipStream(s, CompressionLevel.Optimal, true);
        using var w = new BinaryWriter(z);
        w.Write(Magic);
        // The field order here must match Read exactly.
        w.Write(db.Month ?? "");
        w.Write(db.V4.Length);
        for (int i = 0; i < db.V4.Length; i++)
        {
            w.Write(db.V4[i]);
            w.Write(db.V4Cc[i]);
        }
        w.Write(db.V6.Length);
        for (int i = 0; i < db.V6.Length; i++)
        {
            // The high half is written first, and Read rebuilds the value in the same order.
            w.Write((ulong)(db.V6[i] >> 64));
            w.Write((ulong)db.V6[i]);
            w.Write(db.V6Cc[i]);
        }
    }

    /// <summary>Gunzip+unpack; null on any mismatch or truncation.</summary>
    public static GeoDb? Read(Stream s)
    {
        try
        {
            using var z = new GZipStream(s, CompressionMode.Decompress, true);
            using var r = new BinaryReader(z);
            if (r.ReadString() != Magic) return null;
            var db = new GeoDb { Month = r.ReadString(), Complete = true };
            int n = r.ReadInt32();
            // A negative count or one above 5,000,000 is treated as corrupt before any arrays are
            // allocated.
            if (n < 0 || n > 5_000_000) return null;
            db.V4 = new uint[n];
            db.V4Cc = new ushort[n];
            for (int i = 0; i < n; i++)
            {
                db.V4[i] = r.ReadUInt32();
                db.V4Cc[i] = r.ReadUInt16();
            }
            n = r.ReadInt32();
            if (n < 0 || n > 5_000_000) return null;
            db.V6 = new UInt128[n];
            db.V6Cc = new ushort[n];
            for (int i = 0; i < n; i++)
            {
                db.V6[i] = ((UInt128)r.ReadUInt64() << 64) | r.ReadUInt64();
                db.V6Cc[i] = r.ReadUInt16();
            }
            return db;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
