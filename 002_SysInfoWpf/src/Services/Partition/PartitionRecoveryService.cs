using System.Text;

namespace SysInfoWpf.Services.Partition;

/// <summary>Phân vùng bị mất tìm thấy trên đĩa: boot sector hợp lệ NHƯNG không có mục trong bảng phân vùng
/// (do xóa bảng phân vùng / ghi đè Master Boot Record…). Khôi phục = chỉ tạo lại mục phân vùng → dữ liệu còn nguyên.</summary>
public sealed class LostPartition
{
    public long Offset;
    public long Size;
    public string FileSystem = "";
    public bool Strong;          // bản sao boot sector khớp = chắc chắn đây là phân vùng
    public string Evidence = "";
    public string Source = "Boot sector"; // Boot sector | Bản sao boot sector (boot sector đầu bị hỏng, suy ra vị trí)
    public string OverlapWith = ""; // tên phân vùng hiện có đang chồng lấn cùng khoảng
}

/// <summary>
/// DÒ PHÂN VÙNG ĐÃ MẤT: duyệt vùng đĩa theo bước 1 MB (kèm các mốc track 63 / ranh cylinder CHS / ngay sau
/// phân vùng vừa tìm), tìm dấu boot sector NTFS/FAT32/exFAT, xác minh bằng bản sao boot sector, tìm thấy thì
/// nhảy ra sau phân vùng đó. Chỉ ĐỌC — không ghi gì lên đĩa.
/// </summary>
public static class PartitionScanner
{
    public const long CylinderSectors = 16065L; // 255 đầu × 63 sector: một cylinder CHS
    private const long MiB = 1L << 20;

    public static LostPartition Probe(IBlockDevice dev, long off, int sector)
    {
        var b = new byte[System.Math.Max(512, sector)];
        try { dev.Read(off, b, b.Length); } catch { return null; }
        if (b[510] != 0x55 || b[511] != 0xAA) return null;
        string oem = Encoding.ASCII.GetString(b, 3, 8);
        int bps = BitConverter.ToUInt16(b, 11);
        if (oem == "NTFS    " && bps >= 512 && bps <= 4096)
        {
            long total = BitConverter.ToInt64(b, 40);
            // The NTFS sector count at offset 40 excludes the backup boot sector, hence the +1.
            // For example, 204799 × 512 puts the backup at 104857088 and gives a size of 100 MiB.
            long size = (total + 1) * bps;
            var p = new LostPartition { Offset = off, Size = size, FileSystem = "NTFS", Strong = Same(dev, off + total * bps, b) };
            p.Evidence = p.Strong ? "boot sector NTFS + bản sao ở cuối vùng khớp" : "chỉ thấy boot sector NTFS (bản sao cuối vùng không khớp)";
            return p;
        }
        if (Encoding.ASCII.GetString(b, 82, 8) == "FAT32   " && bps >= 512)
        {
            long spf = BitConverter.ToUInt32(b, 32);
            // The size is the 32-bit count at offset 32 times bps. The backup is assumed to be at
            // sector 6.
            var p = new LostPartition { Offset = off, Size = spf * bps, FileSystem = "FAT32", Strong = Same(dev, off + 6L * bps, b) };
            p.Evidence = p.Strong ? "boot sector FAT32 + bản sao (sector 6) khớp" : "chỉ thấy boot sector FAT32";
            return p;
        }
        if (oem == "EXFAT   ")
        {
            int shift = b[108];
            if (shift < 9 || shift > 12) return null;
            // The volume length in sectors is at offset 72, shifted left by the sector shift. The
            // backup starts at sector 12.
            long total = BitConverter.ToInt64(b, 72) << shift;
            var p = new LostPartition { Offset = off, Size = total, FileSystem = "exFAT", Strong = Same(dev, off + (12L << shift), b) };
            p.Evidence = p.Strong ? "boot sector exFAT + bản sao (sector 12) khớp" : "chỉ thấy boot sector exFAT";
            return p;
        }
        return null;
    }

