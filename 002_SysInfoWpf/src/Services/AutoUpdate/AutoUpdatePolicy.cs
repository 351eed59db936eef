using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using SysInfoWpf.Services.SoftwareCenter;

namespace SysInfoWpf.Services.AutoUpdate;

/// <summary>One row of the parsed pin list.</summary>
public sealed class WingetPin
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public PinKind Kind { get; set; }
    public string Range { get; set; } = "";
}

/// <summary>
/// Pure functions only: this file never spawns a process,
/// so every decision and every parse below is testable with fixed strings.
/// </summary>
public static class AutoUpdatePolicy
{
    /// <summary>
    /// Added to every winget command so it never stops to wait for input.
    /// </summary>
    private static readonly string[] Common = { "--disable-interactivity" };

    // Folded words, matched as whole words.
    private static readonly string[] AskCategoryWords =
    {
        "ke toan", "hoa don", "thue", "nghiep vu",
        "accounting", "invoice", "invoicing", "tax",
    };

    /// <summary>Policy key of an app: its winget id, else "slug:" + slug, else empty.</summary>
    public static string KeyOf(string? wingetId, string? slug)
    {
        // A winget id takes precedence over the slug. The "slug:" prefix keeps slug keys from
        // colliding with ids.
        if (!string.IsNullOrWhiteSpace(wingetId)) return wingetId.Trim();
        return string.IsNullOrWhiteSpace(slug) ? "" : "slug:" + slug.Trim();
    }

    /// <summary>Categories whose updates default to "Ask"; matched by whole folded words.</summary>
    public static bool IsAskCategory(SoftwareCategory? c)
    {
        if (c is null) return false;
        // Non-alphanumerics collapse to single spaces, and the string is padded at both ends so
        // words match whole, even at the edges. For example, "Kế toán" becomes " ke toan ", and
        // "tax" does not match "taxi".
        var all = " " + Regex.Replace(Fold(c.Slug + " " + c.NameVi + " " + c.NameEn), "[^a-z0-9]+", " ") + " ";
        return AskCategoryWords.Any(w => all.Contains(" " + w + " ", StringComparison.Ordinal));
    }

    /// <summary>Default for a row with no stored policy.</summary>
    public static AppPolicy DefaultFor(SoftwarePackage? pkg, SoftwareCategory? category, bool interactive)
    {
        // Only a popular package outside the Ask categories, in a non-interactive run, defaults to
        // Auto; every other case defaults to Ask.
        if (IsAskCategory(category)) return AppPolicy.Ask;
        if (interactive) return AppPolicy.Ask;
        if (pkg is null || !pkg.Popular) return AppPolicy.Ask;
        return AppPolicy.Auto;
    }

    /// <summary>An external pin already satisfies the intent, so the effective policy only ever gets stricter.</summary>
    public static AppPolicy? ImpliedByPin(PinKind k) => k switch
    {
        PinKind.Blocking => AppPolicy.Never,
        PinKind.Pinning or PinKind.Gating or PinKind.Unknown => AppPolicy.Ask,
        _ => null,
    };

    /// <summary>
    /// Relies on AppPolicy values being ordered from least to most strict.
    /// </summary>
    private static AppPolicy Stricter(AppPolicy a, AppPolicy b) => (AppPolicy)Math.Max((int)a, (int)b);

    public static AppPolicy Effective(AppPolicy? user, AppPolicy fallback, PinKind pin, bool pinOwnedByEvvovo)
    {
        var p = user ?? fallback;
        // A pin this tool placed itself is ignored here, so the user's choice can still be
        // loosened. An external pin can only tighten it.
        if (!pinOwnedByEvvovo && ImpliedByPin(pin) is { } implied) p = Stricter(p, implied);
        return p;
    }

    // ---------------- Pin plan ----------------

    public static PinKind PinFor(AppPolicy p) => p switch
    {
        AppPolicy.Ask => PinKind.Pinning,
        AppPolicy.Never => PinKind.Blocking,
        _ => PinKind.None,
    };

    public static List<PinStep> PinPlan(AppPolicy desired, PinKind current, bool ownedByEvvovo)
    {
        var want = PinFor(desired);
        if (current == want) return new List<PinStep>();
        // A pin this tool did not place is never removed or replaced.
        if (current != PinKind.None && !ownedByEvvovo) return new List<PinStep> { PinStep.KeepExternal };
        var steps = new List<PinStep>();
        // The old pin is removed before the new one is added. Moving to Auto with our own pin
        // removes it and adds nothing.
        if (current != PinKind.None) steps.Add(PinStep.Remove);
        if (want == PinKind.Blocking) steps.Add(PinStep.AddBlocking);
        else if (want == PinKind.Pinning) steps.Add(PinStep.AddPinning);
        return steps;
    }

