using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using SysInfoWpf.Services.BrowserExt;
using SysInfoWpf.Services.SoftwareCenter.Install;
using SysInfoWpf.Services.SoftwareCenter.Trust;

namespace SysInfoWpf.Services.SoftwareCenter;

// parser `catalog.json` — catalog CHỈ là dữ liệu mô tả URL/sha256/signer, KHÔNG BAO GIỜ chứa
// lệnh shell/tham số tùy ý. Field cấm trong package → bỏ package đó; trong version → version invalid.
//   • HTTPS + allowed_hosts; sha256 64 hex
//   • KHÔNG có lệnh shell/arg tùy ý trong item, source hay fallback
//   • item không đủ sha256/signer_subject/allowed_hosts → item invalid
//   • NEEDS_CLIENT_UPDATE nếu installer_kind lạ — cách ly theo TỪNG item, không bỏ cả
//   • silent_args chỉ nhận token native-API (không parse shell)
//   • không rewrite action/trust/risk/sha256/lệnh từ text.
public static class SoftwareCatalogParser
{
    // v1 = manifest schema trong repo này; v2 = schema có bọc `catalog`. Cả hai đều được hỗ trợ.
    public const int SupportedSchema = 1;
    public const int MaxSupportedSchema = 2;

    // Cấm trong mọi item/source/fallback. Match theo TÊN FIELD (không phân biệt
    // hoa thường) trên `JsonDocument` — không regex trên string thô.
    private static readonly string[] ForbiddenFields =
    {
        "args", "arguments", "argument", "command", "commands", "cmd", "script", "silent_args",
        "install_args", "parameters", "switches", "commandline", "command_line", "install_command",
        "uninstall_command", "uninstall_args", "custom_args", "extra_args", "silent_switch",
        "silent_switches", "switch", "pre_install", "post_install_command", "post_install_script",
        "exec", "shell", "powershell", "properties", "msi_properties", "transforms", "env",
    };
    // từ khóa block theo TOKEN tách trên ranh `_`/`-`/`.` — không dùng Contains thuần trên cả tên.
    private static readonly string[] ForbiddenTokens =
    {
        "arg", "args", "argument", "arguments", "switch", "switches", "command", "commands", "cmd",
        "cmdline", "commandline", "script", "scripts", "param", "params", "parameters", "exec",
        "shell", "powershell",
    };

    // silent arg native API của từng loại installer (/S, /VERYSILENT, /quiet ...): mỗi token
    // phải khớp hình dạng cờ, không chứa ký tự đặc biệt của shell.
    private static readonly Regex SilentTokenRe = new("^[/-]{1,2}[A-Za-z0-9_][A-Za-z0-9_.:=+/-]{0,60}$", RegexOptions.CultureInvariant);
    private static readonly char[] SilentForbiddenChars = { '\'', '"', '\\', '%', '&', '|', '<', '>', '^', ';' };

    private static readonly Regex Sha256Re = new("^[0-9a-fA-F]{64}$", RegexOptions.CultureInvariant);
    private static readonly Regex SlugRe = new("^[a-z0-9][a-z0-9._-]{0,63}$", RegexOptions.CultureInvariant);
    // v2 — định dạng field
    private static readonly Regex GuidRe = new(@"^\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\}$", RegexOptions.CultureInvariant);
    private static readonly string[] FileRoots = { "programfiles", "programfilesx86", "localappdata", "programdata" };
    private static readonly Regex HexRe = new("^[0-9a-f]{64}$", RegexOptions.CultureInvariant);
    private static readonly Regex ThumbRe = new("^[0-9A-F]{40}$", RegexOptions.CultureInvariant);
    // MSIX PackageName
    private static readonly Regex AppxNameRe = new("^[A-Za-z0-9.-]{3,128}$", RegexOptions.CultureInvariant);
    // key/app_id/folder của tín hiệu detection — token tên an toàn
    private static readonly Regex NameTokenRe = new("^[A-Za-z0-9][A-Za-z0-9 ._()+-]{0,127}$", RegexOptions.CultureInvariant);

    // silent_args — native-API flags only: tối đa 8 token, 200 ký tự; một token sai → rỗng.
    public static List<string> ParseSilentArgs(string s)
    {
        var r = new List<string>();
        // The whole string is capped at 200 characters, and each token is at most 63 characters by
        // SilentTokenRe.
        if (string.IsNullOrEmpty(s) || s.Length > 200 || s.IndexOfAny(SilentForbiddenChars) >= 0) return r;
        // The string is split on single spaces, so a double space produces an empty token. That
        // token fails SilentTokenRe, and "/S  /Q" returns an empty list.
        var parts = s.Split(' ');
        if (parts.Length > 8) return r;
        foreach (var p in parts)
            if (!SilentTokenRe.IsMatch(p)) return r;
        return parts.ToList();
    }

