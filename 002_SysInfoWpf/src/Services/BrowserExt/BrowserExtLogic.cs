using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SysInfoWpf.Services.AiSearch;

namespace SysInfoWpf.Services.BrowserExt;

/// <summary>
/// The browser-extension rules the hub, the new-PC setup and the main search share: installing by
/// the browsers' "external extension" registry keys (HKLM\Software[\WOW6432Node]\Google\Chrome\Extensions\&lt;id&gt;
/// with an update_url, the same under Microsoft\Edge — the browser then asks the user to turn the
/// extension on), removing those keys, the per-browser state rules, and the catalog search text.
/// </summary>
public static class BrowserExtLogic
{
    public const string UpdateUrlValue = "update_url";

    /// <summary>The external-extension key of <paramref name="extId"/> for a browser, below HKLM (64-bit
    /// view; on 64-bit Windows the browsers read the WOW6432Node copy).</summary>
    public static string KeyPath(BrowserKind b, string extId, bool is64)
        => @"SOFTWARE\" + (is64 ? @"WOW6432Node\" : "")
           + (b == BrowserKind.Chrome ? @"Google\Chrome" : @"Microsoft\Edge") + @"\Extensions\" + extId;

    /// <summary>The values that install <paramref name="e"/> into the given browsers: one update_url
    /// per browser the entry supports, with a valid id and the store's own update URL. A browser the
    /// entry has no branch for gets nothing.</summary>
    public static List<ExtRegWrite> InstallWrites(BrowserExtension e, IEnumerable<BrowserKind> targets, bool is64)
    {
        var list = new List<ExtRegWrite>();
        if (e == null) return list;
        foreach (var b in (targets ?? Enumerable.Empty<BrowserKind>()).Distinct())
        {
            var id = e.IdFor(b);
            if (!BrowserExtensionParser.IsExtensionId(id)) continue;
            var url = e.UpdateUrlFor(b);
            // An Edge branch may come from the Chrome Web Store; both store update URLs are accepted.
            if (!(BrowserExtensionParser.IsUpdateUrl(b, url) || BrowserExtensionParser.IsUpdateUrl(BrowserKind.Chrome, url)))
                continue;
            list.Add(new ExtRegWrite(KeyPath(b, id, is64), UpdateUrlValue, url));
        }
        return list;
    }

    /// <summary>Writes the values, in order.</summary>
    public static void Apply(IExtRegistry reg, IEnumerable<ExtRegWrite> writes)
    {
        foreach (var w in writes ?? Enumerable.Empty<ExtRegWrite>())
            reg.SetString(w.Path, w.Name, w.Value);
    }

    /// <summary>Deletes the install key of one extension in one browser (a missing key is no error).</summary>
    public static void RemoveRegistry(IExtRegistry reg, BrowserKind b, string extId, bool is64)
    {
        if (!BrowserExtensionParser.IsExtensionId(extId)) throw new ArgumentException("extension id", nameof(extId));
        reg.DeleteKey(KeyPath(b, extId, is64));
    }

    /// <summary>True when this program's install key for the extension is there.</summary>
    public static bool HasRegistryInstall(IExtRegistry reg, BrowserKind b, string extId, bool is64)
        => BrowserExtensionParser.IsExtensionId(extId) && reg.KeyExists(KeyPath(b, extId, is64));

    /// <summary>What removing the extension from a browser does: delete our install key (installed or
    /// waiting through it), open the browser's extensions page (installed by the user), or nothing.</summary>
    public static ExtRemoveAction RemoveAction(ExtBrowserState s) => s switch
    {
        ExtBrowserState.InstalledByQa or ExtBrowserState.Pending => ExtRemoveAction.DeleteRegistry,
        ExtBrowserState.Installed => ExtRemoveAction.OpenExtensionsPage,
        _ => ExtRemoveAction.None,
    };

    /// <summary>Some browser can still take it.</summary>
    public static bool Installable(IReadOnlyDictionary<BrowserKind, ExtBrowserState>? states)
        => states != null && states.Values.Any(s => s == ExtBrowserState.NotInstalled);

    /// <summary>Some browser has it in a way that can be removed.</summary>
    public static bool Removable(IReadOnlyDictionary<BrowserKind, ExtBrowserState>? states)
        => states != null && states.Values.Any(s => RemoveAction(s) != ExtRemoveAction.None);

    /// <summary>Every browser that can take the extension has it (installed, or waiting to be turned
    /// on), and at least one does.</summary>
    public static bool PresentEverywhere(IReadOnlyDictionary<BrowserKind, ExtBrowserState>? states)
    {
        if (states == null) return false;
        var able = states.Values.Where(s => s is not (ExtBrowserState.NoBrowser or ExtBrowserState.Unsupported or ExtBrowserState.Unknown)).ToList();
        return able.Count > 0 && able.All(s => s is ExtBrowserState.Installed or ExtBrowserState.InstalledByQa or ExtBrowserState.Pending);
    }

