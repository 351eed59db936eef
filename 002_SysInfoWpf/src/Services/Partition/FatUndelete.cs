/*
 * Finds deleted files, and optionally live ones, on a FAT32 or exFAT volume by reading it only
 * through IBlockDevice.Read. Scan checks the boot sector and hands off to ScanFat32 or ScanExFat.
 * Each of those walks the directory tree depth-first with an explicit stack and a visited set.
 * Deleted entries become DeletedFile records that point at their first cluster and are assumed to
 * be contiguous. The FAT, or the exFAT allocation bitmap, is used to estimate how much of that
 * range has been reused. Live files get exact byte runs built from the cluster chain by Chain.
 * Both scans stop at max results and check the cancellation token once per directory.
 */
using System.IO;
using System.Text;

namespace SysInfoWpf.Services.Partition;

/// <summary>
/// Cứu tệp đã xóa trên FAT32 / exFAT.
///
/// Khác NTFS (đọc MFT), ở FAT/exFAT khi xóa, hệ thống KHÔNG hủy nội dung — chỉ:
///   FAT32 : đặt byte đầu tên mục thư mục thành 0xE5; các mục cụm trong bảng FAT trở về 0.
///   exFAT : bỏ bit "In use" của mục file/stream; bit cụm trong bitmap cấp phát được xóa.
/// Do đó: kích thước và cụm đầu còn nguyên — miễn là chưa bị ghi đè.
///
/// Chỉ đọc; có báo tiến độ và hủy. Tùy chọn includeLive thêm cả tệp đang tồn tại.
/// </summary>
public static class FatUndelete
{
    /// <summary>
    /// Shown as the folder of any file found directly in the root, whose path is the empty string.
    /// </summary>
    private const string RootText = "\\Thư mục gốc (Root)";
    /// <summary>
    /// Directories nested deeper than this are not pushed, which bounds the stack on corrupt or
    /// looping trees.
    /// </summary>
    private const int MaxDepth = 128;

    /// <summary>
    /// The boot sector must end in 0x55 0xAA. The exFAT OEM name at offset 3 is checked first, then
    /// the FAT32 type string at offset 82. Anything else, or a failing read, throws instead of
    /// returning an empty list.
    /// </summary>
    public static List<DeletedFile> Scan(IBlockDevice dev, Action<double> progress,
        System.Threading.CancellationToken ct, int max = 25000, bool includeLive = false)
    {
        var boot = new byte[512];
        dev.Read(0, boot, 512);
        if (boot[510] != 0x55 || boot[511] != 0xAA)
            throw new InvalidDataException("Không có chữ ký boot sector FAT32 / exFAT.");

        if (Encoding.ASCII.GetString(boot, 3, 8) == "EXFAT   ")
            return ScanExFat(dev, boot, progress, ct, max, includeLive);
        if (Encoding.ASCII.GetString(boot, 82, 8) == "FAT32   ")
            return ScanFat32(dev, boot, progress, ct, max, includeLive);
        throw new InvalidDataException("Không phải FAT32 / exFAT.");
    }

