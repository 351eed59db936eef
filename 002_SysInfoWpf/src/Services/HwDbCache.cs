/*
 * Datasets are stored as gzip-compressed tab-separated files, each with a ".meta" sidecar holding
 * a lowercase SHA-256 hex hash and an optional version. They are searched across a list of
 * directories: OverrideDir alone when it is set, otherwise the common directory and then the local
 * one. Reads check the hash and size limits before the bytes are parsed. Small text state files
 * are written to the first directory that accepts them, and on read the copy with the newest write
 * time wins. Two lazily loaded in-memory caches sit on top of those state files: dataset
 * confidence labels, and up to 32 per-monitor panel spec entries, saved as JSON after every
 * change. The panel cache is filled from parsed server JSON responses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SysInfoWpf.Services;

/// <summary>Cache dùng chung. Thư mục: <see cref="Dirs"/>.</summary>
public static class HwDbCache
{
    /// <summary>
    /// Cap on the compressed file size accepted by TryReadVerified (8 × 1024 × 1024). Larger files
    /// are rejected before any bytes are read.
    /// </summary>
    public const long MaxBytes = 8388608;
    /// <summary>
    /// Cap on decompressed output in ParseTsvGz. It is checked before each chunk is appended, so
    /// the buffer never grows past it.
    /// </summary>
    public const long MaxUnpackedBytes = 100663296; // 96 MiB

    /// <summary>
    /// A new array is built on each access. Order matters: SearchDirs yields the common directory
    /// first, so writes try it before falling back to the local one.
    /// </summary>
    public static IReadOnlyList<string> Dirs => new[]
    {
        Path.Combine(AppPaths.Common, "hwdb"),
        Path.Combine(AppPaths.Local, "hwdb"),
    };

    /// <summary>
    /// When non-empty, this replaces both default directories instead of being added to them.
    /// </summary>
    public static string? OverrideDir { get; set; }

    private static IEnumerable<string> SearchDirs()
    {
        if (!string.IsNullOrEmpty(OverrideDir)) yield return OverrideDir!;
        else foreach (var d in Dirs) yield return d;
    }

    /// <summary>
    /// Produces 64 lowercase hex characters with invariant culture, the same form stored in ".meta"
    /// and compared ordinally in TryReadVerified.
    /// </summary>
    public static string Sha256Hex(byte[] data)
    {
        using var h = SHA256.Create();
        var b = h.ComputeHash(data);
        var sb = new StringBuilder(64);
        foreach (var x in b) sb.Append(x.ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
        return sb.ToString();
    }

    // Metadata + Xác minh
    public static bool TryGetMeta(string name, out string? sha, out int version, out string? dir)
    {
        // Outputs are reset first, so a false return always leaves null and 0.
        sha = null; version = 0; dir = null;
        foreach (var d in SearchDirs())
        {
            try
            {
                var metaFile = Path.Combine(d, name + ".meta");
                // A directory counts only when both the meta file and the data file exist. A lone
                // meta file is skipped and the next directory is tried.
                if (!File.Exists(metaFile) || !File.Exists(Path.Combine(d, name + ".tsv.gz"))) continue;
                var ln = File.ReadAllLines(metaFile, Encoding.UTF8);
                // Only the length is checked: the first line must be 64 characters after trimming.
                // A line that is not hex simply fails the later hash comparison.
                if (ln.Length < 1 || ln[0].Trim().Length != 64) continue;
                sha = ln[0].Trim().ToLowerInvariant();
                // The version line is optional. If it is missing or unparsable, version stays 0,
                // because TryParse writes 0 on failure.
                if (ln.Length > 1) int.TryParse(ln[1].Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out version);
                // The first directory that passes wins. Later directories are not consulted, even
                // if their data would verify.
                dir = d;
                return true;
            }
            catch (IOException ex) { Diag.Silent("HwDbCache.Catch", ex); }
            catch (UnauthorizedAccessException ex) { Diag.Silent("HwDbCache.Catch", ex); }
        }
        return false;
    }

    public static byte[]? TryReadVerified(string name, out int version)
    {
        version = 0;
        // The data file is read from the same directory that supplied the hash.
        if (!TryGetMeta(name, out var want, out var v, out var dir)) return null;
        try
        {
            var f = Path.Combine(dir!, name + ".tsv.gz");
            var fi = new FileInfo(f);
            // Empty files and files over MaxBytes are rejected from their size alone. For example,
            // a 9 MiB file fails against the 8 MiB limit.
            if (!fi.Exists || fi.Length == 0 || fi.Length > MaxBytes) return null;
            var data = File.ReadAllBytes(f);
            // Version is assigned only after the hash matches, so a mismatch returns null with
            // version 0.
            if (!string.Equals(Sha256Hex(data), want, StringComparison.Ordinal)) return null;
            version = v;
            return data;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    // ---------- trạng thái dùng chung ----------

    public static string? ReadState(string file)
    {
        // The most recently written copy across the directories wins.
        string? best = null;
        var bestTime = DateTime.MinValue;
        foreach (var d in SearchDirs())
        {
            try
            {
                var f = Path.Combine(d, file);
                if (!File.Exists(f)) continue;
                // UTC write times are compared across directories.
                var t = File.GetLastWriteTimeUtc(f);
                // The comparison is strict, so on a tie the earlier directory's copy stays.
                // Example: if the common copy was written at 10:00 and the local one at 10:05, the
                // local text is returned.
                if (best == null || t > bestTime) { best = File.ReadAllText(f, Encoding.UTF8); bestTime = t; }
            }
            catch (IOException ex) { Diag.Silent("HwDbCache.Catch", ex); }
            catch (UnauthorizedAccessException ex) { Diag.Silent("HwDbCache.Catch", ex); }
        }
        // Null when no search directory has the file.
        return best;
    }

    public static bool WriteState(string file, string text)
    {
        foreach (var d in SearchDirs())
        {
            try
            {
                Directory.CreateDirectory(d);
                var f = Path.Combine(d, file);
                // The text is written to a ".tmp" file and then moved over the target with
                // overwrite. Readers therefore see either the old or the new complete file. The
                // encoding is UTF-8 without a BOM.
                File.WriteAllText(f + ".tmp", text, new UTF8Encoding(false));
                File.Move(f + ".tmp", f, true);
                // Stops at the first directory that succeeds. Other directories may keep older
                // copies; ReadState handles that by taking the newest one.
                return true;
            }
            catch (IOException ex) { Diag.Silent("HwDbCache.Catch", ex); }
            catch (UnauthorizedAccessException ex) { Diag.Silent("HwDbCache.Catch", ex); }
        }
        // False only when every search directory failed.
        return false;
    }

    private const string ConfidenceFile = "hwdb_confidence.txt";
    private static readonly object ConfLock = new();
    /// <summary>
    /// Case-insensitive name-to-confidence map. It stays null until the first DatasetConfidence
    /// call and is accessed only under ConfLock.
    /// </summary>
    private static Dictionary<string, string>? _conf;

    public static string DatasetConfidence(string name)
    {
        lock (ConfLock)
        {
            // The file is read once per process. Changes written to it later by other processes
            // are not seen here.
            if (_conf == null)
            {
                _conf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    var raw = ReadState(ConfidenceFile);
                    if (raw != null)
                        foreach (var ln in raw.Split('\n'))
                        {
                            // Lines have the form key=value. The check eq > 0 skips lines without
                            // '=' or with an empty key. For duplicate keys the last one wins, and
                            // invalid values are stored as "".
                            var eq = ln.IndexOf('=');
                            if (eq > 0) _conf[ln.Substring(0, eq).Trim()] = NormConfidence(ln.Substring(eq + 1));
                        }
                }
                catch (Exception ex) { Diag.Silent("HwDbCache.ConfRead", ex); }
            }
            // Unknown or null names give "".
            return _conf.TryGetValue(name ?? "", out var v) ? v : "";
        }
    }

    public static bool IsEstimatedDataset(string name)
        => DatasetConfidence(name) == "estimated";

    public static void SetDatasetConfidence(IEnumerable<KeyValuePair<string, string?>>? items)
    {
        if (items == null) return;
        string dump;
        lock (ConfLock)
        {
            // Forces the lazy load. This works while ConfLock is already held because C# lock is
            // re-entrant for the same thread.
            DatasetConfidence(""); // khởi tạo cache nếu chưa có
            var dirty = false;
            foreach (var kv in items)
            {
                var c = NormConfidence(kv.Value);
                // Items with an empty key or an unrecognised confidence are skipped, so this
                // method can add or change labels but never remove one.
                if (string.IsNullOrEmpty(kv.Key) || c.Length == 0) continue;
                if (!_conf!.TryGetValue(kv.Key, out var old) || old != c)
                {
                    _conf[kv.Key] = c;
                    dirty = true;
                }
            }
            // Nothing is written when every item matched what was already stored.
            if (!dirty) return;
            var sb = new StringBuilder();
            // The whole map is serialised while locked. The file write happens after the lock is
            // released.
            foreach (var kv in _conf!) sb.Append(kv.Key).Append('=').Append(kv.Value).Append('\n');
            dump = sb.ToString();
        }
        WriteState(ConfidenceFile, dump);
    }

    private static string NormConfidence(string? c)
    {
        c = (c ?? "").Trim().ToLowerInvariant();
        // Only three labels survive; anything else becomes "". For example, " Mixed\r" normalises
        // to "mixed".
        return c is "official" or "mixed" or "estimated" ? c : "";
    }

    /// <summary>
    /// Returns the directory written to, or null if every directory failed.
    /// </summary>
    public static string? Write(string name, byte[] data, string sha, int version)
    {
        foreach (var d in SearchDirs())
        {
            try
            {
                Directory.CreateDirectory(d);
                var f = Path.Combine(d, name + ".tsv.gz");
                var m = Path.Combine(d, name + ".meta");
                // Both temporary files are written before either is moved into place.
                File.WriteAllBytes(f + ".tmp", data);
                File.WriteAllText(m + ".tmp", sha + "\n" + version.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n", new UTF8Encoding(false));
                File.Move(f + ".tmp", f, true);
                // The meta file is moved last. A reader between the two moves sees new data with
                // the old hash, so TryReadVerified returns null rather than unverified bytes.
                File.Move(m + ".tmp", m, true);
                return d;
            }
            catch (IOException ex) { Diag.Silent("HwDbCache.Catch", ex); }
            catch (UnauthorizedAccessException ex) { Diag.Silent("HwDbCache.Catch", ex); }
        }
        return null;
    }

    public static (string[], List<string[]>) ParseTsvGz(byte[] gz)
    {
        // Checks the two gzip magic bytes before decompressing.
        if (gz == null || gz.Length < 2 || gz[0] != 0x1f || gz[1] != 0x8b)
            throw new InvalidDataException("Không phải tệp gzip");
        using var ms = new MemoryStream(gz);
        using var gzs = new GZipStream(ms, CompressionMode.Decompress);
        var outMs = new MemoryStream();
        var buf = new byte[81920]; int n;
        while ((n = gzs.Read(buf, 0, buf.Length)) > 0)
        {
            // Throws as soon as the next chunk would push the total past MaxUnpackedBytes.
            if (outMs.Length + n > MaxUnpackedBytes) throw new InvalidDataException("Tệp giải nén quá lớn");
            outMs.Write(buf, 0, n);
        }
        outMs.Position = 0;
        using var sr = new StreamReader(outMs, Encoding.UTF8);
        var first = sr.ReadLine();
        if (string.IsNullOrEmpty(first)) throw new InvalidDataException("Thiếu dòng tiêu đề");
        // StreamReader normally consumes a UTF-8 BOM; TrimStart also removes a U+FEFF still left
        // on the header.
        var headers = first.TrimStart('\uFEFF').Split('\t');
        var rows = new List<string[]>();
        string? l;
        // Blank lines are skipped. Row widths are not checked against the header, so callers must
        // bound-check indexes.
        while ((l = sr.ReadLine()) != null) { if (l.Length == 0) continue; rows.Add(l.Split('\t')); }
        return (headers, rows);
    }

    // ---------- CACHE THÔNG SỐ MÀN HÌNH THEO TỪNG MODEL (bền vững, mỗi lần sửa = lưu file) ----------

    public const int NegativeTtlDays = 7;
    /// <summary>
    /// Found specs effectively never expire, at about 100 years.
    /// </summary>
    public const int FoundTtlDays = 36500;
    private const string PanelCacheFile = "panel_cache.json";
    private static readonly object PanelLock = new();
    /// <summary>
    /// Loaded lazily by PanelAll and accessed only under PanelLock. Null means it will be reloaded
    /// from disk.
    /// </summary>
    private static List<PanelCacheEntry>? _panel;

    /// <summary>
    /// The EDID is hashed only when it has at least 128 bytes, the size of a base EDID block.
    /// Otherwise the hash is taken over "NOEDID|" plus the id, so the same id always yields the
    /// same fingerprint.
    /// </summary>
    public static string PanelFingerprint(byte[]? edid, string compositeId)
        => Sha256Hex(edid is { Length: >= 128 } ? edid : Encoding.UTF8.GetBytes("NOEDID|" + compositeId));

    public static PanelCacheEntry? PanelGet(string fingerprint, string compositeId, DateTime nowUtc)
    {
        lock (PanelLock)
        {
            // A match needs both keys: the fingerprint compared case-insensitively and the
            // composite id compared ordinally.
            var e = PanelAll().FirstOrDefault(x => Same(x, fingerprint, compositeId));
            // An entry counts as expired from the instant nowUtc equals ExpiresUtc.
            if (e == null || nowUtc >= e.ExpiresUtc) return null;
            return e;
        }
    }

    /// <summary>
    /// Same lookup as PanelGet but ignores expiry. It returns the live cached object, not a copy.
    /// </summary>
    public static PanelCacheEntry? PanelGetAny(string fingerprint, string compositeId)
    {
        lock (PanelLock)
            return PanelAll().FirstOrDefault(x => Same(x, fingerprint, compositeId));
    }

    public static bool PanelNeedsFetch(string fingerprint, string compositeId, DateTime nowUtc, bool forceRefresh)
        => forceRefresh || PanelGet(fingerprint, compositeId, nowUtc) == null;

    /// <summary>
    /// Mutates the caller's entry, which then becomes the cached object.
    /// </summary>
    public static void PanelPutFound(PanelCacheEntry e, DateTime nowUtc)
    {
        e.Found = true;
        e.FetchedUtc = nowUtc;
        e.ExpiresUtc = nowUtc.AddDays(FoundTtlDays);
        PanelPut(e);
    }

    public static List<PanelCacheEntry> PanelFoundEntries()
    {
        // Returns shallow copies, so callers can edit them without changing the cache.
        lock (PanelLock) return PanelAll().Where(x => x.Found).Select(x => x.MemberwiseCloneEntry()).ToList();
    }

    // ---- phiên bản bộ thông số mà máy đã thấy (để biết "có model mới", kể cả model lạ/tra không ra) ----
    private const string PanelVerFile = "panel_pv.txt";
    /// <summary>
    /// The read value is trimmed, and failures give "". Assigning null writes an empty file.
    /// </summary>
    public static string PanelSeenVersion
    {
        get { try { return (ReadState(PanelVerFile) ?? "").Trim(); } catch (Exception ex) { Diag.Silent("PanelCache.Pv", ex); return ""; } }
        set { try { WriteState(PanelVerFile, value ?? ""); } catch (Exception ex) { Diag.Silent("PanelCache.PvSave", ex); } }
    }

    /// <summary>
    /// The TTL is clamped to 1–30 days: days = 90 gives 30, days = 0 gives 1. Any existing entry
    /// for the same pair is replaced, including a found one.
    /// </summary>
    public static void PanelPutUnknown(string fingerprint, string compositeId, DateTime nowUtc, int days = NegativeTtlDays,
        string fieldsJson = "", string hint = "")
        => PanelPut(new PanelCacheEntry
        {
            Fingerprint = fingerprint ?? "", CompositeId = compositeId ?? "", Found = false,
            FetchedUtc = nowUtc, ExpiresUtc = nowUtc.AddDays(Math.Max(1, Math.Min(30, days))),
            FieldsJson = fieldsJson ?? "", Hint = hint ?? "", CheckedUtc = nowUtc,
        });

    public static List<PanelCacheEntry> PanelUnknownEntries()
    {
        lock (PanelLock) return PanelAll().Where(x => !x.Found).Select(x => x.MemberwiseCloneEntry()).ToList();
    }

    public static void PanelMarkChecked(IEnumerable<string> compositeIds, DateTime nowUtc)
    {
        // Null is treated as empty. Ids are compared ordinally, as in Same.
        var ids = new HashSet<string>(compositeIds ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
        if (ids.Count == 0) return;
        lock (PanelLock)
        {
            var changed = false;
            // Only unknown entries get CheckedUtc updated. Their expiry is left alone.
            foreach (var e in PanelAll())
                if (!e.Found && ids.Contains(e.CompositeId)) { e.CheckedUtc = nowUtc; changed = true; }
            if (changed) SavePanel();
        }
    }

    public static int PanelResolveUnknown(string compositeId, PanelCacheEntry? spec, DateTime nowUtc)
    {
        if (spec == null || !spec.Found || string.IsNullOrEmpty(compositeId)) return 0;
        List<PanelCacheEntry> pending;
        lock (PanelLock)
            pending = PanelAll().Where(x => !x.Found && string.Equals(x.CompositeId, compositeId, StringComparison.Ordinal)).ToList();
        foreach (var u in pending)
        {
            var r = spec.MemberwiseCloneEntry();
            // The spec values are copied, but each pending entry keeps its own fingerprint, id,
            // profile and hint. Unknown entries that share the id but have different fingerprints
            // each become a found entry.
            r.Fingerprint = u.Fingerprint; r.CompositeId = u.CompositeId; r.FieldsJson = u.FieldsJson; r.Hint = u.Hint;
            PanelPutFound(r, nowUtc);
        }
        // The number of unknown entries converted; 0 when none matched.
        return pending.Count;
    }
    /// <summary>
    /// Restarts the TTL from nowUtc. Unknown entries get 7 days regardless of the days value they
    /// were stored with.
    /// </summary>
    public static void PanelTouch(string fingerprint, string compositeId, DateTime nowUtc)
    {
        lock (PanelLock)
        {
            var e = PanelAll().FirstOrDefault(x => Same(x, fingerprint, compositeId));
            if (e == null) return;
            e.FetchedUtc = nowUtc;
            e.ExpiresUtc = nowUtc.AddDays(e.Found ? FoundTtlDays : NegativeTtlDays);
            SavePanel();
        }
    }

    // Xóa khỏi cache các panel không còn gắn vào máy. Trả true nếu có dấu tay hiện tại
    // chưa có trong cache (màn hình mới), để bên gọi tra lại thông số.
    public static bool PanelSyncHardware(IEnumerable<string> currentFingerprints)
    {
        // Null and empty fingerprints are dropped. Comparison is case-insensitive, matching Same.
        var cur = new HashSet<string>((currentFingerprints ?? Enumerable.Empty<string>()).Where(x => !string.IsNullOrEmpty(x)), StringComparer.OrdinalIgnoreCase);
        if (cur.Count == 0) return false; // không phán khi không có dấu tay nào
        lock (PanelLock)
        {
            var all = PanelAll();
            // Computed before the removal, against the full list: true if any current fingerprint
            // has no entry yet.
            var orphaned = cur.Any(fp => !all.Any(x => string.Equals(x.Fingerprint, fp, StringComparison.OrdinalIgnoreCase)));
            var before = all.Count;
            // Removes every entry whose fingerprint is not currently attached, whether found or
            // unknown.
            all.RemoveAll(x => !cur.Contains(x.Fingerprint));
            if (all.Count != before) SavePanel();
            return orphaned;
        }
    }

    /// <summary>
    /// The next access reloads the list from the state file.
    /// </summary>
    public static void PanelForgetMemory()
    {
        lock (PanelLock) _panel = null;
    }

    private static void PanelPut(PanelCacheEntry e)
    {
        lock (PanelLock)
        {
            var all = PanelAll();
            // Replaces any existing entry with the same fingerprint and id pair.
            all.RemoveAll(x => Same(x, e.Fingerprint, e.CompositeId));
            all.Add(e);
            // Keeps the last 32 entries. New entries are appended, so the oldest inserted are
            // dropped from the front; with 33 entries, index 0 goes.
            if (all.Count > 32) all.RemoveRange(0, all.Count - 32);
            SavePanel();
        }
    }

    private static bool Same(PanelCacheEntry x, string fp, string id)
        => string.Equals(x.Fingerprint, fp ?? "", StringComparison.OrdinalIgnoreCase)
           && string.Equals(x.CompositeId, id ?? "", StringComparison.Ordinal);

    /// <summary>
    /// The caller must hold PanelLock. The returned list is the live cache, and changes to it
    /// persist only through SavePanel.
    /// </summary>
    private static List<PanelCacheEntry> PanelAll()
    {
        if (_panel != null) return _panel;
        var list = new List<PanelCacheEntry>();
        // Any read or deserialisation failure yields an empty list, and the next save overwrites
        // the file with it.
        try { var raw = ReadState(PanelCacheFile); if (!string.IsNullOrEmpty(raw)) list = System.Text.Json.JsonSerializer.Deserialize<List<PanelCacheEntry>>(raw) ?? new List<PanelCacheEntry>(); }
        catch (Exception ex) { Diag.Silent("PanelCache.Load", ex); list = new List<PanelCacheEntry>(); }
        // Entries lacking either key are discarded, because Same could never match them.
        list.RemoveAll(x => x == null || string.IsNullOrEmpty(x.Fingerprint) || string.IsNullOrEmpty(x.CompositeId));
        _panel = list;
        return list;
    }

    private static void SavePanel()
    {
        try { WriteState(PanelCacheFile, System.Text.Json.JsonSerializer.Serialize(_panel ?? new List<PanelCacheEntry>())); }
        catch (Exception ex) { Diag.Silent("PanelCache.Save", ex); }
    }

    // Kiểu nhận {ok:true, found:true|false, retry_days:n, etag:"...", spec:{...}} → thành PanelCacheEntry.
    public static PanelCacheEntry? ParsePanelResponse(string json, string fp, string id, string etag, out int retryDays)
    {
        // Defaults to 7 days when the response gives no usable retry_days.
        retryDays = NegativeTtlDays;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json ?? "");
            var root = doc.RootElement;
            // The root must be an object with ok set to the literal true. Anything else returns
            // null.
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object
                || !root.TryGetProperty("ok", out var ok) || ok.ValueKind != System.Text.Json.JsonValueKind.True)
                return null;
            var found = root.TryGetProperty("found", out var fd) && fd.ValueKind == System.Text.Json.JsonValueKind.True;
            // Clamped to 1–30 days, like PanelPutUnknown.
            if (root.TryGetProperty("retry_days", out var rd) && rd.ValueKind == System.Text.Json.JsonValueKind.Number && rd.TryGetInt32(out var rdv))
                retryDays = Math.Max(1, Math.Min(30, rdv));
            var e = new PanelCacheEntry { Fingerprint = fp ?? "", CompositeId = id ?? "", Found = found, Etag = etag ?? "" };
            // A not-found entry carries no spec; the caller picks its TTL from retryDays.
            if (!found) return e;
            // found:true without a spec object is rejected as a bad response.
            if (!root.TryGetProperty("spec", out var sp) || sp.ValueKind != System.Text.Json.JsonValueKind.Object) return null;
            // FillSpec may reset Found to false when the spec has no usable field.
            FillSpec(e, sp);
            // The etag parameter is preferred. The body's etag is used only when the parameter is
            // empty.
            if (e.Etag.Length == 0 && root.TryGetProperty("etag", out var et2) && et2.ValueKind == System.Text.Json.JsonValueKind.String)
                e.Etag = et2.GetString() ?? "";
            return e;
        }
        catch (System.Text.Json.JsonException)
        {
            // Malformed JSON, including an empty string, gives null.
            return null;
        }
    }

    public static List<KeyValuePair<string, PanelCacheEntry>>? ParsePanelCheckResponse(string json, out string panelVersion)
    {
        panelVersion = "";
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json ?? "");
            var root = doc.RootElement;
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object
                || !root.TryGetProperty("ok", out var ok) || ok.ValueKind != System.Text.Json.JsonValueKind.True)
                return null;
            if (root.TryGetProperty("pv", out var pv) && pv.ValueKind == System.Text.Json.JsonValueKind.String)
                panelVersion = pv.GetString() ?? "";

            var found = new List<KeyValuePair<string, PanelCacheEntry>>();
            // A missing found array gives an empty list, not null, so a valid response with no
            // results is distinct from a bad one.
            if (!root.TryGetProperty("found", out var arr) || arr.ValueKind != System.Text.Json.JsonValueKind.Array)
                return found;
            foreach (var item in arr.EnumerateArray())
            {
                if (item.ValueKind != System.Text.Json.JsonValueKind.Object) continue;
                // The id is trimmed and capped at 400 characters. Items with an empty id are
                // skipped.
                var id = Str(item, "id", 400);
                if (id.Length == 0) continue;
                if (!item.TryGetProperty("spec", out var sp) || sp.ValueKind != System.Text.Json.JsonValueKind.Object) continue;
                var e = new PanelCacheEntry { CompositeId = id, Found = true };
                FillSpec(e, sp);
                // Items whose spec has no usable fields are dropped.
                if (e.Found)
                    found.Add(new KeyValuePair<string, PanelCacheEntry>(id, e));
            }
            return found;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    private static void FillSpec(PanelCacheEntry e, System.Text.Json.JsonElement s)
    {
        // Numbers outside the given range become null. For example, nits 20 is below 50, so Nits
        // is null.
        e.Nits = Int(s, "nits", 50, 10000);
        e.RefreshHz = Int(s, "refresh_hz", 24, 1000);
        e.PanelType = Str(s, "panel_type", 50);
        e.Contrast = Str(s, "contrast", 50);
        e.Gamut = Str(s, "gamut", 100);
        e.SourceUrl = Str(s, "source_url", 500);
        e.Note = Str(s, "note", 255);
        e.Verified = IsVerifiedSpec(s);
        // A spec with only SourceUrl or Note is treated as not found.
        if (e.Nits == null && e.RefreshHz == null && e.PanelType.Length == 0 && e.Contrast.Length == 0 && e.Gamut.Length == 0)
            e.Found = false;
    }

    public static bool IsVerifiedSpec(System.Text.Json.JsonElement s)
    {
        if (s.ValueKind != System.Text.Json.JsonValueKind.Object) return false;
        if (!s.TryGetProperty("verified", out var v) || v.ValueKind != System.Text.Json.JsonValueKind.True) return false;
        var source = Str(s, "source", 40).ToLowerInvariant();
        var confidence = Str(s, "confidence", 40).ToLowerInvariant();
        // Missing source or confidence fields are accepted; if present, they must equal the
        // expected value after lowercasing.
        if (source.Length > 0 && source != "datasheet_verified") return false;
        if (confidence.Length > 0 && confidence != "verified") return false;
        return true;
    }

    /// <summary>
    /// Non-integers such as 59.94 fail TryGetInt32 and yield null.
    /// </summary>
    private static int? Int(System.Text.Json.JsonElement o, string n, int min, int max)
        => o.TryGetProperty(n, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.Number
           && v.TryGetInt32(out var x) && x >= min && x <= max ? x : (int?)null;

    private static string Str(System.Text.Json.JsonElement o, string n, int max)
    {
        var s = o.TryGetProperty(n, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String
            ? (v.GetString() ?? "").Trim() : "";
        // The value is trimmed first, then truncated to max characters.
        return s.Length > max ? s.Substring(0, max) : s;
    }

    /// <summary>
    /// Shows the expiry day and month in local time, or "" for null.
    /// </summary>
    public static string PanelRetryText(PanelCacheEntry? e)
        => e == null ? "" : e.ExpiresUtc.ToLocalTime().ToString("dd/MM", System.Globalization.CultureInfo.InvariantCulture);
}
