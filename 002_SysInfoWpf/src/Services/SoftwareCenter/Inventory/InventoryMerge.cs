using System;
using System.Collections.Generic;

namespace SysInfoWpf.Services.SoftwareCenter.Inventory;

/// <summary>Dedup for the multi-hive inventory merge (pure; not Windows-only so unit tests run anywhere).</summary>
public static class InventoryMerge
{
    public static List<UninstallEntry> Dedup(IEnumerable<UninstallEntry> entries)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var list = new List<UninstallEntry>();
        foreach (var e in entries ?? Array.Empty<UninstallEntry>())
        {
            if (e == null) continue;
            var mk = e.KeyName + "\u0001" + e.DisplayName + "\u0001" + e.DisplayVersion;
            if (seen.Add(mk)) list.Add(e);
        }
        return list;
    }
}
