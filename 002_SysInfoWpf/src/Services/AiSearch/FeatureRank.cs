using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace SysInfoWpf.Services.AiSearch;

/// <summary>Một chức năng của phần mềm, chấm điểm trong nguồn <c>app.features</c>.</summary>
public sealed class FeatureEntry
{
    public string Key = "";
    public FeatureKind Kind;
    public string TitleVi = "";
    public string TitleEn = "";
    public string DescVi = "";
    public string DescEn = "";
    /// <summary>Cách người dùng thường gọi chức năng này.</summary>
    public string[] SynVi = Array.Empty<string>();
    public string[] SynEn = Array.Empty<string>();
    public string[] Keywords = Array.Empty<string>();
    public ToolsSearchCore.SearchEntry? Tool;
    public ToolsSearchCore.ToolsSearchGroup Group;
    public string Target = "";
    public string IconKey = "";

    public string Title(bool en) => en && TitleEn.Length > 0 ? TitleEn : TitleVi;
    public string Desc(bool en) => en && DescEn.Length > 0 ? DescEn : DescVi;
}

public readonly struct FeatureHit
{
    public FeatureEntry Entry { get; }
    /// <summary>Điểm chữ, 0–1.2; 1.2 khi truy vấn trùng nguyên tên.</summary>
    public double Text { get; }
    /// <summary>Cosine thô; NaN khi chưa có vector.</summary>
    public float Cos { get; }
    public double Score { get; }
    /// <summary>Khớp chỉ nhờ nghĩa — điểm chữ dưới ngưỡng chấp nhận.</summary>
    public bool AiOnly => Text < FeatureRank.TextAccept;

    public FeatureHit(FeatureEntry e, double text, float cos, double score)
    {
        Entry = e; Text = text; Cos = cos; Score = score;
    }
}

/// <summary>Xếp hạng chức năng theo điểm chữ và điểm ngữ nghĩa, mỗi bên có ngưỡng riêng.</summary>
public static class FeatureRank
{
    // Từ chung chung: khớp được nhưng không tự mình làm nên kết quả.
    private static readonly HashSet<string> Generic = new(StringComparer.Ordinal)
    {
        "kiem", "tra", "test", "thu", "phan", "mem", "may", "tinh", "sua", "loi", "cach", "lam", "sao",
        "the", "nao", "bi", "cua", "va", "cho", "toi", "minh", "xem", "mo", "tim", "o", "trong", "tren",
        "duoc", "khong", "co", "la", "gi", "nhu", "de", "voi", "cai", "dat", "app", "ung", "dung",
        "windows", "win", "pc", "computer", "laptop", "check", "fix", "how", "my", "of", "for", "is",
        "not", "and", "software", "program", "tool", "tools", "cong", "cu", "chuc", "nang", "mot",
        "nhung", "cac", "hay", "bang", "giup", "quan", "ly"
    };

    public const double TextAccept = 0.45;
    public const double Strong = 0.55;

    /// <summary>Ngưỡng chấp nhận cho phần mềm bên ngoài.</summary>
    public const double ExternalMin = 0.6;

    /// <summary>Ngưỡng cosine riêng cho từng nguồn.</summary>
    public static float Threshold(string source) => source switch
    {
        "app.features"    => 0.52f,
        "hub.browserext"  => 0.56f,
        "hub.catalog"     => 0.52f,
        _                 => 0.50f,
    };

    /// <summary>0 khi chưa có vector hoặc dưới ngưỡng; từ ngưỡng tăng tuyến tính từ 0,1 lên 1
    /// trong khoảng 0,22.</summary>
    public static double AiNorm(float cos, string source)
    {
        if (float.IsNaN(cos)) return 0;
        var t = Threshold(source);
        if (cos < t) return 0;
        // Example: threshold 0.52 and cos 0.63 give 0.1 + 0.9 × 0.11 / 0.22 = 0.55. Any cos of
        // 0.74 or more gives 1.
        return Math.Min(1, 0.1 + 0.9 * (cos - t) / 0.22);
    }

