/*
 * Holds the record that the partition geometry update fills in, plus the Windows volume helpers
 * used around it. QuickVolumeLock opens a volume, takes FSCTL_LOCK_VOLUME with a few retries, can
 * dismount it, and undoes the lock on Dispose. The geometry update takes this lock before any
 * boot-sector or layout write. VolumeHandleDevice reads through an already-open volume handle,
 * widening each request to 4096-byte bounds. LockProbe only checks whether a drive letter can be
 * locked and releases the lock at once.
 */
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using SysInfoWpf.Services;

namespace SysInfoWpf.Services.Partition;

/// <summary>Outcome of a per-partition geometry update.</summary>
public sealed class GeometryUpdateResult
{
    /// <summary>
    /// The change flags and NeedsFsExtend are set only by the geometry update. They all stay false
    /// when the geometry already matched, and Note then explains why nothing was written.
    /// </summary>
    public bool LayoutChanged;
    public bool BootChanged;
    public bool BackupBootChanged;
    public bool NeedsFsExtend;
    public long LockMs, TotalMs;
    public string FileSystem = "";
    public string Note = "";
}

/// <summary>
/// Short-window partition-level quiescing for geometry-only updates.
/// A volume that cannot be opened or locked throws; nothing is written.
/// </summary>
internal sealed class QuickVolumeLock : IDisposable
{
    private const uint FSCTL_LOCK_VOLUME    = 0x00090018;
    private const uint FSCTL_UNLOCK_VOLUME  = 0x0009001C;
    private const uint FSCTL_DISMOUNT_VOLUME = 0x00090020;

    private SafeFileHandle? _h;
    private bool _locked;

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(
        string n, uint a, uint s, nint sa, uint d, uint f, nint t);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(
        SafeFileHandle h, uint c, nint i, int il, nint o, int ol, out int r, nint ov);

    public long AcquireMs { get; private set; }

    /// <summary>The locked volume's handle (reads through it see the volume as Windows does).</summary>
    public SafeFileHandle Handle => _h ?? throw new ObjectDisposedException(nameof(QuickVolumeLock));

    /// <summary>Did the lock actually invalidate cached handles / dismount the volume?</summary>
    public bool Dismounted { get; private set; }

    private QuickVolumeLock() { }

    public static QuickVolumeLock Acquire(string path, bool dismount = true,
                                          int attempts = 4, int delayMs = 60)
    {
        var sw = Stopwatch.StartNew();

        // A one-character path is taken as a drive letter, so "D" opens \\.\D:. Any other path
        // loses its trailing backslashes, so \\.\D:\ becomes \\.\D:.
        var h = CreateFile(
            path.Length == 1 ? $@"\\.\{path}:" : path.TrimEnd('\\'),
            0xC0000000u,  // GENERIC_READ | GENERIC_WRITE
            3,            // FILE_SHARE_READ | FILE_SHARE_WRITE
            nint.Zero, 3, 0, nint.Zero);

        if (h.IsInvalid)
        {
            int e = Marshal.GetLastWin32Error(); h.Dispose();
            throw new IOException(
                $"Không mở được ổ {path} (mã {e}). Chưa thay đổi gì.");
        }

        int lockErr = 0;
        bool locked = false;
        // Math.Max guarantees at least one try even when attempts is zero or negative. The sleep
        // happens only between tries, so the defaults give four tries and at most three 60 ms
        // waits.
        for (int a = 0; a < Math.Max(1, attempts); a++)
        {
            if (DeviceIoControl(h, FSCTL_LOCK_VOLUME,
                                nint.Zero, 0, nint.Zero, 0, out _, nint.Zero))
            { locked = true; break; }

            // Only the error from the last failed try survives to reach the exception message.
            lockErr = Marshal.GetLastWin32Error();
            if (a + 1 < attempts) Thread.Sleep(delayMs);
        }

        if (!locked)
        {
            h.Dispose();
            throw new IOException(
                $"Ổ {path} đang được chương trình khác dùng - không khóa độc quyền được" +
                $" (mã {lockErr}). Đóng các ứng dụng đang mở ổ này rồi thử lại." +
                " Chưa thay đổi gì.");
        }

        // From here the object owns the handle, so Dispose is what unlocks and closes it.
        var l = new QuickVolumeLock { _h = h, _locked = true };

        // A failed dismount is only recorded in Dismounted. It does not throw, and the lock stays
        // held.
        if (dismount)
            l.Dismounted = DeviceIoControl(h, FSCTL_DISMOUNT_VOLUME,
                nint.Zero, 0, nint.Zero, 0, out _, nint.Zero);

        l.AcquireMs = sw.ElapsedMilliseconds;
        return l;
    }

