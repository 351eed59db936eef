using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SysInfoWpf.Services.Partition;

/// <summary>
/// Patch bố cục theo bản chụp sẵn (offset byte + index, không dựa số hiển thị).
/// HEADER(48): kiểu bảng @0 (0 = MBR, 1 = GPT), số mục @4, mã đĩa @8.
/// ENTRY(144): offset @8, độ dài @16, số phân vùng @24, cờ ghi lại @28, kiểu @32 (GPT: 16 byte).
/// </summary>
public static class LayoutPatcher
{
    public const int HeaderSize = 48;
    public const int EntrySize = 144;

    public static int Count(byte[] layout) => BitConverter.ToInt32(layout, 4);

    /// <summary>
    /// Both start and length must match exactly. A deleted entry matches only when length 0 is
    /// asked for.
    /// </summary>
    public static int FindByOffset(byte[] layout, long offset, long length)
    {
        int n = Count(layout);
        for (int i = 0; i < n; i++)
        {
            int e = HeaderSize + i * EntrySize;
            if (BitConverter.ToInt64(layout, e + 8) == offset && BitConverter.ToInt64(layout, e + 16) == length)
                return i;
        }
        return -1;
    }

    public static int FindByNumber(byte[] layout, int partNumber)
    {
        int n = Count(layout);
        for (int i = 0; i < n; i++)
        {
            int e = HeaderSize + i * EntrySize;
            if (BitConverter.ToInt64(layout, e + 16) > 0)              // bỏ mục đã xoá (length 0)
                if (BitConverter.ToInt32(layout, e + 24) == partNumber) return i;
        }
        return -1;
    }

    /// <summary>Đổi vị trí bắt đầu của entry i (đánh dấu mọi mục cần ghi lại).</summary>
    public static void SetStart(byte[] layout, int i, long newOffset)
    {
        int n = Count(layout);
        if (i < 0 || i >= n) throw new ArgumentOutOfRangeException(nameof(i));
        BitConverter.GetBytes(newOffset).CopyTo(layout, HeaderSize + i * EntrySize + 8);
        // Every entry is flagged, not just i, so the whole table is written back.
        for (int j = 0; j < n; j++) layout[HeaderSize + j * EntrySize + 28] = 1;
    }

    public static void SetLength(byte[] layout, int i, long newLength)
    {
        int n = Count(layout);
        if (i < 0 || i >= n) throw new ArgumentOutOfRangeException(nameof(i));
        // Zero is refused because a zero length marks a deleted entry.
        if (newLength <= 0) throw new ArgumentOutOfRangeException(nameof(newLength));
        BitConverter.GetBytes(newLength).CopyTo(layout, HeaderSize + i * EntrySize + 16);
        for (int j = 0; j < n; j++) layout[HeaderSize + j * EntrySize + 28] = 1;
    }

