using System;
using System.Collections.Generic;

namespace SysInfoWpf.Services;

/// <summary>
/// Official CPU spec database (Intel ARK / AMD product specs), read offline from the verified
/// "cpu" dataset in HwDbCache (TSV: Vendor, Name, Key and one column per spec). Looked up by the
/// model code CpuSpecsDb.TryNormalize derives from a CPU name.
/// </summary>
public static class CpuOfficialDb
{
    private static volatile Dictionary<string, CpuOfficialSpec>? _index;
    private static string? _error;
    private static int _count;
    private static readonly object Lock = new();

    /// <summary>Rows in the loaded dataset; 0 when none is loaded.</summary>
    public static int Count { get { Load(); return _count; } }

    /// <summary>Why the dataset could not be loaded; null when it loaded.</summary>
    public static string? LoadError { get { Load(); return _error; } }

    /// <summary>The next access reloads from the verified cache file.</summary>
    public static void Reload() { lock (Lock) _index = null; }

    /// <summary>The spec entry for a CPU name, or null when the model is not in the dataset.</summary>
    public static CpuOfficialSpec? Find(string? cpuName)
    {
        if (string.IsNullOrWhiteSpace(cpuName)) return null;
        var idx = Load();
        if (idx.Count == 0) return null;
        if (CpuSpecsDb.TryNormalize(cpuName, out CpuVendor v, out string model) && idx.TryGetValue(IndexKey(v, model), out var hit))
            return hit;
        return idx.TryGetValue("N:" + NormName(cpuName), out var byName) ? byName : null;
    }

    private static string IndexKey(CpuVendor v, string model) => (v == CpuVendor.Amd ? "A:" : "I:") + model.ToUpperInvariant();

    private static string NormName(string s)
        => System.Text.RegularExpressions.Regex.Replace(System.Text.RegularExpressions.Regex.Replace(s, @"\((?:R|TM)\)|®|™|\bCPU\b|@.*$", " ", System.Text.RegularExpressions.RegexOptions.IgnoreCase), @"\s+", " ").Trim().ToUpperInvariant();

    private static Dictionary<string, CpuOfficialSpec> Load()
    {
        var cached = _index;
        if (cached != null) return cached;
        lock (Lock)
        {
            if (_index != null) return _index;
            var d = new Dictionary<string, CpuOfficialSpec>(StringComparer.OrdinalIgnoreCase);
            string? err = null; int count = 0;
            try
            {
                byte[]? dat = HwDbCache.TryReadVerified("cpu", out _);
                if (dat == null) err = "chưa có bộ dữ liệu CPU đã xác thực trên máy";
                else
                {
                    var (cols, rows) = HwDbCache.ParseTsvGz(dat);
                    foreach (var r in rows)
                    {
                        var f = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        for (int i = 0; i < cols.Length && i < r.Length; i++) f[cols[i]] = r[i];
                        var spec = new CpuOfficialSpec(f);
                        count++;
                        var vendor = spec.IsAmd ? CpuVendor.Amd : CpuVendor.Intel;
                        if (spec.Key.Length > 0) d[IndexKey(vendor, spec.Key)] = spec;
                        if (spec.Name.Length > 0) d.TryAdd("N:" + NormName(spec.Name), spec);
                    }
                }
            }
            catch (Exception ex) { err = Diag.Reason(ex); Diag.Silent("CpuOfficialDb.Load", ex); d.Clear(); count = 0; }
            _error = err; _count = count; _index = d;
            return d;
        }
    }
}