    public void Dispose()
    {
        // Clearing _h first makes a second Dispose return early, and makes Handle throw
        // ObjectDisposedException afterwards.
        var h = _h; _h = null;
        if (h == null) return;
        if (_locked)
        {
            _locked = false;
            try
            {
                // A false return from the unlock is ignored, and any exception is only logged.
                // Either way the handle below is still closed.
                DeviceIoControl(h, FSCTL_UNLOCK_VOLUME,
                                nint.Zero, 0, nint.Zero, 0, out _, nint.Zero);
            }
            catch (Exception ex) { Diag.Silent("WinDiskDevice.Catch", ex); }
        }
        h.Dispose();
    }
}

/// <summary>Read-only block device over an already-open volume handle.</summary>
internal sealed class VolumeHandleDevice : IBlockDevice, IDisposable
{
    private readonly SafeFileHandle _h;

    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetFilePointerEx(SafeFileHandle h, long dist, out long np, uint m);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool ReadFile(SafeFileHandle h, byte[] b, int n, out int r, nint ov);

    public VolumeHandleDevice(SafeFileHandle h) => _h = h;

    public long Length => long.MaxValue;   // unknown; bounded by the disk view anyway
    public bool WriteThrough => true;      // unbuffered handle: nothing is cached

    /// <summary>Unaligned read: round out to 4096, copy the slice.</summary>
    public void Read(long o, byte[] b, int n)
    {
        // For example, o = 5000 and n = 100 give alignedPos 4096, extra 904 and ask 4096. One
        // block is read at 4096, and bytes 904 to 1003 are copied out.
        long alignedPos = o / 4096 * 4096; int extra = (int)(o - alignedPos);
        int ask = ((extra + n) + 4095) / 4096 * 4096;   // overhang past the request
        var tmp = new byte[ask];
        // A short read that does not reach the end of the requested slice is treated as a failure,
        // even when ReadFile succeeded.
        if (!SetFilePointerEx(_h, alignedPos, out _, 0) || !ReadFile(_h, tmp, ask, out int r, nint.Zero) || r < extra + n)
            throw new IOException($"Đọc ổ đã khóa lỗi tại {o} (mã {Marshal.GetLastWin32Error()})");
        Array.Copy(tmp, extra, b, 0, n);
    }
    public void Write(long o, byte[] b, int n) => throw new NotSupportedException("Chỉ đọc.");
    public void Flush() { }
    public void Dispose() { }   // handle belongs to the caller/volume lock
}

public static class LockProbe
{
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(string n, uint a, uint s, nint sa, uint d, uint f, nint t);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle h, uint c, nint i, int il, nint o, int ol, out int r, nint ov);

    /// <summary>Empty string = lockable; otherwise why the volume is refused.</summary>
    public static string Test(char letter)
    {
        using var h = CreateFile(@"\\.\" + letter + ":", 0xC0000000u, 3, nint.Zero, 3, 0, nint.Zero);
        if (h.IsInvalid) return $"không mở được ổ (mã {Marshal.GetLastWin32Error()})";
        // This is the same control code as FSCTL_LOCK_VOLUME in QuickVolumeLock. A failure here
        // means some other opener is still using the volume.
        if (!DeviceIoControl(h, 0x00090018, nint.Zero, 0, nint.Zero, 0, out _, nint.Zero))
            return $"đang có chương trình / Windows dùng (mã {Marshal.GetLastWin32Error()})";
        // The probe unlocks at once and ignores the result, and the using declaration closes the
        // handle.
        DeviceIoControl(h, 0x0009001C, nint.Zero, 0, nint.Zero, 0, out _, nint.Zero);
        return "";
    }
}
