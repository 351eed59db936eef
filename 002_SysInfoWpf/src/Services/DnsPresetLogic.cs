using System.Net.NetworkInformation;
using System.Linq;

namespace SysInfoWpf.Services;

/// <summary>
/// Logic thuan cho ban dham DNS (<see cref="NetManagerWindow"/>): xac dinh
/// ban dham <c>DnsPresets</c>, doi chieu ket qua,
/// gom ket qua theo NIC. Khong nhieu win32; tach khoi ban dham WPF.
/// </summary>
public static class DnsPresetLogic
{
    /// <summary>
    /// The presets offered: name, IPv4 primary (the key ActivePreset returns and Ipv6For takes) and
    /// IPv4 secondary. DHCP (key "dhcp") is the reset, not a preset.
    /// </summary>
    public static readonly (string Name, string Primary, string Secondary)[] Presets =
    {
        ("Cloudflare", "1.1.1.1", "1.0.0.1"),
        ("Google", "8.8.8.8", "8.8.4.4"),
        ("AdGuard", "94.140.14.14", "94.140.15.15"),
    };

    /// <summary>
    /// Ket qua gom ban dham danh Win.
    /// </summary>
    public enum DnsOutcome
    {
        /// <summary>
        /// Ca NIC cua DNS deu triu clear.
        /// </summary>
        Success = 0,

        /// <summary>
        /// Dung mot phan (vi du triu1 oo)
        /// </summary>
        Partial = 1,

        /// <summary>
        /// Ca NIC deu loi.
        /// </summary>
        Failed = 2,
    }