    // Phân tích catalog.json.
    public static SoftwareCatalog Parse(string json, List<string>? warnings = null)
    {
        // Nesting deeper than 32 makes JsonDocument.Parse throw, and malformed JSON also throws.
        // Both propagate out of Parse.
        using var doc = JsonDocument.Parse(json,
            new JsonDocumentOptions { MaxDepth = 32 });
        var root = doc.RootElement;

        // v2 bọc dữ liệu trong `catalog`; các field đầu catalog vẫn ở root.
        bool v2 = root.TryGetProperty("schema_version", out _);
        // A document with schema_version must also carry a catalog object; otherwise GetProperty
        // throws and the whole Parse fails.
        var src = v2 ? root.GetProperty("catalog") : root;

        // `health`: bằng chứng nguồn tải theo source_id đã xuất bản. Health chỉ được hạ
        // trạng thái nguồn, không nâng.
        JsonElement emptyHealth = default;
        // A default JsonElement has ValueKind Undefined, so ParseSourceStatus skips the health
        // lookup when health is absent.
        var health = root.TryGetProperty("health", out var h) && h.ValueKind == JsonValueKind.Object
            ? h : emptyHealth;

        var cat = new SoftwareCatalog
        {
            Schema = (int)Num(root, v2 ? "schema_version" : "schema"),
            Revision = Num(root, "revision"),
            IssuedAt = Num(root, "issued_at"),
            ExpiresAt = Num(root, "expires_at"),
            RequiresFreshness = root.TryGetProperty("requires_freshness", out var rf)
                                && rf.ValueKind == JsonValueKind.True,
        };

        // requires_freshness của schema v2 KHÔNG tuỳ chọn.
        if (cat.Schema >= 2) cat.RequiresFreshness = true;

        // kill-switch khả dụng: vắng `availability_disabled` ⇒ false ⇒ KHÔNG siết (fail-open,
        // backend cũ). Không liên quan trust.
        cat.AvailabilityDisabled = root.TryGetProperty("availability_disabled", out var av)
                                   && av.ValueKind == JsonValueKind.True;
        // Entries that are not strings or are blank after trimming are skipped, and kept entries
        // are stored trimmed.
        if (root.TryGetProperty("availability_revoked_kids", out var rk) && rk.ValueKind == JsonValueKind.Array)
            foreach (var k in rk.EnumerateArray())
                if (k.ValueKind == JsonValueKind.String && (k.GetString() ?? "").Trim().Length > 0)
                    cat.AvailabilityRevokedKids.Add(k.GetString()!.Trim());

        // Categories with a missing or malformed slug are dropped without a warning.
        if (src.TryGetProperty("categories", out var cats) && cats.ValueKind == JsonValueKind.Array)
            foreach (var c in cats.EnumerateArray())
                if (c.ValueKind == JsonValueKind.Object && SlugRe.IsMatch(Str(c, "slug")))
                {
                    var _cat = new SoftwareCategory
                    {
                        Slug = Str(c, "slug"),
                        NameVi = Str(c, "name_vi"),
                        NameEn = Str(c, "name_en"),
                        Order = (int)Num(c, v2 ? "sort" : "order"),
                    };
                    // catalog cũ còn nhãn dài — map về nhãn ngắn.
                    if (_cat.NameVi == "Bộ gõ (Việt, Trung, Nhật)") _cat.NameVi = "Bộ gõ";
                    if (_cat.NameEn == "Input methods (Vietnamese, Chinese, Japanese)") _cat.NameEn = "Input Methods";
                    cat.Categories.Add(_cat);
                }

        if (src.TryGetProperty("packages", out var pkgs) && pkgs.ValueKind == JsonValueKind.Array)
        {
            // The first package with a given slug wins. Later duplicates are dropped with a
            // warning. Slugs are lowercase-only, so ordinal comparison is enough.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var p in pkgs.EnumerateArray())
            {
                // The catalog's declared schema number is passed down, not whether the document
                // used the v2 wrapper. A v1-shaped document that states schema 2 still gets the
                // strict size check.
                var pkg = ParsePackage(p, health, cat.Schema, out var why);
                // slug trùng: phần tử thừa bị bỏ HẲN, chỉ ghi cảnh báo.
                if (pkg == null || !seen.Add(pkg.Slug))
                    warnings?.Add(why.Length > 0 ? why : "duplicate slug");
                else cat.Packages.Add(pkg);
            }
        }

        // nhóm/extension trình duyệt đi qua parser riêng.
        cat.BrowserExtensionGroups = BrowserExtensionParser.ParseGroups(src, warnings);
        cat.BrowserExtensions = BrowserExtensionParser.ParseExtensions(src, warnings);
        cat.BrowserExtensionSearch = BrowserExtensionParser.ParseSearch(src, warnings);
        return cat;
    }