    // ================================================================== FAT32
    private static List<DeletedFile> ScanFat32(IBlockDevice dev, byte[] boot,
        Action<double>? progress, System.Threading.CancellationToken ct, int max, bool includeLive)
    {
        // Standard FAT32 BPB fields: bytes per sector, sectors per cluster, reserved sectors, FAT
        // count, 32-bit total sectors, sectors per FAT, and the root directory cluster.
        int bps = U16(boot, 11), spc = boot[13], reserved = U16(boot, 14), fatCnt = boot[16];
        long fatSz = U32(boot, 36), rootCl = U32(boot, 44);
        ulong totalSec = U32(boot, 32);
        // Sectors per cluster must be a nonzero power of two, so spc & (spc - 1) == 0 (for example
        // 8 & 7 = 0). Cluster 0 and cluster 1 are not data clusters, so the root must be 2 or
        // higher.
        if (bps < 512 || bps > 4096 || spc == 0 || (spc & (spc - 1)) != 0 || fatCnt < 1 || fatSz <= 0 || rootCl < 2)
            throw new InvalidDataException("BPB FAT32 không hợp lệ.");

        // Cluster size in bytes, for example 512 * 8 = 4096.
        int cs = bps * spc;
        long fatStart = (long)reserved * bps;
        long dataStart = (reserved + fatCnt * fatSz) * bps;
        // Sectors left after the reserved area and all FAT copies, divided into clusters. Since
        // numbering starts at 2, the highest valid cluster is dataClusters + 1.
        long dataClusters = ((long)totalSec - reserved - fatCnt * fatSz) / spc;
        if (dataClusters < 1) throw new InvalidDataException("BPB FAT32 không hợp lệ.");
        long maxCluster = dataClusters + 1;

        // Reads entries from the first FAT copy only.
        var fat = new FatTable(dev, fatStart, bps);
        var result = new List<DeletedFile>();
        // Holds every directory start cluster already queued, so a cycle or a shared cluster is
        // not walked twice.
        var visited = new HashSet<long> { rootCl };
        var stack = new Stack<(long First, string Path, int Depth, bool Deleted)>();
        stack.Push((rootCl, "", 0, false));

        var done = 0;
        var dirBuf = new byte[cs];
        // Directories are popped depth-first. The outer loop also stops once max results are
        // collected.
        while (stack.Count > 0 && result.Count < max)
        {
            ct.ThrowIfCancellationRequested();
            var (first, path, depth, deleted) = stack.Pop();
            // A rough fraction: done / (done + pending + 1). With 1 done and 3 pending that gives
            // 0.2. It is capped at 0.99 until the final call to 1.
            progress?.Invoke(Math.Min(0.99, (double)++done / (done + stack.Count + 1)));

            var parts = new List<byte[]>();                            // mảng LFN, thứ tự trên đĩa
            long cluster = first;
            var hops = 0;
            var ended = false;
            // Follows one directory's cluster chain. It stops at an invalid cluster, after 65536
            // hops, or at an entry whose first byte is 0x00.
            while (!ended && cluster >= 2 && cluster <= maxCluster && hops++ < 65536)
            {
                try { dev.Read(dataStart + (cluster - 2) * cs, dirBuf, cs); } catch (Exception) { break; }
                for (int o = 0; o + 32 <= cs; o += 32)
                {
                    var b0 = dirBuf[o];
                    if (b0 == 0x00) { ended = true; break; }                  // hết thư mục
                    var attr = dirBuf[o + 11];
                    // Long-name entries come before their short entry, so they are gathered in
                    // disk order until that short entry arrives.
                    if (attr == 0x0F) { parts.Add(dirBuf[o..(o + 32)]); continue; }
                    // Volume labels and the "." / ".." entries have no name or data to recover, so
                    // any long-name pieces collected so far are discarded.
                    if ((attr & 0x08) != 0 || b0 == (byte)'.') { parts.Clear(); continue; }   // volume label / "."

                    bool isDel = b0 == 0xE5;
                    // A child inherits the deleted state of its parent directory, so files inside
                    // a deleted folder count as deleted even when their own first byte is not
                    // 0xE5.
                    bool childDel = isDel || deleted;

                    var name = parts.Count > 0 ? LfnName(parts) : "";
                    // Falls back to the 8.3 name when there was no long name or it decoded to
                    // nothing.
                    if (name.Length == 0) name = ShortName(dirBuf, o, isDel);
                    parts.Clear();

                    // The start cluster is split into a high word at offset 20 and a low word at
                    // offset 26.
                    long startCl = ((long)U16(dirBuf, o + 20) << 16) | U16(dirBuf, o + 26);
                    long size = U32(dirBuf, o + 28);

                    if ((attr & 0x10) != 0)
                    {
                        // A subdirectory is pushed only if its start cluster is in range, the
                        // depth limit is not hit, and it has not been queued before.
                        if (startCl >= 2 && startCl <= maxCluster && depth < MaxDepth && visited.Add(startCl))
                            stack.Push((startCl, path + "\\" + name, depth + 1, childDel));
                        continue;
                    }
                    // Mặc định chỉ tệp đã xóa; includeLive thêm cả tệp đang tồn tại (read-only).
                    if (childDel && size > 0 && startCl >= 2 && startCl <= maxCluster)
                    {
                        // Clusters the file needs, rounded up. For example, size 10000 with
                        // 4096-byte clusters needs 3.
                        long cc = (size + cs - 1) / cs;
                        // Skips entries whose assumed contiguous range would run past the last
                        // data cluster.
                        if (startCl - 2 + cc > dataClusters) continue;            // size lệch — bỏ qua
                        var f = MakeFile(result.Count, name, path, size, DosTime(U16(dirBuf, o + 24), U16(dirBuf, o + 22)),
                            dataStart + (startCl - 2) * cs);

                        // Cụm đã có giá trị khác 0 trong FAT → đã được cấp phát lại.
                        long taken = 0;
                        // Counts the clusters in the assumed range that are no longer free in the
                        // FAT. With 1 of 3 taken, Overwritten is 0.333 and the text reports 33 %.
                        for (long x = startCl; x < startCl + cc && x <= maxCluster; x++)
                            if (fat.Next(x) != 0) taken++;
                        if (taken > 0)
                        {
                            f.Overwritten = (double)taken / cc;
                            f.Integrity = taken >= cc ? "Đã bị ghi đè hoàn toàn" : $"Bị ghi đè {Math.Max(1, (int)Math.Round(100.0 * taken / cc))} %";
                        }
                        result.Add(f);
                        if (result.Count >= max) break;
                        continue;
                    }
                    // Live files are added only when includeLive is set. They get their real
                    // cluster chain, not the contiguous guess.
                    if (!childDel && includeLive && size > 0 && startCl >= 2 && startCl <= maxCluster)
                    {
                        var (chain, ok) = Chain(fat, startCl, size, cs, dataStart, maxCluster);
                        var live = MakeFile(result.Count, name, path, size, DosTime(U16(dirBuf, o + 24), U16(dirBuf, o + 22)),
                            dataStart + (startCl - 2) * cs);
                        live.Deleted = false;
                        live.ByteRuns = chain;
                        live.Partial = !ok;
                        live.Integrity = ok ? "Đang tồn tại (chưa xóa)" : "Chuỗi cụm FAT hỏng - chỉ cứu được phần đầu";
                        result.Add(live);
                        if (result.Count >= max) break;
                    }
                }
                if (result.Count >= max) break;
                // For a deleted directory the FAT entry is usually 0. In that case, up to 16
                // clusters are tried by simply moving to the next cluster; otherwise a zero or
                // end-of-chain entry ends the directory.
                var nx = fat.Next(cluster);
                if (nx == 0 && deleted && hops < 16) cluster++;           // cụm đã giải phóng: thử cụm kề
                else if (nx >= 0x0FFFFFF8 || nx < 2) break;
                else cluster = nx;
            }
        }
        progress?.Invoke(1);
        return result;
    }

