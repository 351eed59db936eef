using System.Globalization;
using System.IO;
using System.Text;

namespace SysInfoWpf.Services.Partition;

/// <summary>
/// Định dạng FAT32 theo bố cục Microsoft, tính toán thuần C#.
/// </summary>
public static class Fat32Format
{
    /// <summary>Phân cụm FAT32 (Microsoft): 65 525 .. 268 435 445 cluster dữ liệu.</summary>
    public const uint MinClusters = 65525u, MaxClusters = 268435445u;

    /// <summary>Cluster mặc định theo dung lượng phân vùng (bảng Microsoft).</summary>
    public static int DefaultClusterBytes(long size) =>
        size <= 260L * 1024 * 1024 ? 512 :
        size <= 8L * (1L << 30) ? 4096 :
        size <= 16L * (1L << 30) ? 8192 :
        size <= 32L * (1L << 30) ? 16384 : 32768;

    /// <summary>
    /// Sector counts are relative to the partition start. Data begins after the reserved area and
    /// two FAT copies: 38 reserved sectors plus 2×977 FAT sectors puts data at sector 1992.
    /// </summary>
    public sealed class Plan
    {
        public int BytesPerSector;
        public int SectorsPerCluster;
        public int ReservedSectors;
        public uint TotalSectors;
        public uint FatSectors;
        public uint Clusters;
        public long ClusterBytes => (long)BytesPerSector * SectorsPerCluster;
        public long DataStartSector => ReservedSectors + 2L * FatSectors;
        public string Summary =>
            $"FAT32 · cluster {ClusterBytes / 1024} KB · {Clusters.ToString("N0", CultureInfo.InvariantCulture)} cluster · FAT {PartFmt.Size(FatSectors * BytesPerSector)}";
    }

    /// <summary>
    /// Tính tham số định dạng (reserved ≥ 32, 2 bản FAT, vùng dữ liệu căn theo cluster).
    /// clusterBytes = 0: tự chọn theo kích thước phân vùng và tự chỉnh cỡ cluster nếu số cluster ra ngoài giới hạn FAT32.
    /// </summary>
    public static Plan Compute(long partSize, int bytesPerSector, int clusterBytes = 0)
    {
        if (bytesPerSector is not (512 or 1024 or 2048 or 4096))
            throw new ArgumentException("Cỡ sector không hỗ trợ: " + bytesPerSector);
        long tot = partSize / bytesPerSector;
        // TotalSectors is written as a 32-bit field, so a sector count larger than uint can hold
        // is refused.
        if (tot > 0xFFFFFFFFL)
            throw new InvalidOperationException($"Phân vùng quá lớn cho FAT32 (tối đa {PartFmt.Size(0xFFFFFFFFL * bytesPerSector)} với sector {bytesPerSector} byte).");
        // Here spc still holds bytes per cluster; Try receives spc / bytesPerSector.
        int spc = clusterBytes > 0 ? clusterBytes : DefaultClusterBytes(partSize);
        spc = Math.Max(spc, bytesPerSector);                       // cluster ít nhất 1 sector
        // The cluster size must be a power of two no larger than 64 KB.
        if (spc > 65536 || (spc & (spc - 1)) != 0)
            throw new ArgumentException("Cỡ cluster không hợp lệ: " + spc);
        // In automatic mode the cluster doubles when there are too many clusters and halves when
        // there are too few. An explicit clusterBytes throws instead of adjusting.
        while (true)
        {
            var plan = Try((uint)tot, bytesPerSector, spc / bytesPerSector);
            if (plan.Clusters > MaxClusters)
            {
                if (clusterBytes > 0 || (spc / bytesPerSector) * bytesPerSector >= 65536)
                    throw new InvalidOperationException("Phân vùng quá lớn cho cỡ cluster này.");
                spc *= 2;
            }
            else if (plan.Clusters < MinClusters)
            {
                if (clusterBytes > 0 || spc / bytesPerSector == 1)
                    throw new InvalidOperationException($"Phân vùng quá nhỏ cho FAT32 (cần ít nhất ~{PartFmt.Size((MinClusters + 200) * (long)bytesPerSector)}).");
                spc /= 2;
            }
            else return plan;
        }
    }

