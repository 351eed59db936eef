using System.Globalization;
using System.IO;
using System.Net.Http;

namespace SysInfoWpf.Services;

/// <summary>
/// The "bad" IP list behind the Network Monitor's red marker. A conservative public
/// threat feed (FireHOL level 1 - bogons plus known-bad sources - and Spamhaus DROP),
/// held as merged integer ranges for a logarithmic lookup.
/// </summary>
public static class NetBadIpFeed
{
    public static readonly (string File, string Url)[] Sources =
    {
        ("badip_firehol_level1.netset",
            "https://raw.githubusercontent.com/firehol/blocklist-ipsets/master/firehol_level1.netset"),
        ("badip_spamhaus_drop.txt", "https://www.spamhaus.org/drop/drop.txt"),
    };

    private static string Dir(string? dir) => dir ?? Path.Combine(AppPaths.Local, "NetMonitor");

    /// <summary>Merge the cached lists; an empty list if none are cached.</summary>
    public static NetBadIpList LoadCached(string? dir = null)
    {
        var texts = new List<string>();
        foreach (var (file, _) in Sources)
        {
            try
            {
                string path = Path.Combine(Dir(dir), file);
                if (File.Exists(path)) texts.Add(File.ReadAllText(path));
            }
            catch (Exception ex) { Diag.Silent("NetMonitor.BadIpLoad", ex); }
        }
        return texts.Count == 0 ? NetBadIpList.Empty : NetBadIpList.Parse(texts.ToArray());
    }

    /// <summary>
    /// Whole lines only: a truncated tail line can parse as a different,
    /// too-wide range.
    /// </summary>
    public static string DropPartialLastLine(string? text)
    {
        if (string.IsNullOrEmpty(text) || text.EndsWith('\n')) return text ?? "";
        int cut = text.LastIndexOf('\n');
        return cut >= 0 ? text[..(cut + 1)] : "";
    }

    /// <summary>
    /// When to look for a new list: after a checked day, or sooner while there is no
    /// list at all (a first run offline must not wait out the day).
    /// </summary>
    public static DateTime NextCheck(DateTime now, bool haveList)
        => now + (haveList ? TimeSpan.FromHours(24) : TimeSpan.FromHours(1));

    /// <summary>
    /// Refresh the cache when it is more than a day old; true when a newer list was
    /// saved.
    /// </summary>
    public static async Task<bool> UpdateIfStaleAsync(Func<string, Task<string>> download,
                                                      string? dir = null, DateTime? now = null)
    {
        bool any = false;
        var t = now ?? DateTime.Now;
        foreach (var (file, url) in Sources)
        {
            string path = Path.Combine(Dir(dir), file);
            try
            {
                // A file written less than a day ago is kept. A missing or older file is
                // downloaded again.
                if (File.Exists(path) && t - File.GetLastWriteTime(path) < TimeSpan.FromDays(1)) continue;
                string text = DropPartialLastLine(await download(url).ConfigureAwait(false));
                // A body with no usable range, such as an error page or an empty response, leaves
                // the old cache in place.
                if (NetBadIpList.Parse(text).RangeCount == 0) continue;
                Directory.CreateDirectory(Dir(dir));
                // The list is written to a temporary file and then moved over the old one, so a
                // reader never sees a half-written list.
                File.WriteAllText(path + ".tmp", text);
                File.Move(path + ".tmp", path, true);
                any = true;
            }
            catch (Exception ex) { Diag.Silent("NetMonitor.BadIpUpdate", ex); }
        }
        return any;
    }
}

/// <summary>
/// Merged, sorted IPv4 ranges answering "is this address in a listed block?".
/// Two parallel arrays searched by binary search, no hash table.
/// </summary>
public sealed class NetBadIpList
{
    public static readonly NetBadIpList Empty = new(Array.Empty<uint>(), Array.Empty<uint>());

    private readonly uint[] _start;
    private readonly uint[] _end;

    public int RangeCount => _start.Length;

    private NetBadIpList(uint[] s, uint[] e) { _start = s; _end = e; }

    /// <summary>
    /// Parse list texts ('#'/';' comments). CIDR lines or bare addresses; anything
    /// else (IPv6 rows, prefixes wider than /8) is skipped.
    /// </summary>
    public static NetBadIpList Parse(params string[] texts)
    {
        var ranges = new List<(uint S, uint E)>();
        foreach (var text in texts ?? Array.Empty<string>())
        {
            foreach (string raw in (text ?? "").Split('\n'))
            {
                string line = raw;
                int cut = line.IndexOfAny(new[] { '#', ';' });
                if (cut >= 0) line = line[..cut];
                line = line.Trim();
                if (line.Length > 0 && TryCidr(line, out var r)) ranges.Add(r);
            }
        }

        // Merging below relies on this sort by start, so each range either extends the last merged
        // one or starts a new one.
        ranges.Sort((a, b) => a.S.CompareTo(b.S));
        var s = new List<uint>();
        var e = new List<uint>();
        foreach (var (lo, hi) in ranges)
        {
            if (s.Count > 0 && lo <= e[^1] + 1ul) // overlap or adjacent: one range
            {
                if (hi > e[^1]) e[^1] = hi;
                continue;
            }
            s.Add(lo);
            e.Add(hi);
        }
        return new NetBadIpList(s.ToArray(), e.ToArray());
    }

    private static bool TryV4(string t, out uint n)
    {
        n = 0;
        var x = t.Split('.');
        if (x.Length != 4) return false;
        foreach (string o in x)
        {
            // NumberStyles.None rejects signs and spaces, and byte parsing rejects octets above
            // 255.
            if ((!byte.TryParse(o, NumberStyles.None, CultureInfo.InvariantCulture, out byte b))) return false;
            n = (n << 8) | b;
        }
        return true;
    }

    private static bool TryCidr(string t, out (uint S, uint E) r)
    {
        r = default;
        int slash = t.IndexOf('/');
        int bits = 32;
        if (slash >= 0 && !int.TryParse(t[(slash + 1)..], NumberStyles.None,
            CultureInfo.InvariantCulture, out bits)) return false;
        // Prefixes shorter than /8 are refused, so one line covers at most 16,777,216 addresses.
        if (bits < 8 || bits > 32 || !TryV4(slash >= 0 ? t[..slash] : t, out uint ip))
            return false;
        uint mask = bits == 0 ? 0 : 0xFFFFFFFFu << (32 - bits);
        r = (ip & mask, ip | ~mask);
        return true;
    }

    /// <summary>
    /// Excluded before the search: listing your own, private or class-E space would
    /// paint a local peer's address red.
    /// </summary>
    private static bool Reserved(uint n)
    {
        uint a = n >> 24, b = (n >> 16) & 255;
        return a == 0 || a == 10 || a == 127 || a >= 224
            || (a == 100 && b >= 64 && b < 128)
            || (a == 169 && b == 254)
            || (a == 172 && b >= 16 && b < 32)
            || (a == 192 && b == 168);
    }

    public bool Contains(string? ip)
    {
        if (_start.Length == 0) return false;
        var t = NetMonitorLogic.Unmap(ip)?.Trim() ?? "";
        if (!TryV4(t, out uint n) || Reserved(n)) return false;
        int i = Array.BinarySearch(_start, n);
        // With no exact match, take the range starting just before n. The index is -1 when n
        // precedes every start.
        if (i < 0) i = ~i - 1;
        return i >= 0 && n <= _end[i];
    }
}
