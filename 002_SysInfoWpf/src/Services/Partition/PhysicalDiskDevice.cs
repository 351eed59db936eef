using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using SysInfoWpf.Services;

namespace SysInfoWpf.Services.Partition;

/// <summary>
/// Block-device handle over a Windows physical disk (<c>\\.\PhysicalDrive N</c>),
/// opened with <c>FILE_FLAG_NO_BUFFERING</c>. Reads are rounded up to whole
/// sectors and writes must be sector-aligned; the internal staging buffer is
/// allocated on a 4096-byte boundary as unbuffered I/O requires.
/// </summary>
public sealed class PhysicalDiskDevice : IBlockDevice, IDisposable, IParallelReadable
{
    private const uint IOCTL_DISK_GET_DRIVE_LAYOUT_EX = 0x00070050;
    private const uint IOCTL_DISK_SET_DRIVE_LAYOUT_EX = 0x0007C054;
    private const uint IOCTL_DISK_UPDATE_PROPERTIES   = 0x00070140;

    private readonly SafeFileHandle _h;
    private readonly int _sector;
    private unsafe byte* _buf;
    private int _cap;
    private readonly string? _path;

    /// <summary>A file system smaller than its region by more than this needs extending.</summary>
    private const long ExtendSlack = 1048576L;

    public long Length { get; }

    /// <summary>
    /// Handles are opened unbuffered, so nothing sits in a cache to flush.
    /// </summary>
    public bool WriteThrough => true;

    // ── kernel32 ────────────────────────────────────────────────────────

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(
        string name, uint access, uint share, nint sa,
        uint disp, uint flags, nint tmpl);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetFilePointerEx(
        SafeFileHandle h, long dist, out long newPos, uint method);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static unsafe extern bool ReadFile(
        SafeFileHandle h, byte* buf, int n, out int read, nint ov);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static unsafe extern bool WriteFile(
        SafeFileHandle h, byte* buf, int n, out int written, nint ov);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool FlushFileBuffers(SafeFileHandle h);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(
        SafeFileHandle h, uint code,
        byte[]? inBuf, int inSize,
        byte[]? outBuf, int outSize,
        out int ret, nint ov);

    // ── ctor ────────────────────────────────────────────────────────────

    public PhysicalDiskDevice(string devicePath, int sector, bool write)
    {
        const uint GENERIC_READ               = 0x80000000;
        const uint GENERIC_RW                 = 0xC0000000;
        const uint FILE_SHARE_READ            = 0x00000001;
        const uint FILE_SHARE_WRITE           = 0x00000002;
        const uint OPEN_EXISTING              = 3;
        const uint FILE_FLAG_NO_BUFFERING     = 0x20000000;
        const uint FILE_FLAG_WRITE_THROUGH    = 0x80000000;
        const uint IOCTL_DISK_GET_LENGTH_INFO = 0x0007405C;

        // Sectors below 512 bytes are raised to 512, so Round and the alignment checks never
        // divide by zero or by a smaller unit.
        _sector = Math.Max(512, sector);
        // The path is kept only for read handles, so CloneReadOnly can reopen them; a write handle
        // keeps null and gets no clone.
        _path   = write ? null : devicePath;

        _h = CreateFile(devicePath,
            write ? GENERIC_RW : GENERIC_READ,
            FILE_SHARE_READ | FILE_SHARE_WRITE,
            nint.Zero, OPEN_EXISTING,
            FILE_FLAG_NO_BUFFERING | (write ? FILE_FLAG_WRITE_THROUGH : 0),
            nint.Zero);

        if (_h.IsInvalid)
            throw new IOException(
                $"Không mở được {devicePath} (mã {Marshal.GetLastWin32Error()})");

        // size
        byte[] szBuf = new byte[8];
        // The length query fills 8 bytes. If it fails or returns fewer, long.MaxValue is used as
        // the "unknown" value, and SetLayout checks for it.
        if (DeviceIoControl(_h, IOCTL_DISK_GET_LENGTH_INFO,
                            null, 0, szBuf, 8, out int got, nint.Zero)
            && got >= 8)
            Length = BitConverter.ToInt64(szBuf, 0);
        else
            Length = long.MaxValue;   // unknown; callers bound by geometry anyway
    }