    /// <summary>The browser's own extensions page, for one extension when an id is given.</summary>
    public static string ExtensionsPageUrl(BrowserKind b, string? extId = null)
    {
        var page = b == BrowserKind.Chrome ? "chrome://extensions/" : "edge://extensions/";
        return BrowserExtensionParser.IsExtensionId(extId) ? page + "?id=" + extId : page;
    }

    /// <summary>True when the Edge branch installs from the Chrome Web Store (its update URL is Chrome's).</summary>
    public static bool EdgeFromChromeStore(BrowserExtension e, BrowserKind b)
        => e != null && b == BrowserKind.Edge && BrowserExtensionParser.IsUpdateUrl(BrowserKind.Chrome, e.EdgeUpdateUrl);

    /// <summary>The description in the UI language, falling back to the other one.</summary>
    public static string Description(BrowserExtension e, bool english)
    {
        if (e == null) return "";
        var first = english ? e.DescriptionEn : e.DescriptionVi;
        return !string.IsNullOrWhiteSpace(first) ? first : (english ? e.DescriptionVi : e.DescriptionEn) ?? "";
    }

    /// <summary>The group's name in one language; "" for an unknown or empty group.</summary>
    public static string GroupName(IEnumerable<BrowserExtensionGroup>? groups, string groupId, bool english)
    {
        var g = (groups ?? Enumerable.Empty<BrowserExtensionGroup>()).FirstOrDefault(x => x.Id == groupId);
        return g == null || string.IsNullOrEmpty(groupId) ? "" : (english && g.NameEn.Length > 0 ? g.NameEn : g.NameVi);
    }

    private static readonly Regex NonWord = new(@"[^\p{L}\p{N}+]+", RegexOptions.CultureInvariant);

    /// <summary>Search form of a text: lower case, Vietnamese marks removed, every run of other
    /// characters one space.</summary>
    public static string Fold(string s)
        => NonWord.Replace(ToolsSearchCore.Normalize(s ?? "").ToLowerInvariant(), " ").Trim();

    /// <summary>Everything a query is matched against: both names, both descriptions and the group
    /// in both languages.</summary>
    private static string SearchText(BrowserExtension e, IReadOnlyList<BrowserExtensionGroup>? groups)
        => string.Join(" ", new[] { e.Name, e.NameEn, e.Publisher, e.DescriptionVi, e.DescriptionEn,
            GroupName(groups, e.Group, false), GroupName(groups, e.Group, true) }.Where(x => !string.IsNullOrWhiteSpace(x)));

    /// <summary>The catalog as search entries, in catalog order.</summary>
    public static List<ExtSearchEntry> SearchEntries(IReadOnlyList<BrowserExtension>? catalog,
        IReadOnlyList<BrowserExtensionGroup>? groups, bool english)
        => (catalog ?? Array.Empty<BrowserExtension>()).Where(e => e != null)
            .Select(e => new ExtSearchEntry(e.Id, e.NameFor(english) + " " + SearchText(e, groups))).ToList();

    /// <summary>Keys of the entries holding every word of the query, in entry order; a blank query
    /// keeps them all.</summary>
    public static List<string> LocalSearch(IEnumerable<ExtSearchEntry>? entries, string q)
    {
        var words = Fold(q).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return (entries ?? Enumerable.Empty<ExtSearchEntry>())
            .Where(x => x != null && words.All(w => (" " + Fold(x.Text)).Contains(w, StringComparison.Ordinal)))
            .Select(x => x.Key).ToList();
    }

    /// <summary>The catalog for the meaning search: one item per extension, with its texts in both languages.</summary>
    public static List<SemanticItem> SemanticItems(IReadOnlyList<BrowserExtension>? catalog, IReadOnlyList<BrowserExtensionGroup>? groups)
        => (catalog ?? Array.Empty<BrowserExtension>()).Where(e => e != null)
            .Select(e => new SemanticItem(e.Id,
                (e.Name + ". " + e.DescriptionVi + " " + GroupName(groups, e.Group, false)).Trim(),
                (e.NameFor(true) + ". " + e.DescriptionEn + " " + GroupName(groups, e.Group, true)).Trim()))
            .ToList();

    /// <summary>Text the main window's search matches an extension by.</summary>
    public static class ToolbarHits
    {
        public static string Translate(BrowserExtension e, IReadOnlyList<BrowserExtensionGroup>? groups)
            => e == null ? "" : SearchText(e, groups);
    }
}
