/*
 * Defines the settings-profile file format. Build collects the preferences the user has set, the
 * tray images that kept slots refer to, and a size-capped library into a SettingsFileModel, then
 * hashes its groups. Serialize writes those groups with a header and per-group checksums. Parse
 * identifies an incoming file, rejects other known formats with a specific reason, loads only
 * known groups and fields, and flags groups whose checksum does not match. Both sides hash the
 * canonical form from Normalize (keys sorted ordinally at every level, arrays in order, compact
 * JSON), so key order and indentation in the file do not affect the checksum. The classes at the
 * end hold preview and apply results for the UI.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using SysInfoWpf.Services.Prefs;

namespace SysInfoWpf.Services.SettingsFile
{
    /// <summary>
    /// Định dạng tệp cài đặt: tên tệp gợi ý, dựng nội dung, băm, đóng khung và đọc lại.
    /// </summary>
    public static class SettingsFileFormat
    {
        public const string FormatId = "qa98-settings";
        public const int FormatVersion = 1;
        public const string Extension = ".qa98settings";
        public const string SeedFileName = "QA98.qa98settings";
        /// <summary>
        /// Cap on a whole file, 2 * 1024 * 1024 = 2,097,152 UTF-8 bytes. Parse checks it before
        /// parsing any JSON.
        /// </summary>
        public const long MaxBytes = 2 * 1024 * 1024;
        /// <summary>
        /// Separate budget for library entries in Build, 1536 * 1024 = 1,572,864 bytes, which is
        /// below MaxBytes.
        /// </summary>
        private const long MaxLibraryBytes = 1536 * 1024;

        /// <summary>
        /// Pairs a Vietnamese and an English message so Reject can fill both reason fields.
        /// </summary>
        static (string vi, string en) B(string vi, string en) => (vi, en);

        // ===== Định dạng tên tệp =========================================
        // Dạng tên: "QA98-settings-yyyyMMdd-HHmm.qa98settings" theo giờ địa phương.

        public static string SuggestedFileName(System.DateTime local)
            => "QA98-settings-" + local.ToString("yyyyMMdd-HHmm", System.Globalization.CultureInfo.InvariantCulture) + Extension;

        /// <summary>Tên ảnh của một slot tray, rỗng nếu slot này không có ảnh.</summary>
        public static string ImageOf(string slot)
        {
            // A slot is a pipe-separated string and the image name is the sixth field, so
            // "a|b|c|d|e|pic" gives "pic". Five or fewer fields, or a null slot, give "".
            var p = (slot ?? "").Split('|');
            return p.Length > 5 ? p[5] : "";
        }

        // ===== Ghi =======================================================

        public static SettingsFileModel Build(PrefsDoc doc, string device, string appVersion,
                                              string label, System.DateTime savedUtc,
                                              System.Collections.Generic.IDictionary<string, string> trayIcons = null,
                                              System.Collections.Generic.IDictionary<string, byte[]> images = null,
                                              System.Collections.Generic.IDictionary<string, string> library = null)
        {
            // Null header strings become "" and the label is trimmed, so Serialize never writes a
            // null header field.
            var m = new SettingsFileModel { Device = device ?? "", AppVersion = appVersion ?? "", Label = (label ?? "").Trim(), SavedUtc = savedUtc };

            // Chỉ cái người dùng đã thật đặt. Slot tray có ảnh đi kèm thì lấy giá trị slot hiện tại và giữ tên ảnh.
            var kept = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            // Keys are visited in ordinal order, so the same doc always fills the groups in the
            // same order.
            foreach (var kv in System.Linq.Enumerable.OrderBy(doc.Items, k => k.Key, System.StringComparer.Ordinal))
            {
                // Skips entries with no value and keys whose rule is missing or not class A or B.
                if (kv.Value.V == null || SettingsGroups.Rule(kv.Key) is not { Class: SettingClass.A or SettingClass.B }) continue;
                var def = PrefCatalog.Find(kv.Key);
                // The value is cloned because a JsonNode can belong to only one parent, and the
                // clone is attached to the model below.
                var v = kv.Value.V.DeepClone();
                // The live tray slot replaces the stored value only when it names an image and
                // that image bytes were supplied.
                if (trayIcons != null && kv.Key.StartsWith("tray.icon", System.StringComparison.Ordinal)
                    && trayIcons.TryGetValue(kv.Key, out var curSlot) && ImageOf(curSlot).Length > 0
                    && images != null && images.ContainsKey(ImageOf(curSlot)))
                {
                    // The image name is kept only if the catalog entry accepts the slot string.
                    // Otherwise the stored value is used and the image is not written.
                    if (def.Accepts(System.Text.Json.Nodes.JsonValue.Create(curSlot))) { v = System.Text.Json.Nodes.JsonValue.Create(curSlot); kept.Add(ImageOf(curSlot)); }
                }
                // Every value, whether stored or taken from a slot, must pass the catalog check
                // before it is written.
                if (!def.Accepts(v)) continue;
                // Rule is non-null here because the check at the top of the loop already skipped
                // missing rules.
                Prefs(m, SettingsGroups.Rule(kv.Key)!.Group)[kv.Key] = v;
            }
            // Ảnh đi chung nhóm tray: chỉ ghi ảnh mà một slot đã giữ dẫn chiếu tới.
            if (images != null)
                foreach (var n in System.Linq.Enumerable.OrderBy(kept, x => x, System.StringComparer.Ordinal))
                    Section(m, "tray", "images")[n] = System.Convert.ToBase64String(images[n]);

            // Thư viện: ghi theo thứ tự khóa, dừng khi vượt trần riêng của thư viện.
            if (library != null)
            {
                // Running total of UTF-8 bytes over library values in key order.
                long libBytes = 0;
                foreach (var kv in System.Linq.Enumerable.OrderBy(library, k => k.Key, System.StringComparer.Ordinal))
                {
                    // A value counts toward the budget even if it later fails to parse.
                    libBytes += System.Text.Encoding.UTF8.GetByteCount(kv.Value ?? "");
                    // Stops at the first entry that crosses the budget, so it and all later keys
                    // are left out, even smaller ones.
                    if (libBytes > MaxLibraryBytes) break;
                    // Only values that parse to a JSON object are stored. Malformed JSON is
                    // dropped without an error.
                    try { if (System.Text.Json.Nodes.JsonNode.Parse(kv.Value) is System.Text.Json.Nodes.JsonObject lb) Section(m, "newpc", "library")[kv.Key] = lb; } catch (System.Text.Json.JsonException) { }
                }
            }

            // The hash covers only the groups, not the header fields such as label or device.
            m.Sha256 = Sha(Canonical(m.Groups));
            return m;
        }

        /// <summary>
        /// Gets or creates group.name as an object, replacing any non-object value already at
        /// either level.
        /// </summary>
        static JsonObject Section(SettingsFileModel m, string group, string name)
        {
            if (m.Groups[group] is not JsonObject g) m.Groups[group] = g = new JsonObject();
            if (g[name] is not JsonObject s) g[name] = s = new JsonObject();
            return s;
        }

        static JsonObject Prefs(SettingsFileModel m, string group) => Section(m, group, "prefs");

        // ===== Băm ========================================================

        /// <summary>
        /// Dạng băm chuẩn: key object sắp theo Ordinal ở mọi tầng, array giữ nguyên thứ tự, chuỗi JSON không thụt dòng.
        /// </summary>
        public static string Canonical(JsonNode n) => Normalize(n)?.ToJsonString() ?? "null";

        /// <summary>
        /// Hashes the UTF-8 bytes of the string with SHA-256 and returns 64 lowercase hex
        /// characters.
        /// </summary>
        public static string Sha(string s)
            => System.Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();

        // ===== Đóng khung tệp ============================================

        static readonly JsonSerializerOptions Pretty = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public static string Serialize(SettingsFileModel m)
        {
            // Round-trips through the canonical text so the written groups have sorted keys.
            var groups = (JsonObject)JsonNode.Parse(Canonical(m.Groups))!;
            var gr = new JsonObject();
            // Each group checksum is the first 16 hex characters (8 bytes) of that group's
            // SHA-256. Parse uses these to locate damage.
            foreach (var kv in groups) gr[kv.Key] = Sha(Canonical(kv.Value))[..16];

            return new JsonObject
            {
                ["format"] = FormatId,
                ["format_version"] = FormatVersion,
                ["app_version"] = m.AppVersion ?? "",
                ["saved_utc"] = m.SavedUtc.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture),
                ["device"] = m.Device ?? "",
                ["label"] = m.Label ?? "",
                ["groups"] = groups,
                ["integrity"] = new JsonObject { ["sha256"] = Sha(Canonical(groups)), ["groups"] = gr },
            }.ToJsonString(Pretty);
        }

        // ===== Phân loại và đọc ===========================================

        static SettingsFileOpen Reject((string vi, string en) r, SettingsFileKind kind = SettingsFileKind.Unknown, SettingsOpenStatus st = SettingsOpenStatus.Rejected)
            => new() { Status = st, Kind = kind, ReasonVi = r.vi, ReasonEn = r.en };

        /// <summary>
        /// Returns a result with Ok status and a model, or a rejection with a bilingual reason and,
        /// where known, the file kind.
        /// </summary>
        public static SettingsFileOpen Parse(string json)
        {
            // A null input is rejected with the same size message.
            if (json == null || Encoding.UTF8.GetByteCount(json) > MaxBytes)
                return Reject(B("Tệp lớn hơn 2 MB, không phải hồ sơ cài đặt.", "The file is larger than 2 MB and is not a settings profile."));
            JsonObject? root;
            // Trailing commas are accepted. A valid JSON value that is not an object leaves root
            // null.
            try { root = JsonNode.Parse(json, null, new JsonDocumentOptions { AllowTrailingCommas = true }) as JsonObject; }
            catch (System.Exception) { return Reject(B("Tệp không phải JSON hợp lệ.", "The file is not valid JSON.")); }
            if (root == null) return Reject(B("Tệp không phải hồ sơ cài đặt của QA98.", "The file is not a QA98 settings profile."));

            // Str returns null when "format" is missing or is not a string, so such files go
            // through the shape checks below.
            var fmt = Str(root, "format");
            // Phải nói được mình vừa chọn nhầm gì, không để một "không mở được file" rồi thôi.
            if (fmt == "qa98-tray-design") return Reject(
                B("Đây là tệp thiết kế khay. Mở ở Tools › Khay hệ thống.", "This is a tray design file. Open it in Tools › System Tray."),
                SettingsFileKind.TrayDesign, SettingsOpenStatus.Rejected);
            // An app profile has no "format" but has "format_version" together with "software" or
            // "settings".
            if (fmt == null && root["format_version"] != null && (root["software"] != null || root["settings"] != null))
                return Reject(B("Đây là hồ sơ bộ app. Mở ở Thiết lập máy mới.", "This is an app set profile. Open it in New PC Setup."),
                    SettingsFileKind.AppProfile, SettingsOpenStatus.Rejected);
            // prefs.json là bộ nhớ nội bộ (items/schema), không phải tệp chép cho người khác.
            if (fmt == null && root["items"] is JsonObject && root["schema"] != null)
                return Reject(B("Đây là tệp prefs.json. Đóng QA98 rồi chép nó vào %AppData%\\SysInfo, không mở ở đây.",
                    "This is a prefs.json file. Close QA98 and copy it into %AppData%\\SysInfo instead of opening it here."),
                    SettingsFileKind.RawPrefs, SettingsOpenStatus.Rejected);
            // Any other or missing format id ends here with the generic message.
            if (fmt != FormatId) return Reject(B("Tệp không phải hồ sơ cài đặt của QA98.", "The file is not a QA98 settings profile."));

            // A missing, non-numeric or non-integer format_version reads as 0 and is rejected as
            // invalid below.
            var ver = root["format_version"] is JsonValue jv && jv.TryGetValue<long>(out var v) ? v : 0;
            // A newer version gets its own status so the caller can tell it apart from a damaged
            // file.
            if (ver > FormatVersion) return Reject(B("Cần bản QA98 mới hơn để mở tệp này.", "A newer version of QA98 is needed to open this file."), SettingsFileKind.Settings, SettingsOpenStatus.NeedsNewerApp);
            if (ver < 1) return Reject(B("Tệp thiếu số phiên bản định dạng hợp lệ.", "The file has no valid format version."), SettingsFileKind.Settings);

            var groups = root["groups"] as JsonObject;
            if (groups == null) return Reject(B("Tệp thiếu phần cài đặt.", "The file has no settings section."), SettingsFileKind.Settings);

            var m = new SettingsFileModel
            {
                AppVersion = Str(root, "app_version") ?? "",
                Device = Str(root, "device") ?? "",
                Label = Str(root, "label") ?? "",
                SavedUtc = System.DateTime.TryParse(Str(root, "saved_utc"), System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var sv) ? sv : default,
            };
            // Chỉ nhóm đã biết và trường đã biết được đưa vào mô hình; băm vẫn tính trên toàn bộ "groups" của tệp.
            foreach (var p in groups)
            {
                // Unknown group ids are left out of the model but still count in the hash and the
                // damage check.
                if (SettingsGroups.Group(p.Key) == null) continue;
                if (p.Value is not JsonObject go) continue;
                var stripped = new JsonObject();
                // Only prefs, images and library that hold objects are kept. Each is deep-cloned
                // so the model does not share nodes with the parsed tree.
                foreach (var kv in go)
                    if (GroupFields.Contains(kv.Key) && kv.Value is JsonObject obj)
                        stripped[kv.Key] = obj.DeepClone();
                m.Groups[p.Key] = stripped;
            }
            // The hash is taken over the file's full groups, including unknown groups and fields,
            // to match what Serialize hashed.
            var h = Sha(Canonical(groups));
            m.Sha256 = h;
            var integ = root["integrity"] as JsonObject;
            // A missing integrity block or sha256 gives null, which never matches, so every group
            // is then checked on its own.
            if (!string.Equals(Str(integ, "sha256"), h, System.StringComparison.OrdinalIgnoreCase))
            {
                // Chỉ đánh dấu các nhóm lệch mã kiểm, vẫn đọc.
                var gr = integ?["groups"] as JsonObject;
                // A group is bad when its stored short checksum is missing or differs. Unknown
                // groups can be listed too.
                foreach (var p in groups)
                    if (!string.Equals(Str(gr, p.Key), Sha(Canonical(p.Value))[..16], System.StringComparison.OrdinalIgnoreCase)) m.BadGroups.Add(p.Key);
                // Không còn nhóm nào lành thì cả tệp bị coi là hỏng.
                if (groups.Count == 0 || groups.All(g => m.BadGroups.Contains(g.Key)))
                    return Reject(B("Tệp bị hỏng (mã kiểm không khớp).", "The file is damaged (checksum mismatch)."), SettingsFileKind.Settings);
            }
            return new SettingsFileOpen { Status = SettingsOpenStatus.Ok, Kind = SettingsFileKind.Settings, Model = m };
        }

        /// <summary>
        /// Returns the string only when the node is a JSON string. Numbers, objects and a null
        /// object give null.
        /// </summary>
        static string? Str(JsonObject? o, string k) => o?[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

        /// <summary>
        /// Các trường gốc và trường nhóm mà định dạng này biết; Serialize chỉ phát ra đúng những trường này.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<string> RootFields = new(System.StringComparer.Ordinal)
            { "format", "format_version", "app_version", "saved_utc", "device", "label", "groups", "integrity" };
        /// <summary>
        /// Parse uses this to filter group contents, and UnknownFields uses it to list what gets
        /// dropped.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<string> GroupFields = new(System.StringComparer.Ordinal)
            { "prefs", "images", "library" };

        /// <summary>Key lạ ở gốc và trong mỗi nhóm — Serialize bỏ qua chúng, nên cần liệt kê để người dùng biết.</summary>
        public static System.Collections.Generic.IEnumerable<string> UnknownFields(string json)
        {
            // Execution is deferred until enumeration, and the root is assumed to be an object, as
            // it is once Parse has accepted the text.
            var root = JsonNode.Parse(json, null, new JsonDocumentOptions { AllowTrailingCommas = true }) as JsonObject;
            foreach (var kv in root!) if (!RootFields.Contains(kv.Key)) yield return kv.Key;
            if (root["groups"] is JsonObject groups)
                foreach (var g in groups)
                    if (g.Value is JsonObject go)
                        foreach (var kv in go) if (!GroupFields.Contains(kv.Key)) yield return g.Key + "." + kv.Key;
        }

        /// <summary>
        /// Builds a new tree, so the input is left untouched. Objects are rebuilt with ordinally
        /// sorted keys, arrays keep their order, and leaf values are cloned.
        /// </summary>
        internal static JsonNode? Normalize(JsonNode? x) => x switch
        {
            JsonObject o => new JsonObject(o.OrderBy(p => p.Key, System.StringComparer.Ordinal)
                                             .Select(p => System.Collections.Generic.KeyValuePair.Create(p.Key, Normalize(p.Value)))),
            JsonArray a => new JsonArray(a.Select(Normalize).ToArray()),
            _ => x?.DeepClone(),
        };
    }

    // ===== Xem trước / áp dụng ============================================

    public sealed class PreviewItem
    {
        public string Key;
        public string Label;
        public JsonNode? Current;
        public JsonNode? New;
        public PreviewItemState State;
        public string BlockVi = "", BlockEn = "";
        /// <summary>
        /// Chooses the Vietnamese or English block text from the current UI language.
        /// </summary>
        public string BlockReason => LanguageManager.IsEnglish ? BlockEn : BlockVi;
    }

    public sealed class PreviewGroup
    {
        public SettingsGroup Group = null!;
        public System.Collections.Generic.List<PreviewItem> Items = new();
        public bool DefaultChecked;
        public bool Damaged;
        /// <summary>
        /// Counts only items in the Change state.
        /// </summary>
        public int Changes => Items.Count(i => i.State == PreviewItemState.Change);
        /// <summary>
        /// Images and Library hold counts for the group, separate from Items.
        /// </summary>
        public int Images, Library;
    }

    public sealed class SettingsPreview
    {
        public SettingsFileModel Model = null!;
        public SettingsSource Source;
        public bool SameMachine;
        public System.Collections.Generic.List<PreviewGroup> Groups = new();
        /// <summary>
        /// Counts of entries shown as unsupported or invalid in the preview.
        /// </summary>
        public int Unsupported, Invalid;

        public int ChangesIn(System.Collections.Generic.IEnumerable<string> groups)
        {
            // A null list of group ids is treated as empty and gives 0.
            var want = new System.Collections.Generic.HashSet<string>(groups ?? System.Linq.Enumerable.Empty<string>(), System.StringComparer.Ordinal);
            // Damaged groups add nothing, even when they are selected.
            return Groups.Where(g => want.Contains(g.Group.Id) && !g.Damaged).Sum(g => g.Changes);
        }

        /// <summary>Id nhóm tick mặc định ở ô chọn nhóm, không ở từng dòng.</summary>
        public System.Collections.Generic.IEnumerable<string> DefaultGroups => Groups.Where(g => g.DefaultChecked).Select(g => g.Group.Id);
    }

    public sealed class ApplyResult
    {
        public bool Ok;
        public string ErrorVi = "", ErrorEn = "";
        /// <summary>
        /// Chooses the error text from the current UI language, like BlockReason.
        /// </summary>
        public string Error => LanguageManager.IsEnglish ? ErrorEn : ErrorVi;
        public int Applied;
        public System.Collections.Generic.List<string> NotApplied = new();
        public string? BackupPath;
        /// <summary>
        /// Null unless applying changed the UI language.
        /// </summary>
        public string? LanguageChangedTo;
    }
}
