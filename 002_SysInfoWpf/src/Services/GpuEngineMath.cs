using System;
using System.Collections.Generic;

namespace SysInfoWpf.Services;

/// <summary>Pure merge/math helpers for GPU Engine utilization and LUID matching.</summary>
public static class GpuEngineMath
{
    /// <summary>
    /// A LUID of 0 means no adapter filter.
    /// </summary>
    public static double BusiestEngine(IEnumerable<(string instance, double util)> samples) =>
        BusiestEngine(samples, luid: 0);

    /// <summary>
    /// Filters to one adapter LUID when provided, then sums per luid_*_phys_* across
    /// remaining engine types and returns the busiest merged group. LUID values are never
    /// summed directly. Returns 0–100.
    /// </summary>
    public static double BusiestEngine(IEnumerable<(string instance, double util)> samples, long luid)
    {
        var list = new List<(string instance, double util)>(samples);
        if (luid != 0)
        {
            var filtered = list.FindAll(x => TryParseLuid(x.instance, out var parsed) && parsed == luid);
            // When nothing matches the LUID, this falls back to all samples instead of returning
            // 0.
            if (filtered.Count > 0) list = filtered;
        }

        // Entries are keyed by the text from "luid_" onward, so names that differ only before it
        // are summed. For example, "pid_4_luid_0x0_0x1A_phys_0_eng_0_engtype_3D" at 20 and
        // "pid_9_luid_0x0_0x1A_phys_0_eng_0_engtype_3D" at 30 give 50. Names without "luid_" form
        // their own group.
        var groups = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var (instance, util) in list)
        {
            int idx = instance.IndexOf("luid_", StringComparison.OrdinalIgnoreCase);
            string key = idx >= 0 ? instance[idx..] : instance;
            groups.TryGetValue(key, out var prev);
            groups[key] = prev + util;
        }

        double best = 0;
        foreach (var kv in groups)
            if (kv.Value > best) best = kv.Value;
        // Summed shares can exceed 100, so the result is clamped to 0–100. An empty input yields
        // 0.
        return Math.Max(0, Math.Min(100, best));
    }

    /// <summary>
    /// Task Manager-aligned GPU Engine utilization for the current adapter.
    /// With <paramref name="strictLuid"/> set, uses only entries whose LUID matches and
    /// returns 0 when none match (no fallback to all adapters); otherwise behaves like
    /// <see cref="BusiestEngine(IEnumerable{ValueTuple{string, double}}, long)"/>.
    /// </summary>
    public static double TaskManagerUtil(IEnumerable<(string instance, double util)> samples, long luid, bool strictLuid)
    {
        if (!strictLuid || luid == 0)
            return BusiestEngine(samples, luid);

        var matching = new List<(string instance, double util)>();
        foreach (var sample in samples)
            if (TryParseLuid(sample.instance, out var l) && l == luid)
                matching.Add(sample);

        // Only matching entries are passed on, with LUID 0 so they are not filtered again.
        return matching.Count != 0 ? BusiestEngine(matching, 0) : 0;
    }

    public static bool HasLuid(IEnumerable<string> instances, long luid)
    {
        foreach (var inst in instances)
            if (TryParseLuid(inst, out var l) && l == luid)
                return true;
        return false;
    }

    public static bool TryParseLuid(string instance, out long luid)
    {
        luid = 0;
        if (string.IsNullOrEmpty(instance)) return false;
        // Expects "luid_0x<high>_0x<low>". For example, "luid_0x1_0x2" gives (1 << 32) | 2 =
        // 4294967298.
        int i = instance.IndexOf("luid_0x", StringComparison.OrdinalIgnoreCase);
        if (i < 0) return false;
        i += "luid_0x".Length;
        int j = instance.IndexOf("_0x", i, StringComparison.OrdinalIgnoreCase);
        if (j < 0) return false;
        // The low part ends at the next underscore, or at the end of the string.
        int k = instance.IndexOf('_', j + 3);
        if (k < 0) k = instance.Length;
        if (!uint.TryParse(instance.AsSpan(i, j - i), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out uint high)) return false;
        if (!uint.TryParse(instance.AsSpan(j + 3, k - (j + 3)), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out uint low)) return false;
        // The low part is a uint, so OR-ing it in never sign-extends into the high half.
        luid = ((long)high << 32) | low;
        return true;
    }
}