    /// <summary>
    /// Open physical drive <paramref name="disk"/> for writing, unbuffered and
    /// write-through. <paramref name="length"/> is supplied by the caller.
    /// </summary>
    public PhysicalDiskDevice(int disk, long length, int sector)
    {
        _sector = Math.Max(512, sector);
        Length  = length;
        // Only this constructor sets a disk number. UpdatePartitionGeometryFast refuses devices
        // whose _disk is still -1.
        _disk   = disk;

        _h = CreateFile($@"\\.\PhysicalDrive{disk}",
            0xC0000000u,   // GENERIC_READ | GENERIC_WRITE
            3,             // FILE_SHARE_READ | FILE_SHARE_WRITE
            nint.Zero,
            3,             // OPEN_EXISTING
            0xA0000000u,   // FILE_FLAG_NO_BUFFERING | FILE_FLAG_WRITE_THROUGH
            nint.Zero);

        if (_h.IsInvalid)
            throw new IOException(
                $"Không mở được ổ vật lý {disk} để ghi (mã {Marshal.GetLastWin32Error()})");
    }

    public IBlockDevice? CloneReadOnly()
    {
        if (_path == null) return null;            // write handle: no read-only clone
        try { return new PhysicalDiskDevice(_path, _sector, write: false); }
        catch (Exception) { return null; }
    }

    // ── aligned staging ─────────────────────────────────────────────────

    private unsafe void Ensure(int n)
    {
        if (n <= _cap) return;
        // The old buffer is freed rather than copied. Each read or write fills it fresh, so
        // nothing in it has to survive.
        if (_buf != null) NativeMemory.AlignedFree(_buf);
        // Capacity grows in 4096-byte steps. For example, n = 5000 gives 8192.
        _cap = (n + 4095) / 4096 * 4096;
        _buf = (byte*)NativeMemory.AlignedAlloc((nuint)_cap, 4096);
    }

    /// <summary>
    /// Rounds up to whole sectors. For example, n = 700 with 512-byte sectors gives 1024.
    /// </summary>
    private int Round(int n) => (n + _sector - 1) / _sector * _sector;

    // ── IBlockDevice ────────────────────────────────────────────────────

    /// <summary>Engine reads run on several threads; one device = one handle offset.</summary>
    private readonly object _gate = new();
    private readonly int _disk = -1;

    /// <summary>
    /// One lock covers seek, transfer and the shared staging buffer. Without it, two threads could
    /// interleave SetFilePointerEx and ReadFile on the same handle.
    /// </summary>
    public void Read(long o, byte[] b, int n)
    { lock (_gate) ReadCore(o, b, n); }

    public void Write(long o, byte[] b, int n)
    { lock (_gate) WriteCore(o, b, n); }

    private unsafe void ReadCore(long o, byte[] b, int n)
    {
        // The whole rounded length is read, but only n bytes are copied out. A short read fails
        // only if it returns fewer than n bytes.
        int ask = Round(n); Ensure(ask);
        if (o % _sector != 0) throw new IOException("Vị trí đọc không căn sector");
        if (!SetFilePointerEx(_h, o, out _, 0) ||
            !ReadFile(_h, _buf, ask, out int r, nint.Zero) || r < n)
            throw new IOException(
                $"Lỗi đọc tại byte {o} (mã {Marshal.GetLastWin32Error()})");
        Marshal.Copy((nint)_buf, b, 0, n);
    }

    private unsafe void WriteCore(long o, byte[] b, int n)
    {
        // There is no read-modify-write, so both the offset and the length must already be whole
        // sectors.
        if (o % _sector != 0 || n % _sector != 0)
            throw new IOException("Ghi không căn sector");
        Ensure(n);
        Marshal.Copy(b, 0, (nint)_buf, n);
        if (!SetFilePointerEx(_h, o, out _, 0) ||
            !WriteFile(_h, _buf, n, out int written, nint.Zero) || written != n)
            throw new IOException(
                $"Lỗi ghi tại byte {o} (mã {Marshal.GetLastWin32Error()})");
    }

