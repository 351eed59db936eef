using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using SysInfoWpf.Services.Profiles;

namespace SysInfoWpf.Services.Prefs;

/// <summary>
/// Profiles as synced OBJECTS in the profiles.* namespace: one profile = one object.
/// </summary>
public static class ProfileSync
{
    public const string Family = "profiles.";

    /// <summary>The largest profile value this device publishes.</summary>
    private const int MaxBytes = 32 * 1024;

    /// <summary>NEW profiles stop at this many synced objects per account.</summary>
    public const int MaxProfiles = 20;

    /// <summary>Longest slug kept without a hash suffix.</summary>
    private const int MaxSlug = 55;

    /// <summary>Per-key device-local state: {"h":…} = hash of the last copy published or received;
    /// {"local":…} = the reason this profile stays on this PC only.</summary>
    public const string StateKey = "newpc.profile_sync_state";

    /// <summary>Windows-reserved device names a profile file must not take.</summary>
    private static readonly Regex Reserved = new("^(con|prn|aux|nul|com[0-9]|lpt[0-9])$",
        RegexOptions.CultureInvariant);

    public enum Status { Local, Synced, Pending }

    /// <summary>The synced key for a profile name. Any name the slug does not represent
    /// faithfully gets a hash of the original.</summary>
    public static string KeyFor(string name) => Family + Slug(name, forceHash: false);

