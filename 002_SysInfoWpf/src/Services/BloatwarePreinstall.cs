using System.Text;

namespace SysInfoWpf.Services;

/// <summary>
/// Pure decision logic for the Removal-panel bloatware filter, kept free of WMI/PowerShell
/// so the rules are unit-testable.
///
/// THE GOLDEN RULE: only OEM/factory-image software is listed. Anything the user installed
/// afterwards is never shown, while this panel's single job is killing "rác OEM sẵn có".
///   - Win32 entries: when both the entry's InstallDate and the OS original install date are
///     known, the entry must be within GraceDays of the OS install; otherwise the OEM-path
///     category answer decides.
///   - AppX packages: provisioned packages pass; if the machine-wide provision list could not
///     be read, the package is kept.
/// </summary>
public static class BloatwarePreinstall
{
    /// <summary>Max gap (days) between a Win32 uninstall entry and the OS original install date for it to count as preinstalled.</summary>
    public const int GraceDays = 3;

    /// <summary>
    /// AppX families/names that are preinstalled on every Windows but whose removal breaks core
    /// functionality (shell, Store stack, account broker, App Installer/winget, UI-framework
    /// runtimes, media codec extensions, inbox tools). The Removal panel must never offer these.
    /// </summary>
    public static readonly string[] ProtectedSystemPackages = new[]
    {
        "microsoft.windowsstore",
        "microsoft.SecHealthUI",
        "microsoft.windows.shellexperiencehost",
        "microsoft.windows.startmenuexperiencehost",
        "microsoft.AAD.BrokerPlugin",
        "microsoft.accountsControl",
        "microsoft.vclibs",
        "microsoft.ui.xaml",
        "microsoft.net.native",
        "microsoft.windowsappruntime",
        "microsoft.desktopappinstaller",
        "microsoft.winget",
        "microsoft.windowsterminal",
        "microsoft.windowsnotepad",
        "microsoft.windowscalculator",
        "microsoft.screensketch",
        "microsoft.windows.photos",
        "microsoft.mspaint",
        "microsoft.paint",
        "microsoft.storepurchaseapp",
        "microsoft.xboxidentityprovider",
        "microsoft.xbox.tcui",
        "microsoft.heifimageextension",
        "microsoft.hevcvideoextension",
        "microsoft.vp9videoextensions",
        "microsoft.webmediaextensions",
        "microsoft.rawimageextension",
        "microsoft.av1videoextension",
        "microsoft.webpimageextension",
        "microsoft.mpeg2videoextension",
    };

    public static bool IsProtectedPackage(string nameOrFullName)
    {
        // A blank name counts as protected, so it is never offered for removal.
        if (string.IsNullOrWhiteSpace(nameOrFullName)) return true;
        // Only the identity part before the first '_' is compared, which drops version,
        // architecture and hash. Entries are lowercased here because the list mixes case. The
        // match is by substring, so "microsoft.vclibs.140.00" hits "microsoft.vclibs".
        var low = nameOrFullName.Split('_')[0].ToLowerInvariant();
        return ProtectedSystemPackages.Any(p => low.Contains(p.ToLowerInvariant()));
    }

    /// <summary>
    /// Remembered-seen identity key: PackageFamilyName when known (stable across updates that
    /// change the FullName), otherwise the package name.
    /// </summary>
    public static string AppxSeenKey(string familyName, string name)
    {
        // The "pf:" and "pn:" prefixes keep family keys and bare-name keys from colliding. A null
        // name gives "pn:".
        if (!string.IsNullOrWhiteSpace(familyName))
            return "pf:" + familyName.Trim().ToLowerInvariant();
        return "pn:" + (name ?? "").Trim().ToLowerInvariant();
    }

