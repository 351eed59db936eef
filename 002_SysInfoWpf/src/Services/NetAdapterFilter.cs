/*
 * Classifies network adapters by type, status and case-insensitive keyword matches on the name or
 * description. IsPhysicalUp is the strict test for adapters to show. IsVirtualOrFilter flags
 * filter, virtual and tunnel entries. The last two methods pull a NIC id out of a slash-separated
 * identifier and check it against an allow list.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services;

public static class NetAdapterFilter
{
    /// <summary>
    /// Matched as substrings, so a broad word like "Virtual" or "TAP-" rejects any adapter whose
    /// name or description contains it.
    /// </summary>
    static readonly string[] VirtualWords =
    {
        "QoS Packet Scheduler", "WFP ", "LightWeight Filter", "Filter Driver", "WAN Miniport",
        "Hyper-V", "vEthernet", "Virtual", "Loopback", "Pseudo-Interface", "Bluetooth",
        "Personal Area Network", "Wi-Fi Direct", "WiFi Direct", "Kernel Debug", "Teredo",
        "ISATAP", "6to4", "IP-HTTPS", "TAP-Windows", "TAP-", "Wintun", "WireGuard", "OpenVPN", "Tailscale", "ZeroTier",
        "VMware", "VirtualBox", "Npcap", "AnyConnect", "Fortinet", "PANGP", "Container", "Docker", "WSL", "KM-TEST",
        "RAS Async", "Microsoft ISATAP", "Network Monitor"
    };

    static readonly string[] FilterWords =
    {
        "Filter Driver", "Native WiFi Filter", "Virtual WiFi Filter", "LightWeight Filter", "QoS Packet Scheduler",
        "WFP ", "-WFP", "Npcap", "WinPcap", "Network Monitor", "WAN Miniport", "Kernel Debug", "Teredo", "6to4", "IP-HTTPS",
        "isatap", "Pseudo-Interface", "Loopback", "RAS Async", "Wi-Fi Direct", "WiFi Direct", "KM-TEST",
        "Hyper-V", "vEthernet", "Virtual", "VMware", "VirtualBox", "TAP-Windows", "TAP Adapter",
        "Wintun", "WireGuard", "OpenVPN", "ZeroTier", "Tailscale", "Hamachi", "Container", "Docker", "WSL"
    };

    /// <summary>
    /// Names or descriptions ending in a dash and four digits, such as "Adapter-0001", are treated
    /// as filter instances.
    /// </summary>
    static readonly Regex FilterInstanceSuffix = new Regex(@"-\d{4}$", RegexOptions.CultureInvariant);

    public static bool IsPhysicalUp(string? name, string? description, NetworkInterfaceType type, OperationalStatus status)
    {
        if (status != OperationalStatus.Up) return false;
        // Only these four interface types are rejected here; everything else goes on to the name
        // checks.
        if (type == NetworkInterfaceType.Unknown ||
            type == NetworkInterfaceType.Ppp ||
            type == NetworkInterfaceType.Loopback ||
            type == NetworkInterfaceType.Tunnel) return false;

        name = (name ?? "").Trim();
        description = (description ?? "").Trim();
        if (name.Length == 0 && description.Length == 0) return false;
        // Names starting with "Local Area Connection*" are always excluded.
        if (name.StartsWith("Local Area Connection*", StringComparison.OrdinalIgnoreCase)) return false;

        foreach (var kw in VirtualWords)
            if (name.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0 ||
                description.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0) return false;

        return true;
    }

    public static bool IsVirtualOrFilter(string? name, string? description, bool isUp = false, NetworkInterfaceType? type = default)
    {
        // When type is null, neither comparison matches, so the check is skipped.
        if (type == NetworkInterfaceType.Loopback || type == NetworkInterfaceType.Tunnel) return true;

        name = (name ?? "").Trim();
        description = (description ?? "").Trim();
        // An adapter with neither a name nor a description counts as virtual.
        if (name.Length == 0 && description.Length == 0) return true;

        if (name.StartsWith("Local Area Connection*", StringComparison.OrdinalIgnoreCase)) return true;
        if (FilterInstanceSuffix.IsMatch(name)) return true;
        if (FilterInstanceSuffix.IsMatch(description)) return true;

        foreach (var kw in FilterWords)
            if (name.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0 ||
                description.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0) return true;

        // Unlike IsPhysicalUp, a Bluetooth or PAN adapter counts as virtual only when it is not
        // up, so a connected one stays listed.
        bool bletooth = name.IndexOf("Bluetooth", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        description.IndexOf("Bluetooth", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        description.IndexOf("Personal Area Network", StringComparison.OrdinalIgnoreCase) >= 0;
        return bletooth && !isUp;
    }

    public static string NicIdFromLhmIdentifier(string? identifier)
    {
        if (string.IsNullOrEmpty(identifier)) return "";

        // "/sensors/nic/abc%20def/0" yields "abc def": text after "/nic/" up to the next slash,
        // unescaped and trimmed.
        int i = identifier.IndexOf("/nic/", StringComparison.OrdinalIgnoreCase);
        if (i < 0) return "";

        var rest = identifier.Substring(i + "/nic/".Length);
        int j = rest.IndexOf('/');
        if (j >= 0) rest = rest.Substring(0, j);

        // If unescaping throws, "" is returned, which Allows treats as no match.
        try { rest = Uri.UnescapeDataString(rest); }
        catch (Exception) { return ""; }

        return rest.Trim();
    }

    public static bool Allows(string? lhmIdentifier, ICollection<string>? allowedIds)
    {
        // A null or empty allow list permits nothing, not everything.
        if (allowedIds is null || allowedIds.Count == 0) return false;
        var nicId = NicIdFromLhmIdentifier(lhmIdentifier);
        // Contains uses the collection's own comparer, so case sensitivity depends on what the
        // caller passes.
        return nicId.Length > 0 && allowedIds.Contains(nicId);
    }
}