    /// <summary>
    /// Manh manh da biet xac land 1.1.1.1/8.8.8.8/94.140.14.14 khi da set (neu
    /// "static"), "dhcp" khi NIC ghep tu dong, "" neu khong ra (custom khac)
    /// de UI mu Active chang ban dham nao. Danh tren o he.
    /// </summary>
    public static string ActivePreset(string staticServers, string firstDns)
    {
        // Null or blank static servers mean the adapter takes DNS from DHCP.
        string servers = (staticServers ?? "").Trim();
        if (servers.Length == 0)
        {
            return "dhcp";
        }

        // Only the first listed server decides the preset; entries may be split by comma, space or
        // semicolon.
        string first = servers.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries)[0];
        // Either address of a pair maps to the pair's primary. The returned keys are the same ones
        // Ipv6For accepts.
        if (first == "1.1.1.1" || first == "1.0.0.1")
        {
            return "1.1.1.1";
        }
        if (first == "8.8.8.8" || first == "8.8.4.4")
        {
            return "8.8.8.8";
        }
        if (first == "94.140.14.14" || first == "94.140.15.15")
        {
            return "94.140.14.14";
        }
        // An empty result means a custom server list, so no preset shows as active.
        return "";
    }

    /// <summary>
    /// Tach danh sach o env/danh... thanh tung danh sach (giaoo).
    /// </summary>
    private static string[] SplitServers(string? s)
    {
        // Null gives an empty array, so callers never need a null check.
        return (s ?? "")
            .Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// Danh bang bang chang nhau hung.
    /// </summary>
    private static bool SameIp(string a, string b)
    {
        // Parsing first makes differently written forms of the same IPv6 address compare equal.
        // Strings that are not IP addresses fall back to a case-insensitive comparison.
        if (System.Net.IPAddress.TryParse(a, out var ipa) && System.Net.IPAddress.TryParse(b, out var ipb))
        {
            return ipa.Equals(ipb);
        }
        return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Doi xuyen nameServer::Ban (trong, duoc bo ;) xac danh ban dham triu phu
    /// preset:tak dat set.Xac danh P cap rieng hoac ,ab hoac duoc set.
    /// </summary>
    public static (bool Primary, bool Secondary) CheckServers(string? nameServer, string? primary, string? secondary)
    {
        string[] cur = SplitServers(nameServer);
        // A blank primary means a clear request. Both flags pass only when no servers remain.
        if (string.IsNullOrWhiteSpace(primary))
        {
            // Ban clear: PASS khi server hien tai deu ly.
            return (cur.Length == 0, cur.Length == 0);
        }

        bool p = cur.Length > 0 && SameIp(cur[0], primary);
        // A blank secondary always passes. Otherwise it must be the second entry, and order
        // matters.
        bool s = string.IsNullOrWhiteSpace(secondary) || (cur.Length > 1 && SameIp(cur[1], secondary));
        return (p, s);
    }

    /// <summary>
    /// Gom triu nhau triu1 oo IPv4; Xac in oo danh NIC.
    /// V6 chi set khi V4 <see cref="DnsOutcome.Success"/>; V6 thuc eo hoch
    /// <see cref="DnsOutcome.Partial"/>. Danh duoi triu1 oo toan s
    /// filter flapping onnecting/oo co nghia flapping la.
    /// </summary>
    public static DnsOutcome NicOutcome(bool v4Primary, bool v4Secondary, bool v6Primary, bool v6Secondary)
    {
        // A wrong IPv4 primary fails the NIC whatever the IPv6 results are.
        if (!v4Primary)
        {
            return DnsOutcome.Failed;
        }
        // Success needs all three remaining flags. Any single miss gives Partial.
        return (v4Secondary && v6Primary && v6Secondary) ? DnsOutcome.Success : DnsOutcome.Partial;
    }

    /// <summary>
    /// Gom oo cua cac NIC va t.ban ab flush. Danh Oo Oo NIC +
    /// api flushOk.
    /// </summary>
    public static DnsOutcome Combine(IReadOnlyCollection<DnsOutcome> nics, bool flushOk)
    {
        // Null, empty or all-failed input gives Failed.
        if (nics == null || nics.Count == 0 || nics.All(o => o == DnsOutcome.Failed))
        {
            return DnsOutcome.Failed;
        }
        // Mixed results, including some failed NICs, or a failed flush drop the outcome to
        // Partial.
        if (!(nics.All(o => o == DnsOutcome.Success) && flushOk))
        {
            return DnsOutcome.Partial;
        }
        return DnsOutcome.Success;
    }

    /// <summary>
    /// Danh toan NIC o (API, VirtualBox, ZeroTier, Tailscale, Hamachi, debug HOST/ca, loopback)
    /// khoi ban dip<c>DnsPresets</c>  NetAdapterFilter.IsVirtualOrFilter hem ban ban he.
    /// </summary>
    public static bool IsVirtualAdapter(string name, string description)
    {
        // The shared filter runs first, and the markers catch anything it lets through.
        if (NetAdapterFilter.IsVirtualOrFilter(name, description, false, default(NetworkInterfaceType?)))
        {
            return true;
        }
        // The text is lowercased invariantly, so every marker below must be lowercase.
        string n = (name + " " + description).ToLowerInvariant();
        // Danh oo oo (VMware, VirtualBox, Hyper-V/vEthernet, TAP/WireGuard/DueIP, ZeroTier/Tailscale/Hamachi, Npcap/loopback).
        foreach (string marker in VirtualMarkers)
        {
            if (n.Contains(marker))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Markers match as plain substrings anywhere in the name or description. "virtual" alone
    /// matches widely. The "*" in "local area connection*" is a literal character, not a wildcard.
    /// </summary>
    private static readonly string[] VirtualMarkers =
    {
        "vmware", "virtualbox", "hyper-v", "vethernet", "virtual", "tap-windows",
        "tap adapter", "wintun", "wireguard", "openvpn", "zerotier", "tailscale",
        "hamachi", "npcap", "loopback", "bluetooth", "wi-fi direct", "teredo", "isatap",
        // Lc filter/debug/l host adapter (WAN Miniport WFP Native/802.3 filter, QoS IPv6, Kernel Debug).
        "lightweight filter", "wfp native", "wfp 802.3", "filter-0000", "qos packet scheduler",
        "kernel debug", "local area connection*",
    };

    /// <summary>
    /// Danh IPv6 DNS eo duoi duoi triu1 kham ban dham IPv6 triu so preset.
    /// <paramref name="ipv4Primary"/> da eo triu1 oo (v6 IPv4 viet o le 0.0.0.0/dhcp).
    /// </summary>
    public static (string? PrimaryV6, string? SecondaryV6) Ipv6For(string? ipv4Primary)
    {
        // Keys are the values ActivePreset returns. "dhcp", "" and unknown input give (null,
        // null), meaning no IPv6 servers to set.
        switch ((ipv4Primary ?? "").Trim())
        {
            case "1.1.1.1":
                return ("2606:4700:4700::1111", "2606:4700:4700::1001");
            case "8.8.8.8":
                return ("2001:4860:4860::8888", "2001:4860:4860::8844");
            case "94.140.14.14":
                return ("2a10:50c0::ad1:ff", "2a10:50c0::ad2:ff");
            default:
                return (null, null);
        }
    }
}