    /// <summary>
    /// Tự kiểm (không tin nút bấm) đích mới của entry i: nằm trong ổ (hoặc trong vùng mở
    /// rộng MBR cho logical), không chạm phân vùng khác, chuỗi MBR còn hợp lệ.
    /// Trả "" nếu ổn, còn lại lý do.
    /// </summary>
    public static string CheckNewGeometry(byte[] layout, int i, long newOffset, long newLength, long diskSize)
    {
        int n = Count(layout);
        if (i < 0 || i >= n) return "Mục phân vùng không hợp lệ.";
        int pn = BitConverter.ToInt32(layout, HeaderSize + i * EntrySize + 24);
        bool logical = MbrChain.IsLogical(layout, i);
        var seen = new List<(long s, long l, int n)>();
        for (int l = 0; l < n; l++)
        {
            if (l == i || Length(layout, l) <= 0) continue;
            // A logical only competes with other logicals. Primaries in slots 0-3 that are not the
            // container still count, but the container itself and non-logical entries at 4 and
            // above are skipped.
            if (logical && (l >= 4 ? !MbrChain.IsLogical(layout, l) : MbrChain.IsContainerType(layout[HeaderSize + l * EntrySize + 32])))
                continue;                                                  // logical chỉ co trong vùng mở rộng
            // Phân vùng chính chỉ va với vùng mở rộng từ EBR của logical đầu tiên trở đi.
            if (!logical && l < 4 && MbrChain.ContainerIndex(layout) == l)
            {
                long logStart = long.MaxValue;
                for (int k = 4; k < n; k++)
                    if (Length(layout, k) > 0 && MbrChain.IsLogical(layout, k)) logStart = Math.Min(logStart, Start(layout, k));
                if (logStart != long.MaxValue)
                {
                    // The first logical's EBR sits one sector before it, so only the container
                    // span from that EBR onward counts as occupied for a primary. The container's
                    // head before it stays free.
                    long ppsS = Math.Max(Start(layout, l), logStart - MbrChain.SectorOf(layout));
                    // The third field is -1 - l, so it is never zero or a positive partition
                    // number.
                    seen.Add((ppsS, Start(layout, l) + Length(layout, l) - ppsS, -1 - l));
                }
                continue;
            }
            seen.Add((Start(layout, l), Length(layout, l), -1 - l));
        }
        string r = OperationPlanner.CheckDestination(seen, diskSize, newOffset, newLength, pn);
        // A primary on a layout with no container has no EBR chain to verify, so the geometry
        // check alone decides.
        if (r.Length > 0 || (!logical && MbrChain.ContainerIndex(layout) < 0)) return r;
        // Tự kiểm chuỗi MBR (không tin nút bấm/trình điều khiển): EBR phải còn hợp lệ & lẫn nhau.
        var m = (byte[])layout.Clone();
        BitConverter.GetBytes(newOffset).CopyTo(m, HeaderSize + i * EntrySize + 8);
        BitConverter.GetBytes(newLength).CopyTo(m, HeaderSize + i * EntrySize + 16);
        return MbrChain.Check(m, diskSize, MbrChain.SectorOf(layout));
    }

