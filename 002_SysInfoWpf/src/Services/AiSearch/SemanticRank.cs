using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace SysInfoWpf.Services.AiSearch;

/// <summary>
/// Ranking primitives for a local sentence embedder. Every search site runs the same recipe:
/// build the item text → embed → <see cref="Dot(float[], float[])"/> against each candidate →
/// keep the best-scoring near-hits (<see cref="Hits"/>) → splice them into the text results
/// (<see cref="Merge"/>) / blend with the existing tier sort (<see cref="Blend"/>).
/// An embedding that failed (model missing, runtime error) means "exact search only", so no
/// method here throws on a null or empty vector.
/// </summary>
public static class SemanticRank
{
    /// <summary>The absolute score floor a vector hit must clear.</summary>
    public const float DefaultThreshold = 0.5f;

    /// <summary>The "near-hit" band width: a hit needs ≥ max(threshold, best − band).</summary>
    public const float DefaultBand = 0.1f;

    public const int MaxAiHits = 12;

    /// <summary>
    /// Separator joining a <see cref="SemanticItem"/> key with its usage index — a separator
    /// control character (U+001F) no key or tag contains. <see cref="BaseKey(string)"/> is the
    /// other side of the same seam.
    /// </summary>
    public const char SubSep = '\x1F';

    // ---------------------------------------------------------------- math

    /// <summary>
    /// Dot product over the shared prefix, explicitly vectorized with <see cref="Vector{T}"/>;
    /// the tail that does not fill a whole vector is summed one element at a time.
    /// </summary>
    public static float Dot(float[]? a, float[]? b)
    {
        if (a == null || b == null)
            return 0f;
        var n = Math.Min(a.Length, b.Length);
        var sum = 0f;
        var acc = new Vector<float>();
        var width = Vector<float>.Count;
        var i = 0;
        // When n is shorter than one vector width, n - width is negative and every element goes
        // through the scalar tail.
        for (; i <= n - width; i += width)
        {
            var va = new Vector<float>(a, i);
            var vb = new Vector<float>(b, i);
            acc += va * vb;
        }
        // Dotting with all-ones sums the lanes. The summation order differs from a plain loop, so
        // results can differ in the last bits.
        sum = Vector.Dot(acc, Vector<float>.One);
        for (; i < n; i++)
            sum += a[i] * b[i];
        return sum;
    }

    /// <summary>L2-normalizes in place (a zero vector stays zero) and returns the same array —
    /// Dot then IS cosine similarity.</summary>
    public static float[]? Normalize(float[]? v)
    {
        if (v == null)
            return null;
        // Accumulated in double to limit rounding on long vectors.
        double sumSq = 0;
        for (var i = 0; i < v.Length; i++)
            sumSq += (double)v[i] * v[i];
        // A zero vector is returned unchanged, so it scores 0 against every query instead of
        // dividing by zero.
        if (sumSq <= 0)
            return v;
        var inv = (float)(1 / Math.Sqrt(sumSq));
        for (var i = 0; i < v.Length; i++)
            v[i] *= inv;
        return v;
    }

    // ---------------------------------------------------------------- scoring

    /// <summary>The base part of a key that may carry a <see cref="SubSep"/> usage suffix, so
    /// one item that owns N keys folds back to one. <see cref="Scores"/> folds usages back with
    /// MAX. Keys without a suffix pass through unchanged.</summary>
    public static string BaseKey(string key)
    {
        // Cuts at the first SubSep, so a base key must never contain that character itself.
        var i = (key ?? "").IndexOf(SubSep);
        return i < 0 ? key : key[..i];
    }

    /// <summary>The <see cref="SubSep"/>-suffixed key for the n-th usage text (n is the
    /// index inside <c>SemanticItem.Texts</c>) — <see cref="BaseKey(string)"/>'s inverse.</summary>
    public static string SubKey(string key, int n) => key + SubSep + n;

