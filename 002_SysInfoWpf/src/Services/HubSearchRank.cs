using System;
using System.Linq;
using SysInfoWpf.Services.BrowserExt;

namespace SysInfoWpf.Services;

/// <summary>Rank of a hub card for a query (lower is better): the best name tier first, then the
/// id/publisher, category and description texts.</summary>
internal static class HubSearchRank
{
    public static int Rank(string q, string?[] names, string? idPublisher, string? category, string? description)
    {
        var fq = BrowserExtLogic.Fold(q ?? "");
        if (fq.Length == 0) return HubSearchLogic.NoMatch;
        int best = HubSearchLogic.NoMatch;
        foreach (var n in names ?? Array.Empty<string?>())
        {
            var fn = BrowserExtLogic.Fold(n ?? "");
            if (fn.Length == 0) continue;
            int r = fn == fq ? 0 : fn.StartsWith(fq, StringComparison.Ordinal) ? 1
                : HubSearchLogic.MatchesText(q, n) ? 2 : HubSearchLogic.NoMatch;
            best = Math.Min(best, r);
        }
        if (best < HubSearchLogic.NoMatch) return best;
        if (HubSearchLogic.MatchesText(q, idPublisher)) return 3;
        if (HubSearchLogic.MatchesText(q, category)) return 4;
        if (HubSearchLogic.MatchesText(q, description)) return 5;
        return HubSearchLogic.MatchesText(q, names.Append(idPublisher).Append(category).Append(description).ToArray()) ? 6 : HubSearchLogic.NoMatch;
    }
}