    /// <summary>
    /// Thêm một phân vùng vào vùng trống (kiểm chồng lặp tại chỗ). MBR: ghi đúng
    /// khe rỗng hoặc nối logical; GPT: thêm mục vào bảng (cần còn chỗ).
    /// Trả về bảng mới hoặc null kèm lý do.
    /// </summary>
    public static byte[]? AddPartition(byte[] layout, long offset, long length, int sector, string fs,
        out string why, bool exact = false, long diskSize = 0, int mbrKind = 0)
    // mbrKind: 0 = tự chọn (Windows), 1 = Chính, 2 = Logic; exact=true: tạo đúng chỗ giữa
    {
        why = "";
        int scheme = BitConverter.ToInt32(layout, 0);
        int n = Count(layout);
        if ((!exact && offset % 1048576L != 0) || offset % sector != 0 || length <= 0 || length % sector != 0)
        { why = "vị trí / cỡ không căn"; return null; }
        // Without exact, everything below 1 MiB is treated as table area. With exact, only the
        // first sector is.
        if (offset < (exact ? sector : 1048576L)) { why = "chạm vùng bảng phân vùng"; return null; }
        for (int i = 0; i < n; i++)
        {
            long s = Start(layout, i), l = Length(layout, i);
            // The container is only a frame around logicals, so overlapping it is not a clash
            // here. Logicals themselves are still checked.
            if (scheme == 0 && MbrChain.IsContainerType(layout[HeaderSize + i * EntrySize + 32]))
                continue;                      // vùng mở rộng (Extended) là khung, chồng con là đương nhiên
            if (l > 0 && offset < s + l && s < offset + length) { why = "chồng phân vùng khác"; return null; }
        }
        if (scheme == 1) // GPT
        {
            long firstUsable = BitConverter.ToInt64(layout, 24), lastUsable = BitConverter.ToInt64(layout, 32);
            int maxEntries = BitConverter.ToInt32(layout, 40);
            if (offset < firstUsable || offset + length > firstUsable + lastUsable)
            { why = "ngoài vùng dùng được của GPT"; return null; }
            if (maxEntries > 0 && n + 1 > maxEntries) { why = "bảng GPT đã đủ " + maxEntries + " mục"; return null; }
            var nl = new byte[HeaderSize + (n + 1) * EntrySize];
            // Only the header and the n counted entries are copied, so trailing bytes beyond them
            // are dropped and cannot overrun the larger buffer.
            Array.Copy(layout, nl, Math.Min(layout.Length, HeaderSize + n * EntrySize));
            BitConverter.GetBytes(n + 1).CopyTo(nl, 4);
            int e = HeaderSize + n * EntrySize;
            // Each entry carries its own scheme marker in its first 4 bytes.
            BitConverter.GetBytes(1).CopyTo(nl, e);                       // kiểu bảng = GPT
            BitConverter.GetBytes(offset).CopyTo(nl, e + 8);
            BitConverter.GetBytes(length).CopyTo(nl, e + 16);
            new Guid("ebd0a0a2-b9e5-4433-87c0-68b6b72699c7").ToByteArray().CopyTo(nl, e + 32); // Basic data
            // GUID riêng duy nhất
            Guid.NewGuid().ToByteArray().CopyTo(nl, e + 48);
            // 20 UTF-16 characters take 40 bytes, +72 to +111, which stays inside the 144-byte
            // entry.
            Encoding.Unicode.GetBytes("Basic data partition").CopyTo(nl, e + 72); // NAME
            // The bound includes n, so the new entry is also marked for rewrite.
            for (int i = 0; i <= n; i++) nl[HeaderSize + i * EntrySize + 28] = 1;
            return nl;
        }
        if (scheme == 0) // MBR: chính, hoặc logical nối vào vùng mở rộng
        {
            // 2199023255552 is 2^41, which is 2^32 sectors of 512 bytes. The start LBA written at
            // +36 is a uint, and this bound keeps it inside 32 bits.
            if (offset + length > 2199023255552L) { why = "MBR quá 2 TB"; return null; }
            byte mbrType = (byte)(fs == "FAT32" ? 0x0C : 0x07);
            var (extS, extL) = MbrChain.Container(layout);
            int freePrimary = 0;
            for (int i = 0; i < Math.Min(4, n); i++)
                if (Length(layout, i) == 0 && layout[HeaderSize + i * EntrySize + 32] == 0) freePrimary++;
            bool insideExt = extL > 0 && offset >= extS && offset + length <= extS + extL;
            // The new partition becomes a logical when it falls inside the container, when a
            // container exists and no primary slot is free, or when there is no container and only
            // one of four slots is left. That last slot is then kept for the container.
            bool makeLogical = insideExt || (extL > 0 && freePrimary == 0) || (extL == 0 && freePrimary == 1 && n >= 4);
            if (mbrKind == 2) makeLogical = true;                               // chọn thẳng: Logic
            if (mbrKind == 1 && !insideExt)
            {
                if (freePrimary == 0) { why = "ổ MBR đã dùng hết 4 khe chính - chọn tạo dạng Logic"; return null; }
                makeLogical = false;                                          // chọn thẳng: Chính (có khe)
            }
            if (mbrKind == 1 && insideExt) { why = "vùng trống nằm trong vùng mở rộng - chỉ tạo được phân vùng Logic"; return null; }
            if (makeLogical)
            {
                var nl = layout;
                if (extL == 0)                       // chưa có vùng mở rộng: dựng nó bọc đúng vùng trống (EBR liền trước phân vùng logical)
                {
                    long Sec = sector;
                    // The container is capped at 2 TiB even on larger disks. With diskSize 0 the
                    // cap is used as the disk end.
                    long cap = Math.Min(diskSize > 0 ? diskSize : 2199023255552L, 2199023255552L);
                    // Vùng bọc đi theo vùng trống nhưng không chạm phân vùng sẵn có ở hai phía;
                    // không đủ chỗ cho EBR thì báo.
                    long lo = Sec, hi = cap;                        // vùng bọc phải nằm hẳn trong đĩa
                    for (int i = 0; i < n; i++)
                    {
                        long s = Start(layout, i), l = Length(layout, i);
                        if (l <= 0) continue;
                        if (s + l <= offset) lo = Math.Max(lo, s + l);
                        if (s >= offset + length) hi = Math.Min(hi, s);
                    }
                    // The container starts at the aligned free start only when that still leaves
                    // room before the new partition for its EBR. Otherwise it starts at the
                    // unaligned start.
                    long extStart = PartFmt.AlignUp(lo) < offset ? PartFmt.AlignUp(lo) : lo;  // chừa chỗ EBR
                    if (extStart >= offset) { why = "không còn chỗ cho EBR trước phân vùng logical"; return null; }
                    long hiC = PartFmt.AlignDown(hi);
                    // The container reaches the aligned next neighbour when that lies past the new
                    // partition. Otherwise it ends exactly where the new partition ends.
                    nl = MbrChain.AddContainer(layout, extStart, hiC > offset + length ? hiC - extStart : (offset + length - extStart), out why);
                    if (nl == null) return null;
                }
                var arr = MbrChain.AppendLogical(nl, offset, length, mbrType, sector);
                // A chain Normalize cannot rebuild is reported through why rather than thrown.
                try { return MbrChain.Normalize(arr, diskSize > 0 ? diskSize : 2199023255552L, sector); }
                catch (InvalidOperationException ex) { why = ex.Message; return null; }
            }
            // Chính: kiểm kỹ trước khi ghi để ai gọi riêng đường này cũng an toàn.
            if (extL > 0 && offset < extS + extL && extS < offset + length)
            { why = "chồng vùng mở rộng (logical)"; return null; }
            for (int i = 0; i < Math.Min(4, n); i++)
            {
                int e = HeaderSize + i * EntrySize;
                // A slot is free only when both its length and its type byte are zero.
                if (Length(layout, i) != 0 || layout[e + 32] != 0) continue;
                var nm = (byte[])layout.Clone();
                BitConverter.GetBytes(0).CopyTo(nm, e);                       // kiểu bảng = MBR
                BitConverter.GetBytes(offset).CopyTo(nm, e + 8);
                BitConverter.GetBytes(length).CopyTo(nm, e + 16);
                nm[e + 32] = (byte)(fs == "FAT32" ? 0x0C : 0x07);
                nm[e + 33] = 0;
                nm[e + 34] = 1;
                BitConverter.GetBytes((uint)(offset / sector)).CopyTo(nm, e + 36);
                for (int j = 0; j < n; j++) nm[HeaderSize + j * EntrySize + 28] = 1;
                return nm;
            }
            why = "ổ MBR đã đủ 4 phân vùng chính"; return null;
        }
        why = "ổ chưa khởi tạo"; return null;
    }