    /// <summary>
    /// Builds the 8.3 name from the 8-byte base and 3-byte extension, trimming padding spaces.
    /// </summary>
    private static string ShortName(byte[] b, int o, bool deleted)
    {
        var baseN = new byte[8]; Array.Copy(b, o, baseN, 0, 8);
        // Deletion overwrote the first character with 0xE5, so it is shown as '_'. In a live name,
        // 0x05 stands for a real leading 0xE5.
        if (deleted) baseN[0] = (byte)'_';
        else if (baseN[0] == 0x05) baseN[0] = 0xE5;
        string name = Encoding.Latin1.GetString(baseN).TrimEnd(' ');
        string ext = Encoding.Latin1.GetString(b, o + 8, 3).TrimEnd(' ');
        byte nt = b[o + 12];
        // Byte 12 bits 0x08 and 0x10 request a lowercase base and a lowercase extension. For
        // deleted names the leading '_' is kept and only the rest is lowercased.
        if ((nt & 0x08) != 0) name = (deleted && name.Length > 0 ? name[..1] + name[1..].ToLowerInvariant() : name.ToLowerInvariant());
        if ((nt & 0x10) != 0) ext = ext.ToLowerInvariant();
        return ext.Length > 0 ? name + "." + ext : name;
    }

    /// <summary>
    /// Joins the collected long-name entries from last to first, because the last one on disk holds
    /// the start of the name.
    /// </summary>
    private static string LfnName(List<byte[]> parts)
    {
        var sb = new StringBuilder();
        for (int p = parts.Count - 1; p >= 0; p--)              // mục LFN trên đĩa xếp ngược: đọc từ cuối
        {
            var b = parts[p];
            // Pairs of (byte offset, UTF-16 count): 5 + 6 + 2 gives the 13 characters each entry
            // holds.
            int[] segs = { 1, 5, 14, 6, 28, 2 };                // (offset, số ký tự) của 13 ký tự mỗi mục LFN
            var end = false;
            for (int s = 0; s < segs.Length && !end; s += 2)
                for (int i = 0; i < segs[s + 1]; i++)
                {
                    var c = BitConverter.ToUInt16(b, segs[s] + i * 2);
                    if (c == 0x0000) { end = true; break; }
                    // 0xFFFF is padding after the terminator and is skipped. A 0x0000 ends only
                    // the current entry.
                    if (c == 0xFFFF) continue;
                    sb.Append((char)c);
                }
        }
        return sb.ToString();
    }

