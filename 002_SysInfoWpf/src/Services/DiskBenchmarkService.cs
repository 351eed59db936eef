/*
 * Measures real read and write throughput of a drive letter. It creates a test file at the volume
 * root, or in the temp folder when that folder is on the same drive and the root refuses access.
 * The file is opened with overlapped, unbuffered, write-through flags, and RunPass times passes
 * over it using one 4096-aligned native buffer filled with random bytes. RunAsync does one write
 * pass and one read pass chosen by the mode, while RunSuiteAsync reuses one file for four
 * block-size and queue-depth rows. Both validate options, check free space and preallocate first,
 * then free the buffer and delete the file in a finally block; SweepStaleTempFiles removes files
 * left behind by earlier runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using SysInfoWpf.Models;

namespace SysInfoWpf.Services
{
    /// <summary>Công cụ đo tốc độ thật của ổ đĩa, 100% bằng Win32, .NET.
    ///
    /// Vì sao phải I/O phi bộ nhớ đệm (unbuffered + overlapped):
    ///   • Buffered: ghi vào RAM rồi Windows ghi lùi xuống đĩa sau → đo ra tốc độ ảo.
    ///   • Unbuffered đọc/ghi thẳng đĩa; overlapped + QD nhiều yêu cầu song song →
    ///     đo đúng giới hạn thực tế của phần cứng.
    /// </summary>
    public static partial class DiskBenchmarkService
    {
        // Win32 constants
        private const uint GENERIC_READ = 0x80000000;
        private const uint GENERIC_WRITE = 0x40000000;
        private const uint CREATE_ALWAYS = 2;
        private const uint OPEN_EXISTING = 3;
        private const uint FILE_ATTRIBUTE_NORMAL = 0x80;
        private const uint FILE_FLAG_OVERLAPPED = 0x40000000;
        /// <summary>
        /// Unbuffered handles require sector-aligned offsets, lengths and buffer addresses, which
        /// is why Validate demands multiples of 4096 and buffers are allocated with 4096 alignment.
        /// </summary>
        private const uint FILE_FLAG_NO_BUFFERING = 0x20000000;
        private const uint FILE_FLAG_WRITE_THROUGH = 0x80000000;
        private const int ERROR_ACCESS_DENIED = 5;
        private const int ERROR_IO_PENDING = 997;
        /// <summary>
        /// Win32Error gives this code its own short text instead of the system message.
        /// </summary>
        private const int ERROR_OPERATION_ABORTED = 995;
        /// <summary>
        /// AdjustTokenPrivileges returns true even when the token lacks the privilege, reporting
        /// that case only through this last-error value.
        /// </summary>
        private const int ERROR_NOT_ALL_ASSIGNED = 1300;
        private const uint TOKEN_ADJUST_PRIVILEGES = 0x00000020;
        private const uint TOKEN_QUERY = 0x00000008;
        private const uint SE_PRIVILEGE_ENABLED = 0x00000002;

        /// <summary>
        /// Caches the outcome of EnableManageVolumePrivilege, failure included, so later
        /// preallocations do not touch the process token again.
        /// </summary>
        private static int _privState; // 0 = chưa thử, 1 = có, 2 = không

        #region P/Invoke

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateFileW")]
        private static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess,
            uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes,
            IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "WriteFile")]
        private static extern unsafe bool WriteFile(SafeFileHandle hFile, byte* lpBuffer, uint nNumberOfBytesToWrite,
            IntPtr lpNumberOfBytesWritten, NativeOverlapped* lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "CreateIoCompletionPort")]
        private static extern IntPtr CreateIoCompletionPort(SafeFileHandle fileHandle, IntPtr existingPort,
            UIntPtr completionKey, uint threads);

        [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "GetQueuedCompletionStatus")]
        private static extern unsafe bool GetQueuedCompletionStatus(IntPtr port, out uint bytes, out UIntPtr key,
            out NativeOverlapped* overlapped, uint ms);

        [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "ReadFile")]
        private static extern unsafe bool ReadFile(SafeFileHandle hFile, byte* lpBuffer, uint nNumberOfBytesToRead,
            IntPtr lpNumberOfBytesRead, NativeOverlapped* lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "GetOverlappedResult")]
        private static extern unsafe bool GetOverlappedResult(SafeFileHandle hFile,
            NativeOverlapped* lpOverlapped, out uint lpNumberOfBytesTransferred, bool bWait);

        [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "CancelIoEx")]
        private static extern unsafe bool CancelIoEx(SafeFileHandle hFile, NativeOverlapped* lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "FlushFileBuffers")]
        private static extern bool FlushFileBuffers(SafeFileHandle hFile);

        [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "SetFilePointerEx")]
        private static extern bool SetFilePointerEx(SafeFileHandle hFile, long liDistanceToMove,
            IntPtr lpNewFilePointer, uint dwMoveMethod);

        [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "SetEndOfFile")]
        private static extern bool SetEndOfFile(SafeFileHandle hFile);

        [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "SetFileValidData")]
        private static extern bool SetFileValidData(SafeFileHandle hFile, long validDataLength);

        [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "CreateEventW", CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState,
            string lpName);

        [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "ResetEvent")]
        private static extern bool ResetEvent(IntPtr hEvent);

        /// <summary>
        /// Inlines the one LUID_AND_ATTRIBUTES entry of the native structure; Pack = 4 puts the
        /// 8-byte Luid at offset 4, right after the count, as the native layout expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct TOKEN_PRIVILEGES
        {
            public int PrivilegeCount;
            public long Luid;
            public uint Attributes;
        }

        [DllImport("advapi32.dll", SetLastError = true, EntryPoint = "OpenProcessToken")]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        [DllImport("advapi32.dll", SetLastError = true, EntryPoint = "LookupPrivilegeValueW", CharSet = CharSet.Unicode)]
        private static extern bool LookupPrivilegeValue(string lpSystemName, string lpName, out long lpLuid);

        [DllImport("advapi32.dll", SetLastError = true, EntryPoint = "AdjustTokenPrivileges")]
        private static extern bool AdjustTokenPrivileges(IntPtr tokenHandle, bool disableAllPrivileges,
            ref TOKEN_PRIVILEGES newState, int bufferLength, IntPtr previousState, IntPtr returnLength);

        [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "CloseHandle")]
        private static extern bool CloseHandle(IntPtr hObject);

        #endregion

        // ─── PUBLIC ENTRY POINTS ─────────────────────────────────────────────────

        public static Task<DiskBenchResult> RunAsync(string volume, int fileSizeMiB, DiskBenchMode mode,
            IProgress<string>? status = null, CancellationToken ct = default)
        {
            // Sets only size and mode, leaving block size, queue depth and the other options at
            // their defaults, and reports no DiskBenchProgress.
            var opt = new DiskBenchOptions { FileSizeMiB = fileSizeMiB, Mode = mode };
            return RunAsync(volume, opt, status, null, ct);
        }

        public static Task<DiskBenchResult> RunAsync(string volume, DiskBenchOptions? options,
            IProgress<string>? status, IProgress<DiskBenchProgress>? progress, CancellationToken ct)
        {
            var opt = options ?? new DiskBenchOptions();
            // The blocking Win32 work runs on the thread pool; passing ct means a token already
            // cancelled leaves the task cancelled without starting Run.
            return Task.Run(() => Run(volume, opt, status, progress, ct), ct);
        }

        public static Task<DiskBenchResult> RunAsync(string volume, DiskBenchOptions? options = null,
            IProgress<DiskBenchProgress>? progress = null, CancellationToken ct = default)
        {
            return RunAsync(volume, options, null, progress, ct);
        }

        private static unsafe DiskBenchResult Run(string volume, DiskBenchOptions opt,
            IProgress<string>? status, IProgress<DiskBenchProgress>? progress, CancellationToken ct)
        {
            // Validation comes before any allocation or file creation, so bad options throw
            // without touching the disk.
            Validate(opt);
            var driveRoot = NormalizeRoot(volume);
            // ReadOnly skips the measured write, WriteOnly skips the read, and every other mode
            // measures both.
            bool doRead = opt.Mode != DiskBenchMode.WriteOnly;
            bool doWrite = opt.Mode != DiskBenchMode.ReadOnly;

            // Stays null until a test file exists, so the finally block deletes only a file this
            // run created.
            string? usedPath = null;
            byte* buf = null;
            try
            {
                Say(status, $"Đang kiểm tra dung lượng trống trên {driveRoot} ...");
                CheckFreeSpace(driveRoot, opt);
                ct.ThrowIfCancellationRequested();

                int slot = (int)opt.BlockSize;
                // One slot per outstanding request: QueueDepth 8 with a 1 MiB block gives 8 ×
                // 1,048,576 = 8,388,608 bytes; the long cast keeps the product from overflowing
                // int before the uint cast.
                uint poolBytes = (uint)((long)opt.QueueDepth * slot);
                buf = (byte*)NativeMemory.AlignedAlloc(poolBytes, 4096);
                // Random content keeps the written data from being uniform, such as all zeros.
                RandomNumberGenerator.Fill(new Span<byte>(buf, (int)poolBytes));

                double writeMB = 0, readMB = 0;
                string sizeText = FormatSize(opt.FileSizeBytes);

                Say(status, $"Đang tạo file test {sizeText} trên {driveRoot} ...");
                using (var wr = OpenForWrite(driveRoot, opt,
                    FILE_FLAG_OVERLAPPED | FILE_FLAG_NO_BUFFERING | FILE_FLAG_WRITE_THROUGH, out usedPath))
                {
                    // The file gets its full length before timing starts, so the write pass fills
                    // space that is already allocated.
                    Preallocate(wr, opt.FileSizeBytes);
                    ct.ThrowIfCancellationRequested();

                    // Ở chế độ Chỉ đọc vẫn phải ghi file test trước, nhưng không lấy kết quả ghi.
                    if (doWrite)
                    {
                        writeMB = RunPass(wr, true, opt, buf,
                            MeasuredReporter("Write", "Đang đo Ghi tuần tự", status, progress), ct);
                    }
                    else
                    {
                        // The speed is discarded here; the pass only fills the file so the read
                        // pass reads written data.
                        RunPass(wr, true, opt, buf, PrepareReporter("Đang tạo file test " + sizeText, status), ct);
                    }
                }

                if (doRead)
                {
                    ct.ThrowIfCancellationRequested();
                    Say(status, $"Đang đo Đọc tuần tự ...");
                    // Share mode 0 opens the file exclusively, which works only because the write
                    // handle's using block has already closed it.
                    using var rd = CreateFile(usedPath!, GENERIC_READ, 0, IntPtr.Zero, OPEN_EXISTING,
                        FILE_FLAG_OVERLAPPED | FILE_FLAG_NO_BUFFERING | FILE_FLAG_WRITE_THROUGH, IntPtr.Zero);
                    // usedPath is set here, because OpenForWrite either assigns it or throws.
                    if (rd.IsInvalid) throw Win32Error("Không mở lại được file test để đọc", Marshal.GetLastWin32Error());
                    readMB = RunPass(rd, false, opt, buf,
                        MeasuredReporter("Read", "Đang đo Đọc tuần tự", status, progress), ct);
                }

                // ReadMeasured and WriteMeasured tell the consumer which of the two speeds is
                // real, since a skipped pass leaves 0.
                return new DiskBenchResult
                {
                    ReadMBps = readMB,
                    WriteMBps = writeMB,
                    ReadMeasured = doRead,
                    WriteMeasured = doWrite,
                    Mode = opt.Mode,
                    FileSizeBytes = opt.FileSizeBytes,
                    BlockSize = opt.BlockSize,
                    QueueDepth = opt.QueueDepth,
                    Volume = driveRoot,
                };
            }
            finally
            {
                // Runs on success, exception and cancellation alike; the buffer is freed before
                // the possibly slow delete retries.
                if ((IntPtr)buf != IntPtr.Zero) NativeMemory.AlignedFree(buf);
                if (usedPath != null)
                {
                    Say(status, "Đang dọn dẹp file tạm ...");
                    TryDelete(usedPath);
                }
            }
        }

        // ─── SEQ1M/RND4K SUITE ───────────────────────────────────────────────────
        //
        // Bốn dòng trên cùng một file test: SEQ1M Q8T1, SEQ1M Q1T1, RND4K Q32T1, RND4K Q1T1.
        public static Task<List<DiskSuiteRow>> RunSuiteAsync(string volume, int fileSizeMiB,
            IProgress<string>? status, Action<DiskSuiteRow>? rowDone, CancellationToken ct, string mode = "all")
        {
            return Task.Run(() => RunSuite(volume, fileSizeMiB, status, rowDone, ct, mode), ct);
        }

        /// <summary>
        /// Runs four fixed configurations on one test file written by the first row, appends each
        /// row to the list and hands it to rowDone as soon as it completes.
        /// </summary>
        private static unsafe List<DiskSuiteRow> RunSuite(string volume, int fileSizeMiB,
            IProgress<string>? status, Action<DiskSuiteRow>? rowDone, CancellationToken ct, string mode)
        {
            // "write" skips reads, "read" skips writes, and any other string, including the
            // default "all", does both.
            bool doRead = mode != "write";
            bool doWrite = mode != "read";
            // BlockSize cố định 1 MiB cho dòng SEQ.
            var seqOpt = new DiskBenchOptions { FileSizeMiB = fileSizeMiB, BlockSize = 1048576, QueueDepth = 8 };
            Validate(seqOpt);
            var driveRoot = NormalizeRoot(volume);
            var rows = new List<DiskSuiteRow>();
            string? usedPath = null;
            byte* buf = null;
            try
            {
                Say(status, $"Đang kiểm tra dung lượng trống trên {driveRoot} ...");
                CheckFreeSpace(driveRoot, seqOpt);

                // Bộ đệm cố định 32 MiB, đủ cho mọi dòng của bộ đo.
                uint poolBytes = 33554432;
                // The largest need is SEQ1M Q8T1 at 8 × 1 MiB = 8 MiB, and RND4K Q32T1 needs 32 ×
                // 4 KiB = 128 KiB, so 32 MiB covers every row.
                buf = (byte*)NativeMemory.AlignedAlloc(poolBytes, 4096);
                RandomNumberGenerator.Fill(new Span<byte>(buf, (int)poolBytes));

                // ── Dòng 1: Seq 1M Q8T1 ─────────────────────────────────────────
                var sr = new DiskSuiteRow { Name = "SEQ1M Q8T1", BlockSize = seqOpt.BlockSize };
                {
                    var seq = new DiskBenchOptions { FileSizeMiB = fileSizeMiB, BlockSize = 1048576, QueueDepth = 8 };
                    using (var wr = OpenForWrite(driveRoot, seq,
                        FILE_FLAG_OVERLAPPED | FILE_FLAG_NO_BUFFERING | FILE_FLAG_WRITE_THROUGH, out usedPath))
                    {
                        Preallocate(wr, seq.FileSizeBytes);
                        // The file is always written here, even in read-only mode, because every
                        // later row reads or writes this same file; the speed is kept only when
                        // doWrite is set.
                        double w = RunPass(wr, true, seq, buf,
                            MeasuredReporter("Write", doWrite ? "SEQ1M Q8T1 - Ghi" : "Chuẩn bị file test", status, null), ct);
                        if (doWrite) sr.WriteMBps = w;
                    }
                    if (doRead)
                    using (var rd = OpenExisting(usedPath!, GENERIC_READ, FILE_FLAG_OVERLAPPED | FILE_FLAG_NO_BUFFERING | FILE_FLAG_WRITE_THROUGH))
                        sr.ReadMBps = RunPass(rd, false, seq, buf,
                            MeasuredReporter("Read", "SEQ1M Q8T1 - Đọc", status, null), ct);
                }
                rows.Add(sr);
                rowDone?.Invoke(sr);

                // ── Dòng 2: Seq 1M Q1T1 ─────────────────────────────────────────
                var seq1 = new DiskBenchOptions { FileSizeMiB = fileSizeMiB, BlockSize = 1048576, QueueDepth = 1 };
                var sr2 = new DiskSuiteRow { Name = "SEQ1M Q1T1", BlockSize = seq1.BlockSize };
                {
                    ct.ThrowIfCancellationRequested();
                    if (doRead)
                    using (var rd = OpenExisting(usedPath!, GENERIC_READ, FILE_FLAG_OVERLAPPED | FILE_FLAG_NO_BUFFERING | FILE_FLAG_WRITE_THROUGH))
                        sr2.ReadMBps = RunPass(rd, false, seq1, buf,
                            MeasuredReporter("Read", "SEQ1M Q1T1 - Đọc", status, null), ct);
                    if (doWrite)
                    using (var wr = OpenExisting(usedPath!, GENERIC_WRITE, FILE_FLAG_OVERLAPPED | FILE_FLAG_NO_BUFFERING | FILE_FLAG_WRITE_THROUGH))
                        sr2.WriteMBps = RunPass(wr, true, seq1, buf,
                            MeasuredReporter("Write", "SEQ1M Q1T1 - Ghi", status, null), ct);
                }
                rows.Add(sr2);
                rowDone?.Invoke(sr2);

                // ── Dòng 3–4: RND4K Q32T1 và RND4K Q1T1 ────────────────────────
                foreach (int qd in new[] { 32, 1 })
                {
                    // Random rows use 4 KiB blocks with RandomAccess set and DurationSec 5.0; QD32
                    // runs before QD1, each reading before writing on the same file.
                    var o = new DiskBenchOptions { FileSizeMiB = fileSizeMiB, BlockSize = 4096, QueueDepth = qd, RandomAccess = true, DurationSec = 5.0 };
                    var r = new DiskSuiteRow { Name = $"RND4K Q{qd}T1", BlockSize = 4096 };
                    ct.ThrowIfCancellationRequested();
                    if (doRead) using (var rd = OpenExisting(usedPath!, GENERIC_READ, FILE_FLAG_OVERLAPPED | FILE_FLAG_NO_BUFFERING | FILE_FLAG_WRITE_THROUGH))
                        r.ReadMBps = RunPass(rd, false, o, buf, MeasuredReporter("Read", $"{r.Name} - Đọc", status, null), ct);
                    ct.ThrowIfCancellationRequested();
                    if (doWrite) using (var wr = OpenExisting(usedPath!, GENERIC_WRITE, FILE_FLAG_OVERLAPPED | FILE_FLAG_NO_BUFFERING | FILE_FLAG_WRITE_THROUGH))
                        r.WriteMBps = RunPass(wr, true, o, buf, MeasuredReporter("Write", $"{r.Name} - Ghi", status, null), ct);
                    rows.Add(r);
                    rowDone?.Invoke(r);
                }

                return rows;
            }
            finally
            {
                if ((IntPtr)buf != IntPtr.Zero) NativeMemory.AlignedFree(buf);
                // Same cleanup as Run: the buffer is freed, then the file created in row 1 is
                // deleted.
                if (usedPath != null) { Say(status, "Đang dọn dẹp file tạm ..."); TryDelete(usedPath); }
            }
        }

        /// <summary>
        /// Opens the existing test file exclusively with the given access and flags, turning an
        /// invalid handle into a DiskBenchException carrying the last Win32 error.
        /// </summary>
        private static SafeFileHandle OpenExisting(string path, uint access, uint flags)
        {
            var h = CreateFile(path, access, 0, IntPtr.Zero, OPEN_EXISTING, flags, IntPtr.Zero);
            if (h.IsInvalid) throw Win32Error("Không mở lại được file test", Marshal.GetLastWin32Error());
            return h;
        }

        /// <summary>
        /// A null status is a no-op, and an exception from the reporter is swallowed so a failing
        /// UI callback cannot abort a running benchmark.
        /// </summary>
        private static void Say(IProgress<string>? status, string message)
        {
            if (status == null) return;
            try { status.Report(message); } catch (Exception ex) { Diag.Silent("Báo trạng thái benchmark", ex); }
        }

        /// <summary>
        /// Builds the per-pass callback taking (fraction, MB/s): with invariant culture, 0.42 and
        /// 1234.4 give "label ... 42 % · 1,234 MB/s", and the same numbers go to progress tagged
        /// with phase.
        /// </summary>
        private static Action<double, double> MeasuredReporter(string phase, string label,
            IProgress<string>? status, IProgress<DiskBenchProgress>? progress)
        {
            return (fraction, mbps) =>
            {
                Say(status, $"{label} ... {fraction.ToString("P0", CultureInfo.InvariantCulture)} · {mbps.ToString("N0", CultureInfo.InvariantCulture)} MB/s");
                if (progress != null)
                {
                    try { progress.Report(new DiskBenchProgress { Phase = phase, Fraction = fraction, MBps = mbps }); }
                    catch (Exception ex) { Diag.Silent("Báo tiến độ benchmark", ex); }
                }
            };
        }

        /// <summary>
        /// Used for the unmeasured fill pass; it shows only the percentage, ignores the speed and
        /// sends nothing to DiskBenchProgress.
        /// </summary>
        private static Action<double, double> PrepareReporter(string label, IProgress<string>? status)
        {
            return (fraction, mbps) => Say(status, $"{label} ... {fraction.ToString("P0", CultureInfo.InvariantCulture)}");
        }

        // ─── WIN32 DISK SPACE CHECK ──────────────────────────────────────────────

        private static string FormatSize(long bytes) =>
            bytes >= 1073741824 && bytes % 1073741824 == 0
                ? $"{bytes / 1073741824} GiB"
                : $"{bytes / 1048576} MiB";

        /// <summary>
        /// For example, a 1 MiB block with a 1000 MiB file passes, while a 6000-byte block or a
        /// file not a whole number of blocks is rejected; queue depth must be 1 to 64.
        /// </summary>
        private static void Validate(DiskBenchOptions o)
        {
            if (!Enum.IsDefined(typeof(DiskBenchMode), o.Mode))
                throw new DiskBenchException("Chế độ đo không hợp lệ.");
            if (o.BlockSize <= 0 || o.BlockSize % 4096 != 0)
                throw new DiskBenchException("Kích thước khối phải là bội số của 4096 byte.");
            if (o.QueueDepth < 1 || o.QueueDepth > 64)
                throw new DiskBenchException("Queue Depth phải trong khoảng 1 - 64.");
            if (o.FileSizeBytes < o.BlockSize || o.FileSizeBytes % o.BlockSize != 0)
                throw new DiskBenchException("Kích thước file test phải là bội số của kích thước khối.");
        }

        /// <summary>
        /// "  d:\data" becomes "D:\"; anything that does not start with a letter and colon, such as
        /// a UNC path or empty input, throws.
        /// </summary>
        private static string NormalizeRoot(string volume)
        {
            string v = (volume ?? "").Trim();
            if (v.Length >= 2 && v[1] == ':' && char.IsLetter(v[0]))
                return $"{char.ToUpperInvariant(v[0])}:\\";
            throw new DiskBenchException("Ổ đĩa này không có ký tự phân vùng để tạo file test.");
        }

        private static void CheckFreeSpace(string root, DiskBenchOptions o)
        {
            try
            {
                var di = new DriveInfo(root);
                // The margin keeps space free beyond the file itself; the message divides by
                // 1,000,000, so sizes appear in decimal MB.
                long need = o.FileSizeBytes + o.FreeSpaceMargin;
                // A drive that is not ready skips the check and leaves CreateFile to fail.
                if (di.IsReady && di.AvailableFreeSpace < need)
                    throw new DiskBenchException(
                        $"Phân vùng {root} không đủ dung lượng trống: cần {need / 1000000:N0} MB, còn {di.AvailableFreeSpace / 1000000:N0} MB.");
            }
            catch (DiskBenchException) { throw; }
            catch (ArgumentException ex) { Diag.Silent("DiskBenchmarkService.Catch", ex); } // Let the create attempt report it.
        }

        // ─── FILE OPERATIONS ─────────────────────────────────────────────────────

        private static SafeFileHandle OpenForWrite(string root, DiskBenchOptions opt, uint flags,
            out string usedPath)
        {
            // CREATE_ALWAYS truncates any leftover file of the same name, so a stale file never
            // blocks a run.
            string path = Path.Combine(root, opt.FileName);
            var h = CreateFile(path, GENERIC_READ | GENERIC_WRITE, 0, IntPtr.Zero, CREATE_ALWAYS,
                flags, IntPtr.Zero);
            if (!h.IsInvalid) { usedPath = path; return h; }

            // The error is read before Dispose so the handle cleanup cannot overwrite it.
            int err = Marshal.GetLastWin32Error();
            h.Dispose();

            // A volume root can be un-writable on locked-down machines (Controlled Folder
            // Access, AV policies). Fall back to %TEMP%, but only when it lives on the same
            // drive: on a different drive than the one the user asked to measure, the numbers
            // would be wrong.
            if (err == ERROR_ACCESS_DENIED)
            {
                string temp = Path.GetTempPath();
                // For example, a temp path under "C:\Users\..." has root "C:\" and matches a
                // measured root of "C:\"; any other drive keeps the original error.
                string tempRoot = Path.GetPathRoot(temp) ?? "";
                if (string.Equals(tempRoot, root, StringComparison.OrdinalIgnoreCase))
                {
                    string fallback = Path.Combine(temp, opt.FileName);
                    var h2 = CreateFile(fallback, GENERIC_READ | GENERIC_WRITE, 0, IntPtr.Zero, CREATE_ALWAYS,
                        flags, IntPtr.Zero);
                    if (!h2.IsInvalid) { usedPath = fallback; return h2; }
                    err = Marshal.GetLastWin32Error();
                    h2.Dispose();
                }
            }

            // The out parameter must be assigned before throwing.
            usedPath = null!;
            throw Win32Error($"Không tạo được file test trên {root}", err);
        }

        /// <summary>
        /// Moves the pointer to size (move method 0 is from the file start) and sets the end there
        /// to fix the length, then returns the pointer to 0.
        /// </summary>
        private static void Preallocate(SafeFileHandle h, long size)
        {
            if (!SetFilePointerEx(h, size, IntPtr.Zero, 0) || !SetEndOfFile(h))
                throw Win32Error("Không cấp được kích thước cho file test", Marshal.GetLastWin32Error());

            // SetFileValidData lets the first overlapped write skip zero-filling (large speedup).
            // Requires SeManageVolumePrivilege; silently unavailable otherwise.
            if (EnableManageVolumePrivilege()) SetFileValidData(h, size);
            // The return value is ignored.
            SetFilePointerEx(h, 0, IntPtr.Zero, 0);
        }

        /// <summary>
        /// Tries once per process to enable SeManageVolumePrivilege on the process token and
        /// returns whether it is enabled.
        /// </summary>
        private static bool EnableManageVolumePrivilege()
        {
            if (_privState != 0) return _privState == 1;
            bool ok = false;
            IntPtr tok = IntPtr.Zero;
            try
            {
                using var proc = Process.GetCurrentProcess();
                if (OpenProcessToken(proc.Handle, TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out tok)
                    && LookupPrivilegeValue(null, "SeManageVolumePrivilege", out long luid))
                {
                    var tp = new TOKEN_PRIVILEGES { PrivilegeCount = 1, Luid = luid, Attributes = SE_PRIVILEGE_ENABLED };
                    // A zero buffer length with null previous-state pointers asks for no copy of
                    // the old state; success also requires the last error not to be
                    // ERROR_NOT_ALL_ASSIGNED.
                    ok = AdjustTokenPrivileges(tok, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero)
                         && Marshal.GetLastWin32Error() != ERROR_NOT_ALL_ASSIGNED;
                }
            }
            catch (Exception ex) { Diag.Silent("Bật SeManageVolumePrivilege", ex); }
            finally { if (tok != IntPtr.Zero) CloseHandle(tok); }
            // Failure is cached too, so later runs skip SetFileValidData without retrying.
            _privState = ok ? 1 : 2;
            return ok;
        }

        // ─── STARTUP SWEEP (crash recovery) ──────────────────────────────────────

        /// <summary>Xóa các file test tạm bị bỏ lại khi lần chạy trước bị tắt ngang hoặc crash.</summary>
        public static void SweepStaleTempFiles()
        {
            var candidates = new List<string>();
            // Only the default FileName is looked for; a file created under a custom FileName is
            // not found here.
            string name = new DiskBenchOptions().FileName;

            try
            {
                foreach (var d in DriveInfo.GetDrives())
                {
                    // Only fixed drives that report ready are searched; a drive that throws while
                    // being queried is skipped alone.
                    try { if (d.DriveType == DriveType.Fixed && d.IsReady) candidates.Add(Path.Combine(d.RootDirectory.FullName, name)); }
                    catch (Exception ex) { Diag.Silent("DiskBench.Sweep.Drive", ex); }
                }
            }
            catch (Exception ex) { Diag.Silent("DiskBench.Sweep.Drives", ex); }

            // Temp copy made by the access-denied fallback, plus the stress engine's disk file.
            try
            {
                candidates.Add(Path.Combine(Path.GetTempPath(), name));
                string stressFile = StressEngine.DiskFilePath;
                candidates.Add(stressFile);
                candidates.Add(stressFile + ".part");
            }
            catch (Exception ex) { Diag.Silent("DiskBench.Sweep.Temp", ex); }

            foreach (var p in candidates) {
                // The size is read before deletion only for the log line; if it cannot be read the
                // log shows 0 MiB, and any other failure for one path is swallowed so the rest are
                // still tried.
                try { if (!File.Exists(p)) continue; long sz=0; try { sz=new FileInfo(p).Length; } catch (Exception ex) { Diag.Silent("DiskBench.Sweep.Size", ex); } File.Delete(p); Diag.Log("Storage","Info","Đã xóa file test tạm còn sót từ lần chạy trước: "+p+" ("+FormatSize(sz)+")"); }
                catch (Exception ex) { Diag.Silent("DiskBench.Sweep", ex); }
            }
        }

        /// <summary>
        /// Makes up to five attempts 150 ms apart, about 600 ms of waiting in all, and logs only
        /// the last failure; a missing file counts as success.
        /// </summary>
        private static void TryDelete(string path)
        {
            for (int i = 0; i < 5; i++)
            {
                try { if (File.Exists(path)) File.Delete(path); }
                catch (Exception ex)
                {
                    if (i == 4) Diag.Log("Storage","Warn","Không xóa được file test tạm '"+path+"': "+Diag.Reason(ex), ex);
                    else { Thread.Sleep(150); continue; }
                }
                // Reached after a successful delete or after logging the fifth failure, ending the
                // retries.
                break;
            }
        }

        private static DiskBenchException Win32Error(string what, int err)
        {
            // Aborted operations get a fixed short text; every code also keeps a Win32Exception as
            // the inner exception.
            string text = err == ERROR_OPERATION_ABORTED ? "thao tác bị hủy" : new Win32Exception(err).Message;
            return new DiskBenchException($"{what} (mã lỗi {err}: {text}).", new Win32Exception(err));
        }
    }

    /// <summary>
    /// Holds disk-enumeration state in public fields: a StorageSmart array that starts empty, a set
    /// of StorageSmart entries, and two byte-array maps whose string keys compare
    /// case-insensitively.
    /// </summary>
    public sealed class DiskInfoContext
    {
        public int DiskCount;
        public StorageSmart[] Lhm = new StorageSmart[0];
        public readonly HashSet<StorageSmart> LhmUsed = new HashSet<StorageSmart>();
        public readonly Dictionary<string, byte[]> AtaData = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, byte[]> AtaThresholds = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
    }
}