    /// <summary>Xoá phân vùng theo số; GPT: bỏ mục, mục sau đẩy lên; MBR: làm trống mục.</summary>
    public static byte[]? RemovePartition(byte[] layout, int partNumber, out long removedOffset, out long removedLength, out string why)
    {
        why = ""; removedOffset = 0; removedLength = 0;
        if (layout == null || layout.Length < HeaderSize) { why = "bảng phân vùng không hợp lệ"; return null; }
        int number = BitConverter.ToInt32(layout, 0);
        int n = Count(layout);
        int remove = FindByNumber(layout, partNumber);
        if (remove < 0) { why = "không tìm thấy phân vùng " + partNumber + " trong bảng"; return null; }
        removedOffset = Start(layout, remove);
        removedLength = Length(layout, remove);
        if (number == 1)
        {
            int newCount = n - 1;
            // At least one entry's worth of space is kept even when the count drops to zero.
            var nl = new byte[HeaderSize + Math.Max(1, newCount) * EntrySize];
            Array.Copy(layout, 0, nl, 0, HeaderSize);
            BitConverter.GetBytes(newCount).CopyTo(nl, 4);
            int w = 0;
            for (int i = 0; i < n; i++)
            {
                // Entries after the removed one move up one index. Indexes held by callers are
                // stale afterwards.
                if (i == remove) continue;
                int s = HeaderSize + i * EntrySize, d = HeaderSize + w * EntrySize;
                Array.Copy(layout, s, nl, d, EntrySize);
                nl[d + 28] = 1;
                w++;
            }
            return nl;
        }
        if (number == 0)
        {
            var nl = (byte[])layout.Clone();
            int e = HeaderSize + remove * EntrySize;
            // Bytes 0-7, holding the scheme marker, are kept. The zeroed length makes FindByNumber
            // skip this slot from now on.
            for (int b = 8; b < EntrySize; b++) nl[e + b] = 0;            // reset thành trống
            for (int i = 0; i < n; i++) nl[HeaderSize + i * EntrySize + 28] = 1;
            // Xoá logical (hoặc ổ có chuỗi EBR): chuẩn hoá lại chuỗi; không được thì báo.
            if (remove >= 4 || MbrChain.HasChain(layout))
            {
                // Normalize may reject the chain after removal. Its InvalidOperationException
                // becomes the reason, and null is returned.
                try { nl = MbrChain.Normalize(nl, 2199023255552L, MbrChain.SectorOf(layout)); }
                catch (InvalidOperationException ex) { why = ex.Message; return null; }
            }
            return nl;
        }
        why = "kiểu bảng không hỗ trợ";
        return null;
    }

