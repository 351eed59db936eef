/*
 * Turns a JSON catalog body into extension groups, extension entries and a search configuration,
 * dropping or trimming anything that fails validation instead of throwing. ParseExtensions calls
 * ParseOne for each array element; ParseOne reads fields through Str and Cap, fills the Chrome and
 * Edge branches through Side and the zip block through Zip, then ParseExtensions removes duplicate
 * slugs and duplicate store ids. Every rejection adds a short message to the optional warnings
 * list when one is passed. Win32ExtRegistry reads and writes HKLM, opening a fresh base key on
 * every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using SysInfoWpf.Services.SoftwareCenter;

namespace SysInfoWpf.Services.BrowserExt;

/// <summary>
/// Đọc catalog browser_extensions: id là slug chữ thường; <c>ChromeId</c>/<c>EdgeId</c> phải đủ 32 ký tự [a-p];
/// <c>update_url</c>/<c>store_url</c> chỉ HTTPS tới host cửa hàng, không chứa nháy kép/xuống dòng/khoảng trắng.
/// Mục thiếu/sai một chi vẫn giữ miễn chi kia (hoặc zip) hợp lệ; không còn gì thì mục bị bỏ kèm cảnh báo.
/// </summary>
public static class BrowserExtensionParser
{
    /// <summary>
    /// Caps accepted extension entries and is also reused as the cap on block_words in ParseSearch.
    /// </summary>
    public const int MaxItems = 1000;

    // Chrome transport ≠ Edge transport, by design — Chrome routes crx3 updates through
    // clients2.google.com; Edge routes them through its own edge.microsoft.com endpoint.
    public const string ChromeStoreUpdateUrl = "https://clients2.google.com/service/update2/crx";
    public const string EdgeStoreUpdateUrl = "https://edge.microsoft.com/extensionwebstorebase/v1/crx";

    // zip ingress bounds
    public const long MaxZipBytes = 104_857_600; // 100 MB

    /// <summary>
    /// Exactly 32 characters, each a lowercase letter from a to p; the match is case-sensitive, so
    /// uppercase ids fail.
    /// </summary>
    private static readonly Regex ExtIdRe = new("^[a-p]{32}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// A slug is 1 to 64 characters: a lowercase letter or digit, then up to 63 of lowercase
    /// letters, digits, dot, underscore or hyphen. An empty string fails.
    /// </summary>
    private static readonly Regex SlugRe = new("^[a-z0-9][a-z0-9._-]{0,63}$", RegexOptions.CultureInvariant);

    /// <summary>Đủ 32 ký tự [a-p] của cửa hàng.</summary>
    public static bool IsExtensionId(string? id)
        => id != null && ExtIdRe.IsMatch(id);

    /// <summary>
    /// Any kind other than Chrome is checked against the Edge host list.
    /// </summary>
    public static bool IsUpdateUrl(BrowserKind b, string? url)
        => HostIn(url, b == BrowserKind.Chrome ? ChromeUpdateHosts : EdgeUpdateHosts);

    public static bool IsStoreUrl(BrowserKind b, string? url)
        => HostIn(url, b == BrowserKind.Chrome ? ChromeStoreHosts : EdgeStoreHosts);

    /// <summary>
    /// On top of the HTTPS and host checks, rejects any URL containing a double quote, NUL, CR, LF
    /// or space.
    /// </summary>
    private static bool HostIn(string? url, string[] hosts)
        => SoftwareCatalogParser.IsHttps(url)
        && SoftwareCatalogParser.HostAllowed(url!, hosts)
        && url!.IndexOfAny(['"', '\0', '\r', '\n', ' ']) < 0;

    /// <summary>
    /// A missing key or a non-array value gives an empty list with no warning. Each name is capped
    /// at 80 characters and falls back to the other language when empty.
    /// </summary>
    public static List<BrowserExtensionGroup> ParseGroups(JsonElement body, List<string>? warnings = null)
    {
        var outList = new List<BrowserExtensionGroup>();
        if (body.ValueKind != JsonValueKind.Object || !body.TryGetProperty("browser_extension_groups", out var arr)
            || arr.ValueKind != JsonValueKind.Array)
        {
            return outList;
        }

        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var e in arr.EnumerateArray())
        {
            if (e.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            var g = new BrowserExtensionGroup
            {
                Id = Str(e, "id"),
                NameVi = Cap(Str(e, "name_vi"), 80),
                NameEn = Cap(Str(e, "name_en"), 80)
            };
            if (g.NameVi.Length == 0)
            {
                g.NameVi = g.NameEn;
            }

            if (g.NameEn.Length == 0)
            {
                g.NameEn = g.NameVi;
            }

            // seen.Add runs last, so a group rejected for a bad slug or missing name does not
            // reserve its id; among valid groups with the same id, the first wins.
            if (!SlugRe.IsMatch(g.Id) || g.NameVi.Length == 0 || !seen.Add(g.Id))
            {
                warnings?.Add("browser_extension_groups: bad group");
                continue;
            }

            outList.Add(g);
        }

        return outList;
    }

    public static List<BrowserExtension> ParseExtensions(JsonElement body, List<string>? warnings = null)
    {
        var outList = new List<BrowserExtension>();
        if (body.ValueKind != JsonValueKind.Object || !body.TryGetProperty("browser_extensions", out var arr)
            || arr.ValueKind != JsonValueKind.Array)
        {
            return outList;
        }

        var ids = new HashSet<string>(StringComparer.Ordinal);
        var tokens = new HashSet<string>(StringComparer.Ordinal); // mỗi id cửa hàng chỉ thuộc một mục
        foreach (var e in arr.EnumerateArray())
        {
            // Only accepted items count toward the cap, so rejected elements do not use up slots;
            // the loop stops at the first element after 1000 accepted items.
            if (outList.Count >= MaxItems)
            {
                warnings?.Add("browser_extensions: too many items");
                break;
            }

            var item = ParseOne(e, out var why);
            if (item == null)
            {
                warnings?.Add("browser_extensions: " + why);
                continue;
            }

            // The slug is recorded before the store-id checks below, so even an item dropped there
            // still blocks later items with the same slug.
            if (!ids.Add(item.Id))
            {
                warnings?.Add("browser_extensions: duplicate id " + item.Id);
                continue;
            }

            // The "c:" and "e:" prefixes keep Chrome and Edge ids in separate sets. A later item
            // reusing a Chrome id loses only its Chrome branch and keeps its Edge branch or zip.
            if (item.ChromeId.Length > 0 && !tokens.Add("c:" + item.ChromeId))
            {
                item.ChromeId = item.ChromeUpdateUrl = item.ChromeStoreUrl = "";
            }

            if (item.EdgeId.Length > 0 && !tokens.Add("e:" + item.EdgeId))
            {
                item.EdgeId = item.EdgeUpdateUrl = item.EdgeStoreUrl = "";
            }

            // Reached only when store-id deduplication emptied both branches and there is no zip,
            // since ParseOne already rejects items that start with nothing.
            if (item.ChromeId.Length == 0 && item.EdgeId.Length == 0 && !item.HasZip)
            {
                warnings?.Add("browser_extensions: " + item.Id + " duplicate store id");
                continue;
            }

            outList.Add(item);
        }

        return outList;
    }

    /// <summary>
    /// On failure returns null and puts the reason in why; any forbidden field name rejects the
    /// whole item before other fields are read.
    /// </summary>
    private static BrowserExtension? ParseOne(JsonElement e, out string why)
    {
        why = "";
        if (e.ValueKind != JsonValueKind.Object)
        {
            why = "item is not an object";
            return null;
        }

        foreach (var p in e.EnumerateObject())
        {
            if (SoftwareCatalogParser.IsForbiddenName(p.Name))
            {
                why = "forbidden field '" + p.Name + "'";
                return null;
            }
        }

        // newpc_default is true only for the JSON literal true; "true" or 1 give false. Id and
        // Group are not capped here because the slug check limits their length.
        var item = new BrowserExtension
        {
            Id = Str(e, "id"),
            Name = Cap(Str(e, "name"), 120),
            NameEn = Cap(Str(e, "name_en"), 120),
            Publisher = Cap(Str(e, "publisher"), 120),
            Group = Str(e, "group"),
            DescriptionVi = Cap(Str(e, "description_vi"), 600),
            DescriptionEn = Cap(Str(e, "description_en"), 600),
            NewPcDefault = e.TryGetProperty("newpc_default", out var prop) && prop.ValueKind == JsonValueKind.True,
            IconUrl = Str(e, "icon_url")
        };

        if (!SlugRe.IsMatch(item.Id))
        {
            why = "bad id";
            return null;
        }

        if (item.Name.Length == 0)
        {
            why = item.Id + ": missing name";
            return null;
        }

        // An invalid group slug leaves the item ungrouped instead of rejecting it; it is not
        // checked against the parsed group list.
        if (!SlugRe.IsMatch(item.Group))
        {
            item.Group = "";
        }

        if (!SoftwareCatalogParser.IsCatalogIconUrl(item.IconUrl))
        {
            item.IconUrl = "";
        }

        // Each description falls back to the other language, so both are empty only when neither
        // was given.
        if (item.DescriptionVi.Length == 0)
        {
            item.DescriptionVi = item.DescriptionEn;
        }

        if (item.DescriptionEn.Length == 0)
        {
            item.DescriptionEn = item.DescriptionVi;
        }

        (item.ChromeId, item.ChromeUpdateUrl, item.ChromeStoreUrl) = Side(e, BrowserKind.Chrome, "chrome");
        (item.EdgeId, item.EdgeUpdateUrl, item.EdgeStoreUrl) = Side(e, BrowserKind.Edge, "edge");

        // ── zip ingress validation ─────────────────────────────
        (item.ZipUrl, item.ZipSha256, item.ZipSize, item.ZipVersion) = Zip(e, item.Id);

        // An item needs at least one valid store branch or a valid zip block to be kept.
        if (item.ChromeId.Length == 0 && item.EdgeId.Length == 0 && !item.HasZip)
        {
            why = item.Id + ": no valid chrome_id / edge_id / zip";
            return null;
        }

        return item;
    }

    /// <summary>Một chi: id phải là <b>chính xác</b> 32 ký tự [a-p]; update URL nếu có phải đúng host, nếu trống thì dùng URL mặc định của cửa hàng; sai host thì mục mất chi đó. store URL sai chỉ bị xoá, không chặn chi.</summary>
    private static (string Id, string UpdateUrl, string StoreUrl) Side(JsonElement e, BrowserKind b, string prefix)
    {
        // Example: a valid chrome_id with no chrome_update_url gets ChromeStoreUpdateUrl, which
        // passes the host check; a chrome_store_url on another host is cleared, but the branch is
        // kept.
        var id = Str(e, prefix + "_id");
        var update = Str(e, prefix + "_update_url");
        var store = Str(e, prefix + "_store_url");
        if (!IsExtensionId(id))
        {
            return ("", "", "");
        }

        if (update.Length == 0)
        {
            update = b == BrowserKind.Chrome ? ChromeStoreUpdateUrl : EdgeStoreUpdateUrl;
        }

        // An explicit update URL on the wrong host drops the whole branch: id, update URL and
        // store URL.
        if (!IsUpdateUrl(b, update))
        {
            return ("", "", "");
        }

        if (!IsStoreUrl(b, store))
        {
            store = "";
        }

        return (id, update, store);
    }

    /// <summary>Zip: host cho phép, path phải chứa slug, không query; sha256, kích thước và phiên bản phải hợp lệ, không thì bỏ cả khối.</summary>
    private static (string Url, string Sha, long Size, string Version) Zip(JsonElement e, string slug)
    {
        // The hash is lowercased, so uppercase hex is accepted. zip_size must be a JSON integer
        // that fits Int64; otherwise it stays 0 and fails the size check below.
        var zipUrl = Str(e, "zip_url");
        var zipSha = Str(e, "zip_sha256").ToLowerInvariant();
        var zipVer = Str(e, "zip_version");
        long zipSize = 0;
        if (e.TryGetProperty("zip_size", out var sz) && sz.ValueKind == JsonValueKind.Number && sz.TryGetInt64(out var parsedSize))
        {
            zipSize = parsedSize;
        }

        if (zipUrl.Length == 0 || !HostIn(zipUrl, ZipHosts) || !Uri.TryCreate(zipUrl, UriKind.Absolute, out var zipUri))
        {
            return ("", "", 0, "");
        }

        // Path must carry the slug (url cannot be reused for another id).
        if (!Regex.IsMatch(zipUri.AbsolutePath, $@"^/ext-{Regex.Escape(slug)}/[0-9][0-9.]{{0,30}}/{Regex.Escape(slug)}\.zip\z", RegexOptions.CultureInvariant) || zipUri.Query.Length > 0)
        {
            // The path must be exactly /ext-<slug>/<version>/<slug>.zip with no query, for example
            // /ext-demo/1.2/demo.zip for slug demo. The slug is escaped, so its dots match only
            // literal dots.
            return ("", "", 0, "");
        }

        // Needs 64 lowercase hex characters, a size from 1 to 104,857,600 bytes, and a version of
        // one to four numeric parts of up to 9 digits each ("1.20.3" passes, "1.2.3.4.5" fails).
        // Any failure clears all four values, so HasZip becomes false.
        if (!Regex.IsMatch(zipSha, @"^[0-9a-f]{64}\z") || zipSize <= 0 || zipSize > MaxZipBytes || !Regex.IsMatch(zipVer, @"^\d{1,9}(\.\d{1,9}){0,3}\z"))
        {
            return ("", "", 0, "");
        }

        return (zipUrl, zipSha, zipSize, zipVer);
    }

    /// <summary>
    /// Returns "" for a missing or non-string property; string values are trimmed.
    /// </summary>
    private static string Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? (p.GetString() ?? "").Trim() : "";

    /// <summary>
    /// Removes control characters such as newline and tab before cutting to max characters, then
    /// trims trailing whitespace that the cut may leave.
    /// </summary>
    private static string Cap(string? s, int max)
    {
        s = new string((s ?? "").Where(c => !char.IsControl(c)).ToArray());
        return s.Length > max ? s.Substring(0, max).TrimEnd() : s;
    }

    // ── Search template validation ────────────────────
    // HTTPS only, allowed host, default port, {q} required, ≤300 chars, no quotes/CR/LF/space.

    /// <summary>
    /// Mẫu tìm kiếm hợp lệ: có <c>{q}</c>, chỉ thêm <c>{hl}</c>, HTTPS tới host cho phép và cổng mặc định.
    /// </summary>
    public static bool IsSearchTemplate(string? tpl, bool store)
    {
        if (string.IsNullOrEmpty(tpl) || tpl.Length > 300 || !tpl.Contains("{q}", StringComparison.Ordinal))
        {
            return false;
        }

        // The known placeholders are replaced with sample values, so any brace left over means an
        // unsupported placeholder, e.g. "{lang}", and the template is rejected.
        var check = tpl.Replace("{q}", "test", StringComparison.Ordinal)
            .Replace("{hl}", "en", StringComparison.Ordinal);
        if (check.IndexOfAny(['{', '}']) >= 0)
        {
            return false;
        }

        // store selects the host list; IsDefaultPort rejects an explicit non-default port such as
        // :8443, while an explicit :443 on HTTPS still passes.
        return HostIn(check, store ? StoreSearchHosts : SearchServerHosts)
            && Uri.TryCreate(check, UriKind.Absolute, out var u)
            && u.IsDefaultPort; // no explicit non-default port
    }

    /// <summary>
    /// If the section is missing or not an object, returns a config in Off mode with zero
    /// thresholds and empty block lists.
    /// </summary>
    public static BrowserExtSearchConfig ParseSearch(JsonElement body, List<string>? warnings = null)
    {
        var cfg = new BrowserExtSearchConfig();
        if (body.ValueKind != JsonValueKind.Object || !body.TryGetProperty("browser_extension_search", out var s)
            || s.ValueKind != JsonValueKind.Object)
        {
            return cfg;
        }

        var mode = Str(s, "mode").ToLowerInvariant();
        cfg.StoreSearchUrl = Str(s, "store_search_url");
        cfg.ServerUrl = Str(s, "server_url");
        // An invalid template is cleared; a warning is added only when a non-empty value was
        // given.
        if (!IsSearchTemplate(cfg.StoreSearchUrl, store: true))
        {
            if (cfg.StoreSearchUrl.Length > 0)
            {
                warnings?.Add("browser_extension_search: bad store_search_url");
            }

            cfg.StoreSearchUrl = "";
        }

        if (!IsSearchTemplate(cfg.ServerUrl, store: false))
        {
            if (cfg.ServerUrl.Length > 0)
            {
                warnings?.Add("browser_extension_search: bad server_url");
            }

            cfg.ServerUrl = "";
        }

        // Clamped to 0–50, e.g. 73 becomes 50 and -5 becomes 0. Non-integer numbers such as 4.5
        // fail TryGetInt32 and leave 0.
        if (s.TryGetProperty("min_rating_x10", out var r) && r.ValueKind == JsonValueKind.Number && r.TryGetInt32(out var parsedR))
        {
            cfg.MinRatingX10 = Math.Clamp(parsedR, 0, 50);
        }

        // A negative min_users becomes 0.
        if (s.TryGetProperty("min_users", out var u) && u.ValueKind == JsonValueKind.Number && u.TryGetInt64(out var parsedU))
        {
            cfg.MinUsers = Math.Max(0, parsedU);
        }

        if (s.TryGetProperty("block_ids", out var bi) && bi.ValueKind == JsonValueKind.Array)
        {
            foreach (var v in bi.EnumerateArray())
            {
                // Only strings that are valid extension ids are kept, up to 10,000; the set
                // removes duplicates, and invalid entries are skipped without a warning.
                if (cfg.BlockIds.Count < 10_000 && v.ValueKind == JsonValueKind.String && IsExtensionId(v.GetString()))
                {
                    cfg.BlockIds.Add(v.GetString()!);
                }
            }
        }

        if (s.TryGetProperty("block_words", out var bw) && bw.ValueKind == JsonValueKind.Array)
        {
            foreach (var v in bw.EnumerateArray())
            {
                if (cfg.BlockWords.Count < MaxItems && v.ValueKind == JsonValueKind.String)
                {
                    // Words are capped at 60 characters and lowercased before the duplicate check,
                    // so "Foo" and "foo" count as one word.
                    var w = Cap((v.GetString() ?? "").Trim(), 60).ToLowerInvariant();
                    if (w.Length > 0 && !cfg.BlockWords.Contains(w))
                    {
                        cfg.BlockWords.Add(w);
                    }
                }
            }
        }

        // The lowercased mode takes effect only when its template survived validation; for example
        // "server" with a rejected server_url gives Off, and any other text also gives Off.
        cfg.Mode = mode switch
        {
            "client" when cfg.StoreSearchUrl.Length > 0 => ExtSearchMode.Client,
            "server" when cfg.ServerUrl.Length > 0 => ExtSearchMode.Server,
            _ => ExtSearchMode.Off
        };
        return cfg;
    }

    /// <summary>
    /// Host lists passed to HostIn: update hosts for Side, store hosts for store_url, and separate
    /// lists for zip downloads and the two kinds of search template.
    /// </summary>
    private static readonly string[] ChromeUpdateHosts = ["clients2.google.com"];
    private static readonly string[] EdgeUpdateHosts = ["edge.microsoft.com"];

    private static readonly string[] ChromeStoreHosts = ["chromewebstore.google.com", "chrome.google.com"];
    private static readonly string[] EdgeStoreHosts = ["microsoftedge.microsoft.com"];

    // Self-hosted zip downloads.
    private static readonly string[] ZipHosts = ["dl.toolvendor.example"];

    // Store search templates: Chrome Web Store host only.
    private static readonly string[] StoreSearchHosts = ["chromewebstore.google.com"];

    // Allowed host for server_url.
    private static readonly string[] SearchServerHosts = ["toolvendor.example"];
}

/// <summary>
/// Registry HKLM thật. Trên Windows 64-bit dùng view 64-bit qua <c>RegistryKey.OpenBaseKey</c>
/// để không rơi vào WOW6432Node.
/// </summary>
public sealed class Win32ExtRegistry : IExtRegistry
{
    /// <summary>
    /// On a 64-bit OS the 64-bit registry view is opened even from a 32-bit process. The caller
    /// must dispose the returned key, as each method below does with using.
    /// </summary>
    private static Microsoft.Win32.RegistryKey Base()
        => Microsoft.Win32.RegistryKey.OpenBaseKey(
            Microsoft.Win32.RegistryHive.LocalMachine,
            Environment.Is64BitOperatingSystem ? Microsoft.Win32.RegistryView.Registry64 : Microsoft.Win32.RegistryView.Registry32);

    public bool KeyExists(string path)
    {
        using var b = Base();
        // The key is opened read-only; a missing key gives null and therefore false.
        using var k = b.OpenSubKey(path, writable: false);
        return k != null;
    }

    public string? GetString(string path, string name)
    {
        using var b = Base();
        using var k = b.OpenSubKey(path, writable: false);
        // A missing key, a missing value and a non-string value all give null.
        return k?.GetValue(name) as string;
    }

    public void SetString(string path, string name, string value)
    {
        using var b = Base();
        // CreateSubKey also creates any missing parent keys; a null result is turned into an
        // IOException, and registry exceptions such as access denied are not caught here.
        using var k = b.CreateSubKey(path, writable: true) ?? throw new System.IO.IOException("CreateSubKey failed: " + path);
        k.SetValue(name, value, Microsoft.Win32.RegistryValueKind.String);
    }

    public void DeleteKey(string path)
    {
        using var b = Base();
        // Deletes the key with all its subkeys; a missing key is not an error.
        b.DeleteSubKeyTree(path, throwOnMissingSubKey: false);
    }
}
