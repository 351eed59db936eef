using System.Text;
namespace SysInfoWpf.Services;

/// <summary>
/// Human-readable names for the Removal panel: AppX rows would otherwise show the raw manifest
/// Name ("Microsoft.549981C3F5F10") or an unresolved "ms-resource:" token.
///
/// Rule: follow what the user SEES in the GUI — the friendly display name without the
/// package/version/hash/architecture noise. Resolution order in <see cref="Choose"/>:
///   1. bare "Copilot" manifest name on another identity → curated <see cref="Friendly"/> map first
///   2. usable manifest name
///   3. exact identity name → curated map
///   4. identity name → prettify the part after the last '.'
/// </summary>
public static class BloatwareNames
{
    /// <summary>
    /// Curated friendly names for well-known preinstalled/bloatware AppX identities
    /// (case-insensitive). A miss falls through to Prettify().
    /// </summary>
    private static readonly Dictionary<string, string> Friendly = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Microsoft.549981C3F5F10"] = "Microsoft Cortana (Trợ lý ảo cũ)",
        ["MicrosoftCorporationII.QuickAssist"] = "Quick Assist (Hỗ trợ nhanh)",
        ["MicrosoftCorporationII.MicrosoftFamily"] = "Microsoft Family Safety",
        ["Clipchamp.Clipchamp"] = "Microsoft Clipchamp (Chỉnh sửa video)",
        ["Microsoft.BingNews"] = "Microsoft News (Tin tức Bing)",
        ["Microsoft.BingWeather"] = "MSN Weather (Thời tiết Bing)",
        ["Microsoft.BingFinance"] = "MSN Money (Tài chính Bing)",
        ["Microsoft.BingSports"] = "MSN Sports (Thể thao Bing)",
        ["Microsoft.BingTravel"] = "MSN Travel (Du lịch Bing)",
        ["Microsoft.BingSearch"] = "Microsoft Bing",
        ["Microsoft.GetHelp"] = "Microsoft Get Help",
        ["Microsoft.Getstarted"] = "Microsoft Tips (Mẹo Windows)",
        ["Microsoft.MicrosoftSolitaireCollection"] = "Microsoft Solitaire Collection (Game bài)",
        ["Microsoft.MixedReality.Portal"] = "Mixed Reality Portal (Thực tế ảo)",
        ["Microsoft.Microsoft3DViewer"] = "3D Viewer",
        ["Microsoft.Print3D"] = "Print 3D",
        ["Microsoft.People"] = "Microsoft People (Danh bạ)",
        ["Microsoft.SkypeApp"] = "Skype",
        ["Microsoft.WindowsFeedbackHub"] = "Feedback Hub (Trung tâm phản hồi)",
        ["Microsoft.WindowsCommunicationsApps"] = "Mail and Calendar (Thư & Lịch cũ)",
        ["Microsoft.YourPhone"] = "Phone Link (Liên kết điện thoại)",
        ["Microsoft.ZuneMusic"] = "Windows Media Player / Groove Music",
        ["Microsoft.ZuneVideo"] = "Movies & TV (Phim & TV)",
        ["Microsoft.Copilot"] = "Microsoft Copilot (AI)",
        // Modern Copilot identity.
        ["Microsoft.Windows.Ai.Copilot.Provider"] = "Microsoft Copilot (AI)",
        ["Microsoft.OutlookForWindows"] = "Outlook (New)",
        ["Microsoft.PowerAutomateDesktop"] = "Power Automate",
        ["Microsoft.Todos"] = "Microsoft To Do",
        ["Microsoft.MicrosoftOfficeHub"] = "Microsoft 365 Copilot (Office Hub)",
        ["Microsoft.Office.OneNote"] = "OneNote for Windows 10",
        ["Microsoft.Whiteboard"] = "Microsoft Whiteboard",
        ["Microsoft.Windows.DevHome"] = "Dev Home",
        ["Microsoft.WindowsMaps"] = "Windows Maps (Bản đồ)",
        ["Microsoft.WindowsAlarms"] = "Alarms & Clock (Đồng hồ)",
        ["Microsoft.WindowsSoundRecorder"] = "Sound Recorder (Ghi âm)",
        ["Microsoft.WindowsCamera"] = "Camera",
        ["Microsoft.MicrosoftStickyNotes"] = "Sticky Notes",
        ["Microsoft.Paint"] = "Paint",
        ["Microsoft.GamingApp"] = "Xbox",
        ["Microsoft.XboxApp"] = "Xbox Console Companion",
        ["Microsoft.XboxGamingOverlay"] = "Xbox Game Bar",
        ["Microsoft.XboxGameOverlay"] = "Xbox Game Bar Plugin",
        ["Microsoft.XboxGameCallableUI"] = "Xbox Game UI",
        ["Microsoft.XboxSpeechToTextOverlay"] = "Xbox Game Speech Window",
        ["Microsoft.XboxIdentityProvider"] = "Xbox Identity Provider",
        ["Microsoft.Xbox.TCUI"] = "Xbox TCUI",
        ["MSTeams"] = "Microsoft Teams",
        ["MicrosoftTeams"] = "Microsoft Teams (cá nhân)",
        ["Microsoft.MicrosoftJournal"] = "Microsoft Journal",
        ["Microsoft.Windows.Photos"] = "Microsoft Photos (Ảnh)",
        ["Microsoft.ScreenSketch"] = "Snipping Tool",
        ["Microsoft.Edge.GameAssist"] = "Edge Game Assist",
        ["Microsoft.WidgetsPlatformRuntime"] = "Windows Widgets Platform",
        ["MicrosoftWindows.Client.WebExperience"] = "Windows Widgets (Tiện ích)",
        ["MicrosoftWindows.CrossDevice"] = "Cross Device Experience Host",
        ["Microsoft.ApplicationCompatibilityEnhancements"] = "Application Compatibility Enhancements",
        ["Microsoft.StorePurchaseApp"] = "Store Experience Host",
        ["SpotifyAB.SpotifyMusic"] = "Spotify",
        ["Disney.37853FC22B2CE"] = "Disney+",
        ["AmazonVideo.PrimeVideo"] = "Amazon Prime Video",
        ["BytedancePte.Ltd.TikTok"] = "TikTok",
        ["Facebook.InstagramBeta"] = "Instagram",
        ["4DF9E0F8.Netflix"] = "Netflix",
        ["king.com.CandyCrushSaga"] = "Candy Crush Saga",
        ["king.com.CandyCrushSodaSaga"] = "Candy Crush Soda Saga",
    };

    /// <summary>
    /// Map hit for the exact AppX identity name (case-insensitive), null on miss.
    /// </summary>
    public static string? FromMap(string? identityName) =>
        !string.IsNullOrWhiteSpace(identityName) && Friendly.TryGetValue(identityName.Trim(), out var n) ? n : null;

    /// <summary>
    /// Identity name of a PackageFullName: the part before the first '_', or the whole
    /// trimmed value when there is none.
    /// </summary>
    public static string IdentityFromFullName(string? fullName)
    {
        var value = (fullName ?? "").Trim();
        var split = value.IndexOf('_');
        // The split > 0 test means a value starting with '_' is returned whole instead of as an
        // empty identity.
        return split > 0 ? value[..split] : value;
    }

    /// <summary>
    /// Usable as DISPLAY NAME: non-empty, not the unresolved ms-resource: token, not an
    /// "@{...}" indirect string, and not the identity name itself.
    /// </summary>
    public static bool IsUsableManifestName(string? name, string identityName)
    {
        var nm = (name ?? "").Trim();
        if (nm.Length == 0) return false;
        if (nm.StartsWith("ms-resource:", StringComparison.OrdinalIgnoreCase)) return false;
        // "@{...}" indirect strings are references, not display text, so they are rejected like
        // ms-resource: tokens.
        if (nm.StartsWith("@{", StringComparison.Ordinal)) return false;
        // A manifest name equal to the identity name is rejected so that the curated map or
        // Prettify supplies the label.
        if (string.Equals(nm, (identityName ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) return false;
        return true;
    }

    /// <summary>
    /// "ms-resource:&lt;name&gt;" must complete to a package-relative
    /// "ms-resource://ID/Resources/name" or "ms-resource://ID/name" URI. A bare name tries
    /// Resources/ first and the flat form second; a path tries the flat form first.
    /// </summary>
    public static IReadOnlyList<string> ResourceUriCandidates(string? value, string identityName)
    {
        var list = new List<string>();
        var v = (value ?? "").Trim();
        // An empty list is returned when the value is not an ms-resource: token or the identity is
        // blank.
        if (!v.StartsWith("ms-resource:", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(identityName))
            return list;
        var body = v["ms-resource:".Length..];
        // "ms-resource://PFN/Resources/Name" already spells the package identity
        // — pass it through untouched.
        if (body.StartsWith("//", StringComparison.Ordinal)) { list.Add("ms-resource:" + body); return list; }
        // Leading single slashes are dropped, so "ms-resource:/AppName" is treated like
        // "ms-resource:AppName". A token with nothing after the prefix yields no candidates.
        var res = body.TrimStart('/');
        if (res.Length == 0) return list;
        if (res.IndexOf('/') < 0)
        {
            list.Add($"ms-resource://{identityName}/Resources/{res}");
            list.Add($"ms-resource://{identityName}/{res}");
        }
        else
        {
            list.Add($"ms-resource://{identityName}/{res}");
            list.Add($"ms-resource://{identityName}/Resources/{res}");
        }
        return list;
    }

    /// <summary>
    /// Last-resort label from the identity: take what follows the last '.' and split CamelCase
    /// into spaced words. Returns the whole identity when the leaf is shorter than 3 characters
    /// or at least half digits.
    /// </summary>
    public static string Prettify(string? identityName)
    {
        var id = (identityName ?? "").Trim();
        if (id.Length == 0) return id;
        var cut = id.LastIndexOf('.');
        // When there is no '.' or the '.' is the last character, the whole identity becomes the
        // leaf.
        var leaf = cut >= 0 && cut < id.Length - 1 ? id[(cut + 1)..] : id;
        // The test is digits*2 >= length, so a leaf that is exactly half digits also returns the
        // full identity. For example, a 13-character leaf with 10 digits is not prettified.
        if (leaf.Length < 3 || leaf.Count(char.IsDigit) * 2 >= leaf.Length) return id;
        var spaced = new StringBuilder(leaf.Length + 8);
        for (int i = 0; i < leaf.Length; i++)
        {
            char c = leaf[i];
            // A space goes before a capital that follows a lowercase letter, or that ends an
            // acronym run before a lowercase letter. So "PowerAutomateDesktop" becomes "Power
            // Automate Desktop" and "XMLEditor" becomes "XML Editor". Digits never trigger a
            // space.
            if (i > 0 && char.IsUpper(c) && (char.IsLower(leaf[i - 1])
                || (i + 1 < leaf.Length && char.IsLower(leaf[i + 1]) && char.IsUpper(leaf[i - 1]))))
                spaced.Append(' ');
            spaced.Append(c);
        }
        return spaced.ToString();
    }

    /// <summary>
    /// A bare "Copilot" manifest name on an identity other than the two known Copilot
    /// packages is ambiguous; the map is consulted first for such rows.
    /// </summary>
    public static bool IsAmbiguousCopilotName(string? manifestName, string? identityName) =>
        string.Equals((manifestName ?? "").Trim(), "Copilot", StringComparison.OrdinalIgnoreCase)
        && !string.Equals(identityName, "Microsoft.Copilot", StringComparison.OrdinalIgnoreCase)
        && !string.Equals(identityName, "Microsoft.Windows.Ai.Copilot.Provider", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Final pick for an AppX row: ambiguous-Copilot guard (map first) → usable manifest name →
    /// map → prettified identity leaf. Pure (ms-resource has to be resolved by the caller first).
    /// </summary>
    public static string Choose(string? manifestName, string? identityName)
    {
        // For a bare "Copilot" name on another identity, a map hit wins. With no map entry,
        // "Copilot" still goes to the usable-name test and can be shown.
        if (IsAmbiguousCopilotName(manifestName, identityName))
        {
            // FromMap trims the identity and matches it case-insensitively.
            var ambiguousCandidate = FromMap(identityName);
            if (ambiguousCandidate is not null) return ambiguousCandidate;
        }
        // A usable manifest name outranks the curated map.
        if (IsUsableManifestName(manifestName, identityName)) return manifestName!.Trim();
        // Prettify returns "" for a blank identity, so the result is empty in that case.
        return FromMap(identityName) ?? Prettify(identityName);
    }

    /// <summary>
    /// Empty or all-zero versions ("0.0.0.0") show as "—".
    /// </summary>
    public static string DisplayVersion(string? version)
    {
        var v = (version ?? "").Trim();
        if (v.Length == 0) return "—";
        if (v.All(c => c == '0' || c == '.')) return "—";
        return v;
    }
}
