using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace SysInfoWpf.Services;

/// <summary>Pure parse + assemble for the netstat replacement:
/// GetExtendedTcpTable buffer bytes → raw rows → pid-resolved TCP connections, and the raw
/// set → scan-detector feed → visible rows → DNS-keyed snapshot rows. NO p/invoke, NO DNS,
/// NO process enumeration — the monitor wires those delegates in, so every branch here is
/// testable against synthetic tables</summary>
public static class NetTableParser
{
    public const int TcpRowV4 = 24, TcpRowV6 = 56;
    public const int TcpListen = 2, TcpSynRcvd = 4, TcpEstablished = 5;

    /// <summary>
    /// The port sits big-endian in the first two bytes of its u32 field. For example, bytes 0x01
    /// 0xBB give 443.
    /// </summary>
    private static int Port(ReadOnlySpan<byte> b, int o) => (b[o] << 8) | b[o + 1];
    private static int I32(ReadOnlySpan<byte> b, int o) => BinaryPrimitives.ReadInt32LittleEndian(b.Slice(o, 4));
    private static uint U32(ReadOnlySpan<byte> b, int o) => BinaryPrimitives.ReadUInt32LittleEndian(b.Slice(o, 4));
    private static string V4(ReadOnlySpan<byte> b, int o) => new IPAddress(b.Slice(o, 4)).ToString();
    private static string V6(ReadOnlySpan<byte> b, int o, uint scope)
        => new IPAddress(b.Slice(o, 16).ToArray(), scope).ToString();

    private static int Rows(ReadOnlySpan<byte> b, int rowSize)
    {
        if (b.Length < 4) return 0;
        long count = U32(b, 0);
        // The header count is trusted only as far as whole rows fit. If the header says 10 but the
        // buffer is 4 + 3·24 bytes, v4 parses 3 rows.
        return (int)Math.Max(0L, Math.Min(count, (b.Length - 4) / rowSize));
    }

    /// <summary>Split the buffer into rows WITHOUT resolving anything (host-testable)</summary>
    public static List<RawRow> ParseTcp(byte[] buf, bool v6)
    {
        var rows = new List<RawRow>();
        var s = new ReadOnlySpan<byte>(buf ?? Array.Empty<byte>());
        int rowSize = v6 ? TcpRowV6 : TcpRowV4;
        int n = Rows(s, rowSize), off = 4;
        for (int i = 0; i < n; i++, off += rowSize)
        {
            // v4 MIB_TCPROW_OWNER_PID: state, localAddr, localPort(u32 be), remoteAddr, remotePort(u32 be), owningPid
            // v6 MIB_TCP6ROW_OWNER_PID: localAddr(16)+scope(u32)+port(u32), remote… then state and pid
            if (!v6)
                rows.Add(new RawRow
                {
                    State = I32(s, off), LocalIp = V4(s, off + 4), LocalPort = Port(s, off + 8),
                    RemoteIp = V4(s, off + 12), RemotePort = Port(s, off + 16), Pid = I32(s, off + 20),
                });
            else
                rows.Add(new RawRow
                {
                    V6 = true, LocalIp = V6(s, off, U32(s, off + 16)), LocalPort = Port(s, off + 20),
                    RemoteIp = V6(s, off + TcpRowV4, U32(s, off + TcpRowV4 + 16)), RemotePort = Port(s, off + TcpRowV4 + 20),
                    State = I32(s, off + 48), Pid = I32(s, off + 52),
                });
        }
        return rows;
    }

    /// <summary>Parsed rows → resolved connections, as the shared model's List&lt;NetConnection&gt;</summary>
    public static List<NetConnection> BuildTcp(IEnumerable<RawRow> rows, int self,
        Func<int, (string name, string exe, string program)> resolve)
    {
        var conns = new List<NetConnection>();
        var srcOfListen = new HashSet<int>();
        foreach (var r in rows ?? Enumerable.Empty<RawRow>())
        {
            // LISTEN rows become no connection. Only their ports are kept, and inbound marking
            // runs after the loop so a listener listed after its session still counts.
            if (r.State == TcpListen) { srcOfListen.Add(r.LocalPort); continue; }
            // pid 0 is the System Idle Process — owner-less sockets are not user channels.
            if (r.Pid == self || r.Pid == 0 || NetMonitorLogic.IsNoiseIp(r.RemoteIp)) continue;
            // A throwing or null resolver never aborts the build; that row just gets fallback
            // names.
            var (pname, exe, program) = Resolve(resolve, r.Pid);
            conns.Add(new NetConnection
            {
                Pid = r.Pid, ProcessName = pname, ExePath = exe, Program = program,
                RemoteIp = r.RemoteIp, RemotePort = r.RemotePort, LocalIp = r.LocalIp, LocalPort = r.LocalPort,
                V6 = r.V6, State = NetMonitorLogic.TcpStateName(r.State),
            });
        }
        // a row whose local port a LISTEN socket owns is an INBOUND session (the peer reached
        // us); every other row is an outbound connection
        foreach (var c in conns)
            c.Inbound = srcOfListen.Contains(c.LocalPort);
        return conns;
    }

