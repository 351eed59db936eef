using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services.Office;

/// <summary>
/// Pure rules behind Office detection (OfficeDetectService): registry values, product codes,
/// process names and the output of Microsoft's own licence diagnostics are passed in as data.
/// Reading the licence state is read-only: nothing here activates or changes a licence.
/// </summary>
public static class OfficeDetectLogic
{
    /// <summary>Install kind from what was found: Click-to-Run, MSI, both or none.</summary>
    public static OfficeInstallKind KindOf(bool clickToRun, bool msi)
        => clickToRun && msi ? OfficeInstallKind.Both
         : clickToRun ? OfficeInstallKind.ClickToRun
         : msi ? OfficeInstallKind.Msi
         : OfficeInstallKind.None;

    /// <summary>The comma-separated ProductReleaseIds value as a list, trimmed, without blanks or repeats.</summary>
    public static IReadOnlyList<string> SplitReleaseIds(string? value)
        => (value ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>Same product release id, ignoring case and a version suffix (".16").</summary>
    public static bool SameProduct(string? a, string? b)
    {
        static string Norm(string? s) { s = (s ?? "").Trim(); var i = s.IndexOf('.'); return i >= 0 ? s[..i] : s; }
        var x = Norm(a);
        return x.Length > 0 && string.Equals(x, Norm(b), StringComparison.OrdinalIgnoreCase);
    }

    // Update channel ids that Microsoft's CDN URLs end with.
    private static readonly (string Id, string Name)[] ChannelIds =
    {
        ("492350f6-3a01-4f97-b9c0-c7c6ddf67d60", "Current"),
        ("64256afe-f5d9-4f86-8936-8840a6a4f5be", "CurrentPreview"),
        ("5440fd1f-7ecb-4221-8110-145efaa6372f", "BetaChannel"),
        ("55336b82-a18d-4dd6-b5f6-9e5095c314a6", "MonthlyEnterprise"),
        ("7ffbc6bf-bc32-4f92-8982-f9dd17fd3114", "SemiAnnual"),
        ("b8f9b850-328d-4355-9145-c59439a0c4cf", "SemiAnnualPreview"),
        ("f2e724c1-748f-4b47-8fb8-8e0d210e9208", "PerpetualVL2019"),
        ("5030841d-c919-4594-8d2d-84ae4f96e58e", "PerpetualVL2021"),
        ("7983bac0-e531-40cf-be00-fd24fe66619c", "PerpetualVL2024"),
    };

    /// <summary>
    /// Channel name from the UpdateChannel value (set by policy or /changesetting), else from
    /// CDNBaseUrl. A plain channel name is kept; an unknown URL gives "".
    /// </summary>
    public static string ChannelName(string? updateChannel, string? cdnBaseUrl)
    {
        foreach (var v in new[] { updateChannel, cdnBaseUrl })
        {
            var s = (v ?? "").Trim();
            if (s.Length == 0) continue;
            foreach (var (id, name) in ChannelIds)
                if (s.Contains(id, StringComparison.OrdinalIgnoreCase)) return name;
            if (!s.Contains('/') && !s.Contains('\\')) return s;
        }
        return "";
    }

    private static readonly Regex CultureRx = new(@"^[a-z]{2,3}(-[a-z0-9]{2,8})+$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Languages from Click-to-Run culture key names ("en-us.16", "vi-vn"): the suffix and the
    /// neutral "x-none" are dropped, names are lower case and unique. With none found, the
    /// ClientCulture value is used.
    /// </summary>
    public static IReadOnlyList<string> ParseCultures(IEnumerable<string>? keys, string? clientCulture)
    {
        var list = new List<string>();
        foreach (var k in keys ?? Enumerable.Empty<string>())
        {
            var s = (k ?? "").Trim();
            var dot = s.IndexOf('.');
            if (dot >= 0) s = s[..dot];
            s = s.ToLowerInvariant();
            if (s == "x-none" || !CultureRx.IsMatch(s) || list.Contains(s)) continue;
            list.Add(s);
        }
        if (list.Count == 0 && !string.IsNullOrWhiteSpace(clientCulture) && CultureRx.IsMatch(clientCulture.Trim()))
            list.Add(clientCulture.Trim().ToLowerInvariant());
        return list;
    }

    /// <summary>Click-to-Run Uninstall key name "O365ProPlusRetail - en-us" → (release id, language); null otherwise.</summary>
    public static (string ReleaseId, string Language)? ParseC2RArpKeyName(string? key)
    {
        var m = Regex.Match(key ?? "", @"^([A-Za-z0-9]+) - ([A-Za-z]{2,3}(?:-[A-Za-z0-9]{2,8})+)$", RegexOptions.CultureInvariant);
        return m.Success ? (m.Groups[1].Value, m.Groups[2].Value.ToLowerInvariant()) : null;
    }

    /// <summary>Display name without its trailing " - en-us" language tag.</summary>
    public static string StripLangSuffix(string displayName, string lang)
    {
        var s = (displayName ?? "").Trim();
        var tail = " - " + lang;
        return lang.Length > 0 && s.EndsWith(tail, StringComparison.OrdinalIgnoreCase) ? s[..^tail.Length].TrimEnd() : s;
    }

    // Office MSI product codes: {BRMMmmmm-PPPP-LLLL-X000-0000000FF1CE}; MM = version, LLLL = LCID (hex), X = 1 for x64.
    private static readonly Regex MsiCodeRx = new(
        @"^\{[0-9A-F]{2}(?<ver>[0-9]{2})[0-9A-F]{4}-(?<prod>[0-9A-F]{4})-(?<lcid>[0-9A-F]{4})-(?<x64>[01])[0-9A-F]{3}-0000000FF1CE\}$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Office year of an MSI product code (2007…2016); null when it is not an Office product code.</summary>
    public static int? MsiOfficeYear(string? code)
    {
        var m = MsiCodeRx.Match(code ?? "");
        if (!m.Success) return null;
        return m.Groups["ver"].Value switch
        {
            "11" => 2003, "12" => 2007, "14" => 2010, "15" => 2013, "16" => 2016,
            _ => null,
        };
    }

    /// <summary>"x64" or "x86" from the product code; "" when it is not an Office code.</summary>
    public static string MsiPlatform(string? code)
    {
        var m = MsiCodeRx.Match(code ?? "");
        return !m.Success ? "" : m.Groups["x64"].Value == "1" ? "x64" : "x86";
    }

    /// <summary>Language ("en-us") of the product code's LCID; "" for a neutral or unknown one.</summary>
    public static string MsiLanguage(string? code)
    {
        var m = MsiCodeRx.Match(code ?? "");
        if (!m.Success) return "";
        var lcid = int.Parse(m.Groups["lcid"].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        if (lcid == 0) return "";
        try { return CultureInfo.GetCultureInfo(lcid).Name.ToLowerInvariant(); }
        catch (CultureNotFoundException) { return ""; }
    }

    /// <summary>
    /// A main MSI Office product: an Office product code with a display name that Windows shows
    /// (SystemComponent 0); the hidden components of the same install are skipped.
    /// </summary>
    public static bool IsMsiOfficeProduct(string? code, string? displayName, int systemComponent)
        => MsiOfficeYear(code) != null && systemComponent == 0 && !string.IsNullOrWhiteSpace(displayName);

    public static bool IsVisio(string? idOrName) => (idOrName ?? "").Contains("Visio", StringComparison.OrdinalIgnoreCase);

    public static bool IsProject(string? idOrName) => (idOrName ?? "").Contains("Project", StringComparison.OrdinalIgnoreCase);

    /// <summary>A language-pack-only entry: "LanguagePack", "Language Pack", "Language Interface Pack".</summary>
    public static bool IsLanguagePackName(string? idOrName)
    {
        var s = (idOrName ?? "").Replace(" ", "", StringComparison.Ordinal);
        return s.Contains("LanguagePack", StringComparison.OrdinalIgnoreCase)
            || s.Contains("LanguageInterfacePack", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Microsoft Store Office packages worth listing (the desktop Office apps and OneNote);
    /// the Office hub, resource and licence packages are not.</summary>
    public static bool IsStoreOfficeListed(string? packageName)
    {
        var s = packageName ?? "";
        if (s.Contains("License", StringComparison.OrdinalIgnoreCase) || s.EndsWith(".Resources", StringComparison.OrdinalIgnoreCase))
            return false;
        return s.StartsWith("Microsoft.Office.Desktop", StringComparison.OrdinalIgnoreCase)
            || s.Equals("Microsoft.Office.OneNote", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>An Outlook data file: .pst or .ost (the "*.?st" scan also returns other names).</summary>
    public static bool IsOutlookDataFile(string? path)
    {
        var ext = Path.GetExtension(path ?? "");
        return ext.Equals(".pst", StringComparison.OrdinalIgnoreCase) || ext.Equals(".ost", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Executable of an uninstall command: the quoted path, else the text up to ".exe", else the first word.</summary>
    public static string ExtractExePath(string? command)
    {
        var s = (command ?? "").Trim();
        if (s.Length == 0) return "";
        if (s[0] == '"')
        {
            var end = s.IndexOf('"', 1);
            return end > 0 ? s[1..end] : s[1..];
        }
        var exe = s.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        if (exe > 0) return s[..(exe + 4)];
        var sp = s.IndexOf(' ');
        return sp > 0 ? s[..sp] : s;
    }

    // Office app processes and the names shown to the user.
    private static readonly (string Proc, string Name)[] OfficeProcs =
    {
        ("WINWORD", "Word"), ("EXCEL", "Excel"), ("POWERPNT", "PowerPoint"), ("OUTLOOK", "Outlook"),
        ("ONENOTE", "OneNote"), ("MSACCESS", "Access"), ("MSPUB", "Publisher"), ("VISIO", "Visio"),
        ("WINPROJ", "Project"), ("lync", "Skype for Business"),
    };

    /// <summary>Running Office apps (display names, unique, in a fixed order) from process names.</summary>
    public static IReadOnlyList<string> FilterOfficeProcesses(IEnumerable<string>? processNames)
    {
        var set = new HashSet<string>((processNames ?? Enumerable.Empty<string>())
            .Select(n => Path.GetFileNameWithoutExtension((n ?? "").Trim())), StringComparer.OrdinalIgnoreCase);
        return OfficeProcs.Where(p => set.Contains(p.Proc)).Select(p => p.Name).ToList();
    }

    /// <summary>Readable product name for a release id; "" for language packs and proofing tools.</summary>
    public static string FriendlyProduct(string? releaseId)
    {
        var id = (releaseId ?? "").Trim();
        if (id.Length == 0 || IsLanguagePackName(id) || id.StartsWith("Proofing", StringComparison.OrdinalIgnoreCase)) return "";
        if (IsVisio(id)) return "Visio";
        if (IsProject(id)) return "Project";
        if (id.StartsWith("O365ProPlus", StringComparison.OrdinalIgnoreCase)) return "Microsoft 365 Apps for enterprise";
        if (id.StartsWith("O365Business", StringComparison.OrdinalIgnoreCase)) return "Microsoft 365 Apps for business";
        if (id.StartsWith("O365HomePrem", StringComparison.OrdinalIgnoreCase)) return "Microsoft 365 Family / Personal";
        if (id.StartsWith("O365", StringComparison.OrdinalIgnoreCase)) return "Microsoft 365";
        var m = Regex.Match(id, @"^(?<ed>[A-Za-z]+?)(?<year>20\d\d)?(?<lic>Retail|Volume)$", RegexOptions.CultureInvariant);
        if (!m.Success) return id;
        var ed = m.Groups["ed"].Value.ToLowerInvariant() switch
        {
            "proplus" => "Professional Plus",
            "standard" => "Standard",
            "homebusiness" => "Home & Business",
            "homestudent" => "Home & Student",
            "professional" => "Professional",
            "personal" => "Personal",
            "home" => "Home",
            _ => m.Groups["ed"].Value,
        };
        var year = m.Groups["year"].Value;
        var ltsc = m.Groups["lic"].Value == "Volume" && (year == "2021" || year == "2024") ? "LTSC " : "";
        return ("Office " + ltsc + ed + (year.Length > 0 ? " " + year : "")).Trim();
    }

    /// <summary>
    /// vNextDiag.ps1 "-action list" output as one dictionary per licence block ("Key : Value"
    /// lines, blocks separated by blank lines).
    /// </summary>
    public static IReadOnlyList<IReadOnlyDictionary<string, string>> ParseVNextDiag(string? output)
    {
        var blocks = new List<IReadOnlyDictionary<string, string>>();
        Dictionary<string, string>? cur = null;
        foreach (var raw in (output ?? "").Split('\n'))
        {
            var line = raw.Trim();
            var colon = line.IndexOf(':');
            if (line.Length == 0 || colon <= 0)
            {
                if (line.Length == 0 && cur is { Count: > 0 }) { blocks.Add(cur); cur = null; }
                continue;
            }
            cur ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            cur[line[..colon].Trim()] = line[(colon + 1)..].Trim();
        }
        if (cur is { Count: > 0 }) blocks.Add(cur);
        return blocks.Where(b => b.ContainsKey("LicenseState")).ToList();
    }

    /// <summary>
    /// State from the vNext licences: any licensed one → activated; grace → needs activation;
    /// expired → grace expired; otherwise not activated. No licence → null (OSPP.VBS is asked next).
    /// </summary>
    public static OfficeLicenseState? StateFromVNext(IReadOnlyList<IReadOnlyDictionary<string, string>>? licenses)
    {
        if (licenses is null || licenses.Count == 0) return null;
        var states = licenses.Select(l => l.TryGetValue("LicenseState", out var v) ? v : "").ToList();
        if (states.Any(s => s.Equals("Licensed", StringComparison.OrdinalIgnoreCase))) return OfficeLicenseState.ActivatedPerMicrosoft;
        if (states.Any(s => s.Contains("Grace", StringComparison.OrdinalIgnoreCase))) return OfficeLicenseState.NeedsActivation;
        if (states.Any(s => s.Contains("Expired", StringComparison.OrdinalIgnoreCase))) return OfficeLicenseState.GraceExpired;
        return OfficeLicenseState.NotActivated;
    }

    /// <summary>
    /// State from OSPP.VBS /dstatus: LICENSED → activated; (OOB_)GRACE → needs activation;
    /// EXPIRED → grace expired; NOTIFICATIONS or UNLICENSED → not activated; no product key
    /// (a subscription that signs in) → not signed in. Anything else → null.
    /// </summary>
    public static OfficeLicenseState? StateFromOspp(string? output)
    {
        var s = (output ?? "").ToUpperInvariant();
        if (s.Contains("---LICENSED---")) return OfficeLicenseState.ActivatedPerMicrosoft;
        if (s.Contains("GRACE---") && !s.Contains("EXPIRED")) return OfficeLicenseState.NeedsActivation;
        if (s.Contains("EXPIRED")) return OfficeLicenseState.GraceExpired;
        if (s.Contains("---NOTIFICATIONS---") || s.Contains("---UNLICENSED---")) return OfficeLicenseState.NotActivated;
        if (s.Contains("NO INSTALLED PRODUCT KEYS")) return OfficeLicenseState.NotSignedIn;
        return null;
    }

    /// <summary>One state: not installed wins; then vNextDiag, then OSPP.VBS; otherwise unknown.</summary>
    public static OfficeLicenseState Combine(OfficeInstallKind kind, OfficeLicenseState? fromVNext, OfficeLicenseState? fromOspp)
        => kind == OfficeInstallKind.NotInstalled ? OfficeLicenseState.NotInstalled
         : fromVNext ?? fromOspp ?? OfficeLicenseState.Unknown;

    /// <summary>Detail line naming the Microsoft tool the state came from.</summary>
    public static (string Vi, string En) LicenseDetail(OfficeLicenseState state, string toolUsed)
    {
        if (state == OfficeLicenseState.NotInstalled)
            return ("Không có Office trên máy.", "No Office on this PC.");
        if (string.IsNullOrEmpty(toolUsed))
            return ("Không chạy được công cụ chẩn đoán giấy phép của Microsoft (vNextDiag.ps1 / OSPP.VBS).",
                    "Microsoft's licence diagnostic tools (vNextDiag.ps1 / OSPP.VBS) gave no result.");
        return ($"Theo {toolUsed} của Microsoft (chỉ đọc, không thay đổi giấy phép).",
                $"As reported by Microsoft's {toolUsed} (read only; the licence is not changed).");
    }
}
