/*
 * Three stateless helpers for a network monitor. NetHistory turns live records into saveable
 * entries: it keeps only those inside a day window, drops entries with no IP, and caps the row
 * count, newest first. It also prunes loaded history by the same window. NetNotes picks a note for
 * an IP, preferring an exact-IP note and otherwise the narrowest covering range found through
 * NetMonitorLogic. NetBlockSync compares a saved block list with firewall names, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SysInfoWpf.Services;

/// <summary>网络监控 —— 历史保存/裁剪。</summary>
public static class NetHistory
{
    /// <summary>历史保留天数（最近时间落在窗口内即保留）。</summary>
    public const int KeepDays = 30;

    /// <summary>把记录转成要保存的历史条目（<paramref name="records"/> 可为 null——良性空处理）。</summary>
    public static List<NetHistoryEntry> ToSave(IEnumerable<NetRecord>? records, DateTime now,
                                               int keepDays = KeepDays, int maxRows = 5000)
        => (records ?? Enumerable.Empty<NetRecord>())
            .Where(r => r.Last >= now.AddDays(-keepDays) && !string.IsNullOrEmpty(r.Ip))
            .OrderByDescending(r => r.Last).Take(maxRows)
            .Select(r => new NetHistoryEntry
            {
                Program = r.Program, ExePath = r.ExePath, Ip = r.Ip, Port = r.Port, Count = r.Count,
                Domain = r.Domain, First = r.First, Last = r.Last,
                Desc = IsTransient(r.Desc) ? "" : r.Desc, Inbound = r.Inbound,
            }).ToList();

    /// <summary>加载历史后裁剪：丢弃 null 条目和最近时间超出保留天数的条目（<paramref name="saved"/> 为 null 时返回空列表）。</summary>
    public static List<NetHistoryEntry> Prune(IEnumerable<NetHistoryEntry>? saved, DateTime now, int keepDays = KeepDays)
        => (saved ?? Enumerable.Empty<NetHistoryEntry>())
            .Where(h => h != null && h.Last >= now.AddDays(-keepDays))
            .ToList();

    /// <summary>空备注和以"..."结尾的过渡态备注（如"解析中..."）不固化，等真正解析后再保存。</summary>
    private static bool IsTransient(string d) => string.IsNullOrEmpty(d) || d.EndsWith("...", StringComparison.Ordinal);
}

/// <summary>网络监控 —— IP 备注匹配（精确 IP 优先，否则取覆盖该 IP 的段中最精确的那个）。</summary>
public static class NetNotes
{
    /// <summary>
    /// Range holds the dictionary key of the matching range note, and stays null when the exact-IP
    /// note matched.
    /// </summary>
    public sealed class Hit { public string Text = ""; public string? Range; }

    /// <summary>返回匹配的备注；无匹配返回 null。
    ///   <para>单 IP 优先；其次从段备注里挑**最小段**（10.0.0.0/8 与 10.16.16.0/24 同时覆盖 10.16.16.1 时
    ///   → 返回 /24 那条）。段大小相同时取先遍历到的那条。</para></summary>
    public static Hit? Find(string ip, IDictionary<string, string>? ipNotes, IDictionary<string, string>? rangeNotes)
    {
        // A null or empty IP returns null before either dictionary is consulted.
        if (string.IsNullOrEmpty(ip)) return null;

        // A whitespace-only exact note is ignored, so the lookup falls through to range notes.
        if (ipNotes != null && ipNotes.TryGetValue(ip, out var exact) && !string.IsNullOrWhiteSpace(exact))
            return new Hit { Text = exact };

        if (rangeNotes == null) return null;

        Hit? best = null;
        // Starting at long.MaxValue lets any covering range beat it, and the strict comparison
        // keeps the earlier entry on a size tie.
        long bestSize = long.MaxValue;
        foreach (var kv in rangeNotes)
        {
            // Unparseable keys and blank note texts are skipped rather than aborting the search.
            var t = NetMonitorLogic.ParseTarget(kv.Key);
            if (t == null || string.IsNullOrWhiteSpace(kv.Value)) continue;
            if (!NetMonitorLogic.Covers(t.Key, ip)) continue;
            long size = NetMonitorLogic.AddressCount(t);     // 段越窄 size 越小；取最小
            if (size < bestSize) { bestSize = size; best = new Hit { Text = kv.Value, Range = kv.Key }; }
        }
        return best;
    }

    /// <summary>「备注该 IP」对话框的默认段（/16）：10.16.16.1 → "10.16.*"。
    ///   <para>返回 null 表示该 IP 不是 IPv4（应只给单独 IP 备注）——良性空处理。</para></summary>
    public static string? DefaultRange(string ip)
    {
        var p = (ip ?? "").Split('.');
        return p.Length == 4 ? p[0] + "." + p[1] + ".*" : null;
    }
}

/// <summary>WFP 屏蔽名册 ⇄ Windows 防火墙规则对比。</summary>
public static class NetBlockSync
{
    /// <summary>名册和当前防火墙各自多出来的部分（忽略大小写）。</summary>
    public static (List<string> InSavedOnly, List<string> InFirewallOnly) Diff(
        IEnumerable<string>? saved, IEnumerable<string>? firewall)
    {
        // Building sets collapses duplicates that differ only in case, and null inputs behave as
        // empty.
        var s = new HashSet<string>(saved ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        var f = new HashSet<string>(firewall ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        // Both results are sorted case-insensitively, so their order does not depend on the input
        // order.
        return (s.Where(k => !f.Contains(k)).OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList(),
                f.Where(k => !s.Contains(k)).OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList());
    }
}
