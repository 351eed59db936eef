using System.IO.Compression;

namespace SysInfoWpf.Services;

/// <summary>
/// Index model dataset cho Guess Color: đọc tsv.gz đã kiểm chứng từ cache,
/// tra theo model đã chuẩn hóa.
/// </summary>
public static class GuessDb
{
    /// <summary>Tên các dataset.</summary>
    public const string Disk = "disk";
    public const string RamPart = "rampart";

    /// Key chuẩn hóa: chỉ giữ chữ in hoa và chữ số, tối đa 80 ký tự.
    public static string NormKey(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new System.Text.StringBuilder(s.Length);
        var u = s.ToUpperInvariant();
        for (int i = 0; i < u.Length; i++)
        {
            char c = u[i];
            if ((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')) sb.Append(c);
        }
        return sb.Length > 80 ? sb.ToString(0, 80) : sb.ToString();
    }

    /// <summary>Cache các dataset đã load, theo tên dataset.</summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string,
        Dictionary<string, Dictionary<string, string>>> Sets = new();

    /// <summary>
    /// The next Find reloads the dataset from the verified cache.
    /// </summary>
    public static void Reload(string dataset) => Sets.TryRemove(dataset ?? "", out _);

    /// <summary>Số row của tsv.gz nếu có cột "Key"; 0 khi gzip hỏng hoặc thiếu cột.</summary>
    public static int Validate(byte[] gz)
    {
        try
        {
            var (hdr, rows) = HwDbCache.ParseTsvGz(gz);
            // A parse exception is reported the same way as a missing column: 0 rows.
            return Array.IndexOf(hdr, "Key") >= 0 ? rows.Count : 0;
        }
        catch (Exception) { return 0; }
    }

    public static IReadOnlyDictionary<string, string>? Find(string dataset, string? model)
    {
        string key = NormKey(model);
        // Keys shorter than 6 characters are never stored by Load, so they are rejected without
        // touching the cache.
        if (key.Length < 6) return null;
        // A failed Load caches an empty set until Reload is called.
        var set = Sets.GetOrAdd(dataset, Load);
        return set.TryGetValue(key, out var row) ? row : null;
    }

    /// <summary>Giá trị cell hoặc "" khi thiếu column / NULL.</summary>
    public static string Get(IReadOnlyDictionary<string, string>? row, string col)
        => row != null && row.TryGetValue(col, out var v) ? (v ?? "") : "";

    private static Dictionary<string, Dictionary<string, string>> Load(string dataset)
    {
        var set = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        try
        {
            // Verified cache only.
            var gz = HwDbCache.TryReadVerified(dataset, out _);
            if (gz == null) return set;
            var (hdr, rows) = HwDbCache.ParseTsvGz(gz);
            int kIdx = Array.IndexOf(hdr, "Key");
            if (kIdx < 0) return set;
            foreach (var row in rows)
            {
                if (kIdx >= row.Length) continue;
                var key = NormKey(row[kIdx]);
                // Uses the same minimum length as Find.
                if (key.Length < 6) continue;
                var dict = new Dictionary<string, string>(StringComparer.Ordinal);
                // Short rows get only the columns they have. Every cell is trimmed.
                for (int c = 0; c < hdr.Length && c < row.Length; c++)
                    dict[hdr[c]] = (row[c] ?? "").Trim();
                // With duplicate keys, the last row wins.
                set[key] = dict;
            }
        }
        catch (Exception ex)
        {
            Diag.Silent("GuessDb.Catch", ex);
        }
        return set;
    }

    /// <summary>Link kiểm tra của row: chỉ mở Url scheme https; còn lại dùng
    /// SpecSearch.Url với fallbackQuery.</summary>
    public static string CheckUrl(IReadOnlyDictionary<string, string>? row, string fallbackQuery)
    {
        // The dataset URL is used only when it is absolute https. Anything else falls back to a
        // search link.
        if (Uri.TryCreate(Get(row, "Url"), UriKind.Absolute, out var u)
            && u.Scheme == Uri.UriSchemeHttps) return u.AbsoluteUri;
        return SpecSearch.Url(fallbackQuery, true) ?? "https://www.google.com/search?q=";
    }
}
