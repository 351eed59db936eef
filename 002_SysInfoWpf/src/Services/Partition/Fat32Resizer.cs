/*
 * Plans and carries out the data side of a FAT32 resize on a device whose offset 0 is the volume's
 * boot sector. ReadGeo parses and checks the boot sector. Prepare then compares the FAT copies and
 * walks the directory tree from the root to record every cluster reference. It picks new places
 * for clusters outside the kept range and builds the renumbered FAT, patched directories, boot
 * sector and FSInfo as buffers in Plan.Writes. CopyMoved copies and verifies the clusters listed
 * in Plan.Moves, while Plan.Writes is only built here and is left for the caller to apply.
 */
using System.IO;

namespace SysInfoWpf.Services.Partition;

/// <summary>
/// Đổi kích thước phân vùng FAT32 (thu nhỏ hoặc mở rộng): dời cluster dữ liệu ra khỏi
/// vùng bị cắt, nới bảng FAT khi cần và đánh số lại cluster, cập nhật mục thư mục,
/// boot sector và FSInfo. Prepare chỉ lập kế hoạch; CopyMoved sao chép và kiểm tra
/// dữ liệu trước khi ghi metadata.
/// </summary>
public static class Fat32Resizer
{
    /// <summary>
    /// Only the low 28 bits of a FAT32 entry hold the link; the top 4 bits are masked off when
    /// testing and kept when rewriting.
    /// </summary>
    private const uint Mask = 0x0FFFFFFFu;
    private const uint Bad = 0x0FFFFFF7u;
    private const uint Eoc = 0x0FFFFFF8u;
    private const long MaxClusters = 67_108_864L;

    /// <summary>
    /// Heap is the first data sector, Clusters the number of data clusters (numbered from 2), Cs
    /// the cluster size in bytes.
    /// </summary>
    public sealed class Geo
    {
        public int Bps, Spc, Rsv, Nf, FsInfo, BkBoot;
        public long FatSz, Tot, Heap, Clusters, Root;
        public int Cs => Bps * Spc;
    }
    /// <summary>
    /// Shift is how far every surviving cluster number drops when the FAT grows; Moves use old
    /// numbers on both sides; Writes pair an absolute byte offset with a buffer.
    /// </summary>
    public sealed class Plan
    {
        public Geo Old = null!;
        public long NewBytes, NewTot, NewFatSz, NewClusters, Shift, UsedClusters;
        public List<(long Src, long Dst)> Moves = new();   // cluster dữ liệu cũ → mới
        public List<(long Off, byte[] Data)> Writes = new();
        public string Summary = "";
    }

    public static Geo ReadGeo(IBlockDevice dev)
    {
        var b = new byte[512];
        Rd(dev, 0, b, 512);
        if (b[510] != 0x55 || b[511] != 0xAA || System.Text.Encoding.ASCII.GetString(b, 82, 8) != "FAT32   ")
            throw new InvalidDataException("Không phải FAT32.");
        var g = new Geo
        {
            Bps = BitConverter.ToUInt16(b, 11),
            Spc = b[13],
            Rsv = BitConverter.ToUInt16(b, 14),
            Nf = b[16],
            FatSz = BitConverter.ToUInt32(b, 36),
            Root = BitConverter.ToUInt32(b, 44),
            FsInfo = BitConverter.ToUInt16(b, 48),
            BkBoot = BitConverter.ToUInt16(b, 50)
        };
        // TotSec16 is used when non-zero, otherwise TotSec32.
        g.Tot = BitConverter.ToUInt16(b, 19); if (g.Tot == 0) g.Tot = BitConverter.ToUInt32(b, 32);
        if (g.Bps is not (512 or 1024 or 2048 or 4096) || g.Spc is <= 0 or > 128 || (g.Spc & (g.Spc - 1)) != 0 ||
            g.Rsv == 0 || g.Nf is < 1 or > 2 || g.FatSz == 0)
            throw new InvalidDataException("Tham số FAT32 không hợp lệ.");
        if (BitConverter.ToUInt16(b, 22) != 0) throw new InvalidDataException("Không phải FAT32 (FATSz16 khác 0).");
        if ((BitConverter.ToUInt16(b, 40) & 0x80) != 0)
            throw new InvalidDataException("Bảng FAT không đồng bộ (mirroring tắt) - không hỗ trợ.");
        g.Heap = g.Rsv + g.Nf * g.FatSz;
        g.Clusters = (g.Tot - g.Heap) / g.Spc;
        // The FAT must hold one entry per cluster plus the two reserved entries 0 and 1.
        if (g.Clusters < Fat32Format.MinClusters || g.Clusters > MaxClusters || (g.Clusters + 2) * 4 > g.FatSz * g.Bps)
            throw new InvalidDataException("Số cluster FAT32 không hợp lệ / quá lớn.");
        if (g.Root < 2 || g.Root >= g.Clusters + 2) throw new InvalidDataException("Cluster thư mục gốc không hợp lệ.");
        return g;
    }

