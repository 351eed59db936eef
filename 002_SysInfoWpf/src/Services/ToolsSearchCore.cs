/*
 * Offers accent-insensitive search over a fixed catalog of tool entries: a query is normalized (đ
 * folded to d, diacritics stripped, lowercased, whitespace collapsed), then scored against each
 * entry's title and keywords in tiers that run from an exact match down to a scattered in-order
 * character match. NormalizeWithMap records, for every normalized character, the index of the
 * source character it came from. Search and FindHighlight use that record to turn a match found in
 * the normalized title back into a highlight span of the original title. Search filters by group,
 * keeps the best tier per entry and sorts the results. Suggest scores a separate keyword list for
 * suggestion chips, and GroupLabel and PageLabel turn group values and page tags into display
 * labels. The catalog and keyword arrays are static fields set once when the type initializes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SysInfoWpf.Services
{
    /// <summary>
    /// LÕI TÌM KIẾM THUẦN của Bộ công cụ — gợi ý ô tìm kiếm:
    /// gõ "dns" ra "Đổi DNS 1 chạm" + đích đến theo tab.
    /// </summary>
    public static class ToolsSearchCore
    {
        /// <summary>
        /// Maps a filter group to its display label; All, and any value outside the four named
        /// groups, falls to the default label.
        /// </summary>
        public static string GroupLabel(ToolsSearchGroup g)
        {
            switch (g)
            {
                case ToolsSearchGroup.Cleanup: return "Dọn dẹp";
                case ToolsSearchGroup.Security: return "Bảo mật";
                case ToolsSearchGroup.System: return "Hệ thống";
                case ToolsSearchGroup.Repair: return "Sửa lỗi";
                default: return "Tất cả";
            }
        }

        /// tên page theo Tag NavigationView.
        public static string PageLabel(string tag)
        {
            // Turns a page tag into its display label; the tags match the PageTag values used in
            // the catalog below.
            switch (tag)
            {
                case "Device": return "Test thiết bị";
                case "Disk": return "Dung lượng ổ";
                // Both tags share one label, so entries on the main cleanup page and on its
                // duplicate-finder tab show the same page name.
                case "Clean": return "Dọn rác & Zalo"; case "Duplicate": return "Dọn rác & Zalo";
                case "Update": return "Windows Update";
                case "Version": return "Khóa phiên bản";
                case "DriverBlock": return "Chặn Driver Update";
                case "Startup": return "Ứng dụng khởi động";
                case "Bloatware": return "Gỡ Bloatware";
                case "Firewall": return "Chặn ứng dụng (Firewall)";
                case "Saver": return "Tiết kiệm pin";
                case "Tray": return "Khay hệ thống";
                case "Lunar": return "Lịch vạn niên";
                case "Repair": return "Mạng & Sửa lỗi Win";
                case "Printer": return "Sửa máy in";
                case "BitLocker": return "BitLocker";
                case "Defender": return "Windows Defender";
                case "Tweaks": return "Tinh chỉnh Windows";
                // An unknown tag is shown as-is, and a null tag becomes an empty string, so
                // callers never receive null.
                default: return tag ?? "";
            }
        }

        /// <summary>Chuẩn hoá gõ tiếng Việt thoải mái (đ→d, bỏ dấu, hạ chữ
        /// thường, gộp khoảng trắng). Giữ ánh xạ chỉ-số về chuỗi gốc để tô
        /// đậm đúng vị trí — xem <see cref="NormalizeWithMap"/>.</summary>
        public static Tuple<string, int[]> NormalizeWithMap(string s)
        {
            // Null and empty input both give an empty string with an empty map, so callers can
            // index the map only when the string is non-empty.
            if (string.IsNullOrEmpty(s)) return Tuple.Create(string.Empty, new int[0]);
            var outSb = new StringBuilder(s.Length);
            var map = new List<int>(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                // đ/Đ is handled by hand because it does not decompose under FormD, so stripping
                // marks alone would keep it distinct from d.
                if (ch == 'đ' || ch == 'Đ') { outSb.Append('d'); map.Add(i); continue; }
                // A lone surrogate cannot be normalized on its own, so each half is copied through
                // unchanged, without lowercasing, and keeps its own map entry.
                if (char.IsSurrogate(ch)) { outSb.Append(ch); map.Add(i); continue; }
                string src = ch.ToString();
                // FormD splits a precomposed letter into its base letter plus combining marks,
                // e.g. ổ becomes o followed by two marks; only the o survives the filter below.
                var nd = src.Normalize(NormalizationForm.FormD);
                for (int k = 0; k < nd.Length; k++)
                {
                    char c = nd[k];
                    // Every kept character adds exactly one map entry, so the map length always
                    // equals the normalized length and every entry is a valid index into the
                    // source string.
                    if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                    {
                        outSb.Append(char.ToLowerInvariant(c));
                        // All characters produced from one source character map back to that
                        // character's index i.
                        map.Add(i);
                    }
                }
            }
            string pre = outSb.ToString();
            var sb2 = new StringBuilder(pre.Length);
            var map2 = new List<int>(pre.Length);
            // Starting as if a space had just been written drops leading whitespace. Any run of
            // whitespace, including tabs, then becomes one ' ' mapped to the run's first
            // character.
            bool lastSpace = true;
            for (int j = 0; j < pre.Length; j++)
            {
                if (char.IsWhiteSpace(pre[j]))
                {
                    // Example: "  Đổi DNS" first becomes "  doi dns"; this pass drops the two
                    // leading spaces and gives "doi dns" with map [2,3,4,5,6,7,8].
                    if (!lastSpace) { sb2.Append(' '); map2.Add(map[j]); lastSpace = true; }
                    continue;
                }
                sb2.Append(pre[j]); map2.Add(map[j]); lastSpace = false;
            }
            // Only one trailing space can remain after the collapse. It is removed together with
            // its map entry so that string and map stay the same length.
            while (sb2.Length > 0 && sb2[sb2.Length - 1] == ' ')
            {
                sb2.Length -= 1;
                map2.RemoveAt(map2.Count - 1);
            }
            // Item1 is the normalized text and Item2 the source index for each of its characters.
            return Tuple.Create(sb2.ToString(), map2.ToArray());
        }

        /// <summary>
        /// Gives only the text of NormalizeWithMap; keywords, queries and sort keys all pass
        /// through this, so they compare in the same folded form.
        /// </summary>
        public static string Normalize(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            return NormalizeWithMap(s).Item1;
        }

        /// <summary>
        /// Returns (score, start, length), where start and length are positions in normField, and
        /// (0, -1, 0) means no match. The score tiers are 1000 for exact, 800 for prefix, 600 for
        /// substring, 550 when all query words appear and 300 for an in-order character match.
        /// </summary>
        private static Tuple<int, int, int> ScoreField(string normQuery, string normField)
        {
            if (string.IsNullOrEmpty(normQuery) || string.IsNullOrEmpty(normField))
                return Tuple.Create(0, -1, 0);
            // An exact match highlights the whole field.
            if (normField == normQuery) return Tuple.Create(1000, 0, normField.Length);
            if (normField.StartsWith(normQuery, StringComparison.Ordinal))
                return Tuple.Create(800, 0, normQuery.Length);
            int idx = normField.IndexOf(normQuery, StringComparison.Ordinal);
            // Example: query "dns" against "doi dns" is not a prefix but is found at index 4,
            // which gives (600, 4, 3).
            if (idx >= 0) return Tuple.Create(600, idx, normQuery.Length);
            // The word tier runs only for multi-word queries. Words may appear in any order and
            // may overlap, and the span reported starts at the earliest word found.
            if (normQuery.IndexOf(' ') >= 0)
            {
                var words = normQuery.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                bool allIn = true;
                int first = int.MaxValue;
                foreach (var w in words)
                {
                    int p = normField.IndexOf(w, StringComparison.Ordinal);
                    if (p < 0) { allIn = false; break; }
                    if (p < first) first = p;
                }
                // The length reported here is the query's length, not the distance covered by the
                // words, so the end can run past the field; the callers clamp it to the map.
                if (allIn) return Tuple.Create(550, first, normQuery.Length);
            }
            // Greedy in-order match: each query character takes the first matching field character
            // after the previous one, so the span found is not always the shortest.
            int qi = 0, firstIdx = -1, lastIdx = -1;
            for (int ni = 0; ni < normField.Length && qi < normQuery.Length; ni++)
            {
                if (normField[ni] == normQuery[qi])
                {
                    if (firstIdx < 0) firstIdx = ni;
                    lastIdx = ni;
                    qi++;
                }
            }
            // Example: query "ddn" against "doi dns" takes d at 0, d at 4 and n at 5, which gives
            // (300, 0, 6).
            if (qi == normQuery.Length) return Tuple.Create(300, firstIdx, lastIdx - firstIdx + 1);
            return Tuple.Create(0, -1, 0);
        }

        /// <summary>Khoảng tô đậm trong chuỗi GỐC cho ô tìm kiếm, theo điểm
        /// khớp tốt nhất giữa truy vấn và văn bản.</summary>
        public static Tuple<int, int> FindHighlight(string text, string query)
        {
            // Returns (start, length) within the original text, or (-1, 0) when there is nothing
            // to highlight.
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(query))
                return Tuple.Create(-1, 0);
            string raw = query;
            string normQ = Normalize(raw);
            // A query made only of whitespace normalizes to empty and gets no highlight.
            if (normQ.Length == 0) return Tuple.Create(-1, 0);
            var field = NormalizeWithMap(text);
            var score = ScoreField(normQ, field.Item1);
            if (score.Item1 <= 0 || score.Item2 < 0) return Tuple.Create(-1, 0);
            var map = field.Item2;
            // The normalized start and end are turned back into source indexes separately, so a
            // span that covers letters which lost their accents still covers the whole original
            // letters.
            int rs = map[score.Item2];
            // The end is clamped to the last map entry because the word tier can report a length
            // reaching past the field. Example: "  Đổi DNS" with "dns" gives start map[4]=6, end
            // map[6]+1=9, so the highlight is (6, 3).
            int endNorm = Math.Min(score.Item2 + score.Item3 - 1, map.Length - 1);
            int re = map[endNorm] + 1;
            return Tuple.Create(rs, re - rs);
        }

        /// <summary>
        /// The best match score (the tiers Search ranks by) of <paramref name="text"/> and each of
        /// <paramref name="keywords"/> for an already-normalized query; 0 when nothing matches.
        /// </summary>
        public static int Rank(string text, string normalizedQuery, IEnumerable<string>? keywords)
        {
            // Takes the best direct tier over the title and every keyword. It does not apply
            // Search's 450/380 word-count fallback, so a query that scores there can score 0 here.
            int best = ScoreField(normalizedQuery, Normalize(text)).Item1;
            if (keywords != null)
                foreach (var kw in keywords)
                    best = Math.Max(best, ScoreField(normalizedQuery, Normalize(kw)).Item1);
            return best;
        }

        /// <summary>
        /// The query must already be normalized; only the text is folded here, so an accented query
        /// would not match its folded form.
        /// </summary>
        public static bool ContainsNormalized(string text, string normalizedQuery)
        {
            // An empty query counts as contained in any text, including null, and this is checked
            // before the null-text case.
            if (string.IsNullOrEmpty(normalizedQuery)) return true;
            if (string.IsNullOrEmpty(text)) return false;
            return Normalize(text).IndexOf(normalizedQuery, StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Builds one catalog entry; a null sub-tab is stored as an empty string, and action is
        /// null unless it is passed.
        /// </summary>
        private static SearchEntry E(string page, string sub, string title, string[] kw,
            ToolsSearchGroup g, string scroll, string action = null)
        {
            return new SearchEntry
            {
                PageTag = page,
                SubTab = sub ?? string.Empty,
                Title = title,
                Keywords = kw,
                Group = g,
                ScrollTarget = scroll,
                Action = action,
            };
        }

        /// <summary>
        /// Returns the catalog array itself typed as a read-only list, so its order is the
        /// catalog's declaration order.
        /// </summary>
        public static IReadOnlyList<SearchEntry> AllEntries => Catalog;

        /// <summary>
        /// Scores every catalog entry in the chosen group and returns the matches, best first, each
        /// with a highlight span in its original title when the match came from the title.
        /// </summary>
        public static List<SearchResult> Search(string query, ToolsSearchGroup groupFilter)
        {
            var results = new List<SearchResult>();
            string q = Normalize(query);
            // Empty or whitespace-only queries return an empty list without scanning.
            if (q.Length == 0) return results;
            for (int i = 0; i < Catalog.Length; i++)
            {
                var e = Catalog[i];
                // All disables the group filter; any other value keeps only entries of that group.
                if (groupFilter != ToolsSearchGroup.All && e.Group != groupFilter) continue;
                int bestScore = 0, bestStart = -1, bestLen = 0;
                // Only the title is normalized with its map, because only title matches are
                // highlighted.
                var tMap = NormalizeWithMap(e.Title);
                var ts = ScoreField(q, tMap.Item1);
                // The comparison is strict, so when a keyword ties the title score the title
                // result and its highlight are kept.
                if (ts.Item1 > bestScore)
                {
                    bestScore = ts.Item1;
                    if (ts.Item2 >= 0)
                    {
                        int[] map = tMap.Item2;
                        int rs = map[ts.Item2];
                        int endNorm = Math.Min(ts.Item2 + ts.Item3 - 1, map.Length - 1);
                        int re = map[endNorm] + 1;
                        bestStart = rs;
                        bestLen = re - rs;
                    }
                }
                // A keyword that beats the title replaces the score and clears the highlight,
                // since keyword text is not displayed.
                if (e.Keywords != null)
                {
                    foreach (var kw in e.Keywords)
                    {
                        var ks = ScoreField(q, Normalize(kw));
                        // Each keyword is normalized again on every search.
                        if (ks.Item1 > bestScore)
                        {
                            bestScore = ks.Item1;
                            bestStart = -1;
                            bestLen = 0;
                        }
                    }
                }
                // The fallback runs only when nothing matched and the query has several words,
                // since normalization leaves no leading space. Words are searched across the title
                // and all keywords joined together, so they may come from different fields.
                if (bestScore == 0 && q.IndexOf(' ') > 0)
                {
                    string all = tMap.Item1 + " | " + (e.Keywords == null
                        ? string.Empty
                        : string.Join(" | ", e.Keywords.Select(Normalize)));
                    var words = q.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    int hit = words.Count(w => all.IndexOf(w, StringComparison.Ordinal) >= 0);
                    // Example: "zalo temp" fails every direct tier on the entry "Dọn rác & Zalo",
                    // but "zalo" is in its title and "temp" is a keyword, so the entry scores 450.
                    // With three or more words, one missing word still gives 380.
                    if (hit == words.Length) bestScore = 450;
                    else if (words.Length >= 3 && hit == words.Length - 1) bestScore = 380;
                }
                if (bestScore <= 0) continue;
                results.Add(new SearchResult
                {
                    Entry = e,
                    Score = bestScore,
                    HlStart = bestStart,
                    HlLength = bestLen,
                });
            }
            // Orders by score descending, then by shorter normalized title, then by ordinal title,
            // so equal scores favour the tighter title.
            results.Sort((a, b) =>
            {
                int c = b.Score.CompareTo(a.Score);
                if (c != 0) return c;
                // The titles are normalized again on each comparison rather than cached.
                c = Normalize(a.Entry.Title).Length.CompareTo(Normalize(b.Entry.Title).Length);
                if (c != 0) return c;
                return string.CompareOrdinal(a.Entry.Title, b.Entry.Title);
            });
            return results;
        }

        /// <summary>Các "từ khóa nóng" gần giống nhất — chọn theo tiền tố &
        /// thứ tự ký tự (chip gợi ý).</summary>
        public static List<string> Suggest(string query, int max = 3)
        {
            // Keywords are compared raw against the normalized query, so the PopularKeywords
            // entries must already be in folded form.
            string q = Normalize(query);
            var pairs = new List<Tuple<int, string>>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var kw in PopularKeywords)
            {
                // Repeated keywords are skipped so the same chip cannot appear twice.
                if (!seen.Add(kw)) continue;
                int s = 0;
                // A prefix in either direction scores 100. An empty query is a prefix of every
                // keyword, so all score 100 and the alphabetically first ones are returned.
                if (kw.StartsWith(q, StringComparison.Ordinal) ||
                    q.StartsWith(kw, StringComparison.Ordinal))
                {
                    s = 100;
                }
                else
                {
                    // Length of the common leading run; e.g. "drv" shares "dr" with "driver",
                    // which gives 40+2 = 42.
                    int prefix = 0;
                    for (int i = 0; i < Math.Min(kw.Length, q.Length); i++)
                    {
                        if (kw[i] != q[i]) break;
                        prefix++;
                    }
                    // A shared start of two or more characters always outranks the in-order match
                    // tier of 20, and a longer shared start ranks higher.
                    if (prefix >= 2) s = 40 + prefix;
                    else
                    {
                        // The last tier needs all query characters to appear in order inside the
                        // keyword.
                        int qi = 0;
                        for (int i = 0; i < kw.Length && qi < q.Length; i++)
                            if (kw[i] == q[qi]) qi++;
                        if (qi == q.Length) s = 20;
                    }
                }
                if (s > 0) pairs.Add(Tuple.Create(s, kw));
            }
            pairs.Sort((a, b) =>
            {
                int c = b.Item1.CompareTo(a.Item1);
                if (c == 0) return string.CompareOrdinal(a.Item2, b.Item2);
                return c;
            });
            var result = new List<string>();
            foreach (var p in pairs)
            {
                if (result.Count >= max) break;
                result.Add(p.Item2);
            }
            // When nothing scores, and also when max is zero or less, three fixed keywords are
            // returned instead of an empty list.
            if (result.Count == 0)
                result.AddRange(new[] { "dns", "pin", "driver" });
            return result;
        }

        /// <summary>
        /// Each entry gives page tag, sub-tab, display title, folded keywords, group, scroll target
        /// and optional action. Keywords are normalized again when searching, so accents in them
        /// would still match. Several entries may share a page tag or a scroll target.
        /// </summary>
        private static readonly SearchEntry[] Catalog = new[]
        {
            E("Device", "", "Test thiết bị", new[] { "test thiet bi", "thiet bi", "man hinh", "ban phim", "loa", "mic", "microphone", "micro", "cam", "camera", "chuot", "touchpad", "screen", "keyboard", "speaker", "mouse", "kiem tra thiet bi" }, ToolsSearchGroup.System, null),
            E("Disk", "", "Dung lượng ổ", new[] { "dung luong", "dung luong o", "disk", "sniffer", "o dia", "o cung", "storage", "ban do khoi", "o day" }, ToolsSearchGroup.System, null),
            E("Clean", "", "Dọn rác & Zalo", new[] { "don rac", "don dep", "rac", "zalo", "temp", "cache", "don rac zalo", "quet rac" }, ToolsSearchGroup.Cleanup, null),
            E("Update", "", "Windows Update", new[] { "update", "cap nhat", "cap nhat windows", "windows update", "wuauserv", "chan update", "chan cap nhat", "tam dung update" }, ToolsSearchGroup.System, null),
            E("Version", "", "Khóa phiên bản", new[] { "khoa phien ban", "khoa", "version", "phien ban", "22h2", "23h2", "24h2", "25h2", "26h2", "targetreleaseversion", "khoa nang cap" }, ToolsSearchGroup.Security, null),
            E("DriverBlock", "", "Chặn Driver Update", new[] { "driver", "chan driver", "block driver", "driverblock", "thiet bi", "picker", "device manager", "khoa driver", "chan cap nhat driver" }, ToolsSearchGroup.Security, null),
            E("Startup", "", "Ứng dụng khởi động", new[] { "startup", "khoi dong", "khoi dong cung windows", "autostart", "ung dung khoi dong", "tat khoi dong", "toc do khoi dong" }, ToolsSearchGroup.System, null),
            E("Bloatware", "Restore", "Cài lại ứng dụng đã gỡ", new[] { "cai lai", "khoi phuc ung dung", "lo tay xoa", "mat app", "calculator", "may tinh", "photos", "anh", "store", "microsoft store", "snipping", "notepad", "camera", "paint", "reinstall" }, ToolsSearchGroup.System, "PnlAppRestore"),
            E("Bloatware", "", "Gỡ Bloatware", new[] { "bloatware", "go", "go cai dat", "app rac", "mcafee", "go bloatware", "phan mem rac" }, ToolsSearchGroup.Security, null),
            E("Firewall", "", "Chặn ứng dụng (Firewall)", new[] { "firewall", "tuong lua", "chan ung dung", "chan internet", "chan mang", "block app", "app blocker", "firewall app blocker", "chan phan mem vao mang", "whitelist", "danh sach trang", "outbound", "inbound", "wf.msc" }, ToolsSearchGroup.Security, null),
            E("Saver", "", "Tiết kiệm pin", new[] { "pin", "saver", "battery", "tiet kiem pin", "hibernate", "ngu dong", "fast startup", "ultimate", "performance", "hieu nang", "che do pin" }, ToolsSearchGroup.System, null),
            E("Lunar", "", "Lịch vạn niên", new[] { "lich van nien", "o lich am", "icon lich am", "lich am", "am lich", "lunar", "lunar calendar", "lich van nien", "dong ho", "dong ho thanh tac vu", "clock", "can chi", "ngay le", "tiet khi", "lich am duong" }, ToolsSearchGroup.System, null),
            E("Tray", "", "Khay hệ thống", new[] { "khay he thong", "khay", "tray", "system tray", "icon khay", "icon khay he thong", "taskbar", "thanh tac vu", "nhiet do cpu tren thanh tac vu", "nhiet do cpu", "toc do mang", "toc do mang tren thanh tac vu", "net speed", "pin %", "phan tram pin", "pin tren thanh tac vu", "ghim icon", "mau nhanh khay", "qa98tray" }, ToolsSearchGroup.System, null),
            E("Tweaks", "", "Tinh chỉnh Windows", new[] { "tinh chinh", "tinh chinh windows", "tweak", "tweaks", "toi uu", "explorer", "duoi file", "file explorer", "thanh tac vu", "taskbar", "snap", "game mode", "che do choi game", "copilot", "recall", "dinh dang ngay", "dinh dang so", "gio 24h", "bo cau hinh", "hoan tac", "cai dat windows" }, ToolsSearchGroup.System, null),
            E("Repair", "", "Mạng & Sửa lỗi Win", new[] { "sua loi", "mang", "repair", "cuu ho", "sua", "khac phuc" }, ToolsSearchGroup.Repair, null),
            E("Clean", "", "Dọn rác Temp", new[] { "don rac temp", "temp", "tep tam", "bo nho dem", "cache trinh duyet", "quet rac", "xoa rac" }, ToolsSearchGroup.Cleanup, "BtnCleanTemp"),
            E("Clean", "", "Quản lý Zalo", new[] { "zalo", "quan ly zalo", "zalo received files", "tep zalo", "dung luong zalo" }, ToolsSearchGroup.Cleanup, "BtnRecycleZalo"),
            E("Clean", "Dup", "Tìm tệp trùng lặp", new[] { "duplicate", "dup", "trung lap", "tep trung", "tep trung lap", "trung", "tim tep trung" }, ToolsSearchGroup.Cleanup, "BtnDupScan"),
            E("Clean", "Stale", "Tệp lớn lâu không dùng", new[] { "stale", "tep lon", "tep lon lau khong dung", "lau khong dung", "lon", "tep cu" }, ToolsSearchGroup.Cleanup, "BtnStaleScan"),
            E("Clean", "", "Làm trống Thùng rác", new[] { "thung rac", "recycle bin", "recycle", "thung", "lam trong thung rac", "xoa thung rac" }, ToolsSearchGroup.Cleanup, "BtnCleanTemp"),
            E("Clean", "", "Dọn file cập nhật cũ", new[] { "don file cap nhat cu", "dism", "cap nhat cu", "startcomponentcleanup", "windows.old", "windows old", "don dism", "file cap nhat" }, ToolsSearchGroup.Cleanup, "BtnCleanupWindowsUpdate"),
            E("Repair", "", "Đổi DNS 1 chạm", new[] { "dns", "doi dns", "cloudflare", "google dns", "adguard", "mang cham", "vao web bi chan", "dns bi treo", "1.1.1.1", "8.8.8.8" }, ToolsSearchGroup.Repair, "TxtRepairDnsStatus"),
            E("Repair", "", "Làm mới mạng & Wi-Fi", new[] { "wifi", "mat khau wifi", "flush dns", "winsock", "reset mang", "mat mang", "cham than vang", "lam moi mang", "reset tcp/ip" }, ToolsSearchGroup.Repair, "BtnRepairScanWifi"),
            E("Repair", "", "Dò đường mạng (traceroute)", new[] { "traceroute", "tracert", "do duong", "do duong mang", "chang mang", "router", "tuyen mang" }, ToolsSearchGroup.Repair, "BtnRepairNetTrace"),
            E("Repair", "", "Bản quyền Windows & BIOS Key", new[] { "ban quyen", "windows", "bios key", "slmgr", "activation", "kich hoat", "product key" }, ToolsSearchGroup.Security, "TxtRepairLicenseStatus"),
            E("BitLocker", "", "BitLocker — tắt hết / bật lại mọi ổ", new[] { "bitlocker", "btlk", "tat het bitlocker", "tat bitlocker tat ca o", "o bi khoa", "mo khoa o", "unlock", "khoa 48 so", "ma khoi phuc", "recovery key", "bdesvc" }, ToolsSearchGroup.Security, "LstBitLockerDrives"),
            E("BitLocker", "", "Tắt BitLocker vĩnh viễn (giải mã)", new[] { "tat bitlocker", "tat vinh vien", "giai ma", "tat ma hoa", "decrypt", "manage-bde", "bitlocker off", "giai ma o dia", "chan tu ma hoa", "device encryption" }, ToolsSearchGroup.Security, "TxtRepairBitLockerStatus"),
            E("BitLocker", "", "Bật BitLocker (mã hóa ổ)", new[] { "bat bitlocker", "bat lai bitlocker", "ma hoa", "ma hoa o dia", "encrypt", "bitlocker on", "bat ma hoa" }, ToolsSearchGroup.Security, "TxtRepairBitLockerStatus"),
            E("BitLocker", "", "Tạm dừng / Bật lại bảo vệ BitLocker", new[] { "tam dung bitlocker", "tam dung bao ve", "suspend", "bat lai bao ve", "protectors", "bao ve bitlocker" }, ToolsSearchGroup.Security, "TxtRepairBitLockerStatus"),
            E("Defender", "", "Windows Defender — ép bật lại", new[] { "defender", "windows defender", "bat defender", "bat lai defender", "ep bat defender", "diet virus", "antivirus", "bao mat windows", "windows security", "real-time protection", "bao ve thoi gian thuc", "tamper protection", "dcontrol", "defender control", "defender remover", "msmpeng", "windefend" }, ToolsSearchGroup.Security, "PnlDefenderChecks"),
            E("Repair", "", "Trạng thái TPM 2.0", new[] { "tpm", "tpm 2.0", "tpm 2", "trusted platform", "windows 11", "san sang windows 11", "kiem tra tpm" }, ToolsSearchGroup.Security, "TxtRepairTpmStatus"),
            E("Repair", "", "Tinh chỉnh 1 chạm", new[] { "tinh chinh", "menu chuot phai", "dual boot", "vbs", "game dvr", "dong bo gio", "fps", "tinh chinh 1 cham", "chuot phai win 10", "gio viet nam" }, ToolsSearchGroup.Repair, "BtnRepairToggleClassicMenu"),
            E("Repair", "", "RAM, BSOD & tệp hệ thống", new[] { "ram", "bsod", "man hinh xanh", "minidump", "sfc", "dism", "telemetry", "giai phong ram", "tep he thong", "checkhealth", "scanhealth" }, ToolsSearchGroup.Repair, "BtnRepairRam"),
            E("Repair", "", "Menu chuột phải", new[] { "context menu", "menu chuot phai", "chuot phai", "shell extension", "chuot phai bi treo", "xoay tron" }, ToolsSearchGroup.Repair, "BtnRepairScanContextMenu"),
            E("Repair", "", "Công cụ hệ thống", new[] { "cong cu he thong", "device manager", "disk management", "services", "task manager", "event viewer", "registry editor", "quan ly thiet bi", "quan ly o dia", "dich vu", "nhat ky su kien", "regedit", "devmgmt", "diskmgmt" }, ToolsSearchGroup.System, "BtnSysToolsDeviceManager"),
            E("Repair", "", "Khởi động lại vào BIOS/UEFI", new[] { "bios", "uefi", "vao bios", "vao uefi", "khoi dong lai bios", "firmware", "cai dat bios", "restart to bios" }, ToolsSearchGroup.System, "BtnRestartFirmware"),
            E("Repair", "", "Sao lưu / Khôi phục Driver", new[] { "sao luu driver", "khoi phuc driver", "backup driver", "restore driver", "pnputil", "export driver", "driver", "cai lai windows", "luu driver" }, ToolsSearchGroup.System, "BtnDriverBackup"),
            E("Repair", "", "Điểm khôi phục hệ thống", new[] { "diem khoi phuc", "restore point", "khoi phuc he thong", "system restore", "checkpoint", "tao diem khoi phuc", "hoan tac" }, ToolsSearchGroup.System, "BtnCreateRestorePoint"),
            E("Printer", "", "Sửa máy in", new[] { "may in", "printer", "sua may in", "khong in duoc", "in khong duoc" }, ToolsSearchGroup.Repair, null),
            E("Printer", "", "Sửa lỗi máy in chia sẻ LAN", new[] { "0x0000011b", "11b", "0x709", "709", "0x7c", "chia se may in", "may in lan", "in qua mang", "may in mang lan", "share printer", "khong ket noi may in", "rpc" }, ToolsSearchGroup.Repair, "PnlPrinterResult"),
            E("Printer", "", "Sửa máy in theo mã lỗi", new[] { "ma loi may in", "0x", "6d9", "7e", "771", "3eb", "bcb", "6ba", "0x00000005", "loi may in", "error code printer" }, ToolsSearchGroup.Repair, "TxtPrinterErrorCode"),
            E("Printer", "", "Chia sẻ máy in LAN / thêm máy in chia sẻ", new[] { "chia se may in", "share printer", "them may in chia se", "ket noi may in mang", "may in lan", "tai khoan may chu in", "mat khau may in", "cmdkey", "credential" }, ToolsSearchGroup.Repair, "PnlPrinterResult"),
            E("Printer", "", "Tự tìm & cài máy in trong mạng", new[] { "tim may in", "cai may in", "tu cai may in", "tu tim may in", "quet may in", "cai may in mang", "tim may in trong mang", "cai tat ca may in", "add printer", "network printer", "scan printer", "install printer", "jetdirect", "9100", "ipp", "lpr", "may in wifi" }, ToolsSearchGroup.Repair, "PnlNetPrinterScan"),
            E("Printer", "", "Gỡ máy in trùng (Copy 1)", new[] { "copy 1", "may in trung", "ban sao may in", "duplicate printer" }, ToolsSearchGroup.Repair, "PnlPrinterResult"),
            E("Printer", "", "Sửa lỗi máy in", new[] { "may in", "printer", "sua loi may in", "spooler", "ket giay", "het muc", "het giay", "wsd", "snmp", "trang test", "in trang test", "hang doi in", "may in mat", "muc", "giay", "offline", "may in offline", "spooler tu tat", "spooler sap", "spooler crash", "thu muc spool", "spool folder", "may in ma", "ghost printer", "nhat ky in", "printnotify", "print processor", "0x6ba", "0x52e", "0x57", "0x5b3" }, ToolsSearchGroup.Repair, "PnlPrinterResult"),
            E("Device", "", "Test máy trên Web", new[] { "test may", "test may tren web", "web", "kiem tra online", "test online" }, ToolsSearchGroup.System, null, "WebTest"),
        };

        /// <summary>
        /// These are compared without normalization in Suggest, so they must stay lowercase,
        /// without diacritics and with single spaces.
        /// </summary>
        private static readonly string[] PopularKeywords = new[]
        {
            "dns", "pin", "driver", "zalo", "update", "bitlocker", "wifi", "duplicate",
            "stale", "sfc", "tpm", "khoi dong", "bloatware", "temp", "ban quyen", "diem khoi phuc",
        };

        /// <summary>
        /// One searchable tool. PageTag is one of the tags that PageLabel knows, and SubTab is
        /// empty when the tool sits on the page's main view.
        /// </summary>
        public sealed class SearchEntry
        {
            /// <summary>
            /// Search reads only Title, Keywords and Group; the remaining fields are carried
            /// through to the result unchanged.
            /// </summary>
            public string PageTag;
            public string SubTab;
            public string Title;
            public string[] Keywords;
            public ToolsSearchGroup Group;
            /// <summary>
            /// Only the final catalog entry sets Action; every other entry leaves it null.
            /// </summary>
            public string ScrollTarget;
            public string Action;
        }

        /// <summary>
        /// One search hit holding its catalog entry, its tier score and a highlight span.
        /// </summary>
        public sealed class SearchResult
        {
            public SearchEntry Entry;
            public int Score;
            public int HlLength;
            /// <summary>
            /// HlStart and HlLength index the original Title, not the normalized one. -1 means no
            /// highlight, which is the case for keyword and fallback matches.
            /// </summary>
            public int HlStart = -1;
        }

        /// <summary>
        /// Categories used to filter Search and to label groups.
        /// </summary>
        public enum ToolsSearchGroup
        {
            /// <summary>
            /// Zero is the no-filter value that Search checks for and that GroupLabel falls back
            /// to.
            /// </summary>
            All = 0,
            Cleanup = 1,
            Security = 2,
            System = 3,
            Repair = 4,
        }
    }
}
