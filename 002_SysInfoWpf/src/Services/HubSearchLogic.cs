using System;
using System.Linq;
using SysInfoWpf.Services.BrowserExt;

namespace SysInfoWpf.Services;

/// <summary>Keyword search of the install hub: a query matches when every word of it (folded:
/// lower case, Vietnamese marks removed) is found in the card's texts; the tier says how good the
/// match is (lower is better).</summary>
internal static class HubSearchLogic
{
    /// <summary>No match.</summary>
    public const int NoMatch = int.MaxValue;

    private static string[] Words(string q) => BrowserExtLogic.Fold(q ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);

    private static bool AllIn(string[] words, string hay)
    {
        if (words.Length == 0) return false;
        var h = " " + BrowserExtLogic.Fold(hay ?? "") + " ";
        return words.All(w => h.Contains(w, StringComparison.Ordinal));
    }

    private static string CatalogText(CatalogApp? c) => c == null ? ""
        : string.Join(" ", c.Name, c.NameVi, c.CategoryVi, c.CategoryEn, c.Site,
            c.ApprovedWinget?.WingetId, c.DirectVersion?.WingetId);

    /// <summary>A catalog card (or an extension, with no catalog record) matches the query.</summary>
    public static bool Matches(string q, string? id, string? name, CatalogApp? catalog, string? publisher, string? blob)
        => AllIn(Words(q), string.Join(" ", id, name, CatalogText(catalog), publisher, blob));

    /// <summary>Any of the given texts together match the query.</summary>
    public static bool MatchesText(string q, params string?[] fields)
        => AllIn(Words(q), string.Join(" ", fields ?? Array.Empty<string?>()));

    /// <summary>Match tier: 0 name starts with the query, 1 all words in the name, 2 in the id or
    /// publisher (or catalog record), 3 only in the rest; <see cref="NoMatch"/> otherwise.</summary>
    public static int Tier(string q, string? id, string? name, CatalogApp? catalog, string? publisher, string? blob)
    {
        var w = Words(q);
        if (w.Length == 0) return NoMatch;
        var n = BrowserExtLogic.Fold(name ?? "");
        if (n.StartsWith(string.Join(" ", w), StringComparison.Ordinal)) return 0;
        if (AllIn(w, name ?? "")) return 1;
        if (AllIn(w, string.Join(" ", name, id, publisher, CatalogText(catalog)))) return 2;
        return Matches(q, id, name, catalog, publisher, blob) ? 3 : NoMatch;
    }

    /// <summary>Publisher shown when the package gives none: the first part of the winget id
    /// ("Google.Chrome" → "Google"), "" when there is none.</summary>
    public static string Publisher(string? id, CatalogApp? catalog)
    {
        var wid = catalog?.ApprovedWinget?.WingetId is { Length: > 0 } a ? a
            : catalog?.DirectVersion?.WingetId is { Length: > 0 } d ? d : id ?? "";
        var dot = wid.IndexOf('.');
        return dot > 0 ? wid[..dot] : "";
    }
}
