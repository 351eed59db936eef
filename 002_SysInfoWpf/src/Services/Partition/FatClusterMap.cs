using System.IO;
using System.Numerics;

namespace SysInfoWpf.Services.Partition;

/// <summary>
/// Build a used-cluster bitmap from the FILESYSTEM'S OWN metadata: the FAT32
/// table or the exFAT allocation bitmap. These already record which clusters
/// the filesystem believes are allocated, so the carver can tell allocated
/// space from free space without examining the volume block by block.
///
/// Safety: everything before the cluster heap and past its last cluster is
/// always marked used. Any metadata that fails validation throws instead of
/// producing a map.
/// </summary>
public static class FatClusterMap
{
    /// <summary>Cap on the bitmap size; ~1 GiB of bitmap covers any sane
    /// volume (each bit is one granule of <c>ClusterSize</c> bytes).</summary>
    private const long MaxMapBytes = 1L << 30;

    public sealed class Result
    {
        /// <summary>One bit per granule; <c>ClusterSize</c> bytes apart.</summary>
        public byte[] Bitmap;
        public long Clusters;          // count of bits
        public int  ClusterSize;       // unit = gcd(heap,cluster): every file cluster is a multiple
        public long UsedClusters;      // granules marked used
        public long UsedDataBytes;     // used granules inside the data heap
        public string Kind = "";
    }

    /// <summary>
    /// Throws unless both the signature AND the internal geometry check out:
    /// sector size a power of two in 512..4096, sectors/cluster a power of two,
    /// the heap after the FATs and the clusters backed inside the volume.
    /// </summary>
    public static Result Read(IBlockDevice dev)
    {
        var boot = new byte[512];
        ReadAt(dev, 0, boot, 512);
        // A boot sector ends with the bytes 0x55 0xAA at offsets 510 and 511. Without them the
        // sector is not parsed further.
        if (boot[510] != 0x55 || boot[511] != 0xAA)
            throw new InvalidDataException("Không có chữ ký boot sector.");
        // exFAT keeps its name at offset 3 and FAT32 keeps its type label at offset 82, so the two
        // checks cannot match the same sector.
        if (System.Text.Encoding.ASCII.GetString(boot, 3, 8) == "EXFAT   ") return ExFat(dev, boot);
        if (System.Text.Encoding.ASCII.GetString(boot, 82, 8) == "FAT32   ") return Fat32(dev, boot);
        throw new InvalidDataException("Không phải FAT32 / exFAT.");
    }

    private static Result Fat32(IBlockDevice dev, byte[] b)
    {
        int  bps = System.BitConverter.ToUInt16(b, 11);
        int  spc = b[13];
        int  reserved = System.BitConverter.ToUInt16(b, 14);
        int  nfat = b[16];
        switch (bps)
        {
            case 512: case 1024: case 2048: case 4096: break;
            default: throw new InvalidDataException("Tham số FAT32 không hợp lệ.");
        }
        if (spc == 0 || (spc & (spc - 1)) != 0 || reserved <= 0 || nfat <= 0)
            throw new InvalidDataException("Tham số FAT32 không hợp lệ.");
        long totalSectors = System.BitConverter.ToUInt16(b, 19);
        if (totalSectors == 0) totalSectors = System.BitConverter.ToUInt32(b, 32);
        long fatSectors = System.BitConverter.ToUInt16(b, 22);
        if (fatSectors == 0) fatSectors = System.BitConverter.ToUInt32(b, 36);

        // Heap start is in sectors. For example, 32 reserved sectors plus 2 FATs of 1000 sectors
        // gives 2032.
        long heapStart = reserved + (long)nfat * fatSectors;
        long clusters  = (totalSectors - heapStart) / spc;
        // Fewer than 65525 clusters together with a 16-bit FAT size is a FAT12/16 layout, which
        // this FAT32 parser does not handle.
        if (clusters < 65525 && System.BitConverter.ToUInt16(b, 22) != 0) // FAT12/16 - wrong path entirely
            throw new InvalidDataException("FAT12/16 - không hỗ trợ.");
        // FAT32 entries are 4 bytes and entries 0 and 1 are reserved, so the FAT must hold
        // clusters + 2 entries.
        if (clusters <= 0 || (clusters + 2) * 4 > fatSectors * bps)
            throw new InvalidDataException("Bảng FAT nhỏ hơn số cluster.");
        int cs = bps * spc;
        var fat = new byte[(clusters + 2) * 4];
        ReadAt(dev, reserved * bps, fat, fat.Length);
        // Cluster index i uses FAT entry i + 2. The top 4 bits of an entry are masked off, and any
        // nonzero value, including chain-end and bad markers, counts as used.
        return Build("FAT32", heapStart * bps, cs, clusters, totalSectors * bps,
                     i => (System.BitConverter.ToUInt32(fat, (int)((i + 2) * 4)) & 0x0FFFFFFF) != 0);
    }