    /// <summary>Dot of <paramref name="query"/> against every entry of <paramref name="index"/>
    /// (any enumerable of key → embedding), keeping each base key's BEST score over its usage
    /// vectors. Null query/index → empty map.</summary>
    public static Dictionary<string, float> Scores(float[]? query, IEnumerable<KeyValuePair<string, float[]>>? index)
    {
        var scores = new Dictionary<string, float>(StringComparer.Ordinal);
        if (query == null || index == null)
            return scores;
        foreach (var kv in index)
        {
            if (kv.Value == null)
                continue;
            var key = BaseKey(kv.Key);
            var score = Dot(query, kv.Value);
            // Usages of one item fold with MAX: texts scoring 0.62 and 0.71 give the item 0.71.
            if (!scores.TryGetValue(key, out var best) || score > best)
                scores[key] = score;
        }
        return scores;
    }

    /// <summary>
    /// The semantic tail of a result list: keys ranked by score, kept when they clear both an
    /// absolute floor (<paramref name="threshold"/>) and a relative band under the query's best
    /// score. Capped at <paramref name="max"/> so a vague query cannot flood the list. Ordinal
    /// key ties → deterministic results.
    /// </summary>
    public static List<string> Hits(IReadOnlyDictionary<string, float>? scores, float threshold = DefaultThreshold, float band = DefaultBand, int max = MaxAiHits)
    {
        if (scores == null || scores.Count == 0)
            return new List<string>();
        var top = scores.Values.Max();
        // Example: best 0.80 gives floor max(0.5, 0.70) = 0.70; best 0.55 gives floor 0.5; best
        // 0.45 gives no hits at all.
        var floor = Math.Max(threshold, top - band);
        return scores
            .Where(kv => kv.Value >= floor)
            .OrderByDescending(kv => kv.Value)
            .ThenBy(kv => kv.Key, StringComparer.Ordinal)
            .Take(Math.Max(0, max))
            .Select(kv => kv.Key)
            .ToList();
    }

    // ---------------------------------------------------------------- composition

    /// <summary>
    /// Keeps the text results as they are, then appends the AI-only items in the hit order,
    /// skipping any key that is already in the list. An AI item never outranks a text match,
    /// it is merely added.
    /// </summary>
    public static List<T> Merge<T>(IEnumerable<T> textOrdered, IEnumerable<T> all, Func<T, string> key, IReadOnlyList<string>? aiHits)
    {
        var list = textOrdered?.ToList() ?? new List<T>();
        if (aiHits == null || aiHits.Count == 0 || all == null || key == null)
            return list;
        var have = new HashSet<string>(list.Select(key), StringComparer.Ordinal);
        var byBase = new Dictionary<string, T>(StringComparer.Ordinal);
        foreach (var item in all)
        {
            var k = key(item);
            // The first item for a key wins; later items with the same key in all are ignored.
            if (k != null && !byBase.ContainsKey(k))
                byBase[k] = item;
        }
        // have.Add also skips a hit repeated in aiHits. A hit with no matching item in all adds
        // nothing. Hits are compared to key(item) directly, so they must already be base keys.
        foreach (var hit in aiHits)
            if (have.Add(hit) && byBase.TryGetValue(hit, out var item))
                list.Add(item);
        return list;
    }

    /// <summary>
    /// Ranks a text-matched list by tier (the caller defines what counts) first, then — when
    /// <paramref name="scores"/> holds anything — by the item's score, highest first; items
    /// without a score come last within their tier. Ties keep their original order.
    /// </summary>
    public static List<T> OrderByRelevance<T>(IEnumerable<T> textMatched, Func<T, int> tier, Func<T, string?>? key, IReadOnlyDictionary<string, float>? scores)
    {
        var ranked = (textMatched ?? Enumerable.Empty<T>())
            .Select((x, i) => (x, index: i, tier: tier(x)))
            .ToList();
        float ScoreOf(T x)
        {
            if (scores != null && key != null)
            {
                var k = key(x);
                if (k != null && scores.TryGetValue(k, out var s))
                    return s;
            }
            // Unscored items sort below any real score, so they end up last within their tier.
            return float.NegativeInfinity;
        }
        // With no scores the order is tier, then input position.
        return (scores == null || scores.Count == 0
            ? ranked.OrderBy(p => p.tier).ThenBy(p => p.index)
            : ranked.OrderBy(p => p.tier).ThenByDescending(p => ScoreOf(p.x)).ThenBy(p => p.index))
            .Select(p => p.x).ToList();
    }

