using System.Text;

namespace SysInfoWpf.Services.Partition;

/// <summary>
/// Texts of the partition table (name, file system, type, status; Vietnamese, translated by
/// PartitionText.T) and recognition of a file system or container from the first sectors of a
/// partition by its on-disk signatures.
/// </summary>
public static class PartitionLabels
{
    public static string Name(PartInfo p) => p.Title;

    public static string FileSystem(PartInfo p)
    {
        if (p.Kind == PartKind.Unallocated) return "—";
        var fs = (p.FileSystem ?? "").Trim();
        return fs.Length == 0 ? "RAW" : fs.ToUpperInvariant();
    }

    public static string Type(string style, PartInfo p)
    {
        if (p.Kind == PartKind.Unallocated) return "Chưa phân vùng";
        if (style == "MBR") return p.IsLogical ? "Logic" : "Chính";
        return p.Kind switch
        {
            PartKind.Esp => "GPT (EFI)",
            PartKind.Msr => "GPT (MSR)",
            PartKind.Recovery => "GPT (Recovery)",
            PartKind.OtherSystem => "GPT (Hệ thống)",
            _ => "GPT (Dữ liệu)",
        };
    }

    public static string Status(PartInfo p)
    {
        if (p.Kind == PartKind.Unallocated) return "—";
        var s = new List<string>();
        if (p.IsBoot) s.Add("Khởi động");
        if (p.IsSystem) s.Add("Hệ thống");
        if (p.IsActive) s.Add("Đang hoạt động");
        if (p.IsHidden) s.Add("Ẩn");
        return s.Count == 0 ? "Bình thường" : string.Join(", ", s);
    }

    /// <summary>
    /// The file system or container whose signature is in <paramref name="b"/> (the start of a
    /// partition), or "" when none is recognised.
    /// </summary>
    public static string Probe(byte[] b)
    {
        if (b == null || b.Length < 512) return "";
        if (Eq(b, 3, "-FVE-FS-")) return "BitLocker";
        if (Eq(b, 3, "NTFS    ")) return "NTFS";
        if (Eq(b, 3, "EXFAT   ")) return "exFAT";
        if (Eq(b, 3, "ReFS")) return "ReFS";
        if (Eq(b, 82, "FAT32   ")) return "FAT32";
        if (Eq(b, 54, "FAT16   ")) return "FAT16";
        if (Eq(b, 54, "FAT12   ")) return "FAT12";
        if (Eq(b, 0, "LUKS\u00BA\u00BE")) return "LUKS";
        if (Eq(b, 0, "XFSB")) return "XFS";
        if (b.Length >= 1024 + 58 && b[1024 + 56] == 0x53 && b[1024 + 57] == 0xEF) return "ext4";
        if (b.Length >= 1026 && ((b[1024] == (byte)'H' && b[1025] == (byte)'+') || (b[1024] == (byte)'H' && b[1025] == (byte)'X'))) return "HFS+";
        if (Eq(b, 32, "NXSB")) return "APFS";
        if (b.Length >= 65536 + 72 && Eq(b, 65536 + 64, "_BHRfS_M")) return "Btrfs";
        if (b.Length >= 4096 && Eq(b, 4086, "SWAPSPACE2")) return "Linux swap";
        if (IsMdMagic(b, 4096) || IsMdMagic(b, 0)) return "Linux RAID";
        return "";
    }

    /// <summary>Linux md RAID superblock magic 0xA92B4EFC (little-endian) at <paramref name="off"/>.</summary>
    public static bool IsMdMagic(byte[] b, int off) =>
        b != null && off >= 0 && off + 4 <= b.Length && BitConverter.ToUInt32(b, off) == 0xA92B4EFCu;

    /// <summary>
    /// True when a ZFS uberblock (magic 0x00BAB10C, either byte order) starts at a 1 KiB step
    /// inside b[start .. start+len).
    /// </summary>
    public static bool HasZfsUberblock(byte[] b, int start, int len)
    {
        if (b == null) return false;
        int end = Math.Min(b.Length, start + len);
        for (int o = Math.Max(0, start); o + 8 <= end; o += 1024)
        {
            ulong m = BitConverter.ToUInt64(b, o);
            if (m == 0x00BAB10CUL || m == 0x0CB1BA0000000000UL) return true;
        }
        return false;
    }

    private static bool Eq(byte[] b, int off, string s)
    {
        if (off < 0 || off + s.Length > b.Length) return false;
        for (int i = 0; i < s.Length; i++) if (b[off + i] != (byte)s[i]) return false;
        return true;
    }
}