    private static Result ExFat(IBlockDevice dev, byte[] b)
    {
        byte[] bm = ExFatBitmap(dev, b, out long clusters);
        int log2Sec = b[108], log2Pc = b[109];
        int cs = 1 << (log2Sec + log2Pc);
        long heap = System.BitConverter.ToUInt32(b, 88);      // sectors
        return Build("exFAT", heap << log2Sec, cs, clusters,
                     System.BitConverter.ToInt64(b, 72) << log2Sec,
                     i => (bm[i >> 3] & (1 << (int)(i & 7))) != 0);
    }

    /// <summary>
    /// Reads the exFAT allocation bitmap, located through the entry in the
    /// root directory's cluster chain.
    /// </summary>
    internal static byte[] ExFatBitmap(IBlockDevice dev, byte[] b, out long clusters)
    {
        int log2Sec = b[108], log2Pc = b[109];
        // This limits sectors to 512..4096 bytes and clusters to at most 2^25 bytes (32 MiB),
        // which keeps the shifts and the int cluster size in range.
        if (log2Sec < 9 || log2Sec > 12 || log2Pc > 25 - log2Sec)
            throw new InvalidDataException("Tham số exFAT không hợp lệ.");
        int cs = 1 << (log2Sec + log2Pc);
        long fatStart  = System.BitConverter.ToUInt32(b, 80);     // sectors
        long heapStart = System.BitConverter.ToUInt32(b, 88);     // sectors
        clusters = (long)System.BitConverter.ToUInt32(b, 92);
        long rootCluster = System.BitConverter.ToUInt32(b, 96);
        if (clusters <= 0 || rootCluster < 2 || rootCluster >= clusters + 2)
            throw new InvalidDataException("exFAT: thư mục gốc không hợp lệ.");

        // Walk the root chain looking for the allocation-bitmap entry. The
        // root directory holds three items on a fresh volume and rarely more
        // than a couple of clusters; the walk is capped at 64 clusters.
        long bitmapCluster = -1, bitmapLen = -1;
        long cur = rootCluster;
        var sec = new byte[cs];
        // The walk stops once a link falls outside 2..clusters+1, which includes the chain-end
        // value.
        for (int steps = 0; steps < 64 && bitmapCluster < 0 && cur >= 2 && cur < clusters + 2; steps++)
        {
            ReadAt(dev, (heapStart << log2Sec) + (cur - 2) * cs, sec, cs);
            for (int off = 0; off + 32 <= cs; off += 32)
            {
                byte type = sec[off];
                // Setting steps to 64 also ends the outer chain walk.
                if (type == 0x00) { steps = 64; break; }                  // end of directory
                // Type 0x81 marks an allocation bitmap. Flag bit 0 clear selects the first bitmap
                // when two exist.
                if (type == 0x81 && (sec[off + 1] & 0x01) == 0)            // bitmap, first bitmap
                {
                    bitmapCluster = System.BitConverter.ToUInt32(sec, off + 20);
                    bitmapLen     = System.BitConverter.ToInt64(sec, off + 24);
                    break;
                }
            }
            if (bitmapCluster >= 0) break;
            var nx = new byte[4];
            // FAT entries are indexed by the raw cluster number, so the offset is cur * 4 and not
            // (cur - 2) * 4.
            ReadAt(dev, (fatStart << log2Sec) + cur * 4, nx, 4);
            cur = System.BitConverter.ToUInt32(nx, 0);
        }
        // The bitmap must hold at least one bit per cluster.
        if (bitmapCluster < 2 || bitmapLen < (clusters + 7) / 8)
            throw new InvalidDataException("exFAT: không tìm thấy bảng bit cấp phát.");

        var bm = new byte[(clusters + 7) / 8];
        // The bitmap is read as one contiguous run starting at its first cluster.
        ReadAt(dev, (heapStart << log2Sec) + (bitmapCluster - 2) * cs, bm, bm.Length);
        return bm;
    }

    private static long Gcd(long a, long c) { while (c != 0) { long t = a % c; a = c; c = t; } return a; }

