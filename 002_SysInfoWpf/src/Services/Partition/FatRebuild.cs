using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace SysInfoWpf.Services.Partition;

/// <summary>
/// Enumerate a FAT32 volume whose boot sector and FAT are gone. Directory
/// clusters survive independently of the boot sector and are recognised by
/// their leading "." and ".." entries, whose own cluster links give away the
/// geometry:
///
/// the cluster size is voted from pairs of directories adjacent in cluster
/// order, and the heap offset from each directory's position and its own
/// cluster number.
///
/// With no FAT to follow, every file is assumed contiguous: entries keep
/// their name, size and start offset and are tagged with
/// <see cref="RebuiltLabel"/>.
/// </summary>
public static class FatRebuild
{
    public const string RebuiltLabel = "Dựng lại FAT32 (mất boot / FAT) - giả định tệp liền khối";

    public sealed class Result
    {
        public long ClusterSize;
        public long HeapOffset;
        public int  DirsFound;
        public int  Votes;
        public int  LostDirs;
        public List<DeletedFile> Files = new();
        public string Note = "";
    }

    /// <summary>
    /// This checks for a "." entry (or ".." when two is set). Byte 11 must have the directory bit
    /// 0x10 set and the volume-label bit 0x08 clear.
    /// </summary>
    private static bool IsDot(byte[] b, int i, bool two)
    {
        if (b[i] != '.') return false;
        if (b[i + 1] != (two ? '.' : ' ')) return false;
        if (b[i + 2] != ' ' || b[i + 10] != ' ') return false;
        if ((b[i + 11] & 0x10) == 0) return false;   // must be a directory
        return (b[i + 11] & 8) == 0;
    }

    /// <summary>
    /// The cluster number is split into a high word at offset 20 and a low word at offset 26.
    /// </summary>
    private static long Clu(byte[] b, int i)
        => ((long)BitConverter.ToUInt16(b, i + 20) << 16) | BitConverter.ToUInt16(b, i + 26);