    /// <summary>Gộp theo xác suất: 1 − (1 − chữ)(1 − ai), cộng phần điểm chữ vượt 1.</summary>
    public static double Combine(double text, double ai)
    {
        // Example: text 0.5 and ai 0.4 give 1 − 0.5 × 0.6 = 0.7. Text 1.2 and ai 0 give 1 + 0.2 =
        // 1.2, so the exact-title score survives the clamp.
        return 1 - (1 - Math.Min(1, Math.Max(0, text))) * (1 - Math.Min(1, Math.Max(0, ai)))
            + (text > 1 ? text - 1 : 0);
    }

    /// <summary>Từ tín hiệu yếu.</summary>
    public static bool IsGeneric(string normToken) => Generic.Contains(normToken);

    public static string[] Tokens(string s)
    {
        var norm = ToolsSearchCore.Normalize(s ?? "");
        var list = new List<string>();
        int i = 0;
        while (i < norm.Length)
        {
            while (i < norm.Length && !char.IsLetterOrDigit(norm[i])) i++;
            int st = i;
            while (i < norm.Length && (char.IsLetterOrDigit(norm[i])
                   || ((norm[i] == '.' || norm[i] == '+') && i + 1 < norm.Length && char.IsLetterOrDigit(norm[i + 1]) && i > st))) i++;
            if (i > st) list.Add(norm[st..i]);
        }
        return list.ToArray();
    }

    private static double Weight(string t)
    {
        if (Generic.Contains(t)) return 0.12;
        // Generic words weigh 0.12 and single characters 0.45, so they add little unless other
        // words also match.
        return t.Length == 1 ? TextAccept : 1;
    }

    /// <summary>Truy vấn chỉ gồm từ chung chung.</summary>
    public static bool GenericOnly(string query)
        => Tokens(query) is { Length: > 0 } q && q.All(Generic.Contains);

    /// <summary>Điểm chữ của một trường: tỉ lệ trọng số từ khớp (từ cuối được khớp tiền tố từ 3 ký tự),
    /// nhân hệ số theo tỉ lệ cặp từ liền nhau khớp đúng thứ tự trong trường.</summary>
    private static double Field(string[] q, double[] w, double total, string[] f, HashSet<string> fset)
    {
        if (f.Length == 0) return 0;
        double got = 0, priv = 0;
        var hit = new bool[q.Length];
        for (int i = 0; i < q.Length; i++)
        {
            var t = q[i];
            var exact = fset.Contains(t);
            double share = 1;
            // Only the last query token may match as a prefix, for 0.8 credit. This lets a word
            // still being typed count.
            if (!exact && i == q.Length - 1 && t.Length >= 3
                && f.Any(x => x.Length > t.Length && x.StartsWith(t, StringComparison.Ordinal)))
            { exact = true; share = 0.8; }
            if (!exact) continue;
            hit[i] = true;
            got += w[i] * share;
            if (!Generic.Contains(t)) priv += w[i] * share;
        }
        // A field matched only by generic words scores zero.
        if (priv <= 0) return 0;
        var raw = got / total;
        if (q.Length == 1) return raw;
        var adj = 0; var found = 0;
        for (int i = 0; i + 1 < q.Length; i++)
        {
            // Pairs of two generic words are left out of the order check entirely.
            if (Generic.Contains(q[i]) && Generic.Contains(q[i + 1])) continue;
            adj++;
            if (!hit[i] || !hit[i + 1]) continue;
            for (int j = 0; j + 1 < f.Length; j++)
                if (f[j] == q[i] && (f[j + 1] == q[i + 1] || (i + 1 == q.Length - 1 && f[j + 1].StartsWith(q[i + 1], StringComparison.Ordinal)))) { found++; break; }
        }
        var bonus = adj == 0 ? 1 : (double)found / adj;
        // The order factor runs from 0.55 when no adjacent pair appears in order to 1.0 when all
        // do. Example: raw 0.8 with half the pairs found gives 0.8 × (0.55 + 0.225) = 0.62.
        return raw * (Strong + TextAccept * bonus);
    }

