/*
 * Inspects a physical disk's partition table without writing to it. Check opens the drive
 * read-only through kernel32 and reads LBA 0 (MBR), LBA 1 (the primary GPT header), the GPT entry
 * array and the last sector (the backup header), then passes the raw bytes to Analyze. Analyze
 * takes no disk handle and turns those bytes into an ordered list of TableFinding items, each
 * marked as a pass or an error and paired with a short evidence string. ParseHeader decodes one
 * header sector and recomputes its CRC32 with the table-driven Crc32, so a checksum mismatch
 * becomes a finding rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace SysInfoWpf.Services.Partition;

/// <summary>
/// One line of the report; the list keeps the order in which Analyze ran its checks.
/// </summary>
public sealed class TableFinding
{
    /// <summary>
    /// True marks a fault; false is used both for passes and for informational notes such as a
    /// misaligned partition start.
    /// </summary>
    public bool Error;
    public string Text = "";
    /// <summary>
    /// Where the finding comes from, such as an LBA, a stored/computed CRC pair or an entry count;
    /// may be empty.
    /// </summary>
    public string Evidence = "";
}

/// <summary>
/// Đọc & đối chiếu thủ công bảng phân vùng GPT: CRC32 của tiêu đề + mảng mục,
/// GUID ổ, biên phân vùng, tiêu đề dự phòng cuối ổ. Chỉ đọc.
/// </summary>
public static class PartitionTableDiagnostics
{
    /// <summary>
    /// Called only in Check with read access; SetLastError lets the failure code be reported
    /// through Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "CreateFile", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share,
        IntPtr sa, uint disp, uint flags, IntPtr tmpl);

    [DllImport("kernel32.dll", EntryPoint = "SetFilePointerEx", SetLastError = true)]
    private static extern bool SetFilePointerEx(SafeFileHandle h, long dist, out long newPos, uint method);

    [DllImport("kernel32.dll", EntryPoint = "ReadFile", SetLastError = true)]
    private static extern bool ReadFile(SafeFileHandle h, byte[] buf, int n, out int read, IntPtr ov);

    /// <summary>
    /// Lookup table for the reflected CRC-32 that GPT uses: each of the 256 byte values is shifted
    /// right eight times, and the polynomial is XOR-ed in whenever the low bit is set.
    /// </summary>
    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
    {
        uint c = (uint)n;
        for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    /// <summary>
    /// Byte-at-a-time CRC-32 over b[off..off+len). It starts from all ones, folds each byte through
    /// CrcTable and inverts the result at the end, so the value compares directly with the
    /// checksums stored in GPT. The caller must keep off+len within b.
    /// </summary>
    public static uint Crc32(byte[] b, int off, int len)
    {
        uint crc = 0xFFFFFFFFu;
        for (int i = off; i < off + len; i++) crc = CrcTable[(crc ^ b[i]) & 0xFF] ^ (crc >> 8);
        return crc ^ 0xFFFFFFFFu;
    }

    /// <summary>
    /// Fields decoded from a header sector; when Valid is false, every other field keeps its
    /// default value.
    /// </summary>
    public sealed class GptHeader
    {
        public bool Valid;
        public uint HeaderCrc, ComputedCrc, EntriesCrc;
        public long Current, Backup, FirstUsable, LastUsable, EntriesLba;
        public int EntryCount, EntrySize;
        public Guid DiskGuid;
    }

    /// <summary>Parse một sector tiêu đề GPT. Valid=false nếu không có chữ ký.</summary>
    public static GptHeader ParseHeader(byte[] sector)
    {
        var h = new GptHeader();
        // The fixed part of the header read below ends at byte 92, so a shorter buffer or a
        // missing "EFI PART" signature gives an invalid header instead of an exception.
        if (sector == null || sector.Length < 92
            || System.Text.Encoding.ASCII.GetString(sector, 0, 8) != "EFI PART")
            return h;
        int size = BitConverter.ToInt32(sector, 12);
        // The header-size field sets the CRC range; a value outside 92..sector length would read
        // past the buffer, so the header is treated as absent.
        if (size < 92 || size > sector.Length) return h;
        h.HeaderCrc = BitConverter.ToUInt32(sector, 16);
        // The CRC is defined with its own field zeroed, so a copy is zeroed at offsets 16–19 and
        // hashed over exactly size bytes, leaving the caller's sector unchanged.
        var hdr = (byte[])sector.Clone();
        hdr[16] = hdr[17] = hdr[18] = hdr[19] = 0;
        h.ComputedCrc = Crc32(hdr, 0, size);
        h.Current = BitConverter.ToInt64(sector, 24);
        h.Backup = BitConverter.ToInt64(sector, 32);
        h.FirstUsable = BitConverter.ToInt64(sector, 40);
        h.LastUsable = BitConverter.ToInt64(sector, 48);
        var g = new byte[16];
        Array.Copy(sector, 56, g, 0, 16);
        // Guid(byte[]) reads the same mixed-endian layout the disk stores, so this value compares
        // directly with the backup header's DiskGuid.
        h.DiskGuid = new Guid(g);
        h.EntriesLba = BitConverter.ToInt64(sector, 72);
        h.EntryCount = BitConverter.ToInt32(sector, 80);
        h.EntrySize = BitConverter.ToInt32(sector, 84);
        h.EntriesCrc = BitConverter.ToUInt32(sector, 88);
        h.Valid = true;
        return h;
    }

    /// <summary>
    /// Helpers that append a pass or an error finding to the list being built.
    /// </summary>
    private static void good(List<TableFinding> l, string t, string e = "") => l.Add(new TableFinding { Text = t, Evidence = e });
    private static void bad(List<TableFinding> l, string t, string e = "") => l.Add(new TableFinding { Error = true, Text = t, Evidence = e });

    /// <summary>
    /// Phân tích thuần (tách khỏi đĩa để thử nghiệm trên dữ liệu tổng hợp):
    /// mbr/primary/backup = 1 sector; entries = đủ các sector của mảng mục GPT.
    /// </summary>
    public static List<TableFinding> Analyze(byte[] mbr, byte[] primary, byte[] entries, byte[] backup,
        int sector, long totalSectors)
    {
        var f = new List<TableFinding>();
        // A protective MBR needs the 55 AA boot signature at bytes 510–511 and partition type EE
        // in the first MBR entry, whose type byte sits at 446+4.
        bool protMbr = mbr != null && mbr.Length >= 512 && mbr[510] == 0x55 && mbr[511] == 0xAA
                       && mbr[450] == 0xEE;

        var hdr = ParseHeader(primary);
        // With no primary GPT header, a protective MBR means a damaged GPT (only the backup header
        // is examined); otherwise only MBR or nothing is reported. Every GPT check below is skipped.
        if (!hdr.Valid)
        {
            if (protMbr)
            {
                bad(f, "Tiêu đề GPT chính không có hoặc hỏng, dù MBR bảo vệ (loại EE) có mặt.", "LBA 1");
                var bk = ParseHeader(backup);
                if (bk.Valid && bk.HeaderCrc == bk.ComputedCrc)
                    good(f, "GPT dự phòng (cuối ổ) còn hợp lệ (CRC32 khớp).", $"LBA {totalSectors - 1}");
                else
                    bad(f, "GPT DỰ PHÒNG (cuối ổ) không có hoặc hỏng.", $"LBA {totalSectors - 1}");
            }
            else if (mbr != null && mbr.Length >= 512 && mbr[510] == 0x55 && mbr[511] == 0xAA)
                good(f, "Ổ dùng bảng MBR (không phải GPT).", "chữ ký MBR 55AA");
            else
                bad(f, "Không thấy bảng phân vùng hợp lệ (không có MBR 55AA, không có GPT 'EFI PART').", "LBA 0 / LBA 1");
            return f;
        }

        // MBR bảo vệ
        if (!protMbr) bad(f, "MBR bảo vệ (protective MBR, loại EE) không đúng.", "LBA 0 mục 1");

        // CRC tiêu đề
        if (hdr.HeaderCrc == hdr.ComputedCrc)
            good(f, "Tiêu đề GPT chính hợp lệ (CRC32 khớp).", $"CRC {hdr.HeaderCrc:X8}");
        else
            bad(f, "Tiêu đề GPT chính SAI CRC32 - tiêu đề bị hỏng.", $"ghi {hdr.HeaderCrc:X8} / tính {hdr.ComputedCrc:X8}");

        // CRC mảng mục phân vùng
        int bytesArr = hdr.EntryCount * hdr.EntrySize;
        // The entry checks need the whole array. A null array (unread, or header values rejected
        // in Check) or one shorter than count × size skips the CRC and per-entry checks without a
        // finding.
        if (entries != null && entries.Length >= bytesArr && bytesArr > 0)
        {
            uint ec = Crc32(entries, 0, bytesArr);
            if (ec == hdr.EntriesCrc)
                good(f, "Mảng mục phân vùng GPT hợp lệ (CRC32 khớp).", $"{hdr.EntryCount} mục × {hdr.EntrySize} byte");
            else
                bad(f, "Mảng mục phân vùng GPT SAI CRC32.", $"ghi {hdr.EntriesCrc:X8} / tính {ec:X8}");

            // Giải các mục: biên hợp lệ, căn chỉnh, chồng lấn
            var used = new List<(long a, long b, int idx)>();
            for (int i = 0; i < hdr.EntryCount; i++)
            {
                int o = i * hdr.EntrySize;
                bool empty = true;
                // An entry whose 16-byte type GUID is all zero is unused and is left out of the
                // bounds and overlap checks.
                for (int k = 0; k < 16; k++) if (entries[o + k] != 0) { empty = false; break; }
                if (empty) continue;
                // Starting and ending LBA of the entry, both inclusive.
                long first = BitConverter.ToInt64(entries, o + 32);
                long last = BitConverter.ToInt64(entries, o + 40);
                // idx is 1-based to match the partition numbers shown in the messages.
                used.Add((first, last, i + 1));
                if (first < hdr.FirstUsable || last > hdr.LastUsable || last < first)
                    bad(f, $"Mục phân vùng {i + 1} nằm ngoài vùng dùng được / ranh giới sai.", $"LBA {first} - {last}");
                // Alignment is reported as a non-error note. Example: start LBA 2048 with 512-byte
                // sectors is 1,048,576 bytes, exactly 1 MiB, so nothing is added; start LBA 63
                // gives 32,256 bytes and is noted.
                if (first * sector % (1024 * 1024) != 0)
                    good(f, $"Mục phân vùng {i + 1} không căn 1 MiB (ảnh hưởng hiệu năng SSD, không hỏng dữ liệu).", $"bắt đầu LBA {first}");
            }
            // After sorting by start LBA, only neighbouring entries are compared. Because ends are
            // inclusive, a start at or before the previous end counts as an overlap, e.g.
            // 2048–4095 followed by 4095–8191.
            var sorted = used.OrderBy(x => x.a).ToList();
            bool overlap = false;
            for (int i = 1; i < sorted.Count; i++)
                if (sorted[i].a <= sorted[i - 1].b)
                {
                    overlap = true;
                    bad(f, $"Phân vùng {sorted[i - 1].idx} và {sorted[i].idx} CHỒNG LÊN nhau.",
                        $"LBA {sorted[i - 1].b} ≥ {sorted[i].a}");
                }
            // The all-clear line appears only when at least one used entry exists and no pair
            // overlapped.
            if (sorted.Count > 0 && !overlap)
                good(f, $"{sorted.Count} phân vùng, không chồng lấn.");
        }

        // Tiêu đề dự phòng
        var backHdr = ParseHeader(backup);
        // The backup header is checked whenever the primary is valid, even if the entry array
        // could not be examined.
        if (!backHdr.Valid)
        {
            bad(f, "GPT DỰ PHÒNG (cuối ổ) không có hoặc hỏng.", $"LBA {totalSectors - 1}");
        }
        else
        {
            if (backHdr.HeaderCrc != backHdr.ComputedCrc)
                bad(f, "Tiêu đề GPT dự phòng SAI CRC32.", "");
            else if (backHdr.DiskGuid != hdr.DiskGuid || backHdr.EntriesCrc != hdr.EntriesCrc
                     || backHdr.EntryCount != hdr.EntryCount)
                bad(f, "GPT chính và GPT dự phòng KHÔNG khớp nhau (GUID ổ / mảng mục khác).",
                    $"CRC mục chính {hdr.EntriesCrc:X8} / dự phòng {backHdr.EntriesCrc:X8}");
            else
                good(f, "GPT dự phòng khớp GPT chính.");
            // The primary's backup pointer must name the disk's last LBA. With totalSectors of
            // 1,000,000, any value other than 999,999 is an error, whatever the backup's own CRC
            // result was.
            if (hdr.Backup != totalSectors - 1)
                bad(f, $"Tiêu đề GPT chỉ tới GPT dự phòng ở LBA {hdr.Backup} nhưng ổ kết thúc ở LBA {totalSectors - 1} (ổ đã đổi dung lượng / clone sang ổ khác cỡ?).", "");
        }
        return f;
    }

    /// <summary>
    /// Seeks to an absolute byte offset and reads len bytes. Any failed call or short read returns
    /// null, which ParseHeader and Analyze treat as missing data.
    /// </summary>
    private static byte[] Read(SafeFileHandle h, long off, int len)
    {
        var b = new byte[len];
        if (!SetFilePointerEx(h, off, out _, 0) || !ReadFile(h, b, len, out int r, IntPtr.Zero) || r != len)
            return null;
        return b;
    }

    /// <summary>Mở ổ vật lý (cần quyền Admin — quyền thường KHÔNG đọc thẳng được PhysicalDriveN) và phân tích.</summary>
    public static List<TableFinding> Check(DiskLayout d)
    {
        // Read access with read/write sharing, so other users of the disk are not locked out
        // during inspection; OPEN_EXISTING never creates anything.
        const uint GENERIC_READ = 0x8000_0000;
        const uint SHARE_RW = 1 | 2;
        const uint OPEN_EXISTING = 3;
        // A missing sector size falls back to 512 bytes; every LBA offset below is multiplied by
        // this value.
        int sector = d.SectorSize > 0 ? d.SectorSize : 512;
        using var h = CreateFile($"\\\\.\\PhysicalDrive{d.Number}", GENERIC_READ, SHARE_RW,
            IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
        // Opening a raw drive fails without Administrator rights; the Win32 error code is included
        // in the message.
        if (h.IsInvalid)
            throw new InvalidOperationException(
                $"Không mở được ổ (mã {Marshal.GetLastWin32Error()}) - cần quyền Quản trị.");
        byte[] mbr = Read(h, 0, sector);
        byte[] primary = Read(h, sector, sector);
        var pHdr = ParseHeader(primary);
        byte[] entries = null;
        // The limits on count (1..4096) and size (128..1024) keep count × size at or below 4 MiB,
        // so the int product cannot overflow and a corrupt header cannot request a huge read.
        if (pHdr.Valid && pHdr.EntryCount > 0 && pHdr.EntryCount <= 4096
            && pHdr.EntrySize >= 128 && pHdr.EntrySize <= 1024 && pHdr.EntriesLba > 0)
        {
            int arrBytes = pHdr.EntryCount * pHdr.EntrySize;
            // Rounds the array up to whole sectors: 128 entries × 128 bytes = 16,384 bytes, which
            // is 32 sectors of 512 bytes or 4 sectors of 4096 bytes.
            int padded = ((arrBytes + sector - 1) / sector) * sector;
            entries = Read(h, pHdr.EntriesLba * sector, padded);
        }
        // The total sector count comes from the layout's byte size; the last LBA, total − 1, is
        // where the backup header is read.
        long total = d.Size / sector;
        byte[] backup = Read(h, (total - 1) * sector, sector);
        return Analyze(mbr, primary, entries, backup, sector, total);
    }
}
