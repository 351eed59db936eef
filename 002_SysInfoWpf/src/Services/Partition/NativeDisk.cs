using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace SysInfoWpf.Services.Partition;

/// <summary>
/// Native volume helpers for shrinking and recovery: where a volume's data ends (volume bitmap),
/// which file blocks a shrink, whether a pagefile lives on a volume, moving a file to a spot
/// (FSCTL_MOVE_FILE) and adding a partition entry through the program's own layout engine.
/// </summary>
public static class NativeDisk
{
    /// <summary>How far a volume can shrink: HardMin = the least Windows allows now (HardBlocker
    /// names what pins it), InstantMin = the least without moving data, SoftMin = the least after
    /// clearing what SoftBlocker names (hibernation file or restore points).</summary>
    public sealed class ShrinkAnalysis
    {
        public long HardMin;
        public string HardBlocker = "";
        public long InstantMin;
        public long SoftMin;
        public string SoftBlocker = "";
    }

    private const uint FSCTL_GET_VOLUME_BITMAP = 0x0009006F;
    private const uint FSCTL_MOVE_FILE = 0x00090074;
    private const uint FSCTL_GET_RETRIEVAL_POINTERS = 0x00090073;
    private const uint FSCTL_GET_NTFS_VOLUME_DATA = 0x00090064;
    private const int ERROR_MORE_DATA = 234;

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share, nint sa, uint disp, uint flags, nint tmpl);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle h, uint code, byte[]? inBuf, int inSize,
        byte[]? outBuf, int outSize, out int returned, nint ov);

    /// <summary>True when Windows keeps a paging file on the volume.</summary>
    public static bool PagefileOn(char letter)
    {
        if (letter == 0) return false;
        var l = char.ToUpperInvariant(letter);
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management");
            if (k?.GetValue("PagingFiles") is string[] files)
                foreach (var f in files)
                {
                    var t = f.Trim();
                    if (t.StartsWith("?:", StringComparison.Ordinal) && l == DiskPartitionManagerService.SystemLetter()) return true;
                    if (t.Length >= 2 && char.ToUpperInvariant(t[0]) == l && t[1] == ':') return true;
                }
        }
        catch (Exception ex) { Diag.Silent("NativeDisk.PagefileOn", ex); }
        try { return File.Exists(l + @":\pagefile.sys"); } catch (Exception ex) { Diag.Silent("NativeDisk.PagefileOn", ex); return false; }
    }

    private static SafeFileHandle OpenVolume(char letter, bool write)
    {
        var h = CreateFile(@"\\.\" + char.ToUpperInvariant(letter) + ":", write ? 0xC0000000u : 0x80000000u, 3, 0, 3, 0, 0);
        if (h.IsInvalid) throw new IOException($"Không mở được ổ {letter}: (mã {Marshal.GetLastWin32Error()})");
        return h;
    }

    /// <summary>Bytes per cluster of an NTFS volume (from FSCTL_GET_NTFS_VOLUME_DATA).</summary>
    private static long ClusterBytes(SafeFileHandle h)
    {
        var o = new byte[128];
        if (!DeviceIoControl(h, FSCTL_GET_NTFS_VOLUME_DATA, null, 0, o, o.Length, out _, 0))
            throw new IOException($"Không đọc được thông tin NTFS (mã {Marshal.GetLastWin32Error()})");
        return BitConverter.ToUInt32(o, 44);   // BytesPerCluster
    }

    /// <summary>
    /// Bytes of used clusters at or past <paramref name="newSize"/> (FSCTL_GET_VOLUME_BITMAP):
    /// 0 means the volume can be cut there without moving anything. -1 when it cannot be read.
    /// </summary>
    public static long UsedBeyond(char letter, long newSize)
    {
        try
        {
            using var h = OpenVolume(letter, false);
            long bpc = ClusterBytes(h);
            long lcn = (newSize + bpc - 1) / bpc, used = 0;
            var outBuf = new byte[1 << 20];
            while (true)
            {
                bool ok = DeviceIoControl(h, FSCTL_GET_VOLUME_BITMAP, BitConverter.GetBytes(lcn), 8, outBuf, outBuf.Length, out int got, 0);
                int err = ok ? 0 : Marshal.GetLastWin32Error();
                if (!ok && err != ERROR_MORE_DATA) throw new IOException($"FSCTL_GET_VOLUME_BITMAP lỗi (mã {err})");
                long start = BitConverter.ToInt64(outBuf, 0), count = BitConverter.ToInt64(outBuf, 8);
                long bits = Math.Min(count, (long)(got - 16) * 8);
                used += UsedBits(outBuf, 16, bits) * bpc;
                if (ok) return used;
                lcn = start + bits;
            }
        }
        catch (Exception ex) { Diag.Silent("NativeDisk.UsedBeyond", ex); return -1; }
    }

    /// <summary>Byte just past the last used cluster of the volume (the least it shrinks to
    /// without moving data); -1 when the bitmap cannot be read.</summary>
    public static long LastUsedByte(char letter)
    {
        try
        {
            using var h = OpenVolume(letter, false);
            long bpc = ClusterBytes(h), lcn = 0, last = 0;
            var outBuf = new byte[1 << 20];
            while (true)
            {
                bool ok = DeviceIoControl(h, FSCTL_GET_VOLUME_BITMAP, BitConverter.GetBytes(lcn), 8, outBuf, outBuf.Length, out int got, 0);
                int err = ok ? 0 : Marshal.GetLastWin32Error();
                if (!ok && err != ERROR_MORE_DATA) throw new IOException($"FSCTL_GET_VOLUME_BITMAP lỗi (mã {err})");
                long start = BitConverter.ToInt64(outBuf, 0), bits = Math.Min(BitConverter.ToInt64(outBuf, 8), (long)(got - 16) * 8);
                for (long i = bits - 1; i >= 0; i--)
                    if ((outBuf[16 + (i >> 3)] & (1 << (int)(i & 7))) != 0) { last = (start + i + 1) * bpc; break; }
                if (ok) return last;
                lcn = start + bits;
            }
        }
        catch (Exception ex) { Diag.Silent("NativeDisk.LastUsedByte", ex); return -1; }
    }

    /// <summary>
    /// How far a mounted NTFS volume shrinks (ResizeDialog's hints): InstantMin = the end of its
    /// last used cluster; HardMin = the end of a paging or swap file, which Windows cannot move
    /// while it runs; SoftMin = the end of the hibernation file, or Windows' own supported minimum
    /// <paramref name="windowsMin"/> when restore points pin it above the files. Null when the
    /// volume cannot be read.
    /// </summary>
    public static ShrinkAnalysis? AnalyzeShrink(char letter, long windowsMin)
    {
        if (letter == 0) return null;
        long lastUsed = LastUsedByte(letter);
        if (lastUsed < 0) return null;
        var a = new ShrinkAnalysis { InstantMin = lastUsed };
        foreach (var name in new[] { "pagefile.sys", "swapfile.sys", "hiberfil.sys" })
        {
            var path = char.ToUpperInvariant(letter) + @":\" + name;
            if (!File.Exists(path)) continue;
            long end = LastByte(path);
            if (end < 0) { if (!name.StartsWith("hiber")) { a.HardMin = -1; a.HardBlocker = name; } continue; }
            if (name.StartsWith("hiber")) { a.SoftMin = end; a.SoftBlocker = name; }
            else if (a.HardMin >= 0 && end > a.HardMin) { a.HardMin = end; a.HardBlocker = name; }
        }
        if (a.SoftMin == 0 && windowsMin > Math.Max(a.HardMin, 0) && windowsMin < lastUsed)
        { a.SoftMin = windowsMin; a.SoftBlocker = "điểm khôi phục (VSS)"; }
        return a;
    }

    /// <summary>Number of set bits among the first <paramref name="bits"/> bits from byte <paramref name="at"/>.</summary>
    internal static long UsedBits(byte[] b, int at, long bits)
    {
        long n = 0;
        for (long i = 0; i < bits; i++) if ((b[at + (i >> 3)] & (1 << (int)(i & 7))) != 0) n++;
        return n;
    }

    /// <summary>
    /// Whether a file that Windows cannot move while running (pagefile, hibernation file) has
    /// clusters past <paramref name="newSize"/>: true with its name, false when none, null when
    /// it could not be determined in <paramref name="timeoutMs"/>.
    /// </summary>
    public static (bool? blocked, string file) HardBlockerBeyond(char letter, long newSize, int timeoutMs)
    {
        var t = Task.Run(() =>
        {
            foreach (var name in new[] { "pagefile.sys", "hiberfil.sys", "swapfile.sys" })
            {
                var path = char.ToUpperInvariant(letter) + @":\" + name;
                if (!File.Exists(path)) continue;
                long last = LastByte(path);
                if (last < 0) return ((bool?)null, name);
                if (last > newSize) return ((bool?)true, name);
            }
            return ((bool?)false, "");
        });
        return t.Wait(timeoutMs) ? t.Result : (null, "");
    }

    /// <summary>Byte just past the file's last cluster on its volume (FSCTL_GET_RETRIEVAL_POINTERS); -1 on failure.</summary>
    private static long LastByte(string path)
    {
        try
        {
            using var h = CreateFile(path, 0x80, 7, 0, 3, 0x02000000, 0);   // FILE_READ_ATTRIBUTES, backup semantics
            if (h.IsInvalid) return -1;
            using var vol = OpenVolume(path[0], false);
            long bpc = ClusterBytes(vol);
            var o = new byte[1 << 16];
            long vcn = 0, lastEnd = 0;
            while (true)
            {
                bool ok = DeviceIoControl(h, FSCTL_GET_RETRIEVAL_POINTERS, BitConverter.GetBytes(vcn), 8, o, o.Length, out int got, 0);
                int err = ok ? 0 : Marshal.GetLastWin32Error();
                if (!ok && err != ERROR_MORE_DATA) return -1;
                int count = BitConverter.ToInt32(o, 0);
                long prev = BitConverter.ToInt64(o, 8);
                for (int i = 0; i < count && 16 + i * 16 + 16 <= got; i++)
                {
                    long next = BitConverter.ToInt64(o, 16 + i * 16), lcn = BitConverter.ToInt64(o, 24 + i * 16);
                    if (lcn >= 0) lastEnd = Math.Max(lastEnd, (lcn + (next - prev)) * bpc);
                    prev = next;
                }
                if (ok) return lastEnd;
                vcn = prev;
            }
        }
        catch (Exception ex) { Diag.Silent("NativeDisk.LastByte", ex); return -1; }
    }

    /// <summary>
    /// Moves a file's clusters to the first free run at or after <paramref name="fraction"/> of
    /// the volume (FSCTL_MOVE_FILE). True when it was moved.
    /// </summary>
    public static bool PlaceFileAt(char letter, string relativePath, double fraction)
    {
        try
        {
            var path = char.ToUpperInvariant(letter) + @":\" + relativePath.TrimStart('\\');
            long clusters;
            using var vol = OpenVolume(letter, true);
            long bpc = ClusterBytes(vol);
            clusters = (new FileInfo(path).Length + bpc - 1) / bpc;
            var bm = new byte[1 << 20];
            long total = new DriveInfo(letter + ":\\").TotalSize / bpc;
            long lcn = (long)(total * fraction);
            // Find a free run long enough from lcn on.
            while (lcn + clusters < total)
            {
                bool ok = DeviceIoControl(vol, FSCTL_GET_VOLUME_BITMAP, BitConverter.GetBytes(lcn), 8, bm, bm.Length, out int got, 0);
                int err = ok ? 0 : Marshal.GetLastWin32Error();
                if (!ok && err != ERROR_MORE_DATA) return false;
                long start = BitConverter.ToInt64(bm, 0), bits = Math.Min(BitConverter.ToInt64(bm, 8), (long)(got - 16) * 8);
                long run = 0;
                for (long i = 0; i < bits; i++)
                {
                    bool used = (bm[16 + (i >> 3)] & (1 << (int)(i & 7))) != 0;
                    run = used ? 0 : run + 1;
                    if (run == clusters)
                    {
                        using var f = CreateFile(path, 0x80, 7, 0, 3, 0, 0);
                        if (f.IsInvalid) return false;
                        // MOVE_FILE_DATA: HANDLE FileHandle; LARGE_INTEGER StartingVcn, StartingLcn; DWORD ClusterCount (x64 layout, 32 bytes).
                        var inBuf = new byte[32];
                        BitConverter.GetBytes((long)f.DangerousGetHandle()).CopyTo(inBuf, 0);
                        BitConverter.GetBytes(0L).CopyTo(inBuf, 8);
                        BitConverter.GetBytes(start + i - clusters + 1).CopyTo(inBuf, 16);
                        BitConverter.GetBytes((uint)clusters).CopyTo(inBuf, 24);
                        return DeviceIoControl(vol, FSCTL_MOVE_FILE, inBuf, inBuf.Length, null, 0, out _, 0);
                    }
                }
                if (ok) return false;
                lcn = start + bits;
            }
            return false;
        }
        catch (Exception ex) { Diag.Silent("NativeDisk.PlaceFileAt", ex); return false; }
    }

    /// <summary>
    /// Adds a partition entry at [offset, offset + size) to the disk's table with the program's
    /// own layout engine (LayoutPatcher over IOCTL_DISK_GET/SET_DRIVE_LAYOUT_EX), writing nothing
    /// inside the region. Returns the new partition number (0 with <paramref name="error"/> set on failure).
    /// </summary>
    public static int CreatePartition(int disk, long offset, long size, string fs, out string error, bool keepData, int mbrKind)
    {
        error = "";
        var (diskSize, sector) = DiskPartitionManagerService.DiskInfo(disk);
        using (var dev = new PhysicalDiskDevice(disk, diskSize, sector))
        {
            var layout = dev.GetLayout();
            // keepData: the entry goes exactly where the data is (recovery), not rounded to 1 MiB.
            var added = LayoutPatcher.AddPartition(layout, offset, size, sector, fs, out string why, keepData, diskSize, mbrKind);
            if (added == null) { error = why; return 0; }
            dev.SetLayout(added);
        }
        int pn = DiskPartitionManagerService.PartitionAt(disk, offset);
        if (pn == 0) error = "Windows không thấy mục phân vùng mới";
        return pn;
    }
}