    /// <summary>
    /// "InstallDate" is YYYYMMDD; accept MDY/DMY/ISO/dotted variants too so edited
    /// entries don't null out the grace-window rule. null = unparseable.
    /// </summary>
    public static DateTime? ParseInstallDate(string raw)
    {
        var s = (raw ?? "").Trim();
        if (s.Length == 0) return null;
        if (DateTime.TryParseExact(s, "yyyyMMdd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var d))
            return d;
        // M/d/yyyy is tried before d/M/yyyy, so "03/04/2024" reads as March 4. "25/12/2024" fails
        // the first format and parses as December 25.
        foreach (var fmt in new[] { "M/d/yyyy", "d/M/yyyy", "yyyy-MM-dd", "dd.MM.yyyy" })
            if (DateTime.TryParseExact(s, fmt,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out d))
                return d;
        return null;
    }

    /// <summary>
    /// Earliest plausible original OS install date (local date) from unix-second candidates;
    /// values not after the year 2000 are discarded. null when none remain.
    /// </summary>
    public static DateTime? OriginalOsInstallDate(IEnumerable<long> unixSeconds)
    {
        // 946684800 is 2000-01-01T00:00:00Z, so zero, negative and older candidates are dropped.
        // The earliest remaining value is converted to local time before its date is taken, so the
        // result can differ from the UTC date.
        var valid = (unixSeconds ?? Enumerable.Empty<long>()).Where(x => x > 946684800L).ToList(); // after year 2000
        if (valid.Count == 0) return null;
        return DateTimeOffset.FromUnixTimeSeconds(valid.Min()).LocalDateTime.Date;
    }

    /// <summary>
    /// A Win32 Uninstall entry is preinstalled when both dates are known and its InstallDate is
    /// no later than GraceDays after the OS's original install date; without both dates,
    /// fall back to the OEM-path category answer.
    /// </summary>
    public static bool IsWin32Preinstalled(DateTime? appInstallDate, DateTime? osOriginalInstall, bool isOemCategory)
    {
        // Only an upper bound applies. With an OS install of 2024-03-01, an entry dated 03-04 (3
        // days) passes and 03-05 does not. An entry dated before the OS install gives a negative
        // gap and passes.
        if (appInstallDate is not null && osOriginalInstall is not null)
            return (appInstallDate.Value.Date - osOriginalInstall.Value.Date) <= TimeSpan.FromDays(GraceDays);
        return isOemCategory;
    }

    /// <summary>
    /// Preinstalled AppX test: provisioned rows pass. If machine-wide provision list was readable,
    /// retain only those; if the list was unreadable, retain the original metadata-only behavior.
    /// </summary>
    public static bool IsAppxPreinstalled(bool provisioned, bool provisionListKnown) =>
        provisioned || !provisionListKnown;

    /// <summary>
    /// Token-aware keyword hit: short (up to 4 characters) keywords must match whole alphanumeric
    /// tokens or a run of consecutive tokens ("SEA", "AVC", "K-Lite"), never raw substrings
    /// ("avcon" must not hit "avc"). Longer keywords match as a compacted substring.
    /// </summary>
    public static bool KeywordHit(string text, string keyword)
    {
        // Compact keeps only ASCII letters and digits, so "K-Lite" becomes "klite" (5 characters,
        // substring path) and accented letters are dropped.
        var pat = Compact(keyword);
        if (pat.Length == 0) return false;
        if (pat.Length > 4) return Compact(text).Contains(pat);
        var words = Words(text);
        for (int i = 0; i < words.Count; i++)
        {
            var acc = "";
            // Tokens are joined until the result reaches the keyword length. "A.V.C Player" gives
            // a, v, c, player, and "avc" hits at a+v+c. "Avcon" is a single token and misses.
            for (int j = i; j < words.Count && acc.Length < pat.Length; j++)
            {
                acc += words[j];
                if (acc == pat) return true;
            }
        }
        return false;
    }

    private static string Compact(string s)
    {
        var sb = new StringBuilder();
        foreach (var c in (s ?? "").ToLowerInvariant())
            if (c is >= 'a' and <= 'z' || c is >= '0' and <= '9') sb.Append(c);
        return sb.ToString();
    }

    /// <summary>
    /// Lowercase word tokens: non-alphanumeric delimits, and case SHAPES split names the
    /// way the user's eyes do in a GUI ("Dell.DigitalDelivery" &amp; "NVIDIAControlPanel" →
    /// dell/digital/delivery, nvidia/control/panel) — so identifier-casing keywords still hit.
    /// Letter/digit changes and acronym boundaries ("NVIDIA|Control") split too.
    /// </summary>
    private static List<string> Words(string s)
    {
        var list = new List<string>();
        var sb = new StringBuilder();
        s ??= "";
        for (int i = 0; i < s.Length; i++)
        {
            var ch = s[i];
            // Only ASCII letters and digits count as word characters. Everything else, including
            // accented letters, ends the current token.
            bool alnum = ch is >= 'a' and <= 'z' || ch is >= 'A' and <= 'Z' || ch is >= '0' and <= '9';
            if (!alnum) { if (sb.Length > 0) { list.Add(sb.ToString()); sb.Clear(); } continue; }
            if (sb.Length > 0)
            {
                var prev = s[i - 1];
                // A split happens on lower→upper, on a letter↔digit change, and before the last
                // capital of an acronym run. "NVIDIAControl" splits at "C" because "o" follows it.
                // "Win10Pro" gives win/10/pro.
                bool split = (char.IsLower(prev) && char.IsUpper(ch))
                    || (char.IsDigit(prev) != char.IsDigit(ch))
                    || (char.IsUpper(prev) && char.IsUpper(ch) && i + 1 < s.Length
                        && char.IsLower(s[i + 1]));
                if (split) { list.Add(sb.ToString()); sb.Clear(); }
            }
            sb.Append(char.ToLowerInvariant(ch));
        }
        // The last token is added here because no delimiter follows it.
        if (sb.Length > 0) list.Add(sb.ToString());
        return list;
    }
}
