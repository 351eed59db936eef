using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace SysInfoWpf.Services.Partition;

/// <summary>
/// Exclusive lock on a volume for a move: records the used bytes Windows reports before locking
/// (<see cref="UsedBefore"/>), locks (FSCTL_LOCK_VOLUME, a few tries), checks that the volume is
/// the partition being moved (its disk extent, <see cref="ExtentMatches"/>), optionally takes the
/// cluster bitmap so only used clusters are copied, and dismounts. Dispose unlocks.
/// </summary>
public sealed class VolumeLock : IDisposable
{
    private const uint FSCTL_LOCK_VOLUME = 0x00090018;
    private const uint FSCTL_UNLOCK_VOLUME = 0x0009001C;
    private const uint FSCTL_DISMOUNT_VOLUME = 0x00090020;
    private const uint FSCTL_GET_VOLUME_BITMAP = 0x0009006F;
    private const uint IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS = 0x00560000;
    private const int ERROR_MORE_DATA = 234;

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(string n, uint a, uint s, nint sa, uint d, uint f, nint t);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle h, uint code, byte[]? inBuf, int inSize,
        byte[]? outBuf, int outSize, out int returned, nint ov);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetDiskFreeSpace(string root, out uint sectorsPerCluster, out uint bytesPerSector, out uint freeClusters, out uint totalClusters);

    private SafeFileHandle? _h;

    /// <summary>Used bytes before locking (-1 when unknown).</summary>
    public long UsedBefore { get; } = -1;
    /// <summary>True: the volume is at (disk, offset, length); false: it is elsewhere; null: not checked.</summary>
    public bool? ExtentMatches { get; }
    public string ExtentNote { get; } = "";
    /// <summary>Cluster bitmap of the volume (bit set = used), when it was asked for and read.</summary>
    public (byte[] bitmap, long clusters, int clustSize)? Bitmap { get; }
    public string BitmapNote { get; } = "";

    public VolumeLock(string path, bool takeBitmap = false, int disk = -1, long offset = 0, long length = 0)
    {
        // A single character is taken as a drive letter and opened as \\.\X:. Anything else is
        // used as a device path with its trailing backslashes removed, because a volume path
        // ending in one opens the root directory instead of the volume.
        bool letter = path.Length == 1;
        string dev = letter ? $@"\\.\{path}:" : path.TrimEnd('\\');
        // Used bytes are read while the file system is still mounted, before the lock. Only drive
        // letters get this value.
        if (letter)
            try { var di = new DriveInfo(path + ":\\"); if (di.IsReady) UsedBefore = di.TotalSize - di.TotalFreeSpace; }
            catch (Exception ex) { Diag.Silent("VolumeLock.Used", ex); }

        // Opens with read/write access, read/write sharing and OPEN_EXISTING.
        var h = CreateFile(dev, 0xC0000000u, 3, 0, 3, 0, 0);
        if (h.IsInvalid) { int e = Marshal.GetLastWin32Error(); h.Dispose(); throw new IOException($"Không mở được ổ {path} (mã {e}). Chưa thay đổi gì."); }
        bool locked = false; int err = 0;
        // Up to 10 tries, 200 ms apart (about 2 s), in case other handles close soon after. err
        // keeps the code of the last failure.
        for (int a = 0; a < 10 && !locked; a++)
        {
            locked = DeviceIoControl(h, FSCTL_LOCK_VOLUME, null, 0, null, 0, out _, 0);
            if (!locked) { err = Marshal.GetLastWin32Error(); Thread.Sleep(200); }
        }
        if (!locked)
        {
            // On failure the handle is closed before throwing, so nothing stays open and the
            // volume is left as it was.
            h.Dispose();
            throw new IOException($"Ổ {path} đang được chương trình khác dùng - không khóa độc quyền được (mã {err}). Chưa thay đổi gì.");
        }
        _h = h;

        if (disk >= 0)
        {
            var o = new byte[4096];
            if (DeviceIoControl(h, IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS, null, 0, o, o.Length, out _, 0))
            {
                // VOLUME_DISK_EXTENTS: count, pad, then { DiskNumber, pad, StartingOffset, ExtentLength } × count.
                int n = BitConverter.ToInt32(o, 0);
                int d = BitConverter.ToInt32(o, 8);
                long off = BitConverter.ToInt64(o, 16), len = BitConverter.ToInt64(o, 24);
                // It matches only when the volume has one extent, is on the given disk at exactly
                // the given offset, and has a length within 1 MiB (1048576 bytes) of the expected
                // one.
                ExtentMatches = n == 1 && d == disk && off == offset && Math.Abs(len - length) <= 1048576;
                ExtentNote = ExtentMatches == true ? "" : $"volume ở ổ {d}, {off / 1048576} MB, {PartFmt.Size(len)}" + (n != 1 ? $" ({n} đoạn)" : "");
            }
            else ExtentNote = "không đọc được vị trí volume (mã " + Marshal.GetLastWin32Error() + ")";
        }

        if (takeBitmap && letter)
        {
            try
            {
                GetDiskFreeSpace(path + ":\\", out uint spc, out uint bps, out _, out _);
                // Cluster size is sectors per cluster × bytes per sector, e.g. 8 × 512 = 4096.
                int csz = (int)(spc * bps);
                var bits = new List<byte>();
                long lcn = 0, total = 0;
                // Each reply has a 16-byte header (starting LCN, bitmap size) followed by bitmap
                // bytes, so one call covers (1 MiB − 16) × 8 clusters.
                var buf = new byte[1 << 20];
                while (true)
                {
                    bool ok = DeviceIoControl(h, FSCTL_GET_VOLUME_BITMAP, BitConverter.GetBytes(lcn), 8, buf, buf.Length, out int got, 0);
                    int e = ok ? 0 : Marshal.GetLastWin32Error();
                    if (!ok && e != ERROR_MORE_DATA) throw new IOException("FSCTL_GET_VOLUME_BITMAP lỗi (mã " + e + ")");
                    // Bitmap size in clusters, taken from the header. Only the value from the
                    // final call is kept.
                    long count = BitConverter.ToInt64(buf, 8);
                    int bytes = got - 16;
                    bits.AddRange(new ArraySegment<byte>(buf, 16, bytes));
                    if (ok) { total = count; break; }
                    // On ERROR_MORE_DATA the next call resumes after the clusters just read. Each
                    // byte covers 8 clusters.
                    lcn += (long)bytes * 8;
                }
                // Bitmap stays null when the cluster size or the cluster count is zero.
                if (csz > 0 && total > 0)
                {
                    Bitmap = (bits.ToArray(), total, csz);
                    BitmapNote = "bản đồ cluster của Windows (ổ đã khóa) → chỉ chép cluster đang dùng";
                }
            }
            catch (Exception ex) { Diag.Silent("VolumeLock.Bitmap", ex); BitmapNote = "không đọc được bản đồ cluster → chép toàn bộ vùng"; }
        }
        else BitmapNote = "chép toàn bộ vùng";

        // The dismount comes after every query on the mounted volume: the extent read and the
        // bitmap read.
        DeviceIoControl(h, FSCTL_DISMOUNT_VOLUME, null, 0, null, 0, out _, 0);
    }

    public void Dispose()
    {
        // _h is cleared first, so a second Dispose does nothing.
        var h = _h; _h = null;
        if (h == null) return;
        try { DeviceIoControl(h, FSCTL_UNLOCK_VOLUME, null, 0, null, 0, out _, 0); }
        catch (Exception ex) { Diag.Silent("VolumeLock.Unlock", ex); }
        h.Dispose();
    }
}
