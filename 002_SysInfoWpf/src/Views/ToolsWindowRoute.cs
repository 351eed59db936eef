using System;
using System.Collections.Generic;
using System.Linq;
using SysInfoWpf.Services;

namespace SysInfoWpf.Views;

/// <summary>
/// Which page of the tools window a tag or a search entry opens, and which tools the spotlight
/// offers before anything is typed. Kept apart from <see cref="ToolsWindow"/> (a WPF window) so
/// the routing is plain logic.
/// </summary>
public static class ToolsWindowRoute
{
    /// <summary>The pages in navigation order; each is a tag that ToolsSearchCore labels.</summary>
    public static readonly IReadOnlyList<string> Pages = new[]
    {
        "Device", "Disk", "Clean", "Update", "Version", "DriverBlock", "Startup", "Bloatware",
        "Firewall", "Saver", "Lunar", "Tray", "Tweaks", "Repair", "Printer", "BitLocker", "Defender",
    };

    /// <summary>
    /// The page a tag opens. Tags match case-insensitively; "Duplicate" is the cleanup page (it
    /// shares that page's label). A null, empty or unknown tag opens <paramref name="lastPage"/>
    /// when that is a page, else the first page.
    /// </summary>
    public static string PageOf(string? tag, string? lastPage = null)
    {
        string? t = Known(tag);
        if (t != null) return t;
        return Known(lastPage) ?? Pages[0];
    }

    private static string? Known(string? tag)
    {
        var t = (tag ?? "").Trim();
        if (t.Length == 0) return null;
        if (string.Equals(t, "Duplicate", StringComparison.OrdinalIgnoreCase)) return "Clean";
        return Pages.FirstOrDefault(p => string.Equals(p, t, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The page a search entry opens and the element to scroll to there (the entry's
    /// ScrollTarget, else the element that stands for its sub-tab, else none).
    /// </summary>
    public static (string Page, string? Scroll) TargetOf(ToolsSearchCore.SearchEntry entry)
    {
        string page = PageOf(entry?.PageTag);
        string? scroll = entry?.ScrollTarget;
        if (string.IsNullOrEmpty(scroll) && !string.IsNullOrEmpty(entry?.SubTab))
            scroll = entry!.SubTab switch
            {
                "Dup" => "BtnDupScan",
                "Stale" => "BtnStaleScan",
                "Restore" => "PnlAppRestore",
                _ => null,
            };
        return (page, string.IsNullOrEmpty(scroll) ? null : scroll);
    }

    /// <summary>The tools opened from search, newest first, as AppSettings.ToolsRecent keeps them;
    /// entries no longer in the catalogue are skipped.</summary>
    public static List<ToolsSearchCore.SearchEntry> Recent() =>
        AppSettings.ToolsRecent.Split('|', StringSplitOptions.RemoveEmptyEntries)
            .Select(k => ToolsSearchCore.AllEntries.FirstOrDefault(e => Key(e) == k))
            .OfType<ToolsSearchCore.SearchEntry>().Distinct().ToList();

    /// <summary>Puts a tool opened from search first in AppSettings.ToolsRecent, keeping 8.</summary>
    public static void Remember(ToolsSearchCore.SearchEntry entry)
    {
        var recent = Recent();
        recent.Remove(entry);
        recent.Insert(0, entry);
        AppSettings.ToolsRecent = string.Join("|", recent.Take(8).Select(Key));
    }

    private static string Key(ToolsSearchCore.SearchEntry e) => e.PageTag + "/" + e.Title;

    /// <summary>
    /// The tools offered for an empty query in the group whose label (ToolsSearchCore.GroupLabel)
    /// is <paramref name="groupLabel"/>: the recently opened ones first, then one entry a page.
    /// "Tất cả" or an unknown label keeps every group.
    /// </summary>
    public static List<ToolsSearchCore.SearchEntry> Suggestions(string? groupLabel,
        IEnumerable<ToolsSearchCore.SearchEntry>? recent)
    {
        var group = ToolsSearchCore.ToolsSearchGroup.All;
        foreach (ToolsSearchCore.ToolsSearchGroup g in Enum.GetValues(typeof(ToolsSearchCore.ToolsSearchGroup)))
            if (ToolsSearchCore.GroupLabel(g) == groupLabel) { group = g; break; }
        bool In(ToolsSearchCore.SearchEntry e) => group == ToolsSearchCore.ToolsSearchGroup.All || e.Group == group;

        var outs = new List<ToolsSearchCore.SearchEntry>();
        foreach (var e in recent ?? Enumerable.Empty<ToolsSearchCore.SearchEntry>())
            if (e != null && In(e) && !outs.Contains(e)) outs.Add(e);
        foreach (var e in ToolsSearchCore.AllEntries)
            if (In(e) && e.ScrollTarget == null && e.Action == null && !outs.Contains(e)
                && !outs.Any(o => o.PageTag == e.PageTag && o.ScrollTarget == null))
                outs.Add(e);
        return outs;
    }
}
