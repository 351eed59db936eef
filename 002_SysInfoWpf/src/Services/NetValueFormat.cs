using System.Net.NetworkInformation;

namespace SysInfoWpf.Services;

/// <summary>
/// Pure formatting helpers for the Network Monitor page, kept free of WMI, LHM
/// and DNS so they are unit-testable.
/// </summary>
public static class NetValueFormat
{
    /// <summary>Join a list for display, skipping blanks. Empty list -> "".</summary>
    public static string JoinList(IEnumerable<string>? values)
    {
        if (values == null) return "";
        var parts = new List<string>();
        foreach (var v in values)
        {
            // Null entries count as blank, so a list holding only nulls or spaces joins to "".
            string t = (v ?? "").Trim();
            if (t.Length > 0) parts.Add(t);
        }
        return string.Join(", ", parts);
    }

    /// <summary>Subnet masks come back as bare numbers; show them as prefixes.</summary>
    public static string FormatSubnets(IEnumerable<string>? values)
    {
        if (values == null) return "";
        var parts = new List<string>();
        foreach (var v in values)
        {
            string t = (v ?? "").Trim();
            if (t.Length == 0) continue;
            bool allDigits = true;
            foreach (char c in t) if (c < '0' || c > '9') { allDigits = false; break; }
            parts.Add(allDigits ? "/" + t : t);
        }
        return string.Join(", ", parts);
    }
}