    private static bool Same(IBlockDevice dev, long off, byte[] a)
    {
        // A backup position beyond the device end can never make the result Strong.
        if (off < 0 || off + a.Length > dev.Length) return false;
        var b = new byte[a.Length];
        try { dev.Read(off, b, b.Length); } catch { return false; }
        // Bytes 106, 107 and 112 are skipped because exFAT lets the volume flags and
        // percent-in-use differ between the main and backup copies.
        for (int i = 0; i < a.Length; i++) if (i != 106 && i != 107 && i != 112 && a[i] != b[i]) return false;
        return true;
    }

    public static List<LostPartition> Scan(IBlockDevice dev, IEnumerable<(long start, long length)> regions, int sector,
        Action<double> progress = null, CancellationToken ct = default)
    {
        var found = new List<LostPartition>();
        var regs = regions.ToList();
        long total = 0; foreach (var (_, l) in regs) total += l;
        long scanned = 0;
        sector = System.Math.Max(512, sector);
        long cyl = CylinderSectors * sector, track = 63L * sector;
        // đọc trước song song (nếu thiết bị hỗ trợ) để bỏ qua nhanh các mốc không có dấu boot sector
        using var pre = Prefetch.TryCreate(dev, sector);
        foreach (var (rs, rl) in regs)
        {
            long end = rs + rl;
            // các mốc cần dò thêm ngoài bước 1 MB: sector 63 (track đầu), ranh cylinder CHS, ngay sau phân vùng vừa tìm
            var extra = new SortedSet<long>();
            // Sector 63 (byte 32256 at 512-byte sectors) is probed only when it lies in this
            // region.
            if (rs <= 63L * sector && 63L * sector < end) extra.Add(63L * sector);
            // This is the first cylinder boundary at or after rs, and never below one cylinder.
            long extraStep = System.Math.Max(cyl, (rs + cyl - 1) / cyl * cyl);
            long p = ((rs + MiB - 1) / MiB) * MiB;
            // The loop keeps running after p reaches end so that pending extra marks are still
            // probed.
            while (p < end || extra.Count > 0)
            {
                ct.ThrowIfCancellationRequested();
                // Cylinder marks are added only up to the next 1 MiB step. Multiples of 1 MiB are
                // left to the main grid.
                while (extraStep < Math.Min(p + MiB, end))
                {
                    if (extraStep % MiB != 0) extra.Add(extraStep);
                    extraStep += cyl;
                }
                // Extra marks below p are probed first, so positions are visited in ascending
                // order.
                if (extra.Count > 0 && (extra.Min < p || p >= end))
                {
                    long at = extra.Min; extra.Remove(at);
                    if (at >= end) { extra.Clear(); continue; }
                    if (found.Any(x => at >= x.Offset && at < x.Offset + x.Size)) continue; // đã thuộc phân vùng vừa tìm
                    if (TryAdd(at, out var hit2))
                    {
                        found.Add(hit2); AddExtras(hit2);
                        if (p >= hit2.Offset + hit2.Size) continue; // p đã ở sau phân vùng → giữ nguyên
                        p = PartFmt.AlignUp(hit2.Offset + hit2.Size); // nhảy ra sau phân vùng
                    }
                    continue;
                }
                if (p >= end) break;
                if (TryAdd(p, out var hit))
                {
                    found.Add(hit);
                    AddExtras(hit);
                    p = PartFmt.AlignUp(hit.Offset + hit.Size);      // nhảy ra sau phân vùng vừa tìm
                    extra.RemoveWhere(x => x < p && x >= hit.Offset); // mốc nằm trong phân vùng vừa tìm → bỏ
                }
                else
                {
                    p += MiB; scanned += MiB;
                    // Progress is reported every 256 MiB of grid steps. Jumps over partitions are
                    // not added to scanned.
                    if (progress != null && scanned % (256L * MiB) == 0) progress(Math.Min(1, scanned / (double)Math.Max(1, total)));
                }
            }
            bool TryAdd(long at, out LostPartition c)
            {
                c = null;
                if (pre != null && !pre.MayHaveBoot(at, end)) return false; // đọc trước cho biết không có dấu boot sector → bỏ qua
                c = PartitionScanner.Probe(dev, at, sector);
                // Unlike ScanFull, a partition must end within the region with no 1 MiB slack.
                return c != null && c.Size > 0 && c.Offset + c.Size <= end;
            }
            void AddExtras(LostPartition c)
            {
                long a = (c.Offset + c.Size + sector - 1) / sector * sector;
                // After a hit, the next marks are the sector-aligned end, the next track, the next
                // cylinder boundary and one track past that. 1 MiB multiples are skipped.
                foreach (long x in new[] { a, (a + track - 1) / track * track, (a + cyl - 1) / cyl * cyl, (a + cyl - 1) / cyl * cyl + track })
                    if (x < end && x % MiB != 0) extra.Add(x);
            }
        }
        return found;
    }