    public static Result Scan(IBlockDevice dev, long maxBytes,
                              System.Action<double>? progress, CancellationToken ct)
    {
        var res = new Result();
        const long Win = 8L << 20; // read window
        // A maxBytes of zero or less scans the whole device.
        long scanLen = System.Math.Min(dev.Length, maxBytes > 0 ? maxBytes : dev.Length);

        // ---- Pass 1: canaries -------------------------------------------------
        var dirs = new List<(long off, long clu)>();
        var win = new byte[Win];
        for (long at = 0; at < scanLen; at += Win)
        {
            ct.ThrowIfCancellationRequested();
            int want = (int)System.Math.Min(Win, scanLen - at);
            // The read length is rounded down to whole 512-byte sectors. A remainder under 512
            // ends the scan.
            want = want / 512 * 512;
            if (want <= 0) break;
            // An unreadable window is skipped without a progress update.
            try { dev.Read(at, win, want); } catch (System.Exception) { continue; }
            // Only sector starts are tested, and both the "." and ".." entries must fit within the
            // read.
            for (int i = 0; i + 64 <= want; i += 512)
            {
                if (!IsDot(win, i, false) || !IsDot(win, i + 32, true)) continue;
                long clu = Clu(win, i);
                // Values below 2 are not data clusters. Cluster 2 is the root that the walk starts
                // from, and a root has no dot entries.
                if (clu < 3) continue;
                dirs.Add((at + i, clu));
            }
            // Pass 1 accounts for 80% of the reported progress.
            progress?.Invoke(0.80 * (at + want) / scanLen);
        }
        res.DirsFound = dirs.Count;
        if (dirs.Count < 2) { res.Note = "không đủ thư mục để suy ra cỡ cluster"; return res; }

        // ---- Pass 2: regress the geometry -------------------------------------
        // For directories ADJACENT in cluster order, (diskGap)/(clusterGap) is
        // the cluster size whenever both were written without fragmentation
        // in between. Plausible power-of-two sizes get a vote each; a spurious
        // pair rarely lands on one.
        var sorted = dirs.OrderBy(d => d.clu).ToList();
        var votes = new Dictionary<long, int>();
        for (int i = 0; i + 1 < sorted.Count; i++)
        {
            // Example: directories at clusters 10 and 14 that lie 65,536 bytes apart give a
            // cluster size of 16384.
            long dc = sorted[i + 1].clu - sorted[i].clu, dd = sorted[i + 1].off - sorted[i].off;
            if (dc <= 0 || dd <= 0 || dd % dc != 0) continue;
            long c = dd / dc;
            // Only sizes from 512 bytes to 64 KiB get a vote.
            if (c < 512 || c > 64 * 1024) continue;
            if ((c & (c - 1)) != 0) continue;
            votes[c] = votes.TryGetValue(c, out int v) ? v + 1 : 1;
        }
        if (votes.Count == 0) { res.Note = "không suy ra được cỡ cluster"; return res; }
        res.ClusterSize = votes.OrderByDescending(x => x.Value).First().Key;

        // heap offset votes: heap = off - (clu - 2) * size
        var bestHeap = dirs.Select(d => d.off - (d.clu - 2) * res.ClusterSize)
                           .GroupBy(x => x).OrderByDescending(g => g.Count()).First();
        // Example: a directory at 1,064,960 bytes with cluster 10 and size 16384 gives a heap at
        // 933,888.
        res.HeapOffset = bestHeap.Key;
        res.Votes = bestHeap.Count();
        if (res.HeapOffset < 0) { res.Note = "vùng dữ liệu suy ra không hợp lệ"; return res; }

        long Offset(long clu) => res.HeapOffset + (clu - 2) * res.ClusterSize;

        // ---- Pass 3: walk the tree --------------------------------------------
        // Parent links are indexed from the canaries alone; a directory whose
        // parent is the root or not a surviving canary is also queued as a
        // possibly disconnected subtree, so a single destroyed ancestor does
        // not strand the data beneath it.
        var seen = new HashSet<long>();
        var q = new Queue<(long clu, string folder)>();
        // The root is assumed to begin at cluster 2.
        q.Enqueue((2, "\\"));
        int carveNum = 1;

        var found = new HashSet<long>(dirs.Select(d => d.clu));
        var parentOf = new Dictionary<long, long>();
        foreach (var d in dirs)
        {
            try
            {
                var tmp = new byte[512];
                dev.Read(d.off, tmp, 512);
                // The ".." entry at offset 32 links to the parent, and 0 there means the root.
                parentOf[d.clu] = Clu(tmp, 32);
            }
            catch (System.Exception) { }
        }
        var lost = new Queue<long>(dirs.Select(d => d.clu)
            .Where(c => !parentOf.TryGetValue(c, out long p) || p == 0 || p == 2 || !found.Contains(p))
            .Distinct().OrderBy(c => c));

        while ((q.Count > 0 || lost.Count > 0) && res.Files.Count < 1_000_000)
        {
            // Lost subtrees are started only after the normal tree queue is empty. Directories
            // reachable from the root are therefore marked seen first and keep their real path.
            if (q.Count == 0)
            {
                long c = lost.Dequeue();
                if (seen.Contains(c)) continue;
                q.Enqueue((c, "\\_LOST_DIR_" + c));
                res.LostDirs++;
            }
            ct.ThrowIfCancellationRequested();
            var (clu, folder) = q.Dequeue();
            // Each directory cluster is walked once, which also breaks link cycles.
            if (!seen.Add(clu)) continue;

            var names = new SortedDictionary<int, string>();
            bool endSeen = false;
            // A directory is read as up to 4096 consecutive clusters.
            for (long k = 0; k < 4096 && !endSeen; k++)
            {
                long off = Offset(clu + k);
                if (off < 0 || off + res.ClusterSize > dev.Length) break;
                var sec = new byte[res.ClusterSize];
                try { dev.Read(off, sec, sec.Length); }
                catch (System.Exception) { break; }

                // A following cluster that opens with its own "." entry is
                // another directory: the assumed contiguous run ends here.
                if (k > 0 && sec[0] == '.' && IsDot(sec, 0, false)) break;
                for (int o = 0; o + 32 <= sec.Length; o += 32)
                {
                    byte first = sec[o];
                    if (first == 0x00) { endSeen = true; break; }
                    // A deleted entry discards pending long-name fragments, and the entry itself
                    // is not listed.
                    if (first == 0xE5) { names.Clear(); continue; } // deleted entry
                    byte attr = sec[o + 11];
                    if (attr == 0x0F) // LFN
                    {
                        // The low 5 bits give the fragment's ordinal. SortedDictionary then joins
                        // the fragments from ordinal 1 upward.
                        int ord = first & 0x1F;
                        var part = new System.Text.StringBuilder();
                        // These are the byte offsets of the 13 UTF-16 characters in a long-name
                        // entry.
                        int[] pos = { 1, 3, 5, 7, 9, 14, 16, 18, 20, 22, 24, 28, 30 };
                        foreach (int cp in pos)
                        {
                            char ch = (char)BitConverter.ToUInt16(sec, o + cp);
                            // 0x0000 ends the name and 0xFFFF is padding.
                            if (ch == 0 || ch == 0xFFFF) break;
                            part.Append(ch);
                        }
                        names[ord] = part.ToString();
                        continue;
                    }
                    // Volume labels and dot entries are not files.
                    if ((attr & 0x08) != 0 || first == '.') { names.Clear(); continue; }
                    string sfn = System.Text.Encoding.ASCII.GetString(sec, o, 8).TrimEnd();
                    string sext = System.Text.Encoding.ASCII.GetString(sec, o + 8, 3).TrimEnd();
                    byte nt = sec[o + 12];
                    // NT byte bits 0x08 and 0x10 mark a lowercase base name and a lowercase
                    // extension.
                    if ((nt & 8) != 0) sfn = sfn.ToLowerInvariant();
                    if ((nt & 16) != 0) sext = sext.ToLowerInvariant();

                    // Long-name fragments gathered before the entry, joined in
                    // ordinal order, give its name; otherwise the 8.3 name.
                    string name = names.Count > 0
                        ? string.Concat(names.Values)
                        : (sext.Length > 0 ? sfn + "." + sext : sfn);
                    names.Clear();
                    // Names containing control characters are treated as garbage and skipped.
                    if (name.Length == 0 || name.Any(ch => ch < 0x20)) continue;

                    ushort hi = BitConverter.ToUInt16(sec, o + 20), lo = BitConverter.ToUInt16(sec, o + 26);
                    long cluster = ((long)hi << 16) | lo;
                    uint size = BitConverter.ToUInt32(sec, o + 28);

                    if ((attr & 0x10) != 0)
                    {
                        // Links below 3 are skipped, covering the 0 that points to the root and
                        // cluster 2 itself.
                        if (cluster >= 3) q.Enqueue((cluster, folder.TrimEnd('\\') + "\\" + name));
                        continue;
                    }
                    // An entry with no data cluster or zero size has nothing to recover.
                    if (cluster < 2 || size == 0) continue;

                    res.Files.Add(new DeletedFile
                    {
                        Record = 3_000_000 + carveNum++,
                        Name = name, FolderPath = folder, Size = size,
                        Deleted = false,
                        IsRawCarved = true, RawOffset = Offset(cluster),
                        Category = "Khác", Integrity = RebuiltLabel
                    });
                }
            }
        }
        progress?.Invoke(1.0);
        return res;
    }
}