    /// <summary>
    /// The unit is the GCD of cluster size and heap offset, which is the only
    /// way a file data run (derived from a cluster number) lands exactly on
    /// granule boundaries: any other unit lets a used cluster share a granule
    /// with an unused one. A default 512 B volume can be unit 512 - a 512 MB
    /// bitmap - so the cap is on the bitmap, not the cluster size.
    /// </summary>
    private static Result Build(string kind, long heap, int cs, long clusters, long volBytes,
                                System.Func<long, bool> used)
    {
        // Example: a heap at 1,049,088 bytes with 4096-byte clusters gives unit 512. A heap at 4
        // MiB with 32 KiB clusters gives unit 32768.
        long unit = Gcd(heap, cs);
        // A unit below 512 means the heap does not start on a sector boundary.
        if (unit < 512)
            throw new InvalidDataException("Cluster heap không căn 512 byte.");
        // The span covers whichever ends later, the volume or the last cluster, so no cluster bit
        // falls outside the map.
        long span  = System.Math.Max(volBytes, heap + clusters * cs);
        long units = (span + unit - 1 - 0) / unit;
        if ((units + 7) / 8 > MaxMapBytes)
            throw new InvalidDataException("Bản đồ quá lớn.");
        var map = new byte[(units + 7) / 8];

        // Everything before the heap (+ the unit straddling it) holds the
        // boot/FAT structures every file depends on.
        void Mark(long fromB, long toB)
        {
            // Partial granules are rounded outward, so a granule only partly inside the range is
            // still marked used.
            for (long u = fromB / unit; u < (toB + unit - 1) / unit && u < units; u++)
                map[u >> 3] |= (byte)(1 << (int)(u & 7));
        }
        Mark(0, heap);  // whole pre-heap area is structural metadata

        // Unit divides both cs and the heap offset, so cu and each start index are exact.
        long cu = cs / unit, used2 = 0;
        for (long c = 0; c < clusters; c++)
        {
            if (!used(c)) continue;
            // This adds cs bytes for every used cluster, not a count of clusters.
            used2 += cs;
            long start = (heap + c * cs) / unit;
            for (long u = start; u < start + cu; u++)
                map[u >> 3] |= (byte)(1 << (int)(u & 7));
        }
        Mark(heap + clusters * cs, span); // tail past the last cluster

        long usedClusters = 0;
        foreach (byte b in map) usedClusters += System.Numerics.BitOperations.PopCount(b);

        // Out-of-range bits are 0 (free) and harmless; keep them 0 so callers
        // that size anything off popcount don't over-count.
        int tail = (int)(units & 7);
        // This keeps the padding bits past units clear in the last byte.
        if (tail != 0) map[map.Length - 1] &= (byte)((1 << tail) - 1);

        // Clusters and ClusterSize here describe granules of the unit size, not filesystem
        // clusters.
        return new Result { Kind = kind, Bitmap = map, Clusters = units, ClusterSize = (int)unit, UsedClusters = usedClusters,
                            UsedDataBytes = used2 };
    }

    /// <summary>
    /// Reads in chunks of up to 4 MiB, each aligned and padded to 4 KiB so
    /// the device only ever sees sector-aligned requests.
    /// </summary>
    private static void ReadAt(IBlockDevice dev, long off, byte[] dst, int len)
    {
        for (int done = 0; done < len;)
        {
            // Example: off 5000 and len 100 give chunkStart 4096, inner 904, want 100 and issue
            // 4096.
            long chunkStart = ((off + done) / 4096) * 4096;
            int  inner      = (int)(off + done - chunkStart);
            // Want is capped so that inner + want never exceeds 4 MiB, which bounds the issued
            // buffer.
            int  want       = System.Math.Min(len - done, 4 * 1024 * 1024 - inner);
            int  issue      = (inner + want + 4095) / 4096 * 4096;
            var tmp = new byte[issue];
            dev.Read(chunkStart, tmp, issue);
            System.Array.Copy(tmp, inner, dst, done, want);
            done += want;
        }
    }
}

/// <summary>
/// A flat window onto another <see cref="IBlockDevice"/>, so the rest of the
/// codebase - which is entirely written in terms of a standalone block device -
/// can treat one partition as if it were a whole disk.
/// </summary>
public sealed class OffsetDevice : IBlockDevice
{
    private readonly IBlockDevice _d;
    private readonly long _base;
    public OffsetDevice(IBlockDevice d, long baseOffset, long length)
    { _d = d; _base = baseOffset; Length = length; }
    public long Length { get; }
    public bool WriteThrough => true;
    public void Read(long o, byte[] b, int n)
    {
        // Offsets are checked against this window's Length, not against the underlying device.
        if (o < 0 || o + n > Length) throw new IOException("Đọc ngoài phân vùng.");
        _d.Read(_base + o, b, n);
    }
    public void Write(long o, byte[] b, int n) => throw new System.NotSupportedException("Chỉ đọc.");
    public void Flush() { }
    public void Dispose() { }
}