    private static SoftwarePackage? ParsePackage(JsonElement e, JsonElement health, int schema, out string why)
    {
        why = "";
        if (e.ValueKind != JsonValueKind.Object)
        {
            why = "package is not an object";
            return null;
        }
        var slug = Str(e, "slug");
        if (!SlugRe.IsMatch(slug))
        {
            why = "bad slug";
            return null; // không reject cả catalog vì một package lỗi
        }
        // The slug is checked first so that this warning can name the package. The scan runs
        // before any other field is read, and at package level silent_args is not exempt.
        if (HasForbidden(e, out var bad))
        {
            why = slug + ": forbidden field '" + bad + "'";
            return null;
        }

        var pkg = new SoftwarePackage
        {
            Slug = slug,
            NameVi = Str(e, "name_vi"),
            NameEn = Str(e, "name_en"),
            Publisher = Str(e, "publisher"),
            Category = Str(e, "category"),
            DescriptionVi = Str(e, "description_vi"),
            DescriptionEn = Str(e, "description_en"),
            OfficialUrl = HttpsOrEmpty(Str(e, "homepage")),
            LicenseUrl = HttpsOrEmpty(Str(e, "license_url")),
            WingetId = Str(e, "winget_id"),
            IconUrl = Str(e, "icon_url"),
            MinOsBuild = (int)Num(e, "min_os_build"),
            License = ParseLicense(Str(e, "license_label")),
            ActionRaw = Str(e, "action"),
            Popular = e.TryGetProperty("popular", out var pop) && pop.ValueKind == JsonValueKind.True,
            Featured = e.TryGetProperty("featured", out var feat) && feat.ValueKind == JsonValueKind.True,
            Module = Str(e, "module"),
        };
        // catalog từ máy chủ UAT cũ dùng tên cũ — nhận cả hai
        if (pkg.OfficialUrl.Length == 0) pkg.OfficialUrl = HttpsOrEmpty(Str(e, "official_url"));
        // icon chỉ tin origin backend
        if (!IsCatalogIconUrl(pkg.IconUrl)) pkg.IconUrl = "";
        // winget_id từ catalog phải qua lọc ký tự trước khi dùng
        if (!IsSafeWingetId(pkg.WingetId)) pkg.WingetId = "";

        // "post_install" itself is neither on the forbidden list nor made of forbidden tokens, so
        // it passes the HasForbidden check above.
        if (e.TryGetProperty("post_install", out var pi)) pkg.PostInstall = PostInstallSpec.Parse(pi);
        pkg.Buy = BuyLinkLogic.Parse(e);

        pkg.Action = ParseAction(pkg.ActionRaw);
        pkg.Lifecycle = Str(e, "lifecycle") switch
        {
            "" or "active" => PackageLifecycle.Active,
            "deprecated" => PackageLifecycle.Deprecated,
            "vendor_changed" => PackageLifecycle.VendorChanged,
            "signer_changed" => PackageLifecycle.SignerChanged,
            _ => PackageLifecycle.Unknown,
        };
        pkg.LifecycleNote = Str(e, "lifecycle_note");
        if (pkg.Lifecycle == PackageLifecycle.Deprecated) pkg.Featured = false;
        // Each name stands in for the other, so the package is dropped only when both names are
        // empty.
        if (pkg.NameVi.Length == 0) pkg.NameVi = pkg.NameEn;
        if (pkg.NameEn.Length == 0) pkg.NameEn = pkg.NameVi;
        if (pkg.NameVi.Length == 0)
        {
            why = slug + ": missing name";
            return null;
        }

        // A version that fails validation is kept, with Invalid set, instead of being dropped.
        // Entries that are not objects are skipped without a warning.
        if (e.TryGetProperty("versions", out var vers)
                && vers.ValueKind == JsonValueKind.Array)
            foreach (var v in vers.EnumerateArray())
                if (v.ValueKind == JsonValueKind.Object)
                    pkg.Versions.Add(ParseVersion(v, health, schema));

        // hw_vendor — tập thương hiệu của package gộp với của từng phiên bản.
        pkg.HwVendor = HwVendorLogic.Effective(
            HwVendorLogic.Parse(e), pkg.Versions.Select(v => v.HwVendor));

        return pkg;
    }