    /// <summary>bps = byte/sector, spc = sector/cluster. Lặp tới khi cỡ FAT ổn định và vùng dữ liệu căn cluster.</summary>
    private static Plan Try(uint tot, int bps, int spc)
    {
        int reserved = 32; uint fat = 0;
        for (int pass = 0; pass < 8; pass++)
        {
            // Growing the FAT shrinks the data area, so the sizes are iterated. With 1,000,000
            // sectors of 512 B and 8 sectors per cluster, the FAT goes from 0 to 977 sectors; the
            // next pass needs only 975, so 977 stays.
            for (int it = 0; it < 64; it++)
            {
                long clusters = ((long)tot - reserved - 2L * fat) / spc;
                if (clusters < 0) clusters = 0;
                uint need = (uint)(((clusters + 2) * 4 + bps - 1) / bps);
                if (need <= fat) break;
                fat = need;
            }
            long data = reserved + 2L * fat;
            // Reserved sectors are padded so the data area starts on a cluster boundary. In that
            // example 32 + 1954 = 1986 gets 6 more, giving 38 reserved sectors, and the FAT size
            // is then rechecked.
            int pad = (int)((spc - data % spc) % spc);
            if (pad == 0) break;
            reserved += pad;
            // Padding is capped at 32 + spc. Past that cap the last pad is undone and alignment is
            // given up.
            if (reserved > 32 + spc) { reserved -= pad; break; }
        }
        long clTot = ((long)tot - reserved - 2L * fat) / spc;
        return new Plan
        {
            BytesPerSector = bps,
            SectorsPerCluster = spc,
            ReservedSectors = reserved,
            TotalSectors = tot,
            FatSectors = fat,
            Clusters = (uint)Math.Max(0, Math.Min(clTot, (long)uint.MaxValue))
        };
    }