    /// <summary>
    /// DOS date packs years since 1980 in 7 bits, then month (4 bits) and day (5 bits). The time
    /// packs hour, minute, and seconds divided by two.
    /// </summary>
    private static DateTime DosTime(ushort date, ushort time)
    {
        try
        {
            // A month or day of 0 is clamped to 1. Seconds are capped at 59. Values that are still
            // impossible throw and give DateTime.MinValue.
            var d = new DateTime(1980 + (date >> 9), Math.Max(1, (date >> 5) & 15), Math.Max(1, date & 31),
                (time >> 11) & 31, (time >> 5) & 63, Math.Min(59, (time & 31) * 2), DateTimeKind.Local);
            return d.ToUniversalTime();
        }
        catch (Exception) { return DateTime.MinValue; }
    }

    /// <summary>
    /// Record numbers are 2,000,000 plus the current result count, so they are distinct within one
    /// scan. The default integrity text marks the contiguity assumption.
    /// </summary>
    private static DeletedFile MakeFile(int idx, string name, string path, long size, DateTime mod, long rawOffset) =>
        new()
        {
            Record = 2_000_000 + idx,
            Name = name, FolderPath = path.Length == 0 ? RootText : path,
            Size = size, ModifiedUtc = mod, Category = NtfsUndelete.ClassifyExtension(name),
            Integrity = "Tốt (FAT/exFAT: giả định tệp liền khối)", IsRawCarved = true, RawOffset = rawOffset,
        };

    /// <summary>
    /// Reads 32-bit FAT entries and caches one sector, so consecutive lookups in the same sector
    /// cost a single read.
    /// </summary>
    private sealed class FatTable(IBlockDevice d, long off, int bps)
    {
        /// <summary>
        /// An index of -1 marks the cache as empty, so the first Next call always reads.
        /// </summary>
        private byte[] _sec = new byte[bps]; private long _idx = -1;
        public uint Next(long cluster)
        {
            // Each entry is 4 bytes. For example, with 512-byte sectors, cluster 300 is at byte
            // 1200, which is sector 2, offset 176. The top 4 bits are masked off because they are
            // not part of the cluster number.
            long byteOff = cluster * 4, secIdx = byteOff / bps; int inSec = (int)(byteOff % bps);
            if (secIdx != _idx) { d.Read(off + secIdx * bps, _sec, bps); _idx = secIdx; }
            return BitConverter.ToUInt32(_sec, inSec) & 0x0FFFFFFF;
        }
    }

