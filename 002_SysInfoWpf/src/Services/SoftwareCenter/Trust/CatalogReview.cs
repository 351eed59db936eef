/*
 * Reads the "hidden" entries of an unverified availability envelope into review items keyed by
 * winget id or slug plus version, and keeps a dictionary of pending-removal records that build up
 * tried sources, evidence and a status history. AvailabilityItems produces the items, and Find
 * locates an item's package and version nodes in the catalog JSON. Upsert then creates or updates
 * the item's record, using Union and SetStatus so that a repeated run only appends new data.
 * LoadRecords must succeed before any record is touched, because a corrupt records file throws
 * instead of being replaced. The class keeps only constants and regexes; all working state lives
 * in the Input, Output and dictionaries that are passed in.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services.SoftwareCenter.Trust;

/// <summary>
/// Phan loai availability.json thanh 5 nhom va giu ban ghi pending removal cho
/// cong cu phat hanh dung sau (KHONG tu ky, KHONG sua kho khoa). Logic la static.
/// </summary>
public static class CatalogReview
{
    /// <summary>
    /// Caps how many "hidden" entries AvailabilityItems reads, through Take.
    /// </summary>
    public const int MaxItems = 20000;

    /// <summary>
    /// L returns only its first argument, so these labels and every warning built with L hold the
    /// Vietnamese text.
    /// </summary>
    public static readonly string GSameFile = L("Đổi URL cùng file", "Same-file URL change");
    public static readonly string GNewArtifact = L("Đổi hash/bản", "Hash / version change");
    public static readonly string GHidden = L("Tạm ẩn chờ duyệt", "Temporarily hidden, pending review");
    public static readonly string GRemove = L("Xóa khỏi catalog", "Remove from catalog");
    public static readonly string GRestore = L("Khôi phục", "Restore");
    /// <summary>
    /// This order becomes the key order of Output.Diff.
    /// </summary>
    public static readonly string[] Groups = { GSameFile, GNewArtifact, GHidden, GRemove, GRestore };
    public static readonly string[] Kinds =
        { "same_artifact", "new_artifact", "needs_review", "retire_candidate", "healthy", "transient", "suspect" };

    /// <summary>
    /// Matches exactly 64 lowercase hex characters; callers lowercase the hash first, so uppercase
    /// input still passes.
    /// </summary>
    private static readonly Regex HexRe = new("^[0-9a-f]{64}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Group 1 keeps scheme, host and path up to the first whitespace, '?' or '#', and the rest of
    /// that token is matched for removal; a URL ending in "?token=abc" becomes the same URL ending
    /// in "?[query removed]".
    /// </summary>
    private static readonly Regex QueryRe = new(@"(https?://[^\s?#]+)[?#]\S*", RegexOptions.CultureInvariant);

    private static string L(string vi, string en) => vi;

    public sealed class Input
    {
        public string AvailabilityJson;
        public string ProposalsJson = "";
        public string CatalogEnvelope = "";
        public string RemovedPendingJson;
        public HashSet<string> VerifiedSha256 = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> Remove = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> Restore = new(StringComparer.OrdinalIgnoreCase);
        public long Now;
    }

    public sealed class Output
    {
        public long CatalogRevision;
        public long BaseRevision;
        /// <summary>
        /// Starts with one empty list for each group label.
        /// </summary>
        public Dictionary<string, List<string>> Diff = Groups.ToDictionary(g => g, _ => new List<string>());
        public List<string> NeedsReprobe = new();
        public int Transient, Healthy;
        public List<string> Warnings = new();
        public string Error = "";
        public string RemovedPendingJson = "";
        public string DraftSourceJson = "";
        public int DraftChanges;
    }

    private sealed class Item
    {
        public string Key = "";
        public string Kind = "";
        public string WingetId = "";
        public string Slug = "";
        public string Version = "";
        public string ShaOld = "";
        public string UrlNew = "";
        public string ShaNew = "";
        public string Note = "";
        public List<string> Evidence = new();
    }

    /// <summary>
    /// A winget id wins over the slug; the prefix and id or slug are lowercased but the version is
    /// not, e.g. ("Foo.Bar", "x", "1.2") gives "w:foo.bar|1.2" and ("", "x", "1.2") gives
    /// "s:x|1.2".
    /// </summary>
    public static string KeyOf(string wingetId, string slug, string version)
        => ((wingetId ?? "").Length > 0 ? "w:" + wingetId : "s:" + slug).ToLowerInvariant() + "|" + version;

    /// <summary>Bo query/token cua URL, bo ky tu dieu khien va cat do dai toi da.</summary>
    public static string Clean(string s, int max = 300)
    {
        // A null input is treated as an empty string.
        s = QueryRe.Replace(s ?? "", "$1?[query removed]");
        // Removes every character below space, including tab and newline, and also DEL.
        s = new string(s.Where(c => c >= ' ' && c != 127).ToArray()).Trim();
        // The ellipsis comes after the cut, so a shortened result is max+1 characters long.
        return s.Length > max ? s[..max] + "…" : s;
    }

    /// <summary>
    /// Returns the first package/version pair that passes every filter, or (null, null). strictSha
    /// refuses items that have no old hash.
    /// </summary>
    private static (JsonObject pkg, JsonObject ver) Find(JsonArray packages, Item it, bool strictSha)
    {
        if (strictSha && it.ShaOld.Length == 0) return (null, null);
        foreach (var p in packages.OfType<JsonObject>())
        {
            var pe = ToEl(p);
            // Slug comparison is ordinal and exact. When the item has no slug, the winget id is
            // compared case-insensitively instead, and the version-level id falls back to the
            // package-level one.
            if (it.Slug.Length > 0 && SignedBlob.Str(pe, "slug") != it.Slug) continue;
            if (p["versions"] is not JsonArray vs) continue;
            foreach (var v in vs.OfType<JsonObject>())
            {
                var ve = ToEl(v);
                var wid = SignedBlob.Str(ve, "winget_id");
                if (wid.Length == 0) wid = SignedBlob.Str(pe, "winget_id");
                if (it.Slug.Length == 0 && !string.Equals(wid, it.WingetId, StringComparison.OrdinalIgnoreCase)) continue;
                if (!string.Equals(SignedBlob.Str(ve, "version"), it.Version, StringComparison.OrdinalIgnoreCase)) continue;
                // The old hash is checked only when the item carries one, so a hash-less item
                // matches on id and version alone.
                if (it.ShaOld.Length > 0 && SignedBlob.Str(ve, "sha256").ToLowerInvariant() != it.ShaOld) continue;
                return (p, v);
            }
        }
        return (null, null);
    }

    /// <summary>
    /// Serializes the node and parses it again; Clone is needed because the document is disposed
    /// when the method returns.
    /// </summary>
    private static JsonElement ToEl(JsonNode n)
    {
        using var d = JsonDocument.Parse(n.ToJsonString());
        return d.RootElement.Clone();
    }

    private static void SwapUrl(JsonObject ver, string url, Output o)
    {
        // The url is written before it is parsed, so a malformed or relative url throws from new
        // Uri after the node has already changed.
        ver["url"] = url;
        var uri = new Uri(url);
        var host = uri.Host.ToLowerInvariant();
        // A missing or non-array allowed_hosts is left alone; only an existing array gets the new
        // host appended, and that comes with a warning.
        if (ver["allowed_hosts"] is JsonArray hs &&
            !hs.Any(h => string.Equals((string)h, host, StringComparison.OrdinalIgnoreCase)))
        {
            hs.Add(host);
            o.Warnings.Add(L("draft thêm host " + host + " vào allowed_hosts — người duyệt kiểm đây là host chính chủ",
                             "draft adds host " + host + " to allowed_hosts — reviewer must confirm it is the official host"));
        }
    }

    // ----- availability.json -----

    private static IEnumerable<(Item, string)> AvailabilityItems(string text, long rev, List<string> warnings)
    {
        var list = new List<(Item, string)>();
        // Blank text gives an empty list and no warning.
        if (string.IsNullOrWhiteSpace(text)) return list;
        try
        {
            // A null decode is turned into a FormatException so that it reaches the catch below
            // like a parse error.
            using var doc = CatalogPublishLogic.DecodeUnverified(text) ?? throw new FormatException("availability envelope");
            var r = doc.RootElement;
            // A revision mismatch only adds a warning; the entries are still read.
            if (SignedBlob.Num(r, "catalog_revision") is long cr && cr != rev)
                warnings.Add(L($"availability.json cho revision {cr}, catalog hiện tại {rev} — máy khách sẽ không áp bản này",
                               $"availability.json is for revision {cr}, current catalog {rev} — clients will not apply it"));
            if (r.TryGetProperty("hidden", out var hid) && hid.ValueKind == JsonValueKind.Array)
                foreach (var v in hid.EnumerateArray().Take(MaxItems))
                {
                    var it = new Item
                    {
                        WingetId = Clean(SignedBlob.Str(v, "winget_id"), 128),
                        Slug = Clean(SignedBlob.Str(v, "slug"), 64),
                        Version = Clean(SignedBlob.Str(v, "version"), 64),
                        ShaOld = SignedBlob.Str(v, "sha256").ToLowerInvariant(),
                        Note = Clean(SignedBlob.Str(v, "note"), 300),
                    };
                    // Entries are skipped when they have neither an id nor a slug, have no
                    // version, or carry a hash that is not 64 hex characters. The hash itself is
                    // not passed through Clean.
                    if (it.WingetId.Length == 0 && it.Slug.Length == 0) continue;
                    if (it.Version.Length == 0) continue;
                    if (it.ShaOld.Length > 0 && !HexRe.IsMatch(it.ShaOld)) continue;
                    it.Key = KeyOf(it.WingetId, it.Slug, it.Version);
                    // Pairs the item with its reason, which is cleaned down to 64 characters.
                    list.Add((it, Clean(SignedBlob.Str(v, "reason"), 64)));
                }
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            // file hong: bo qua, chi canh bao
            warnings.Add(L("availability.json không đọc được — bỏ qua", "availability.json unreadable — skipped"));
        }
        // Entries added before a caught exception stay in the returned list.
        return list;
    }

    // ----- catalog-removed-pending.json -----

    private static Dictionary<string, JsonObject> LoadRecords(string json, List<string> warnings)
    {
        // Records are keyed case-insensitively by "key". Entries without a key are dropped, and
        // when a key repeats the later record wins. DeepClone detaches each record from the parsed
        // tree.
        var rec = new Dictionary<string, JsonObject>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(json)) return rec;
        try
        {
            // A root without an "items" array yields an empty dictionary and no error.
            if (JsonNode.Parse(json)?["items"] is JsonArray arr)
                foreach (var n in arr.OfType<JsonObject>())
                {
                    var k = Str(n, "key");
                    // Records must be detached before they go into the dictionary, because a node
                    // that still has a parent cannot be attached elsewhere.
                    if (k.Length > 0) rec[k] = (JsonObject)n.DeepClone();
                }
        }
        catch (JsonException)
        {
            // khong ghi de file hong
            throw new InvalidOperationException(L("catalog-removed-pending.json hỏng — không ghi đè (sửa hoặc khôi phục bản sao trước)",
                                                  "catalog-removed-pending.json is corrupt — not overwriting (fix it or restore a copy first)"));
        }
        return rec;
    }

    /// <summary>
    /// A new record starts as "pending" and snapshots the original version node and package. An
    /// existing "restored" record returns to "pending", while any other existing status is left as
    /// it is. Source URLs, evidence and the note are then merged in.
    /// </summary>
    private static void Upsert(Dictionary<string, JsonObject> records, Item it, JsonObject pkg, JsonObject ver,
                               string reason, string now, long rev, Output o)
    {
        if (!records.TryGetValue(it.Key, out var r))
        {
            // pe stays default when pkg is null, and every read of pe is guarded by a null check
            // on pkg.
            var pe = pkg is null ? default : ToEl(pkg);
            var po = pkg?.DeepClone() as JsonObject;
            // The package copy drops "versions", so only package metadata is stored; the matched
            // version is kept separately under "original".
            po?.Remove("versions");
            r = new JsonObject
            {
                ["key"] = it.Key, ["winget_id"] = it.WingetId,
                ["slug"] = pkg is null ? it.Slug : SignedBlob.Str(pe, "slug"),
                ["name"] = pkg is null ? "" : Clean(SignedBlob.Str(pe, "name_en").Length > 0 ? SignedBlob.Str(pe, "name_en") : SignedBlob.Str(pe, "name_vi"), 120),
                ["scope"] = "variant",
                ["version"] = it.Version,
                ["arch"] = ver is null ? "" : SignedBlob.Str(ToEl(ver), "arch"),
                ["sha256"] = ver is null ? it.ShaOld : SignedBlob.Str(ToEl(ver), "sha256").ToLowerInvariant(),
                ["first_seen"] = now, ["updated_at"] = now,
                ["sources_tried"] = new JsonArray(), ["evidence"] = new JsonArray(),
                ["reason"] = reason, ["note"] = it.Note, ["status"] = "pending", ["revision"] = rev,
                ["original"] = ver?.DeepClone(), ["original_package"] = po,
                ["history"] = new JsonArray($"{now} pending ({reason}) rev {rev}"),
            };
            records[it.Key] = r;
        }
        else if (Status(r) == "restored")
        {
            SetStatus(r, "pending", now, rev, L("bot: mất nguồn lại (" + reason + ")", "bot: source lost again (" + reason + ")"));
        }

        bool ch = false;
        var fresh = new List<string>();
        if (ver is not null)
        {
            // Collects the matched version's url, its fallback urls and any new url, all cleaned
            // so that query strings are not stored.
            fresh.Add(Clean((string)ver["url"], 300));
            if (ver["fallbacks"] is JsonArray fb) fresh.AddRange(fb.OfType<JsonObject>().Select(f => Clean((string)f["url"], 300)));
        }
        if (it.UrlNew.Length > 0) fresh.Add(Clean(it.UrlNew, 300));
        ch |= Union(Arr(r, "sources_tried"), fresh);
        ch |= Union(Arr(r, "evidence"), it.Evidence);
        if (it.Note.Length > 0 && Str(r, "note") != it.Note) { r["note"] = it.Note; ch = true; }
        // updated_at moves only when something was actually added or changed, so a rerun with the
        // same data leaves an existing record untouched.
        if (ch) r["updated_at"] = now;
    }

    /// <summary>
    /// Appends each non-empty string that is not already present (ordinal compare) and returns
    /// whether anything was added. Repeats within add are skipped too, because arr is checked after
    /// every append.
    /// </summary>
    private static bool Union(JsonArray arr, IEnumerable<string> add)
    {
        bool ch = false;
        foreach (var s in add.Where(s => !string.IsNullOrEmpty(s)))
            if (!arr.Any(x => (string)x == s)) { arr.Add(s); ch = true; }
        return ch;
    }

    private static void SetStatus(JsonObject rec, string status, string now, long rev, string why)
    {
        // An unchanged status is a no-op, so repeated calls do not add history lines.
        if (Status(rec) == status) return;
        rec["status"] = status;
        rec["revision"] = rev;
        rec["updated_at"] = now;
        // Recreates history when it is missing or not an array.
        if (rec["history"] is not JsonArray hs) rec["history"] = hs = new JsonArray();
        hs.Add($"{now} {status} rev {rev}: {why}");
    }

    /// <summary>
    /// A missing or non-array value is replaced by a new empty array stored in the record.
    /// </summary>
    private static JsonArray Arr(JsonObject r, string k)
        => r[k] as JsonArray ?? (JsonArray)(r[k] = new JsonArray());
    private static string Status(JsonObject r) => Str(r, "status");
    /// <summary>
    /// Missing, null or non-string values read as "".
    /// </summary>
    private static string Str(JsonObject r, string k) => r[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
}
