using System.Collections.Generic;
using System.Linq;

namespace SysInfoWpf.Services.AiSearch;

/// <summary>
/// Key namespaces of the searchable sources, plus helpers that build the
/// <see cref="SemanticItem"/> of a catalog entry or an app feature.
/// </summary>
public static class SemanticSources
{
    public const string Catalog = "hub.catalog";
    public const string AppFeatures = "app.features";
    public const string Tweaks = "app.tweaks";
    public const string Symptoms = "app.symptoms";
    public const string NewPc = "app.newpc";
    public const string Installed = "pc.installed";
    public const string BrowserExt = "hub.browserext";

    /// <summary>One Vietnamese and one English text per catalog entry; publisher and up to 12
    /// tags go into both.</summary>
    public static SemanticItem CatalogItem(string key, string nameVi, string nameEn, string descVi, string descEn,
                                           string publisher, string catVi, string catEn, IEnumerable<string> tags)
    {
        // Blank tags are filtered before the cap, so up to 12 non-blank tags are kept.
        var tagText = Join(tags, 12);
        // If both language texts come out identical, SemanticItem keeps one text and the key stays
        // unsuffixed.
        return new SemanticItem(key,
            SemanticRank.Text(nameVi, descVi, catVi, publisher, tagText),
            SemanticRank.Text(nameEn, descEn, catEn, publisher, tagText));
    }

    /// <summary>One Vietnamese text (with up to 24 keywords) and one English text per feature.</summary>
    public static SemanticItem FeatureItem(string key, string titleVi, string titleEn, string descVi, string descEn,
                                           IEnumerable<string>? keywords = null)
    {
        // Keywords go only into the Vietnamese text; the English text is title and description
        // alone.
        return new SemanticItem(key,
            SemanticRank.Text(titleVi, descVi, Join(keywords, 24)),
            SemanticRank.Text(titleEn, descEn));
    }

    private static string Join(IEnumerable<string>? parts, int max)
        => string.Join(", ", (parts ?? Enumerable.Empty<string>()).Where(t => !string.IsNullOrWhiteSpace(t)).Take(max));

    /// <summary>
    /// Produces "tool:&lt;pageTag&gt;|&lt;subTab&gt;|&lt;title&gt;". No part may contain SubSep,
    /// because BaseKey cuts there.
    /// </summary>
    public static string ToolKey(string pageTag, string subTab, string title)
        => "tool:" + pageTag + "|" + subTab + "|" + title;

    public static string PageKey(string pageKey)
        => "page:" + pageKey;
}