    private sealed class Prepared
    {
        public string[][] Fields = null!;
        public double[] FieldW = null!;
        public HashSet<string>[] Sets = null!;
        // Tên đã chuẩn hoá: truy vấn trùng nguyên tên được 1.2.
        public string NormTitleVi = "", NormTitleEn = "";
    }

    // Trường không phụ thuộc truy vấn — dựng một lần cho mỗi chức năng.
    private static readonly ConditionalWeakTable<FeatureEntry, Prepared> Cache = new();

    /// <summary>
    /// Prepared fields are built on first use and kept for the entry's lifetime. Edits to an entry
    /// after it has been scored are not seen.
    /// </summary>
    private static Prepared Prep(FeatureEntry e) => Cache.GetValue(e, static x =>
    {
        var fields = new List<(string[] Toks, double W)>
        {
            (Tokens(x.TitleVi), 1.0),
            (Tokens(x.TitleEn), 1.0),
        };
        foreach (var s in x.SynVi.Concat(x.SynEn)) fields.Add((Tokens(s), 0.97));
        foreach (var k in x.Keywords ?? []) fields.Add((Tokens(k), 0.9));
        fields.Add((Tokens(x.DescVi), 0.8));
        fields.Add((Tokens(x.DescEn), 0.8));
        // The joined field lets query words spread over title, description and synonyms match
        // together, at weight 0.7. Keywords are not part of it.
        fields.Add((Tokens(string.Join(" | ",
            new[] { x.TitleVi, x.TitleEn, x.DescVi, x.DescEn }.Concat(x.SynVi).Concat(x.SynEn))), 0.7));
        // Fields with no tokens are dropped. Fields, FieldW and Sets stay index-aligned.
        var fs = fields.Where(f => f.Toks.Length > 0).ToList();
        return new Prepared
        {
            Fields = fs.Select(f => f.Toks).ToArray(),
            FieldW = fs.Select(f => f.W).ToArray(),
            Sets = fs.Select(f => new HashSet<string>(f.Toks, StringComparer.Ordinal)).ToArray(),
            NormTitleVi = string.Join(" ", Tokens(x.TitleVi)),
            NormTitleEn = string.Join(" ", Tokens(x.TitleEn)),
        };
    });

    /// <summary>Điểm chữ của một chức năng, 0–1.2; truy vấn chỉ gồm từ chung chung bị giới hạn ở 0,4.</summary>
    public static double TextScore(string query, FeatureEntry e)
    {
        var q = Tokens(query);
        if (q.Length == 0 || e == null) return 0;
        var p = Prep(e);
        // Title equality is tested on normalized tokens joined by single spaces, so punctuation
        // and spacing differences do not matter.
        if (string.Join(" ", q) is { Length: > 0 } qs && (qs == p.NormTitleVi || qs == p.NormTitleEn))
            return 1.2; // tên trùng tuyệt đối
        var genericOnly = q.All(Generic.Contains);
        // When every token is generic, all weigh 1 and plain overlap is used. The result is capped
        // at 0.4, below TextAccept of 0.45, so such a query never counts as a text match.
        var w = q.Select(t => genericOnly ? 1.0 : Weight(t)).ToArray();
        var total = w.Sum();
        double best = 0;
        for (int fi = 0; fi < p.Fields.Length; fi++)
        {
            var s = genericOnly ? FieldPlain(q, p.Fields[fi], p.Sets[fi]) : Field(q, w, total, p.Fields[fi], p.Sets[fi]);
            best = Math.Max(best, s * p.FieldW[fi]);
        }
        return genericOnly ? Math.Min(best, 0.4) : best;
    }

