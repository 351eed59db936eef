using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace SysInfoWpf.Services;

/// <summary>
/// Port-scan detector for the network monitor: fed every tick with the inbound rows (remote ip,
/// remote port, local port, SYN-RECEIVED), it flags a remote host that reaches many different
/// local ports, or leaves many half-open connections, within <see cref="Window"/>. A flag is kept
/// for <see cref="Hold"/> after the host's last probe. Loopback and LAN peers (private IPv4,
/// link-local / ULA and the on-link IPv6 prefixes in <see cref="OnLink"/>) are never flagged.
/// Pure logic: time comes from the caller.
/// </summary>
public sealed class NetScanDetector
{
    /// <summary>Distinct local ports from one host within the window that count as a scan.</summary>
    public const int PortThreshold = 8;
    /// <summary>Distinct half-open (SYN-RECEIVED) connections from one host within the window that count as a scan.</summary>
    public const int SynThreshold = 20;
    public static readonly TimeSpan Window = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan Hold = TimeSpan.FromMinutes(10);
    /// <summary>At most this many hosts are tracked; the least recently seen are dropped first.</summary>
    public const int MaxHosts = 4096;

    /// <summary>On-link IPv6 prefixes of this machine's adapters (LAN peers outside fe80/ULA).</summary>
    public IEnumerable<(IPAddress Ip, int Prefix)>? OnLink { get; set; }

    /// <summary>A flagged host and what it did.</summary>
    public sealed class Alert
    {
        public string Ip = "";
        public int Ports;
        public int HalfOpen;
        public DateTime First, Last;

        public string Reason(bool en)
        {
            var secs = Math.Max(1, (int)Math.Round((Last - First).TotalSeconds));
            return en
                ? $"{Ip} probed {Ports} ports of this PC in {secs} s" + (HalfOpen > 0 ? $" ({HalfOpen} half-open connections)" : "") + " — a port scan or attack."
                : $"{Ip} dò {Ports} cổng của máy này trong {secs} giây" + (HalfOpen > 0 ? $" ({HalfOpen} kết nối dở dang)" : "") + " — dấu hiệu quét cổng / tấn công.";
        }
    }

    private sealed class Track
    {
        public readonly Dictionary<int, DateTime> Ports = new();
        public readonly Dictionary<(int, int), DateTime> Syn = new();
        public DateTime First, Last;
        public Alert? Flag;
    }

    private readonly Dictionary<string, Track> _hosts = new(StringComparer.OrdinalIgnoreCase);
    private DateTime _now = DateTime.MinValue;

    /// <summary>Feeds one tick's inbound rows.</summary>
    public void Observe(IEnumerable<(string ip, int rport, int lport, bool syn)>? probes, DateTime now)
    {
        _now = now;
        foreach (var (rawIp, rport, lport, syn) in probes ?? Enumerable.Empty<(string, int, int, bool)>())
        {
            var ip = NetMonitorLogic.Unmap((rawIp ?? "").Trim());
            if (!Watched(ip)) continue;
            if (!_hosts.TryGetValue(ip, out var t)) { t = new Track { First = now }; _hosts[ip] = t; }
            t.Last = now;
            if (lport > 0) t.Ports[lport] = now;
            if (syn) t.Syn[(rport, lport)] = now;
        }
        var from = now - Window;
        foreach (var (ip, t) in _hosts)
        {
            foreach (var k in t.Ports.Where(kv => kv.Value < from).Select(kv => kv.Key).ToList()) t.Ports.Remove(k);
            foreach (var k in t.Syn.Where(kv => kv.Value < from).Select(kv => kv.Key).ToList()) t.Syn.Remove(k);
            if (t.Ports.Count >= PortThreshold || t.Syn.Count >= SynThreshold)
            {
                t.Flag ??= new Alert { Ip = ip, First = t.Ports.Values.Concat(t.Syn.Values).DefaultIfEmpty(now).Min() };
                t.Flag.Ports = Math.Max(t.Flag.Ports, t.Ports.Count);
                t.Flag.HalfOpen = Math.Max(t.Flag.HalfOpen, t.Syn.Count);
                t.Flag.Last = t.Last;
            }
        }
        // Forget quiet hosts: unflagged ones once nothing is left in the window, flagged ones after the hold.
        foreach (var ip in _hosts.Where(kv => kv.Value.Flag == null
                                                  ? kv.Value.Ports.Count == 0 && kv.Value.Syn.Count == 0
                                                  : kv.Value.Last + Hold < now)
                                 .Select(kv => kv.Key).ToList())
            _hosts.Remove(ip);
        if (_hosts.Count > MaxHosts)
            foreach (var ip in _hosts.Where(kv => kv.Value.Flag == null).OrderBy(kv => kv.Value.Last)
                                     .Take(_hosts.Count - MaxHosts).Select(kv => kv.Key).ToList())
                _hosts.Remove(ip);
    }

    private bool Watched(string ip)
    {
        if (!IPAddress.TryParse(ip, out var a) || IPAddress.IsLoopback(a)) return false;
        return !NetMonitorLogic.IsLanIp(ip) && !NetMonitorLogic.InOnLinkV6(ip, OnLink!);
    }

    /// <summary>The alert for a host still inside its hold time; null when it is not flagged.</summary>
    public Alert? Find(string? ip)
    {
        var key = NetMonitorLogic.Unmap((ip ?? "").Trim());
        return key.Length > 0 && _hosts.TryGetValue(key, out var t) && t.Flag != null && t.Last + Hold >= _now ? t.Flag : null;
    }

    public bool IsFlagged(string? ip) => Find(ip) != null;
}