    /// <summary>Lần theo chuỗi FAT thành các khúc byte liền nhau; Ok = false khi chuỗi cụm hỏng
    /// giữa chừng (chỉ có phần đầu).</summary>
    private static (List<(long Offset, long Length)> Runs, bool Ok) Chain(FatTable fat, long first, long size, long cs, long dataOff, long maxCluster)
    {
        // Runs are whole clusters, so the last run may extend past the file size.
        var runs = new List<(long Offset, long Length)>();
        long need = (size + cs - 1) / cs;
        long cur = first; long count = 0;
        while (count < need)
        {
            // A chain that leaves the valid range returns the runs gathered so far, marked as not
            // ok.
            if (cur < 2 || cur > maxCluster) return (runs, false);
            long off = dataOff + (cur - 2) * cs;
            // Adjacent clusters merge into one run. For example, chain 5→6→9 gives one 2-cluster
            // run followed by a 1-cluster run.
            if (runs.Count > 0 && runs[^1].Offset + runs[^1].Length == off) runs[^1] = (runs[^1].Offset, runs[^1].Length + cs);
            else runs.Add((off, cs));
            if (++count >= need) break;
            uint fatNext = fat.Next(cur);
            // A free entry, an end-of-chain mark, or a self-link before enough clusters are
            // collected means the chain is broken.
            if (fatNext < 2 || fatNext >= 0x0FFFFFF8 || fatNext == cur) return (runs, false);
            cur = fatNext;
        }
        return (runs, true);
    }

    private static ushort U16(byte[] b, int o) => BitConverter.ToUInt16(b, o);
    private static uint U32(byte[] b, int o) => BitConverter.ToUInt32(b, o);

    // ================================================================== exFAT
    /// <summary>Giải mã dấu thời gian exFAT (giờ địa phương) sang UTC.</summary>
    private static DateTime ExTime(uint t)
    {
        try
        {
            // Same packed layout as the DOS date and time, in a single 32-bit value with the date
            // in the high half.
            var d = new DateTime(1980 + (int)(t >>> 25), Math.Max(1, (int)((t >>> 21) & 15)), Math.Max(1, (int)((t >>> 16) & 31)),
                (int)((t >>> 11) & 31), (int)((t >>> 5) & 63), Math.Min(59, ((int)t & 31) * 2), DateTimeKind.Local);
            return d.ToUniversalTime();
        }
        catch (Exception) { return DateTime.MinValue; }
    }

