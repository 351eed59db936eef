using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace SysInfoWpf.Services;

/// <summary>
/// Stored in panel_cache.json by System.Text.Json under these property names, so renaming a
/// property drops that field from existing files.
/// </summary>
public sealed class PanelCacheEntry
{
    public string Fingerprint { get; set; } = "";     // SHA-256 từ EDID (hoặc từ "NOEDID|" + CompositeId)
    public string CompositeId { get; set; } = "";
    public bool Found { get; set; }                   // true khi server trả thông số; false = chưa tra được (kho chờ)
    public bool Verified { get; set; }                // server đánh dấu thông số đã xác minh
    public int? Nits { get; set; }
    public int? RefreshHz { get; set; }
    public string PanelType { get; set; } = "";
    public string Contrast { get; set; } = "";
    public string Gamut { get; set; } = "";
    public string SourceUrl { get; set; } = "";
    public string Note { get; set; } = "";
    public DateTime FetchedUtc { get; set; }
    public DateTime ExpiresUtc { get; set; }
    // Etag cấp entry do server trả về.
    public string Etag { get; set; } = "";

    // ---- KHO CHỜ: model server chưa tra được, kèm hồ sơ đã gửi và gợi ý server trả lại. ----
    public string FieldsJson { get; set; } = "";  // hồ sơ ẩn danh máy đã gửi
    public string Hint { get; set; } = "";        // gợi ý server trả về (nội dung KHÔNG tin cậy)
    public DateTime CheckedUtc { get; set; }      // lần gần nhất server đối chiếu danh sách chờ
    public bool IsUnknown => !Found;
    /// <summary>
    /// Shallow copy. Every member is a string or a value type, so changing the copy does not alter
    /// the cached entry.
    /// </summary>
    public PanelCacheEntry MemberwiseCloneEntry() => (PanelCacheEntry)MemberwiseClone();
}

public static class HwDbReportKinds
{
    public const string GpuSpecs = "gpu_specs";

    /// <summary>
    /// Unlisted kinds map to a dataset of the same name.
    /// </summary>
    public static string DatasetOf(string kind) => kind switch
    {
        "panel" => "panel",
        "disk" => "disk",
        "rampart" => "rampart",
        "cpu" => "cpu",
        "cpufield" => "cpu", // hồ sơ CPU chưa tra được: cùng kho dataset
        "gpu" => GpuSpecs,
        "ram" => "jep106",
        "pnp" => "pnp",
        _ => kind,
    };
}

public static class PnpIdDb
{
    /// <summary>
    /// Built without a lock, so concurrent first reads may each build a map. Each map is complete
    /// before it is published.
    /// </summary>
    private static volatile Dictionary<string, string>? _map;
    private static string? _source;

    /// <summary>
    /// The next access rebuilds from the verified cache file.
    /// </summary>
    public static void Reload() => _map = null;

    public static string Source
    {
        get { _ = Map; return _source ?? ""; }
    }

    public static int Count => Map.Count;

    private static Dictionary<string, string> Map
    {
        get
        {
            // Read once into a local so a Reload between the check and the return cannot yield
            // null.
            var cached = _map;
            if (cached != null) return cached;
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var source = "";
            try
            {
                var data = HwDbCache.TryReadVerified("pnp", out var ver);
                if (data != null)
                {
                    var (headers, rows) = HwDbCache.ParseTsvGz(data);
                    var iCode = Array.IndexOf(headers, "Code");
                    var iName = Array.IndexOf(headers, "Company");
                    if (iCode >= 0 && iName >= 0)
                    {
                        foreach (var r in rows)
                        {
                            if (r.Length <= Math.Max(iCode, iName)) continue;
                            // Codes must be exactly three characters. A later duplicate code
                            // overwrites the earlier one.
                            if (r[iCode].Length != 3 || r[iName].Trim().Length == 0) continue;
                            dict[r[iCode]] = r[iName].Trim();
                        }
                        source = "UEFI PNP ID Registry - máy chủ EVVOVO (bộ PNP v" + ver.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";
                    }
                }
            }
            catch (Exception) { dict.Clear(); }
            _source = source;
            _map = dict;
            return dict;
        }
    }

    public static string? Lookup(string? code)
    {
        // Matching ignores case, for example "abc" finds "ABC".
        if (string.IsNullOrEmpty(code) || code.Length != 3) return null;
        return Map.TryGetValue(code, out var v) ? v : null;
    }
}