    /// <summary>
    /// Ẩn/hiện một phân vùng. GPT: lật bit 0x4000000000000000 của Attributes (tại +64 của mục);
    /// MBR: ghi mã type mới do người gọi truyền vào. Đọc-sửa trên bản sao byte[].
    /// </summary>
    public static byte[]? SetHidden(byte[] layout, int partNumber, bool hide, int newMbrType, out string why)
    {
        why = "";
        if (layout == null || layout.Length < HeaderSize) { why = "bảng không hợp lệ"; return null; }
        int scheme = BitConverter.ToInt32(layout, 0);
        int n = Count(layout);
        int i = FindByNumber(layout, partNumber);
        if (i < 0) { why = "không thấy phân vùng " + partNumber; return null; }
        var nl = (byte[])layout.Clone();
        int e = HeaderSize + i * EntrySize;
        if (scheme == 1)
        {
            // This is bit 62 of the 64-bit attribute field at +64.
            const ulong BLS = 0x4000_0000_0000_0000UL;        // GPT_BASIC_DATA_ATTRIBUTE_HIDDEN
            ulong attrs = BitConverter.ToUInt64(nl, e + 64);
            attrs = hide ? attrs | BLS : attrs & ~BLS;
            BitConverter.GetBytes(attrs).CopyTo(nl, e + 64);
        }
        else if (scheme == 0)
        {
            // Zero and negative codes are refused. Values above 255 are truncated to the low byte.
            if (newMbrType <= 0) { why = "mã MBR không hợp lệ"; return null; }
            nl[e + 32] = (byte)newMbrType;
        }
        else { why = "kiểu bảng không hỗ trợ"; return null; }
        for (int j = 0; j < n; j++) nl[HeaderSize + j * EntrySize + 28] = 1;
        return nl;
    }

    /// <summary>
    /// Cờ Active qua bảng phân vùng (boot đĩa MBR). Phải là phân vùng chính trên đĩa MBR;
    /// chỉ một phân vùng mang cờ này. bootsect/BCD vẫn là bắt buộc riêng.
    /// </summary>
    public static byte[]? SetActive(byte[] layout, int partNumber, bool active, out string why)
    {
        why = "";
        if (layout == null || layout.Length < HeaderSize || BitConverter.ToInt32(layout, 0) != 0)
        { why = "chỉ hỗ trợ ổ MBR"; return null; }
        int n = Count(layout);
        int i = FindByNumber(layout, partNumber);
        if (i < 0) { why = "không thấy phân vùng " + partNumber; return null; }
        if (active && i >= 4) { why = "phân vùng logical không đặt Active được (BIOS chỉ khởi động từ phân vùng chính)"; return null; }
        var nl = (byte[])layout.Clone();
        for (int j = 0; j < n; j++)
        {
            int e = HeaderSize + j * EntrySize;
            // Activating clears the flag on every other entry, so at most one stays active.
            // Deactivating touches only the target.
            if (active) nl[e + 33] = (byte)(j == i ? 1 : 0);     // flags: chỉ mục này Active
            else if (j == i) nl[e + 33] = 0;
            nl[e + 28] = 1;
        }
        return nl;
    }

