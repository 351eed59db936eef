/*
 * Core of the RAM test. It sizes a region from system memory figures and allocates it in chunks of
 * at most chunkBytes, via VirtualAlloc and VirtualLock or managed ulong arrays when that fails,
 * behind the word-indexed IRamLabMemory. Each algorithm takes that memory and a RamLabRunContext,
 * writes constants or PatternFor(seed, pass, index) values, reads them back and returns the
 * mismatch count. Mismatches are stored through the context, whose Checkpoint, called once per
 * block of words, handles pause, cancellation and throttled progress. RunPhase maps an algorithm
 * id to its method, and RunPhasePartitioned runs suitable phases on slices whose errors are merged
 * back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SysInfoWpf.Models.RamDeepTest;

namespace SysInfoWpf.Services
{
    /// <summary>
    /// Lõi kiểm tra RAM: thuật toán table-driven, headless, có thể unit test; không phụ thuộc WPF/UI.
    /// Backend native (VirtualAlloc + VirtualLock) chia theo chunk, fallback sang mảng managed ulong[].
    /// </summary>
    public static partial class RamLabCore
    {
        public const string EngineVersion = "RamLabCore/1.0";
        /// <summary>
        /// Maximum stored error records. RamLabRunContext keeps its own MaxStoredErrors field with
        /// the same default, and that field is what Record checks.
        /// </summary>
        public const int MaxStoredErrors = 1000;
        /// <summary>Window đại diện chỉ dùng cho preset sampled.</summary>
        public const long WalkWindowWords = 4194304; // 32 MB / 8
        public const int DefaultDwellMinutes = 5;
        /// <summary>Kích thước khối pattern cố định (số word) để giới hạn bộ nhớ tạm.</summary>
        public const int PatternBlockWords = 1048576;
        /// <summary>Ngưỡng tối đa 1 khối/chunk native: 1 GiB. Vượt → chia ChunkedRamLabMemory.</summary>
        public const long DefaultChunkBytes = 1_073_741_824; // 1 GiB

        /// <summary>
        /// SetLastError lets Allocate read the failure code with Marshal.GetLastWin32Error right
        /// after VirtualAlloc returns zero.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr VirtualAlloc(IntPtr lpAddress, nuint dwSize, uint flAllocationType, uint flProtect);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool VirtualLock(IntPtr lpAddress, nuint dwSize);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool VirtualUnlock(IntPtr lpAddress, nuint dwSize);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool VirtualFree(IntPtr lpAddress, nuint dwSize, uint dwFreeType);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool GlobalMemoryStatusEx([In, Out] MemoryStatusEx lpBuffer);

        /// <summary>
        /// Declared as a class so it is passed by reference. The constructor fills dwLength with
        /// the marshalled size, which GlobalMemoryStatusEx needs before it will fill the buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private sealed class MemoryStatusEx
        {
            public uint dwLength;
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
            public MemoryStatusEx() { dwLength = (uint)Marshal.SizeOf(typeof(MemoryStatusEx)); }
        }

        // ─────────────────────── Pattern PRNG theo index (Seed xor Pass xor index) ───────────────────────

        /// <summary>
        /// Pattern xác định theo (seed, pass, globalIndex) — cùng đầu vào luôn cho cùng giá trị, độc lập cách chia chunk.
        /// </summary>
        public static ulong PatternFor(ulong seed, int pass, long index)
        {
            // Mixes seed, pass (shifted into the upper 32 bits), index and a constant into a fresh
            // generator and returns its first output. No state carries from one index to the next,
            // so a slice with IndexBase set reproduces exactly the values a whole-region run
            // writes at the same global index.
            RamLabPrng pattern = new RamLabPrng(seed ^ ((ulong)(uint)pass << 32) ^ (ulong)index ^ 11936128518282651045UL);
            return pattern.Next();
        }

        /// <summary>Điền khối pattern vào span [0, count) bắt đầu từ globalIndex startIndex (dùng miếng PatternBlockWords để bounded GC).</summary>
        public static void FillPatternBlock(ulong seed, int pass, long startIndex, Span<ulong> block)
        {
            // Element i receives the pattern of global index startIndex + i, e.g. startIndex 1000
            // with 3 elements uses indices 1000, 1001 and 1002.
            for (int i = 0; i < block.Length; i++)
                block[i] = PatternFor(seed, pass, startIndex + i);
        }

        /// <summary>
        /// Ghi pattern vào [start, start+count) của mem bằng span nếu có, bounded GC (khối cố định 1M ulong).
        /// Trả false nếu bị hủy giữa chừng (phần đã ghi coi như vô hiệu).
        /// </summary>
        public static bool WritePatternRange(IRamLabMemory mem, long start, long count, ulong seed, int pass, RamLabRunContext ctx)
        {
            // A zero or negative count writes nothing and reports success.
            if (count <= 0) return true;
            // Sized to the range when it is shorter than one block, so short ranges allocate small
            // buffers.
            var buf = new ulong[Math.Min(count, PatternBlockWords)];
            var span = mem as ISpanMemory;
            // With a SliceMemory, start is relative to the slice, so adding IndexBase yields the
            // same global index a sequential run uses. For example, IndexBase 33,333 at start 0
            // writes pattern index 33,333 into slice word 0.
            long indexBase = ctx != null ? ctx.IndexBase : 0; // index toàn cục = IndexBase của ctx + vị trí trong slice
            long done = 0;
            while (done < count)
            {
                // Cancellation here returns false, and every caller returns its error count so far
                // without verifying.
                if ((done & (PatternBlockWords - 1)) == 0 && ctx != null && ctx.Checkpoint(done, count)) return false;
                int blk = (int)Math.Min(buf.Length, count - done);
                FillPatternBlock(seed, pass, indexBase + start + done, new Span<ulong>(buf, 0, blk));
                if (span != null && span.TryGetSpan(start + done, blk, out var target))
                {
                    new Span<ulong>(buf, 0, blk).CopyTo(target);
                }
                else
                {
                    // Không lấy được span (ví dụ khối vắt qua 2 chunk): ghi từng word — đúng nhưng chậm.
                    for (int i = 0; i < blk; i++) mem.Write(start + done + i, buf[i]);
                }
                // The final block may be shorter than the buffer, and the overshoot ends the loop.
                // For 2.5M words the blocks are 1M, 1M and 0.5M, and done steps 1M, 2M, then 3M
                // and exits.
                done += buf.Length;
            }
            return true;
        }

        /// <summary>Ghi giá trị hằng vào [start, start+count) bằng span nếu có, bounded GC khối 1M ulong.</summary>
        public static bool FillConstantRange(IRamLabMemory mem, long start, long count, ulong value, RamLabRunContext ctx)
        {
            if (count <= 0) return true;
            var span = mem as ISpanMemory;
            const int maxBlock = PatternBlockWords;
            // d is always a multiple of PatternBlockWords, so the checkpoint below runs once per
            // block. Block writes use Span.Fill when the backend exposes the range, and
            // single-word writes otherwise.
            for (long d = 0; d < count; d += maxBlock)
            {
                if ((d & (PatternBlockWords - 1)) == 0 && ctx != null && ctx.Checkpoint(d, count)) return false;
                int blk = (int)Math.Min(maxBlock, count - d);
                if (span != null && span.TryGetSpan(start + d, blk, out var target))
                    target.Fill(value);
                else
                    for (int i = 0; i < blk; i++) mem.Write(start + d + i, value);
            }
            return true;
        }

        // ─────────────────────── Memory system + budget + backend ───────────────────────

        /// <summary>Thông tin bộ nhớ hệ thống hiện tại. installed/available — 0 nếu lỗi (không tung exception).</summary>
        public static (long installedBytes, long availableBytes) GetSystemMemory()
        {
            // Any exception or a false return yields (0, 0), so callers must treat zero as unknown
            // rather than as empty memory.
            try
            {
                var mem = new MemoryStatusEx();
                if (GlobalMemoryStatusEx(mem))
                    return ((long)mem.ullTotalPhys, (long)mem.ullAvailPhys);
            }
            catch (Exception) { }
            return (0, 0);
        }

        /// <summary>
        /// Hàm thuần để dễ unit test: budget = min(requested, max(0, avail - reserve)),
        /// reserve = min(avail, max(reserveMin, installed × reserveFraction)).
        /// </summary>
        public static long ComputeBudget(long installedBytes, long availableBytes, long requestedBytes, long reserveMinBytes = 2L * 1024 * 1024 * 1024, double reserveFraction = 0.15)
        {
            // Example: 16 GiB installed and 10 GiB available give a reserve of max(2 GiB, 2.4 GiB)
            // = 2.4 GiB and a budget of 7.6 GiB. With only 1 GiB available, the reserve is capped
            // at 1 GiB and the budget is 0.
            long reserve = Math.Max(reserveMinBytes, (long)(installedBytes * reserveFraction));
            if (reserve > availableBytes) reserve = availableBytes;
            long budget = availableBytes - reserve;
            if (budget < 0) budget = 0;
            // A request of 0 or less means no cap. A request larger than the computed budget is
            // ignored, so 4 GiB out of 7.6 GiB gives 4 GiB, while 9 GiB still gives 7.6 GiB.
            if (requestedBytes > 0 && requestedBytes < budget) budget = requestedBytes;
            return budget;
        }

        /// <summary>Đo throughput ghi + đọc trên vùng 256 MB, trả byte/giây (0 nếu lỗi).</summary>
        public static double CalibrateThroughput()
        {
            // Failed allocation returns 0 instead of throwing. The memory is released in the
            // finally block through ChunkedRamLabMemory.Dispose.
            var result = Allocate(256L * 1024 * 1024, "calibrate", preferNative: true, chunkBytes: DefaultChunkBytes);
            if (result.Memory == null) return 0;
            try
            {
                // The context has no Progress callback and a default CancellationToken, so
                // Checkpoint does not report or cancel and the write is not interrupted.
                var ctx = new RamLabRunContext { SessionId = "calibrate", Seed = 0x12345678UL, Pass = 1, ConfirmErrors = false };
                var sw = Stopwatch.StartNew();
                long n = result.Memory.LengthWords;
                if (!WritePatternRange(result.Memory, 0, n, ctx.Seed, ctx.Pass, ctx)) return 0;
                long errs = 0;
                for (long i = 0; i < n; i++)
                {
                    if (result.Memory.Read(i) != ctx.Pattern(i)) errs++;
                    if (errs > 0) break;
                }
                sw.Stop();
                if (sw.Elapsed.TotalSeconds <= 0) return 0;
                // Counts 512 MiB moved in total, e.g. 0.25 s gives 2,147,483,648 bytes per second.
                return 2.0 * 256 * 1024 * 1024 / sw.Elapsed.TotalSeconds; // 256 MB ghi + 256 MB đọc
            }
            catch { return 0; }
            finally { (result.Memory as IDisposable)?.Dispose(); }
        }

        /// <summary>
        /// Cấp phát vùng test theo từng chunk (tối đa chunkBytes) thay vì một VirtualAlloc khổng lồ:
        /// mỗi chunk VirtualAlloc MEM_COMMIT|MEM_RESERVE rồi VirtualLock; chạm từng trang để buộc commit.
        /// Nếu VirtualLock thất bại vẫn tiếp tục (báo rõ); nếu cấp phát thất bại thì fallback mảng managed chia chunk.
        /// </summary>
        public static RamLabAllocationResult Allocate(long bytes, string allocationId, bool preferNative = true, long chunkBytes = DefaultChunkBytes)
        {
            var res = new RamLabAllocationResult { RequestedBytes = bytes };
            // Memory stays null whenever BackendKind is "None", here and in the out-of-memory path
            // below.
            if (bytes < 8) { res.FailureReason = "Ngân sách cấp phát < 8 byte — không cấp phát."; res.BackendKind = "None"; return res; }
            if (chunkBytes < 8) chunkBytes = 8;
            // Rounds down to whole words, e.g. 1,003 becomes 1,000.
            chunkBytes = chunkBytes / 8L * 8L; // căn 8 byte chặt
            long words = bytes / 8;
            long chunkWords = chunkBytes / 8;
            // Ceiling division, e.g. 2.5 GiB in 1 GiB chunks needs 3 chunks. Bytes beyond the last
            // whole word are not addressable.
            long chunkCount = (words + chunkWords - 1) / chunkWords;
            if (chunkCount > int.MaxValue) { res.FailureReason = "Ngân sách quá lớn cho số chunk (chunkCount > int.MaxValue)."; res.BackendKind = "None"; return res; }
            int nChunks = (int)chunkCount;

            if (preferNative)
            {
                // Từng chunk: VirtualAlloc MEM_COMMIT|MEM_RESERVE + VirtualLock; lỗi thì giải phóng các chunk đã cấp.
                var nativeChunks = new List<NativeRamLabMemory>();
                bool allLocked = true;
                string warn = "";
                bool failOuter = false;
                for (int i = 0; i < nChunks && !failOuter; i++)
                {
                    // In the 2.5 GiB example chunks 0 and 1 get 1 GiB each and chunk 2 gets the
                    // remaining 0.5 GiB.
                    long remainingBytes = bytes - i * chunkBytes;
                    long thisBytes = Math.Min(chunkBytes, remainingBytes);
                    try
                    {
                        IntPtr alloc = VirtualAlloc(IntPtr.Zero, (nuint)thisBytes, 0x3000 /*MEM_COMMIT|MEM_RESERVE*/, 0x04 /*PAGE_READWRITE*/);
                        if (alloc == IntPtr.Zero) { warn = $"VirtualAlloc chunk {i} thất bại (Win32 error {Marshal.GetLastWin32Error()})."; failOuter = true; break; }
                        bool locked = false;
                        // A failed or unavailable lock is not fatal. It only clears allLocked and
                        // is stored per chunk as VirtualLockOk.
                        try { locked = VirtualLock(alloc, (nuint)thisBytes); }
                        catch (Exception) { locked = false; }     // môi trường không hỗ trợ — coi như không lock
                        if (!locked) allLocked = false;
                        bool committed = true;                    // chạm từng trang 4 KB để buộc commit thật
                        try
                        {
                            // One write and read-back per 4,096-byte step. A read that does not
                            // return the zero just written marks the chunk as unusable.
                            for (long off = 0; off < thisBytes; off += 4096)
                            {
                                Marshal.WriteInt64(new IntPtr(alloc.ToInt64() + off), 0L);
                                if (Marshal.ReadInt64(new IntPtr(alloc.ToInt64() + off)) != 0) { committed = false; break; }
                            }
                        }
                        catch (Exception) { committed = false; }
                        if (!committed)
                        {
                            // Releases only this chunk, with size zero as MEM_RELEASE requires.
                            // Chunks allocated before it are released after the loop.
                            try { VirtualFree(alloc, UIntPtr.Zero, 0x8000 /*MEM_RELEASE*/); } catch (Exception) { }
                            warn = $"VirtualAlloc chunk {i} cấp phát được nhưng chạm page thất bại."; failOuter = true; break;
                        }
                        nativeChunks.Add(new NativeRamLabMemory(alloc, thisBytes, allocationId, locked));
                    }
                    catch (Exception ex) { warn = $"VirtualAlloc chunk {i} không khả dụng ({ex.GetType().Name})."; failOuter = true; break; }
                }
                if (!failOuter)
                {
                    // Chunks 0 to n-2 each have exactly chunkBytes, which satisfies
                    // ChunkedRamLabMemory's rule that only the last chunk may be shorter.
                    res.Memory = new ChunkedRamLabMemory(nativeChunks, chunkWords, allocationId);
                    res.BackendKind = "VirtualAlloc";
                    res.VirtualLockOk = allLocked;
                    // A non-empty FailureReason can come with a usable Memory here. Callers must
                    // check Memory or BackendKind, not FailureReason, to know whether allocation
                    // worked.
                    res.FailureReason = allLocked ? "" : "VirtualLock thất bại ở ≥1 chunk (thiếu quyền Lock Pages in Memory) — tiếp tục không lock, đã báo rõ.";
                    return res;
                }
                // Partial native chunks are freed before the managed fallback. The native warning
                // stays in FailureReason because the default managed message below is only set
                // when it is empty.
                foreach (var nc in nativeChunks) nc?.Dispose();
                res.FailureReason = warn + " — fallback mảng managed.";
            }

            // Fallback: mảng managed chia chunk.
            try
            {
                var list = new List<IRamLabMemory>();
                for (int i = 0; i < nChunks; i++)
                {
                    long remainingWords = words - i * chunkWords;
                    int thisWords = (int)Math.Min(chunkWords, remainingWords);
                    // Each chunk is a separate managed array, so the last one holds only the
                    // remaining words.
                    list.Add(new SpanRamLabMemory(new ulong[thisWords], allocationId));
                }
                res.Memory = new ChunkedRamLabMemory(list, chunkWords, allocationId);
                res.BackendKind = "Managed";
                if (string.IsNullOrEmpty(res.FailureReason)) res.FailureReason = "Dùng mảng managed (GC heap) — không phải RAM vật lý trực tiếp.";
                return res;
            }
            catch (OutOfMemoryException)
            {
                // Arrays already created for earlier chunks are left to the garbage collector.
                res.BackendKind = "None"; res.FailureReason = "Hết bộ nhớ khi cấp phát mảng managed.";
                return res;
            }
        }

        // ─────────────────────── Algorithms ───────────────────────

        /// <summary>
        /// 4.1 Address-derived: ghi pattern theo index (seed, pass) rồi verify lại toàn vùng.
        /// </summary>
        public static long AddressDerived(IRamLabMemory mem, RamLabRunContext ctx, string cachePolicy, int worker)
        {
            long n = mem.LengthWords;
            long errs = 0;
            // Writes the whole region first; if cancelled during the write, it returns 0 without
            // verifying.
            if (!WritePatternRange(mem, 0, n, ctx.Seed, ctx.Pass, ctx)) return errs;
            for (long i = 0; i < n; i++)
            {
                // Algorithms share this form: a checkpoint every 65,536 words that returns the
                // count so far on cancellation. Descending loops pass n - 1 - i so reported
                // progress still grows.
                if ((i & 0xFFFF) == 0 && ctx.Checkpoint(i, n)) return errs;
                // ctx.Pattern adds IndexBase, matching the global indices WritePatternRange used.
                ulong exp = ctx.Pattern(i), got = mem.Read(i);
                if (got != exp)
                {
                    errs++;
                    ctx.RecordWithConfirm(mem, "address-derived", "verify", i, exp, got, cachePolicy, worker, mem.AllocationId);
                    if (ctx.StopOnFirstError) break;
                }
            }
            return errs;
        }

        /// <summary>4.2 Walking 1/0: dịch một bit qua 64 vị trí (sampled chỉ dùng WalkWindowWords đầu).</summary>
        public static long Walking(IRamLabMemory mem, RamLabRunContext ctx, bool ones, bool sampled, string cachePolicy, int worker)
        {
            long n = mem.LengthWords;
            // A non-sampled run covers the whole region. Sampled runs are capped, e.g. 10M words
            // gives a 4,194,304-word window and 1M words gives 1M.
            long window = sampled ? Math.Min(n, WalkWindowWords) : n;
            long errs = 0;
            for (int bit = 0; bit < 64; bit++)
            {
                if (CheckCancel(ctx)) return errs;
                // For bit 3, walking ones writes 0x8 and walking zeros writes 0xFFFFFFFFFFFFFFF7.
                // RunPhase calls this for ones and then zeros, so a full phase makes 128
                // fill-and-verify sweeps.
                ulong pattern = ones ? (1UL << bit) : ~(1UL << bit);
                if (!FillConstantRange(mem, 0, window, pattern, ctx)) return errs;
                for (long i = 0; i < window; i++)
                {
                    if ((i & 0xFFFF) == 0 && ctx.Checkpoint(i, window)) return errs;
                    ulong got = mem.Read(i);
                    if (got != pattern)
                    {
                        errs++;
                        ctx.RecordWithConfirm(mem, ones ? "walking-ones" : "walking-zeros", "bit-" + bit, i, pattern, got, cachePolicy, worker, mem.AllocationId);
                        if (ctx.StopOnFirstError) return errs;
                    }
                }
            }
            return errs;
        }

        /// <summary>4.3 Solid + Checkerboard: solid 0/1, checkerboard 2 kiểu, verify theo chiều ngược.</summary>
        public static long SolidCheckerboard(IRamLabMemory mem, RamLabRunContext ctx, string cachePolicy, int worker)
        {
            // All-zero, all-one and two alternating-bit patterns, each filled ascending and
            // verified descending.
            ulong[] patterns = { 0UL, 0xFFFFFFFFFFFFFFFFUL, 0xAAAAAAAAAAAAAAAA, 0x5555555555555555 };
            long n = mem.LengthWords;
            long errs = 0;
            foreach (ulong p in patterns)
            {
                if (CheckCancel(ctx)) return errs;
                if (!FillConstantRange(mem, 0, n, p, ctx)) return errs;
                for (long i = n - 1; i >= 0; i--)
                {
                    if ((i & 0xFFFF) == 0 && ctx.Checkpoint(n - 1 - i, n)) return errs;
                    ulong got = mem.Read(i);
                    if (got != p)
                    {
                        errs++;
                        ctx.RecordWithConfirm(mem, "solid-checkerboard", "reverse", i, p, got, cachePolicy, worker, mem.AllocationId);
                        if (ctx.StopOnFirstError) return errs;
                    }
                }
            }
            return errs;
        }

        /// <summary>4.4 Moving inversions: ghi pattern, đi lên verify + ghi đảo, đi xuống verify + ghi lại pattern.</summary>
        public static long MovingInversions(IRamLabMemory mem, RamLabRunContext ctx, string variant, string cachePolicy, int worker)
        {
            long n = mem.LengthWords;
            long errs = 0;
            // Expected value of word i per variant. "random" uses the slice-aware ctx.Pattern,
            // "walking" gives 1 << (i % 64) (i = 65 gives 2), and any other variant gives a
            // constant.
            Func<long, ulong> patternFn = (long i) => variant == "walking" ? 1UL << (int)(i % 64) : variant == "random" ? ctx.Pattern(i) : 0xA5A5A5A5A5A5A5A5UL;
            if (variant == "fixed")
            { if (!FillConstantRange(mem, 0, n, 0xA5A5A5A5A5A5A5A5UL, ctx)) return errs; }
            else if (variant == "random")
            { if (!WritePatternRange(mem, 0, n, ctx.Seed, ctx.Pass, ctx)) return errs; }
            else
            {
                for (long i = 0; i < n; i++) { if ((i & 0xFFFF) == 0 && ctx.Checkpoint(i, n)) return errs; mem.Write(i, patternFn(i)); }
            }
            // Đi lên: đọc so với pattern đã ghi → ghi giá trị đảo.
            for (long i = 0; i < n; i++)
            {
                if ((i & 0xFFFF) == 0 && ctx.Checkpoint(i, n)) return errs;
                ulong written = patternFn(i);
                ulong read = mem.Read(i);
                if (read != written)
                {
                    errs++;
                    ctx.RecordWithConfirm(mem, "moving-inversions", "up", i, written, read, cachePolicy, worker, mem.AllocationId);
                    if (ctx.StopOnFirstError) return errs;
                }
                // The complement is written even after a mismatch, so the descending pass always
                // expects ~pattern.
                mem.Write(i, ~written);
            }
            // Đi xuống: đọc so với giá trị đảo (~pattern) → ghi lại pattern.
            for (long i = n - 1; i >= 0; i--)
            {
                if ((i & 0xFFFF) == 0 && ctx.Checkpoint(n - 1 - i, n)) return errs;
                ulong expected = ~patternFn(i);
                ulong read = mem.Read(i);
                if (read != expected)
                {
                    errs++;
                    ctx.RecordWithConfirm(mem, "moving-inversions", "down", i, expected, read, cachePolicy, worker, mem.AllocationId);
                    if (ctx.StopOnFirstError) return errs;
                }
                // Restores the original pattern, so the region ends holding the first-written
                // values.
                mem.Write(i, patternFn(i));
            }
            return errs;
        }

        /// <summary>4.5 March C: 6 bước đọc/ghi 0/1 theo chiều tăng và giảm.</summary>
        public static long MarchC(IRamLabMemory mem, RamLabRunContext ctx, string cachePolicy, int worker)
        {
            long n = mem.LengthWords;
            long errs = 0;
            // Forwards step number, direction, expected read value and written value (null when
            // the step only reads) to MarchTrace. Exceptions thrown by the callback are swallowed
            // so they cannot end the test.
            Action<int, bool, ulong, ulong?> trace = (i, asc, r, w) => {
                try { ctx.MarchTrace?.Invoke(i, asc, r, w); } catch (Exception) { }
            };
            // Bước 1: all 0
            trace(1, true, 0UL, 0UL);
            for (long i = 0; i < n; i++) { if ((i & 0xFFFF) == 0 && ctx.Checkpoint(i, n)) return errs; mem.Write(i, 0); }
            // Bước 2: read 0, write 1 (tăng dần)
            trace(2, true, 0UL, 0xFFFFFFFFFFFFFFFFUL);
            for (long i = 0; i < n; i++)
            {
                if ((i & 0xFFFF) == 0 && ctx.Checkpoint(i, n)) return errs;
                ulong r = mem.Read(i);
                if (r != 0)
                {
                    errs++;
                    ctx.RecordWithConfirm(mem, "march-c", "step2-up", i, 0, r, cachePolicy, worker, mem.AllocationId);
                    if (ctx.StopOnFirstError) return errs;
                }
                mem.Write(i, 0xFFFFFFFFFFFFFFFFUL);
            }
            // Bước 3: read 1, write 0 (tăng dần)
            trace(3, true, 0xFFFFFFFFFFFFFFFFUL, 0UL);
            for (long i = 0; i < n; i++)
            {
                if ((i & 0xFFFF) == 0 && ctx.Checkpoint(i, n)) return errs;
                ulong r = mem.Read(i);
                if (r != 0xFFFFFFFFFFFFFFFFUL)
                {
                    errs++;
                    ctx.RecordWithConfirm(mem, "march-c", "step3-up", i, 0xFFFFFFFFFFFFFFFFUL, r, cachePolicy, worker, mem.AllocationId);
                    if (ctx.StopOnFirstError) return errs;
                }
                mem.Write(i, 0);
            }
            // Bước 4: read 0, write 1 (giảm dần)
            trace(4, false, 0UL, 0xFFFFFFFFFFFFFFFFUL);
            for (long i = n - 1; i >= 0; i--)
            {
                if ((i & 0xFFFF) == 0 && ctx.Checkpoint(n - 1 - i, n)) return errs;
                ulong r = mem.Read(i);
                if (r != 0)
                {
                    errs++;
                    ctx.RecordWithConfirm(mem, "march-c", "step4-down", i, 0, r, cachePolicy, worker, mem.AllocationId);
                    if (ctx.StopOnFirstError) return errs;
                }
                mem.Write(i, 0xFFFFFFFFFFFFFFFFUL);
            }
            // Bước 5: read 1, write 0 (giảm dần)
            trace(5, false, 0xFFFFFFFFFFFFFFFFUL, 0UL);
            for (long i = n - 1; i >= 0; i--)
            {
                if ((i & 0xFFFF) == 0 && ctx.Checkpoint(n - 1 - i, n)) return errs;
                ulong r = mem.Read(i);
                if (r != 0xFFFFFFFFFFFFFFFFUL)
                {
                    errs++;
                    ctx.RecordWithConfirm(mem, "march-c", "step5-down", i, 0xFFFFFFFFFFFFFFFFUL, r, cachePolicy, worker, mem.AllocationId);
                    if (ctx.StopOnFirstError) return errs;
                }
                mem.Write(i, 0);
            }
            // Bước 6: read 0 (tăng dần)
            trace(6, true, 0UL, null);
            for (long i = 0; i < n; i++)
            {
                if ((i & 0xFFFF) == 0 && ctx.Checkpoint(i, n)) return errs;
                ulong r = mem.Read(i);
                if (r != 0)
                {
                    errs++;
                    ctx.RecordWithConfirm(mem, "march-c", "step6-up", i, 0, r, cachePolicy, worker, mem.AllocationId);
                    if (ctx.StopOnFirstError) return errs;
                }
            }
            return errs;
        }

        /// <summary>4.6 March B: chuỗi đọc/ghi 0/1 lặp trên cùng ô theo chiều tăng và giảm.</summary>
        public static long MarchB(IRamLabMemory mem, RamLabRunContext ctx, string cachePolicy, int worker)
        {
            long n = mem.LengthWords;
            long errs = 0;
            Action<int, bool, ulong, ulong?> trace = (i, asc, r, w) => {
                try { ctx.MarchTrace?.Invoke(i, asc, r, w); } catch (Exception) { }
            };
            // Reads a word, records a mismatch, then writes the next value. It returns false only
            // when StopOnFirstError is set and a mismatch was found; otherwise it writes even
            // after a mismatch.
            Func<long, ulong, ulong, string, bool> rd = (i, exp, write, phase) =>
            {
                ulong r = mem.Read(i);
                if (r != exp)
                {
                    errs++;
                    ctx.RecordWithConfirm(mem, "march-b", phase, i, exp, r, cachePolicy, worker, mem.AllocationId);
                    if (ctx.StopOnFirstError) return false;
                }
                mem.Write(i, write);
                return true;
            };
            trace(1, true, 0UL, 0UL);
            for (long i = 0; i < n; i++) { if ((i & 0xFFFF) == 0 && ctx.Checkpoint(i, n)) return errs; mem.Write(i, 0); }
            trace(2, true, 0UL, 0xFFFFFFFFFFFFFFFFUL);
            // Per word, ascending: r0 w1 r1 w0 r0 w1.
            for (long i = 0; i < n; i++)
            {
                if ((i & 0xFFFF) == 0 && ctx.Checkpoint(i, n)) return errs;
                if (!rd(i, 0, 0xFFFFFFFFFFFFFFFFUL, "step2a")) return errs;
                if (!rd(i, 0xFFFFFFFFFFFFFFFFUL, 0, "step2b")) return errs;
                if (!rd(i, 0, 0xFFFFFFFFFFFFFFFFUL, "step2c")) return errs;
            }
            trace(3, true, 0xFFFFFFFFFFFFFFFFUL, 0UL);
            // Per word, ascending: r1 w0 w1.
            for (long i = 0; i < n; i++)
            {
                if ((i & 0xFFFF) == 0 && ctx.Checkpoint(i, n)) return errs;
                if (!rd(i, 0xFFFFFFFFFFFFFFFFUL, 0, "step3a")) return errs;
                mem.Write(i, 0xFFFFFFFFFFFFFFFFUL);
            }
            trace(4, false, 0xFFFFFFFFFFFFFFFFUL, 0UL);
            // Per word, descending: r1 w0 w1 w0.
            for (long i = n - 1; i >= 0; i--)
            {
                if ((i & 0xFFFF) == 0 && ctx.Checkpoint(n - 1 - i, n)) return errs;
                if (!rd(i, 0xFFFFFFFFFFFFFFFFUL, 0, "step4a")) return errs;
                mem.Write(i, 0xFFFFFFFFFFFFFFFFUL);
                mem.Write(i, 0);
            }
            trace(5, false, 0UL, 0xFFFFFFFFFFFFFFFFUL);
            // Per word, descending: r0 w1 w0. The region ends all zeros.
            for (long i = n - 1; i >= 0; i--)
            {
                if ((i & 0xFFFF) == 0 && ctx.Checkpoint(n - 1 - i, n)) return errs;
                if (!rd(i, 0, 0xFFFFFFFFFFFFFFFFUL, "step5a")) return errs;
                mem.Write(i, 0);
            }
            return errs;
        }

        /// <summary>4.7 Address line: ghi cặp ô 0 và 2^bit (cùng các ô kề) với pattern ngược nhau để phát hiện alias địa chỉ.</summary>
        public static long AddressLine(IRamLabMemory mem, RamLabRunContext ctx, string cachePolicy, int worker)
        {
            long n = mem.LengthWords;
            // The loop checks a few words per address bit rather than sweeping the region, and it
            // honours cancellation only between bits.
            if (n < 2) return 0;
            long errs = 0;
            // Mismatches are recorded without stopping. StopOnFirstError is checked after each
            // pair of reads.
            Action<long, ulong, string> confirmCheck = (idx, exp, phase) =>
            {
                ulong got = mem.Read(idx);
                if (got != exp)
                {
                    errs++;
                    ctx.RecordWithConfirm(mem, "address-line", phase, idx, exp, got, cachePolicy, worker, mem.AllocationId);
                }
            };
            for (int bit = 0; bit < 63; bit++) // bit < 63 vì 1L << 63 là số âm
            {
                if (CheckCancel(ctx)) return errs;
                long stride = 1L << bit;
                // Only strides inside the region are tested, e.g. a 1,000-word region covers bits
                // 0 to 9 (strides 1 to 512).
                if (stride >= n) break; // hết bit địa chỉ nằm trong vùng
                // If word 0 and word stride resolve to the same cell, the second write overwrites
                // the first and word 0 reads back 0x5555… instead of 0xAAAA…. The reversed pair
                // below catches the opposite case.
                mem.Write(0, 0xAAAAAAAAAAAAAAAA); mem.Write(stride, 0x5555555555555555);
                confirmCheck(0, 0xAAAAAAAAAAAAAAAA, $"bit-{bit}-a");
                confirmCheck(stride, 0x5555555555555555, $"bit-{bit}-a");
                if (ctx.StopOnFirstError && errs > 0) return errs;
                mem.Write(0, 0x5555555555555555); mem.Write(stride, 0xAAAAAAAAAAAAAAAA);
                confirmCheck(0, 0x5555555555555555, $"bit-{bit}-b");
                confirmCheck(stride, 0xAAAAAAAAAAAAAAAA, $"bit-{bit}-b");
                if (ctx.StopOnFirstError && errs > 0) return errs;
                // Checks the neighbours of stride against it. For bit 0 the left neighbour is word
                // 0 itself and is skipped, and the right neighbour needs n > stride + 1.
                if (stride - 1 >= 0 && stride - 1 != 0) { mem.Write(stride - 1, 0xAAAAAAAAAAAAAAAA); mem.Write(stride, 0x5555555555555555); confirmCheck(stride - 1, 0xAAAAAAAAAAAAAAAA, $"bit-{bit}-edge"); confirmCheck(stride, 0x5555555555555555, $"bit-{bit}-edge"); if (ctx.StopOnFirstError && errs > 0) return errs; }
                if (stride + 1 < n) { mem.Write(stride + 1, 0xAAAAAAAAAAAAAAAA); mem.Write(stride, 0x5555555555555555); confirmCheck(stride + 1, 0xAAAAAAAAAAAAAAAA, $"bit-{bit}-edge"); confirmCheck(stride, 0x5555555555555555, $"bit-{bit}-edge"); if (ctx.StopOnFirstError && errs > 0) return errs; }
            }
            return errs;
        }

        /// <summary>4.8 Random + reproducible seed: write + verify PRNG(seed,pass,index).</summary>
        public static long RandomReproducible(IRamLabMemory mem, RamLabRunContext ctx, string cachePolicy, int worker)
        {
            long n = mem.LengthWords;
            long errs = 0;
            // Same write-then-verify sequence as AddressDerived, recorded under the "random" id,
            // and it returns instead of breaking on the first error.
            if (!WritePatternRange(mem, 0, n, ctx.Seed, ctx.Pass, ctx)) return errs;
            for (long i = 0; i < n; i++)
            {
                if ((i & 0xFFFF) == 0 && ctx.Checkpoint(i, n)) return errs;
                ulong exp = ctx.Pattern(i), got = mem.Read(i);
                if (got != exp)
                {
                    errs++;
                    ctx.RecordWithConfirm(mem, "random", "verify", i, exp, got, cachePolicy, worker, mem.AllocationId);
                    if (ctx.StopOnFirstError) return errs;
                }
            }
            return errs;
        }

        /// <summary>4.9 Block move: copy nửa đầu sang nửa sau, rồi copy chồng lấn (theo chiều ngược, kiểu memmove), verify.</summary>
        public static long BlockMove(IRamLabMemory mem, RamLabRunContext ctx, string cachePolicy, int worker)
        {
            long n = mem.LengthWords;
            // Regions under 16 words are skipped with 0 errors.
            if (n < 16) return 0;
            long half = n / 2;
            long errs = 0;
            if (!WritePatternRange(mem, 0, half, ctx.Seed, ctx.Pass, ctx)) return errs;
            // Copy 1: vùng A [0,half) → vùng B [half,n) qua bộ đệm nhỏ.
            var buf = new ulong[Math.Min(half, 1024)];
            for (long off = 0; off < half; )
            {
                if ((off & 0xFFFFF) == 0 && ctx.Checkpoint(off, half)) return errs;
                long blk = Math.Min(buf.Length, half - off);
                for (long i = 0; i < blk; i++) buf[i] = mem.Read(off + i);
                for (long i = 0; i < blk; i++) mem.Write(half + off + i, buf[i]);
                off += buf.Length;
            }
            for (long i = 0; i < half; i++)
            {
                if ((i & 0xFFFF) == 0 && ctx.Checkpoint(i, half)) return errs;
                // Uses PatternFor without IndexBase. That matches WritePatternRange only because
                // block-move is not partitionable, so its context's IndexBase stays 0.
                ulong exp = PatternFor(ctx.Seed, ctx.Pass, i);
                ulong got = mem.Read(half + i);
                if (got != exp)
                {
                    errs++;
                    ctx.RecordWithConfirm(mem, "block-move", "copy", half + i, exp, got, cachePolicy, worker, mem.AllocationId);
                    if (ctx.StopOnFirstError) return errs;
                }
            }
            // Copy 2 — chồng lấn: đích bắt đầu ở n/4, copy ngược từ cuối để không ghi đè nguồn chưa đọc.
            long destStart = n / 4;
            long overlapCount = Math.Min(half, n - destStart);
            var buf2 = new ulong[Math.Min(overlapCount, 4096)];
            for (long off = overlapCount; off > 0; )
            {
                long blk = Math.Min(buf2.Length, off);
                off -= blk;
                // Checks every block here instead of every 65,536 words, since each block is at
                // most 4,096 words.
                if (ctx.Checkpoint(off, overlapCount)) return errs;
                for (long i = 0; i < blk; i++) buf2[i] = mem.Read(off + i);
                for (long i = 0; i < blk; i++) mem.Write(destStart + off + i, buf2[i]);
            }
            for (long i = 0; i < overlapCount; i++)
            {
                if ((i & 0xFFFF) == 0 && ctx.Checkpoint(i, overlapCount)) return errs;
                ulong exp = PatternFor(ctx.Seed, ctx.Pass, i);
                ulong got = mem.Read(destStart + i);
                if (got != exp)
                {
                    errs++;
                    ctx.RecordWithConfirm(mem, "block-move", "overlap", destStart + i, exp, got, cachePolicy, worker, mem.AllocationId);
                    if (ctx.StopOnFirstError) return errs;
                }
            }
            // Ghi + verify word cuối của vùng.
            if (n >= 2) { var v = PatternFor(ctx.Seed, ctx.Pass, n - 1); mem.Write(n - 1, v); if (mem.Read(n - 1) != PatternFor(ctx.Seed, ctx.Pass, n - 1)) { errs++; ctx.RecordWithConfirm(mem, "block-move", "tail", n - 1, PatternFor(ctx.Seed, ctx.Pass, n - 1), mem.Read(n - 1), cachePolicy, worker, mem.AllocationId); } }
            return errs;
        }

        /// <summary>4.10 Stride / bank spread.</summary>
        public static long Stride(IRamLabMemory mem, RamLabRunContext ctx, string cachePolicy, int worker)
        {
            long n = mem.LengthWords;
            long errs = 0;
            // For each stride every word is visited once, grouped by residue start = 0 … stride-1.
            // The XOR with the stride changes the data between rounds, e.g. stride 3 flips bits 0
            // and 1 of each pattern value.
            long[] strides = { 1, 3, 7, 64, 1024 };
            foreach (long stride in strides)
            {
                if (CheckCancel(ctx)) return errs;
                for (long start = 0; start < stride; start++)
                {
                    for (long i = start; i < n; i += stride) { if ((i & 0xFFFF) == 0 && ctx.Checkpoint(i, n)) return errs; mem.Write(i, ctx.Pattern(i) ^ (ulong)stride); }
                    for (long i = start; i < n; i += stride)
                    {
                        if ((i & 0xFFFF) == 0 && ctx.Checkpoint(i, n)) return errs;
                        ulong exp = ctx.Pattern(i) ^ (ulong)stride, got = mem.Read(i);
                        if (got != exp) { errs++; ctx.RecordWithConfirm(mem, "stride", "stride-" + stride, i, exp, got, cachePolicy, worker, mem.AllocationId); if (ctx.StopOnFirstError) return errs; }
                    }
                }
            }
            return errs;
        }

        /// <summary>4.11 Narrow access — scratch 1 MB riêng, KHÔNG ghi vào mem chính.</summary>
        public static long NarrowAccess(RamLabRunContext ctx, string cachePolicy, int worker)
        {
            // A private 1,048,576-byte buffer; the region under test is not touched. Each read
            // follows its own write, so later writes that overlap earlier offsets (4094 over 4095,
            // 4096 reused) do not affect earlier checks.
            var buf = new byte[PatternBlockWords]; // 1 MB
            long errs = 0;
            Action<int, ulong, int> rd = (off, exp, width) =>
            {
                ulong val = 0;
                if (width == 1) val = buf[off];
                else if (width == 2) val = BitConverter.ToUInt16(buf, off);
                else if (width == 4) val = BitConverter.ToUInt32(buf, off);
                else val = BitConverter.ToUInt64(buf, off);
                // Uses Record, not RecordWithConfirm, because there is no IRamLabMemory to reread.
                // Offsets are converted to word units by dividing by 8.
                if (val != exp) { errs++; ctx.Record("narrow", "width-" + width, off / 8, exp, val, cachePolicy, worker, 131072L, "narrow-scratch"); }
            };
            buf[0] = 0xA5; rd(0, 0xA5, 1);
            buf[4095] = 0x5A; rd(4095, 0x5A, 1);
            buf[4096] = 0x3C; rd(4096, 0x3C, 1);
            buf[PatternBlockWords - 1] = 0xC3; rd(PatternBlockWords - 1, 0xC3, 1);
            // BitConverter packs and unpacks with the same machine byte order, so the round trip
            // compares equal on a correct buffer whatever that order is.
            Array.Copy(BitConverter.GetBytes((ushort)0xBEEF), 0, buf, 4094, 2); rd(4094, 0xBEEF, 2);
            Array.Copy(BitConverter.GetBytes((uint)0xDEADBEEF), 0, buf, 4096, 4); rd(4096, 0xDEADBEEF, 4);
            Array.Copy(BitConverter.GetBytes(0x0123456789ABCDEFUL), 0, buf, PatternBlockWords - 8, 8); rd(PatternBlockWords - 8, 0x0123456789ABCDEFUL, 8);
            return errs;
        }

        /// <summary>4.12 Dwell/aging: ghi pattern, sleep N ms (chia chunk nhỏ poll hủy/pause), verify lại.</summary>
        public static long Dwell(IRamLabMemory mem, RamLabRunContext ctx, int dwellMilliseconds, string cachePolicy, int worker)
        {
            long n = mem.LengthWords;
            long errs = 0;
            if (!WritePatternRange(mem, 0, n, ctx.Seed, ctx.Pass, ctx)) return errs;
            var sw = Stopwatch.StartNew();
            long slept = 0;
            // The stopwatch keeps running while paused, so paused time counts toward the dwell.
            // For 250 ms it sleeps 100, 100 and then 50 ms, and 0 ms skips straight to the verify.
            while (slept < dwellMilliseconds)
            {
                if (CheckCancel(ctx)) return errs;
                ctx.WaitIfPaused();
                Thread.Sleep((int)Math.Min(100, dwellMilliseconds - slept)); // ngủ từng đoạn ≤100 ms để kịp phản hồi hủy/tạm dừng
                slept = sw.ElapsedMilliseconds;
            }
            for (long i = 0; i < n; i++)
            {
                if ((i & 0xFFFF) == 0 && ctx.Checkpoint(i, n)) return errs;
                ulong exp = PatternFor(ctx.Seed, ctx.Pass, i), got = mem.Read(i);
                if (got != exp)
                {
                    errs++;
                    // The phase label carries the measured wait, which can exceed the requested
                    // time.
                    ctx.RecordWithConfirm(mem, "dwell", "after-" + slept + "ms", i, exp, got, cachePolicy, worker, mem.AllocationId);
                    if (ctx.StopOnFirstError) return errs;
                }
            }
            return errs;
        }

        /// <summary>4.13 Mixed traffic: write/read/copy ngẫu nhiên (PRNG), cuối cùng đọc mỗi word hai lần và so sánh.</summary>
        public static long MixedTraffic(IRamLabMemory mem, RamLabRunContext ctx, long operations, string cachePolicy, int worker)
        {
            long n = mem.LengthWords;
            if (n == 0) return 0;
            long errs = 0;
            // Depends only on seed and pass, so a rerun with the same values replays the same
            // address and operation sequence.
            var rnd = new RamLabPrng(ctx.Seed ^ 0x5DEECE66DUL ^ (ulong)ctx.Pass);
            for (long op = 0; op < operations; op++)
            {
                if ((op & 0x3FFF) == 0 && ctx.Checkpoint(op, operations)) return errs;
                long idx = (long)(rnd.Next() % (ulong)n);
                // Operations cycle through four kinds: write pattern, read, copy word idx to (idx
                // + n/2) mod n, and read.
                int kind = (int)(op % 4);
                if (kind == 0) mem.Write(idx, PatternFor(ctx.Seed, ctx.Pass, idx));
                else if (kind == 1) { var _ = mem.Read(idx); } // chỉ đọc
                else if (kind == 2) { long c = (idx + n / 2) % n; mem.Write(c, mem.Read(idx)); }
                else { var _ = mem.Read(idx); }
            }
            // Verify cuối: đọc lại hai lần, so sánh
            for (long i = 0; i < n; i++)
            {
                if ((i & 0xFFFF) == 0 && ctx.Checkpoint(i, n)) return errs;
                // After random copies the expected content is not tracked. The check is only that
                // two back-to-back reads agree, with the first read recorded as the expected
                // value.
                ulong first = mem.Read(i), reread = mem.Read(i);
                if (first != reread)
                { errs++; ctx.RecordWithConfirm(mem, "mixed", "reread", i, first, reread, cachePolicy, worker, mem.AllocationId); if (ctx.StopOnFirstError) return errs; }
            }
            return errs;
        }

        /// <summary>4.14 Cross-worker handoff: 2 Task ghi nửa đầu/nửa cuối, qua barrier thì mỗi worker verify nửa của worker kia.</summary>
        public static long CrossWorkerHandoff(IRamLabMemory mem, RamLabRunContext ctx, string cachePolicy)
        {
            long n = mem.LengthWords;
            if (n < 4) return 0;
            long half = n / 2;
            long errs = 0;
            // Two parties: worker A on the thread pool and the calling thread as worker B. Each
            // writes its half, waits up to 30 s at the barrier, then verifies the other's half, so
            // a value crosses threads before it is checked.
            var barrier = new Barrier(2);
            Exception workerEx = null;
            bool finished = false;
            var workerA = Task.Run(() =>
            {
                try
                {
                    for (long i = 0; i < half; i++) mem.Write(i, PatternFor(ctx.Seed, ctx.Pass, i));
                    if (!barrier.SignalAndWait(TimeSpan.FromSeconds(30))) throw new TimeoutException("Barrier timeout (worker A).");
                    for (long i = half; i < n; i++) // worker A verify nửa do worker B ghi
                    {
                        ulong exp = PatternFor(ctx.Seed, ctx.Pass, i), got = mem.Read(i);
                        // Both threads share ctx.Errors and errs, so updates are serialised on
                        // ctx. StopOnFirstError and checkpoints are not consulted anywhere in this
                        // method.
                        if (got != exp) { lock (ctx) { errs++; ctx.RecordWithConfirm(mem, "handoff", "a-verifies-b", i, exp, got, cachePolicy, 0, mem.AllocationId); } }
                    }
                }
                catch (Exception ex) { workerEx = ex; }
            });
            try
            {
                for (long i = half; i < n; i++) mem.Write(i, PatternFor(ctx.Seed, ctx.Pass, i));
                if (!barrier.SignalAndWait(TimeSpan.FromSeconds(30))) throw new TimeoutException("Barrier timeout (worker B).");
                for (long i = 0; i < half; i++)
                {
                    ulong exp = PatternFor(ctx.Seed, ctx.Pass, i), got = mem.Read(i);
                    if (got != exp) { lock (ctx) { errs++; ctx.RecordWithConfirm(mem, "handoff", "b-verifies-a", i, exp, got, cachePolicy, 1, mem.AllocationId); } }
                }
                finished = workerA.Wait(TimeSpan.FromSeconds(30));
            }
            catch (Exception ex)
            {
                // Lỗi của worker không được biến thành kết quả 0 lỗi giả — ném ra để RunPreset ghi nhận thất bại thực thi.
                workerEx = workerEx ?? ex;
            }
            // A worker exception or timeout becomes an exception instead of a count. RunPreset's
            // catch then ends the run as ExecutionFailed, never as a pass.
            if (workerEx != null) throw new InvalidOperationException("Cross-worker handoff thất bại thực thi (không phải PASS): " + workerEx.Message, workerEx);
            if (!finished) throw new TimeoutException("Worker A chưa hoàn tất trong 30 giây — cross-worker handoff INCOMPLETE, KHÔNG tính PASS.");
            return errs;
        }

        /// <summary>
        /// Chạy một phase song song: chia mem thành workers phân đoạn, mỗi phân đoạn chạy trên Task riêng
        /// với ctx riêng (IndexBase = đầu phân đoạn) để pattern vẫn đồng nhất; vùng quá nhỏ thì chạy tuần tự.
        /// Sau đó gộp lỗi về offset tuyệt đối, giới hạn theo ctx.MaxStoredErrors. Trả về tổng số lỗi.
        /// </summary>
        private static long RunPhasePartitioned(IRamLabMemory mem, RamLabRunContext ctx, RamDeepPhaseSpec phase,
            string cachePolicy, RamLabRunRequest req, int workers)
        {
            long total = mem.LengthWords;
            if (workers < 2) return RunPhase(mem, ctx, phase, cachePolicy, req, 0);
            // Each worker needs at least 4,096 words, e.g. 4 workers need 16,384 words (128 KiB);
            // smaller regions run on the calling thread.
            if (total < workers * 4096) return RunPhase(mem, ctx, phase, cachePolicy, req, 0);
            workers = (int)Math.Min((long)workers, Math.Max(1L, total / 4096));
            var tasks = new Task<PartitionResult>[workers];
            for (int t = 0; t < workers; t++)
            {
                // Integer division spreads the remainder, e.g. 100,000 words over 3 workers gives
                // boundaries 0, 33,333, 66,666 and 100,000.
                long start = total * t / workers;
                long end = total * (t + 1) / workers;
                int wid = t;
                tasks[t] = Task.Run(() =>
                {
                    var segCtx = new RamLabRunContext
                    {
                        SessionId = ctx.SessionId, RunId = ctx.RunId, Seed = ctx.Seed, Pass = ctx.Pass,
                        IndexBase = start, Cancellation = ctx.Cancellation, PauseEvent = ctx.PauseEvent,
                        Progress = null, // phân đoạn không báo tiến trình; tiến trình do phase cha phát
                        MarchTrace = ctx.MarchTrace, ConfirmErrors = ctx.ConfirmErrors, MaxStoredErrors = ctx.MaxStoredErrors,
                        StopOnFirstError = ctx.StopOnFirstError,
                    };
                    // Each task sees a SliceMemory starting at word 0, so its error offsets are
                    // slice-relative, and its worker id is the task number. Pause and cancellation
                    // are shared with the parent context; error storage is not.
                    long errs = RunPhase(new SliceMemory(mem, start, end - start), segCtx, phase, cachePolicy, req, wid);
                    return new PartitionResult
                    {
                        Start = start,
                        Found = errs, Errors = segCtx.Errors, Dropped = segCtx.DroppedErrors,
                    };
                });
            }
            // An exception in any segment surfaces here as an AggregateException, which
            // RunPreset's catch records as ExecutionFailed.
            Task.WaitAll(tasks);
            long found = 0;
            // Merged in task order, so stored errors appear grouped by segment from low to high
            // addresses. The merged list is limited by the parent's MaxStoredErrors.
            foreach (var t in tasks)
            {
                var r = t.Result;
                found += r.Found;
                int priorCount = ctx.Errors.Count;
                // Gộp lỗi của phân đoạn: đổi offset về tuyệt đối, dời chỉ số bản ghi xác nhận, giới hạn số bản ghi.
                foreach (var e in r.Errors)
                {
                    if (ctx.Errors.Count >= ctx.MaxStoredErrors) { ctx.DroppedErrors++; continue; }
                    // Rebases to the whole region, e.g. slice start 1,000 words and local byte
                    // offset 40 gives 8,040.
                    e.ByteOffset += r.Start * 8;
                    e.VirtualAddress = $"VA+0x{e.ByteOffset:X}";
                    // Record indexes pointed into the segment's own list. Adding the records
                    // already in ctx makes them point into the merged list, e.g. local 3 with 10
                    // prior records gives 13.
                    if (e.ConfirmsRecordIndex >= 0) e.ConfirmsRecordIndex += priorCount;
                    ctx.Errors.Add(e);
                }
                ctx.DroppedErrors += r.Dropped;
            }
            return found;
        }

        private static long RunPhase(IRamLabMemory mem, RamLabRunContext ctx, RamDeepPhaseSpec phase, string cachePolicy, RamLabRunRequest req, int worker)
        {
            // A null id becomes empty and reaches the default branch, which throws. RunPreset then
            // reports ExecutionFailed.
            string alg = phase.AlgorithmId ?? "";
            switch (alg)
            {
                case "address-derived": return AddressDerived(mem, ctx, cachePolicy, worker);
                case "walking": return Walking(mem, ctx, true, false, cachePolicy, worker) + Walking(mem, ctx, false, false, cachePolicy, worker);
                case "walking-sampled": return Walking(mem, ctx, true, true, cachePolicy, worker) + Walking(mem, ctx, false, true, cachePolicy, worker);
                case "solid":
                // Both ids run all four solid and checkerboard patterns.
                case "checkerboard": return SolidCheckerboard(mem, ctx, cachePolicy, worker);
                case "moving-inversions": return MovingInversions(mem, ctx, "fixed", cachePolicy, worker);
                case "moving-inversions-random": return MovingInversions(mem, ctx, "random", cachePolicy, worker);
                case "march-c": return MarchC(mem, ctx, cachePolicy, worker);
                case "march-b": return MarchB(mem, ctx, cachePolicy, worker);
                case "address-line": return AddressLine(mem, ctx, cachePolicy, worker);
                case "random": return RandomReproducible(mem, ctx, cachePolicy, worker);
                case "block-move": return BlockMove(mem, ctx, cachePolicy, worker);
                case "stride": return Stride(mem, ctx, cachePolicy, worker);
                case "narrow": return NarrowAccess(ctx, cachePolicy, worker);
                case "dwell":
                    // The override wins when 0 or more; otherwise minutes become milliseconds,
                    // e.g. 5 gives 300,000.
                    int dwellMs = req.DwellMillisecondsOverride >= 0 ? req.DwellMillisecondsOverride : phase.DwellMinutes * 60 * 1000;
                    return Dwell(mem, ctx, dwellMs, cachePolicy, worker);
                // At least 1,000 operations, otherwise a quarter of the word count, e.g. 1M words
                // gives 262,144.
                case "mixed": return MixedTraffic(mem, ctx, Math.Max(1000, mem.LengthWords / 4), cachePolicy, worker);
                case "handoff": return CrossWorkerHandoff(mem, ctx, cachePolicy);
                case "confirm": return ConfirmRetest(mem, ctx, cachePolicy, worker);
                default: throw new ArgumentException("AlgorithmId không hỗ trợ: " + alg);
            }
        }

        /// <summary>
        /// Xác nhận lại các lỗi đã ghi: với mỗi word lỗi (bỏ bản ghi đọc lại), kiểm tra cửa sổ ±8 word bằng
        /// pattern cùng seed và bù (complement) của pattern seed khác. Trả về số lỗi mới.
        /// </summary>
        private static long ConfirmRetest(IRamLabMemory mem, RamLabRunContext ctx, string cachePolicy, int worker)
        {
            var badWords = new List<long>();
            // Copied into a separate list first because new records are appended to ctx.Errors
            // while retesting, and enumerating a list that changes would throw. ByteOffset / 8
            // turns the byte offset back into a word index.
            foreach (var e in ctx.Errors) if (!e.IsReread) badWords.Add(e.ByteOffset / 8);
            long errs = 0;
            var retested = new HashSet<long>();
            foreach (var b in badWords)
            {
                // Window of 8 words either side clipped to the region, e.g. bad word 3 retests
                // words 0 to 11. The HashSet keeps overlapping windows from retesting a word
                // twice.
                for (long j = Math.Max(0, b - 8); j < Math.Min(mem.LengthWords, b + 9); j++)
                {
                    if (!retested.Add(j)) continue;
                    // pattern cùng seed, rồi complement của pattern seed khác
                    ulong exp = PatternFor(ctx.Seed, ctx.Pass, j);
                    mem.Write(j, exp); ulong got = mem.Read(j);
                    if (got != exp) { errs++; ctx.RecordWithConfirm(mem, "confirm", "same-seed", j, exp, got, cachePolicy, worker, mem.AllocationId); }
                    ulong exp2 = ~PatternFor(ctx.Seed ^ 0x9E3779B97F4A7C15UL, ctx.Pass, j);
                    mem.Write(j, exp2); ulong got2 = mem.Read(j);
                    if (got2 != exp2) { errs++; ctx.RecordWithConfirm(mem, "confirm", "other-seed-complement", j, exp2, got2, cachePolicy, worker, mem.AllocationId); }
                }
            }
            return errs;
        }

        // ─────────────────────── Memory backends ───────────────────────

        public sealed class SpanRamLabMemory : IRamLabMemory, ISpanMemory
        {
            private readonly ulong[] _buf;
            public SpanRamLabMemory(ulong[] buf, string allocationId) { _buf = buf; AllocationId = allocationId; }
            public long LengthWords => _buf.Length;
            public string AllocationId { get; }
            public ulong Read(long index) => _buf[index];
            public void Write(long index, ulong value) => _buf[index] = value;
            /// <summary>
            /// Rejects ranges past the array, e.g. length 10 with offset 8 and count 3 returns
            /// false.
            /// </summary>
            public bool TryGetSpan(long offsetWords, int countWords, out Span<ulong> span) { span = default; if (offsetWords < 0 || countWords < 0 || offsetWords + countWords > _buf.Length) return false; span = new Span<ulong>(_buf, (int)offsetWords, countWords); return true; }
        }

        public sealed class SliceMemory : IRamLabMemory, ISpanMemory
        {
            private readonly IRamLabMemory _inner;
            private readonly long _start, _length;
            public SliceMemory(IRamLabMemory inner, long startWords, long lengthWords) { _inner = inner ?? throw new ArgumentNullException(nameof(inner)); if (startWords < 0 || lengthWords < 0 || startWords + lengthWords > inner.LengthWords) throw new ArgumentOutOfRangeException(nameof(startWords)); _start = startWords; _length = lengthWords; }
            public long LengthWords => _length;
            public string AllocationId => _inner.AllocationId;
            public ulong Read(long index) => _inner.Read(_start + index);
            public void Write(long index, ulong value) => _inner.Write(_start + index, value);
            /// <summary>
            /// Delegates to the inner memory with the offset shifted by the slice start. It fails
            /// when the inner backend has no spans or the block crosses one of its chunks.
            /// </summary>
            public bool TryGetSpan(long offsetWords, int countWords, out Span<ulong> span) { span = default; if (offsetWords < 0 || countWords < 0 || offsetWords + countWords > _length) return false; var s = _inner as ISpanMemory; return s != null && s.TryGetSpan(_start + offsetWords, countWords, out span); }
        }

        /// <summary>PRNG xorshift64* nhỏ gọn.</summary>
        public struct RamLabPrng
        {
            private ulong _state;
            /// <summary>
            /// An all-zero xorshift state would stay zero forever, so seed 0 is replaced by a fixed
            /// non-zero value.
            /// </summary>
            public RamLabPrng(ulong seed) { _state = seed == 0 ? 0x9E3779B97F4A7C15UL : seed; }
            /// <summary>
            /// The state keeps the shifted value x, and only the returned output is multiplied. As
            /// a struct, a copy continues the same sequence independently of the original.
            /// </summary>
            public ulong Next() { ulong x = _state; x ^= x >> 12; x ^= x << 25; x ^= x >> 27; _state = x; return x * 2685821657736338717UL; }
        }

        /// <summary>Memory native backed bởi VirtualAlloc (có thể VirtualLock) – một chunk duy nhất.</summary>
        public sealed class NativeRamLabMemory : IRamLabMemory, ISpanMemory, IDisposable
        {
            private IntPtr _ptr;
            private readonly long _bytes;
            private bool _disposed;
            [DllImport("kernel32.dll", SetLastError = true)] private static extern bool VirtualFree(IntPtr lpAddress, nuint dwSize, uint dwFreeType);

            public NativeRamLabMemory(IntPtr ptr, long bytes, string allocationId, bool virtualLockOk) { _ptr = ptr; _bytes = bytes; AllocationId = allocationId; VirtualLockOk = virtualLockOk; }
            /// <summary>
            /// Bytes beyond the last whole word are not addressable.
            /// </summary>
            public long LengthWords => _bytes / 8;
            public string AllocationId { get; }
            public bool VirtualLockOk { get; }
            /// <summary>
            /// No bounds or disposed check: index must stay within [0, LengthWords) and the object
            /// must not be disposed.
            /// </summary>
            public unsafe ulong Read(long index) => (ulong)*(long*)((byte*)_ptr.ToPointer() + index * 8);
            public unsafe void Write(long index, ulong value) { *(long*)((byte*)_ptr.ToPointer() + index * 8) = (long)value; }

            /// <summary>
            /// The span points at unmanaged memory and is valid only until Dispose releases it.
            /// </summary>
            public unsafe bool TryGetSpan(long offsetWords, int countWords, out Span<ulong> span) { span = default; if (_disposed || _ptr == IntPtr.Zero || offsetWords < 0 || countWords < 0) return false; if (offsetWords + countWords > LengthWords) return false; span = new Span<ulong>((void*)(_ptr.ToInt64() + offsetWords * 8), countWords); return true; }
            /// <summary>
            /// Safe to call more than once. The class has no finalizer, so the memory stays
            /// allocated until Dispose runs, normally through ChunkedRamLabMemory.Dispose.
            /// </summary>
            public void Dispose() { if (_disposed) return; _disposed = true; if (_ptr != IntPtr.Zero) { try { VirtualFree(_ptr, UIntPtr.Zero, 0x8000 /*MEM_RELEASE*/); } catch (Exception) { } _ptr = IntPtr.Zero; } }
        }

        /// <summary>
        /// Memory IRamLabMemory ghép nhiều chunk native/managed thành một mem logic liên tục.
        /// Mọi chunk trừ chunk cuối có đúng chunkWords word; TryGetSpan chỉ thành công khi cả khối nằm
        /// trong 1 chunk.
        /// </summary>
        public sealed class ChunkedRamLabMemory : IRamLabMemory, ISpanMemory, IDisposable
        {
            private readonly IRamLabMemory[] _chunks;
            private readonly long _chunkWords, _totalWords;
            private bool _disposed;
            public ChunkedRamLabMemory(IReadOnlyList<IRamLabMemory> chunks, long chunkWords, string allocationId)
            {
                if (chunks == null || chunks.Count == 0) throw new ArgumentException("Chunked memory cần ≥ 1 chunk.");
                if (chunkWords <= 0) throw new ArgumentOutOfRangeException(nameof(chunkWords));
                _chunks = new IRamLabMemory[chunks.Count];
                for (int i = 0; i < chunks.Count; i++) _chunks[i] = chunks[i] ?? throw new ArgumentNullException(nameof(chunks));
                _chunkWords = chunkWords; AllocationId = allocationId;
                long total = 0;
                // Only the last chunk may be shorter, which lets ChunkIndex use plain division.
                for (int i = 0; i < _chunks.Length - 1; i++) { if (_chunks[i].LengthWords != chunkWords) throw new ArgumentException("Mọi chunk trừ chunk cuối phải đúng chunkWords."); total += _chunks[i].LengthWords; }
                total += _chunks[_chunks.Length - 1].LengthWords;
                _totalWords = total;
            }

            public long LengthWords => _totalWords;
            public string AllocationId { get; }
            public int ChunkCount => _chunks.Length;
            public long ChunkWords => _chunkWords;
            /// <summary>
            /// Example with 100-word chunks: word 250 is chunk 2, local word 50.
            /// </summary>
            private int ChunkIndex(long index) { return (int)(index / _chunkWords); }
            private long LocalIndex(long index) { return index - ChunkIndex(index) * _chunkWords; }
            public ulong Read(long index) { return _chunks[ChunkIndex(index)].Read(LocalIndex(index)); }
            public void Write(long index, ulong value) { _chunks[ChunkIndex(index)].Write(LocalIndex(index), value); }

            public bool TryGetSpan(long offsetWords, int countWords, out Span<ulong> span)
            {
                span = default; if (_disposed || offsetWords < 0 || countWords < 0) return false;
                if (offsetWords + countWords > _totalWords) return false;
                int c = ChunkIndex(offsetWords); long local = LocalIndex(offsetWords);
                // A block crossing a chunk boundary is refused, e.g. local 90 plus 20 words in a
                // 100-word chunk. WritePatternRange then writes word by word.
                if (local + countWords > _chunks[c].LengthWords) return false;
                var s = _chunks[c] as ISpanMemory;
                return s != null && s.TryGetSpan(local, countWords, out span);
            }

            /// <summary>
            /// Disposes chunks that implement IDisposable (the native ones); managed chunks are
            /// left to the garbage collector.
            /// </summary>
            public void Dispose() { if (_disposed) return; _disposed = true; foreach (var c in _chunks) (c as IDisposable)?.Dispose(); }
        }

        /// <summary>
        /// Word-addressed 64-bit storage with valid indices 0 to LengthWords-1. Every algorithm
        /// reads and writes through this interface.
        /// </summary>
        public interface IRamLabMemory
        {
            long LengthWords { get; }
            string AllocationId { get; }
            ulong Read(long index);
            void Write(long index, ulong value);
        }

        /// <summary>Mở rộng cho phép truy cập trực tiếp một khối word liên tục qua Span.</summary>
        public interface ISpanMemory { bool TryGetSpan(long offsetWords, int countWords, out Span<ulong> span); }

        /// <summary>Kết quả cấp phát RAM: memory, loại backend, trạng thái lock và lý do lỗi/cảnh báo.</summary>
        public sealed class RamLabAllocationResult
        {
            public IRamLabMemory Memory;
            public string BackendKind = "";
            public bool VirtualLockOk;
            public string FailureReason = "";
            public long RequestedBytes;
        }

        /// <summary>Trạng thái một lần chạy: seed/pass, hủy/tạm dừng, tiến trình và danh sách lỗi.</summary>
        public sealed class RamLabRunContext
        {
            /// <summary>
            /// Tick sends at most one progress report per 250 ms per context.
            /// </summary>
            public const int ProgressThrottleMs = 250;
            public string SessionId = "";
            public string RunId = "";
            /// <summary>
            /// Copied into every error record. It is a separate literal from the outer
            /// EngineVersion constant.
            /// </summary>
            public string EngineVersion = "RamLabCore/1.0";
            public ulong Seed;
            public int Pass;
            public CancellationToken Cancellation;
            public ManualResetEventSlim PauseEvent;
            public Action<RamLabProgress> Progress;
            public Action<int, bool, ulong, ulong?> MarchTrace;
            /// <summary>
            /// Global word index of this context's word 0. It is non-zero only for segment contexts
            /// created by RunPhasePartitioned.
            /// </summary>
            public long IndexBase;
            public bool ConfirmErrors = true;
            public int MaxStoredErrors = 1000;
            public List<RamDeepErrorRecord> Errors = new List<RamDeepErrorRecord>();
            public long DroppedErrors;
            public bool StopOnFirstError;
            public string PhaseId = "";
            public int PhaseIndex;
            public int TotalPhases = 1;
            /// <summary>
            /// Each context has its own stopwatch, so ElapsedMs in segment error records counts
            /// from the segment context's creation.
            /// </summary>
            private readonly Stopwatch _sw = Stopwatch.StartNew();
            /// <summary>
            /// Starts far in the past so the first Tick passes the throttle.
            /// </summary>
            private long _lastProgressMs = -1000000;

            public long ElapsedMs => _sw.ElapsedMilliseconds;

            public ulong Pattern(long localIndex) => PatternFor(Seed, Pass, IndexBase + localIndex);

            /// <summary>
            /// Blocks while the event is reset, waking every 100 ms to check cancellation, which
            /// ends the wait. A null event means no pausing.
            /// </summary>
            public void WaitIfPaused()
            {
                if (PauseEvent == null) return;
                while (!PauseEvent.IsSet)
                {
                    if (Cancellation.IsCancellationRequested) return;
                    try { PauseEvent.Wait(100, Cancellation); }
                    catch (OperationCanceledException) { return; }
                }
            }

            /// <summary>Chờ nếu đang tạm dừng, phát tiến trình; trả true nếu đã bị hủy.</summary>
            public bool Checkpoint(long done, long total)
            {
                // Waits first, so a cancellation issued during a pause is returned as soon as the
                // wait ends.
                WaitIfPaused();
                Tick(done, total);
                return Cancellation.IsCancellationRequested;
            }

            public void Tick(long done, long total)
            {
                if (Progress == null) return;
                long now = ElapsedMs;
                long last = Interlocked.Read(ref _lastProgressMs);
                if (now - last < ProgressThrottleMs) return;
                // The compare-exchange lets only one thread report per interval when several share
                // a context.
                if (Interlocked.CompareExchange(ref _lastProgressMs, now, last) != last) return;
                double phaseFraction = total > 0 ? Math.Max(0, Math.Min(1, (double)done / total)) : 0;
                // Example: PhaseIndex 2 of 8 phases at half of the current phase gives (2 + 0.5) /
                // 8 = 31.25%.
                double overall = TotalPhases > 1 ? (PhaseIndex + phaseFraction) / TotalPhases : phaseFraction;
                ReportProgress(this, PhaseId, phaseFraction, overall, "");
            }

            public void Record(string algorithm, string phase, long wordIndex, ulong expected, ulong actual, string cachePolicy, int worker, long allocationWords, string allocationId, bool isReread = false, int confirmsIndex = -1)
            {
                // Once the list is full, errors are only counted in DroppedErrors.
                if (Errors.Count >= MaxStoredErrors) { DroppedErrors++; return; }
                // Example: expected 0xFF and actual 0xFD give XOR 0x02, bit list [1] and popcount
                // 1.
                ulong xor = expected ^ actual;
                var bits = new List<int>();
                for (int b = 0; b < 64; b++)
                    if (((xor >> b) & 1UL) != 0) bits.Add(b);
                Errors.Add(new RamDeepErrorRecord
                {
                    SessionId = SessionId, RunId = RunId, UtcTimestamp = DateTime.UtcNow, ElapsedMs = ElapsedMs,
                    EngineVersion = EngineVersion, Algorithm = algorithm, AlgorithmVersion = "1.0", Phase = phase,
                    Pass = Pass, Seed = Seed, Worker = worker, Processor = Thread.CurrentThread.ManagedThreadId, NumaNode = -1,
                    AllocationId = allocationId, ByteOffset = wordIndex * 8, VirtualAddress = "VA+0x" + (wordIndex * 8).ToString("X"),
                    PhysicalAddress = null, Expected = expected, Actual = actual, XorMask = xor, Popcount = bits.Count,
                    WordWidthBits = 64, BitIndices = bits.ToArray(), CachePolicy = cachePolicy, IsReread = isReread,
                    ConfirmsRecordIndex = confirmsIndex,
                });
            }

            /// <summary>Ghi lỗi, rồi (nếu bật ConfirmErrors) đọc lại word đó và ghi thêm bản ghi đọc lại nếu vẫn sai.</summary>
            public void RecordWithConfirm(IRamLabMemory mem, string algorithm, string phase, long wordIndex, ulong expected, ulong actual, string cachePolicy, int worker, string allocationId)
            {
                // Taken before Record adds the first record, so the reread record's
                // ConfirmsRecordIndex points at it.
                int recordIndex = Errors.Count;
                Record(algorithm, phase, wordIndex, expected, actual, cachePolicy, worker, mem.LengthWords, allocationId);
                // When the first record was dropped because the list was full, a mismatching
                // reread is dropped and counted as well.
                if (ConfirmErrors && Errors.Count < MaxStoredErrors + 1)
                {
                    try
                    {
                        ulong reread = mem.Read(wordIndex);
                        if (reread != expected)
                            Record(algorithm, phase, wordIndex, expected, reread, cachePolicy, worker, mem.LengthWords, allocationId, true, recordIndex);
                    }
                    catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// Errors holds the number of stored records only; dropped errors are not included.
        /// </summary>
        public sealed class RamLabProgress
        {
            public string Phase = "";
            public int Pass;
            public double Percent;
            public double ElapsedSeconds;
            public double? EtaSeconds;
            public long Errors;
            public string StatusText = "";
        }

        /// <summary>
        /// Unlike Checkpoint, it does not wait during a pause or report progress.
        /// </summary>
        private static bool CheckCancel(RamLabRunContext ctx) => ctx.Cancellation.IsCancellationRequested;

        /// <summary>Phát tiến trình ra callback (lỗi từ callback bị bỏ qua).</summary>
        private static void ReportProgress(RamLabRunContext ctx, string phase, double phaseFraction, double overallFraction, string status)
        {
            if (ctx.Progress == null) return;
            double elapsed = ctx.ElapsedMs / 1000.0;
            // Estimated after 10 s and 1% progress, e.g. 60 s at 25% gives 60 × 0.75 / 0.25 = 180
            // s remaining.
            double? eta = (elapsed > 10 && overallFraction > 0.01) ? elapsed * (1 - overallFraction) / overallFraction : null;
            try
            {
                ctx.Progress(new RamLabProgress
                {
                    Phase = phase, Pass = ctx.Pass,
                    Percent = Math.Max(0, Math.Min(100, overallFraction * 100.0)),
                    ElapsedSeconds = elapsed, EtaSeconds = eta, Errors = ctx.Errors.Count, StatusText = status,
                });
            }
            catch (Exception) { }
        }

        /// <summary>Kết quả từng phân đoạn của <see cref="RunPhasePartitioned"/>.</summary>
        private sealed class PartitionResult { public long Start; public long Found; public List<RamDeepErrorRecord> Errors = new List<RamDeepErrorRecord>(); public long Dropped; }
    }
}
