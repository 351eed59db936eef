/*
 * Defines the portable JSON profile format and how it is sealed, written and read back. Writing
 * goes through Seal, which stores a SHA-256 over a compact form of the content plus one short hash
 * per item, then through Serialize, which writes indented JSON. Reading goes through Parse: it
 * checks the raw document, binds it to Profile, runs Normalize and then Validate, and compares the
 * stored hash with a fresh one to return Ok, NoIntegrity or Modified (with DiffItems). Validate
 * expects Normalize to have run first, and hashes are always taken over the normalized values.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services.Profiles;

// EVVOVO Profiles: one small self-contained .json a user carries from PC to PC — the
// pick list + settings (+ advanced order/rules, Office, browser extensions).
//
// The lock is deliberately light: a strict load schema, a check that setting options are
// short harmless tokens, and SHA-256 integrity (detect, do not block).
public static class ProfileFormat
{
    /// <summary>
    /// Builds a (Vietnamese, English) message pair; every result or error in this class carries
    /// both texts in that order.
    /// </summary>
    static (string vi, string en) Bi(string vi, string en) => (vi, en);

    // ---- validation predicates ------------------------
    static readonly System.Text.RegularExpressions.Regex PackageId =
        new(@"^(?:[A-Za-z0-9][A-Za-z0-9._+\-]{0,127}|:[A-Za-z0-9][A-Za-z0-9._+\-]{0,126})$",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    /// <summary>
    /// Accepts a head of up to 64 characters from [A-Za-z0-9_-], with no dot, followed by up to two
    /// ":segment" parts, such as "theme:dark". It also accepts "app::" followed by a package-shaped
    /// ID. A dotted ID such as "Git.Git" fails here unless it has the app:: prefix.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex SettingId =
        new(@"^(?:[A-Za-z0-9][A-Za-z0-9_\-]{0,63}(:[A-Za-z0-9._+\-]{1,127}){0,2}|app::[A-Za-z0-9][A-Za-z0-9._+\-]{0,126})$",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    /// <summary>
    /// Allows the empty string and up to 64 characters from alphanumerics, dot, underscore and
    /// hyphen, so "1.2.3" passes and "1.0 beta" fails on the space.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex Token =
        new(@"^[A-Za-z0-9._\-]{0,64}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches anywhere in the key without case, so "ApiKey" is refused, and so is any key that
    /// merely contains a listed word, such as "keyboard".
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex Sensitive =
        new("pass|pwd|secret|token|recovery|key",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    public static bool IsPackageId(string? s) => s != null && PackageId.IsMatch(s);
    public static bool IsSettingId(string? s) => s != null && SettingId.IsMatch(s);

    // One option "pair": both sides a short harmless token, key never names something sensitive.
    public static bool IsSafeOption(string? k, string? v) =>
        k != null && v != null && k.Length > 0 && Token.IsMatch(k) && Token.IsMatch(v) && !Sensitive.IsMatch(k);

    /// <summary>
    /// The leading "" in each list means "not set". Normalize turns a missing value into "" so it
    /// passes these checks.
    /// </summary>
    static readonly string[] ArchValues = ["", "x64", "x86", "arm64"];
    static readonly string[] ScopeValues = ["", "user", "machine"];
    static readonly string[] PolicyValues = ["", "auto", "notify", "hold"];
    /// <summary>
    /// These lists are public because rule values elsewhere must use the same exact lowercase
    /// words; Normalize lowercases rule fields before Validate checks them.
    /// </summary>
    public static readonly string[] RuleWhenValues = ["success", "failed", "finished"];
    public static readonly string[] RuleActionValues = ["run", "skip", "stop", "turn", "require"];

    static readonly JsonSerializerOptions Pretty = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
    /// <summary>
    /// Used only for hashing. Nulls are written here, unlike in Pretty, so a null field still adds
    /// bytes to the digest. Changing these options would change every hash, and older sealed
    /// profiles would then read as Modified.
    /// </summary>
    static readonly JsonSerializerOptions Compact = new()
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Hashes the UTF-8 bytes and returns 64 lowercase hex characters.
    /// </summary>
    static string Sha(string s) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(s)))
            .ToLowerInvariant();

    // The exact bytes the content hash covers. `integrity` (the hash itself) is excluded;
    // every content field is digested as the compact serialization of the anonymous
    // object below, in this property order. EVERY content field must be in it — an
    // omitted field would be silently uncovered.
    public static string ContentJson(Profile p)
    {
        // Optional trailing sections — null when absent — so content without them
        // digests the shorter anonymous shape exactly; a set one just extends the object.
        if (p.NewPcOptions != null)
            return JsonSerializer.Serialize(new
            {
                p.Software, p.Office, p.Settings, p.Session, p.Advanced,
                BrowserExtensions = p.BrowserExtensions is { Count: > 0 } ? p.BrowserExtensions : null,
                p.NewPcOptions,
            }, Compact);
        // An empty extension list is treated like an absent one, so a profile with [] hashes the
        // same as one with no extensions.
        if (p.BrowserExtensions is { Count: > 0 } be)
            return JsonSerializer.Serialize(new { p.Software, p.Office, p.Settings, p.Session, p.Advanced, be }, Compact);
        // If there are no optional sections, the shortest four-field shape is hashed.
        return p.Advanced != null
            ? JsonSerializer.Serialize(new { p.Software, p.Office, p.Settings, p.Session, p.Advanced }, Compact)
            : JsonSerializer.Serialize(new { p.Software, p.Office, p.Settings, p.Session }, Compact);
    }

    /// <summary>
    /// Integrity is not part of ContentJson, so this value can be stored on the profile without
    /// changing itself.
    /// </summary>
    public static string ContentSha256(Profile p) => Sha(ContentJson(p));

    // One digest per recipe item (kind:id) + meta items, so a tampered profile can SAY what
    // changed ("software:X changed") instead of only "modified".
    public static SortedDictionary<string, string> ItemHashes(Profile p)
    {
        // Ordinal sorting gives the keys a fixed order whatever the list order in the file.
        // Software and Settings must be non-null, so call this on built or normalized profiles.
        var d = new SortedDictionary<string, string>(StringComparer.Ordinal);
        // Each item hash keeps only the first 16 hex characters (64 bits). That is enough to spot
        // which item changed, while the full content hash does the real check.
        foreach (var s in p.Software) d["software:" + s.Id] = Sha(JsonSerializer.Serialize(s, Compact))[..16];
        foreach (var s in p.Settings) d["settings:" + s.Id] = Sha(JsonSerializer.Serialize(s, Compact))[..16];
        if (p.Office != null) d["office"] = Sha(JsonSerializer.Serialize(p.Office, Compact))[..16];
        d["session"] = Sha(JsonSerializer.Serialize(p.Session, Compact))[..16];
        if (p.Advanced != null) d["advanced"] = Sha(JsonSerializer.Serialize(p.Advanced, Compact))[..16];
        // A missing extension list adds no keys; each extension is keyed by its ChromeId.
        foreach (var b in p.BrowserExtensions ?? [])
            d["browser_extension:" + b.ChromeId] = Sha(JsonSerializer.Serialize(b, Compact))[..16];
        if (p.NewPcOptions != null)
            d["newpc_options"] = Sha(JsonSerializer.Serialize(p.NewPcOptions, Compact))[..16];
        return d;
    }

    /// <summary>
    /// Call this after the last edit and on normalized values. Any later change, even one Normalize
    /// would make on load, such as Arch "X64" becoming "x64", makes Parse report Modified.
    /// </summary>
    public static void Seal(Profile p) => p.Integrity = new ProfileIntegrity
    {
        Sha256 = ContentSha256(p),
        Items = ItemHashes(p),
    };

    /// <summary>
    /// Integrity is written with the rest of the profile; null sections such as Office or Advanced
    /// are left out of the file.
    /// </summary>
    public static string Serialize(Profile p) => JsonSerializer.Serialize(p, Pretty);

    /// <summary>
    /// A rejected result carries only the reason pair and no Profile.
    /// </summary>
    static ProfileOpenResult Reject((string vi, string en) r) =>
        new() { Status = ProfileOpenStatus.Rejected, ReasonVi = r.vi, ReasonEn = r.en };

    /// <summary>
    /// Runs its checks in order and stops at the first failure. Invalid JSON, a wrong root,
    /// format_version, required fields, binding, then Normalize and Validate all come before the
    /// integrity check. Only profiles that pass every check are returned, and with one of three
    /// statuses.
    /// </summary>
    public static ProfileOpenResult Parse(string? json)
    {
        // ---- preflight: the raw document, before any binding ----
        JsonDocument doc;
        // A null input becomes "", and parsing that throws, so a null or empty file ends up as
        // "not valid JSON". Trailing commas and comments are allowed here and in the binding step,
        // so both passes accept the same text.
        try { doc = JsonDocument.Parse(json ?? "", new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }); }
        catch (Exception) { return Reject(Bi("Tệp không phải JSON hợp lệ.", "The file is not valid JSON.")); }
        using (doc)
        {
            var root = doc.RootElement;
            // A top-level array, string or number stops here before any field is read.
            if (root.ValueKind != JsonValueKind.Object) return Reject(Bi("Tệp không phải hồ sơ EVVOVO.", "The file is not a EVVOVO profile."));

            // FormatVersion is mandatory: "newer format" must be a POSITIVE judgment, not
            // the absence of evidence (a JSON blob or foreign schema is never a profile).
            if (!root.TryGetProperty("format_version", out var fv) || fv.ValueKind != JsonValueKind.Number
                || !fv.TryGetInt32(out var version))
                return Reject(Bi("Thiếu trường bắt buộc \"format_version\".", "Missing required field \"format_version\"."));
            // The version must be an integer JSON number; 1.5 or "1" fail TryGetInt32 above and
            // are reported as missing. A version of 2 or higher returns NeedsClientUpdate with no
            // Profile, so nothing from a newer layout gets bound.
            if (version > 1)
                return new ProfileOpenResult
                {
                    Status = ProfileOpenStatus.NeedsClientUpdate,
                    ReasonVi = $"Hồ sơ dùng định dạng {version}, bản EVVOVO này chỉ hỗ trợ tới {1} — cần bản EVVOVO mới hơn.",
                    ReasonEn = $"The profile uses format {version}; this EVVOVO supports up to {1} — a newer EVVOVO is required.",
                };
            // Zero and negative versions are rejected rather than read as format 1.
            if (version < 1) return Reject(Bi("\"format_version\" không hợp lệ.", "\"format_version\" is invalid."));

            // Required root fields, by KIND.
            foreach (var (n, k) in new[] { ("name", JsonValueKind.String), ("software", JsonValueKind.Array), ("settings", JsonValueKind.Array) })
                if (!root.TryGetProperty(n, out var pe) || pe.ValueKind != k)
                    return Reject(Bi($"Thiếu trường bắt buộc \"{n}\".", $"Missing required field \"{n}\"."));
        }

        // ---- bind (only once the document is shaped like a profile) ----
        Profile? p;
        // The text is bound a second time because the JsonDocument was only used for shape checks
        // and is disposed at this point. Here json cannot be null, because a null input was
        // already rejected.
        try { p = JsonSerializer.Deserialize<Profile>(json!, new JsonSerializerOptions { AllowTrailingCommas = true, ReadCommentHandling = JsonCommentHandling.Skip }); }
        catch (Exception) { return Reject(Bi("Có trường sai kiểu dữ liệu.", "A field has the wrong data type.")); }
        // Handles a literal null result, which the object check above should already have
        // excluded.
        if (p == null) return Reject(Bi("Tệp không phải hồ sơ EVVOVO.", "The file is not a EVVOVO profile."));

        // Must come before Validate, which reads trimmed, lowercased and non-null values directly.
        Normalize(p);
        // Validate returns the first error pair, or null when the profile passes.
        if (Validate(p) is { } invalid) return Reject(invalid);

        // An empty hash is treated as missing. The profile is still returned for the caller to
        // open, but with the NoIntegrity label.
        if (p.Integrity == null || string.IsNullOrEmpty(p.Integrity.Sha256))
            return new ProfileOpenResult
            {
                // No integrity hash: openable, but with an honest label.
                Status = ProfileOpenStatus.NoIntegrity,
                Profile = p,
                ReasonVi = "Hồ sơ không có mã kiểm toàn vẹn — không xác định được có bị sửa hay không.",
                ReasonEn = "The profile has no integrity hash — EVVOVO cannot tell whether it was changed.",
            };

        // The hash is compared without case, so an uppercase hex digest still matches. On a
        // mismatch the profile is still returned, together with the per-item diff.
        return string.Equals(p.Integrity.Sha256, ContentSha256(p), StringComparison.OrdinalIgnoreCase)
            ? new ProfileOpenResult { Status = ProfileOpenStatus.Ok, Profile = p }
            : new ProfileOpenResult
            {
                Status = ProfileOpenStatus.Modified,
                Profile = p,
                Diff = DiffItems(p),
                ReasonVi = "Hồ sơ đã bị thay đổi sau khi tạo.",
                ReasonEn = "The profile was changed after it was created.",
            };
    }

    // Normalize: values, never keys (keys are identifiers).
    static void Normalize(Profile p)
    {
        // A name made only of spaces becomes "" here and is then rejected by Validate.
        p.Name = (p.Name ?? "").Trim();
        p.Description ??= "";
        p.Creator ??= "";
        p.Software ??= [];
        p.Settings ??= [];
        p.Session ??= new ProfileSession();
        p.Notes ??= [];
        // Null list entries, such as a stray null in the JSON array, are dropped so later loops
        // never dereference null.
        p.Software.RemoveAll(x => x == null);
        p.Settings.RemoveAll(x => x == null);
        p.Notes.RemoveAll(x => x == null);
        foreach (var s in p.Software)
        {
            s.Id = (s.Id ?? "").Trim();
            // A blank version means "latest", which also passes the Token check in Validate.
            s.Version = string.IsNullOrWhiteSpace(s.Version) ? "latest" : s.Version.Trim();
            s.Arch = (s.Arch ?? "").Trim().ToLowerInvariant();
            s.Scope = (s.Scope ?? "").Trim().ToLowerInvariant();
            s.UpdatePolicy = (s.UpdatePolicy ?? "").Trim().ToLowerInvariant();
        }
        foreach (var s in p.Settings)
        {
            s.Id = (s.Id ?? "").Trim();
            // The options are copied into an ordinal-sorted dictionary so their serialized order,
            // and therefore the hashes, do not depend on the order in the file.
            s.Options = new SortedDictionary<string, string>(
                s.Options ?? new SortedDictionary<string, string>(), StringComparer.Ordinal);
        }
        if (p.Integrity != null)
        {
            p.Integrity.Sha256 ??= "";
            // Stored item hashes get the same ordinal ordering, and are never null, before
            // DiffItems reads them.
            p.Integrity.Items = new SortedDictionary<string, string>(
                p.Integrity.Items ?? new SortedDictionary<string, string>(), StringComparer.Ordinal);
        }
        if (p.Advanced != null)
        {
            // Null order entries are dropped and the rest trimmed; a missing list becomes empty,
            // so Validate's count limits always have a list to check.
            p.Advanced.Order = (p.Advanced.Order ?? []).Where(x => x != null).Select(x => x.Trim()).ToList();
            p.Advanced.Rules = (p.Advanced.Rules ?? []).Where(r => r != null).ToList();
            foreach (var r in p.Advanced.Rules)
            {
                r.After = (r.After ?? "").Trim();
                r.Target = (r.Target ?? "").Trim();
                r.When = (r.When ?? "").Trim().ToLowerInvariant();
                r.Action = (r.Action ?? "").Trim().ToLowerInvariant();
            }
        }
        if (p.BrowserExtensions != null)
        {
            p.BrowserExtensions.RemoveAll(x => x == null);
            foreach (var b in p.BrowserExtensions)
            {
                b.ChromeId = (b.ChromeId ?? "").Trim();
                b.Name = (b.Name ?? "").Trim();
                b.Icon = (b.Icon ?? "").Trim();
                // Icon is DISPLAY-ONLY; a non-Store value simply isn't an icon.
                if (!SysInfoWpf.Services.BrowserExt.ExtWebSearchLogic.IsStoreIcon(b.Icon))
                    b.Icon = "";
            }
        }
        // Only a present target is normalized; a missing one stays null, and Validate skips the
        // check for it.
        if (p.NewPcOptions?.BextTarget != null)
            p.NewPcOptions.BextTarget = p.NewPcOptions.BextTarget.Trim().ToLowerInvariant();
        if (p.Office != null)
        {
            p.Office.Product = (p.Office.Product ?? "").Trim();
            p.Office.Apps ??= [];
            p.Office.Languages ??= [];
            // A blank Office architecture becomes "Auto". Validate then parses it as an OfficeArch
            // name, so that name must stay valid for an Office section without an arch to pass.
            p.Office.Arch = string.IsNullOrWhiteSpace(p.Office.Arch) ? "Auto" : p.Office.Arch.Trim();
        }
    }

    // Hardening BEFORE anything downstream sees the data.
    public static (string vi, string en)? Validate(Profile p)
    {
        // Depends on Normalize, which guarantees Name is non-null and trimmed.
        if (p.Name.Length == 0)
            return Bi("Thiếu tên hồ sơ (\"name\").", "Missing profile name (\"name\").");
        // Duplicates are found without case, so "Git.Git" and "git.git" count as the same package.
        // The set is cleared and reused for settings and extensions.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in p.Software)
        {
            if (!IsPackageId(s.Id))
                return Bi($"Mã gói không hợp lệ: \"{s.Id}\".", $"Invalid package ID: \"{s.Id}\".");
            // The ID format is checked first, so a duplicate is always reported by a valid ID.
            if (!seen.Add(s.Id))
                return Bi($"Gói bị lặp: {s.Id}.", $"Duplicate package: {s.Id}.");
            // The version, arch, scope and policy checks see values Normalize has already trimmed
            // and lowercased, so " X64 " is accepted as "x64".
            if (!Token.IsMatch(s.Version))
                return Bi($"Phiên bản không hợp lệ ở gói {s.Id}.", $"Invalid version for package {s.Id}.");
            if (!ArchValues.Contains(s.Arch))
                return Bi($"Kiến trúc không hợp lệ ở gói {s.Id}.", $"Invalid architecture for package {s.Id}.");
            if (!ScopeValues.Contains(s.Scope))
                return Bi($"Phạm vi cài không hợp lệ ở gói {s.Id}.", $"Invalid install scope for package {s.Id}.");
            if (!PolicyValues.Contains(s.UpdatePolicy))
                return Bi($"Chính sách cập nhật không hợp lệ ở gói {s.Id}.", $"Invalid update policy for package {s.Id}.");
        }
        // IDs only have to be unique within their own section; a package and a setting may share
        // an ID.
        seen.Clear();
        foreach (var s in p.Settings)
        {
            if (!IsSettingId(s.Id))
                return Bi($"Mã thiết lập không hợp lệ: \"{s.Id}\".", $"Invalid setting ID: \"{s.Id}\".");
            if (!seen.Add(s.Id))
                return Bi($"Thiết lập bị lặp: {s.Id}.", $"Duplicate setting: {s.Id}.");
            // By FORMAT alone we only require each pair to be a short harmless token
            // that isn't credential-like.
            foreach (var kv in s.Options)
                if (!IsSafeOption(kv.Key, kv.Value))
                    return Bi($"Tùy chọn không hợp lệ ở thiết lập {s.Id}.", $"Invalid option for setting {s.Id}.");
        }
        // Browser extensions: ID strictly the chrome-store shape, unique, name bounded.
        if (p.BrowserExtensions != null)
        {
            // The count limit is checked before any per-item work, so an oversized list fails at
            // once.
            if (p.BrowserExtensions.Count > 200)
                return Bi("Quá nhiều tiện ích trình duyệt trong hồ sơ.", "Too many browser extensions in the profile.");
            seen.Clear();
            foreach (var b in p.BrowserExtensions)
            {
                if (!SysInfoWpf.Services.BrowserExt.BrowserExtensionParser.IsExtensionId(b.ChromeId))
                    return Bi($"Mã tiện ích không hợp lệ: \"{b.ChromeId}\".", $"Invalid extension ID: \"{b.ChromeId}\".");
                if (!seen.Add(b.ChromeId))
                    return Bi($"Tiện ích bị lặp: {b.ChromeId}.", $"Duplicate extension: {b.ChromeId}.");
                if (b.Name.Length > 200)
                    return Bi($"Tên tiện ích quá dài: {b.ChromeId}.", $"Extension name too long: {b.ChromeId}.");
            }
        }
        if (p.Advanced != null)
        {
            // Caps are 500 order entries and 100 rules; a longer list rejects the whole profile.
            if (p.Advanced.Order.Count > 500 || p.Advanced.Rules.Count > 100)
                return Bi("Thứ tự / luật nâng cao quá dài.", "The advanced order / rules are too long.");
            foreach (var id in p.Advanced.Order)
                if (!IsSettingId(id) && !IsPackageId(id))
                    return Bi($"Mã mục không hợp lệ trong thứ tự: \"{id}\".", $"Invalid item ID in the order: \"{id}\".");
            foreach (var r in p.Advanced.Rules)
            {
                // && binds tighter than ||, so After must always be a valid setting ID, while
                // Target is checked only when the action is not "stop".
                if (!IsSettingId(r.After) || r.Action != "stop" && !IsSettingId(r.Target))
                    return Bi("Luật nếu-thì có mã mục không hợp lệ.", "An if-then rule has an invalid item ID.");
                if (!RuleWhenValues.Contains(r.When) || !RuleActionValues.Contains(r.Action))
                    return Bi("Luật nếu-thì có điều kiện / hành động không hợp lệ.", "An if-then rule has an invalid condition / action.");
            }
        }
        // Only a target that is present is parsed; a target that fails to parse rejects the whole
        // profile.
        if (p.NewPcOptions?.BextTarget is { } envTok
            && SysInfoWpf.Services.BrowserExt.BrowserExtTarget.Parse(envTok) == null)
            return Bi($"\"Cài vào\" của tiện ích không hợp lệ: \"{envTok}\".",
                      $"Invalid extension \"Install to\" value: \"{envTok}\".");
        if (p.Office != null)
        {
            // Product names are compared with ==, so they must match a catalog key exactly,
            // including case.
            if (!SysInfoWpf.Services.Office.OfficeCatalog.All.Any(o => o.Key == p.Office!.Product))
                return Bi($"Sản phẩm Office không có trong danh mục: \"{p.Office.Product}\".",
                          $"Office product not in the catalog: \"{p.Office.Product}\".");
            // Enum.TryParse also accepts numeric strings such as "3", so int.TryParse rejects them
            // separately; only real member names, with exact case, pass.
            foreach (var a in p.Office.Apps)
                if (!Enum.TryParse<SysInfoWpf.Services.Office.OfficeApp>(a, false, out _) || int.TryParse(a, out _))
                    return Bi($"Ứng dụng Office không hợp lệ: \"{a}\".", $"Invalid Office app: \"{a}\".");
            foreach (var l in p.Office.Languages)
                if (!SysInfoWpf.Services.Office.OfficeConfigXml.AllowedLanguages.Contains(l))
                    return Bi($"Ngôn ngữ Office không hợp lệ: \"{l}\".", $"Invalid Office language: \"{l}\".");
            // The same numeric-string guard applies to the architecture, so "0" cannot stand in
            // for a named value.
            if (!Enum.TryParse<SysInfoWpf.Services.Office.OfficeArch>(p.Office.Arch, false, out _) || int.TryParse(p.Office.Arch, out _))
                return Bi($"Kiến trúc Office không hợp lệ: \"{p.Office.Arch}\".", $"Invalid Office architecture: \"{p.Office.Arch}\".");
            // A null or empty channel means none was chosen and passes; only a non-empty channel
            // must be in the list.
            if (p.Office.Channel is { Length: > 0 } ch && !SysInfoWpf.Services.Office.OfficeConfigXml.DeployChannels.Contains(ch))
                return Bi($"Kênh Office không hợp lệ: \"{ch}\".", $"Invalid Office channel: \"{ch}\".");
            foreach (var x in p.Office.AddOns ?? [])
                if (!SysInfoWpf.Services.Office.OfficeCatalog.AddOns.Contains(x))
                    return Bi($"Sản phẩm kèm Office không hợp lệ: \"{x}\".", $"Invalid Office add-on: \"{x}\".");
        }
        // Reaching here means every section passed, and the caller receives no message.
        return null;
    }

    // The items whose recorded hash no longer matches — the list the author sees before
    // re-sharing a tampered-with profile.
    public static List<ProfileDiff> DiffItems(Profile p)
    {
        // A profile with no recorded items compares against an empty map, so every current item
        // shows up as Added.
        var recorded = p.Integrity?.Items ?? new SortedDictionary<string, string>(StringComparer.Ordinal);
        var now = ItemHashes(p);
        var changes = new List<ProfileDiff>();
        // Added and Changed entries come first, in sorted key order, and Removed entries follow.
        // For example, a recorded "software:A" against a current "software:B" gives Added B, then
        // Removed A.
        foreach (var k in now.Keys)
            if (!recorded.TryGetValue(k, out var h)) changes.Add(Item(ProfileDiffKind.Added, k, p));
            else if (!string.Equals(h, now[k], StringComparison.OrdinalIgnoreCase)) changes.Add(Item(ProfileDiffKind.Changed, k, p));
        // Keys that are only in the recorded map belong to items that are no longer in the
        // profile.
        foreach (var k in recorded.Keys.Where(k => !now.ContainsKey(k))) changes.Add(Item(ProfileDiffKind.Removed, k, p));
        return changes;
    }

    static ProfileDiff Item(ProfileDiffKind kind, string key, Profile p)
    {
        // Cuts at the first colon only, so "settings:theme:dark" gives "theme:dark", while
        // "office" has no colon and stays as it is.
        var id = key.Contains(':') ? key[(key.IndexOf(':') + 1)..] : key;
        // Only software items get a version suffix. A removed package is no longer in the list, so
        // it never gets one.
        var s = key.StartsWith("software:", StringComparison.Ordinal)
                ? p.Software.FirstOrDefault(x => x.Id == id) : null;
        // Example: an added package with version "latest" reads "Added: Git.Git (latest)", and one
        // pinned to 2.1 reads "Added: Git.Git (2.1)".
        var (vTail, vEn) = s != null
            ? (s.Version == "latest" ? Bi(" (mới nhất)", " (latest)") : Bi($" ({s.Version})", $" ({s.Version})"))
            : Bi("", "");
        // Any kind other than Added or Removed is shown as a change of version or options.
        var (vi, en) = kind switch
        {
            ProfileDiffKind.Added => Bi($"Thêm: {id}{vTail}", $"Added: {id}{vEn}"),
            ProfileDiffKind.Removed => Bi($"Bớt: {id}", $"Removed: {id}"),
            _ => Bi($"Đổi phiên bản / tùy chọn: {id}{vTail}", $"Changed version / options: {id}{vEn}"),
        };
        return new ProfileDiff(kind, key, vi, en);
    }
}
