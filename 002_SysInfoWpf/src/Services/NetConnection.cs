using System.Collections.Generic;

namespace SysInfoWpf.Services
{
    /// <summary>One TCP connection (local IP:port + remote IP:port + owning process), for "Active connections".</summary>
    public sealed class NetConnection
    {
        public int Pid;
        public string ProcessName = "", Program = "", ExePath = "";
        public string RemoteIp = "";
        public int RemotePort;
        public string LocalIp = "";
        public int LocalPort;
        public bool Inbound;        // true = incoming connection
        public bool V6;             // true = TCP/IPv6 connection
        public string State = "";
        // Bytes transferred over this connection's lifetime. -1 = not tracked or the OS hasn't exported this data.
        public long BytesIn = -1, BytesOut = -1;
        // Number of TCP segments, =-1 when the system doesn't provide them.
        public long SegsIn = -1, SegsOut = -1;
    }

    /// <summary>
    /// One row in "Active connections": 1 <b>app + IP</b> group = connections with the same <see cref="ProcessName"/>
    /// and <see cref="RemoteIp"/>; a group of 1 connection looks like a normal row.
    /// Key = lower-case name + "|" + IP.
    /// </summary>
    public sealed class NetConnGroup
    {
        public string Key => (ProcessName ?? "").ToLowerInvariant() + "|" + RemoteIp;
        public int Pid;                                  // representative process
        public bool System;                              // group of system processes
        public string ProcessName = "", ExePath = "";
        public string RemoteIp = "";
        /// <summary>All remote ports used in the group (sorted).</summary>
        public SortedSet<int> Ports = new SortedSet<int>();
        /// <summary>
        /// Ports holds each port once, so Count can exceed Ports.Count when several connections
        /// share a port.
        /// </summary>
        public int Count;                                // number of TCP connections in this row
        public bool V6;                                  // true = TCP/IPv6 group
        public string Host = "";                         // reverse DNS of RemoteIp ("" = unresolved)
    }

    /// <summary>
    /// One blocked entry in "Active connections": an exact IP or a <c>/24</c> network (<see cref="IsRange"/>).
    /// <see cref="Start"/>..<see cref="End"/> = address range: 1 IP (start=end) or 1 /24 network.
    /// </summary>
    public sealed class NetBlockTarget
    {
        public string Key = "";          // row name
        public bool IsRange;             // false = exact IP; true = /24 network
        public bool V6;
        /// <summary>
        /// A /24 network covers 256 consecutive addresses.
        /// </summary>
        public uint Start, End;          // 1 IP (start=end) or 1 /24 network
    }
}