    private static List<DeletedFile> ScanExFat(IBlockDevice dev, byte[] boot,
        Action<double>? progress, System.Threading.CancellationToken ct, int max, bool includeLive)
    {
        // Byte 108 holds the log2 of the sector size and byte 109 the log2 of sectors per cluster.
        // The check allows 512–4096-byte sectors and clusters up to 2^25 bytes.
        int bSh = boot[108], spcSh = boot[109];
        if (bSh < 9 || bSh > 12 || spcSh > 25 - bSh)
            throw new InvalidDataException("BPB exFAT không hợp lệ.");
        int bps = 1 << bSh;
        long cs = (long)bps << spcSh;
        long fatStart = (long)U32(boot, 80) * bps;
        long heapStart = (long)U32(boot, 88) * bps;
        long clusterCount = U32(boot, 92);
        long rootCluster = U32(boot, 96);
        if (clusterCount < 1 || rootCluster < 2)
            throw new InvalidDataException("BPB exFAT không hợp lệ.");
        // The cluster heap starts at cluster 2, so the last valid cluster is clusterCount + 1.
        long maxCluster = clusterCount + 1;

        var fat = new FatTable(dev, fatStart, bps);
        byte[]? bitmap = null; long bitmapCount = 0;
        // If the allocation bitmap can't be read, the scan continues with bitmap null and no
        // overwrite estimate.
        try { bitmap = FatClusterMap.ExFatBitmap(dev, boot, out bitmapCount); } catch (Exception swallowEx) { Diag.Silent("FatUndelete.ExFatBitmap", swallowEx); }

        var result = new List<DeletedFile>();
        var visited = new HashSet<long> { rootCluster };
        // NoChain and Len let a contiguously stored directory be read without the FAT, limited to
        // its recorded length. The root uses the FAT chain.
        var stack = new Stack<(long First, bool NoChain, long Len, string Path, int Depth, bool Deleted)>();
        stack.Push((rootCluster, false, -1, "", 0, false));

        var done = 0;
        while (stack.Count > 0 && result.Count < max)
        {
            ct.ThrowIfCancellationRequested();
            var (first, noChain, len, path, depth, deleted) = stack.Pop();
            progress?.Invoke(Math.Min(0.99, (double)++done / (done + stack.Count + 1)));
            // The whole directory is loaded as one byte array so that entry sets can be parsed
            // across cluster boundaries.
            var ents = ReadExDir(dev, fat, first, noChain, len, cs, heapStart, maxCluster);

            for (int e = 0; e + 32 <= ents.Length; e += 32)
            {
                byte t = ents[e];
                if (t == 0x00) break;
                // 0x05 is a file entry whose in-use bit 0x80 is cleared.
                bool childDeleted = t == 0x05;
                if (t != 0x85 && t != 0x05) continue;                       // 0x85 file đang dùng / 0x05 file đã xóa
                var childDel = childDeleted || deleted;
                int sec2 = ents[e + 1];
                // The secondary count must cover at least the stream entry plus one name entry,
                // and the whole set must fit in the buffer.
                if (sec2 < 2 || e + 32 * (sec2 + 1) > ents.Length) continue;
                int s = e + 32;
                // The stream extension's type byte must match the file entry's deleted or live
                // state, otherwise the set is skipped.
                if (ents[s] != (childDeleted ? 0x40 : 0xC0)) continue;      // stream extension phải theo sau
                ushort attr = U16(ents, e + 4);
                uint seg2 = U32(ents, e + 12);                              // thời điểm sửa cuối
                // Bit 1 of the stream flags means the clusters are contiguous and the FAT is not
                // used for this file.
                bool contiguous = (ents[s + 1] & 0x02) != 0;                // NoFatChain
                int nameLen = ents[s + 3];
                long size = BitConverter.ToInt64(ents, s + 24), startCl = U32(ents, s + 20);

                var sb = new StringBuilder();
                // Name entries hold 15 UTF-16 characters each. Reading stops at the stated name
                // length or at the first entry of the wrong type.
                for (int k = 2; k <= sec2 && sb.Length < nameLen; k++)
                {
                    int ne = e + 32 * k;
                    if (ents[ne] != (childDeleted ? 0x41 : 0xC1)) break;
                    for (int i = 0; i < 15 && sb.Length < nameLen; i++) sb.Append((char)U16(ents, ne + 2 + i * 2));
                }
                var name = sb.Length > 0 ? sb.ToString() : "_";
                // Skips the secondary entries; the loop step then moves to the entry after the
                // set.
                e += 32 * sec2;

                if ((attr & 0x10) != 0)                                     // thư mục
                {
                    // A directory's data length and NoFatChain flag travel with it, so ReadExDir
                    // can read it correctly.
                    if (startCl >= 2 && startCl <= maxCluster && depth < MaxDepth && visited.Add(startCl))
                        stack.Push((startCl, contiguous, size, path + "\\" + name, depth + 1, childDel));
                    continue;
                }
                if (childDel && size > 0 && startCl >= 2 && startCl <= maxCluster)
                {
                    long cc = (size + cs - 1) / cs;
                    if (startCl - 2 + cc > clusterCount) continue;          // sai lệch — bỏ qua
                    var f = MakeFile(result.Count, name, path, size, ExTime(seg2), heapStart + (startCl - 2) * cs);
                    if (!contiguous) f.Integrity = "Khá (exFAT: tệp có chuỗi cụm - giả định liền khối, hãy mở thử)";
                    if (bitmap != null)
                    {
                        long taken = 0;
                        // Bit x of the bitmap stands for cluster x + 2, and a set bit means the
                        // cluster is allocated.
                        long bitLim = bitmapCount; // bit 0 của bitmap ứng với cụm 2
                        // Bits beyond the bitmap's cluster count are not checked.
                        for (long x = startCl - 2; x < startCl - 2 + cc && x < bitLim; x++)
                            if ((bitmap[x >> 3] & (1 << (int)(x & 7))) != 0) taken++;
                        if (taken > 0)
                        {
                            f.Overwritten = (double)taken / cc;
                            f.Integrity = taken >= cc ? "Đã bị ghi đè hoàn toàn" : $"Bị ghi đè {Math.Max(1, (int)Math.Round(100.0 * taken / cc))} %";
                        }
                    }
                    result.Add(f);
                    if (result.Count >= max) break;
                    continue;
                }
                if (!childDel && includeLive && size > 0 && startCl >= 2 && startCl <= maxCluster)
                {
                    var f = MakeFile(result.Count, name, path, size, ExTime(seg2), heapStart + (startCl - 2) * cs);
                    f.Deleted = false;
                    // Liên tiếp → 1 khúc; phân mảnh → đi chuỗi FAT qua Chain().
                    List<(long, long)> rr; bool ok;
                    // A contiguous live file is one run rounded up to whole clusters. For example,
                    // 5000 bytes with 4096-byte clusters gives 8192.
                    if (contiguous) { rr = new List<(long, long)> { (heapStart + (startCl - 2) * cs, (size + cs - 1) / cs * cs) }; ok = true; }
                    else { (rr, ok) = Chain(fat, startCl, size, cs, heapStart, maxCluster); }
                    f.ByteRuns = rr;
                    f.Partial = !ok;
                    f.Integrity = ok ? "Đang tồn tại (chưa xóa)" : "Chuỗi cụm exFAT hỏng - chỉ cứu được phần đầu";
                    result.Add(f);
                    if (result.Count >= max) break;
                }
            }
        }
        progress?.Invoke(1);
        return result;
    }

