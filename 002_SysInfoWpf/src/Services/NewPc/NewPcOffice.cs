using System.Collections.Generic;
using System.Linq;
using SysInfoWpf.Services.Office;
using SysInfoWpf.Services.Profiles;

namespace SysInfoWpf.Services.NewPc;

/// <summary>The NewPC Office task (`office:deploy`). It reads the task's options payload (product, apps,
/// language, architecture, channel, add-ons, cache and shortcut flags), builds the install request and a
/// two-language summary, migrates legacy per-product `office:&lt;product&gt;` ids and maps the Office run
/// result to a NewPC result.</summary>
public static class NewPcOffice
{
    /// <summary>Prefix shared by every Office id in NewPC's catalog.</summary>
    public const string Prefix = "office:";

    /// <summary>The single unified Office task id.</summary>
    public const string TaskId = "office:deploy";

    // Payload keys for office:deploy; list values (apps, addons, lang) are joined with '.'.
    public const string ProductKey = "product";
    public const string AppsKey = "apps";
    public const string LangKey = "lang";
    public const string ArchKey = "arch";
    public const string ChannelKey = "channel";
    public const string AddOnsKey = "addons";

    /// <summary>keepCache = "1"/"0"; absent means the caller's own default.</summary>
    public const string KeepCacheKey = "keepCache";

    /// <summary>Tri-state desktop shortcut flag: "1" = create, "0" = don't, absent = the caller's own default.</summary>
    public const string DesktopLnkKey = "desktopLnk";

    /// <summary>
    /// Only exactly "1" or "0" count; "true", null or anything else means unset.
    /// </summary>
    public static bool? ParseFlag(string v) => v == "1" ? true : v == "0" ? false : null;

    /// <summary>keepCache payload flag.</summary>
    public static bool? KeepCache(IReadOnlyDictionary<string, string> o) => ParseFlag(Get(o, KeepCacheKey));

    /// <summary>Desktop shortcut payload flag; null means the caller's default.</summary>
    public static bool? DesktopShortcuts(IReadOnlyDictionary<string, string> o) => ParseFlag(Get(o, DesktopLnkKey));

    /// <summary>The products offered by the Office task, in catalog order: kit-installed, non-volume
    /// products that have a product id.</summary>
    public static IReadOnlyList<OfficeProduct> Products =>
        OfficeCatalog.All.Where(p => p.Method == OfficeInstallMethod.Odt && !p.IsVolume && p.ProductId.Length > 0).ToList();

