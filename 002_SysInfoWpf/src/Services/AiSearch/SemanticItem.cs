using System;
using System.Collections.Generic;
using System.Linq;

namespace SysInfoWpf.Services.AiSearch;

/// <summary>
/// One searchable entry: one key, at least one text (plus optional extra texts that all
/// belong to the same item). Keys keep their own namespace (<see cref="SemanticSources"/>)
/// so each caller can turn its vector hits back into its own rows.
/// </summary>
public sealed class SemanticItem
{
    public string Key { get; }
    public string Text => Texts.Length > 0 ? Texts[0] : "";
    public string[] Texts { get; }

    public SemanticItem(string key, params string[] texts)
    {
        Key = key ?? "";
        // Blank texts are dropped and exact duplicates collapse, so two identical texts (for
        // example equal Vietnamese and English) leave one text, and Expand gives it no sub-keys.
        Texts = (texts ?? Array.Empty<string>()).Where(t => !string.IsNullOrWhiteSpace(t)).Distinct(StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Splits every item with several texts into one item per text. Keys get a "\x1f&lt;n&gt;"
    /// suffix (<see cref="SemanticRank.BaseKey(string)"/> maps it back), and items with 0 texts
    /// are dropped entirely.
    /// </summary>
    public static List<SemanticItem> Expand(IEnumerable<SemanticItem> items)
    {
        var output = new List<SemanticItem>();
        foreach (var item in items ?? Enumerable.Empty<SemanticItem>())
        {
            if (item == null || item.Texts.Length == 0)
                continue;
            // A single-text item keeps its plain key; only items with several texts get suffixed
            // keys.
            if (item.Texts.Length == 1)
            {
                output.Add(item);
                continue;
            }
            // Sub-key indices follow the deduplicated Texts array, not the texts as passed in.
            for (var i = 0; i < item.Texts.Length; i++)
                output.Add(new SemanticItem(SemanticRank.SubKey(item.Key, i), item.Texts[i]));
        }
        return output;
    }
}

/// <summary>
/// The outcome of one semantic search: the ranked hit keys and the score of every key.
/// </summary>
public sealed class AiResult
{
    public IReadOnlyList<string> Hits { get; }
    public IReadOnlyDictionary<string, float> Scores { get; }

    public AiResult(IReadOnlyList<string> hits, IReadOnlyDictionary<string, float> scores)
    {
        // Null arguments become empty collections, so callers can read Hits and Scores without
        // null checks.
        Hits = hits ?? Array.Empty<string>();
        Scores = scores ?? new Dictionary<string, float>();
    }
}
