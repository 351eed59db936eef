using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SysInfoWpf.Services;

/// <summary>
/// SPD timing helpers for the RAM page: short timing names, matching a WMI memory stick to its
/// SPD module (part number first, then position), and a one-line timing summary.
/// </summary>
public static class SpdTimings
{
    // Order of the summary: the primary timings first.
    private static readonly string[] Order = { "tAA", "tRCD", "tRP", "tRAS", "tRC", "tRFC", "tWR" };

    /// <summary>"tAA (min)" / "Timing tRCD" → "tAA" / "tRCD": the first word that starts with "t".</summary>
    public static string ShortName(string? sensorName)
    {
        var n = (sensorName ?? "").Trim();
        foreach (var w in n.Split(new[] { ' ', '(', ')', '-', '_' }, StringSplitOptions.RemoveEmptyEntries))
            if (w.Length > 1 && w[0] == 't' && char.IsUpper(w[1])) return w;
        return n;
    }

    /// <summary>
    /// The module whose part number matches pn (case and spaces ignored); else the module at
    /// position ordinal (1-based, in SPD index order); else null.
    /// </summary>
    public static SpdModule? Match(IReadOnlyList<SpdModule> mods, string? pn, int ordinal)
    {
        if (mods is null || mods.Count == 0) return null;
        string key = Norm(pn);
        if (key.Length > 0)
        {
            var hit = mods.Where(m => Norm(m.PartNumber) == key || Norm(m.Name).Contains(key)).OrderBy(m => m.Index).ToList();
            if (hit.Count == 1) return hit[0];
            if (hit.Count > 1 && ordinal >= 1 && ordinal <= hit.Count) return hit[ordinal - 1];
            if (hit.Count > 0) return hit[0];
        }
        var sorted = mods.OrderBy(m => m.Index).ToList();
        return ordinal >= 1 && ordinal <= sorted.Count ? sorted[ordinal - 1] : null;
    }

    /// <summary>Known timings in ns joined as "tAA 13.75 ns · tRCD 13.75 ns ..."; "" when the module has none.</summary>
    public static string Summary(SpdModule? m)
    {
        if (m is null || m.Ns.Count == 0) return "";
        var inv = CultureInfo.InvariantCulture;
        var keys = Order.Where(m.Ns.ContainsKey).Concat(m.Ns.Keys.Where(k => !Order.Contains(k, StringComparer.OrdinalIgnoreCase)).OrderBy(k => k, StringComparer.Ordinal));
        return string.Join(" · ", keys.Select(k => k + " " + m.Ns[k].ToString("0.##", inv) + " ns"));
    }

    private static string Norm(string? s) => new string((s ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
}