    /// <summary>Volume label: tiếng Việt bỏ dấu, chỉ A‑Z 0‑9 khoảng trắng _ -, tối đa 11 ký tự.</summary>
    public static string Label(string? s)
    {
        // 'đ' has no decomposition under FormD, so it is mapped by hand.
        s = (s ?? "").Replace('đ', 'd').Replace('Đ', 'D');
        var decomposed = s.Normalize(NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder();
        foreach (var c in decomposed)
        {
            // After FormD, accents are separate marks, so dropping them turns 'Ế' into 'E'. Other
            // characters outside the allowed set are dropped silently, and null gives an empty
            // label.
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            char u = char.ToUpperInvariant(c);
            if (u is >= 'A' and <= 'Z' or >= '0' and <= '9' or ' ' or '_' or '-') sb.Append(u);
        }
        string t = sb.ToString().Trim();
        // Trailing spaces left by the cut are trimmed as well.
        if (t.Length > 11) t = t[..11].TrimEnd();
        return t;
    }

    /// <summary>
    /// Định dạng FAT32 in‑place trên IBlockDevice: xoá đầu phân vùng, ghi 2 bản FAT
    /// với cluster gốc, boot sector + FSInfo (dự phòng + chính),
    /// volume‑ID ở vị trí FAT32 (0x43), entry nhãn, chữ ký "FAT32".
    /// progress: 0‑1. Trả về Plan.
    /// </summary>
    public static Plan Format(IBlockDevice dev, long partOffset, long partSize,
                              int bytesPerSector, string? label, uint serial,
                              int clusterBytes = 0, Action<double>? progress = null)
    {
        var plan = Compute(partSize, bytesPerSector, clusterBytes);
        int bps = plan.BytesPerSector;
        if (partOffset % bps != 0)
            throw new ArgumentException("Vị trí phân vùng không căn sector.");
        string lab = Label(label);
        // Sector 0 is excluded here. It is zeroed first and receives the new boot sector only at
        // the very end.
        long meta = partOffset + bps;
        // The zeroed range covers the reserved sectors, both FATs and the first data cluster,
        // which becomes the root directory.
        long dataEnd = partOffset + (plan.DataStartSector + plan.SectorsPerCluster) * bps;
        const int Chunk = 1 << 20;
        var zero = new byte[Chunk];
        var tmp = new byte[bps];
        long backup = -1;
        try
        {
            // The old boot sector is read only to locate an NTFS backup boot sector to wipe.
            dev.Read(partOffset, tmp, bps);
            var kind = BootGeometry.Detect(tmp);
            if (kind == BootFsKind.Ntfs)
            {
                long bk = BootGeometry.BackupOffset(tmp, kind);
                if (bk > 0 && bk % bps == 0 && bk + bps <= partSize) backup = partOffset + bk;
            }
        }
        catch (IOException) { }   // phân vùng trắng → coi như không có boot cũ
        dev.Write(partOffset, zero, bps);                  // xoá VBR cũ
        if (backup > partOffset) dev.Write(backup, zero, bps); // boot NTFS dự phòng cuối phân vùng
        long lastSector = partOffset + (partSize / bps - 1) * bps; // sector cuối phân vùng
        // This is skipped when the last sector is the NTFS backup already zeroed above.
        if (lastSector > partOffset && lastSector != backup) dev.Write(lastSector, zero, bps);
        dev.Flush();
        long z = 0, total = dataEnd - meta;
        for (long pos = meta; pos < dataEnd; pos += Chunk)
        {
            int len = (int)Math.Min(Chunk, dataEnd - pos);
            dev.Write(pos, zero, len);
            z += len;
            // Zeroing accounts for 90% of the reported progress.
            progress?.Invoke(0.9 * z / Math.Max(1, total));
        }
        var fat = new byte[bps];
        // Only the first FAT sector needs entries, because the rest of both FATs was zeroed above.
        BitConverter.GetBytes(0x0FFFFFF8u).CopyTo(fat, 0);   // FAT[0] media
        BitConverter.GetBytes(0x0FFFFFFFu).CopyTo(fat, 4);   // FAT[1] EOC
        // The root directory is a single cluster, matching RootClus = 2 in the boot sector.
        BitConverter.GetBytes(0x0FFFFFFFu).CopyTo(fat, 8);   // cluster gốc = EOC
        for (int n = 0; n < 2; n++)
            dev.Write(partOffset + (plan.ReservedSectors + n * (long)plan.FatSectors) * bps, fat, bps);
        if (lab.Length > 0)
        {
            // The label entry is the first entry of the root cluster, which starts at
            // DataStartSector.
            var ent = new byte[bps];
            System.Text.Encoding.ASCII.GetBytes(lab.PadRight(11)).CopyTo(ent, 0);
            ent[11] = 0x08;  // volume label
            var now = DateTime.Now;
            ushort t = (ushort)((now.Hour << 11) | (now.Minute << 5) | (now.Second / 2));
            // Years count from 1980, so an earlier clock is clamped; the time field stores seconds
            // in two-second units.
            ushort d = (ushort)(((Math.Max(1980, now.Year) - 1980) << 9) | (now.Month << 5) | now.Day);
            BitConverter.GetBytes(t).CopyTo(ent, 22);
            BitConverter.GetBytes(d).CopyTo(ent, 24);
            dev.Write(partOffset + plan.DataStartSector * bps, ent, bps);
        }
        var boot = BootSector(plan, partOffset / bps, serial, lab);
        var fsinfo = FsInfo(plan);
        var zero2 = new byte[bps]; zero2[510] = 0x55; zero2[511] = 0xAA;
        // Sectors 6–8 mirror sectors 0–2, matching the backup boot sector field set to 6.
        dev.Write(partOffset + 6L * bps, boot, bps);       // boot dự phòng (sector 6/7/8)
        dev.Write(partOffset + 7L * bps, fsinfo, bps);
        dev.Write(partOffset + 8L * bps, zero2, bps);
        dev.Write(partOffset + 1L * bps, fsinfo, bps);     // FSInfo chính
        dev.Write(partOffset + 2L * bps, zero2, bps);      // sector dự phòng của chính
        dev.Flush();
        // Until this write, sector 0 stays zeroed, so an interrupted format leaves no partial
        // FAT32 boot sector at the start.
        dev.Write(partOffset, boot, bps);                  // boot chính commit sau → thử lại an toàn
        dev.Flush(); progress?.Invoke(1.0);
        return plan;
    }

    /// <summary>Boot sector FAT32 Microsoft: BPB + volume‑ID + loader + chữ ký FAT32 + 55 AA.</summary>
    public static byte[] BootSector(Plan p, long hiddenSectors, uint serial, string? label)
    {
        int bps = p.BytesPerSector;
        var s = new byte[bps];
        s[0] = 0xEB; s[1] = 0x58; s[2] = 0x90;
        System.Text.Encoding.ASCII.GetBytes("MSDOS5.0").CopyTo(s, 3);
        BitConverter.GetBytes((ushort)bps).CopyTo(s, 11);
        s[13] = (byte)p.SectorsPerCluster;
        BitConverter.GetBytes((ushort)p.ReservedSectors).CopyTo(s, 14);
        s[16] = 2;                       // 2 bản FAT
        // [17],[19],[22]: RootEntCnt/TotSec16/FATSz16 = 0 (FAT32)
        s[21] = 0xF8;
        BitConverter.GetBytes((ushort)63).CopyTo(s, 24);
        BitConverter.GetBytes((ushort)255).CopyTo(s, 26);
        // Hidden sectors hold the partition start in sectors, clamped to 32 bits.
        BitConverter.GetBytes((uint)Math.Min(hiddenSectors, 0xFFFFFFFFL)).CopyTo(s, 28);
        BitConverter.GetBytes(p.TotalSectors).CopyTo(s, 32);
        BitConverter.GetBytes(p.FatSectors).CopyTo(s, 36);
        BitConverter.GetBytes(2u).CopyTo(s, 44);         // RootClus
        BitConverter.GetBytes((ushort)1).CopyTo(s, 48);  // FSInfo
        BitConverter.GetBytes((ushort)6).CopyTo(s, 50);  // bản sao boot sector
        s[64] = 0x80; s[66] = 0x29;                      // ổ đĩa cứng, boot signature 29h
        BitConverter.GetBytes(serial).CopyTo(s, 67);
        // An empty label is written as "NO NAME".
        System.Text.Encoding.ASCII.GetBytes((label.Length > 0 ? label : "NO NAME").PadRight(11)).CopyTo(s, 71);
        System.Text.Encoding.ASCII.GetBytes("FAT32   ").CopyTo(s, 82);
        var msg = System.Text.Encoding.ASCII.GetBytes("Khong phai o khoi dong.\r\n\0");
        byte[] code = {
            0xFA,0x31,0xC0,0x8E,0xD8,0x8E,0xC0,0xFB,0xBE,0x77,0x7C,0xAC,0x08,0xC0,0x74,0x06,
            0xB4,0x0E,0xCD,0x10,0xEB,0xF5,0xCD,0x18,0xEB,0xFE
        };
        Array.Copy(code, 0, s, 90, code.Length);
        // The message starts at offset 119, after the 29 bytes kept for the code at offset 90.
        Array.Copy(msg, 0, s, 90 + 29, Math.Min(msg.Length, 510 - 510 % 1 - (90 + 29)));
        s[510] = 0x55; s[511] = 0xAA;
        return s;
    }

    /// <summary>Sector FSInfo (chính & bản sao): free = số cluster − 1 (cluster gốc), next free = 3.</summary>
    public static byte[] FsInfo(Plan p)
    {
        var s = new byte[p.BytesPerSector];
        BitConverter.GetBytes(0x41615252u).CopyTo(s, 0);
        BitConverter.GetBytes(0x61417272u).CopyTo(s, 484);
        // The free count excludes cluster 2, which the root directory uses; the next-free hint
        // starts at 3.
        BitConverter.GetBytes(p.Clusters - 1).CopyTo(s, 488);
        BitConverter.GetBytes(3u).CopyTo(s, 492);
        BitConverter.GetBytes(0xAA550000u).CopyTo(s, 508);
        return s;
    }

    /// <summary>Volume serial tạo từ ngày giờ hiện tại.</summary>
    public static uint NewSerial()
    {
        var now = DateTime.Now;
        uint lo = (uint)(now.Day + (now.Month << 8) + (now.Millisecond / 10 + (now.Second << 8)));
        // The high word keeps only the low 16 bits of minute + hour·256 + year, and the low word
        // keeps 16 bits of its own sum.
        return (uint)((now.Minute + (now.Hour << 8) + now.Year) << 16) | (lo & 0xFFFFu);
    }
}