    /// <summary>The raw-row set → (remoteIp, remotePort, localPort, syn) probe feed: rows whose
    /// LOCAL port a TCP LISTEN socket owns (nc/rdp/ssh…) are the inbound sessions a scanner's
    /// connect eventually produces. Pure, so NetScanDetector's probe branch runs on synthetic
    /// tables like the BuildTcp tests — no p/invoke, no process enumeration</summary>
    public static List<(string ip, int rport, int lport, bool syn)> InboundProbes(IEnumerable<RawRow> rows)
    {
        var all = rows?.ToList() ?? new List<RawRow>();
        // The listener set is built over the whole materialised list first, so row order does not
        // matter.
        var listen = new HashSet<int>(all.Where(r => r.State == TcpListen).Select(r => r.LocalPort));
        return all.Where(r => r.State != TcpListen && listen.Contains(r.LocalPort))
                  .Select(r => (r.RemoteIp, r.RemotePort, r.LocalPort, syn: r.State == TcpSynRcvd))
                  .ToList();
    }

    private static (string, string, string) Resolve(Func<int, (string, string, string)> resolve, int pid)
    {
        (string name, string exe, string program) info = default;
        // Any exception from the resolver falls back to defaults.
        try { if (resolve != null) info = resolve(pid); } catch { info = default; }
        var unknown = LanguageManager.IsEnglish ? "(unknown)" : "(không rõ)";
        // With no name, the row shows "(pid N)". With no program, it shows a localised unknown
        // label.
        return (string.IsNullOrEmpty(info.name) ? "(pid " + pid + ")" : info.name,
                info.exe ?? "",
                string.IsNullOrEmpty(info.program) ? unknown : info.program);
    }

    /// <summary>Raw TCP → feed the scan detector (syn = SYN-RECEIVED) → keep ESTABLISHED +
    /// recently-flagged inbound hosts. Probes come from <see cref="InboundProbes"/>; when none
    /// are given, the inbound rows themselves feed the detector.</summary>
    public static List<NetConnection> Visible(IEnumerable<NetConnection> tcp,
        IEnumerable<(string ip, int rport, int lport, bool syn)> probes, NetScanDetector scan, DateTime now)
    {
        var list = tcp?.Where(c => c != null).ToList() ?? new List<NetConnection>();
        var syn = NetMonitorLogic.TcpStateName(TcpSynRcvd);
        // The detector is fed before filtering, so a host flagged by this tick's probes is already
        // kept in this tick's result.
        scan?.Observe(probes ?? list.Where(c => c.Inbound).Select(c => (c.RemoteIp, c.RemotePort, c.LocalPort, c.State == syn)), now);
        // Non-established rows survive only if they are inbound from a flagged host.
        return list.Where(c => c.State == "Established" || (c.Inbound && scan != null && scan.IsFlagged(c.RemoteIp))).ToList();
    }

    /// <summary>Visible rows + resolved domains → persistent-record upserts</summary>
    public static List<NetSnapItem> Items(IEnumerable<NetConnection> conns, IDictionary<string, string> dns)
        => (conns ?? Enumerable.Empty<NetConnection>()).GroupBy(c => NetRecordBook.MakeKey(c.Program, c.RemoteIp, RecordPort(c))).Select(g =>
        {
            var first = g.First();
            return new NetSnapItem { Program = first.Program, ExePath = first.ExePath, Ip = first.RemoteIp,
                                     Domain = dns != null && dns.TryGetValue(first.RemoteIp ?? "", out var d) ? d : "",
                                     Count = g.Count(), Inbound = first.Inbound, Port = RecordPort(first) };
        }).ToList();

    /// <summary>The record-key port: outbound = remote port, inbound = the specific local listener</summary>
    internal static int RecordPort(NetConnection c) => c.Inbound ? c.LocalPort : c.RemotePort;

    /// <summary>Raw row before pid resolution (see <see cref="ParseTcp"/>)</summary>
    public struct RawRow
    {
        public int State;
        public string LocalIp, RemoteIp;
        public int LocalPort, RemotePort, Pid;
        public bool V6;
    }
}