    /// <summary>Đọc toàn bộ nội dung một thư mục exFAT: theo chuỗi FAT, hoặc liên tiếp khi
    /// NoFatChain (cc = ceil(size/cs)) — KHÔNG đọc tràn vào vùng khác.</summary>
    private static byte[] ReadExDir(IBlockDevice dev, FatTable fat, long first, bool noChain, long len, long cs, long heapBase, long maxCluster)
    {
        // Reads whole clusters one after another into a single buffer.
        using var ms = new MemoryStream();
        var buf = new byte[cs];
        long cl = first; int hops = 0;
        // For a contiguous directory, the cluster count is ceil(len / cs). For example, len 40000
        // with 32768-byte clusters gives 2. Otherwise there is no count limit.
        long maxCc = noChain && len > 0 ? (len + cs - 1) / cs : long.MaxValue;
        long n = 0;
        // Also bounded by 65536 clusters and a 32 MiB buffer, so a bad length or chain can't grow
        // the buffer without limit.
        while (cl >= 2 && cl <= maxCluster && n < maxCc && hops++ < 65536 && ms.Length < 32L << 20)
        {
            try { dev.Read(heapBase + (cl - 2) * cs, buf, (int)cs); } catch (Exception) { break; }
            ms.Write(buf, 0, (int)cs);
            n++;
            // A contiguous directory just moves to the next cluster number; otherwise the FAT
            // chain is followed until a free or end-of-chain entry.
            if (noChain) cl++;
            else
            {
                var nx = fat.Next(cl);
                if (nx < 2 || nx >= 0x0FFFFFF8) break;
                cl = nx;
            }
        }
        return ms.ToArray();
    }
}
