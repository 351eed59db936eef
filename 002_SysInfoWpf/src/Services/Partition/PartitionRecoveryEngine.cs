namespace SysInfoWpf.Services.Partition;

/// <summary>
/// Cứu mất phân vùng kỹ hơn: quét TOÀN BỘ vùng theo từng sector tìm boot sector NTFS/FAT32/exFAT
/// (kể cả BẢN SAO boot sector để suy ra vị trí phân vùng có boot sector đầu bị ghi đè), bỏ các kết quả chồng lấn.
/// </summary>
public static class PartitionRecoveryEngine
{
    /// <summary>
    /// The chunk is 8 MiB and one buffer is reused for every read.
    /// </summary>
    private const int Chunk = 8 * 1024 * 1024;

    public static List<LostPartition> ScanFull(IBlockDevice dev, IEnumerable<(long start, long length)> regions,
        int sector, Action<double> progress, CancellationToken ct)
    {
        sector = Math.Max(512, sector);
        var found = new List<LostPartition>();
        var regs = regions.ToList();
        long total = 0;
        foreach (var (_, l) in regs) total += l;
        long scanned = 0;
        var buf = new byte[Chunk];
        foreach (var (rs, rl) in regs)
        {
            long start = rs, end = Math.Min(rs + rl, dev.Length);
            long pos = ((start + sector - 1) / sector) * sector;
            while (pos + sector <= end)
            {
                ct.ThrowIfCancellationRequested();
                int n = (int)Math.Min((long)Chunk, end - pos);
                // The chunk is trimmed to whole sectors. A tail shorter than one sector ends this
                // region.
                n -= n % sector;
                if (n < sector) break;
                // An unreadable chunk is skipped whole but still counted as scanned, so progress
                // keeps moving.
                try { dev.Read(pos, buf, n); } catch { pos += n; scanned += n; continue; }
                long next = -1;
                for (int i = 0; i + sector <= n; i += sector)
                {
                    // The cheap in-buffer signature test runs first, because ProbeFull reads from
                    // the disk.
                    if (buf[i + 510] != 0x55 || buf[i + 511] != 0xAA || !LooksLikeBoot(buf, i)) continue;
                    long off = pos + i;
                    var p = ProbeFull(dev, off, sector, rs);
                    // A partition may end up to 1 MiB past the region end. It is rejected if it
                    // overlaps any partition already found.
                    if (p != null && p.Size > 0 && p.Offset + p.Size <= end + (1L << 20)
                        && !found.Any(x => p.Offset < x.Offset + x.Size && x.Offset < p.Offset + p.Size))
                    { found.Add(p); next = p.Offset >= off ? ((p.Offset + p.Size + sector - 1) / sector) * sector : off + sector; break; }
                }
                // A hit always gives next > pos. Without a hit the whole chunk is skipped.
                if (next > pos) { scanned += next - pos; pos = next; }
                else { pos += n; scanned += n; }
                // Jumps over found partitions can push scanned past total, so the value is clamped
                // to 1.
                progress?.Invoke(Math.Min(1, scanned / (double)Math.Max(1, total)));
            }
        }
        return found;
    }

    public static List<LostPartition> ScanQuick(IBlockDevice dev, IEnumerable<(long start, long length)> regions,
        int sector, Action<double> progress, CancellationToken ct)
    {
        return PartitionScanner.Scan(dev, regions, sector, progress, ct);
    }

    private static bool LooksLikeBoot(byte[] b, int s)
    {
        // These are the OEM names at offset 3, plus the FAT32 type string at offset 82.
        return (b[s + 3] == 'N' && b[s + 4] == 'T' && b[s + 5] == 'F' && b[s + 6] == 'S')
            || (b[s + 3] == 'E' && b[s + 4] == 'X' && b[s + 5] == 'F' && b[s + 6] == 'A' && b[s + 7] == 'T')
            || (b[s + 82] == 'F' && b[s + 83] == 'A' && b[s + 84] == 'T' && b[s + 85] == '3' && b[s + 86] == '2');
    }