    public void Flush()
    {
        if (!FlushFileBuffers(_h))
            throw new IOException(
                $"Lỗi đẩy dữ liệu xuống ổ (mã {Marshal.GetLastWin32Error()})");
    }

    // ── partition table ─────────────────────────────────────────────────

    /// <summary>
    /// Read the drive layout via <c>IOCTL_DISK_GET_DRIVE_LAYOUT_EX</c>.
    /// Output buffer is 64 KiB - enough for 128 entries of 144 bytes, which
    /// is the Windows GPT maximum.
    /// </summary>
    public byte[] GetLayout()
    {
        byte[] o = new byte[65536];
        if (!DeviceIoControl(_h, IOCTL_DISK_GET_DRIVE_LAYOUT_EX,
                             null, 0, o, o.Length, out int got, nint.Zero))
            throw new IOException(
                $"Không đọc được bảng phân vùng (mã {Marshal.GetLastWin32Error()})");
        // Only the bytes the driver filled are returned, not the 64 KiB scratch buffer.
        byte[] r = new byte[got];
        Array.Copy(o, r, got);
        return r;
    }

    /// <summary>
    /// Initialise a blank drive: <c>IOCTL_DISK_CREATE_DISK</c> writes the MBR
    /// signature / GUID, then the caller adds partitions and hands the whole
    /// thing to <see cref="SetLayout"/>.
    /// Intended for a drive with no usable table (<c>RAW</c>).
    /// </summary>
    public void CreateDisk(string style)
    {
        const uint IOCTL_DISK_CREATE_DISK = 0x0007C058;
        // 24 bytes covers the larger union member: 4 for the style, 16 for the GUID and 4 for the
        // maximum partition count.
        byte[] buf = new byte[24];
        if (style == "GPT")
        {
            BitConverter.GetBytes(1).CopyTo(buf, 0);           // PARTITION_STYLE_GPT
            var g = Guid.NewGuid();
            g.ToByteArray().CopyTo(buf, 4);                    // DiskId
            // CREATE_DISK { PartitionStyle; union { Mbr{Signature}; Gpt{DiskId,MaxParts} } }
            // union starts at offset 4; GPT = GUID + MaxPartitionCount(ULONG)
            BitConverter.GetBytes(128).CopyTo(buf, 20);        // MaxPartitionCount
        }
        else
        {
            BitConverter.GetBytes(0).CopyTo(buf, 0);           // PARTITION_STYLE_MBR
            // The MBR signature is drawn from 1 to int.MaxValue - 1, so it is never zero.
            BitConverter.GetBytes((uint)new Random().Next(1, int.MaxValue)).CopyTo(buf, 4);
        }

        if (!DeviceIoControl(_h, IOCTL_DISK_CREATE_DISK, buf, buf.Length, null, 0, out int _, nint.Zero))
            throw new IOException(
                $"Không tạo được bảng phân vùng {style} (mã {Marshal.GetLastWin32Error()})");

        // The refresh result is ignored because the table has already been created when this runs.
        DeviceIoControl(_h, IOCTL_DISK_UPDATE_PROPERTIES, null, 0, null, 0, out int __, nint.Zero);
    }

    /// <summary>
    /// Grow a partition's table entry via <c>IOCTL_DISK_GROW_PARTITION</c>,
    /// then refresh the disk properties. Returns false if the call failed.
    /// </summary>
    public bool GrowPartition(int partitionNumber, long bytesToGrow)
    {
        const uint IOCTL_DISK_GROW_PARTITION = 0x0007C0D0;
        byte[] inBuf = new byte[16];
        // The partition number sits at offset 0. The 64-bit byte count sits at offset 8 because of
        // 8-byte alignment, which leaves bytes 4 to 7 as padding.
        BitConverter.GetBytes(partitionNumber).CopyTo(inBuf, 0);
        BitConverter.GetBytes(bytesToGrow).CopyTo(inBuf, 8);

        bool ok = DeviceIoControl(_h, IOCTL_DISK_GROW_PARTITION,
            inBuf, inBuf.Length, null, 0, out int _, nint.Zero);
        if (ok)
            DeviceIoControl(_h, IOCTL_DISK_UPDATE_PROPERTIES, null, 0, null, 0, out int __, nint.Zero);
        return ok;
    }