    /// <summary>
    /// Null is not Office; the prefix match ignores case.
    /// </summary>
    public static bool IsOffice(string id) => id != null && id.StartsWith(Prefix, System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only Products is searched, so volume or non-kit catalog entries resolve to null. The key is
    /// trimmed and compared case-insensitively.
    /// </summary>
    public static OfficeProduct? ProductByKey(string key) => string.IsNullOrWhiteSpace(key) ? null :
        Products.FirstOrDefault(p => string.Equals(p.Key, key.Trim(), System.StringComparison.OrdinalIgnoreCase));

    /// <summary>The product named in the payload, or null when none (or an unknown one) is set.</summary>
    public static OfficeProduct? ProductOf(IReadOnlyDictionary<string, string> o) => ProductByKey(Get(o, ProductKey));

    /// <summary>
    /// A null dictionary or a missing key both give null.
    /// </summary>
    private static string Get(IReadOnlyDictionary<string, string> o, string k) => o != null && o.TryGetValue(k, out var v) ? v : null;

    /// <summary>
    /// Null gives an empty array; blanks and padding drop out, so " Word..Excel " yields ["Word",
    /// "Excel"].
    /// </summary>
    private static string[] Split(string s) =>
        (s ?? "").Split('.', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);

    /// <summary>The saved Apps, restored against the product.</summary>
    public static IReadOnlyList<OfficeApp> Apps(IReadOnlyDictionary<string, string> o, OfficeProduct p) =>
        OfficeWizardLogic.RestoreApps(p, Split(Get(o, AppsKey)));

    /// <summary>
    /// The first listed entry that matches an allowed language wins, in AllowedLanguages' own
    /// casing. With no match, the result is "MatchOS".
    /// </summary>
    public static string Language(IReadOnlyDictionary<string, string> o) =>
        Split(Get(o, LangKey)).Select(x => OfficeConfigXml.AllowedLanguages.FirstOrDefault(a => string.Equals(a, x, System.StringComparison.OrdinalIgnoreCase)))
            .FirstOrDefault(x => x != null) ?? "MatchOS";

    /// <summary>A missing/unparseable value falls back to Auto.</summary>
    public static OfficeArch Arch(IReadOnlyDictionary<string, string> o) =>
        System.Enum.TryParse<OfficeArch>(Get(o, ArchKey), ignoreCase: false, out var a) &&
        !int.TryParse(Get(o, ArchKey), out _) ? a : OfficeArch.Auto;

    /// <summary>The saved update channel, restored against the product.</summary>
    public static string Channel(IReadOnlyDictionary<string, string> o, OfficeProduct p) => OfficeWizardLogic.RestoreChannel(p, Get(o, ChannelKey));

    /// <summary>The saved add-ons, restored against the product.</summary>
    public static IReadOnlyList<string> AddOns(IReadOnlyDictionary<string, string> o, OfficeProduct p) => OfficeWizardLogic.RestoreAddOns(p, Split(Get(o, AddOnsKey)));

    /// <summary>Install request for the payload's product, or null when no product is set.</summary>
    public static OfficeInstallRequest Request(IReadOnlyDictionary<string, string> o, string workDir, bool keepCache = false)
    {
        // The keepCache argument is used, not the payload's keepCache flag, and shortcut flags are
        // not passed on.
        var p = ProductOf(o);
        return p is null ? null : OfficeWizardLogic.BuildRequest(p, Apps(o, p), Language(o), Arch(o),
            workDir, keepCache, false, Channel(o, p), AddOns(o, p), downloadOnly: false);
    }

    /// <summary>Two-language one-line summary (Vietnamese, English), or null when no product is set.</summary>
    public static (string Vi, string En)? Summary(IReadOnlyDictionary<string, string> o)
    {
        var p = ProductOf(o);
        if (p is null) return null;
        string apps = string.Join(", ", Apps(o, p));
        // Exact lowercase comparison; any other value, including "MatchOS", reads as matching
        // Windows.
        var (lv, le) = Language(o) switch
        {
            "vi-vn" => ("Tiếng Việt", "Vietnamese"),
            "en-us" => ("Tiếng Anh", "English"),
            _ => ("Theo ngôn ngữ Windows", "Match Windows"),
        };
        var (av, ae) = Arch(o) switch { OfficeArch.X64 => ("64-bit", "64-bit"), OfficeArch.X86 => ("32-bit", "32-bit"), _ => ("Kiến trúc tự động", "Automatic architecture") };
        var channel = Channel(o, p);
        var addOns = AddOns(o, p);
        // Any add-on other than "proofing" or "visio" is labelled Project.
        string addVi = string.Join(", ", addOns.Select(k => k == "proofing" ? "công cụ soát chính tả" : k == "visio" ? "Visio" : "Project"));
        string addEn = string.Join(", ", addOns.Select(k => k == "proofing" ? "proofing tools" : k == "visio" ? "Visio" : "Project"));
        // The channel and add-on segments appear only when non-empty.
        return ($"{p.NameVi} · {apps} · {lv} · {av}"
                + (channel.Length > 0 ? " · kênh " + channel : "")
                + (addOns.Count > 0 ? " · kèm " + addVi : ""),
                $"{p.NameEn} · {apps} · {le} · {ae}"
                + (channel.Length > 0 ? " · " + channel + " channel" : "")
                + (addOns.Count > 0 ? " · with " + addEn : ""));
    }

    /// <summary>The product key of a legacy `office:&lt;product&gt;` id; null for office:deploy, non-Office
    /// ids and unknown products.</summary>
    public static string LegacyKey(string id)
    {
        // office:deploy carries the prefix too, so it is excluded here rather than looked up as a
        // product named "deploy".
        if (!IsOffice(id) || string.Equals(id, TaskId, System.StringComparison.OrdinalIgnoreCase)) return null;
        // Returns the catalog's spelling of the key, not the id's casing.
        return ProductByKey(id.Substring(Prefix.Length))?.Key;
    }

    /// <summary>Converts a legacy per-product id and its options into office:deploy options; null when the
    /// id names no known product.</summary>
    public static Dictionary<string, string> FromLegacy(string legacyId, IReadOnlyDictionary<string, string> old)
    {
        var p = ProductByKey(LegacyKey(legacyId));
        if (p is null) return null;
        var all = p.Apps;
        // Saved apps must match enum names exactly, and numeric text is rejected because
        // Enum.TryParse would accept it. Apps the product doesn't offer are dropped and duplicates
        // removed, keeping input order. With no saved apps, the default is the product's apps up
        // to OneNote in enum order plus OneDrive.
        var kept = Get(old, AppsKey) is { Length: > 0 } s
            ? Split(s).Select(x => System.Enum.TryParse<OfficeApp>(x, ignoreCase: false, out var a) &&
                !int.TryParse(x, out _) ? (OfficeApp?)a : null).Where(a => a is { } x && all.Contains(x)).Select(a => a!.Value).Distinct().ToList()
            : all.Where(a => a <= OfficeApp.OneNote || a == OfficeApp.OneDrive).ToList();
        // Only product, apps, language and arch carry over; language and arch pass through the
        // same normalising parsers as office:deploy.
        return new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
        {
            [ProductKey] = p.Key,
            [AppsKey] = string.Join(".", kept),
            [LangKey] = Language(old),
            [ArchKey] = Arch(old).ToString(),
        };
    }

    /// <summary>Every legacy office:&lt;product&gt; id becomes office:deploy; deduplicated, order preserved.</summary>
    public static List<string> MigrateSelected(IEnumerable<string> saved) => saved is null ? null :
        saved.Select(id => LegacyKey(id) != null ? TaskId : id).Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>Maps an Office run result to the NewPC task result.</summary>
    public static NewPcResult ResultOf(OfficeRunResult r)
    {
        // The order of checks decides the state. Cancellation comes first, then timeout, then
        // missing apps, then error codes, then reboot.
        if (r == null) return new(NewPcState.Failed, "Không có kết quả triển khai Office", "No Office deployment result");
        if (r.Error == OfficeErrorCode.Cancelled)
        {
            if (!r.Installed) return new(NewPcState.Skipped, "Đã hủy cài Office", "Office install cancelled");
            // Installed, but the final app check was cancelled.
            return new(NewPcState.NeedsAction, "Office đã cài xong nhưng chưa kiểm đủ ứng dụng (đã hủy lúc kiểm tra lại). Mở trang Office để kiểm tra", "Office is installed but the apps were not fully checked (cancelled during the final check). Open the Office page to check");
        }
        // A timeout counts only when both languages have text; one alone is ignored.
        if (!string.IsNullOrEmpty(r.TimeoutVi) && !string.IsNullOrEmpty(r.TimeoutEn)) return new(NewPcState.Failed, r.TimeoutVi, r.TimeoutEn);
        var missing = r.MissingApps ?? System.Array.Empty<OfficeApp>();
        // Missing apps fail the task only when setup reported an install and verification did not
        // pass.
        if (r.Installed && !r.AppsVerified && missing.Count > 0)
            return new(NewPcState.Failed, "Đã chạy cài Office nhưng thiếu: " + string.Join(", ", missing), "Office setup ran but these are missing: " + string.Join(", ", missing));
        // RebootRequired is excluded so it reaches the reboot branch below instead of failing.
        if (r.Error != OfficeErrorCode.None && r.Error != OfficeErrorCode.RebootRequired) { var e = OfficeErrorCatalog.Describe(r.Error); return new(NewPcState.Failed, e.Id + ": " + e.TitleVi, e.Id + ": " + e.TitleEn); }
        // No error but no reported install is still a failure.
        if (!r.Installed && r.Error == OfficeErrorCode.None) return new(NewPcState.Failed, "Trình cài Office không báo đã cài xong", "Office setup did not report a finished install");
        // Either the flag or the error code is enough to ask for a restart.
        if (r.RebootRequired || r.Error == OfficeErrorCode.RebootRequired) return new(NewPcState.NeedsReboot,
            "Đã cài Office, cần khởi động lại. Đăng nhập tài khoản Microsoft để dùng", "Office installed; restart needed. Sign in with your Microsoft account to use it");
        return new(NewPcState.Success, "Đã cài Office. Đăng nhập tài khoản Microsoft để dùng (EVVOVO không kích hoạt)", "Office installed. Sign in with your Microsoft account to use it (EVVOVO does not activate)");
    }

    /// <summary>ProfileOffice &rarr; office:deploy options. Unset flags are left out (caller's default later).</summary>
    public static Dictionary<string, string> OptionsOf(ProfileOffice o)
    {
        var d = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        if (o is null) return d;
        // Product is always written, empty when unset, so ProductOf later yields null.
        d[ProductKey] = o.Product ?? "";
        if (o.Apps.Count > 0) d[AppsKey] = string.Join(".", o.Apps);
        // Only the first profile language is stored.
        if (o.Languages.Count > 0) d[LangKey] = o.Languages[0];
        // A blank arch is stored as "Auto".
        d[ArchKey] = string.IsNullOrWhiteSpace(o.Arch) ? OfficeArch.Auto.ToString() : o.Arch;
        d[ChannelKey] = o.Channel ?? "";
        d[AddOnsKey] = string.Join(".", o.AddOns ?? new List<string>());
        // Flags are written only when set, so absence keeps the caller's default.
        if (o.KeepCache is { } kc) d[KeepCacheKey] = kc ? "1" : "0";
        if (o.DesktopShortcuts is { } dl) d[DesktopLnkKey] = dl ? "1" : "0";
        return d;
    }

    /// <summary>office:deploy options &rarr; ProfileOffice record; null when no known product is set.</summary>
    public static ProfileOffice ToProfile(IReadOnlyDictionary<string, string> o)
    {
        // Empty channel and add-ons become null in the profile rather than empty values.
        var p = ProductOf(o);
        if (p is null) return null;
        var channel = Channel(o, p);
        var addOns = AddOns(o, p);
        return new ProfileOffice
        {
            Product = p.Key,
            Apps = Apps(o, p).Select(a => a.ToString()).ToList(),
            Languages = new List<string> { Language(o) },
            Arch = Arch(o).ToString(),
            Channel = channel.Length > 0 ? channel : null,
            AddOns = addOns.Count > 0 ? addOns.ToList() : null,
            KeepCache = KeepCache(o),
            DesktopShortcuts = DesktopShortcuts(o),
        };
    }
}
