/*
 * Recovers GPT partition lists from a block device. Read tries the header at LBA 1 and the header
 * at the last LBA. TryHeader checks each header's signature, sizes and two CRC-32 values before it
 * parses the entry array. Missing then compares the chosen table's entries with the current
 * partition offsets and treats any entry within 1 MiB of one as still present.
 */
using System.Text;

namespace SysInfoWpf.Services.Partition;

/// <summary>
/// Đọc bảng phân vùng GPT sống sót trên ổ: header chính (LBA 1) + header DỰ PHÒNG (LBA cuối).
/// </summary>
public static class GptRecovery
{
    public static uint Crc32(byte[] b, int len)
    {
        // Builds the reflected CRC-32 table (polynomial 0xEDB88320) on first use; later calls
        // reuse _tab.
        if (_tab == null) { var t = new uint[256]; for (uint i = 0; i < 256; i++) { uint c = i; for (int j = 0; j < 8; j++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : (c >> 1); t[i] = c; } _tab = t; }
        uint crc = 0xFFFFFFFF; for (int i = 0; i < len; i++) crc = _tab[(crc ^ b[i]) & 0xFF] ^ (crc >> 8); return crc ^ 0xFFFFFFFF;
    }
    private static uint[]? _tab;

    public static GptTableInfo Read(IBlockDevice dev, int sector)
    {
        sector = Math.Max(512, sector);
        var info = new GptTableInfo();
        long last = dev.Length / sector - 1;
        if (TryHeader(dev, 1, sector, out var p)) { info.PrimaryValid = true; info.Primary = p; }
        // The last > 1 test keeps the backup probe from rereading LBA 1 or LBA 0 when the device
        // holds only one or two sectors.
        if (last > 1 && TryHeader(dev, last, sector, out var bk)) { info.BackupValid = true; info.Backup = bk; }
        return info;
    }

    private static bool TryHeader(IBlockDevice dev, long lba, int sector, out List<GptEntry> entries)
    {
        entries = null;
        var h = new byte[sector];
        try { dev.Read(lba * sector, h, sector); } catch { return false; }
        if (Encoding.ASCII.GetString(h, 0, 8) != "EFI PART") return false;
        int hs = BitConverter.ToInt32(h, 12);
        if (hs < 92 || hs > sector) return false;
        uint crc = BitConverter.ToUInt32(h, 16);
        // The stored CRC was computed with its own four bytes zeroed, so they are cleared in a
        // copy before the CRC is recomputed.
        var hc = new byte[hs]; Array.Copy(h, hc, hs); hc[16] = hc[17] = hc[18] = hc[19] = 0;
        if (Crc32(hc, hs) != crc) return false;
        long entLba = BitConverter.ToInt64(h, 72);
        int count = BitConverter.ToInt32(h, 80), esz = BitConverter.ToInt32(h, 84);
        uint arrCrc = BitConverter.ToUInt32(h, 88);
        if (count <= 0 || count > 1024 || esz < 128 || esz > 1024 || entLba < 2) return false;
        long total = (long)count * esz;
        // Rounds the entry array up to whole sectors: 3 entries of 128 bytes make 384 bytes, which
        // are read as 512, yet the CRC on the next lines covers only the 384.
        int rdLen = (int)(((total + sector - 1) / sector) * sector);
        var arr = new byte[rdLen];
        try { dev.Read(entLba * sector, arr, rdLen); } catch { return false; }
        if (Crc32(arr, (int)total) != arrCrc) return false;
        var list = new List<GptEntry>();
        for (int i = 0; i < count; i++)
        {
            int o = i * esz;
            var tg = new byte[16]; Array.Copy(arr, o, tg, 0, 16);
            var type = new Guid(tg);
            // Unused slots have an all-zero type GUID, and entries with an impossible LBA range
            // are skipped rather than failing the whole table.
            if (type == Guid.Empty) continue;
            var ug = new byte[16]; Array.Copy(arr, o + 16, ug, 0, 16);
            long first = BitConverter.ToInt64(arr, o + 32), last = BitConverter.ToInt64(arr, o + 40);
            if (first <= 0 || last < first) continue;
            // The name field is 72 bytes of UTF-16LE (36 characters), padded with nulls that are
            // trimmed here.
            list.Add(new GptEntry { TypeGuid = type, UniqueGuid = new Guid(ug), FirstLba = first, LastLba = last, Name = Encoding.Unicode.GetString(arr, o + 56, 72).TrimEnd('\0') });
        }
        entries = list;
        return true;
    }

    /// <summary>Phân vùng trong GPT nhưng KHÔNG có trong các phân vùng hiện tại (lệch vị trí dưới 1 MB coi là trùng).</summary>
    public static List<GptEntry> Missing(GptTableInfo info, int sector, IEnumerable<(long off, long size)> current)
    {
        var cur = current.ToList();
        var miss = new List<GptEntry>();
        foreach (var g in info.Best)
        {
            long off = g.Offset(sector);
            if (!cur.Any(c => Math.Abs(c.off - off) < (1L << 20))) miss.Add(g);
        }
        return miss;
    }
}