    /// <summary>
    /// Write the drive layout back via <c>IOCTL_DISK_SET_DRIVE_LAYOUT_EX</c>,
    /// then refresh the disk properties.
    /// </summary>
    public void SetLayout(byte[] layout)
    {
        // The long.MaxValue "unknown" value and non-positive lengths are passed as 0, never as a
        // real size.
        long size = (Length > 0 && Length != long.MaxValue) ? Length : 0L;
        layout = MbrChain.PrepareForWrite(layout, size);

        if (!DeviceIoControl(
                _h, IOCTL_DISK_SET_DRIVE_LAYOUT_EX,
                layout, layout.Length, null, 0,
                out int _, nint.Zero))
            throw new IOException(
                $"Không ghi được bảng phân vùng (mã {Marshal.GetLastWin32Error()})");

        // The refresh result is ignored; the layout write has already succeeded.
        DeviceIoControl(_h, IOCTL_DISK_UPDATE_PROPERTIES,
                        null, 0, null, 0, out int __, nint.Zero);
    }

    private sealed class BootPlan
    {
        public BootFsKind Fs;
        public byte[] Primary = null!;
        public byte[] Backup = null!;
        public long BackupOff = -1;
        public bool PrimaryDirty, BackupDirty, NeedsExtend;
    }

    /// <summary>
    /// Change the length of the existing partition that starts at
    /// <paramref name="startLba"/>, in place. The boot sector is planned first
    /// without writing; a file system larger than the new region stops the
    /// operation before anything is touched. Then the volume is locked (and
    /// dismounted) unless the caller already holds the lock, the boot sectors
    /// are patched and verified, flushed, and only then is the layout written.
    /// A file system smaller than the region is only reported through
    /// <see cref="GeometryUpdateResult.NeedsFsExtend"/>; it is not extended here.
    /// </summary>
    public GeometryUpdateResult UpdatePartitionGeometryFast(
        long startLba, long sectorCount, string expectedDiskId,
        string? volumePath = null, bool callerHoldsLock = false)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        if (_disk < 0) throw new InvalidOperationException(
            "Cần mở ổ vật lý theo số (hàm tạo PhysicalDiskDevice(disk, length, sector)).");
        // The disk identity is checked before anything is read, so a renumbered drive stops the
        // call here.
        DiskIdentity.Require(expectedDiskId,
            DiskPartitionManagerService.DiskIdFor(_disk, expectedDiskId), _disk);
        // LBA 0 holds the partition table, so no partition may start there.
        if (startLba <= 0) throw new ArgumentOutOfRangeException(nameof(startLba),
            "Phân vùng không thể bắt đầu tại LBA 0.");
        if (sectorCount <= 0) throw new ArgumentOutOfRangeException(nameof(sectorCount));

        long start, len;
        // Overflow of either product is reported against sectorCount. For example, LBA 2048 with
        // 512-byte sectors gives start = 1048576.
        try { start = checked(startLba * _sector); len = checked(sectorCount * _sector); }
        catch (OverflowException) { throw new ArgumentOutOfRangeException(nameof(sectorCount),
            "Vị trí / kích thước vượt giới hạn."); }

        var result = new GeometryUpdateResult();

        // ── Plan first, write later - nothing on disk in this phase ─────
        var layout = GetLayout();
        int idx = -1;
        int cnt = LayoutPatcher.Count(layout);
        // Entries are matched by start offset in bytes. Zero-length entries are unused slots and
        // are skipped.
        for (int i = 0; i < cnt; i++)
            if (LayoutPatcher.Length(layout, i) > 0 &&
                LayoutPatcher.Start(layout, i) == start)
            { idx = i; break; }
        if (idx < 0)
            throw new InvalidOperationException(
                $"Không có phân vùng nào bắt đầu tại LBA {startLba} trong bảng phân vùng ổ {_disk}.");

        bool lenChanged = LayoutPatcher.Length(layout, idx) != len;
        // Bounds and overlap are checked only when the length actually changes.
        if (lenChanged) CheckLayoutBounds(layout, idx, start, len);

