/*
 * Holds one saved connection-history row: the program and remote endpoint, how many connections it
 * had, when it was first and last seen, its resolved domain, description and direction.
 */
using System;

namespace SysInfoWpf.Services
{
    /// <summary>
    /// Một dòng lịch sử kết nối đã lưu.
    /// </summary>
    public sealed class NetHistoryEntry
    {
        public string Program { get; set; } = "";
        public string ExePath { get; set; } = "";
        public string Ip { get; set; } = "";
        public int Port { get; set; }
        public int Count { get; set; }
        public DateTime First { get; set; }
        public DateTime Last { get; set; }
        public string Domain { get; set; } = "";
        public string Desc { get; set; } = "";
        public bool Inbound { get; set; }
    }
}
