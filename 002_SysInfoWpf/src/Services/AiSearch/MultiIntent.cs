using System;
using System.Collections.Generic;
using System.Linq;

namespace SysInfoWpf.Services.AiSearch;

/// <summary>Tách một câu hỏi nhiều ý thành các mệnh đề, chấm từng phần rồi gộp kết quả.</summary>
public static class MultiIntent
{
    /// <summary>Ký tự phân tách (Record Separator).</summary>
    public const char Sep = '\u001E';

    private static readonly char[] Punct = [',', ';', '/', '+', '&', '|', '\n'];

    /// <summary>Từ nối song ngữ, so sánh nguyên từ sau khi chuẩn hoá.</summary>
    private static readonly HashSet<string> Joins = new(StringComparer.Ordinal)
    {
        "va", "hoac", "and", "or", "plus"
    };

    /// <summary>Động từ mở đầu một ý mới; chỉ tách khi mỗi phần có ít nhất hai từ.</summary>
    private static readonly HashSet<string> Verbs = new(StringComparer.Ordinal)
    {
        "xem", "nghe", "soan", "choi", "chinh", "hoc", "goi", "nhan", "quay", "chup", "doc",
        "nen", "luot", "duyet", "dich", "hop", "diet", "quet",
        "watch", "listen", "edit", "play", "write", "read", "browse", "call", "record",
        "draw", "compress", "scan", "translate", "stream", "chat"
    };

    /// <summary>Chẻ thành mệnh đề: dấu phẩy/chấm phẩy/gạch chéo/+/&amp;/|/xuống dòng luôn tách; từ nối
    /// tách hai nửa; sau đó tách theo động từ. Dưới hai mệnh đề → [].</summary>
    public static List<string> Clauses(string query)
    {
        var parts = new List<string>();
        // These characters split anywhere in the text, including inside a word.
        foreach (var line in (query ?? "").Split(Punct, StringSplitOptions.RemoveEmptyEntries))
        {
            var cur = new List<string>();
            foreach (var w in line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // A join word ends the current clause and is itself dropped. Consecutive joins add
                // no empty clause, because Flush skips an empty list.
                if (Joins.Contains(ToolsSearchCore.Normalize(w))) Flush(parts, cur);
                else cur.Add(w);
            }
            Flush(parts, cur);
        }
        // Tách tiếp ở ranh giới động từ.
        parts = parts.SelectMany(SplitVerbs).ToList();
        // Bỏ mệnh đề không đáng hỏi và mệnh đề trùng.
        parts = parts.Where(s => SemanticRank.WorthAsking(s)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // A single clause returns empty, so callers search only the whole question.
        return parts.Count >= 2 ? parts : [];
    }

    private static void Flush(List<string> parts, List<string> cur)
    {
        if (cur.Count > 0) parts.Add(string.Join(" ", cur));
        cur.Clear();
    }

    /// <summary>Cắt trước mỗi động từ (trừ từ đầu); phần nào dưới hai từ thì giữ nguyên cả mệnh đề.</summary>
    private static IEnumerable<string> SplitVerbs(string clause)
    {
        var w = clause.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var cut = new List<int> { 0 };
        for (int i = 1; i < w.Length; i++)
            if (Verbs.Contains(ToolsSearchCore.Normalize(w[i]))) cut.Add(i);
        if (cut.Count < 2) return new[] { clause };
        var outp = new List<string>();
        for (int k = 0; k < cut.Count; k++)
        {
            int a = cut[k], b = k + 1 < cut.Count ? cut[k + 1] : w.Length;
            // Example: "xem phim nghe nhac" gives "xem phim" and "nghe nhac". In "xem nghe nhac",
            // "xem" would stand alone, so the clause stays whole.
            if (b - a < 2) return new[] { clause };
            outp.Add(string.Join(" ", w, a, b - a));
        }
        return outp;
    }

    /// <summary>Câu gốc rồi các mệnh đề của nó, không trùng.</summary>
    public static List<string> Queries(string query)
    {
        var q = (query ?? "").Trim();
        var list = new List<string>();
        if (q.Length == 0) return list;
        // The original question always comes first.
        list.Add(q);
        foreach (var c in Clauses(q))
            if (!list.Contains(c, StringComparer.OrdinalIgnoreCase)) list.Add(c);
        return list;
    }

    /// <summary>Gộp kết quả nhiều truy vấn: xen kẽ theo hạng, bỏ trùng, giữ điểm cao nhất mỗi khoá.</summary>
    public static AiResult? Merge(IReadOnlyList<AiResult> parts, int max = 12)
    {
        var ok = (parts ?? []).Where(p => p != null).ToList();
        if (ok.Count == 0) return null;
        // A single result is returned unchanged, without applying max.
        if (ok.Count == 1) return ok[0];
        var scores = new Dictionary<string, float>(StringComparer.Ordinal);
        foreach (var p in ok)
            foreach (var kv in p.Scores)
                if (!scores.TryGetValue(kv.Key, out var v) || kv.Value > v) scores[kv.Key] = kv.Value;
        var hits = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var hm = ok.Max(p => p.Hits.Count);
        // Hits are taken round-robin, rank i of every part before rank i + 1, so each clause's top
        // hit lands near the top. Example: [A, B] and [C, A] give A, C, B.
        for (int i = 0; i < hm && hits.Count < max; i++)
            foreach (var p in ok)
                if (i < p.Hits.Count && seen.Add(p.Hits[i]) && hits.Count < max) hits.Add(p.Hits[i]);
        return new AiResult(hits, scores);
    }
}