    private static string Slug(string name, bool forceHash)
    {
        string lower = (name ?? "").Normalize(NormalizationForm.FormC).Trim().ToLowerInvariant();
        var sb = new StringBuilder();
        // Latin letters with marks (NFD + mark strip), đ/Đ, digits; every other run of
        // characters folds to a single "_".
        foreach (char c in lower.Normalize(NormalizationForm.FormD))
        {
            if (char.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            // đ has no decomposition under FormD, so it is mapped by hand. Đ was already
            // lower-cased above.
            char b = c == '\u0111' /*đ*/ ? 'd' : c;
            bool word = b is >= 'a' and <= 'z' || (b is >= '0' and <= '9');
            if (word) sb.Append(b);
            else if (sb.Length > 0 && sb[^1] != '_') sb.Append('_');
        }
        string slug = sb.ToString().Trim('_');
        // Slugs are ASCII [a-z0-9_] and start with a letter; everything else takes the hash.
        if (slug.Length == 0 || slug[0] is < 'a' or > 'z') slug = slug.Length == 0 ? "p" : "p_" + slug;

        // Keys are built from the trimmed, lower-cased name, so "Work" and " work " share the key
        // "work". A slug is used bare only when it equals that text: "my profile" slugs to
        // "my_profile", differs, and gets the hash.
        if (!forceHash && slug == lower && slug.Length <= MaxSlug) return slug;
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(lower))).Substring(0, 10).ToLowerInvariant();
        // 44 + "_" + 10 hex chars = 55 = MaxSlug, so a hashed slug is never longer than an
        // unhashed one.
        if (slug.Length > 44) slug = slug.Substring(0, 44).TrimEnd('_');
        return slug + "_" + hash;
    }

    /// <summary>The leaf FILE name for a profile name: the readable slug, except the
    /// Windows-reserved stems, which take the hashed form.</summary>
    public static string FileNameFor(string name)
    {
        string slug = Slug(name, forceHash: false);
        // The regex is anchored, so only an exact reserved stem is hashed. "con" becomes
        // "con_<hash>.json", while "con_x" stays as it is.
        return (Reserved.IsMatch(slug) ? Slug(name, forceHash: true) : slug) + ".json";
    }

    /// <summary>Re-derive every existing profile file's leaf name with <see cref="FileNameFor"/>,
    /// moving files that do not carry it.</summary>
    public static int MigrateFileNames(string dir)
    {
        int n = 0;
        if (!Directory.Exists(dir)) return 0;
        foreach (string old in Directory.GetFiles(dir, "*.json"))
        {
            try
            {
                if (new FileInfo(old).Length > 2_097_152) continue; // same 2 MB gate as the importer
                var p = ProfileFormat.Parse(File.ReadAllText(old)).Profile;
                if (p is null) continue;
                string want = FileNameFor(p.Name);
                string file = Path.GetFileName(old);
                // A file whose name starts with the wanted stem stays put, so "work (2).json" is
                // kept for "work". Any name with a non-ASCII character is always moved.
                if (file.StartsWith(Path.GetFileNameWithoutExtension(want), StringComparison.OrdinalIgnoreCase)
                    && file.All(ch => ch < 128)) continue; // already the wanted form (or a numbered sibling)
                // FreePath only returns paths that do not exist yet, so the move never replaces
                // another profile.
                File.Move(old, FreePath(dir, p.Name));
                n++;
            }
            catch (Exception ex) { Diag.Silent("ProfileSync.migrate", ex); }
        }
        return n;
    }

    /// <summary>Per-profile sync status as the Profiles page shows it.
    /// Synced means confirmed: present, has a server rev, not awaiting a push.</summary>
    public static Status StatusOf(UserPrefs prefs, string name)
    {
        string key = KeyFor(name);
        var snap = prefs.Snapshot();
        // The local-only mark wins over any server object of the same name.
        if (snap.Account.Length == 0 || !prefs.Get("sync.enabled", true) || Str(LoadState(prefs), key, "local") is not null)
            return Status.Local;
        // A tombstoned or blocked object reads as Local. Pending covers both unpushed edits and
        // objects that have no server rev yet.
        if (!snap.Items.TryGetValue(key, out var it) || it.V is null || it.Blocked) return Status.Local;
        return !it.Dirty && it.Rev != 0 ? Status.Synced : Status.Pending;
    }

    /// <summary>The profile as codec output, creator stripped, so the same profile gives the
    /// same node on every device.</summary>
    private static JsonObject Node(Profile p)
    {
        var node = JsonNode.Parse(ProfileFormat.Serialize(p)).AsObject();
        // "creator" differs per device, so it is removed before hashing or publishing. Otherwise
        // the same profile would hash differently on each PC.
        node.Remove("creator");
        return node;
    }

    /// <summary>
    /// The hash keeps the upper-case hex of its first 16 chars. The stored "h" is only ever
    /// compared with this same function's output.
    /// </summary>
    private static string Hash(Profile p) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Node(p).ToJsonString()))).Substring(0, 16);

    /// <summary>The exact object the UI would rebuild after a sync round trip.</summary>
    private static Profile Normalized(Profile p) => ProfileFormat.Parse(ProfileFormat.Serialize(p)).Profile ?? p;

    // ----------------------------------------------------------- reconciliation

    private static JsonObject LoadState(UserPrefs prefs) =>
        prefs.Get<JsonObject>(StateKey, null) ?? new JsonObject();

    private static void SaveState(UserPrefs prefs, JsonObject st)
    {
        // An empty state is stored as null rather than {}. A failed write is only logged.
        if (!prefs.Set(StateKey, st.Count == 0 ? null : st)) Diag.Silent("ProfileSync.state", null);
    }

    private static string? Str(JsonObject st, string key, string field) =>
        st[key] is JsonObject e && e[field] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>Why a profile is not in the account object set, as (Vietnamese, English), or null
    /// when it is publishable. Powers the Profiles page's local-only tooltip.</summary>
    public static (string Zh, string En)? LocalOnly(UserPrefs prefs, string name)
    {
        switch (Str(LoadState(prefs), KeyFor(name), "local"))
        {
            case null: return null;
            case "cap": return ($"tài khoản đã đủ {MaxProfiles} hồ sơ", $"the account already has {MaxProfiles} profiles");
            case "size": return ($"vượt trần {MaxBytes / 1024} KB", $"over the {MaxBytes / 1024} KB limit");
            default: return ("có đường dẫn hoặc dữ liệu không hợp lệ", "contains a path or invalid data");
        }
    }

    /// <summary>Stage this device's current copy for push. Returns a toast when the profile is
    /// kept off the account; the reason is recorded in the sync state.</summary>
    public static (string Zh, string En)? Publish(UserPrefs prefs, Profile p)
    {
        var st = LoadState(prefs);
        var result = Publish(prefs, p, st);
        SaveState(prefs, st);
        return result;
    }

    private static (string Zh, string En)? Publish(UserPrefs prefs, Profile p, JsonObject st)
    {
        // Normalizing first makes this hash match the one Reconcile computes from the file parsed
        // back from disk.
        p = Normalized(p);
        string key = KeyFor(p.Name), name = p.Name;
        var node = Node(p);
        // This key is excluded and tombstones are not counted. Re-saving an existing profile at
        // the cap still works, but with 20 other live profiles a new one is blocked.
        int count = prefs.Snapshot().Items.Count(kv => kv.Key.StartsWith(Family, StringComparison.Ordinal)
            && kv.Key != key && kv.Value.V is not null);
        string? block = count >= MaxProfiles ? "cap" : null;
        int bytes = Encoding.UTF8.GetByteCount(node.ToJsonString());
        if (block is null && bytes > MaxBytes) block = "size";
        // The checks run in order: cap, then size, then the write. A blocked profile never has its
        // value set, and a refused Set is reported as "path".
        if (block is null && !prefs.Set(key, node)) block = "path";
        if (block is null)
        {
            // The recorded hash is what lets a later remote delete prove the local file is
            // unedited.
            st[key] = new JsonObject { ["h"] = Hash(p) };
            return null;
        }
        st[key] = new JsonObject { ["local"] = block };
        return block switch
        {
            "cap" => (
                $"Hồ sơ \"{name}\" chỉ lưu trên máy này: tài khoản đã có đủ {MaxProfiles} hồ sơ. Xoá bớt hồ sơ cũ rồi lưu lại.",
                $"Profile \"{name}\" is saved on this PC only: the account already has {MaxProfiles} profiles. Delete an old profile, then save again."),
            "size" => (
                $"Hồ sơ \"{name}\" chỉ lưu trên máy này: nặng {(bytes + 1023) / 1024} KB, vượt trần {MaxBytes / 1024} KB.",
                $"Profile \"{name}\" is saved on this PC only: it is {(bytes + 1023) / 1024} KB, over the {MaxBytes / 1024} KB limit."),
            _ => ($"Hồ sơ \"{name}\" chỉ lưu trên máy này: có đường dẫn hoặc dữ liệu không hợp lệ.",
                $"Profile \"{name}\" is saved on this PC only: it contains a path or invalid data."),
        };
    }

    /// <summary>Local profile deleted: reset its synced value and drop its state entry.</summary>
    public static void Unpublish(UserPrefs prefs, string name)
    {
        string key = KeyFor(name);
        prefs.Reset(key);
        var st = LoadState(prefs);
        // The state is only rewritten when an entry was actually removed.
        if (st.Remove(key)) SaveState(prefs, st); // block marker scoped to the deleted name
    }

    /// <summary>Apply server profile items to the local directory and publish the remaining local
    /// profiles, updating each item's known hash. Returns the toasts for profiles kept local.
    ///
    /// A remote tombstone removes the local copy only when the local file still carries the hash
    /// last published or received for that key.</summary>
    public static List<(string Zh, string En)> Reconcile(UserPrefs prefs, string dir, Action<string> delete)
    {
        var toasts = new List<(string, string)>();
        var st = LoadState(prefs);
        var all = prefs.Snapshot().Items;

        // One pass over the directory (sorted, so for duplicate keys the first file wins).
        var local = new Dictionary<string, (string Path, Profile P)>(StringComparer.Ordinal);
        if (Directory.Exists(dir))
            foreach (string f in Directory.GetFiles(dir, "*.json").OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    if (new FileInfo(f).Length > 2_097_152) continue; // same 2 MB gate as the importer
                    var p = ProfileFormat.Parse(File.ReadAllText(f)).Profile;
                    // TryAdd keeps only the first file per key. Later duplicates are neither
                    // published nor deleted.
                    if (p is not null) local.TryAdd(KeyFor(p.Name), (f, p));
                }
                catch (Exception ex) { Diag.Silent("ProfileSync.read", ex); }
            }
        // Every local profile starts as a publish candidate. Server objects applied below take
        // their key out.
        var pending = local.ToDictionary(kv => kv.Key, kv => kv.Value.P, StringComparer.Ordinal);

        // 1) Apply server objects, except over a local copy marked local-only.
        var present = new HashSet<string>(local.Keys, StringComparer.Ordinal);
        foreach (var (key, it) in all.Where(kv => kv.Key.StartsWith(Family, StringComparison.Ordinal)).ToList())
        {
            bool has = local.TryGetValue(key, out var lo);
            // A local copy marked local-only ignores the server object entirely and stays pending,
            // so it is re-checked against the cap and size below.
            if (!has || Str(st, key, "local") is null)
            {
                try
                {
                    if (it.V is null)
                    {
                        // A remote delete: remove only a local copy still carrying the known hash.
                        if (has && Str(st, key, "h") == Hash(lo.P))
                        {
                            delete(lo.Path);
                            pending.Remove(key);
                            present.Remove(key);
                        }
                        // An edited copy (hash mismatch) is kept and stays pending, so publishing
                        // it brings the object back.
                        continue;
                    }
                    // The key is removed before parsing, so an unreadable server value also keeps
                    // the local copy from being published.
                    pending.Remove(key);
                    var sp = ProfileFormat.Parse(it.V.ToJsonString()).Profile;
                    if (sp is null) continue;
                    string sh = Hash(sp);
                    if (!has || Hash(lo.P) != sh)
                    {
                        // A file is written only when its content differs. A profile new to this
                        // PC gets a fresh path and never overwrites a file.
                        Write(sp, has ? lo.Path : FreePath(dir, sp.Name));
                    }
                    st[key] = new JsonObject { ["h"] = sh };
                    present.Add(key);
                }
                catch (Exception ex) { Diag.Silent("ProfileSync.apply " + key, ex); }
            }
        }

        // 2) Publish the local profiles not taken from the server above.
        foreach (var p in pending.Values)
        {
            try
            {
                if (Publish(prefs, p, st) is { } toast) toasts.Add(toast);
            }
            catch (Exception ex) { Diag.Silent("ProfileSync.publish", ex); }
        }

        // 3) Drop state for keys that are neither local nor applied from the server.
        foreach (string k in st.Select(x => x.Key).Where(k => !present.Contains(k)).ToList()) st.Remove(k);
        SaveState(prefs, st);
        return toasts;
    }

    /// <summary>New file for a profile that arrived from the server: base.json, then
    /// base (2).json, … — nothing is overwritten.</summary>
    private static string FreePath(string dir, string name)
    {
        string file = FileNameFor(name); // reserved stems already slug-or-hash
        string stem = Path.GetFileNameWithoutExtension(file);
        string path = Path.Combine(dir, file);
        // For example work.json, then "work (2).json", then "work (3).json".
        for (int i = 2; File.Exists(path); i++) path = Path.Combine(dir, $"{stem} ({i}).json");
        return path;
    }

    /// <summary>Temp-file + move so a reader never sees a half-written profile; File.Move
    /// overwrites in place.</summary>
    private static void Write(Profile p, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The temp file sits next to the target, so the move stays on one volume.
        string tmp = path + ".tmp";
        File.WriteAllText(tmp, ProfileFormat.Serialize(p));
        File.Move(tmp, path, overwrite: true);
    }
}
