using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services.BrowserExt
{
    // ExtWebSearchLogic.cs — pure search-provider logic, no network
    //
    // Server side: api/v1/software/ext_search.php — format {ok,total,items:[{id,name,desc,version,icon,
    // hero,site,rating,ratings,permissions,curated}]}; icon/hero are real Web Store product
    // images (lh3.googleusercontent.com); validated per item.
    // Client side: request Web Store search pages directly from the WebView
    // with the user's own IP, using the configured template + config BlockIds/Words.
    //
    // TRUST NOTE: unlike api/ (EVVOVO catalogue), items/icons/heroes here pass through unreviewed
    // Web Store data — the install prompt still asks for confirmation.
    public static class ExtWebSearchLogic
    {
        public const string Endpoint = "https://catalog.example/api/v1/software/ext_search.php";
        public const string IconPrefix = "https://lh3.googleusercontent.com/";

        public const int MinQuery = 2;
        public const int MaxQuery = 60;
        public const int MaxItems = 30;
        public const int MaxRaw = 100;   // raw trim before Filter — room for Filter to over-fetch
        public const int MaxName = 120;
        public const int MaxDesc = 300;
        public const int MaxPermissions = 60;
        public const long MaxResponseBytes = 1024 * 1024;

        // App-code sanity: collapse whitespace, reject 2-char-min / 60-char-max, keep Unicode
        // (Vietnamese queries like «chặn quảng cáo» must survive intact).
        public static string NormalizeQuery(string q)
        {
            if (q == null) return null;
            var sb = new StringBuilder(q.Length);
            bool space = false;
            foreach (char ch in q)
            {
                if (char.IsWhiteSpace(ch) || char.IsControl(ch))
                {
                    // A separator is only remembered after some text, so leading whitespace is
                    // dropped. It is only written before the next visible char, so trailing
                    // whitespace is dropped too. For example, "  ab \t cd  " gives "ab cd".
                    space = sb.Length > 0;
                    continue;
                }
                if (space) { sb.Append(' '); space = false; }
                sb.Append(ch);
            }
            string n = sb.ToString();
            // Length is counted in UTF-16 chars after collapsing; null is returned both for null
            // input and for out-of-range length.
            return n.Length < MinQuery || n.Length > MaxQuery ? null : n;
        }

        const string InitMarker = "AF_initDataCallback(";   // HTML extraction --------------------------
        public const long MaxHtmlBytes = 6 * 1024 * 1024;

        // Expand {q} (and optional {hl} locale) into a fetchable URL -- escapes the query per
        // RFC3986 (space → %20), never a raw replace. Pure string work.
        public static string Expand(string template, string normalizedQuery, bool english)
        {
            // The query is escaped before {hl} is replaced. A literal "{hl}" typed in the query is
            // already "%7Bhl%7D" and is not expanded.
            return (template ?? "")
                .Replace("{q}", Uri.EscapeDataString(normalizedQuery ?? ""), StringComparison.Ordinal)
                .Replace("{hl}", english ? "en" : "vi", StringComparison.Ordinal);
        }
        public static List<(string url, bool parse)> Sources(BrowserExtSearchConfig cfg,
            string normalizedQuery, bool english)
        {
            var list = new List<(string url, bool parse)>();
            // Null config, a rejected query (null from NormalizeQuery) or Off give an empty list.
            if (cfg == null || normalizedQuery == null || cfg.Mode == ExtSearchMode.Off) return list;
            // The client page source, marked parse = true for HTML, is listed first. The server
            // source is added in every mode except Off when its template is valid.
            if (cfg.Mode == ExtSearchMode.Client
                && BrowserExtensionParser.IsSearchTemplate(cfg.StoreSearchUrl, true))
                list.Add((Expand(cfg.StoreSearchUrl, normalizedQuery, english), true));
            if (BrowserExtensionParser.IsSearchTemplate(cfg.ServerUrl, false))
                list.Add((Expand(cfg.ServerUrl, normalizedQuery, english), false));
            return list;
        }
        public static ExtWebError ErrorOf(int status)
        {
            // 400 and 429 are tested before the broader ranges. Any other status outside 2xx and
            // 5xx, including 3xx and other 4xx, maps to Network.
            return status == 400 ? ExtWebError.BadQuery
                 : status == 429 ? ExtWebError.RateLimited
                 : status >= 500 ? ExtWebError.Busy
                 : status >= 200 && status < 300 ? ExtWebError.None : ExtWebError.Network;
        }
        public static string ErrorText(ExtWebError e, bool english)
        {
            return e == ExtWebError.BadQuery ? (english ? "This search can't be used on the Chrome Web Store — try other words." : "Từ khoá này không tìm được trên Chrome Web Store — thử từ khác.")
                 : e == ExtWebError.RateLimited ? (english ? "Searching too fast — wait a moment, then try again." : "Tìm quá nhanh — đợi một chút rồi thử lại.")
                 : e == ExtWebError.Busy ? (english ? "The Chrome Web Store search is busy — try again later." : "Tìm trên Chrome Web Store đang bận — thử lại sau.")
                 : e == ExtWebError.Network ? (english ? "Could not reach the search server — check the internet connection." : "Không kết nối được máy chủ tìm kiếm — kiểm tra mạng.")
                 : "";
        }

        // Store image hosts only (trust note above)
        public static bool IsStoreIcon(string url)
        {
            // The string prefix and the parsed host must both match. A non-default port or user
            // info in the URL rejects it, as do quotes, angle brackets, spaces, backslashes, line
            // breaks and NUL.
            return url != null && url.StartsWith(IconPrefix, StringComparison.Ordinal)
                && url.Length <= 400 && url.IndexOfAny(new[] { '"', '\'', '<', '>', ' ', '\\', '\r', '\n', '\0' }) < 0
                && Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Host == "lh3.googleusercontent.com"
                && uri.IsDefaultPort && string.IsNullOrEmpty(uri.UserInfo);
        }
        public static string StoreUrl(string id)
        {
            // An invalid id gives "" rather than a partial link.
            return BrowserExtensionParser.IsExtensionId(id)
                ? "https://chromewebstore.google.com/detail/" + id : "";
        }

        // Server items; duplicates by id and excluded ids dropped.
        public static List<ExtWebItem> Parse(string json, IEnumerable<string> excludeChromeIds = null, int max = MaxRaw)
        {
            var list = new List<ExtWebItem>();
            // The limit is compared against the string length in chars, not its byte size.
            if (string.IsNullOrWhiteSpace(json) || json.Length > MaxResponseBytes) return list;
            // Excluded ids seed the same set used for de-duplication, so they are dropped exactly
            // like repeats. Among duplicates the first item wins.
            var seen = new HashSet<string>(excludeChromeIds ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            try
            {
                using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 16 });
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object
                    || !root.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True) return list;
                if (!root.TryGetProperty("items", out var jitems) || jitems.ValueKind != JsonValueKind.Array) return list;
                foreach (var e in jitems.EnumerateArray())
                {
                    // max counts kept items only; skipped or duplicate entries do not use up the
                    // budget.
                    if (list.Count >= max) break;
                    var it = One(e);
                    if (it != null && seen.Add(it.Id)) list.Add(it);
                }
            }
            catch (JsonException) { list.Clear(); }   // malformed = empty result
            return list;
        }

        static ExtWebItem One(JsonElement e)
        {
            if (e.ValueKind != JsonValueKind.Object) return null;
            string id = Str(e, "id");
            if (!BrowserExtensionParser.IsExtensionId(id)) return null;
            var it = new ExtWebItem
            {
                Id = id,
                Name = Cap(Str(e, "name"), MaxName),
                Description = Cap(Str(e, "desc"), MaxDesc),
                Version = Cap(Str(e, "version"), 40),
                IconUrl = Str(e, "icon"),
                HeroUrl = Str(e, "hero"),
                Site = Str(e, "site"),
                Rating = Num(e, "rating"),
                Ratings = (long)Num(e, "ratings"),
                // users = extensions.users_count
                Users = (long)Num(e, "users"),
                Curated = e.TryGetProperty("curated", out var cu) && cu.ValueKind == JsonValueKind.True,
            };
            // An item whose name is empty after Cap is dropped; the id alone is not enough.
            if (it.Name.Length == 0) return null;
            if (!IsStoreIcon(it.IconUrl)) it.IconUrl = "";
            // The hero is cleared when it equals the icon, so the card never draws the same image
            // twice.
            if (!IsStoreIcon(it.HeroUrl) || it.HeroUrl == it.IconUrl) it.HeroUrl = "";   // hero = icon → no need to draw twice
            // The site must be an absolute http or https URL of at most 200 chars, otherwise it
            // becomes "".
            if (it.Site.Length > 200 || !Uri.TryCreate(it.Site, UriKind.Absolute, out var uri)
                || uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) it.Site = "";
            // Num already clamps to 0..1e12, so in practice only ratings above 5 are reset here.
            double r = it.Rating; if (r < 0 || r > 5 || double.IsNaN(it.Rating)) it.Rating = 0;
            if (e.TryGetProperty("permissions", out var perms) && perms.ValueKind == JsonValueKind.Array)
                foreach (var p in perms.EnumerateArray())
                {
                    if (it.Permissions.Count >= MaxPermissions) break;
                    if (p.ValueKind == JsonValueKind.String)
                    {
                        string ps = Cap((p.GetString() ?? "").Trim(), MaxRaw);
                        if (ps.Length > 0 && !it.Permissions.Contains(ps, StringComparer.Ordinal)) it.Permissions.Add(ps);
                    }
                }
            return it;
        }

        // ===================================================================
        // Client extraction : parse the Chrome Web Store search PAGE the
        // WebView fetched (HTML) for its embedded AF_initDataCallback blobs.
        // Pure string function — ZERO network, so unit tests are
        // deterministic. Only product tuples (extension id at element[0])
        // and http(s) strings inside them are kept; HTML body / scripts
        // outside the blobs are never read.
        // ===================================================================
        public static List<ExtWebItem> ParseStoreHtml(string html, int max = MaxRaw)
        {
            var list = new List<ExtWebItem>();
            if (string.IsNullOrEmpty(html) || html.Length > MaxHtmlBytes) return list;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            int pos = 0, blobs = 0;
            // The loop stops at max items, after 40 markers, or when no marker is left, so page
            // size alone cannot make it run long.
            while (list.Count < max && blobs < 40 && (pos = html.IndexOf(InitMarker, pos, StringComparison.Ordinal)) >= 0)
            {
                blobs++;
                pos += InitMarker.Length;
                int end = html.IndexOf("</script>", pos, StringComparison.OrdinalIgnoreCase);
                if (end < 0) end = html.Length;
                int dk = html.IndexOf("data:", pos, StringComparison.Ordinal);
                if (dk >= 0 && dk <= end)
                {
                    int lb = html.IndexOf('[', dk);
                    if (lb >= 0 && lb <= end)
                    {
                        int mend = MatchBracket(html, lb, end);       // bracket-aware cut
                        if (mend >= 0)
                        {
                            try
                            {
                                using var doc = JsonDocument.Parse(html.AsMemory(lb, mend - lb + 1),
                                    new JsonDocumentOptions { MaxDepth = 256 });
                                Walk(doc.RootElement, 0, list, seen, max);
                            }
                            catch (JsonException) { }                 // malformed blob → skip (ZERO-crash)
                            // Scanning resumes after this blob's array. When no array closes, pos
                            // stays just past the marker, so the next marker is still found.
                            pos = mend;
                        }
                    }
                }
            }
            return list;
        }

        // Index of the bracket that closes html[start]; -1 if out of limit / unbalanced.
        // Map data is full of {} inside strings, so the cut must track JSON string state.
        static int MatchBracket(string s, int start, int limit)
        {
            int depth = 0; bool str = false;
            // The limit is exclusive: a closing bracket at or past the blob's </script> is not
            // accepted, and the result is -1.
            for (int i = start; i < limit; i++)
            {
                char c = s[i];
                if (str)
                {
                    // Inside a JSON string a backslash consumes the next character, so an escaped
                    // quote (\") does not end the string and brackets inside strings are never
                    // counted.
                    if (c == '\\') i++;
                    else if (c == '"') str = false;
                    continue;
                }
                if (c == '"') str = true;
                else if (c == '[' || c == '{') depth++;
                else if (c == ']' || c == '}')
                {
                    // The scan starts on a '[', so a '}' that brings depth back to zero closes it
                    // with the wrong bracket; that is treated as unbalanced and the blob is
                    // skipped.
                    if (--depth == 0) return c == ']' ? i : -1;
                }
            }
            return -1;
        }

        static void Walk(JsonElement e, int depth, List<ExtWebItem> list, HashSet<String> seen, int max)
        {
            // Recursion stops at depth 64, well under the parser's MaxDepth of 256.
            if (e.ValueKind != JsonValueKind.Array || depth > 64 || list.Count >= max) return;
            int n = e.GetArrayLength();
            // A product tuple has at least 8 elements and an extension id at [0]. Returning after
            // it keeps ids nested inside one product from becoming separate items.
            if (n >= 8 && e[0].ValueKind == JsonValueKind.String && BrowserExtensionParser.IsExtensionId(e[0].GetString()))
            {
                var it = StoreItem(e, n);
                if (it != null && seen.Add(it.Id)) list.Add(it);
                return;   // do NOT descend into product tuples
            }
            foreach (var child in e.EnumerateArray()) { if (list.Count >= max) return; if (child.ValueKind == JsonValueKind.Array) Walk(child, depth + 1, list, seen, max); }
        }

        // Product tuple:
        // [0]=32-char id, [1]=icon URL (lh3 store host only), [2]=name, [3]=avg rating,
        // [4]=rating count, [6]=short description, [7]=developer site; users count is taken
        // from the first number > 1 at index 14, 13, 15 or 12.
        static ExtWebItem StoreItem(JsonElement t, int n)
        {
            string S(int i) { return i < n && t[i].ValueKind == JsonValueKind.String ? (t[i].GetString() ?? "").Trim() : ""; }
            double D(int i) { return i < n && t[i].ValueKind == JsonValueKind.Number && t[i].TryGetDouble(out double v) && !double.IsNaN(v) && !double.IsInfinity(v) ? Math.Max(0, Math.Min(v, 1e12)) : 0; }
            var it = new ExtWebItem
            {
                Id = S(0), IconUrl = S(1), Name = Cap(S(2), MaxName), Description = Cap(S(6), MaxDesc), Site = S(7),
                Rating = D(3), Ratings = (long)D(4),
            };
            foreach (int idx in new[] { 14, 13, 15, 12 })
                if (idx < n && t[idx].ValueKind == JsonValueKind.Number && t[idx].TryGetInt64(out long u) && u > 1) { it.Users = u; break; }
            if (it.Name.Length == 0) return null;
            if (!IsStoreIcon(it.IconUrl)) it.IconUrl = "";
            it.HeroUrl = StoreHero(t, n, it.IconUrl);
            if (it.Site.Length > 200 || !Uri.TryCreate(it.Site, UriKind.Absolute, out var uri)
                || uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) it.Site = "";
            // D already clamps below 0, so only values above 5 need resetting.
            if (it.Rating > 5) it.Rating = 0;
            // manifest JSON is embedded verbatim inside the tuple → the SAME Filter/Permission/
            // ConfirmMessage pipeline applies, zero extra UI/security surface.
            foreach (var sv in t.EnumerateArray())
                if (sv.ValueKind == JsonValueKind.String)
                {
                    // Strings longer than 524288 characters are skipped before any parse is
                    // attempted. Only the first string containing "manifest_version" is read.
                    string ms = sv.GetString() ?? ""; if (ms.Length > 524288) continue;   // size BEFORE parse
                    if (ms.Contains("manifest_version", StringComparison.Ordinal)) { ReadManifest(ms, it); break; }
                }
            return it;
        }

        // Card hero banner: the product tuple carries its header image as another
        // lh3.googleusercontent.com URL at a per-product index. Index 5 is tried first,
        // then the direct strings at indices 2..39, then the first ≤20 elements of arrays
        // at those indices (and the first element of arrays nested one level deeper).
        // The hero is never the icon; no candidate → "" and the card keeps its plain layout.
        // Pure function over an already-parsed JsonElement.
        public static string StoreHero(JsonElement t, int n, string icon)
        {
            if (t.ValueKind != JsonValueKind.Array) return "";
            // Index 5 is only read when the tuple has more than 5 elements.
            if (n > 5 && GuardedHero(t[5], out string first, icon)) return first;
            for (int i = 2; i < n && i < 40; i++)
            {
                if (i == 5) continue;   // checked FIRST above (only when n>5)
                if (GuardedHero(t[i], out string h, icon)) return h;
            }
            for (int i = 2; i < n && i < 40; i++)
            {
                if (t[i].ValueKind == JsonValueKind.Array)
                {
                    int c = 0;
                    foreach (var v in t[i].EnumerateArray())
                    {
                        if (++c > 20) break;
                        if (GuardedHero(v, out string h, icon)) return h;
                        // hero arrays also nest one level deeper
                        if (v.ValueKind == JsonValueKind.Array && v.GetArrayLength() > 0 && GuardedHero(v[0], out string hn, icon)) return hn;
                    }
                }
            }
            return "";
        }
        // Accepts element v only when it is a store-image URL (IsStoreIcon) that is NOT the card icon.
        static bool GuardedHero(JsonElement v, out string s, string icon)
        {
            s = v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "").Trim() : "";
            // The icon passed in is already validated or "", so a hero equal to it is never
            // returned.
            return s.Length > 0 && s != icon && IsStoreIcon(s);
        }

        static void ReadManifest(string json, ExtWebItem it)
        {
            try
            {
                using var doc = JsonDocument.Parse(json, new JsonDocumentOptions
                { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true, MaxDepth = 32 });
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return;
                // Version is only filled when still empty; StoreItem never sets it, so for store
                // items it comes from the manifest.
                if (it.Version.Length == 0) it.Version = Cap(Str(root, "version"), 40);
                foreach (var arr in new[] { "permissions", "host_permissions" })
                    if (root.TryGetProperty(arr, out var pa) && pa.ValueKind == JsonValueKind.Array)
                        foreach (var p in pa.EnumerateArray())
                        {
                            // The MaxPermissions cap is shared across permissions and
                            // host_permissions, and reaching it ends the whole read.
                            if (it.Permissions.Count >= MaxPermissions) return;
                            if (p.ValueKind == JsonValueKind.String)
                            {
                                // Each permission string is cut to MaxRaw (100) characters;
                                // identical strings are kept once.
                                string ps = Cap((p.GetString() ?? "").Trim(), MaxRaw);
                                if (ps.Length > 0 && !it.Permissions.Contains(ps, StringComparer.Ordinal)) it.Permissions.Add(ps);
                            }
                        }
            }
            catch (JsonException) { }   // embedded manifest malformed → keep whatever permissions we have
        }

        // apply client config (BlockIds/Words, catalogue bypass); returns display list ≤30.
        // Items already in the catalogue by-pass both thresholds and are marked Curated.
        // Over-fetch rule: caller asks Parse(max=30) when Filter already applied server-side,
        // else Parse(max=MaxRaw)+Filter(..30).
        public static List<ExtWebItem> Filter(IEnumerable<ExtWebItem> items, BrowserExtSearchConfig cfg,
            IEnumerable<string> catalogChromeIds, int max = MaxItems)
            => Filter(items, cfg, catalogChromeIds, out _, max);
        // belowThreshold: Web Store hit dropped by the rating/users floor (not curated).
        // Does NOT count MaxItems overflow below cap — preview only.
        public static List<ExtWebItem> Filter(IEnumerable<ExtWebItem> items, BrowserExtSearchConfig cfg,
            IEnumerable<string> catalogChromeIds, out int belowThreshold, int max = MaxItems)
        {
            belowThreshold = 0;
            if (cfg == null) cfg = BrowserExtSearchConfig.Off;
            var cat = new HashSet<string>(catalogChromeIds ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var res = new List<ExtWebItem>();
            foreach (var it in items ?? Enumerable.Empty<ExtWebItem>())
            {
                // The cap is checked before an item is examined, so items past the first max
                // results are neither shown nor counted in belowThreshold.
                if (res.Count >= max) break;
                if (it == null || !BrowserExtensionParser.IsExtensionId(it.Id) || !seen.Add(it.Id)
                    || cfg.BlockIds.Contains(it.Id)) continue;
                string text = (it.Name + " " + it.Description).ToLowerInvariant();   // InvariantCulture
                // Block words are compared ordinally against lower-cased text, so a word only
                // matches if it is itself stored in lower case.
                if (cfg.BlockWords.Any(w => text.Contains(w, StringComparison.Ordinal))) continue;
                bool cur = cat.Contains(it.Id);
                if (!cur)
                {
                    // The 1e-9 absorbs binary rounding so a rating equal to the floor passes. For
                    // example, MinRatingX10 = 43 and Rating = 4.3 pass even if 4.3 * 10 lands just
                    // under 43.
                    if (it.Rating * 10.0 + 1e-9 < cfg.MinRatingX10 || it.Users < cfg.MinUsers)
                    {
                        belowThreshold++;
                        continue;
                    }
                }
                // This overwrites any curated flag the server sent: only membership in
                // catalogChromeIds decides it. The caller's item objects are changed in place.
                it.Curated = cur;
                res.Add(it);
            }
            return res;
        }

        // Top-level `{"total":N}`, clamped to 0..100000; 0 when absent or malformed.
        public static int ParseTotal(string json)
        {
            if (string.IsNullOrWhiteSpace(json) || json.Length > MaxResponseBytes) return 0;
            try
            {
                using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 16 });
                var root = doc.RootElement;
                return root.ValueKind == JsonValueKind.Object
                       && root.TryGetProperty("total", out var t) && t.ValueKind == JsonValueKind.Number
                       && t.TryGetInt32(out int n) ? Math.Clamp(n, 0, 100_000) : 0;
            }
            catch (JsonException) { return 0; }
        }

        // Panel count: Filter() belowThreshold, or the server total when the server returned no items.
        public static int HiddenCount(int filterBelow, int serverTotal, int serverItems)
        {
            // When the server sent a total but no items, the total is at least the hidden count.
            // For example, filterBelow 0, total 12 and 0 items give 12; otherwise a negative
            // filterBelow gives 0.
            if (serverItems == 0 && serverTotal > 0) return Math.Max(filterBelow, serverTotal);
            return Math.Max(0, filterBelow);
        }

        public static string ThresholdText(int hidden, BrowserExtSearchConfig cfg, bool english)
        {
            if (cfg == null) cfg = BrowserExtSearchConfig.Off;
            var ci = CultureInfo.GetCultureInfo(english ? "en-US" : "vi-VN");
            // "0.#" drops a zero tenth: 40 gives "4" and 35 gives "3.5", or "3,5" in vi-VN.
            string rate = (cfg.MinRatingX10 / 10.0).ToString("0.#", ci);
            // N0 groups digits per culture: 10000 gives "10,000" in en-US and "10.000" in vi-VN.
            string users = cfg.MinUsers.ToString("N0", ci);
            return english
                ? $"{hidden} results hidden below the safety threshold (≥ {rate}★, ≥ {users} users)"
                : $"Ẩn {hidden} kết quả dưới ngưỡng an toàn (≥ {rate}★, ≥ {users} người dùng)";
        }

        static string Str(JsonElement e, string name)
        {
            // A missing or non-string property gives "", never null, so callers can read .Length
            // directly.
            return e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "").Trim() : "";
        }
        static double Num(JsonElement e, string name)
        {
            // A non-number, NaN or infinity gives 0; other values are clamped to 0..1e12.
            return e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out double d)
                   && !double.IsNaN(d) && !double.IsInfinity(d) ? Math.Max(0, Math.Min(d, 1e12)) : 0;
        }
        // Control characters stripped, trimmed; longer text cut at max (never inside a surrogate pair) + "…".
        static string Cap(string s, int max)
        {
            // Control characters are removed before trimming, so whitespace they separated can
            // become leading or trailing and is trimmed too.
            s = new string((s ?? "").Where(ch => !char.IsControl(ch)).ToArray()).Trim();
            if (s.Length <= max) return s;
            int cut = max;
            // If the cut would end on a high surrogate, one more char is dropped so no half pair
            // is left. The result can be max + 1 chars, counting the "…".
            if (char.IsHighSurrogate(s[cut - 1])) cut--;
            return s.Substring(0, cut).TrimEnd() + "…";
        }
        // Summary for the card: rating and users joined by " · ". Empty when neither is known.
        public static string Stats(double rating, long users, bool english)
        {
            var ci = english ? CultureInfo.InvariantCulture : CultureInfo.GetCultureInfo("vi-VN");
            var parts = new List<string>();
            // Rounding to one place makes 4.26 read "★ 4.3"; vi-VN writes it as "4,3".
            if (rating > 0) parts.Add("★ " + Math.Round(rating, 1).ToString("0.0", ci));
            if (users > 0) parts.Add(Users(users, english, ci));
            return string.Join(" · ", parts);
        }
        // Large counts shortened to K/M/B. Trailing ".0" trimmed so 10500 reads "10.5K".
        static string Users(long n, bool english, CultureInfo ci)
        {
            // At 100 or more the tenth is dropped. For example, 123456 gives "123K" and 10500
            // gives "10.5K".
            string Short(double v) => (v >= 100 ? Math.Round(v) : Math.Round(v, 1)).ToString("0.#", ci);
            if (n >= 1_000_000_000) { string s = Short(n / 1e9); return english ? s + "B users" : s + " tỷ người dùng"; }
            if (n >= 1_000_000) { string s = Short(n / 1e6); return english ? s + "M users" : s + " triệu người dùng"; }
            if (n >= 1_000) { string s = Short(n / 1e3); return english ? s + "K users" : s + " nghìn người dùng"; }
            // Only English has a singular form; Vietnamese uses one wording for any count.
            return english ? (n == 1 ? "1 user" : n + " users") : n + " người dùng";
        }

        // Permission explanation -- pure string work, no network, unit-testable.
        static string RiskyText(string perm, bool english)
        {
            // exact-permission translations; nameless ones fall through as-is (the caller marks
            // them nameless, so the confirm panel lists them separately)
            switch (perm)
            {
                case "tabs": return english ? "See your open tabs and the addresses of pages you visit" : "Xem các thẻ đang mở và địa chỉ trang bạn xem";
                case "history": return english ? "Read and change your browsing history" : "Đọc và thay đổi lịch sử duyệt web";
                case "cookies": return english ? "Read and change cookies (may include sign-in sessions)" : "Đọc và thay đổi cookie (có thể gồm phiên đăng nhập)";
                case "webRequest": return english ? "Observe the browser's network traffic" : "Theo dõi lưu lượng mạng của trình duyệt";
                case "webRequestBlocking": return english ? "Block or modify the browser's network traffic" : "Chặn hoặc sửa lưu lượng mạng của trình duyệt";
                case "declarativeNetRequest": case "declarativeNetRequestWithHostAccess":
                    return english ? "Block or redirect network requests" : "Chặn hoặc chuyển hướng yêu cầu mạng";
                case "downloads": return english ? "Manage your downloads" : "Quản lý tệp tải xuống";
                case "clipboardRead": return english ? "Read data you copy to the clipboard" : "Đọc dữ liệu bạn sao chép (bộ nhớ tạm)";
                case "nativeMessaging": return english ? "Communicate with programs installed on this PC" : "Trao đổi dữ liệu với chương trình cài trên máy";
                case "management": return english ? "Manage your other extensions (turn on, turn off, remove)" : "Quản lý tiện ích khác (bật, tắt, gỡ)";
                case "proxy": return english ? "Change proxy settings — can route all web traffic" : "Đổi proxy — có thể chuyển hướng mọi lưu lượng web";
                case "debugger": return english ? "Debugger access: read and control all page content" : "Quyền gỡ lỗi: đọc và điều khiển mọi nội dung trang";
                case "scripting": return english ? "Inject code into web pages" : "Chèn mã vào trang web";
                case "bookmarks": return english ? "Read and change your bookmarks" : "Đọc và thay đổi dấu trang";
                case "geolocation": return english ? "Know your location" : "Biết vị trí của bạn";
                case "privacy": return english ? "Change privacy settings" : "Đổi cài đặt quyền riêng tư";
                case "contentSettings": return english ? "Change site settings (camera, microphone, cookies…)" : "Đổi cài đặt trang web (camera, micro, cookie…)";
                case "desktopCapture": return english ? "Capture your screen" : "Ghi lại màn hình";
                case "tabCapture": return english ? "Capture tab content" : "Ghi lại nội dung thẻ";
                case "webNavigation": return english ? "Track the pages you visit" : "Theo dõi các trang bạn truy cập";
                case "topSites": return english ? "See your most visited sites" : "Xem các trang hay truy cập";
                case "browsingData": return english ? "Delete browsing data" : "Xoá dữ liệu duyệt web";
                case "history.read": return english ? "Read your browsing history" : "Đọc lịch sử duyệt web";
                default: return null;      // nameless — surfaced verbatim in the dialog's "other" list
            }
        }
        public static bool IsAllSitesPattern(string p)
        {
            if (p == "<all_urls>") return true;
            int sep = p.IndexOf("://", StringComparison.Ordinal);
            if (sep <= 0) return false;
            string scheme = p.Substring(0, sep), rest = p.Substring(sep + 3);
            if (scheme != "*" && scheme != "http" && scheme != "https") return false;
            int slash = rest.IndexOf('/');
            string host = slash < 0 ? rest : rest.Substring(0, slash);
            return host == "*";
        }
        static bool IsHostPattern(string p) { return p.Contains("://", StringComparison.Ordinal); }

        // Manifest permission → Vietnamese/English description.
        // Pattern families (*://…) are described by the host they reach — not shown raw.
        public static (string Label, bool Risky) Permission(string perm, bool english)
        {
            perm = (perm ?? "").Trim();
            if (IsAllSitesPattern(perm))
                return (english ? "Read and change all your data on all websites" : "Đọc và thay đổi mọi dữ liệu trên mọi trang web", true);
            if (IsHostPattern(perm))
            {
                int after = perm.IndexOf("://", StringComparison.Ordinal) + 3;
                string rest = perm.Substring(after);
                int slash = rest.IndexOf('/');
                string host = (slash < 0 ? rest : rest.Substring(0, slash)).Replace("*.", "");
                return english
                    ? ("Read and change your data on " + host, true)
                    : ("Đọc và thay đổi dữ liệu trên " + host, true);
            }
            string t = RiskyText(perm, english);
            // An unknown permission comes back unchanged with risky = false, which routes it to
            // the "other" list.
            return t == null ? (perm, false) : (t, true);     // nameless — surfaced verbatim by the dialog
        }
        public static string ConfirmMessage(ExtWebItem it, bool english)
        {
            return ConfirmMessage(it, english, "Chrome");
        }
        public static string ConfirmMessage(ExtWebItem it, bool english, string browsers)
        {
            // A null or empty browser list falls back to "Chrome".
            browsers = string.IsNullOrEmpty(browsers) ? "Chrome" : browsers;
            var risky = new List<string>();   // de-duped translated/raw descriptions
            var other = new List<string>();   // nameless — surfaced verbatim in the dialog
            // A null item gives an empty name and the no-permissions wording.
            foreach (string p in it?.Permissions ?? (IEnumerable<string>)new List<string>())
            {
                var (t, known) = Permission(p, english);
                var dst = known ? risky : other;
                // De-duplication is by the displayed text, so permissions sharing one description,
                // such as declarativeNetRequest and declarativeNetRequestWithHostAccess, give a
                // single bullet.
                if (!dst.Contains(t)) dst.Add(t);
            }
            string name = it?.Name ?? "";
            var b = new StringBuilder();
            b.Append(english
                ? name + " has not been reviewed by EVVOVO. It comes straight from the Chrome Web Store."
                : name + " chưa qua EVVOVO duyệt. Tiện ích lấy thẳng từ Chrome Web Store.");
            b.Append("\n\n");
            if (risky.Count == 0 && other.Count == 0)
                b.Append(english ? "It asks for no special permissions." : "Tiện ích không xin quyền đặc biệt nào.");
            else
            {
                b.Append(english ? "It asks to:" : "Tiện ích xin các quyền:");
                foreach (var r in risky) b.Append("\n• ").Append(r);
                if (other.Count > 0) b.Append("\n").Append(english ? "Other permissions: " : "Quyền khác: ").Append(string.Join(", ", other));
            }
            b.Append("\n\n").Append(english
                ? "Only install it if you trust the developer. Install to " + browsers + "?"
                : "Chỉ cài nếu bạn tin nhà phát triển. Cài vào " + browsers + "?");
            return b.ToString();
        }

        // Install adapter: same item feeds the existing browser extension path (id+name+store link;
        // no offline update mirror).
        public static BrowserExtension ToExtension(ExtWebItem it)
        {
            if (it == null || !BrowserExtensionParser.IsExtensionId(it.Id)) return null;
            return new BrowserExtension
            {
                Id = "cws-" + it.Id, Name = it.Name, NameEn = it.Name,
                ChromeId = it.Id, ChromeUpdateUrl = "https://clients2.google.com/service/update2/crx",
                ChromeStoreUrl = StoreUrl(it.Id),
                EdgeId = it.Id, EdgeUpdateUrl = "https://clients2.google.com/service/update2/crx",   // the 32-char id is shared
                EdgeStoreUrl = StoreUrl(it.Id),
            };
        }
    }
}
