using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace SysInfoWpf.Services.BrowserExt;

/// <summary>One extension observed in a browser's on-disk profiles, the raw material for the Extensions hub.</summary>
public sealed class InstalledBrowserExtension
{
    public BrowserKind Browser;
    public string Id = "";          // lowercase 32-char id
    public string Name = "";        // display name; the id when no name resolves
    public string Version = "";     // manifest version of the newest version directory (folder name as fallback)
    public string IconPath = "";    // newest version's icon that resolves inside its folder, "" if none

    /// <summary>Profile folder names (never display names) that contain this id with a readable version directory.</summary>
    public List<string> Profiles = new();
}

/// <summary>Reads the Extensions/ folder that Chrome and Edge keep under every profile directory.</summary>
public static class BrowserProfileScan
{
    /// <summary>
    /// This caps manifest.json and messages.json. A larger file reads as missing.
    /// </summary>
    private const long MaxJsonBytes = 1024 * 1024;
    private const string MessagesFile = "messages.json";

    // Tolerant loading keeps one stray comment or trailing comma from hiding an extension.
    private static readonly JsonDocumentOptions JsonOpt = new()
    {
        AllowTrailingCommas = true,
        CommentHandling = JsonCommentHandling.Skip,
        MaxDepth = 32,
    };

    /// <summary>Browser User Data directory; "" when LOCALAPPDATA is unreadable.</summary>
    public static string UserDataDir(BrowserKind b, string localAppData)
        => string.IsNullOrEmpty(localAppData)
           ? ""
           : System.IO.Path.Combine(localAppData, b == BrowserKind.Edge ? @"Microsoft\Edge\User Data" : @"Google\Chrome\User Data");

