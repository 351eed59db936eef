using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using SysInfoWpf.Services.SoftwareCenter.Install;

namespace SysInfoWpf.Services.SoftwareCenter.History;

/// <summary>Rules of the install history page (jobs from <see cref="InstallJobStore"/>): merging,
/// filters, 30-day totals, day groups, and the texts of one entry.</summary>
public static class InstallHistoryLogic
{
    /// <summary>A version worth recording: winget prints "Unknown" or "&lt; 1.2" when it cannot tell.</summary>
    public static string KnownVersion(string? v)
    {
        var s = (v ?? "").Trim();
        if (s.Length == 0 || s.StartsWith('<') || s.StartsWith('>')
            || s.Equals("unknown", StringComparison.OrdinalIgnoreCase)) return "";
        return s;
    }

    /// <summary>Stored jobs plus jobs not yet saved; for one Id the later-updated copy wins.</summary>
    public static List<InstallJob> Merge(IEnumerable<InstallJob>? stored, IEnumerable<InstallJob>? unsynced)
    {
        var byId = new Dictionary<string, InstallJob>(StringComparer.Ordinal);
        foreach (var j in (stored ?? Enumerable.Empty<InstallJob>()).Concat(unsynced ?? Enumerable.Empty<InstallJob>()))
        {
            if (j == null) continue;
            if (!byId.TryGetValue(j.Id, out var have) || j.UpdatedUtc >= have.UpdatedUtc) byId[j.Id] = j;
        }
        return byId.Values.ToList();
    }

    public static HistoryResult Outcome(JobState s) => s switch
    {
        JobState.Installed => HistoryResult.Succeeded,
        JobState.Cancelled => HistoryResult.Cancelled,
        JobState.Interrupted => HistoryResult.Interrupted,
        _ => HistoryResult.Failed,
    };

