using System.IO;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services.Uninstall;

internal static partial class UninstallLogic
{
    /// <summary>
    /// Only a fully qualified path whose file is missing counts as broken, apart from an empty
    /// command.
    /// </summary>
    public static bool IsBroken(string uninstall, Func<string, bool> fileExists, string systemDir = null)
    {
        var value = (uninstall ?? "").Trim();
        // An empty or whitespace-only command can launch nothing, so it is broken.
        if (value.Length == 0) return true;
        // The machine's own uninstaller is never broken.
        if (EvKeySetup.IsOwnUninstall(value, systemDir ?? Environment.SystemDirectory))
            return false;

        // msiexec resolves through the MSI database, not a literal path - it cannot be "missing".
        // rundll32 invocations are component-registered, not filesystem-located either.
        if (value.IndexOf("msiexec", StringComparison.OrdinalIgnoreCase) >= 0
            || value.IndexOf("rundll32", StringComparison.OrdinalIgnoreCase) >= 0)
            return false;

        // A bare or relative executable cannot be checked on disk, so it is not reported broken.
        var exe = ExePart(value);
        return exe.Length > 0 && Path.IsPathFullyQualified(exe) && !fileExists(exe);
    }

    /// <summary>The executable inside an UninstallString like
    /// <c>"C:\Program Files\Foo\uninst.exe" /S</c>: the quoted part, else everything up to '.exe',
    /// else the first space-separated token.</summary>
    public static string ExePart(string cmd)
    {
        // Environment variables are expanded first, so a %ProgramFiles% path becomes fully
        // qualified.
        var value = Environment.ExpandEnvironmentVariables((cmd ?? "").Trim());
        if (value.StartsWith("\""))
        {
            // With no closing quote, the whole value is used with its quotes trimmed.
            var end = value.IndexOf('"', 1);
            return end > 0 ? value[1..end] : value.Trim('"');
        }
        var exe = value.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        return exe > 0 ? value[..(exe + 4)] : value.Split(' ')[0];
    }

    /// <summary>
    /// Recover an application executable from a stale DisplayIcon for LAST-USED only.
    /// Repair/uninstaller heads and setup/update binaries are not application provenance.
    /// </summary>
    public static string ExeFromIcon(string displayIcon)
    {
        // An icon index such as "C:\A\app.exe,0" is cut to "C:\A\app.exe". A comma followed by a
        // backslash belongs to the path and is kept.
        var value = (displayIcon ?? "").Trim().Trim('"');
        var comma = value.LastIndexOf(',');
        if (comma > 0 && !value[(comma + 1)..].Contains('\\')) value = value[..comma].Trim().Trim('"');
        var file = Path.GetFileName(value);
        // Prefix test on the file name, so "setup64.exe" and "updater.exe" are rejected as well.
        return value.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            && !Regex.IsMatch(file, @"^(unins|uninst|uninstall|setup|update)", RegexOptions.IgnoreCase)
                ? value : "";
    }