    /// <summary>Byte kiểu phân vùng. MBR: byte 32; GPT: 16 byte GUID type.</summary>
    public static byte[] GetTypeBytes(byte[] layout, int i)
    {
        var t = new byte[16];
        int e = HeaderSize + i * EntrySize;
        if (BitConverter.ToInt32(layout, 0) == 1) Array.Copy(layout, e + 32, t, 0, 16);
        else t[0] = layout[e + 32];
        return t;
    }

    public static void SetTypeBytes(byte[] layout, int i, byte[] t16)
    {
        int n = Count(layout);
        int e = HeaderSize + i * EntrySize;
        if (BitConverter.ToInt32(layout, 0) == 1) Array.Copy(t16, 0, layout, e + 32, 16);
        else layout[e + 32] = t16[0];
        for (int j = 0; j < n; j++) layout[HeaderSize + j * EntrySize + 28] = 1;
    }

    public static byte[] DiskIdBytes(byte[] layout)
    {
        var id = new byte[16];
        // An MBR disk id is 4 bytes, so the remaining 12 bytes stay zero.
        Array.Copy(layout, 8, id, 0, BitConverter.ToInt32(layout, 0) == 1 ? 16 : 4);
        return id;
    }

    public static long Start(byte[] layout, int i) => BitConverter.ToInt64(layout, HeaderSize + i * EntrySize + 8);
    public static long Length(byte[] layout, int i) => BitConverter.ToInt64(layout, HeaderSize + i * EntrySize + 16);
}

/// <summary>Sửa header boot sector NTFS / FAT32: HiddenSectors + bản sao boot sector.</summary>
public static class BootGeometry
{
    public static BootFsKind Detect(byte[] b)
    {
        // FAT32: "FAT32   " ở offset 82; NTFS: "NTFS    " ở 3
        if (b == null || b.Length < 512 || b[510] != 0x55 || b[511] != 0xAA) return BootFsKind.Unknown;
        // exFAT is tested before the BPS/SPC check because its boot sector keeps those BPB bytes
        // zero.
        if (Eq(b, 3, "EXFAT   ")) return BootFsKind.ExFat;             // ExFat trước check FAT (khác layout)
        // Byte 13 is sectors per cluster. Zero there means not a usable FAT or NTFS boot sector.
        if (!ValidBps(BitConverter.ToUInt16(b, 11)) || b[13] == 0) return BootFsKind.Unknown; // BPS/SPC hợp lệ
        if (Eq(b, 3, "NTFS    ")) return BootFsKind.Ntfs;        // ưu tiên trước; sau đó FAT32
        if (b.Length >= 90 && Eq(b, 82, "FAT32   ")) return BootFsKind.Fat32;
        return BootFsKind.Unknown;
    }

    private static bool Eq(byte[] b, int off, string s)
    {
        for (int i = 0; i < s.Length; i++) if (b[off + i] != (byte)s[i]) return false;
        return true;
    }

    private static bool ValidBps(int bps) => bps is 512 or 1024 or 2048 or 4096;

    public static int BytesPerSector(byte[] b) => BitConverter.ToUInt16(b, 11);

    public static uint HiddenSectors(byte[] b) => BitConverter.ToUInt32(b, 28);