    /// <summary>Lập kế hoạch đổi cỡ (thu nhỏ hoặc mở rộng): các cluster cần dời, bảng FAT mới và metadata cần ghi.</summary>
    public static Plan Prepare(IBlockDevice dev, long newBytes)
    {
        Geo G = ReadGeo(dev);
        var p = new Plan { Old = G, NewBytes = newBytes };
        p.NewTot = newBytes / G.Bps;
        if (p.NewTot > uint.MaxValue) throw new InvalidOperationException("FAT32 tối đa 2 TB (512 B/sector) - không mở rộng hơn.");
        long Cs = G.Cs;
        long fatBytes = G.FatSz * G.Bps;
        var fat0 = new byte[fatBytes];
        // Later copies are compared with copy 0 only over the used (Clusters+2)*4 bytes, so
        // trailing slack may differ.
        Rd(dev, G.Rsv * (long)G.Bps, fat0, (int)Math.Min(fatBytes, int.MaxValue));
        for (int n = 1; n < G.Nf; n++)
        {
            var f = new byte[fatBytes];
            Rd(dev, (G.Rsv + n * G.FatSz) * (long)G.Bps, f, f.Length);
            if (!f.AsSpan(0, (int)((G.Clusters + 2) * 4)).SequenceEqual(fat0.AsSpan(0, (int)((G.Clusters + 2) * 4))))
                throw new InvalidDataException("Các bản FAT không giống nhau - chạy chkdsk trước.");
        }
        // --- tính cỡ bảng FAT mới và độ dịch cluster khi phải nới FAT ---
        long needClusters = (p.NewTot - G.Heap) / (long)G.Spc;
        long shift = 0, hGrow = 0;
        // The FAT grows only when growing past what it can index; otherwise Shift stays 0 and no
        // cluster numbers change.
        if (needClusters > G.Clusters && (needClusters + 2) * 4 > fatBytes)
        {
            // hGrow is kept a multiple of step so the heap moves by whole clusters. Example: Cs
            // 4096, Bps 512, Nf 2 gives gcd 1024 and step 4, and 2·4·512 = 4096 bytes, one
            // cluster.
            long step = Cs / Gcd(Cs, (long)G.Nf * G.Bps);   // Nf·hGrow·Bps phải là bội của cỡ cluster
            hGrow = step;
            while ((p.NewTot - G.Heap - G.Nf * hGrow) / G.Spc + 2 > (G.FatSz + hGrow) * G.Bps / 4)
            {
                if (hGrow > 16_777_216L) throw new InvalidOperationException("Không tính được cỡ bảng FAT mới.");
                hGrow += step;
            }
            // The heap starts Nf·hGrow sectors later, so new cluster c sits where old cluster
            // c+shift was; data staying in place needs renumbering but no copying.
            shift = G.Nf * hGrow * G.Bps / Cs;
        }
        p.Shift = shift;
        p.NewFatSz = G.FatSz + hGrow;
        p.NewClusters = (p.NewTot - G.Heap - G.Nf * hGrow) / G.Spc;
        if (p.NewClusters < Fat32Format.MinClusters) throw new InvalidOperationException("Quá nhỏ cho FAT32 (tối thiểu 65 525 cluster).");
        if (p.NewClusters > MaxClusters) throw new InvalidOperationException("Quá nhiều cluster.");
        long maxCl = Math.Max(G.Clusters, needClusters);
        var fat = new uint[maxCl + 2];
        Dictionary<long, long> moved;
        bool Used(long c) => (fat[c] & Mask) != 0;
        long Map(long c) => moved.TryGetValue(c, out var e) ? e : c;
        // Subtracts shift from links naming data clusters and keeps the top 4 bits; free, bad and
        // end-of-chain values pass unchanged.
        uint Ren(uint v) { uint t = v & Mask; return t is >= 2 and < Bad ? (v & 0xF0000000) | (uint)(t - shift) : v; }

        // --- đọc FAT, duyệt cây thư mục từ gốc để ghi lại mọi mục trỏ tới cluster ---
        for (long i = 0; i < G.Clusters + 2; i++)
            fat[i] = BitConverter.ToUInt32(fat0, (int)(i * 4));
        var refs = new List<(long Dir, int Off, long Tgt)>();   // entry trong cluster thư mục phải sửa
        // chainSeen skips a start cluster already walked; dirSeen rejects any directory cluster
        // reached twice, catching loops and shared clusters.
        var dirSeen = new HashSet<long>(); var chainSeen = new HashSet<long>();
        var dq = new Queue<long>(); dq.Enqueue(G.Root);
        var buf = new byte[G.Cs];
        while (dq.Count > 0)
        {
            long c = dq.Dequeue();
            if (!chainSeen.Add(c)) continue;
            long cc = c; int steps = 0; bool end = false;
            while (!end && cc >= 2 && cc < G.Clusters + 2)
            {
                if (++steps > 1_048_576 || !dirSeen.Add(cc))
                    throw new InvalidDataException("Chuỗi thư mục vòng lặp - chạy chkdsk trước.");
                Rd(dev, G.Heap * G.Bps + (cc - 2) * G.Cs, buf, G.Cs);
                for (int off = 0; off < G.Cs; off += 32)
                {
                    byte fn0 = buf[off], attr = buf[off + 11];
                    if (fn0 == 0x00) { end = true; break; }
                    // Deleted entries, long-name entries and the volume label carry no cluster to
                    // follow.
                    if (fn0 == 0xE5 || attr == 0x0F || (attr & 0x08) != 0) continue;
                    // The start cluster is split into a high word at offset 20 and a low word at
                    // offset 26.
                    long t = (long)BitConverter.ToUInt16(buf, off + 20) << 16 | BitConverter.ToUInt16(buf, off + 26);
                    if (t == 0) continue;
                    if (t < 2 || t >= G.Clusters + 2) throw new InvalidDataException("Mục thư mục trỏ ra ngoài vùng dữ liệu - chạy chkdsk trước.");
                    refs.Add((cc, off, t));
                    // "." and ".." are still recorded in refs so they get renumbered, but are not
                    // enqueued, since that would revisit the same or the parent directory.
                    bool dot = buf[off] == 0x2E && (buf[off + 1] == 0x20 || (buf[off + 1] == 0x2E && buf[off + 2] == 0x20));
                    if ((attr & 0x10) != 0 && !dot) dq.Enqueue(t);
                }
                uint e2 = fat[cc] & Mask;
                if (e2 >= Eoc || e2 == 0) break;
                if (e2 == Bad) throw new InvalidDataException("Chuỗi thư mục chạm cluster hỏng.");
                cc = e2;
            }
        }
        // --- lập bảng cluster đứng trước trong chuỗi; cluster hỏng không được nằm ngoài vùng mới ---
        var chain = new Dictionary<long, long>();
        // chain maps each cluster to the one that links to it, so a move can redirect its
        // predecessor.
        for (long c = 2; c < G.Clusters + 2; c++)
        {
            uint e = fat[c] & Mask;
            if (e == Bad)
            {
                // Bad clusters are never moved, so one below floor or at or past ceil stops the
                // resize.
                if (c >= p.NewClusters + 2 + shift || c < shift + 2) throw new InvalidOperationException("Có cluster hỏng trong vùng phải dời - chạy chkdsk /r trước.");
                continue;
            }
            if (e is >= 2 and < Eoc)
            {
                if (e >= G.Clusters + 2) throw new InvalidDataException("Chuỗi FAT trỏ ra ngoài - chạy chkdsk trước.");
                if (chain.ContainsKey((long)e)) throw new InvalidDataException("Chuỗi FAT chéo nhau - chạy chkdsk trước.");
                chain[(long)e] = c;
            }
        }
        // Old clusters in [floor, ceil) map into the new volume; lower ones are covered by the
        // larger FAT, higher ones lie past the new end.
        long floor = shift + 2, ceil = p.NewClusters + 2 + shift;
        var movers = new List<long>();
        for (long c = 2; c < G.Clusters + 2; c++)
            if (Used(c) && (fat[c] & Mask) != Bad && (c < floor || c >= ceil)) movers.Add(c);
        // Movers go in ascending order, each to the lowest free cluster from ptr on, so adjacent
        // clusters tend to stay adjacent and CopyMoved can batch them.
        long ptr = floor;
        moved = new Dictionary<long, long>();
        foreach (long s in movers)
        {
            while (ptr < ceil && Used(ptr)) ptr++;
            if (ptr >= ceil) throw new InvalidOperationException($"Không đủ cluster trống để dời dữ liệu (cần {movers.Count}).");
            moved[s] = ptr;
            p.Moves.Add((s, ptr++));
        }
        foreach (var (os, ns) in p.Moves)
        {
            // The entry travels with its cluster, the predecessor is relinked to the new number,
            // and the successor's predecessor record is updated so later moves in the same chain
            // still link correctly.
            fat[ns] = fat[os]; fat[os] = 0;
            if (chain.TryGetValue(os, out long prev)) { fat[prev] = (fat[prev] & 0xF0000000) | (uint)ns; chain.Remove(os); chain[ns] = prev; }
            uint v = fat[ns] & Mask;
            if (v is >= 2 and < Eoc && chain.ContainsKey((long)v)) chain[(long)v] = ns;
        }
        // --- dựng bảng FAT mới (đã đánh số lại theo độ dịch) ---
        var newSize = p.NewFatSz * G.Bps;
        var newFat = new byte[newSize];
        BitConverter.GetBytes(fat[0]).CopyTo(newFat, 0);
        BitConverter.GetBytes(fat[1]).CopyTo(newFat, 4);
        long used = 0;
        // New entry c is old entry c+shift renumbered; used counts every nonzero entry, bad
        // clusters included.
        for (long c = 2; c < p.NewClusters + 2; c++)
        {
            long os = c + shift;
            int e = os < fat.Length ? (int)fat[os] : 0;
            if ((e & 0x0FFFFFFF) != 0) used++;
            BitConverter.GetBytes(Ren((uint)e)).CopyTo(newFat, c * 4);
        }
        p.UsedClusters = used;
        for (int n = 0; n < G.Nf; n++)
            for (long o = 0; o < newSize; o += 4 << 20)
            {
                int len = (int)Math.Min(4 << 20, newSize - o);
                var seg = new byte[len];
                Array.Copy(newFat, o, seg, 0, len);
                p.Writes.Add(((G.Rsv + n * p.NewFatSz) * G.Bps + o, seg));
            }
        var dirFix = new Dictionary<long, byte[]>();
        foreach (var (dir, off, oldT) in refs)
        {
            long newT = Map(oldT) - shift;
            if (newT == oldT) continue;
            if (!dirFix.TryGetValue(dir, out var buf2)) { buf2 = new byte[G.Cs]; Rd(dev, G.Heap * G.Bps + (dir - 2) * G.Cs, buf2, G.Cs); dirFix[dir] = buf2; }
            BitConverter.GetBytes((ushort)(newT >> 16)).CopyTo(buf2, off + 20);
            BitConverter.GetBytes((ushort)(newT & 0xFFFF)).CopyTo(buf2, off + 26);
        }
        // The patched directory is written at the old-heap offset of its moved copy, which is the
        // spot its new number addresses.
        foreach (var (dir, b2) in dirFix) p.Writes.Add((G.Heap * G.Bps + (Map(dir) - 2) * G.Cs, b2));
        var vb = new byte[G.Bps];
        Rd(dev, 0, vb, G.Bps);
        // TotSec16 is zeroed so TotSec32 applies; the root cluster is renumbered like any other.
        BitConverter.GetBytes((ushort)0).CopyTo(vb, 19);
        BitConverter.GetBytes((uint)p.NewTot).CopyTo(vb, 32);
        BitConverter.GetBytes((uint)p.NewFatSz).CopyTo(vb, 36);
        BitConverter.GetBytes((uint)(Map(G.Root) - shift)).CopyTo(vb, 44);
        p.Writes.Add((0, vb));
        if (G.BkBoot > 0 && G.BkBoot < G.Rsv) p.Writes.Add((G.BkBoot * (long)G.Bps, vb));
        foreach (int sec in new[] { G.FsInfo, G.BkBoot > 0 ? G.BkBoot + G.FsInfo : 0 })
            if (sec > 0 && sec < G.Rsv)
            {
                var f = new byte[G.Bps];
                Rd(dev, sec * (long)G.Bps, f, G.Bps);
                if (BitConverter.ToUInt32(f, 0) == 0x41615252 && BitConverter.ToUInt32(f, 484) == 0x61417272)
                {
                    // The free count is the new cluster count minus used; next-free is set to
                    // 0xFFFFFFFF, giving no hint.
                    BitConverter.GetBytes((uint)(p.NewClusters - used)).CopyTo(f, 488);
                    BitConverter.GetBytes(0xFFFFFFFF).CopyTo(f, 492);
                    p.Writes.Add((sec * (long)G.Bps, f));
                }
            }
        p.Summary = $"FAT32 {PartFmt.Size(G.Tot * G.Bps)} → {PartFmt.Size(p.NewTot * G.Bps)} · dời {p.Moves.Count} cluster ({PartFmt.Size(p.Moves.Count * (long)Cs)})"
            + (shift > 0 ? $" · nới bảng FAT +{hGrow} sector/bản, đánh số lại cluster (−{shift})" : "") + $" · ghi metadata {p.Writes.Count} mục";
        return p;
    }