    /// <summary>InstallDate as registry text YYYYMMDD; null when unparsable or not after 1990.</summary>
    public static DateTime? ParseDate(string s) => DateTime.TryParseExact(
            (s ?? "").Trim(), "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d) && d.Year > 1990 ? d : null;

    /// <summary>Install date = the registry's own InstallDate first, then the install history,
    /// then folder creation time, then registry key last-write. A source is used only when after
    /// 1990 and not later than a day past <paramref name="now"/>.</summary>
    public static DateTime? InstallDateOf(string registryDate, DateTime? history,
        DateTime? folderCreated, DateTime? keyWritten, DateTime now)
    {
        // The registry date is checked only for the year after 1990, not against now.
        if (ParseDate(registryDate) is { } d) return d;
        // Order is priority: history, then folder creation, then key write time.
        foreach (var cand in new[] { history, folderCreated, keyWritten })
            if (cand is { } c && c.Year > 1990 && c <= now.AddDays(1)) return c;
        return null;
    }

    /// <summary>The latest install event whose name matches the program: exact, or one name
    /// starting with the other followed by a space (both at least 4 characters). No substring,
    /// no edit distance.</summary>
    public static DateTime? HistoryDate(string displayName,
        IEnumerable<(string DisplayName, string Source, DateTime At)> installs,
        Func<string, string> clean = null)
    {
        var needle = NameKey(displayName);
        // With clean null, names are only trimmed and normalised.
        string NameKey(string s) => ToolsSearchCore.Normalize(((clean ?? (x => x))(s ?? "") ?? "").Trim());
        bool Hit(string cand)
        {
            var c = NameKey(cand);
            if (c.Length == 0) return false;
            if (c == needle) return true;
            // The prefix rule needs both normalised names to be at least 4 characters: "abcd"
            // matches "abcd pro", but "abc" never matches "abc pro".
            if (Math.Min(c.Length, needle.Length) < 4) return false;
            return needle.StartsWith(c + " ", StringComparison.Ordinal)
                || c.StartsWith(needle + " ", StringComparison.Ordinal);
        }

        // An empty name would match nothing useful, so there is no date.
        if (needle.Length == 0 || installs is null) return null;
        DateTime? best = null;
        foreach (var (disp, src, at) in installs)
        {
            // A dotted package identity is also tried by its last segment.
            var tail = string.IsNullOrEmpty(src) ? "" : src[(src.LastIndexOf('.') + 1)..];
            // Source "Vendor.App" is also tried as "App"; with no dot, LastIndexOf gives -1, so
            // the whole source is tried.
            if (!(Hit(disp) || Hit(tail))) continue;
            // At is treated as UTC whatever its Kind, then compared in local time; the latest
            // match wins.
            var local = DateTime.SpecifyKind(at, DateTimeKind.Utc).ToLocalTime();
            if (best is null || local > best) best = local;
        }
        return best;
    }

    /// <summary>LAST USED from a prefetch index keyed by the upper-case executable file name.</summary>
    public static DateTime? LastUsed(string exe, IReadOnlyDictionary<string, DateTime> index)
        => index is null || string.IsNullOrEmpty(exe) ? null
            : index.TryGetValue(Path.GetFileName(exe).ToUpperInvariant(), out var used) ? used : null;

    /// <summary>Rarely used: last run more than 60 days ago; without a last run, installed more
    /// than 60 days ago while prefetch was readable and the executable is known. Otherwise false,
    /// so an unmeasured row stays silent.</summary>
    public static bool IsRare(InstalledApp a, bool prefetchReadable, DateTime now)
    {
        // A known last run decides alone; the install date is not consulted.
        if (a.LastUsed is { } used) return (now - used).TotalDays > 60;
        // All three conditions are needed: readable prefetch, a known executable and a known
        // install date.
        return prefetchReadable && a.Exe.Length > 0 && a.InstallDate is { } inst && (now - inst).TotalDays > 60;
    }

    /// <summary>
    /// Whether a row belongs to a filter (Recent / Large / Rare / Bloat / ...). PURE, so the view's
    /// predicate that wraps it can be unit-tested directly.
    /// </summary>
    public static bool Match(InstalledApp a, UninstallFilter f, DateTime now, bool prefetchReadable)
    {
        // The Recent filters compare calendar dates, so an install late yesterday is 1 day old. An
        // install date in the future gives a negative count and also matches.
        var r = f switch
        {
            UninstallFilter.Recent7  => (a.InstallDate is { } d7) && (now.Date - d7.Date).TotalDays <= 7,
            UninstallFilter.Recent30 => (a.InstallDate is { } d30) && (now.Date - d30.Date).TotalDays <= 30,
            UninstallFilter.Large    => a.SizeBytes >= LargeBytes,
            UninstallFilter.Rare     => IsRare(a, prefetchReadable, now),
            UninstallFilter.Bloat    => a.Bloat,
            UninstallFilter.Store    => a.Store,
            UninstallFilter.Silent   => a.Silent,
            UninstallFilter.Broken   => a.Broken,
            _                        => true,
        };
        return r;
    }

    /// <summary>True when <paramref name="a"/> survives a free-text query: every word appears in
    /// its name, publisher, version or install folder. PURE, like Match.</summary>
    public static bool Search(InstalledApp a, string query)
    {
        // A blank query keeps every row.
        var q = ToolsSearchCore.Normalize((query ?? "").Trim());
        if (q.Length == 0) return true;
        var hay = ToolsSearchCore.Normalize(string.Join(" ", a.Name, a.Publisher, a.Version, a.InstallDir));
        // Every word must occur as an ordinal substring in the joined fields; word order does not
        // matter.
        return q.Split(' ', StringSplitOptions.RemoveEmptyEntries).All(w => hay.Contains(w, StringComparison.Ordinal));
    }

    /// <summary>The system-tab membership predicate - one definition, so the list and its count agree.</summary>
    public static bool Shown(InstalledApp a, bool showSystem) => showSystem || !a.SystemComp || a.Selected;

    /// <summary>The FILTERED + QUERIED + SORTED view a table binds to.</summary>
    public static List<InstalledApp> Apply(IEnumerable<InstalledApp> all, UninstallFilter f, string query,
        bool showSystem, UninstallSort sort, DateTime now, bool prefetchReadable)
    {
        // Same predicate as Count, so the header and the list always agree.
        var shaped = all.Where(a => Shown(a, showSystem) && Match(a, f, now, prefetchReadable) && Search(a, query));
        var cmp = StringComparer.CurrentCultureIgnoreCase;
        // Ties sort by name. SizeAsc puts zero or unknown sizes last, DateAsc and Date put undated
        // rows last, and Publisher puts blank publishers last.
        shaped = sort switch
        {
            UninstallSort.Size      => shaped.OrderByDescending(a => a.SizeBytes).ThenBy(a => a.Name, cmp),
            UninstallSort.Date      => shaped.OrderByDescending(a => a.InstallDate ?? DateTime.MinValue).ThenBy(a => a.Name, cmp),
            UninstallSort.NameDesc  => shaped.OrderByDescending(a => a.Name, cmp),
            UninstallSort.SizeAsc   => shaped.OrderBy(a => a.SizeBytes <= 0).ThenBy(a => a.SizeBytes).ThenBy(a => a.Name, cmp),
            UninstallSort.DateAsc   => shaped.OrderBy(a => a.InstallDate is null).ThenBy(a => a.InstallDate).ThenBy(a => a.Name, cmp),
            UninstallSort.Publisher => shaped.OrderBy(a => string.IsNullOrWhiteSpace(a.Publisher)).ThenBy(a => a.Publisher, cmp).ThenBy(a => a.Name, cmp),
            _                       => shaped.OrderBy(a => a.Name, cmp),
        };
        // Materialised so later enumeration does not run the filters and sort again.
        return shaped.ToList();
    }

    /// <summary>The header COUNT of the filtered-and-queried list.</summary>
    public static int Count(IEnumerable<InstalledApp> all, UninstallFilter f, string query,
        bool showSystem, DateTime now, bool prefetchReadable)
        => all.Count(a => Shown(a, showSystem) && Match(a, f, now, prefetchReadable) && Search(a, query));

    /// <summary>The All list = every Win32 product AND every modern Store app.
    /// Win32 is enumerated first, then the Store list; a Store app whose normalized name already
    /// matches a listed product is left out, so nothing is counted twice.
    /// Returned unsorted; <see cref="Apply"/> puts it in order.</summary>
    public static List<InstalledApp> Merge(IEnumerable<InstalledApp> win32, IEnumerable<InstalledApp> store)
    {
        // Win32 rows come first, so when names clash the Win32 row is the one kept.
        var result = win32.ToList();
        var names = new HashSet<string>(result.Select(a => ToolsSearchCore.Normalize(a.Name)), StringComparer.Ordinal);
        // Add returns false for a name already seen, which also drops duplicate names within the
        // Store list.
        result.AddRange(store.Where(s => names.Add(ToolsSearchCore.Normalize(s.Name))));
        return result;
    }
}
