using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace SysInfoWpf.Services
{
    public static partial class DiskBenchmarkService
    {
        /// <summary>
        /// One timed pass over the test file with overlapped I/O on a completion port: QueueDepth
        /// requests of BlockSize bytes stay in flight, slot i of the pool at buf + i × BlockSize.
        /// Sequential passes sweep the file once; random passes pick block-aligned offsets and run
        /// for DurationSec (or one file's worth of requests when it is 0). A write pass ends with a
        /// flush, inside the timing. Returns MB/s (1 MB = 1,000,000 bytes); report gets
        /// (fraction done, MB/s so far) about four times a second.
        /// </summary>
        private static unsafe double RunPass(SafeFileHandle h, bool write, DiskBenchOptions opt, byte* buf,
            Action<double, double> report, CancellationToken ct)
        {
            long bs = opt.BlockSize;
            long blocks = opt.FileSizeBytes / bs;
            int qd = (int)Math.Min(opt.QueueDepth, blocks);
            bool timed = opt.RandomAccess && opt.DurationSec > 0;
            long totalReq = blocks;

            IntPtr port = CreateIoCompletionPort(h, IntPtr.Zero, UIntPtr.Zero, 1);
            if (port == IntPtr.Zero) throw Win32Error("Không tạo được cổng I/O", Marshal.GetLastWin32Error());
            var ovs = (NativeOverlapped*)NativeMemory.AllocZeroed((nuint)(qd * sizeof(NativeOverlapped)));
            var rnd = new Random();
            var sw = Stopwatch.StartNew();
            long issued = 0, doneReq = 0, doneBytes = 0, lastReport = 0;
            int inFlight = 0;
            try
            {
                bool Issue(int slot)
                {
                    if (timed ? sw.Elapsed.TotalSeconds >= opt.DurationSec : issued >= totalReq) return false;
                    long off = (opt.RandomAccess ? rnd.NextInt64(blocks) : issued) * bs;
                    var ov = ovs + slot;
                    *ov = default;
                    ov->OffsetLow = (int)(off & 0xFFFFFFFF);
                    ov->OffsetHigh = (int)(off >> 32);
                    byte* p = buf + slot * bs;
                    bool ok = write ? WriteFile(h, p, (uint)bs, IntPtr.Zero, ov) : ReadFile(h, p, (uint)bs, IntPtr.Zero, ov);
                    if (!ok)
                    {
                        int err = Marshal.GetLastWin32Error();
                        if (err != ERROR_IO_PENDING) throw Win32Error(write ? "Lỗi ghi file test" : "Lỗi đọc file test", err);
                    }
                    issued++; inFlight++;
                    return true;
                }

                for (int i = 0; i < qd; i++) if (!Issue(i)) break;
                while (inFlight > 0)
                {
                    if (ct.IsCancellationRequested)
                    {
                        // Cancel what is in flight and wait for every request to come back before
                        // the pool buffer and the OVERLAPPED slots are freed.
                        CancelIoEx(h, null);
                        while (inFlight > 0)
                        {
                            GetQueuedCompletionStatus(port, out _, out _, out NativeOverlapped* cov, 5000);
                            if (cov == null) break;
                            inFlight--;
                        }
                        ct.ThrowIfCancellationRequested();
                    }
                    bool got = GetQueuedCompletionStatus(port, out uint bytes, out _, out NativeOverlapped* done, 250);
                    if (done == null) continue;   // timeout: look at the token again
                    inFlight--;
                    if (!got) throw Win32Error(write ? "Lỗi ghi file test" : "Lỗi đọc file test", Marshal.GetLastWin32Error());
                    doneReq++; doneBytes += bytes;
                    int slot = (int)(done - ovs);
                    Issue(slot);

                    long ms = sw.ElapsedMilliseconds;
                    if (ms - lastReport >= 250)
                    {
                        lastReport = ms;
                        double frac = timed ? Math.Min(1.0, sw.Elapsed.TotalSeconds / opt.DurationSec) : (double)doneReq / totalReq;
                        report(frac, Speed(doneBytes, sw.Elapsed.TotalSeconds));
                    }
                }
                if (write && !FlushFileBuffers(h)) throw Win32Error("Lỗi đẩy dữ liệu xuống ổ", Marshal.GetLastWin32Error());
                sw.Stop();
                double mbps = Speed(doneBytes, sw.Elapsed.TotalSeconds);
                report(1.0, mbps);
                return mbps;
            }
            finally
            {
                // Only freed once nothing is in flight; after a failed drain the slots are leaked
                // rather than handed back while the kernel may still write into them.
                if (inFlight == 0) NativeMemory.Free(ovs);
                CloseHandle(port);
            }
        }

        /// <summary>MB/s with 1 MB = 1,000,000 bytes; 0 when no time has passed.</summary>
        internal static double Speed(long bytes, double seconds) => seconds > 0 ? bytes / 1_000_000d / seconds : 0;
    }
}