    /// <summary>Jobs matching the result chip (null = all), the time range (local days) and the search
    /// text (name, winget id or slug); newest first.</summary>
    public static List<InstallJob> Filter(IEnumerable<InstallJob> jobs, HistoryResult? result, HistoryRange range,
        string? query, DateTime nowLocal)
    {
        var q = (query ?? "").Trim();
        DateTime? from = range switch
        {
            HistoryRange.Today => nowLocal.Date,
            HistoryRange.Days7 => nowLocal.Date.AddDays(-6),
            HistoryRange.Days30 => nowLocal.Date.AddDays(-29),
            _ => null,
        };
        return jobs.Where(j => j != null)
            .Where(j => result is null || Outcome(j.State) == result)
            .Where(j => from is null || Local(j) >= from)
            .Where(j => q.Length == 0
                || j.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                || j.WingetId.Contains(q, StringComparison.OrdinalIgnoreCase)
                || j.Slug.Contains(q, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(j => j.UpdatedUtc)
            .ToList();
    }

    /// <summary>Totals over the last 30 days: entries, successes, the rest, and successful uninstalls.</summary>
    public static (int total, int succeeded, int unsuccessful, int uninstalled) Stats30(IEnumerable<InstallJob> jobs, DateTime nowLocal)
    {
        var from = nowLocal.Date.AddDays(-29);
        var recent = jobs.Where(j => j != null && Local(j) >= from).ToList();
        int ok = recent.Count(j => Outcome(j.State) == HistoryResult.Succeeded);
        int un = recent.Count(j => j.Action == "uninstall" && Outcome(j.State) == HistoryResult.Succeeded);
        return (recent.Count, ok, recent.Count - ok, un);
    }

    /// <summary>Jobs grouped by local day, newest day first, keeping the order inside each day.</summary>
    public static IEnumerable<(DateTime day, List<InstallJob> group)> GroupByDay(IEnumerable<InstallJob> shown) =>
        shown.GroupBy(j => Local(j).Date).OrderByDescending(g => g.Key).Select(g => (g.Key, g.ToList()));

    /// <summary>A job that did not succeed whose app a later job of the same action kind installed.</summary>
    public static bool FixedLater(InstallJob j, IEnumerable<InstallJob> all)
    {
        if (j == null || Outcome(j.State) == HistoryResult.Succeeded) return false;
        bool removal = j.Action == "uninstall";
        return all.Any(o => o != null && !ReferenceEquals(o, j) && o.UpdatedUtc > j.UpdatedUtc
            && Outcome(o.State) == HistoryResult.Succeeded && (o.Action == "uninstall") == removal
            && SameApp(o, j));
    }

    private static bool SameApp(InstallJob a, InstallJob b) =>
        (a.Slug.Length > 0 && string.Equals(a.Slug, b.Slug, StringComparison.OrdinalIgnoreCase))
        || (a.WingetId.Length > 0 && string.Equals(a.WingetId, b.WingetId, StringComparison.OrdinalIgnoreCase));

    /// <summary>Result chips: all, then each result.</summary>
    public static IEnumerable<(HistoryResult? key, string label)> ResultChips(bool en)
    {
        yield return (null, en ? "All" : "Tất cả");
        yield return (HistoryResult.Succeeded, OutcomeText(HistoryResult.Succeeded, en));
        yield return (HistoryResult.Failed, OutcomeText(HistoryResult.Failed, en));
        yield return (HistoryResult.Cancelled, OutcomeText(HistoryResult.Cancelled, en));
        yield return (HistoryResult.Interrupted, OutcomeText(HistoryResult.Interrupted, en));
    }

    public static string OutcomeText(HistoryResult r, bool en) => r switch
    {
        HistoryResult.Succeeded => en ? "Succeeded" : "Thành công",
        HistoryResult.Cancelled => en ? "Stopped" : "Đã dừng",
        HistoryResult.Interrupted => en ? "Interrupted" : "Bị ngắt",
        _ => en ? "Failed" : "Lỗi",
    };

    public static string ActionText(string? action, bool en) => action switch
    {
        "uninstall" => en ? "Uninstall" : "Gỡ cài đặt",
        "upgrade" or "update" => en ? "Update" : "Cập nhật",
        "reinstall" => en ? "Reinstall" : "Cài lại",
        _ => en ? "Install" : "Cài đặt",
    };

    /// <summary>"from → target", or the one that is known.</summary>
    public static string VersionText(InstallJob j)
    {
        var from = KnownVersion(j.FromVersion); var to = KnownVersion(j.TargetVersion);
        if (from.Length > 0 && to.Length > 0 && from != to) return from + " → " + to;
        return to.Length > 0 ? to : from;
    }

    /// <summary>The job's message in the language asked, else the other one.</summary>
    public static string Message(InstallJob j, bool en)
    {
        var first = en ? j.MessageEn : j.MessageVi;
        var other = en ? j.MessageVi : j.MessageEn;
        return first.Length > 0 ? first : other;
    }

    /// <summary>An exit code as shown: HRESULT-like codes in 8-digit hex, small codes in decimal;
    /// text that is not a number is shown as it is.</summary>
    public static string CodeText(string? code)
    {
        var c = (code ?? "").Trim();
        if (c.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            && uint.TryParse(c.AsSpan(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hx))
            return "0x" + hx.ToString("X8", CultureInfo.InvariantCulture);
        if (long.TryParse(c, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
            return n is < 0 or > 0xFFFF
                ? "0x" + unchecked((uint)n).ToString("X8", CultureInfo.InvariantCulture)
                : n.ToString(CultureInfo.InvariantCulture);
        return c;
    }

    /// <summary>Note before reinstalling from history when the catalog now gives another version
    /// than the one that job installed; null when the same or unknown.</summary>
    public static string? ReinstallNote(string? jobVersion, string? approvedNow, bool en)
    {
        var was = KnownVersion(jobVersion); var now = KnownVersion(approvedNow);
        if (was.Length == 0 || now.Length == 0 || string.Equals(was, now, StringComparison.OrdinalIgnoreCase)) return null;
        return en
            ? $"This entry installed version {was}. The catalog now gives version {now}, which will be installed."
            : $"Lượt này đã cài bản {was}. Danh mục hiện cho bản {now}, bản này sẽ được cài.";
    }

    private static readonly Regex TrailingCode = new(
        @"^(?<h>.*?)[\s:.,–-]*\(?(?<c>(?:0x[0-9A-Fa-f]{8}|(?:exit|mã|code)\s*-?\d+))\)?\.?$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Singleline);

    /// <summary>A described failure split into its headline and the rest (code or detail lines).</summary>
    public static (string headline, string detail) SplitCode(string? described)
    {
        var s = (described ?? "").Trim();
        int nl = s.IndexOf('\n');
        if (nl >= 0) return (s[..nl].Trim(), s[(nl + 1)..].Trim());
        var m = TrailingCode.Match(s);
        if (m.Success && m.Groups["h"].Value.Trim().Length > 0) return (m.Groups["h"].Value.Trim(), m.Groups["c"].Value);
        return (s, "");
    }

    private static DateTime Local(InstallJob j) =>
        DateTime.SpecifyKind(j.UpdatedUtc, DateTimeKind.Utc).ToLocalTime();
}
