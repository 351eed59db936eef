/*
 * Builds web search strings for hardware spec lookups from a cleaned subject name plus a suffix
 * chosen by category and attribute. A suffix comes from a server-supplied rule when one exists and
 * is not blank, otherwise from Defaults. Server rules sit in a concurrent dictionary: Apply
 * replaces them wholesale, and EnsureLoaded fills them once from a persisted state file. Both take
 * LoadLock and set _loaded, so after Apply in a process the disk copy is never read. Panel helpers
 * turn monitor fields into a query base or a sorted JSON snapshot, limited to a fixed list of
 * known field ids.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services
{
    // Hậu tố gắn sau tên linh kiện khi tra cứu thông số.
    public static class SearchQueryService
    {
        /// <summary>
        /// Category names join an attribute into keys of the form Category/attribute, which both
        /// Defaults and server rules use.
        /// </summary>
        public const string Display = "Display";
        public const string Cpu = "CPU";
        public const string Gpu = "GPU";
        public const string Ram = "RAM";
        public const string Storage = "Storage";
        public const string Battery = "Battery";

        const string StateFile = "search_rules.json";

        /// <summary>
        /// Case-insensitive, so a server rule for cpu/default matches a CPU/default lookup.
        /// </summary>
        static readonly ConcurrentDictionary<string, string> Server =
            new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        static readonly object LoadLock = new object();
        /// <summary>
        /// Volatile so the unlocked first check in EnsureLoaded sees a true set under the lock by
        /// another thread.
        /// </summary>
        static volatile bool _loaded;

        public static readonly IReadOnlyDictionary<string, string> Defaults =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["Display/brightness"] = "Nits",
                ["Display/panel_type"] = "Panel Type",
                ["Display/contrast"] = "Contrast Ratio",
                ["Display/gamut"] = "Color Gamut",
                ["Display/refresh_hz"] = "Hz",
                ["CPU/default"] = "specs ark TDP GHz",
                ["GPU/default"] = "specs TGP VRAM techpowerup",
                ["RAM/default"] = "specs SODIMM MHz DDR",
                ["Storage/default"] = "specs read write speed TBW NVMe",
                ["Storage/sata"] = "specs read write speed TBW SATA",
                ["Storage/form_factor"] = "specs form factor M.2 2280 2242 2230 2.5\"",
                ["Battery/default"] = "battery specs Wh mAh",
            };

        /// <summary>
        /// A null or empty attribute means default. A missing key does not fall back to the
        /// category default, and Display has no default entry, so Suffix("Display") returns "".
        /// Example: Suffix("Storage", "sata") returns the server rule if present, else "specs read
        /// write speed TBW SATA".
        /// </summary>
        public static string Suffix(string category, string attribute = "default")
        {
            EnsureLoaded();
            var key = category + "/" + (string.IsNullOrEmpty(attribute) ? "default" : attribute);
            if (Server.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v)) return v.Trim();
            return Defaults.TryGetValue(key, out var d) ? d : "";
        }

        /// <summary>
        /// Example: Query("  Intel  Core\ti7 ", "CPU") gives "Intel Core i7 specs ark TDP GHz". A
        /// blank subject gives "" rather than a bare suffix.
        /// </summary>
        public static string Query(string subject, string category, string attribute = "default")
        {
            var s = Collapse(subject);
            if (s.Length == 0) return "";
            var suffix = Suffix(category, attribute);
            return suffix.Length == 0 ? s : s + " " + suffix;
        }

        public static string Url(string subject, string category, string attribute = "default", bool clean = true)
            => SpecSearch.Url(Query(subject, category, attribute), clean);

        /// <summary>
        /// Empty parts and parts starting with N/A in any case are skipped, and the result is cut
        /// to 255 characters. Example: ("Generic", "N/A", "LP140") gives "Generic LP140".
        /// </summary>
        public static string PanelBase(string monitorName, string monitorId, string descriptor)
        {
            var parts = new List<string>(3);
            foreach (var p in new[] { monitorName, monitorId, descriptor })
            {
                var c = Collapse(p);
                if (c.Length == 0 || c.StartsWith("N/A", StringComparison.OrdinalIgnoreCase)) continue;
                parts.Add(c);
            }
            var q = string.Join(" ", parts);
            return q.Length > 255 ? q.Substring(0, 255) : q;
        }

        /// <summary>
        /// These ids are the whitelist for CleanKeyFields, and their order is the order in which
        /// PanelFieldsJson reads fields.
        /// </summary>
        public static readonly IReadOnlyList<string> PanelFieldIds = new[]
        { "name", "monitor_id", "descriptor", "monitor_type", "panel_code", "oem_part", "vendor", "size_inch", "resolution" };

        public const int MaxPanelKeyFields = 6;

        // Dùng khi không còn khoá hợp lệ nào.
        public static readonly IReadOnlyList<string> DefaultPanelKeyFields = new[] { "name", "monitor_id", "descriptor" };
        // Khoá cố định: tên, mã định danh, mã mô tả và loại màn hình.
        public static readonly IReadOnlyList<string> LockedPanelKeyFields = new[]
        { "name", "monitor_id", "descriptor", "monitor_type" };

        /// <summary>
        /// Each id is trimmed and lowercased; unknown and repeated ids are dropped, order is kept,
        /// and reading stops at MaxPanelKeyFields. Example: [" NAME", "name", "bogus", "vendor"]
        /// gives ["name", "vendor"]; an empty result falls back to DefaultPanelKeyFields.
        /// </summary>
        public static IReadOnlyList<string> CleanKeyFields(IEnumerable<string>? ids)
        {
            var known = new HashSet<string>(PanelFieldIds, StringComparer.Ordinal);
            var result = new List<string>();
            foreach (var raw in ids ?? Array.Empty<string>())
            {
                var id = (raw ?? "").Trim().ToLowerInvariant();
                if (id.Length == 0 || !known.Contains(id) || result.Contains(id)) continue;
                result.Add(id);
                if (result.Count >= MaxPanelKeyFields) break;
            }
            return result.Count > 0 ? result : DefaultPanelKeyFields;
        }

        /// <summary>
        /// Always returns the locked list, whatever CleanKeyFields would give.
        /// </summary>
        public static IReadOnlyList<string> PanelKeyFields => LockedPanelKeyFields;
        /// <summary>
        /// Each id's label is put in braces, with spaces between; an unknown id shows as itself.
        /// </summary>
        public static string PanelKeyLabel(IReadOnlyList<string>? keys = null)
        {
            var used = keys ?? PanelKeyFields;
            var sb = new StringBuilder();
            foreach (var id in used)
            {
                if (sb.Length > 0) sb.Append(' ');
                sb.Append('{').Append(PanelFieldLabel(id)).Append('}');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Lookup uses the dictionary's own comparer; missing, empty and N/A values are skipped,
        /// the joined text is collapsed again, and the result is capped at 255 characters.
        /// </summary>
        public static string PanelBase(IReadOnlyDictionary<string, string>? fields,
            IReadOnlyList<string>? keys = null)
        {
            if (fields == null) return "";
            var parts = new List<string>();
            foreach (var id in keys ?? PanelKeyFields)
            {
                var v = fields.TryGetValue(id, out var x) ? Collapse(x) : "";
                if (v.Length == 0 || v.StartsWith("N/A", StringComparison.OrdinalIgnoreCase)) continue;
                parts.Add(v);
            }
            var q = Collapse(string.Join(" ", parts));
            return q.Length > 255 ? q.Substring(0, 255) : q;
        }

        public static string PanelFieldLabel(string id) => id switch
        {
            "name" => "Tên màn hình",
            "monitor_id" => "Mã định danh màn hình",
            "descriptor" => "Mã mô tả nhà sản xuất",
            "monitor_type" => "Loại màn hình",
            "panel_code" => "Mã tấm nền",
            "oem_part" => "Mã linh kiện OEM",
            "vendor" => "Nhà sản xuất",
            "size_inch" => "Kích thước",
            "resolution" => "Độ phân giải tối đa",
            _ => id ?? ""
        };

        // Giá trị dài chỉ giữ 120 ký tự đầu.
        public static string PanelFieldsJson(IReadOnlyDictionary<string, string>? fields)
        {
            // SortedDictionary with ordinal order gives keys in a fixed alphabetical order,
            // whatever order the input uses. No usable field gives "" rather than {}. Relaxed
            // escaping leaves non-ASCII text such as Vietnamese labels unescaped.
            if (fields == null) return "";
            var d = new SortedDictionary<string, string>(StringComparer.Ordinal);
            foreach (var id in PanelFieldIds)
            {
                var v = fields.TryGetValue(id, out var x) ? Collapse(x) : "";
                if (v.Length == 0 || v.StartsWith("N/A", StringComparison.OrdinalIgnoreCase)) continue;
                d[id] = v.Length > 120 ? v.Substring(0, 120) : v;
            }
            return d.Count == 0 ? "" : JsonSerializer.Serialize(d, new JsonSerializerOptions
            {
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            });
        }

        /// <summary>
        /// Control characters become spaces, whitespace runs shrink to one space, and the ends are
        /// trimmed; null gives "". Example: "A\tB\r\n C" gives "A B C".
        /// </summary>
        public static string Collapse(string? s)
            => Regex.Replace(Regex.Replace(s ?? "", @"[\x00-\x1F\x7F]", " "), @"\s+", " ").Trim();

        // Trả số quy tắc áp dụng được, -1 khi json không hợp lệ.
        public static int Apply(string json, string etag, bool persist = true)
        {
            // Invalid json leaves the current rules and Etag untouched. A valid document with an
            // empty rules array still clears every server rule and returns 0.
            var rules = Parse(json);
            if (rules == null) return -1;
            lock (LoadLock)
            {
                Server.Clear();
                foreach (var r in rules) Server[r.Key] = r.Value;
                Etag = etag ?? "";
                _loaded = true;
            }
            // The raw json is stored with the Etag so a later load goes through the same Parse
            // checks; a save failure is only logged and the count is still returned.
            if (persist) try { HwDbCache.WriteState(StateFile, JsonSerializer.Serialize(new Saved { Etag = Etag, Json = json })); }
                catch (Exception x) { Diag.Silent("SearchRules.Save", x); }
            return rules.Count;
        }

        // Trả null khi json hỏng để giữ luật đang có.
        public static Dictionary<string, string>? Parse(string json)
        {
            // A rule is kept only when category is non-empty, attribute_key has 2 to 40 lowercase
            // letters, digits or underscores, and the collapsed suffix has 1 to 255 characters.
            // Later rules overwrite earlier ones with the same key in any case. Null json parses
            // as "" and throws JsonException, giving null.
            try
            {
                using var doc = JsonDocument.Parse(json ?? "");
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object
                    || !root.TryGetProperty("rules", out var arr) || arr.ValueKind != JsonValueKind.Array)
                    return null;
                var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var r in arr.EnumerateArray())
                {
                    if (r.ValueKind != JsonValueKind.Object) continue;
                    var cat = Str(r, "category");
                    var attr = Str(r, "attribute_key");
                    var sfx = Collapse(Str(r, "suffix"));
                    if (cat.Length == 0 || attr.Length == 0 || sfx.Length == 0 || sfx.Length > 255
                        || !Regex.IsMatch(attr, @"^[a-z0-9_]{2,40}$")) continue;
                    d[cat + "/" + attr] = sfx;
                }
                return d;
            }
            catch (JsonException) { return null; }
        }

        // Kiểm thử: đưa về trạng thái không-có-bộ-nhớ-đệm, không xoá đĩa
        public static void ResetForTests()
        {
            // Marking the class loaded stops EnsureLoaded from reading the state file after a
            // reset.
            lock (LoadLock) { Server.Clear(); Etag = ""; _loaded = true; }
        }

        static void EnsureLoaded()
        {
            // Double-checked: the unlocked test avoids the lock once loaded, and the second test
            // stops two threads both loading.
            if (_loaded) return;
            lock (LoadLock)
            {
                if (_loaded) return;
                try
                {
                    var raw = HwDbCache.ReadState(StateFile);
                    if (string.IsNullOrEmpty(raw)) return;
                    var saved = JsonSerializer.Deserialize<Saved>(raw);
                    var d = saved == null ? null : Parse(saved.Json);
                    if (d == null) return;
                    foreach (var r in d) Server[r.Key] = r.Value;
                    Etag = saved?.Etag ?? "";
                }
                catch (Exception ex) { Diag.Silent("SearchRules.Load", ex); }
                finally { _loaded = true; }
            }
        }

        /// <summary>
        /// A missing property or a non-string value gives "".
        /// </summary>
        static string Str(JsonElement o, string name)
            => o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

        /// <summary>
        /// Holds the tag given to Apply or loaded from the state file; it is "" when neither has
        /// happened.
        /// </summary>
        public static string Etag { get; private set; } = "";

        /// <summary>
        /// The persisted shape keeps the raw rules json rather than the parsed dictionary.
        /// </summary>
        sealed class Saved
        {
            public string Etag { get; set; } = "";
            public string Json { get; set; } = "";
        }
    }
}