        // This can throw when the file system is larger than the new region. It happens before any
        // lock or write.
        var plan = PlanBoot(start, startLba, len);
        result.FileSystem  = plan.Fs == BootFsKind.None ? "" : plan.Fs.ToString();
        result.NeedsFsExtend = plan.NeedsExtend;

        // With nothing to change, the method returns without locking or dismounting.
        if (!lenChanged && !plan.PrimaryDirty && !plan.BackupDirty)
        {
            result.Note   = "Hình học đã khớp - không ghi gì, không khóa ổ.";
            result.TotalMs = sw.ElapsedMilliseconds;
            return result;
        }

        // Hold the lock through every write. A lock that cannot be taken is
        // a signal to stop, not a reason to proceed half-blind.
        uint num = BitConverter.ToUInt32(layout, 48 + idx * 144 + 24);
        // num is PartitionNumber at +24 of the 144-byte entry that follows the 48-byte layout
        // header. It names the partition device when no volume path is given.
        string dp = !string.IsNullOrEmpty(volumePath)
            ? volumePath
            : $@"\\?\GLOBALROOT\Device\Harddisk{_disk}\Partition{num}";

        // A null lock is allowed when the caller already holds one. Acquire throws before any
        // write if locking fails. The lock covers the boot writes and the layout write together.
        using (var partLock = callerHoldsLock ? null : QuickVolumeLock.Acquire(dp, dismount: true))
        {
            result.LockMs = partLock?.AcquireMs ?? 0;

            // Re-read under the lock and re-validate; the fs may have moved on
            // between the first read and the lock.
            plan = PlanBoot(start, startLba, len);
            if (plan.PrimaryDirty)
            {
                WriteVerify(start, plan.Primary);
                result.BootChanged = true;
            }
            if (plan.BackupDirty)
            {
                WriteVerify(plan.BackupOff, plan.Backup);
                result.BackupBootChanged = true;
            }
            // Boot sectors are flushed before SetLayout, so they are on disk before the table
            // length changes.
            if (result.BootChanged || result.BackupBootChanged)
                Flush();

            if (lenChanged)
            {
                // PartitionLength, in bytes, sits at +16 of the entry.
                BitConverter.GetBytes(len).CopyTo(layout, 48 + idx * 144 + 16);
                // RewritePartition, at +28, is set on every entry, not only on the resized one.
                for (int j = 0; j < cnt; j++)
                    layout[48 + j * 144 + 28] = 1;   // RewritePartition
                SetLayout(layout);
                result.LayoutChanged = true;
            }
        }