    /// <summary>
    /// Probe chuẩn + xử lý khi BOOT SECTOR ĐẦU BỊ GHI ĐÈ: nếu boot sector ở off không có bản sao khớp, coi nó có thể
    /// là BẢN SAO và suy ra vị trí đầu phân vùng TRƯỚC nó (NTFS: bản sao ở cuối vùng; FAT32: theo trường sector
    /// bản sao trong BPB; exFAT: sector 12). Sanity BPB (cấu trúc định dạng) để loại false-positive trên
    /// tệp chứa boot sector mồi (ISO/VHD khởi động).
    /// </summary>
    public static LostPartition ProbeFull(IBlockDevice dev, long off, int sector, long regionStart)
    {
        var item = PartitionScanner.Probe(dev, off, sector);
        if (item == null) return null;
        item.Source = "Boot sector";
        // A matching backup already confirms the partition, so none of the checks below apply.
        if (item.Strong) return item;
        // chưa thấy bản sao khớp → đọc + sanity rồi mới tin boot sector ở off
        var orig = new byte[System.Math.Max(512, sector)];
        try { dev.Read(off, orig, orig.Length); } catch { return null; }
        if (!BpbSane(orig, item.FileSystem, item.Size)) return null;
        // exFAT stores bytes per sector as a power of two at offset 108. The others use the 16-bit
        // field at offset 11.
        int bps = (int)(item.FileSystem == "exFAT" ? (1u << orig[108]) : BitConverter.ToUInt16(orig, 11));
        long shift;
        // The sector is treated as the NTFS backup in the last sector. For example, size 100 MiB
        // and bps 512 gives start = off − 104857088.
        if (item.FileSystem == "NTFS") shift = item.Size - bps;                       // NTFS: boot sao ở cuối vùng
        else if (item.FileSystem == "FAT32")
        {
            int rel = BitConverter.ToUInt16(orig, 50); // sector chứa bản sao boot sector
            // The FAT32 backup-sector number must be 1..63. Otherwise shift stays 0 and the item
            // is returned as is.
            shift = (rel > 0 && rel < 64) ? (long)rel * bps : 0;
        }
        else shift = 12L * bps;                                                       // exFAT: boot sao ở sector 12
        long start = off - shift;
        // The inferred start must lie in the region, be sector-aligned and come before off. There
        // must also be no recognisable boot sector there, because the scan would find one itself.
        if (shift > 0 && start >= regionStart && start % sector == 0 && start < off
            && PartitionScanner.Probe(dev, start, sector) == null)
            return new LostPartition { Offset = start, Size = item.Size, FileSystem = item.FileSystem, Strong = false,
                Source = "Bản sao boot sector", Evidence = "tìm thấy BẢN SAO boot sector " + item.FileSystem
                    + " - boot sector ĐẦU vùng đã hỏng / bị ghi đè; vị trí đầu suy ra từ bản sao" };
        // Otherwise the boot sector at off is kept as a weak result that passed the BPB checks.
        return item;
    }

    private static bool IsPow2(int v) => v > 0 && (v & (v - 1)) == 0;

    public static bool BpbSane(byte[] b, string fs, long size)
    {
        // Anything under 1 MiB is rejected for every file system.
        if (size < (1L << 20)) return false;
        switch (fs)
        {
            case "NTFS":
            {
                int bps = BitConverter.ToUInt16(b, 11);
                int spc = b[13];
                if (bps < 512 || bps > 4096 || !IsPow2(bps)) return false;
                if (!IsPow2(spc) || spc > 128)
                {
                    // spc values 240..255 encode the cluster size as 2^(256 − spc). For example,
                    // 244 gives 4096 bytes. Values 129..239 and 0 fail.
                    if (spc < 240) return false; // cụm lớn: lưu dạng 2^(256 - spc)
                }
                long total = BitConverter.ToInt64(b, 48);
                int clusterBytes = spc <= 128 ? spc * bps : (1 << (256 - spc));
                // The 64-bit value at offset 48, multiplied by the cluster bytes, must land inside
                // the volume.
                return total > 0 && (long)total * clusterBytes < size;
            }
            case "FAT32":
            {
                int bps = BitConverter.ToUInt16(b, 11), spc = b[13], reserved = BitConverter.ToUInt16(b, 14);
                int fats = b[16];
                if (bps < 512 || bps > 4096 || !IsPow2(bps) || !IsPow2(spc) || spc > 128) return false;
                if (reserved == 0 || fats < 1 || fats > 2) return false;
                if (BitConverter.ToUInt32(b, 44) < 2) return false; // RootCluster hợp lệ
                uint spf = BitConverter.ToUInt32(b, 36);
                return spf != 0;
            }
            case "exFAT":
            {
                int shift = b[108];
                if (shift < 9 || shift > 12) return false;
                int vps = b[109];
                // The sector shift plus the cluster shift must be at most 25, so a cluster is at
                // most 32 MiB.
                if (vps > 25 - shift) return false;
                return BitConverter.ToUInt32(b, 96) >= 2; // cụm thư mục gốc hợp lệ
            }
            default:
                return false;
        }
    }
    /// <summary>Bỏ những phân vùng trùng phân vùng hiện có; ghi tên phân vùng đang chồng lấn để giao diện tách rõ.</summary>
    public static List<LostPartition> Classify(IEnumerable<LostPartition> found, IEnumerable<(long offset, long size, string name)> existing)
    {
        var ex = existing.ToList();
        var r = new List<LostPartition>();
        foreach (var f in found)
        {
            // trùng VỊ TRÍ (lệch dưới 1 MB) và không lớn hơn phân vùng hiện có → phân vùng đó vẫn còn, bỏ qua.
            if (ex.Any(e => Math.Abs(e.offset - f.Offset) < (1L << 20) && f.Size <= e.size + (1L << 20))) continue;
            // With no overlap, the default tuple has a null name, which becomes "".
            var match = ex.FirstOrDefault(e => e.offset < f.Offset + f.Size && f.Offset < e.offset + e.size);
            f.OverlapWith = match.name ?? "";
            r.Add(f);
        }
        return r;
    }
}