    private static SoftwareVersion ParseVersion(JsonElement e, JsonElement health, int schema)
    {
        var v = new SoftwareVersion
        {
            Version = Str(e, "version"),
            MinClientVersion = Str(e, "min_client_version"),
            ArchRaw = Str(e, "arch"),
            TypeRaw = Str(e, "installer_type"),
            Url = Str(e, "url"),
            Sha256 = Str(e, "sha256").ToLowerInvariant(),
            Size = Num(e, "size"),
            SignerSubject = Str(e, "signer_subject"),
            AllowedHosts = Hosts(e, "allowed_hosts"),
            WingetId = Str(e, "winget_id"),
            // chỉ chấp nhận "machine"/"user"; khác → rỗng.
            Scope = Str(e, "scope").Trim().ToLowerInvariant() is "machine" or "user"
                ? Str(e, "scope").Trim().ToLowerInvariant() : "",
            Status = ParseSourceStatus(e, health),
        };
        // The type comes from installer_type first, and ParseV2 may fill it from installer_kind
        // only when installer_type is empty. TypeOfKind never yields MsStore, so the Store
        // handling below applies only to an explicit "MSSTORE". The silent_args step runs after
        // ParseV2, so a type derived from the kind counts there.
        v.Type = ParseType(v.TypeRaw);
        // Normalize MSStore product ids to uppercase (catalogs may carry lowercase).
        if (v.Type == InstallerType.MsStore)
        {
            v.WingetId = v.WingetId.ToUpperInvariant();
            // Without this default an arch-less Store item would fail Validate as "unknown arch".
            if (v.ArchRaw.Length == 0) v.ArchRaw = "neutral"; // single-item bundle has no arch
        }
        v.Arch = ParseArch(v.ArchRaw);
        var v2Bad = ParseV2(e, v); // bọc kiểu/enum + trường v2
        if (e.TryGetProperty("detect", out var det) && det.ValueKind == JsonValueKind.Object)
        {
            v.Detect = new DetectRule
            {
                DisplayName = Str(det, "uninstall_display_name"),
                Publisher = Str(det, "uninstall_publisher"),
                MsiProductCode = Str(det, "msi_product_code"),
                WingetId = Str(det, "winget_id"),
            };
            if (v.Detect.DisplayName.Length == 0)
                v.Detect.DisplayName = Str(det, "display_name");
            if (v.Detect.Publisher.Length == 0)
                v.Detect.Publisher = Str(det, "publisher");
        }
        if (e.TryGetProperty("fallbacks", out var fbs) && fbs.ValueKind == JsonValueKind.Array)
            foreach (var f in fbs.EnumerateArray())
                if (f.ValueKind == JsonValueKind.Object)
                    v.Fallbacks.Add(new FallbackSource
                    {
                        Url = Str(f, "url"),
                        AllowedHosts = Hosts(f, "allowed_hosts"),
                        Status = ParseSourceStatus(f, health),
                    });

        // silent_args chỉ cho EXE_INTERACTIVE; chỉ native-API tokens.
        if (v.Type == InstallerType.ExeInteractive
            && e.TryGetProperty("silent_args", out var sa) && sa.ValueKind == JsonValueKind.String)
            v.SilentArgs = ParseSilentArgs(sa.GetString()!);

        v.Invalid = Validate(e, v, schema, v2Bad);
        return v;
    }

    // installer_kind — chuỗi khác → Unknown (NEEDS_CLIENT_UPDATE ở Validate).
    public static InstallerKind ParseKind(string? s) => s switch
    {
        "" => InstallerKind.None,
        "msi" => InstallerKind.Msi,
        "inno" => InstallerKind.Inno,
        "nsis" => InstallerKind.Nsis,
        "installshield-basicmsi" => InstallerKind.InstallShieldBasicMsi,
        "installshield-script" => InstallerKind.InstallShieldScript,
        "burn" => InstallerKind.Burn,
        "squirrel" => InstallerKind.Squirrel,
        "clickonce" => InstallerKind.ClickOnce,
        "portable-zip" => InstallerKind.PortableZip,
        "winget-only" => InstallerKind.WingetOnly,
        "dup" => InstallerKind.Dup,
        _ => InstallerKind.Unknown,
    };

    // ánh xạ installer_kind → installer_type; kind khác → Unknown.
    private static InstallerType TypeOfKind(InstallerKind k) => k switch
    {
        InstallerKind.Msi => InstallerType.Msi,
        InstallerKind.PortableZip => InstallerType.ZipPortable,
        InstallerKind.WingetOnly => InstallerType.Winget,
        InstallerKind.Inno or InstallerKind.Nsis or InstallerKind.InstallShieldBasicMsi
            or InstallerKind.InstallShieldScript or InstallerKind.Burn
            or InstallerKind.Squirrel or InstallerKind.Dup => InstallerType.ExeInteractive,
        _ => InstallerType.Unknown,
    };

    /// <summary>
    /// For example, kind "inno" with type WEB_INSTALLER matches, while kind "msi" with
    /// WEB_INSTALLER does not.
    /// </summary>
    private static bool KindMatchesType(InstallerKind k, InstallerType t) =>
        t == TypeOfKind(k)
        // Composite kinds bootstrap into an ExeInteractive step — manifests still
        // use installer_type "WEB_INSTALLER" for these.
        || (t == InstallerType.WebInstaller && TypeOfKind(k) == InstallerType.ExeInteractive);