    /// <summary>Đọc trước song song bằng nhiều bản sao chỉ-đọc của thiết bị: mỗi lần đọc cả một cửa 512 MB các mốc dò
    /// và nhớ kết quả. Thiết bị không hỗ trợ đọc song song (hoặc không tạo đủ 2 bản sao) → không dùng.</summary>
    private sealed class Prefetch : IDisposable
    {
        private const long Window = 512L << 20; // mỗi lần đọc bao một cửa 512 MB rồi dò trong đó
        private readonly IBlockDevice[] _devs;
        private readonly int _sec;
        private readonly long _cyl;
        // kết quả đã dò theo vị trí; vượt 200.000 mục thì xóa để giới hạn bộ nhớ
        private readonly Dictionary<long, bool> _known = new();

        private Prefetch(IBlockDevice[] d, int sec) { _devs = d; _sec = sec; _cyl = 16065L * sec; }

        public static Prefetch TryCreate(IBlockDevice dev, int sec)
        {
            if (dev is not IParallelReadable p) return null;
            var list = new List<IBlockDevice>();
            // Up to 8 read-only clones are made. With fewer than 2, no prefetch is used.
            for (int i = 0; i < 8; i++) { var c = p.CloneReadOnly(); if (c == null) break; list.Add(c); }
            if (list.Count < 2) { foreach (var c in list) c.Dispose(); return null; }
            return new Prefetch(list.ToArray(), sec);
        }

        public bool MayHaveBoot(long at, long end)
        {
            if (_known.TryGetValue(at, out var cached)) return cached;
            long w0 = at, w1 = Math.Min(end, w0 + Window);
            var pos = new List<long> { w0 };
            // The window covers at plus every 1 MiB multiple and every non-MiB cylinder boundary
            // in the next 512 MiB. Track-63 and post-partition marks are not in it, so they open
            // new windows.
            for (long q = (w0 / MiB + 1) * MiB; q < w1; q += MiB) pos.Add(q);
            for (long q = (w0 / _cyl + 1) * _cyl; q < w1; q += _cyl) if (q % MiB != 0) pos.Add(q);
            var hit = new bool[pos.Count];
            int n = _devs.Length;
            // Clone k reads positions k, k+n, …, so each device is used by only one thread.
            Parallel.For(0, n, new ParallelOptions { MaxDegreeOfParallelism = n }, k =>
            {
                var b = new byte[System.Math.Max(512, _sec)];
                for (int i = k; i < pos.Count; i += n)
                {
                    // A read error counts as a possible hit, leaving the decision to Probe.
                    try { _devs[k].Read(pos[i], b, b.Length); } catch { hit[i] = true; continue; }
                    hit[i] = b[510] == 0x55 && b[511] == 0xAA
                          && ((b[3] == 'N' && b[4] == 'T' && b[5] == 'F' && b[6] == 'S')
                           || (b[3] == 'E' && b[4] == 'X' && b[5] == 'F' && b[6] == 'A' && b[7] == 'T')
                           || (b[82] == 'F' && b[83] == 'A' && b[84] == 'T' && b[85] == '3' && b[86] == '2'));
                }
            });
            if (_known.Count > 200_000) _known.Clear(); // giữ bộ nhớ ổn định
            for (int i = 0; i < pos.Count; i++) _known[pos[i]] = hit[i];
            // Only the answer for at is returned. The rest of the window is kept for later calls.
            return hit[0];
        }
        public void Dispose() { foreach (var d in _devs) { try { d.Dispose(); } catch { } } }
    }
}
