using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using SysInfoWpf.Controls;
using SysInfoWpf.Services.Ai;
using SysInfoWpf.Services.AiSearch;
using SysInfoWpf.Services.Licensing;
using SysInfoWpf.Views;

namespace SysInfoWpf.Services;

/// <summary>
/// Search and open the program's own features (AiFeatureCatalog, source "app.features") from the
/// main window's spotlight and the install hub's search: ranks the catalog by text plus meaning,
/// turns a hit into a spotlight row, and opens an entry where it lives (a main window page, a tool,
/// a settings tab, an install hub section, new PC setup, a symptom repair, the tweaks page).
/// </summary>
public static class FeatureOpener
{
    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    /// <summary>Group label of feature results.</summary>
    public static string GroupName => L("Chức năng EVVOVO", "EVVOVO features");

    /// <summary>
    /// Ranked features for the query. <paramref name="onLate"/> runs when meaning scores arrive
    /// after this call (the caller then searches again).
    /// </summary>
    public static List<FeatureHit> Hits(string query, Func<FeatureEntry, bool>? filter, Action? onLate, int max)
    {
        var q = (query ?? "").Trim();
        if (q.Length == 0) return new List<FeatureHit>();
        AiResult? ai = null;
        try { ai = SemanticSearchService.Instance.Result(SemanticSources.AppFeatures, q, onLate); }
        catch (Exception ex) { Diag.Silent("FeatureOpener.Ai", ex); }
        return FeatureRank.Rank(q, AiFeatureCatalog.Entries, ai?.Scores, filter, max);
    }

    public static string KindLabel(FeatureKind k) => k switch
    {
        FeatureKind.Page => L("Trang", "Page"),
        FeatureKind.Tool => L("Công cụ", "Tool"),
        FeatureKind.Settings => L("Cài đặt", "Settings"),
        FeatureKind.Install => L("Cài phần mềm", "Install"),
        FeatureKind.NewPc => L("Máy mới", "New PC"),
        FeatureKind.Symptom => L("Sửa lỗi", "Repair"),
        FeatureKind.Tweak => L("Tinh chỉnh", "Tweak"),
        _ => "",
    };

    /// <summary>Icon key of the entry: its own, else one per kind.</summary>
    public static string IconOf(FeatureEntry e)
    {
        if (e == null) return "info";
        if (!string.IsNullOrEmpty(e.IconKey)) return e.IconKey;
        return e.Kind switch
        {
            FeatureKind.Page => "dash",
            FeatureKind.Settings => "settings",
            FeatureKind.Install or FeatureKind.NewPc => "download",
            FeatureKind.Symptom => "tools",
            FeatureKind.Tweak => "tools",
            _ => "tools",
        };
    }

    public static SpotlightItem ToSpotlight(Window owner, FeatureHit h)
    {
        var e = h.Entry;
        bool en = LanguageManager.IsEnglish;
        return new SpotlightItem
        {
            Title = e.Title(en),
            Subtitle = e.Desc(en),
            IconKey = IconOf(e),
            Group = GroupName,
            Badge = KindLabel(e.Kind),
            Open = () => Open(owner, e),
        };
    }

    /// <summary>
    /// The licence gate an entry opens behind when it opens no tools page itself: a symptom repair
    /// is offered behind the Repair tools page's gate, as the tools window offers it. The other
    /// kinds open a page or window that holds its own gate.
    /// </summary>
    public static bool IsAllowed(FeatureEntry e)
    {
        if (e?.Kind != FeatureKind.Symptom) return true;
        try { return ShopLicenseService.Instance.IsAllowed(ShopFeatureCatalog.ToolsPageFeatureId("Repair"), out _); }
        catch (Exception ex) { Diag.Silent("FeatureOpener.Gate", ex); return false; }
    }

    /// <summary>Opens the entry where it lives. Failures are logged.</summary>
    public static void Open(Window? owner, FeatureEntry e)
    {
        if (e == null) return;
        try
        {
            var main = owner as MainWindow ?? Application.Current?.MainWindow as MainWindow;
            Window host = owner ?? (Window?)main ?? Application.Current!.MainWindow;
            switch (e.Kind)
            {
                case FeatureKind.Page:
                    if (main != null) main.OpenPageFromSearch(e.Target);
                    break;
                case FeatureKind.Tool:
                    if (e.Tool != null) ToolsWindow.ShowForEntry(host, e.Tool);
                    else ToolsWindow.ShowSingle(host, e.Target);
                    break;
                case FeatureKind.Settings:
                    if (main != null) main.OpenSettingsWindow(e.Target);
                    break;
                case FeatureKind.Install:
                    InstallHubWindow.OpenNav(host, e.Target);
                    break;
                case FeatureKind.NewPc:
                    InstallHubWindow.OpenNewPcSetup(host);
                    break;
                case FeatureKind.Symptom:
                    // Refused, the Repair page shows its lock banner in the window's place.
                    if (!IsAllowed(e)) { ToolsWindow.ShowSingle(host, "Repair"); break; }
                    var w = new SymptomRepairWindow(host);
                    if (Enum.TryParse<Symptom>(e.Target, true, out var s)) w.Preselect(s);
                    w.Show();
                    break;
                case FeatureKind.Tweak:
                    ToolsWindow.ShowSingle(host, "Tweaks");
                    break;
            }
        }
        catch (Exception ex) { Diag.Log("FeatureOpener", "Warn", "Không mở được chức năng " + e.Key + ": " + Diag.Reason(ex), ex); }
    }
}