    // v2: kind + silent_level/noreboot + per_machine + needs_user_click + signer_thumbprint +
    // chunk_sha256 + detection[]. Trả "" nếu hợp lệ, ngược lại lý do (Validate gộp vào;
    // lỗi v2 = item invalid, các item khác vẫn dùng được).
    private static string ParseV2(JsonElement e, SoftwareVersion v)
    {
        // Only the last problem is kept, because each later check overwrites bad. For example, an
        // unknown silent_level followed by a malformed thumbprint yields "bad signer_thumbprint".
        // Detection is scanned last, so a forbidden field there always wins, and Validate relies
        // on that through its "forbidden" prefix test.
        var bad = string.Empty;
        v.KindRaw = Str(e, "installer_kind").ToLowerInvariant();
        // KindRaw is lowercased here because ParseKind matches case-sensitively; for example "MSI"
        // would map to Unknown.
        v.Kind = ParseKind(v.KindRaw);
        // installer_type vắng → suy ra từ installer_kind.
        if (v.TypeRaw.Length == 0 && v.Kind != InstallerKind.None) v.Type = TypeOfKind(v.Kind);
        // size_bytes v2 ưu tiên — ghi đè `size` v1 (giữ `size` cho manifest v1 không có size_bytes).
        var sb = Num(e, "size_bytes");
        if (sb > 0) v.Size = sb;
        switch (Str(e, "silent_level"))
        {
            case "": case "full": v.Silent = SilentLevel.Full; break;
            case "progress": v.Silent = SilentLevel.Progress; break;
            default: bad = "NEEDS_CLIENT_UPDATE"; break;
        }
        // noreboot nếu có phải là true; false/chuỗi lạ → NEEDS_CLIENT_UPDATE (cô lập tại item).
        if (e.TryGetProperty("noreboot", out var nr) && nr.ValueKind != JsonValueKind.True)
            bad = "NEEDS_CLIENT_UPDATE";
        // When per_machine is absent, PerMachine keeps its default; a value that is not a boolean
        // marks the item.
        if (e.TryGetProperty("per_machine", out var pm))
        {
            if (pm.ValueKind == JsonValueKind.True) v.PerMachine = true;
            else if (pm.ValueKind == JsonValueKind.False) v.PerMachine = false;
            else bad = "NEEDS_CLIENT_UPDATE";
        }
        v.HwVendor = HwVendorLogic.Parse(e);
        v.NeedsUserClick = e.TryGetProperty("needs_user_click", out var ln) && ln.ValueKind == JsonValueKind.True;
        if (e.TryGetProperty("download_only", out var dlo))
            v.DownloadOnly = dlo.ValueKind == JsonValueKind.True ? true
                           : dlo.ValueKind == JsonValueKind.False ? false
                           : true; // fail-closed: giá trị lạ = chỉ tải xuống, không tự cài
        // Spaces are removed and the value uppercased before matching, so "ab cd …" becomes
        // "ABCD…". A valid thumbprint must then be exactly 40 hex characters.
        var thumb = Str(e, "signer_thumbprint").Replace(" ", "").ToUpperInvariant();
        if (thumb.Length > 0)
        {
            if (ThumbRe.IsMatch(thumb)) v.SignerThumbprint = thumb;
            else bad = "bad signer_thumbprint"; // ghim ký sai dạng → item invalid
        }
        // The chunk hashes are used all-or-nothing. A non-string entry becomes "", fails HexRe,
        // and drops the whole list. chunk_size must be absent or exactly 4194304 bytes. Usable
        // receives v.Size after the size_bytes override above has been applied.
        if (e.TryGetProperty("chunk_sha256", out var ch) && ch.ValueKind == JsonValueKind.Array)
        {
            // chunk_size vắng hoặc đúng 4 MiB; khác → bỏ danh sách cả bộ (tải tuần tự).
            bool chunkSizeOk = !e.TryGetProperty("chunk_size", out var ck)
                || (ck.ValueKind == JsonValueKind.Number && ck.TryGetInt64(out var chunk)
                    && chunk == 4L * 1024 * 1024);
            var list = ch.EnumerateArray()
                .Select(x => x.ValueKind == JsonValueKind.String
                    ? (x.GetString() ?? "").ToLowerInvariant() : "").ToList();
            if (chunkSizeOk
                && list.All(x => HexRe.IsMatch(x))
                && SysInfoWpf.Services.SoftwareCenter.Trust.ChunkHashes.Usable(list, v.Size))
                v.ChunkSha256 = list;
        }
        if (e.TryGetProperty("detection", out var dets) && dets.ValueKind == JsonValueKind.Array)
            foreach (var d in dets.EnumerateArray())
                if (d.ValueKind == JsonValueKind.Object)
                {
                    if (HasForbidden(d, out var df)) { bad = "forbidden field '" + df + "'"; break; }
                    var sig = ParseSignal(d);
                    if (sig != null) v.Detection.Add(sig);
                }
        return bad;
    }

