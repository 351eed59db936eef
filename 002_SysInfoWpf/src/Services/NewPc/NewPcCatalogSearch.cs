namespace SysInfoWpf.Services.NewPc;

/// <summary>
/// One catalog entry as the search sees it: the package id, its category in Vietnamese and English,
/// and AiOnly marking a package that belongs to AI Setup.
/// </summary>
public sealed record NewPcFound(string Id, string CategoryVi, string CategoryEn, bool AiOnly);

/// <summary>
/// The catalogue search beside the cart. Pure functions: nothing fetches, and nothing here probes a package.
/// </summary>
public static class NewPcCatalogSearch
{
    /// <summary>Bounding the list keeps a one-letter query from materializing the whole catalogue.</summary>
    public const int MaxSuggestions = 24;

    /// <summary>
    /// The matches the search should offer: found packages in their given (catalogue) order, minus what
    /// the plan already carries, minus repeats. The cap counts only rows actually returned.
    /// </summary>
    public static List<NewPcFound> Suggestions(IEnumerable<NewPcFound> found, IEnumerable<NewPcTask> tasks, int max = MaxSuggestions)
    {
        var list = new List<NewPcFound>();
        // Materialized once because FindByPackage runs for every found entry.
        var plan = (tasks ?? []).ToList();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in found ?? [])
        {
            // Repeats are dropped by id without case before the plan check. An id already seen is
            // skipped even if its first copy was rejected.
            if (f == null || string.IsNullOrEmpty(f.Id) || !seen.Add(f.Id)) continue;
            // Packages the plan already holds are skipped without using up the cap.
            if (NewPcPlan.FindByPackage(plan, f.Id) != null) continue;
            // The cap is tested only after filtering, so it counts only returned rows. A negative
            // max returns an empty list.
            if (list.Count >= Math.Max(0, max)) break;
            list.Add(f);
        }
        return list;
    }

    /// <summary>
    /// The name-search candidates: each distinct package once, with its first catalogue order. The same id
    /// reached through more than one category stays one row, and the first category wins.
    /// </summary>
    public static Dictionary<string, (NewPcFound Info, int Order)> ByPackage(IEnumerable<NewPcFound> found)
    {
        var dict = new Dictionary<string, (NewPcFound, int)>(StringComparer.OrdinalIgnoreCase);
        var order = 0;
        foreach (var f in found ?? [])
        {
            if (f == null || string.IsNullOrEmpty(f.Id)) continue;
            // Order advances for repeats too, so it is the position among valid entries. For A, B,
            // A, C, C gets order 3.
            if (!dict.ContainsKey(f.Id)) dict[f.Id] = (f, order);
            order++;
        }
        return dict;
    }

    /// <summary>
    /// The package identity of an app task: its winget package id option first, otherwise the suffix
    /// of an `app:*` id.
    /// </summary>
    public static string PackageOf(NewPcTask? t)
    {
        // Returns null despite the non-nullable signature, so callers must check.
        if (t == null || t.IsGroup) return null!;
        // A non-empty wingetId wins even when it differs from the id suffix.
        if (t.Options.TryGetValue("wingetId", out var p) && !string.IsNullOrEmpty(p)) return p;
        // The prefix match ignores case. "app:Foo" gives "Foo", while a bare "app:" gives null.
        return t.Id.StartsWith("app:", StringComparison.OrdinalIgnoreCase) && t.Id.Length > 4
            ? t.Id[4..] : null!;
    }

    /// <summary>Project one found entry into the plain tuple the pane uses.</summary>
    public static (string Id, string Vi, string En) Entry(NewPcFound f) =>
        (f.Id, f.CategoryVi ?? "", f.CategoryEn ?? "");

    /// <summary>
    /// An order-sensitive snapshot of the found set: the same ids in the same order give the same signature.
    /// </summary>
    public static string Signature(IEnumerable<NewPcFound> found)
        => string.Join("|", (found ?? []).Where(f => f != null).Select(f => f.Id + (f.AiOnly ? "*" : "")));
}