        // The value from the plan made under the lock replaces the earlier one.
        result.NeedsFsExtend = plan.NeedsExtend;
        result.TotalMs = sw.ElapsedMilliseconds;
        result.Note =
            $"{(result.BootChanged || result.BackupBootChanged ? "đã sửa boot sector" : "boot sector đã khớp")}"
          + $"{(result.LayoutChanged ? " + độ dài trong bảng phân vùng" : "")}"
          + (result.NeedsFsExtend
              ? " · hệ thống tệp NHỎ HƠN vùng → cần mở rộng FS (Resize-Partition / FSCTL_EXTEND_VOLUME)"
              : "");
        return result;
    }

    /// <summary>Boot sector preparation at the new geometry; nothing is written here.</summary>
    private BootPlan PlanBoot(long start, long startLba, long len)
    {
        var p = new BootPlan();
        var sec = new byte[_sector];
        Read(start, sec, _sector);
        p.Fs = BootGeometry.Detect(sec);
        // exFAT gets a size check only: VolumeLength (in sectors) sits at offset 72 and
        // BytesPerSectorShift at offset 108.
        if (p.Fs == BootFsKind.ExFat && (BitConverter.ToInt64(sec, 72) << sec[108]) > len)
            throw new InvalidOperationException(
                $"Hệ thống tệp {p.Fs} ({BitConverter.ToInt64(sec, 72) << sec[108]} B) lớn hơn vùng mới ({len} B) - cắt sẽ mất dữ liệu. Thu nhỏ FS trước. Chưa thay đổi gì.");
        // For None and ExFat the plan ends here. There is no hidden-sector patch,
        // and the dirty flags stay false.
        if (p.Fs == BootFsKind.None || p.Fs == BootFsKind.ExFat) return p;

        // The hidden-sector value uses the file system's own sector size, not the device's. For
        // example, start = 1048576 with 4096-byte FS sectors gives 256.
        startLba = start / BootGeometry.BytesPerSector(sec);
        long fsBytes = BootGeometry.FsBytes(sec, p.Fs);
        if (fsBytes <= 0)
            throw new InvalidDataException(
                $"Tổng sector trong boot sector {p.Fs} không hợp lệ.");
        // Shrinking below the file system's size would cut off data. The throw happens before
        // anything is written, whether in the first plan or the one made under the lock.
        if (fsBytes > len)
            throw new InvalidOperationException(
                $"Hệ thống tệp {p.Fs} ({fsBytes} B) lớn hơn vùng mới ({len} B) - cắt sẽ mất dữ liệu. Thu nhỏ FS trước. Chưa thay đổi gì.");

        // One MiB of slack is tolerated. For example, a 100 MiB region holding a 99.5 MiB file
        // system is not flagged.
        p.NeedsExtend = len - fsBytes > ExtendSlack;
        p.Primary = sec;
        p.PrimaryDirty = BootGeometry.SetHidden(sec, startLba);

        long backupOff = BootGeometry.BackupOffset(sec, p.Fs);
        // The backup is used only if the whole sector lies inside the new region and its absolute
        // offset is device-sector aligned; WriteCore rejects anything else.
        if (backupOff > 0 && backupOff + _sector <= len && (start + backupOff) % _sector == 0)
        {
            var bsec = new byte[_sector];
            // An unreadable backup leaves the plan without one instead of failing.
            try { Read(start + backupOff, bsec, _sector); }
            catch (IOException) { return p; }
            // The backup is patched only if it is detected as the same file system kind as the
            // primary.
            if (BootGeometry.Detect(bsec) == p.Fs)
            {
                p.Backup = bsec;
                p.BackupOff = start + backupOff;
                p.BackupDirty = BootGeometry.SetHidden(bsec, startLba);
            }
        }
        return p;
    }

    private void CheckLayoutBounds(byte[] lay, int k, long start, long len)
    {
        // Style 1 is GPT, which keeps a backup header and entry array at the disk's end. With
        // 512-byte sectors, 33 is 1 header sector plus 32 sectors for 128 entries of 128 bytes.
        // MBR reserves nothing.
        long mbr  = BitConverter.ToInt32(lay, 0) == 1
                    ? 33L * _sector
                    : 0L;
        long max  = Length - mbr;
        if (start + len > max)
            throw new InvalidOperationException(
                $"Vùng mới vượt quá vùng dùng được của ổ {_disk}. Chưa thay đổi gì.");

        int cnt = LayoutPatcher.Count(lay);
        for (int j = 0; j < cnt; j++)
        {
            if (j == k) continue;
            if (LayoutPatcher.Length(lay, j) <= 0) continue;
            long os = LayoutPatcher.Start(lay, j);
            long oe = os + LayoutPatcher.Length(lay, j);
            // The ranges are half-open, so touching regions are allowed. For example, [0,100) and
            // [100,200) do not overlap.
            if (start < oe && os < start + len)
                throw new InvalidOperationException(
                    $"Vùng mới chồng lên phân vùng khác (bắt đầu tại {os}). Chưa thay đổi gì.");
        }
    }

    /// <summary>Write one sector, then verify by reading it back.</summary>
    private void WriteVerify(long off, byte[] sec)
    {
        // The handle is unbuffered, so the read-back comes from the device and not from the system
        // file cache.
        Write(off, sec, _sector);
        var back = new byte[_sector];
        Read(off, back, _sector);
        if (!back.AsSpan(0, _sector).SequenceEqual(sec.AsSpan(0, _sector)))
            throw new IOException(
                $"Đọc lại sector tại byte {off} không khớp sau khi ghi.");
    }

    public unsafe void Dispose()
    {
        _h?.Dispose();
        // _buf is cleared after freeing, so a second Dispose does not free it twice.
        if (_buf != null)
        {
            NativeMemory.AlignedFree(_buf);
            _buf = null;
        }
    }
}