    private static DetectionSignal? ParseSignal(JsonElement x)
    {
        var ds = new DetectionSignal { MinVersion = Str(x, "min_version") };
        switch (Str(x, "type"))
        {
            case "arp":
            {
                ds.Type = DetectionType.Arp;
                ds.DisplayName = Str(x, "display_name");
                ds.Publisher = Str(x, "publisher");
                ds.Key = Str(x, "key");
                // && binds tighter than ||. The signal is dropped when a key is present but is
                // neither a braced GUID nor a name token, or when both key and display_name are
                // empty.
                if (ds.Key.Length > 0 && !GuidRe.IsMatch(ds.Key) && !NameTokenRe.IsMatch(ds.Key)
                    || (ds.Key.Length == 0 && ds.DisplayName.Length == 0)) return null;
                break;
            }
            case "msi_upgradecode":
                ds.Type = DetectionType.MsiUpgradeCode;
                ds.UpgradeCode = Str(x, "code").ToUpperInvariant();
                if (!GuidRe.IsMatch(ds.UpgradeCode)) return null;
                break;
            case "file":
                ds.Type = DetectionType.File;
                ds.Root = Str(x, "root").ToLowerInvariant();
                // Forward slashes are converted before the checks, so "Vendor/App/app.exe" is
                // tested as "Vendor\App\app.exe".
                ds.Path = Str(x, "path").Replace('/', '\\');
                if (!FileRoots.Contains(ds.Root) || !SafeRelativePath(ds.Path))
                    return null; // policy: path is relative and root is allowlisted
                break;
            case "unins":
                ds.Type = DetectionType.Unins;
                ds.AppId = Str(x, "app_id");
                if (ds.AppId.Length <= 0 || ds.AppId.Length > 128
                    || !GuidRe.IsMatch(ds.AppId) && !NameTokenRe.IsMatch(ds.AppId))
                    return null;
                break;
            case "squirrel":
                ds.Type = DetectionType.Squirrel;
                ds.Folder = Str(x, "folder");
                // Contains("..") also rejects names like "a..b". NameTokenRe already excludes path
                // separators.
                if (!NameTokenRe.IsMatch(ds.Folder) || ds.Folder.Contains(".."))
                    return null; // Squirrel.Id: no path separators
                break;
            case "appx":
                ds.Type = DetectionType.Appx;
                ds.PackageName = Str(x, "name");
                if (!AppxNameRe.IsMatch(ds.PackageName)) return null;
                break;
            default:
                return null; // signal lạ → bỏ tín hiệu, không fail item
        }
        return ds;
    }

    // đừng chấp nhận bừa đường dẫn tương đối: một giá trị như `..` hay `\\?\C:\...`
    // qua `Path.Combine` sẽ thoát khỏi allowlist root.
    private static bool SafeRelativePath(string p)
    {
        // A ':' rules out drive-qualified forms such as "C:foo", and a leading backslash rules out
        // rooted and UNC paths. The segment rule rejects doubled or trailing separators as well as
        // "." and "..", so "Vendor\..\x" fails.
        if (p.Length == 0 || p.Length > 260 || p.Contains(':') || p.IndexOf('\0') >= 0
            || p[0] == '\\' || Path.IsPathRooted(p)) return false;
        return p.Split('\\').All(seg => seg.Length > 0 && seg != "." && seg != "..");
    }

    /// <summary>
    /// Checks run in a fixed order, and the first failure gives the reason. Forbidden fields come
    /// first: top-level fields of the version (silent_args allowed), then detection entries
    /// (reported through v2Bad), then fallbacks. An item with both a forbidden field and an unknown
    /// kind therefore reports the forbidden field. An unknown or ClickOnce kind outranks any other
    /// v2 error. An empty result means the version is valid.
    /// </summary>
    private static string Validate(JsonElement e, SoftwareVersion v, int schema, string v2Bad)
    {
        if (HasForbidden(e, out var bad, true)) return "forbidden field '" + bad + "'";
        if (v2Bad.StartsWith("forbidden", StringComparison.Ordinal)) return v2Bad;
        // forbidden inside an object inside an array is NOT caught by the top-level
        // scan, so scan fallbacks explicitly
        if (e.TryGetProperty("fallbacks", out var fbs) && fbs.ValueKind == JsonValueKind.Array)
            foreach (var fb in fbs.EnumerateArray())
                if (fb.ValueKind == JsonValueKind.Object && HasForbidden(fb, out var fbBad))
                    return "forbidden field '" + fbBad + "'";
        // Item-level quarantine: an unknown installer_kind marks only this item as
        // NEEDS_CLIENT_UPDATE; the rest of the catalog keeps working. v2 field errors
        // mark the item too (same isolation — never drop the whole catalog).
        if (v.Kind == InstallerKind.Unknown || v.Kind == InstallerKind.ClickOnce)
            return "NEEDS_CLIENT_UPDATE";
        if (v2Bad.Length > 0) return v2Bad;
        if (v.Type == InstallerType.Unknown) return "NEEDS_CLIENT_UPDATE";
        if (v.Kind != InstallerKind.None && !KindMatchesType(v.Kind, v.Type))
            return "installer_kind does not match installer_type";
        // từ schema 2, mọi loại trừ Winget/MsStore bắt buộc size_bytes.
        bool v2Strict = schema >= 2 && v.Type is not (InstallerType.Winget or InstallerType.MsStore);
        // v.Size already includes a v1 size or a positive size_bytes, so either field satisfies
        // this check.
        if (v2Strict && v.Size <= 0)
            return "missing size_bytes";
        // The arch check runs before the Winget and Store shortcuts, so those items also need a
        // known arch. "neutral" is accepted.
        if (v.Arch == CpuArch.Unknown) return "unknown arch";
        if (v.Detect.MsiProductCode.Length > 0 && !GuidRe.IsMatch(v.Detect.MsiProductCode))
            return "bad msi_product_code";

        // Winget/MSStore không tải trực tiếp: chỉ kiểm id (Store cần thêm version).
        if (v.Type == InstallerType.Winget)
        {
            // Winget and Store items return before the URL, sha256, allowed_hosts and signer
            // checks, so they need none of those fields. Their fallbacks are also never downgraded
            // below.
            return IsSafeWingetId(v.WingetId) ? "" : "bad winget_id";
        }
        if (v.Type == InstallerType.MsStore)
            return StoreInstall.IsProductId(v.WingetId) ? (v.Version.Length == 0 ? "missing version" : "")
                : "bad store product id";

        if (!IsHttps(v.Url)) return "url must be https"; // policy: HTTPS hoặc lỗi
        if (!Sha256Re.IsMatch(v.Sha256)) return "missing sha256";
        if (v.AllowedHosts.Count == 0) return "missing allowed_hosts";
        if (!HostAllowed(v.Url, v.AllowedHosts)) return "url host not in allowed_hosts";
        // Every direct-download type except ZIP_PORTABLE needs a signer_subject.
        if (v.Type != InstallerType.ZipPortable && v.SignerSubject.Length == 0)
            return "missing signer_subject"; // ZIP_PORTABLE exempt

        // fallback sai → hạ xuống Broken nhưng không vô hiệu hoá primary nếu primary vẫn hợp lệ.
        foreach (var f in v.Fallbacks)
            if (!IsHttps(f.Url) || f.AllowedHosts.Count == 0 || !HostAllowed(f.Url, f.AllowedHosts))
                f.Status = SourceStatus.Broken;
        // Reaching this point means the primary source passed, so a bad fallback only lowers that
        // fallback's status.
        return "";
    }