    public static string[] PinListArgs() => new[] { "pin", "list", "--accept-source-agreements" }.Concat(Common).ToArray();

    public static string[]? PinAddArgs(string id, bool blocking)
    {
        // A rejected id gives null instead of arguments, so callers must check before running.
        if (!WingetLogic.IsSafeId(id)) return null;
        // exact match only: "Mozilla.Firefox" must not pin "Mozilla.FirefoxNightly"
        return new[] { "pin", "add", "--id", id, "--exact" }
            .Concat(blocking ? new[] { "--blocking" } : Array.Empty<string>())
            .Concat(new[] { "--accept-source-agreements" }).Concat(Common).ToArray();
    }

    public static string[]? PinRemoveArgs(string id)
    {
        if (!WingetLogic.IsSafeId(id)) return null;
        return new[] { "pin", "remove", "--id", id, "--exact" }.Concat(Common).ToArray();
    }

    /// <summary>
    /// Null is accepted. Unrecognized text gives Unknown, which ImpliedByPin treats as Ask.
    /// </summary>
    public static PinKind ParsePinKind(string s) => (s ?? "").Trim().ToLowerInvariant() switch
    {
        "pinning" => PinKind.Pinning,
        "blocking" => PinKind.Blocking,
        "gating" => PinKind.Gating,
        _ => PinKind.Unknown,
    };

    /// <summary>Column starts come from the header line above the rule, confirmed by blanks in every row; the pin type is the fifth column.</summary>
    public static List<WingetPin> ParsePinList(string? output)
    {
        var pins = new List<WingetPin>();
        var lines = WingetLogic.CleanLines(output);
        // The rule line has at least 10 characters, all dashes or box-drawing dashes.
        int rule = lines.FindIndex(l => l.Trim().Length >= 10 &&
                                        l.Trim().All(c => c == '-' || c == '─'));
        // Below 1 also covers a rule on the first line, where no header line sits above it.
        if (rule < 1) return pins;                               // "There are no existing pins." has no table
        var header = lines[rule - 1];
        var rows = new List<string>();
        // Rows end at the first blank line after the rule.
        for (int i = rule + 1; i < lines.Count && !string.IsNullOrWhiteSpace(lines[i]); i++) rows.Add(lines[i]);

        // Column starts are read from the header; a table with fewer than five columns is not parsed.
        var starts = new List<int>();
        // A header word starts a column only if the character before it is blank in every row. A
        // header containing a space therefore stays one column when some row has text under that
        // space. Past-end positions count as blank, so short rows never block a start.
        for (int c = 0; c < header.Length; c++)
            if (!IsBlankAt(header, c) && (c <= 0 || IsBlankAt(header, c - 1)) &&
                (c == 0 || rows.All(r => IsBlankAt(r, c - 1)))) starts.Add(c);
        // The pin type is read from the fifth column, so a narrower table gives an empty list.
        if (starts.Count < 5) return pins;

        string Col(string s, int p)
        {
            // Rows shorter than a column start give "" for that column.
            if (p >= starts.Count || starts[p] >= s.Length) return "";
            // The last column runs to the end of the line.
            int end = p + 1 < starts.Count ? Math.Min(starts[p + 1], s.Length) : s.Length;
            return s.Substring(starts[p], end - starts[p]).Trim();
        }
        foreach (var r in rows)
        {
            var id = Col(r, 1);
            // An id ending in "…" is truncated and cannot be used for an exact-id match, so the
            // row is skipped.
            if (id.Length == 0 || id.EndsWith("…", StringComparison.Ordinal)) continue;
            var kind = ParsePinKind(Col(r, 4));
            pins.Add(new WingetPin
            {
                Name = Col(r, 0), Id = id, Kind = kind,
                Range = kind == PinKind.Gating ? Col(r, 5) : "",
            });
        }
        return pins;
    }

