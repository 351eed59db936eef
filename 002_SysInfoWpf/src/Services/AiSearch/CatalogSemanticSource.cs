/*
 * Turns each catalog package into a semantic item with its category's Vietnamese and English
 * names, or returns an empty list when there is no catalog.
 */
using System.Collections.Generic;
using System.Linq;

using SysInfoWpf.Services.SoftwareCenter;

namespace SysInfoWpf.Services.AiSearch;

/// <summary>Catalog phần mềm → <see cref="SemanticSources"/>, nhãn danh mục tra qua slug.</summary>
public static class CatalogSemanticSource
{
    public static List<SemanticItem> Items(SoftwareCatalog? cat)
    {
        if (cat == null) return [];
        // With duplicate slugs the first category wins. A package with a null or unknown category
        // gets null category names.
        var cats = cat.Categories.GroupBy(c => c.Slug).ToDictionary(g => g.Key, g => g.First());
        return cat.Packages
            .Select(p =>
            {
                cats.TryGetValue(p.Category ?? "", out var c);
                return SemanticSources.CatalogItem(p.Slug, p.NameVi, p.NameEn, p.DescriptionVi, p.DescriptionEn, p.Publisher,
                    c?.NameVi, c?.NameEn, null);
            })
            .ToList();
    }
}