    /// <summary>Profile subfolders of a User Data directory, "Default" first. Only folders carrying a Preferences
    /// file count; System Profile and Guest Profile are skipped.</summary>
    public static List<string> Profiles(string userDataDir)
    {
        var list = new List<string>();
        try
        {
            if (string.IsNullOrEmpty(userDataDir) || !Directory.Exists(userDataDir)) return list;
            foreach (var d in Directory.EnumerateDirectories(userDataDir))
            {
                var nm = Path.GetFileName(d);
                if (nm.Equals("System Profile", StringComparison.OrdinalIgnoreCase)) continue;
                if (nm.Equals("Guest Profile", StringComparison.OrdinalIgnoreCase)) continue;
                if (File.Exists(Path.Combine(d, "Preferences"))) list.Add(nm);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* partial list beats none */ }
        // Default comes first and the rest sort ordinally, ignoring case. For example, "Profile
        // 2", "Default", "Profile 10" become "Default", "Profile 10", "Profile 2".
        return list.OrderBy(p => p == "Default" ? 0 : 1).ThenBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Scan every profile of one browser: one entry per extension id with the profiles it sits in,
    /// sorted by Name.</summary>
    public static List<InstalledBrowserExtension> Scan(BrowserKind b, string userDataDir)
    {
        var byId = new Dictionary<string, InstalledBrowserExtension>(StringComparer.Ordinal);
        foreach (var profile in Profiles(userDataDir))
        {
            var root = Path.Combine(userDataDir, profile, "Extensions");
            IEnumerable<string> dirs;
            // ToList inside the try forces enumeration here, so a read error skips only this
            // profile instead of escaping the loop.
            try { dirs = Directory.Exists(root) ? Directory.EnumerateDirectories(root).ToList() : new List<string>(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            foreach (var idDir in dirs)
            {
                var id = Path.GetFileName(idDir);
                if (!BrowserExtensionParser.IsExtensionId(id)) continue;

                var (ver, name, icon) = ReadLatest(idDir);
                if (ver == null) continue; // no version folder with a readable manifest

                if (!byId.TryGetValue(id, out var e))
                    byId[id] = e = new InstalledBrowserExtension { Browser = b, Id = id };

                // Version and icon track the newest version across every profile.
                if (e.Name.Length == 0 && name.Length > 0) e.Name = name;
                // Version starts as "", and any non-empty version outranks it. On equal versions
                // the earlier profile's icon stays. The first non-empty name found sticks,
                // whatever its version.
                if (CompareVersion(ver, e.Version) > 0)
                {
                    e.Version = ver;
                    if (icon.Length > 0) e.IconPath = icon;
                }
                if (e.IconPath.Length == 0) e.IconPath = icon; // newest version had none: keep an older resolvable one

                // Each profile adds itself at most once per id, in Profiles order, so Default
                // comes first.
                e.Profiles.Add(profile);
            }
        }
        foreach (var e in byId.Values)
            if (e.Name.Length == 0) e.Name = e.Id; // a bare id reads better than an empty card
        // Names are filled in before sorting, so entries named by id sort among the others by that
        // id.
        return byId.Values.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Newest version directory of one extension that has a readable manifest.json: its version, display
    /// name and icon; version null when there is none. A __MSG_ name resolves from messages.json under the
    /// manifest's default_locale, then en, then en_US.</summary>
    private static (string version, string name, string icon) ReadLatest(string idDir)
    {
        List<string> subs;
        // Only a folder named exactly "Temp" is skipped. Other non-version names still rank by
        // CompareVersion.
        try { subs = Directory.EnumerateDirectories(idDir).Select(Path.GetFileName).Where(v => v != "Temp").ToList(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return (null, "", ""); }

        // Newest comes first, so "1.10_0" is tried before "1.9_0". An older folder is used only
        // when every newer one lacks a readable object manifest.
        foreach (var ver in subs.OrderByDescending(v => v, Comparer<string>.Create(CompareVersion)))
        {
            var dir = Path.Combine(idDir, ver);
            using var doc = ReadJson(Path.Combine(dir, "manifest.json"));
            if (doc == null || doc.RootElement.ValueKind != JsonValueKind.Object) continue;
            var r = doc.RootElement;
            var name = Str(r, "name");
            var mver = Str(r, "version");
            // Length > 8 leaves a non-empty key between "__MSG_" and "__". For example,
            // "__MSG_appName__" looks up "appName".
            if (name.StartsWith("__MSG_", StringComparison.Ordinal) && name.EndsWith("__", StringComparison.Ordinal) && name.Length > 8)
                name = LocalizedMessage(dir, Str(r, "default_locale"), name.Substring(6, name.Length - 8));
            // The folder fallback drops a trailing "_n": "3.1.0_0" gives "3.1.0".
            return (mver.Length > 0 ? mver : VersionFromFolder(ver), name, ManifestIcon(r, dir));
        }
        return (null, "", "");
    }

    /// <summary>First manifest icon that exists on disk inside its version folder; "" when none resolves.</summary>
    public static string ManifestIcon(JsonElement r, string dir)
    {
        var cands = new List<string>();
        void fromSizes(JsonElement p)
        {
            var pairs = new List<(int sz, string rel)>();
            foreach (var kv in p.EnumerateObject())
                if (kv.Value.ValueKind == JsonValueKind.String && int.TryParse(kv.Name, out var z))
                    pairs.Add((z, kv.Value.GetString() ?? ""));
            // Sizes of at least 48px come first, smallest first; smaller sizes follow, largest first.
            const int minSharp = 48;
            // For example, sizes 16, 32, 48, 128 rank as 48, 128, 32, 16.
            var ranked = pairs.Where(p => p.sz >= minSharp).OrderBy(p => p.sz)
                              .Concat(pairs.Where(p => p.sz < minSharp).OrderByDescending(p => p.sz))
                              .Select(p => p.rel);
            cands.AddRange(ranked);
        }
        if (r.ValueKind != JsonValueKind.Object) return "";
        if (r.TryGetProperty("icons", out var ip) && ip.ValueKind == JsonValueKind.Object) fromSizes(ip);
        // Top-level icons rank ahead of action, browser_action and page_action, in that order. The
        // first file that exists wins.
        foreach (var key in new[] { "action", "browser_action", "page_action" })
            if (r.TryGetProperty(key, out var a) && a.ValueKind == JsonValueKind.Object
                && a.TryGetProperty("default_icon", out var d))
            {
                if (d.ValueKind == JsonValueKind.String) cands.Add(d.GetString() ?? "");
                else if (d.ValueKind == JsonValueKind.Object) fromSizes(d);
            }
        string full;
        string root;
        try
        {
            full = Path.GetFullPath(dir);
            // The trailing separator keeps a sibling such as "1.0_0x" from passing the prefix
            // check for "1.0_0".
            root = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        }
        catch (Exception) { return ""; }
        foreach (var rel in cands)
        {
            // Leading slashes are stripped so Path.Combine does not treat the entry as rooted and
            // discard root.
            var s = (rel ?? "").Trim().TrimStart('/', '\\');
            if (s.Length == 0 || s.IndexOfAny(Path.GetInvalidPathChars()) >= 0) continue;
            try
            {
                // GetFullPath collapses ".." segments, so the check below sees the resolved
                // location.
                var p = Path.GetFullPath(Path.Combine(root, s.Replace('/', Path.DirectorySeparatorChar)));
                if (p.StartsWith(root, StringComparison.OrdinalIgnoreCase) && File.Exists(p))
                    return p; // manifests are hostile input: containment plus a file-check
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or IOException or System.Security.SecurityException) { }
        }
        return "";
    }

    private static string LocalizedMessage(string dir, string defLocale, string key)
    {
        // default_locale is attacker-controlled JSON: keep it a single path segment so it cannot climb out of _locales.
        var locales = new[] { defLocale, "en", "en_US" }
            .Where(l => !string.IsNullOrEmpty(l) && l.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && !l.Contains(".."))
            .Distinct();
        // Distinct avoids reading a locale twice when default_locale is "en" or "en_US".
        foreach (var loc in locales)
        {
            using var doc = ReadJson(Path.Combine(dir, "_locales", loc, MessagesFile));
            if (doc == null || doc.RootElement.ValueKind != JsonValueKind.Object) continue;
            // Keys match case-insensitively. An entry with an empty message falls through to the
            // next locale.
            foreach (var p in doc.RootElement.EnumerateObject())
                if (string.Equals(p.Name, key, StringComparison.OrdinalIgnoreCase)
                    && p.Value.ValueKind == JsonValueKind.Object)
                {
                    var m = Str(p.Value, "message");
                    if (m.Length > 0) return m;
                }
        }
        return "";
    }

    private static string VersionFromFolder(string v)
    {
        var i = v.LastIndexOf('_');
        // The cut is at the last '_' unless it is the first character: "1.2_0" gives "1.2", while
        // "_1" stays as it is.
        return i > 0 ? v.Substring(0, i) : v;
    }

    /// <summary>Numeric, dot-aware compare ("1.10" outranks "1.9", "2.4.2_0" outranks "2.4.1_1"); non-numeric parts
    /// count as -1 and numeric ties fall back to ordinal so the ordering is still total.</summary>
    public static int CompareVersion(string a, string b)
    {
        // Non-numeric parts, and numbers too large for a long, count as -1.
        long[] P(string s) => VersionFromFolder(s ?? "").Split('.')
            .Select(p => long.TryParse(p, out var r) ? r : -1L).ToArray();
        var x = P(a); var y = P(b);
        for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            // The shorter version is padded with zeros, so "1" and "1.0" tie here and ordinal
            // order decides: "1.0" outranks "1".
            long xi = i < x.Length ? x[i] : 0, yi = i < y.Length ? y[i] : 0;
            if (xi != yi) return xi.CompareTo(yi);
        }
        return string.Compare(a ?? "", b ?? "", StringComparison.Ordinal);
    }

    private static JsonDocument ReadJson(string path)
    {
        try
        {
            var fi = new FileInfo(path);
            if (!fi.Exists || fi.Length > MaxJsonBytes) return null;
            // Share Write so a file held open by the browser still reads.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            return JsonDocument.Parse(fs, JsonOpt);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    private static string Str(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var p) || p.ValueKind != JsonValueKind.String) return "";
        return (p.GetString() ?? "").Trim();
    }
}
