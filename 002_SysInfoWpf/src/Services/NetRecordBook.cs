/*
 * Tracks connections across repeated scans as records keyed by lowercased program, IP and port.
 * Merge applies each snapshot. Unseen keys become new open records, appended in arrival order.
 * Existing records get their count, domain and direction refreshed. Records missing from the
 * snapshot are marked closed. The oldest closed records are then trimmed above a row limit. The
 * Known set marks a program's first appearance as new, except while learning. Restore appends
 * saved history as closed records. Trust clears the new-program flag. Whenever a shown field
 * changes, Dirty is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SysInfoWpf.Services
{
    public sealed class NetRecord
    {
        public string Key = "";
        public string Program = "", ExePath = "", Ip = "", Domain = "", Desc = "";
        public int Port;
        public int Count;
        public DateTime First, Last;
        public bool Open, NewProgram, Inbound;
        /// <summary>
        /// Starts true so a freshly created or restored record counts as needing a draw; Merge and
        /// Trust set it again whenever a shown field changes.
        /// </summary>
        public bool Dirty = true; // dòng cần vẽ lại
    }

    /// <summary>Một mục trong ảnh chụp kết nối của lần quét.</summary>
    public sealed class NetSnapItem
    {
        /// <summary>
        /// Computed on every access from the current fields, so it always matches the key MakeKey
        /// gives the corresponding record.
        /// </summary>
        public string Key => NetRecordBook.MakeKey(Program, Ip, Port);
        public int Port, Count;
        public bool Inbound;
        public string Program = "", ExePath = "", Ip = "", Domain = "";
    }

    /// <summary>Lớp map → record, giới hạn <see cref="MaxRows"/> dòng, không đụng UI / mạng (test thuần được).</summary>
    public sealed class NetRecordBook
    {
        public const int MaxRows = 5000;

        public readonly HashSet<string> Known;
        public readonly List<NetRecord> Records = new List<NetRecord>();
        public static string MakeKey(string program, string ip, int port)
            => (program ?? "").ToLowerInvariant() + "|" + ip + "|" + port;
        /// <summary>
        /// Mirrors Records one-to-one; every add or remove below touches both so key lookups and
        /// list order stay in step.
        /// </summary>
        private readonly Dictionary<string, NetRecord> _map = new Dictionary<string, NetRecord>(StringComparer.Ordinal);
        public NetRecordBook(IEnumerable<string> knownPrograms)
        {
            // Case-insensitive, so "Chrome" and "chrome" count as one known program.
            Known = new HashSet<string>(knownPrograms ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        }

        public sealed class MergeResult
        {
            public List<NetRecord> Added = new List<NetRecord>(), NewPrograms = new List<NetRecord>(), Removed = new List<NetRecord>();
            public bool KnownChanged;
        }

        /// <summary>Áp ảnh chụp mới vào bảng. <paramref name="learning"/> = đang học: ghi nhận chương trình nhưng không bật cờ "mới".</summary>
        public MergeResult Merge(IEnumerable<NetSnapItem> snap, DateTime now, bool learning, int maxRows = MaxRows)
        {
            var res = new MergeResult();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var it in snap ?? Enumerable.Empty<NetSnapItem>())
            {
                var key = it.Key;
                // A key repeated within one snapshot is applied only once, from its first item.
                if (!seen.Add(key)) continue;
                if (!_map.TryGetValue(key, out var r))
                {
                    r = new NetRecord
                    {
                        Key = key, Program = it.Program, ExePath = it.ExePath ?? "",
                        Ip = it.Ip, Port = it.Port, Count = it.Count, Domain = it.Domain ?? "",
                        First = now, Last = now, Open = true, Inbound = it.Inbound
                    };
                    _map[key] = r;
                    Records.Add(r);
                    res.Added.Add(r);
                    // Names that are blank or start with "(" never enter Known; Known.Add returns
                    // false for an already known name, so only a program's first appearance is
                    // reported.
                    if (!string.IsNullOrWhiteSpace(it.Program) && !it.Program.StartsWith("(", StringComparison.Ordinal) && Known.Add(it.Program))
                    {
                        res.KnownChanged = true;
                        if (!learning) { r.NewProgram = true; res.NewPrograms.Add(r); }
                    }
                }
                else
                {
                    if (!r.Open) { r.Open = true; r.Dirty = true; }
                    if (r.Count != it.Count) { r.Count = it.Count; r.Dirty = true; }
                    // Last moves every scan without setting Dirty, so a change to Last alone asks
                    // for no redraw.
                    r.Last = now;
                    if (string.IsNullOrEmpty(r.Domain) && !string.IsNullOrEmpty(it.Domain)) { r.Domain = it.Domain; r.Dirty = true; }
                    if (string.IsNullOrEmpty(r.ExePath) && !string.IsNullOrEmpty(it.ExePath)) r.ExePath = it.ExePath;
                    if (it.Inbound && !r.Inbound) { r.Inbound = true; r.Dirty = true; }
                }
            }
            foreach (var r in Records)
            {
                // Runs only after the whole snapshot is read, because it needs the complete seen
                // set.
                if (r.Open && !seen.Contains(r.Key)) { r.Open = false; r.Dirty = true; }
            }
            // Quá ngưỡng thì bỏ dòng ĐÓNG cũ nhất (dòng đang MỞ luôn giữ).
            int over = Records.Count - maxRows;
            // Records is in insertion order, so this removes the earliest-added closed rows;
            // ToList copies them first because Records is modified in the loop. Open rows are
            // never removed: with maxRows 5000, 5003 records and one closed, only that one goes
            // and 5002 remain.
            if (over > 0)
                foreach (var r in Records.Where(x => !x.Open).Take(over).ToList())
                {
                    Records.Remove(r);
                    _map.Remove(r.Key);
                    res.Removed.Add(r);
                }
            return res;
        }

        /// <summary>Tin chương trình: ghi vào danh sách đã biết và bỏ nhãn mới.</summary>
        public void Trust(string program)
        {
            Known.Add(program ?? "");
            foreach (var r in Records)
                if (string.Equals(r.Program, program, StringComparison.OrdinalIgnoreCase) && r.NewProgram)
                { r.NewProgram = false; r.Dirty = true; }
        }

        public int OpenCount => Records.Count(r => r.Open);

        /// <summary>Nạp lại các dòng lịch sử (đã đóng), bỏ dòng thiếu IP hoặc trùng khoá.</summary>
        public List<NetRecord> Restore(IEnumerable<NetHistoryEntry> past)
        {
            var added = new List<NetRecord>();
            // Sorted by First so older history is appended earlier within this call, and Merge's
            // trimming reaches it first.
            foreach (var e in (past ?? Enumerable.Empty<NetHistoryEntry>()).OrderBy(x => x.First))
            {
                var r = new NetRecord
                {
                    Program = e.Program ?? "", ExePath = e.ExePath ?? "", Ip = e.Ip ?? "",
                    Port = e.Port, Count = e.Count, Domain = e.Domain ?? "",
                    First = e.First, Last = e.Last, Desc = e.Desc ?? "", Open = false, Inbound = e.Inbound
                };
                r.Key = MakeKey(r.Program, r.Ip, r.Port);
                // The key is rebuilt rather than read from the entry; a key already present, from
                // earlier records or earlier in this list, is skipped, so the first one wins.
                if (r.Ip.Length == 0 || _map.ContainsKey(r.Key)) continue;
                _map[r.Key] = r;
                Records.Add(r);
                added.Add(r);
            }
            return added;
        }
    }
}