    /// <summary>Chấm theo tên và mô tả rời.</summary>
    public static double TextScore(string query, string name, string description)
        => TextScore(query, new FeatureEntry { TitleVi = name ?? "", DescVi = description ?? "" });

    private static double FieldPlain(string[] q, string[] f, HashSet<string> set)
        => (double)q.Count(set.Contains) / q.Length;

    /// <summary>Chấm nguồn chức năng: gộp điểm chữ với điểm nghĩa; kết quả chỉ khớp nghĩa bị giảm
    /// và phải đủ gần điểm cao nhất.</summary>
    public static List<FeatureHit> Rank(string query, IEnumerable<FeatureEntry> entries,
        IReadOnlyDictionary<string, float>? cos, Func<FeatureEntry, bool>? filter = null, int max = 12)
    {
        var results = new List<FeatureHit>();
        if (string.IsNullOrWhiteSpace(query)) return results;
        foreach (var e in entries ?? [])
        {
            if (filter != null && !filter(e)) continue;
            var text = TextScore(query, e);
            // A missing vector gives NaN, which AiNorm turns into 0.
            var c = cos != null && cos.TryGetValue(e.Key, out var v) ? v : float.NaN;
            var ai = AiNorm(c, "app.features");
            if (text < TextAccept && ai <= 0) continue; // không khớp chữ, cũng không khớp nghĩa
            var sc = Combine(text, ai);
            // Meaning-only hits lose 15% so they sort below equal text matches.
            if (text < TextAccept) sc *= 0.85;
            results.Add(new FeatureHit(e, text, c, sc));
        }

        if (results.Count == 0) return results;
        var top = results.Max(h => h.Score);
        return results
            .Where(h => !h.AiOnly || h.Score >= top - 0.35)
            .OrderByDescending(h => h.Score)
            .ThenBy(h => (int)h.Entry.Kind)
            .ThenBy(h => h.Entry.TitleVi.Length)
            .Take(Math.Max(1, max))
            .ToList();
    }

    /// <summary>Điểm phần mềm bên ngoài: điểm chữ theo tên (mô tả tính 0,85) gộp với điểm nghĩa của nguồn.</summary>
    public static double ExternalScore(string query, string name, string description, float cos, string source)
        => Combine(Math.Max(TextScore(query, name, null), 0.85 * TextScore(query, "", description)),
            AiNorm(cos, source));

    /// <summary>Phần mềm bên ngoài chỉ được nhận khi vượt ngưỡng riêng.</summary>
    public static bool ExternalAccept(double score) => score >= ExternalMin;

    /// <summary>Giữ chức năng khớp chữ; chức năng chỉ khớp nghĩa phải đạt ít nhất
    /// <paramref name="bestExternal"/>.</summary>
    public static List<FeatureHit> KeepBeside(List<FeatureHit> features, double bestExternal)
        => features.Where(h => !h.AiOnly || h.Score >= bestExternal).ToList();

    /// <summary>Sắp và lọc phần mềm bên ngoài theo ngưỡng riêng; max ≤ 0 → [].</summary>
    public static List<(T Item, double Score)> RankExternal<T>(string query, IEnumerable<T> items,
        Func<T, string> key, Func<T, string> name, Func<T, string> description,
        IReadOnlyDictionary<string, float>? cos, string source, int max)
    {
        var results = new List<(T, double)>();
        if (string.IsNullOrWhiteSpace(query) || items == null) return results;
        foreach (var it in items)
        {
            var c = cos != null && cos.TryGetValue(key(it) ?? "", out var v) ? v : float.NaN;
            var sc = ExternalScore(query, name(it), description(it), c, source);
            if (ExternalAccept(sc)) results.Add((it, sc));
        }
        // A negative max yields an empty list.
        return results.OrderByDescending(p => p.Item2).Take(Math.Max(0, max)).ToList();
    }
}