    /// <summary>
    /// Full rebuild for mixed result sets: text matches ordered by <paramref name="tier"/>
    /// (and, when <paramref name="aiOn"/> is set, by <paramref name="score"/> within a tier),
    /// followed — only when <paramref name="aiOn"/> is set — by AI-only items ordered by their
    /// own <paramref name="score"/>. Ties keep their original order.
    /// </summary>
    public static List<T> Blend<T>(IEnumerable<T> items, Func<T, bool> textMatch, Func<T, int> tier, Func<T, float> score, Func<T, bool> aiHit, bool aiOn)
    {
        // textMatch runs once per item here; the orderings below reuse the cached flag.
        var ranked = (items ?? Enumerable.Empty<T>())
            .Select((x, i) => (x, index: i, textMatch: textMatch(x)))
            .ToList();
        // NaN and a missing score both count as negative infinity, so they sort last instead of
        // sitting at an arbitrary place.
        float ScoreOf(T x) => score?.Invoke(x) is { } s && !float.IsNaN(s) ? s : float.NegativeInfinity;
        var textMatched = ranked
            .Where(p => p.textMatch)
            .Select(p => (p.x, p.index, tier: tier(p.x)));
        var textPart = aiOn
            ? textMatched
                .OrderBy(p => p.tier)
                .ThenByDescending(p => ScoreOf(p.x))
                .ThenBy(p => p.index)
            : textMatched
                .OrderBy(p => p.tier)
                .ThenBy(p => p.index);
        var aiRest = aiOn
            ? ranked
                .Where(p => !p.textMatch && aiHit != null && aiHit(p.x))
                .OrderByDescending(p => ScoreOf(p.x))
                .ThenBy(p => p.index)
                .Select(p => p.x)
            : Enumerable.Empty<T>();
        return textPart.Select(p => p.x).Concat(aiRest).ToList();
    }

    /// <summary>Rank inside the AI block: the key's position in the hit list, or
    /// <see cref="int.MaxValue"/> when it is not an AI hit.</summary>
    public static int AiOrder(IReadOnlyList<string>? aiHits, string key)
    {
        if (aiHits == null || key == null)
            return int.MaxValue;
        // Linear scan; the int.MaxValue result lets callers sort non-hits after every hit.
        for (var i = 0; i < aiHits.Count; i++)
            if (string.Equals(aiHits[i], key, StringComparison.Ordinal))
                return i;
        return int.MaxValue;
    }

    // ---------------------------------------------------------------- text

    /// <summary>
    /// Joins the non-empty parts with " · ": newlines are flattened to spaces, each part is
    /// trimmed, and parts are deduplicated case-insensitively.
    /// </summary>
    public static string Text(params string?[]? parts)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var output = new List<string>();
        foreach (var part in parts ?? Array.Empty<string?>())
        {
            // Example: "Chrome", " chrome\n" and null give "Chrome"; the first spelling wins.
            var t = (part ?? "").Replace('\n', ' ').Replace('\r', ' ').Trim();
            if (t.Length > 0 && seen.Add(t))
                output.Add(t);
        }
        return string.Join(" · ", output);
    }

    /// <summary>
    /// Anti-keystroke gate: AI is consulted only once the query carries at least two
    /// letter/digit chars — shorter queries stay the exact search's business.
    /// </summary>
    public static bool WorthAsking(string? query)
        => (query ?? "").Count(char.IsLetterOrDigit) >= 2;
}