    /// <summary>Byte phủ bởi hệ file (0 = không đọc được), tính trên boot sector.</summary>
    public static long FsBytes(byte[] b, BootFsKind fs)
    {
        long bps = BytesPerSector(b);
        if (fs == BootFsKind.Ntfs)
        {
            long total = BitConverter.ToInt64(b, 40);
            // NTFS total sectors exclude the backup boot sector at the end, hence the +1. The
            // upper bound keeps (total + 1) * 4096 inside a long.
            return total > 0 && total <= 1125899906842622L ? (total + 1) * bps : 0;
        }
        if (fs == BootFsKind.Fat32)
        {
            long ts = BitConverter.ToUInt16(b, 19);
            // A 16-bit total of zero means the count is in the 32-bit field at offset 32.
            if (ts == 0) ts = BitConverter.ToUInt32(b, 32);
            return ts * bps;
        }
        return 0;
    }

    /// <summary>Offset (byte trong partition) của bản sao boot sector; -1 = không có.</summary>
    public static long BackupOffset(byte[] b, BootFsKind fs)
    {
        long bps = BytesPerSector(b);
        // NTFS: bản sao nằm ngay sau TotalSectors (cuối volume).
        if (fs == BootFsKind.Ntfs) { long bss = BitConverter.ToInt64(b, 40); return bss > 0 ? bss * bps : -1; }
        if (fs == BootFsKind.Fat32)
        {
            int bb = BitConverter.ToUInt16(b, 50);
            return bb is 0 or 0xFFFF ? -1 : bb * bps;   // BPB_BkBootSec (FAT32); 0xFFFF = không có
        }
        return -1;
    }

    /// <summary>Giá trị HiddenSectors cần = LBA bắt đầu; vượt 32-bit thì bão hoà uint.MaxValue.</summary>
    public static uint WantedHidden(long startLba) => startLba <= uint.MaxValue ? (uint)startLba : uint.MaxValue;

    /// <summary>Đổi HiddenSectors trong boot sector (sửa tại chỗ); trả true nếu có thay đổi.</summary>
    public static bool SetHidden(byte[] b, long startLba)
    {
        uint v = WantedHidden(startLba);
        if (HiddenSectors(b) == v) return false;
        BitConverter.GetBytes(v).CopyTo(b, 28);
        return true;
    }

    /// <summary>Sửa HiddenSectors của boot sector và bản sao tại partOffset (byte tuyệt đối); đọc-sửa-ghi theo cung của thiết bị.</summary>
    public static string PatchHiddenAt(IBlockDevice dev, long partOffset, long partLen, int devSector)
    {
        // Đọc/ghi phải là bội cỡ cung của thiết bị (ổ 4Kn: 4096).
        int sec = Math.Max(512, devSector);
        var sec0 = new byte[sec];
        dev.Read(partOffset, sec0, sec);
        BootFsKind fs = Detect(sec0);
        // exFAT and unrecognised sectors are left as they are and only reported.
        if (fs != BootFsKind.Ntfs && fs != BootFsKind.Fat32) return "boot sector: không sửa (" + (fs == BootFsKind.Unknown ? "không nhận dạng / BitLocker" : fs.ToString()) + ")";
        int bps = BytesPerSector(sec0);
        // The LBA is counted in the file system's sector size. For example, 1 MiB at 512 bytes per
        // sector gives 2048.
        long oldStartLba = partOffset / bps;
        int wrote0 = 0;
        // Giữ bản gốc để đọc vị trí bản sao trước khi sửa.
        byte[] pre = new byte[bps];
        System.Array.Copy(sec0, pre, bps);
        if (SetHidden(sec0, oldStartLba)) { WriteVerify(dev, partOffset, sec0); wrote0++; }
        long backup = BackupOffset(pre, fs);
        if (backup > 0 && backup + bps <= partLen)
        {
            long aStart = partOffset + backup;
            // The backup is read and written as a whole device sector. For example, with sec 4096
            // and aStart 1049088, sec0B is 1048576 and inB is 512.
            long sec0B = aStart / sec * sec;
            int inB = (int)(aStart - sec0B);
            // A backup that crosses a device-sector boundary is not patched.
            if (inB + bps <= sec)
            {
                var sb = new byte[sec];
                dev.Read(sec0B, sb, sec);
                var bb = new byte[bps];
                System.Array.Copy(sb, inB, bb, 0, bps);
                // The copy is patched only when it is recognised as the same file system as sector
                // 0.
                if (Detect(bb) == fs && SetHidden(bb, oldStartLba))
                { System.Array.Copy(bb, 0, sb, inB, bps); WriteVerify(dev, sec0B, sb); wrote0++; }
            }
        }
        return "boot sector " + fs + ": HiddenSectors = " + WantedHidden(oldStartLba) + (wrote0 > 0 ? " (đã sửa " + wrote0 + " sector, đọc lại khớp)" : " (đã khớp)");
    }

