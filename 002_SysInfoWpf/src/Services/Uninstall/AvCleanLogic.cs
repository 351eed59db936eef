namespace SysInfoWpf.Services.Uninstall;

/// <summary>Pure rules of the antivirus clean-removal flow (no OS calls, testable).</summary>
internal static class AvCleanLogic
{
    /// <summary>True when an installed app is an antivirus product: its name matches a product that
    /// Security Center lists (one name holds the other), or a vendor removal tool's match term is
    /// found in its name or publisher.</summary>
    public static bool IsAv(string? name, string? publisher, IEnumerable<string> wscProducts, IEnumerable<AvTool> tools)
    {
        var n = (name ?? "").Trim();
        if (n.Length == 0) return false;
        var pub = (publisher ?? "").Trim();
        foreach (var p in wscProducts)
        {
            var d = (p ?? "").Trim();
            if (d.Length == 0) continue;
            if (n.Contains(d, StringComparison.OrdinalIgnoreCase) || d.Contains(n, StringComparison.OrdinalIgnoreCase)) return true;
        }
        foreach (var t in tools)
            foreach (var m in t.Match)
                if (m.Length > 0 && (n.Contains(m, StringComparison.OrdinalIgnoreCase) || pub.Contains(m, StringComparison.OrdinalIgnoreCase)))
                    return true;
        return false;
    }
}
