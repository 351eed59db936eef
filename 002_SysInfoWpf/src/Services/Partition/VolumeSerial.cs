using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace SysInfoWpf.Services.Partition;

/// <summary>
/// Đọc / đặt số serial volume hiển thị (khác Volume GUID) cho ổ NTFS/FAT32.
/// NTFS: boot sector offset 0x48 (little-endian); FAT32: offset 0x43.
/// </summary>
public static class VolumeSerial
{
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr sa, uint disp, uint flags, IntPtr tmpl);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool DeviceIoControl(SafeFileHandle h, uint code, IntPtr inBuf, int inSize, IntPtr outBuf, int outSize, out int ret, IntPtr ov);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool SetFilePointerEx(SafeFileHandle h, long dist, out long newPos, uint method);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool ReadFile(SafeFileHandle h, byte[] buf, int n, out int read, IntPtr ov);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool WriteFile(SafeFileHandle h, byte[] buf, int n, out int written, IntPtr ov);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool FlushFileBuffers(SafeFileHandle h);

    /// <summary>Chuỗi hiển thị serial từ BOOT SECTOR ĐÃ ĐỌC (không đụng đĩa).</summary>
    public static string Read(byte[] boot, string fs)
    {
        // Offsets 67 = 0x43 (FAT32) and 72 = 0x48 (NTFS). Any other fs string is read at the NTFS
        // offset. Example: 0x1A2B3C4D displays as "1A2B-3C4D".
        uint v = fs == "FAT32" ? BitConverter.ToUInt32(boot, 67) : BitConverter.ToUInt32(boot, 72);
        return (v >> 16).ToString("X4") + "-" + (v & 0xFFFFu).ToString("X4");
    }

    /// <summary>Chuỗi người dùng nhập → số 32-bit.</summary>
    public static uint Parse(string s)
    {
        // Dashes are removed anywhere and outer spaces trimmed, so "1a2b-3c4d" and "1A2B3C4D" both
        // give 0x1A2B3C4D. Inner spaces fail.
        var t = (s ?? "").Replace("-", "").Trim();
        if (t.Length != 8 || !uint.TryParse(t, NumberStyles.HexNumber, null, out uint v))
            throw new FormatException("Số serial phải gồm 8 chữ số hex, VD 1A2B-3C4D.");
        return v;
    }

    /// <summary>Ghi serial vào boot sector IN MEMORY (pure, kiểm thử được).</summary>
    public static void Patch(byte[] boot, string fs, uint serial)
    {
        // Bytes 510–511 must hold 0x55 0xAA before anything is patched.
        if (boot == null || boot.Length < 512 || boot[510] != 0x55 || boot[511] != 0xAA)
            throw new InvalidDataException("Boot sector không hợp lệ.");
        if (fs == "NTFS")
        {
            var tag = Encoding.ASCII.GetString(boot, 3, 8);  // OEM id của boot sector NTFS = "NTFS    "
            if (tag != "NTFS    ") throw new InvalidDataException("Không phải boot sector NTFS.");
            BitConverter.GetBytes(serial).CopyTo(boot, 72);
        }
        else if (fs == "FAT32")
        {
            var tag = Encoding.ASCII.GetString(boot, 82, 8);
            if (tag != "FAT32   ") throw new InvalidDataException("Không phải boot sector FAT32.");
            BitConverter.GetBytes(serial).CopyTo(boot, 67);
        }
        else throw new NotSupportedException("Chỉ hỗ trợ NTFS / FAT32.");
    }

    /// <summary>
    /// On a raw volume handle the offset and length should be whole sectors, so callers pass
    /// sector-sized lengths.
    /// </summary>
    static byte[] ReadAt(SafeFileHandle h, long off, int n)
    {
        var b = new byte[n];
        if (!SetFilePointerEx(h, off, out _, 0) || !ReadFile(h, b, n, out int read, IntPtr.Zero) || read != n)
            throw new IOException("Không đọc được sector tại " + off);
        return b;
    }

    static void WriteAt(SafeFileHandle h, long off, byte[] b)
    {
        if (!SetFilePointerEx(h, off, out _, 0) || !WriteFile(h, b, b.Length, out int w, IntPtr.Zero) || w != b.Length)
            throw new IOException("Không ghi được sector tại " + off + " (mã " + Marshal.GetLastWin32Error() + ")");
    }

    /// <summary>Đọc BOOT SECTOR THẬT của ổ rồi ghi serial. Chỉ gọi cho ổ đã qua Plan.Guard (không boot / không ảo / đã tháo).</summary>
    public static string Apply(char letter, string fs, uint serial)
    {
        using var h = CreateFile(@"\\.\" + letter + ":", 0xC0000000u, 3u, IntPtr.Zero, 3u, 0, IntPtr.Zero);
        if (h.IsInvalid) throw new IOException("Không mở được ổ " + letter + ":");
        // The result is ignored, so reads are still attempted if this control isn't supported.
        DeviceIoControl(h, 0x00090083, IntPtr.Zero, 0, IntPtr.Zero, 0, out _, IntPtr.Zero);   // FSCTL_ALLOW_EXTENDED_DASD_IO - để đọc/ghi được boot sector
        // Khóa ổ để không ai đang dùng; nếu không lock được thì DỪNG (không ghi khi volume đang bị Windows dùng).
        if (!DeviceIoControl(h, 0x00090018, IntPtr.Zero, 0, IntPtr.Zero, 0, out _, IntPtr.Zero))
            throw new IOException("Ổ " + letter + ": đang được dùng - không khóa được. Chưa thay đổi gì.");
        // The dismount result is ignored. The lock above is the step that must succeed.
        DeviceIoControl(h, 0x00090020, IntPtr.Zero, 0, IntPtr.Zero, 0, out _, IntPtr.Zero);  // FSCTL_DISMOUNT_VOLUME - buộc Windows bỏ cache trước khi ghi thô
        // Boot sector phải lấy CÙNG cỡ sector với chính volume, không cứng 512: đĩa 4Kn có BytesPerSector = 4096.
        // Cỡ này dùng cho cả boot sector chính lẫn bản sao lưu ở cuối ổ.
        byte[] head = ReadAt(h, 0, 4096);
        // Bytes-per-sector sits at offset 11. Values outside 512–4096 stop the run before any
        // write.
        int sectorLen = BitConverter.ToUInt16(head, 11);
        if (sectorLen < 512 || sectorLen > 4096) throw new InvalidDataException("Cỡ sector trong boot sector không hợp lệ.");
        string before = Read(head, fs);
        var kind = fs == "NTFS" ? BootFsKind.Ntfs : fs == "FAT32" ? BootFsKind.Fat32 : BootFsKind.None;
        long backupOff = BootGeometry.BackupOffset(head, kind);
        // Re-read at the exact sector size, because the write has to be whole sectors.
        byte[] b = ReadAt(h, 0, sectorLen);
        // An unsupported fs throws here, after the dismount but before anything is written.
        Patch(b, fs, serial);
        // Boot sector SAO LƯU ở cuối ổ. Windows khi mount KIỂM TRA NÓ: lệch là ổ thành RAW / đòi chkdsk.
        // Sửa bản chính mà để bản sao cũ là tự làm hỏng ổ.
        byte[]? back = null;
        if (backupOff > 0)
        {
            try { back = ReadAt(h, backupOff, sectorLen); } catch (IOException) { back = null; }
            // The backup is patched only if it reads cleanly and is recognised as the same file
            // system. Otherwise only the primary is written.
            if (back != null && BootGeometry.Detect(back) == kind) Patch(back, fs, serial);
            else back = null;
        }
        // The primary is written before the backup. If the backup write fails, the primary already
        // holds the new serial.
        WriteAt(h, 0, b);
        if (back != null) WriteAt(h, backupOff, back);
        if (!FlushFileBuffers(h))
            throw new IOException("Không đẩy được boot sector xuống đĩa (FlushFileBuffers mã " + Marshal.GetLastWin32Error() + ").");
        // Reads back through the same handle after the flush and compares display strings with the
        // patched buffer.
        string after = Read(ReadAt(h, 0, sectorLen), fs);
        if (after != Read(b, fs)) throw new IOException("Đọc lại boot sector không khớp.");
        // Returns the old serial so the caller can show or restore it.
        return before;
    }
}
