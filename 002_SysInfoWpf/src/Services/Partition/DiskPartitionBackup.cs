/*
 * Makes a backup of a disk's partition tables before they are changed. The disk number is first
 * checked against the disk's stable identity. Then the physical drive is opened and three things
 * are read from it: the drive-layout structure, the first 34 sectors and the last 33 sectors. All
 * of these go into a timestamped .bin file. A .json file with the same name lists the allocated
 * partitions.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace SysInfoWpf.Services.Partition
{
    /// <summary>Sao lưu vùng bảng phân vùng (34 sector đầu + 33 sector cuối đĩa) cùng
    /// bố cục đọc bằng IOCTL_DISK_GET_DRIVE_LAYOUT_EX TRƯỚC mọi thao tác ghi.
    /// Kèm một file .json mô tả các phân vùng.</summary>
    public static class DiskPartitionBackup
    {
        /// <summary>Thư mục sao lưu trong %APPDATA%.</summary>
        public static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SysInfo", "Backups", "PartitionTables");

        private const uint IOCTL_DISK_GET_DRIVE_LAYOUT_EX = 458832;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr sa, uint disp, uint flags, IntPtr tmpl);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(SafeFileHandle h, uint code, IntPtr inBuf, int inSize, byte[] outBuf, int outSize, out int ret, IntPtr ov);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetFilePointerEx(SafeFileHandle h, long dist, out long newPos, uint method);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ReadFile(SafeFileHandle h, byte[] buf, int n, out int read, IntPtr ov);

        /// <summary>Sao lưu xuống .bin + .json. Trả đường dẫn file .bin.</summary>
        public static string Backup(DiskLayout d)
        {
            // Xác định lại số ổ theo định danh: số ổ có thể đổi giữa lúc chọn và lúc ghi.
            if (OperatingSystem.IsWindows() && !string.IsNullOrEmpty(d.UniqueId))
            {
                int now = DiskPartitionManagerService.ResolveDisk(d.Number, d.UniqueId);
                DiskIdentity.Require(d.UniqueId, DiskPartitionManagerService.DiskIdFor(now, d.UniqueId), now);
                if (now != d.Number) { d = d.Clone(); d.Number = now; }
            }
            Directory.CreateDirectory(Dir);
            string ts = DateTime.Now.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture);
            string path = Path.Combine(Dir, "Disk_" + d.Number + "_" + ts + ".bin");
            // Opens the drive for reading only, while other handles can still read and write it,
            // and requires that the device already exists.
            using (var h = CreateFile(@"\\.\PhysicalDrive" + d.Number, 0x80000000, 3, IntPtr.Zero, 3, 0, IntPtr.Zero))
            {
                if (h.IsInvalid) throw new InvalidOperationException("Không mở được ổ vật lý " + d.Number + " để sao lưu (mã " + Marshal.GetLastWin32Error() + ")");
                // The layout buffer has a fixed size of 64 KiB. If the layout does not fit,
                // DeviceIoControl fails and an exception is thrown. Only the `ret` bytes it
                // reports are kept.
                var layoutBuf = new byte[65536];
                if (!DeviceIoControl(h, IOCTL_DISK_GET_DRIVE_LAYOUT_EX, IntPtr.Zero, 0, layoutBuf, layoutBuf.Length, out int ret, IntPtr.Zero))
                    throw new InvalidOperationException("Không đọc được cấu trúc phân vùng (IOCTL_DISK_GET_DRIVE_LAYOUT_EX, mã " + Marshal.GetLastWin32Error() + ")");
                int bps = d.SectorSize > 0 ? d.SectorSize : 512;
                var head = ReadAt(h, 0, 34 * bps); // MBR + header GPT + 32 sector bảng mục
                // The division by bps drops any partial sector at the end. For example, Size =
                // 1,048,576 and bps = 512 give 2048 sectors, so tail = (2048 − 33) × 512 =
                // 1,031,680.
                long tail = (d.Size / bps - 33) * bps;
                // A disk of 33 sectors or fewer gives tail ≤ 0, and the footer is stored as an
                // empty block.
                var foot = tail > 0 ? ReadAt(h, tail, 33 * bps) : new byte[0]; // GPT 33 sector cuối
                // CreateNew refuses to replace an existing file, so a second backup of the same
                // disk within the same second throws.
                using (var fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
                using (var bw = new BinaryWriter(fs))
                {
                    // The layout is 8 ASCII magic bytes, int32 version 1, int32 bps, int64 size,
                    // int64 tail offset, and then the layout block, head block and foot block,
                    // each preceded by an int32 length. BinaryWriter writes these values
                    // little-endian.
                    bw.Write(System.Text.Encoding.ASCII.GetBytes("QA98PTBK"));
                    bw.Write(1);
                    bw.Write((int)bps);
                    bw.Write(d.Size);
                    bw.Write(tail);
                    bw.Write(ret);
                    bw.Write(layoutBuf, 0, ret);
                    bw.Write(head.Length); bw.Write(head);
                    bw.Write(foot.Length); bw.Write(foot);
                }
            }
            // This is written only after the drive handle is closed. Unallocated entries are left
            // out of it.
            File.WriteAllText(Path.ChangeExtension(path, ".json"), JsonSerializer.Serialize(new
            {
                diskNumber = d.Number,
                model = d.Model,
                size = d.Size,
                style = d.Style,
                parts = d.Parts.Where(p => p.Kind != PartKind.Unallocated).Select(p => new
                {
                    index = p.PartitionNumber,
                    offset = p.Offset,
                    size = p.Size,
                    letter = p.LetterText,
                    label = p.Label,
                    fileSystem = p.FileSystem,
                    gptType = p.GptType,
                    mbrType = p.MbrType,
                    kind = p.Kind.ToString()
                })
            }, new JsonSerializerOptions { WriteIndented = true }));
            return path;
        }

        private static byte[] ReadAt(SafeFileHandle h, long off, int len)
        {
            // Move method 0 seeks from the start of the device. Every caller passes an offset and
            // length that are whole multiples of the sector size, as raw physical-drive reads
            // require.
            if (!SetFilePointerEx(h, off, out _, 0)) throw new InvalidOperationException("Không đặt được vị trí đọc sector (mã " + Marshal.GetLastWin32Error() + ")");
            var buf = new byte[len];
            // A short read counts as a failure, so a returned buffer always holds exactly len
            // bytes.
            if (!ReadFile(h, buf, len, out int read, IntPtr.Zero) || read != len)
                throw new InvalidOperationException("Không đọc được sector bảng phân vùng (mã " + Marshal.GetLastWin32Error() + ")");
            return buf;
        }
    }
}