    private static void WriteVerify(IBlockDevice dev, long off, byte[] b)
    {
        // Flush comes before the read-back so the comparison sees what reached the device. A
        // mismatch throws IOException.
        dev.Write(off, b, b.Length);
        dev.Flush();
        var v = new byte[b.Length];
        dev.Read(off, v, b.Length);
        if (!v.AsSpan().SequenceEqual(b)) throw new IOException("Đọc lại boot sector tại byte " + off + " không khớp sau khi ghi.");
    }

    /// <summary>Dò chữ ký hệ file / BitLocker / Linux RAID / ZFS ở đầu và cuối phân vùng trước khi Format; trả tên tìm thấy, "" nếu không có.</summary>
    public static string BlankSignature(IBlockDevice dev, long off, long len, int sector)
    {
        int w = Math.Max(512, sector);
        int tail = Math.Max(4096, w);
        // head is 256 KiB rounded down to a multiple of w. For example, w 4096 gives 262144.
        int head = Math.Max(256 * 1024, w) / w * w;
        // The partition must be at least two heads long, so the head and tail reads stay within
        // it.
        if (len < 2L * head) return "phân vùng quá nhỏ để kiểm tra";
        var buf = new byte[head];
        dev.Read(off, buf, head);
        string lb = PartitionLabels.Probe(buf);
        if (lb.Length > 0) return lb;               // volume có nhãn
        BootFsKind first = Detect(buf);
        if (first != BootFsKind.Unknown) return first.ToString();
        // cuối: bản sao boot sector hợp lệ ở cuối phân vùng hoặc dấu BitLocker
        var tailBuf = new byte[tail];
        dev.Read(off + len - tail, tailBuf, tail);
        // The tail is scanned in 512-byte steps regardless of device sector size.
        for (int pos = 0; pos + 512 <= tail; pos += 512)
        {
            var sec = new byte[512];
            System.Array.Copy(tailBuf, pos, sec, 0, 512);
            BootFsKind k = Detect(sec);
            if (k != BootFsKind.Unknown) return k + " (bản sao boot ở cuối phân vùng)";
            if (PartitionLabels.Probe(sec) == "BitLocker") return "BitLocker";
        }
        // Two fixed end positions are tried. For len 1000000000 these are 999882752 and 999989248.
        // Each is read only when it is w-aligned and a full tail fits.
        foreach (long l in new[] { (len & ~65535L) - 65536L, ((len / 512L - 16) & ~7L) * 512L })
            if (l >= 0 && l + tail <= len && l % w == 0)
            {
                var m = new byte[tail];
                dev.Read(off + l, m, tail);
                if (PartitionLabels.IsMdMagic(m, 0)) return "Linux RAID (md, siêu khối ở cuối phân vùng)";
            }
        // last2 rounds len down to 256 KiB. Each of the last two 256 KiB blocks is read 128 KiB
        // in, for 128 KiB.
        long last2 = len / 262144L * 262144L;
        foreach (long l in new[] { last2 - 524288L, last2 - 262144L })
            if (l >= 0)
            {
                // Each probe reads 128 KiB without checking that l + 262144 stays within len.
                var z = new byte[131072];
                dev.Read(off + l + 131072L, z, z.Length);
                if (PartitionLabels.HasZfsUberblock(z, 0, z.Length)) return "ZFS (nhãn ở cuối phân vùng)";
            }
        return "";
    }
}