    // winget_id hợp lệ: ASCII, (chữ/số) ở đầu, tối đa 128 ký tự.
    public static bool IsSafeWingetId(string? id) =>
        !string.IsNullOrEmpty(id) && id.Length <= 128 &&
        System.Text.RegularExpressions.Regex.IsMatch(id, "^[A-Za-z0-9][A-Za-z0-9._+-]*$",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    // health chỉ được hạ trạng thái nguồn (Degraded/Broken), không nâng; nguồn đã Broken giữ nguyên.
    private static SourceStatus ParseSourceStatus(JsonElement source, JsonElement health)
    {
        var ownStatus = Num(source, "source_id");
        var status = ParseStatus(Str(source, "source_status"));
        if (ownStatus <= 0 || status == SourceStatus.Broken || health.ValueKind != JsonValueKind.Object)
            return status;
        // Health is keyed by the decimal source_id, so source_id 17 looks up health["17"]. A
        // Healthy or Unknown entry there is ignored, so health can only lower a status.
        var observed = ParseStatus(Str(health, ownStatus.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        return observed is SourceStatus.Degraded or SourceStatus.Broken
            ? observed : status;
    }

    /// <summary>
    /// \A and \z anchor the whole string; unlike $, \z does not accept a trailing newline.
    /// </summary>
    public static bool IsCatalogIconUrl(string? url) =>
        url != null &&
        System.Text.RegularExpressions.Regex.IsMatch(
            url, @"\Ahttps://software-catalog\.example/evvovo/assets/software-icons/[a-zA-Z0-9][a-zA-Z0-9._-]{0,127}\.(png|svg)\z",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    public static bool IsHttps(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return false;
        return u.Scheme == Uri.UriSchemeHttps && string.IsNullOrEmpty(u.UserInfo);
    }

    public static bool HostAllowed(string url, IReadOnlyCollection<string> hosts)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps)
            return false;
        // Catalog hosts are port-less. A URL such as :444 or :0 must not inherit
        // the 443 authority from its hostname.
        if (!u.IsDefaultPort || !string.IsNullOrEmpty(u.UserInfo)) return false;
        // IdnHost gives the ASCII (punycode) form, and the trailing dot is trimmed to match how
        // Hosts normalizes entries. The match is exact, so "cdn.vendor.test" is not allowed by
        // "vendor.test".
        var host = u.IdnHost.TrimEnd('.');
        return hosts != null && hosts.Any(x => string.Equals(x, host, StringComparison.OrdinalIgnoreCase));
    }

    // bất kỳ field cấp đầu nào trong danh sách cấm → bỏ item.
    private static bool HasForbidden(JsonElement e, out string field, bool allowSilentArgs = false)
    {
        // Only top-level property names are scanned, not nested objects, which is why fallbacks
        // and detection entries get their own scan. The silent_args exemption compares the raw
        // name ordinally, so "Silent_Args" is still rejected.
        foreach (var p in e.EnumerateObject())
        {
            if (IsForbiddenName(p.Name))
            {
                if (allowSilentArgs && p.Name == "silent_args")
                    continue; // native-API silent_args value is data, tokens are validated separately
                field = p.Name;
                return true;
            }
        }
        field = "";
        return false;
    }

    // So khớp khóa JSON không phân biệt hoa thường: tên nằm trong `ForbiddenFields`, hoặc
    // có một token (tách theo `_`/`-`/`.`) nằm trong `ForbiddenTokens`.
    public static bool IsForbiddenName(string? name)
    {
        var n = (name ?? "").ToLowerInvariant();
        // A name matches on a whole token, not a substring. "install_cmd" splits into ["install",
        // "cmd"] and is rejected, while "description" stays a single token and passes even though
        // it contains "script".
        if (!ForbiddenFields.Contains(n)) return ForbiddenTokens.Any(t => n.Split('_', '-', '.').Contains(t));
        return true;
    }

    private static string HttpsOrEmpty(string? url) => IsHttps(url) ? url! : "";

    private static List<string> Hosts(JsonElement e, string name)
    {
        var list = new List<string>();
        if (e.TryGetProperty(name, out var h) && h.ValueKind == JsonValueKind.Array)
            foreach (var x in h.EnumerateArray())
            {
                if (x.ValueKind != JsonValueKind.String) continue;
                // Entries are trimmed, stripped of a trailing dot and lowercased. Wildcards and IP
                // literals are dropped, because CheckHostName reports IP addresses as IPv4 or IPv6
                // rather than Dns. An empty result makes the item invalid in Validate.
                var norm = (x.GetString() ?? "").Trim().TrimEnd('.').ToLowerInvariant();
                if (norm.Length > 0 && Uri.CheckHostName(norm) == UriHostNameType.Dns
                    && !norm.Contains('*')) list.Add(norm);
            }
        return list;
    }

    private static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? (v.GetString() ?? "").Trim() : "";

    private static long Num(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var v)) return 0;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n)) return n;
        // A numeric string such as "1024" is accepted. Fractions, out-of-range values and other
        // kinds all give 0.
        return v.ValueKind == JsonValueKind.String
               && long.TryParse(v.GetString(), System.Globalization.NumberStyles.Integer,
                   System.Globalization.CultureInfo.InvariantCulture, out n)
            ? n : 0; // tolerate string-encoded; else fail closed via caller's <=0 checks
    }

    public static LicenseLabel ParseLicense(string? s) => s switch
    {
        "FREE" => LicenseLabel.Free,
        "OPEN_SOURCE" => LicenseLabel.OpenSource,
        "TRIAL" => LicenseLabel.Trial,
        "PAID" => LicenseLabel.Paid,
        _ => LicenseLabel.Unknown,
    };

    public static PackageAction ParseAction(string? s) => s switch
    {
        "OFFICIAL_PAGE_ONLY" => PackageAction.OfficialPageOnly,
        "OFFICIAL_DOWNLOAD_USER_DRIVEN" => PackageAction.OfficialDownloadUserDriven,
        "APPROVED_DIRECT_DOWNLOAD" => PackageAction.ApprovedDirectDownload,
        "APPROVED_INTERACTIVE_INSTALL" => PackageAction.ApprovedInteractiveInstall,
        "APPROVED_UNATTENDED_INSTALL" => PackageAction.ApprovedUnattendedInstall,
        "BLOCKED" => PackageAction.Blocked,
        _ => PackageAction.Unknown,
    };

    /// <summary>
    /// Matching is case-sensitive, so "msi" maps to Unknown, which Validate reports as
    /// NEEDS_CLIENT_UPDATE.
    /// </summary>
    public static InstallerType ParseType(string? s) => s switch
    {
        "MSI" => InstallerType.Msi,
        "EXE_INTERACTIVE" => InstallerType.ExeInteractive,
        "ZIP_PORTABLE" => InstallerType.ZipPortable,
        "WINGET" => InstallerType.Winget,
        "MSSTORE" => InstallerType.MsStore,
        "MSIX" => InstallerType.Msix,
        "WEB_INSTALLER" => InstallerType.WebInstaller,
        _ => InstallerType.Unknown,
    };

    public static SourceStatus ParseStatus(string? s) => s switch
    {
        "HEALTHY" => SourceStatus.Healthy,
        "DEGRADED" => SourceStatus.Degraded,
        "BROKEN" => SourceStatus.Broken,
        _ => SourceStatus.Unknown,
    };

    /// <summary>
    /// Unlike the other parsers, arch is lowercased first, so "X64" is accepted.
    /// </summary>
    public static CpuArch ParseArch(string? s) => (s ?? "").ToLowerInvariant() switch
    {
        "x86" => CpuArch.X86,
        "x64" => CpuArch.X64,
        "arm64" => CpuArch.Arm64,
        "neutral" => CpuArch.Neutral,
        _ => CpuArch.Unknown,
    };
}