    /// <summary>Sao chép dữ liệu các cluster cần dời theo lô liên tiếp (tối đa 8 MB), đọc lại để kiểm tra; sai lệch thì dừng trước khi sửa metadata.</summary>
    public static void CopyMoved(IBlockDevice dev, Plan p, Action<double>? progress = null)
    {
        Geo G = p.Old;
        int Cs = G.Cs;
        // A batch is as many clusters as fit in 8 MB, at least one; 32 KB clusters give 256.
        int batch = Math.Max(1, 8_388_608 / Cs);
        var a = new byte[batch * Cs]; var v = new byte[batch * Cs];
        int i = 0, n = p.Moves.Count;
        while (i < n)
        {
            var (os, ns) = p.Moves[i];
            int run = 1;
            // A run grows while source and destination both advance by exactly one cluster.
            for (; i + run < n && run < batch && p.Moves[i + run].Src == os + run && p.Moves[i + run].Dst == ns + run; run++) ;
            int len = run * Cs;
            long posS = G.Heap * G.Bps + (os - 2) * (long)Cs, posD = G.Heap * G.Bps + (ns - 2) * (long)Cs;
            // Each run is read, written, read back and compared, so a mismatch stops before any
            // Plan.Writes buffer is applied.
            Rd(dev, posS, a, len);
            dev.Write(posD, a, len);
            Rd(dev, posD, v, len);
            if (!a.AsSpan(0, len).SequenceEqual(v.AsSpan(0, len)))
                throw new IOException($"Đọc lại không khớp khi dời cluster {os} → {ns} ({run} cluster). Chưa sửa metadata - ổ nguyên vẹn.");
            i += run;
            progress?.Invoke((double)i / Math.Max(1, n));
        }
        dev.Flush();
    }

    private static long Gcd(long x, long y) { while (y != 0) { (x, y) = (y, x % y); } return x; }

    /// <summary>
    /// Reads 4096-byte aligned blocks of up to 8 MB and copies out only the requested span.
    /// Example: off 3072, len 512 gives skip 3072 and read 4096, and 512 bytes are copied.
    /// </summary>
    private static void Rd(IBlockDevice dev, long off, byte[] dst, int len)
    {
        int o = 0;
        while (o < len)
        {
            long a = (off + o) / 4096 * 4096;
            int skip = (int)(off + o - a);
            int seg = Math.Min(len - o, (8 << 20) - skip);
            int read = (skip + seg + 4095) / 4096 * 4096;
            var tmp = new byte[read];
            dev.Read(a, tmp, read);
            Array.Copy(tmp, skip, dst, o, seg);
            o += seg;
        }
    }
}