    public static Dictionary<string, WingetPin> IndexPins(IEnumerable<WingetPin>? pins)
    {
        // One id keeps one state, and Blocking wins a merge.
        var d = new Dictionary<string, WingetPin>(StringComparer.OrdinalIgnoreCase);
        // Ids match case-insensitively. The first pin wins unless a later duplicate is Blocking
        // and the kept one is not.
        foreach (var p in pins ?? Enumerable.Empty<WingetPin>())
            if (!d.TryGetValue(p.Id, out var prev) || p.Kind == PinKind.Blocking && prev.Kind != PinKind.Blocking) d[p.Id] = p;
        return d;
    }

    // ---------------- Decision ----------------

    public static AppDecision Decide(AppPolicy policy, bool hasUpdate, bool interactive, bool scanOnly, bool appRunning)
    {
        // Never and no-update are checked before anything else.
        if (policy == AppPolicy.Never || !hasUpdate) return AppDecision.Skip;

        // Ask always gives Pending, even in interactive or scan-only runs. After that, the first
        // matching skip reason wins.
        if (policy == AppPolicy.Ask) return AppDecision.Pending;
        if (interactive) return AppDecision.SkipInteractive;
        if (scanOnly) return AppDecision.SkipScanOnly;
        if (appRunning) return AppDecision.SkipRunning;
        return AppDecision.Install;
    }

    /// <summary>A shared root (Program Files itself, AppData\Local, AppData\Roaming…) is never taken as an install dir, so it cannot match every process.</summary>
    public static bool IsAppRunning(IEnumerable<string>? installDirs, IEnumerable<string>? processPaths)
    {
        // The trailing backslash makes "C:\App" not match "C:\Apple\x.exe". Entries of 4
        // characters or fewer, such as "C:\" and "C:\\", are dropped.
        var dirs = (installDirs ?? Enumerable.Empty<string>()).Where(d => !string.IsNullOrWhiteSpace(d))
            .Select(d => d.Trim().Trim('"').TrimEnd('\\', '/') + "\\")
            .Where(d => d.Length > 4).Where(d => !IsSharedRoot(d)).ToList();
        if (dirs.Count == 0) return false;    // no usable install dir → never treat the machine as busy
        foreach (var p in processPaths ?? Enumerable.Empty<string>())
            if (!string.IsNullOrEmpty(p) && dirs.Any(d => p.StartsWith(d, StringComparison.OrdinalIgnoreCase))) return true;
        return false;
    }

    /// <summary>True for a drive root or one of the well-known shared roots.</summary>
    private static bool IsSharedRoot(string dirWithSlash)
    {
        // Lowercased so the root names below match in any case.
        var d = dirWithSlash.TrimEnd('\\').ToLowerInvariant();
        int slash = d.IndexOf('\\');                             // d = "c:\…" → root part after the drive
        string rest = slash >= 0 ? d.Substring(slash + 1) : "";  // "program files", "users", "users\<name>\appdata\local"
        return rest.Length == 0 ||                               // a drive root itself ("C:\")
               rest is "program files" or "program files (x86)" or "programdata" or "windows" or "windows\\system32" or "users"
               || rest.EndsWith("\\appdata\\local", StringComparison.Ordinal)              // …\Users\<name>\AppData\Local
               || rest.EndsWith("\\appdata\\roaming", StringComparison.Ordinal)
               || rest.EndsWith("\\appdata\\local\\programs", StringComparison.Ordinal);    // per-user builds live here
    }

    private static string Fold(string s)
    {
        // Decomposes the string and drops combining marks. 'đ' has no decomposition, so it is
        // replaced explicitly. For example, "Hóa đơn" becomes "hoa don".
        var d = (s ?? "").ToLowerInvariant().Normalize(System.Text.NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder();
        foreach (var c in d)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark) sb.Append(c);
        return sb.ToString().Replace('đ', 'd');
    }

    /// <summary>True past the end of the line or on whitespace.</summary>
    internal static bool IsBlankAt(string s, int c) => c >= s.Length || char.IsWhiteSpace(s[c]);
}

/// <summary>Machine state read by the condition gate, already resolved.</summary>
public sealed class GateInput
{
    public bool ManualSessionRunning;
    public bool PendingReboot;
    public bool OnBattery;
    public int? BatteryPercent;       // null = unknown
    public bool Metered;
    public bool AllowOnBattery;
}

/// <summary>Gate verdict with its localized text.</summary>
public sealed class GateResult
{
    public GateMode Mode;
    public string Vi = "";
    public string En = "";
}

/// <summary>A System Restore checkpoint.</summary>
public sealed class RestorePointInfo
{
    public long Sequence;
    public DateTime CreatedUtc;   // UTC
    public string Description = "";
}
