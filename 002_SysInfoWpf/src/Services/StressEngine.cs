/*
 * Runs a configurable stress test on background threads: integer and floating-point compute loops,
 * a cache sweep, a RAM allocate/write/verify test, sequential reads of a disk file, and a GPU
 * task. Start, conditional start, GPU restart and Stop all take one lock, and every start first
 * stops the previous run and then creates a fresh cancellation token that all workers poll. Stop
 * cancels that token and joins the threads against one shared deadline. Workers count themselves
 * in a shared active counter. RAM workers update shared byte, pass and error counters that the
 * public read-only properties expose. The disk loop reads the file made by PrepareDiskFile.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace SysInfoWpf.Services
{
    public sealed class StressOptions
    {
        /// <summary>
        /// When both are true, the Threads workers alternate between the integer and floating-point
        /// loops; when only one is true, every worker runs that loop.
        /// </summary>
        public bool Cpu = true, Fpu = true;
        /// <summary>
        /// StartCore raises values below 1 to 1, and the same count sets the cache worker count (n
        /// / 4, kept within 1..4).
        /// </summary>
        public int Threads = Environment.ProcessorCount;   // CPU + FPU dùng chung
        public bool Cache;
        public bool Mem;            // RAM thuần: cấp phát + pass ghi/kiểm tra liên tục
        public int MemMB = 512;     // (giữ cho tương thích, code mới dùng MemTargetPercent)
        /// <summary>
        /// PlanMem clamps this to 50..92 and treats 0 or less as 85.
        /// </summary>
        public int MemTargetPercent = 85;   // % RAM hệ thống đưa vào test (tự chừa đệm cho Windows)
        /// <summary>
        /// When 0, StartMem uses max(2, min(8, ProcessorCount / 2)) and then caps that by the
        /// number of 32 MB chunks in the budget.
        /// </summary>
        public int MemThreads;              // 0 = tự động theo số lõi
        public bool Disk;
        /// <summary>
        /// The disk worker is spawned only when this is non-empty.
        /// </summary>
        public string DiskPath;
        public bool Gpu;
        /// <summary>
        /// Selects BelowNormal instead of Normal for every worker except the GPU thread, which
        /// always runs at Normal.
        /// </summary>
        public bool LowPriority = true;
    }

    public static class StressEngine
    {
        /// <summary>
        /// Set in StartCore and cleared in StopCore; RestartGpu refuses to add a thread while it is
        /// false.
        /// </summary>
        private static volatile bool _run;
        /// <summary>
        /// Guarded by its own lock rather than Gate, because Spawn adds to it and StopCore
        /// snapshots and clears it.
        /// </summary>
        private static readonly List<Thread> Threads = new();
        /// <summary>
        /// Serializes Start, StartIfNotStoppedSince, RestartGpu and Stop, so a start and a stop
        /// never interleave.
        /// </summary>
        private static readonly object Gate = new();
        /// <summary>
        /// One source per run; StopCore detaches it before cancelling so a later start always
        /// creates a new one.
        /// </summary>
        private static CancellationTokenSource _cts;
        private const int StopDeadlineMs = 2500;       // thời hạn chờ các luồng dừng

        // Tăng mỗi lần Stop().
        private static long _stopSeq;
        /// <summary>
        /// Read through Interlocked so the 64-bit counter is read as one value.
        /// </summary>
        public static long StopSeq => Interlocked.Read(ref _stopSeq);
        public static bool IsRunning => _run;

        // ==================== CPU/FPU & Cache ==================================
        private static int _active;        // worker đang chạy
        /// <summary>
        /// Each loop increments this on entry and decrements it in finally; StopCore resets it to 0
        /// only after every thread has joined.
        /// </summary>
        public static int ActiveThreads => Volatile.Read(ref _active);

        /// <summary>
        /// Receives the results of the integer, cache and disk workers, which write to it without
        /// synchronization, so its value depends on thread timing.
        /// </summary>
        public static ulong SinkI;
        public static double SinkD;

        /// <summary>
        /// Called with the ProcessPowerThrottling class and a PowerThrottlingState, the layout
        /// Windows expects for its power-throttling state structure.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetProcessInformation(IntPtr h, int cls, ref PowerThrottlingState info, int size);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetThreadInformation(IntPtr h, int cls, ref PowerThrottlingState info, int size);
        [DllImport("kernel32.dll")] private static extern IntPtr GetCurrentProcess();
        [DllImport("kernel32.dll")] private static extern IntPtr GetCurrentThread();
        // Đặt lõi ưa thích (không ghim cứng).
        [DllImport("kernel32.dll")] private static extern uint SetThreadIdealProcessor(IntPtr h, uint ideal);
        /// <summary>
        /// Rewritten on each start by DisableProcessThrottling and set to empty if that call threw.
        /// </summary>
        public static string ThrottleNote { get; private set; } = "";

        private const int ProcessPowerThrottling = 4;
        private const int ThreadPowerThrottling = 3;
        private const uint PROCESS_POWER_THROTTLING_EXECUTION_SPEED = 0x1;
        private const uint THREAD_POWER_THROTTLING_EXECUTION_SPEED = 0x1;
        /// <summary>
        /// With a control bit set and StateMask 0, Windows is told to turn that kind of throttling
        /// off rather than on.
        /// </summary>
        private struct PowerThrottlingState { public uint Version, ControlMask, StateMask; }

        /// <summary>
        /// Threads are background threads, so they do not keep the process alive. Each one is added
        /// to Threads before it starts, so StopCore can join it. The GPU thread passes a 4 MB stack
        /// instead of the 256 KB default.
        /// </summary>
        private static void Spawn(ThreadStart fn, ThreadPriority pr, int stackBytes = 256 * 1024)
        {
            var th = new Thread(fn, stackBytes) { IsBackground = true, Priority = pr };
            lock (Threads) Threads.Add(th);
            th.Start();
        }

        // Tắt EcoQoS cho tiến trình stress khi bắt đầu.
        private static void DisableProcessThrottling()
        {
            try
            {
                // ControlMask selects execution-speed throttling and StateMask 0 opts the whole
                // process out of it.
                var st = new PowerThrottlingState { Version = 1, ControlMask = PROCESS_POWER_THROTTLING_EXECUTION_SPEED, StateMask = 0 };
                ThrottleNote = SetProcessInformation(GetCurrentProcess(), ProcessPowerThrottling, ref st, Marshal.SizeOf<PowerThrottlingState>())
                    ? "Đã tắt chế độ tiết kiệm năng lượng (EcoQoS) của Windows cho app trong lúc test"
                    : "Không tắt được EcoQoS (Windows cũ - không ảnh hưởng)";
            }
            catch (Exception ex) { ThrottleNote = ""; Diag.Silent("Stress.ProcessThrottling", ex); }
        }

        // Tắt EcoQoS cho luồng tải và đặt lõi ưa thích.
        private static void PrepareLoadThread(int slot)
        {
            try
            {
                var st = new PowerThrottlingState { Version = 1, ControlMask = THREAD_POWER_THROTTLING_EXECUTION_SPEED, StateMask = 0 };
                // Same opt-out for the calling thread only, so this must run on the worker thread
                // itself, which is why every load lambda calls it first.
                SetThreadInformation(GetCurrentThread(), ThreadPowerThrottling, ref st, Marshal.SizeOf<PowerThrottlingState>());
                int n = Environment.ProcessorCount;
                // The ideal processor is only a scheduling hint. It is applied only for 2..64
                // processors, and the slot wraps, e.g. slot 9 on 8 processors becomes processor 1.
                if (n > 1 && n <= 64) SetThreadIdealProcessor(GetCurrentThread(), (uint)(slot % n));
            }
            catch (Exception ex) { Diag.Silent("Stress.ThreadPrep", ex); }
        }

        /// <summary>
        /// Returns false without starting if Stop ran after the caller read StopSeq. The check and
        /// the start both happen under Gate, so no Stop can fall between them.
        /// </summary>
        public static bool StartIfNotStoppedSince(StressOptions o, long stopSeq)
        { lock (Gate) { if (Interlocked.Read(ref _stopSeq) != stopSeq) return false; StartCore(o); return true; } }

        public static void Start(StressOptions o) { lock (Gate) StartCore(o); }

        /// <summary>
        /// Caller must hold Gate.
        /// </summary>
        private static void StartCore(StressOptions o)
        {
            // Stops and joins any previous run first, so two runs never share the thread list or
            // counters.
            StopCore();
            DisableProcessThrottling();
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            // Set before any thread is spawned, so RestartGpu called during this start already
            // sees a running session.
            _run = true;
            int n = Math.Max(1, o.Threads);
            var pr = o.LowPriority ? ThreadPriority.BelowNormal : ThreadPriority.Normal;

            if (o.Cpu || o.Fpu)
                for (int i = 0; i < n; i++)
                {
                    // Example with both Cpu and Fpu and n = 4: i = 0 and 2 run the integer loop, i
                    // = 1 and 3 run the FPU loop.
                    bool useFpu = o.Fpu && (!o.Cpu || i % 2 == 1);
                    // Copied per iteration so each lambda keeps its own slot value.
                    int slot = i;
                    Spawn(useFpu ? () => { PrepareLoadThread(slot); FpuLoop(ct); }
                            : () => { PrepareLoadThread(slot); IntLoop(ct); }, pr);
                }

            if (o.Cache)
            {
                // n = 8 gives 2 cache workers, n = 3 gives 1, and n = 32 is capped at 4.
                int workers = Math.Min(4, Math.Max(1, n / 4));
                for (int i = 0; i < workers; i++)
                {
                    int slot = i;
                    Spawn(() => { PrepareLoadThread(slot); CacheLoop(ct); }, pr);
                }
            }

            // StartMem reads _cts.Token, so it must run after the token source is created above.
            if (o.Mem) StartMem(o, pr);

            if (o.Disk)
            {
                var path = o.DiskPath;
                if (!string.IsNullOrEmpty(path)) Spawn(() => { PrepareLoadThread(0); DiskLoop(path, ct); }, pr);
            }

            // The GPU thread skips PrepareLoadThread, ignores LowPriority and gets a 4 MB stack.
            if (o.Gpu) Spawn(() => GpuStress.Run(ct), ThreadPriority.Normal, 4 * 1024 * 1024);
        }

        /// <summary>
        /// Adds another GPU thread to the current run using the current token, without touching
        /// threads already running; returns false when nothing is running.
        /// </summary>
        public static bool RestartGpu()
        {
            lock (Gate)
            {
                var cts = _cts; if (!_run || cts == null) return false;
                var ct = cts.Token;
                Spawn(() => GpuStress.Run(ct), ThreadPriority.Normal, 4 * 1024 * 1024);
                return true;
            }
        }

        /// <summary>
        /// The sequence is bumped before stopping, so any StartIfNotStoppedSince holding an older
        /// value will refuse to start.
        /// </summary>
        public static void Stop() { lock (Gate) { Interlocked.Increment(ref _stopSeq); StopCore(); } }

        private static void StopCore()
        {
            // Cleared first, so RestartGpu, which runs under the same lock, cannot add a thread
            // once stopping has begun.
            _run = false;
            var cts = _cts; _cts = null;
            try { cts?.Cancel(); } catch (Exception ex) { Diag.Log("Stress", "Warn", "Hủy token lỗi: " + ex.Message, ex); }
            Thread[] work;
            // Snapshot and clear under the list lock, so threads spawned by a later start are not
            // joined here.
            lock (Threads) { work = Threads.ToArray(); Threads.Clear(); }
            // One 2500 ms budget is shared by all joins, not given to each thread; it is converted
            // to Stopwatch ticks through Stopwatch.Frequency.
            var deadline = System.Diagnostics.Stopwatch.GetTimestamp() + (StopDeadlineMs * (long)System.Diagnostics.Stopwatch.Frequency / 1000L); int stuck = 0;
            foreach (var t in work)
            {
                try
                {
                    // Remaining milliseconds, clamped to 0..2500. With three threads where the
                    // first takes 2400 ms, the others get about 100 ms, and after the deadline
                    // Join(0) only checks whether the thread has ended.
                    long rem = Math.Min((long)StopDeadlineMs, (deadline - Stopwatch.GetTimestamp()) < 0 ? 0 : (deadline - Stopwatch.GetTimestamp()) * 1000L / System.Diagnostics.Stopwatch.Frequency);
                    if (!t.Join((int)rem)) stuck++;
                }
                catch (Exception ex) { Diag.Log("Stress", "Warn", "Join thread lỗi: " + ex.Message, ex); }
            }
            // The token source is disposed and the active counter zeroed only when every thread
            // joined; otherwise the source is left undisposed because stuck threads still poll its
            // token.
            if (stuck == 0) { try { cts?.Dispose(); } catch (Exception ex) { Diag.Log("Stress", "Warn", "Dispose token lỗi: " + ex.Message, ex); } Interlocked.Exchange(ref _active, 0); }
            else Diag.Log("Stress", "Warn", $"Còn {stuck} luồng chưa dừng sau {StopDeadlineMs} ms - sẽ tự thoát ngay khi nhận token hủy", null);
            // Marks the RAM test as off.
            if (_memOn) { _memOn = false; MemPhase = "Đã dừng"; }
        }

        // ---- INT: nhân / xor số nguyên 64-bit ----
        private static void IntLoop(CancellationToken ct)
        {
            Interlocked.Increment(ref _active);
            try
            {
                ulong a = 0x12345678UL, mul = 0x9E3779B97F4A7C15UL, add = 1UL;
                while (!ct.IsCancellationRequested)
                {
                    // Each step depends on the previous value of a, forming a serial chain.
                    // Cancellation is checked only once per 4,000,000 iterations.
                    for (int i = 0; i < 4000000; i++) { a = a * mul + add; a ^= a >> 13; add += (a | 1UL); }
                    SinkI = a + add;
                }
            }
            finally { Interlocked.Decrement(ref _active); }
        }

        // ---- FPU: căn bậc hai số thực ----
        private static void FpuLoop(CancellationToken ct)
        {
            Interlocked.Increment(ref _active);
            try
            {
                double x = 1.0000001, y = 0.5;
                while (!ct.IsCancellationRequested)
                {
                    // Cancellation is checked once per 1,000,000 iterations. The i % 97 term
                    // varies the square-root input on each step.
                    for (int i = 0; i < 1000000; i++)
                    {
                        x = Math.Sqrt(x * 1.0000003 + 1.0);
                        y = y * 0.9999997 + Math.Sqrt(x + (i % 97)) * 1e-9;
                        x += y;
                    }
                    SinkD = x + y;
                }
            }
            finally { Interlocked.Decrement(ref _active); }
        }

        // ---- Cache: mảng 32 KB, 1 MB (bước 16), 16 MB (bước 16) ----
        private static void CacheLoop(CancellationToken ct)
        {
            Interlocked.Increment(ref _active);
            try
            {
                // Int arrays of 8K, 256K and 4M elements are 32 KB, 1 MB and 16 MB.
                var small = new int[8 * 1024];              // 32 KB
                var mid = new int[256 * 1024];              // 1 MB
                var big = new int[4 * 1024 * 1024];         // 16 MB
                long acc = 0;
                while (!ct.IsCancellationRequested)
                {
                    // 200 passes over the 32 KB array, touching every element.
                    for (int r = 0; r < 200 && !ct.IsCancellationRequested; r++)
                        for (int j = 0; j < small.Length; j++) { small[j] += j; acc += small[j]; }
                    // Stepping 16 ints (64 bytes) touches one int per 64 bytes of the 1 MB array,
                    // 20 times per round.
                    for (int r = 0; r < 20 && !ct.IsCancellationRequested; r++)
                        for (int j = 0; j < mid.Length; j += 16) { mid[j] += j; acc += mid[j]; }
                    // One strided pass over the 16 MB array per round, with cancellation checked
                    // on every step.
                    for (int j = 0; j < big.Length && !ct.IsCancellationRequested; j += 16) { big[j] += j; acc += big[j]; }
                    SinkI = (ulong)acc;
                }
            }
            finally { Interlocked.Decrement(ref _active); }
        }

        // ==================== RAM ====================
        public static long MemAllocatedMB => Interlocked.Read(ref _memAlloc) >> 20;
        /// <summary>
        /// The byte counters are shifted right by 20 to give MB.
        /// </summary>
        public static long MemTargetMB => Interlocked.Read(ref _memTargetBytes) >> 20;
        public static long MemPasses => Interlocked.Read(ref _memPasses);
        public static long MemErrors => Interlocked.Read(ref _memErrors);
        public static string MemFirstError => _memFirstError;
        public static bool MemActive => _memOn;
        /// <summary>
        /// Written by StartMem, the RAM workers and StopCore; volatile so readers on other threads
        /// see the latest string.
        /// </summary>
        public static volatile string MemPhase = "Chưa chạy";

        private static bool _memOn;
        private static long _memAlloc;          // bytes đã cấp phát
        /// <summary>
        /// Grows by one chunk size for each chunk filled and again for each chunk verified, so one
        /// full pass adds twice the worker's allocation.
        /// </summary>
        private static long _memTested;         // bytes đã duyệt
        private static long _memPasses;         // số vòng ghi/kiểm tra
        private static long _memErrors;         // số qword lỗi
        private static long _memTargetBytes;    // mục tiêu cấp phát
        private static long _memReserveBytes;   // đệm cho Windows (không đụng)
        /// <summary>
        /// Set to the worker count at start; each worker decrements it exactly once, and the worker
        /// that brings it to 0 switches the phase text.
        /// </summary>
        private static int _memWorkersLive;     // worker còn đang cấp phát
        private static string _memFirstError;
        /// <summary>
        /// Previous sample used by MemThroughputGBps to compute a rate.
        /// </summary>
        private static long _lastTested, _lastTick;
        private const ulong PatA = 0x5555555555555555UL;
        private const ulong PatB = 0xAAAAAAAAAAAAAAAAUL;
        private const ulong PatC = 0x0UL;
        private const ulong PatD = ~0UL;
        /// <summary>
        /// Budgets are rounded down to whole chunks; each chunk holds 32 slices of 1 MB.
        /// </summary>
        private const int ChunkBytes = 32 * 1024 * 1024; // khối cấp phát 32 MB
        private const int SliceBytes = 1024 * 1024;      // lát ghi/kiểm tra 1 MB
        /// <summary>
        /// Patterns are chosen by pass % 6: modes 0..3 are constants, 4 is a walking bit and 5 uses
        /// address-derived words.
        /// </summary>
        private const int NPatterns = 6;

        /// <summary>
        /// Result of PlanMem: system totals, the reserve left untouched and the byte budget for the
        /// RAM workers.
        /// </summary>
        public sealed class MemPlan
        {
            public long TotalBytes;
            public long AvailBytes;
            public long BudgetBytes;
            public long ReserveBytes;
            public int TargetPercent;
            public int BudgetMB => (int)(BudgetBytes >> 20);
            public string Note = "";
        }

        /// <summary>
        /// Rate since the previous call. Each call replaces the stored sample, so it assumes one
        /// poller. Example: 3 GiB tested over 1500 ms gives 2.0. It returns 0 when over 10 s passed
        /// or the tested counter went backwards after a restart.
        /// </summary>
        public static double MemThroughputGBps()
        {
            long now = Environment.TickCount64;
            long tested = Interlocked.Read(ref _memTested);
            long dt = now - _lastTick;
            long db = tested - _lastTested;
            _lastTick = now;
            _lastTested = tested;
            if (dt > 0 && dt <= 10000 && db >= 0) return db / 1073741824.0 / (dt / 1000.0);
            return 0;
        }

        private static bool ReadMem(out long total, out long avail)
        {
            total = 0; avail = 0;
            try
            {
                // GlobalMemoryStatusEx requires dwLength to be set to the structure size before
                // the call.
                var ms = new Native.MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<Native.MEMORYSTATUSEX>() };
                if (!Native.GlobalMemoryStatusEx(ref ms)) return false;
                total = (long)ms.ullTotalPhys;
                avail = (long)ms.ullAvailPhys;
                return total > 0;
            }
            catch (Exception ex) { Diag.Log("Stress", "Warn", "Không đọc được RAM hệ thống: " + ex.Message, ex); return false; }
        }

        // Ngân sách RAM: theo % mục tiêu, luôn chừa ≥ 512 MB hoặc 8 % cho Windows, làm tròn theo khối 32 MB.
        public static MemPlan PlanMem(int percent)
        {
            // Clamping examples: 0 becomes 85, 40 becomes 50, 99 becomes 92.
            var plan = new MemPlan { TargetPercent = Math.Max(50, Math.Min(92, percent <= 0 ? 85 : percent)) };
            if (!ReadMem(out long total, out long avail))
            {
                // Fixed values used when system memory cannot be read, giving a 256 MB budget.
                plan.TotalBytes = 4L * 1024 * 1024 * 1024;
                plan.AvailBytes = 2L * 1024 * 1024 * 1024;
                plan.ReserveBytes = 512L * 1024 * 1024;
                plan.BudgetBytes = 256L * 1024 * 1024;
                plan.Note = "Không đọc được RAM hệ thống - dùng 256 MB";
                return plan;
            }
            plan.TotalBytes = total;
            plan.AvailBytes = avail;
            // The reserve is the larger of 512 MB and 8 % of physical RAM; on 16 GiB that is about
            // 1311 MB.
            plan.ReserveBytes = Math.Max(512L * 1024 * 1024, total / 100 * 8);
            long used = total - avail;
            // Example with 16 GiB total, 10 GiB available and 85 %: toTarget ≈ 13926 − 6144 = 7782
            // MB, free ≈ 10240 − 1311 = 8929 MB. The budget is then about 7782 MB, rounded down to
            // 243 chunks = 7776 MB.
            long toTarget = total / 100 * plan.TargetPercent - used;
            long free = avail - plan.ReserveBytes;
            long budget = Math.Min(toTarget, free);
            // When the target leaves under 256 MB (even if toTarget is negative), the budget
            // becomes up to 256 MB as long as free RAM above the reserve allows it.
            if (budget < 256L * 1024 * 1024) budget = Math.Min(free, 256L * 1024 * 1024);
            // A negative budget becomes 0, and any remainder below 32 MB is dropped.
            budget = Math.Max(0L, budget) / ChunkBytes * ChunkBytes;
            plan.BudgetBytes = budget;
            if (budget == 0) plan.Note = "RAM trống quá ít để test an toàn - hãy đóng bớt ứng dụng";
            else if (toTarget <= 0) plan.Note = "RAM hệ thống đã dùng vượt mức mục tiêu, chỉ cấp phát tối thiểu";
            return plan;
        }

        private static void StartMem(StressOptions o, ThreadPriority pr)
        {
            var plan = PlanMem(o.MemTargetPercent);
            // Counters are reset before any worker starts, so readers never mix values from the
            // previous run.
            Interlocked.Exchange(ref _memAlloc, 0);
            Interlocked.Exchange(ref _memTested, 0);
            Interlocked.Exchange(ref _memPasses, 0);
            Interlocked.Exchange(ref _memErrors, 0);
            Interlocked.Exchange(ref _memTargetBytes, plan.BudgetBytes);
            Interlocked.Exchange(ref _memReserveBytes, plan.ReserveBytes);
            _memFirstError = null;
            _lastTested = 0;
            _lastTick = Environment.TickCount64;
            _memOn = true;
            // With less than one chunk, no workers start; _memOn stays true and only the phase
            // text and a log explain why.
            if (plan.BudgetBytes < ChunkBytes)
            {
                MemPhase = "Không đủ RAM trống";
                Diag.Log("Stress", "Warn", "Stress RAM: " + (plan.Note.Length > 0 ? plan.Note : "không đủ RAM trống")
                    + $" (trống {plan.AvailBytes >> 20} MB, chừa lại {plan.ReserveBytes >> 20} MB)", null);
                return;
            }
            int workers = o.MemThreads > 0 ? o.MemThreads : Math.Max(2, Math.Min(8, Environment.ProcessorCount / 2));
            // Never more workers than chunks, and at least 1.
            workers = (int)Math.Max(1L, Math.Min((long)workers, plan.BudgetBytes / ChunkBytes));
            long chunks = plan.BudgetBytes / ChunkBytes;
            MemPhase = "Đang cấp phát...";
            var ct = _cts.Token;
            Interlocked.Exchange(ref _memWorkersLive, workers);
            for (int i = 0; i < workers; i++)
            {
                int id = i;
                // Chunks are spread as evenly as possible; 10 chunks over 4 workers gives 3, 3, 2,
                // 2.
                int count = (int)(chunks / workers + (i < chunks % workers ? 1 : 0));
                Spawn(() => MemWorker(id, count, ct), pr);
            }
            Diag.Log("Stress", "Info", $"Stress RAM: {workers} luồng, mục tiêu {plan.BudgetBytes >> 20} MB (hệ thống ~{plan.TargetPercent} %), trống {plan.AvailBytes >> 20} MB, chừa {plan.ReserveBytes >> 20} MB", null);
        }

        // Mẫu 0..3: hằng số; mẫu 4: walking-bit; mẫu 5 dùng AddrWord.
        private static ulong ConstPattern(int mode, long pass) => mode switch
        {
            0 => PatA,
            1 => PatB,
            2 => PatC,
            3 => PatD,
            _ => 1UL << (int)(pass % 64),
        };

        /// <summary>
        /// The multiplier is odd, so for a fixed seed distinct indices always give distinct words,
        /// and data written to the wrong location shows up as a mismatch.
        /// </summary>
        private static ulong AddrWord(long index, ulong seed) => (ulong)(index * -7046029254386353131L) ^ seed;

        internal static unsafe void FillSlice(ulong* p, int n, int mode, long pass, long baseIndex)
        {
            // The odd seed multiplier gives each pass a different seed. baseIndex is the qword
            // index from the worker's first block, so words continue across slices and chunks.
            if (mode == 5) { ulong seed = (ulong)(-2960836687051489901L * (pass + 1)); for (int i = 0; i < n; i++) p[i] = AddrWord(baseIndex + i, seed); }
            else new Span<ulong>(p, n).Fill(ConstPattern(mode, pass));
        }

        // Kiểm: trả về số qword lỗi.
        internal static unsafe int VerifySlice(ulong* p, int n, int mode, long pass, long baseIndex, out int firstBad, out ulong actual, out ulong expected)
        {
            // On no mismatch, firstBad stays −1 and actual and expected stay 0.
            firstBad = -1; actual = 0; expected = 0;
            int bad = 0;
            if (mode == 5)
            {
                ulong seed = (ulong)(-2960836687051489901L * (pass + 1));
                for (int i = 0; i < n; i++)
                {
                    ulong exp = AddrWord(baseIndex + i, seed);
                    if (p[i] != exp) { if (bad++ == 0) { firstBad = i; actual = p[i]; expected = exp; } }
                }
            }
            else
            {
                ulong exp = ConstPattern(mode, pass);
                // A vectorized scan finds the first word not equal to the constant; −1 means the
                // whole slice matched.
                int idx = new ReadOnlySpan<ulong>(p, n).IndexOfAnyExcept(exp);
                if (idx < 0) return 0;
                firstBad = idx; actual = p[idx]; expected = exp;
                // Counting restarts at idx, so the first bad word is counted too.
                for (int i = idx; i < n; i++) if (p[i] != exp) bad++;
            }
            return bad;
        }

        private static void ReportMemError(int worker, long pass, int mode, long qwordIndex, ulong actual, ulong expected, int bad)
        {
            // Add returns the new running total, which decides whether this call still logs.
            long total = Interlocked.Add(ref _memErrors, bad);
            ulong xor = actual ^ expected;
            int nbits = System.Numerics.BitOperations.PopCount(xor);
            if (_memFirstError == null)
            {
                var bits = new List<int>();
                // Lists the flipped bit positions, e.g. XOR 0x5 gives "Bit 0, Bit 2".
                for (int b = 0; b < 64; b++) if (((xor >> b) & 1) != 0) bits.Add(b);
                string bl = bits.Count > 0 ? string.Join(", ", bits.ConvertAll(b => $"Bit {b}")) : "";
                _memFirstError = $"Sai dữ liệu ở offset 0x{qwordIndex * 8:X} (mẫu {mode}): đọc 0x{actual:X16} ≠ 0x{expected:X16} (Lỗi {nbits} bit: {bl})";
            }
            // Logging stops once the total passes 20. Because the total includes this slice, a
            // first slice with 25 bad words is recorded in _memFirstError but not logged.
            if (total <= 20) Diag.Log("Stress", "Error",
                $"LỖI RAM (luồng {worker}, vòng {pass}): offset 0x{qwordIndex * 8:X}, đọc 0x{actual:X16} ≠ 0x{expected:X16} (XOR 0x{xor:X16}, {nbits} bit sai); {bad} qword sai trong lát này", null);
        }

        private static unsafe void MemWorker(int id, int chunkCount, CancellationToken ct)
        {
            Interlocked.Increment(ref _active);
            var blocks = new List<IntPtr>(chunkCount);
            long owned = 0;                       // bytes đã cấp phát trong worker này
            // Ensures _memWorkersLive is decremented once, either after allocation or in finally.
            bool liveDecremented = false;
            try
            {
                // 32 slices per chunk, 131072 qwords per slice, so stride is 4194304 qwords per
                // chunk.
                int slicesPerChunk = ChunkBytes / SliceBytes;
                int qwordsPerSlice = SliceBytes / 8;
                long stride = (long)slicesPerChunk * qwordsPerSlice; // số qword mỗi khối

                for (int c = 0; c < chunkCount && !ct.IsCancellationRequested; c++)
                {
                    // Before each chunk, allocation stops if available RAM would fall below the
                    // reserve plus one chunk. If ReadMem fails, this check is skipped.
                    if (ReadMem(out long tot2, out long avail)
                        && avail < Interlocked.Read(ref _memReserveBytes) + ChunkBytes)
                    { Diag.Log("Stress", "Info", $"Stress RAM luồng {id}: dừng cấp phát ở {owned >> 20} MB vì RAM trống sắp chạm mức chừa lại cho Windows", null); break; }
                    IntPtr p;
                    // An out-of-memory failure keeps the chunks already allocated and continues
                    // testing with them.
                    try { p = Marshal.AllocHGlobal(ChunkBytes); }
                    catch (OutOfMemoryException) { Diag.Log("Stress", "Warn", $"Stress RAM luồng {id}: hết bộ nhớ ở {owned >> 20} MB, dùng số đã cấp phát", null); break; }
                    blocks.Add(p);
                    owned += ChunkBytes;
                    Interlocked.Add(ref _memAlloc, ChunkBytes);
                    // ghi trước để chạm hết các trang
                    for (int k = 0; k < slicesPerChunk && !ct.IsCancellationRequested; k++)
                        FillSlice((ulong*)(p + k * SliceBytes), qwordsPerSlice, 0, 0, 0);
                }
                // Returning here still runs finally, which frees the blocks and decrements the
                // live-worker count.
                if (blocks.Count == 0 || ct.IsCancellationRequested) return;
                liveDecremented = true;
                // The last worker to finish allocating switches the phase to testing, unless the
                // run was cancelled.
                if (Interlocked.Decrement(ref _memWorkersLive) == 0 && !ct.IsCancellationRequested)
                    MemPhase = "Đang ghi / kiểm tra RAM";

                // Starting at the worker id offsets the patterns, so worker 0 begins on mode 0 and
                // worker 1 on mode 1.
                long pass = id;
                while (!ct.IsCancellationRequested)
                {
                    // Example: pass 10 gives mode 4 and basePass 1, i.e. the walking bit at bit 1;
                    // pass 13 gives mode 1 and basePass 2.
                    int mode = (int)(pass % NPatterns);
                    long basePass = pass / NPatterns;
                    // Phase 0 fills all of the worker's blocks, then phase 1 verifies them all, so
                    // each slice holds its data while the rest is written.
                    for (int ph = 0; ph < 2 && !ct.IsCancellationRequested; ph++)
                    {
                        bool doFill = ph == 0;
                        for (int ci = 0; ci < blocks.Count && !ct.IsCancellationRequested; ci++)
                        {
                            byte* bp = (byte*)blocks[ci];
                            for (int si = 0; si < slicesPerChunk; si++)
                            {
                                if (ct.IsCancellationRequested) break;
                                ulong* sp = (ulong*)(bp + si * SliceBytes);
                                // Qword index from the worker's first block; chunk 1, slice 2
                                // gives 4194304 + 262144 = 4456448.
                                long sIdx = ci * stride + (long)si * qwordsPerSlice;
                                if (doFill) FillSlice(sp, qwordsPerSlice, mode, basePass, sIdx);
                                else
                                {
                                    int bad = VerifySlice(sp, qwordsPerSlice, mode, basePass, sIdx,
                                        out int firstBad, out ulong act, out ulong exp);
                                    // The absolute qword index is reported, which ReportMemError
                                    // turns into a byte offset by multiplying by 8.
                                    if (bad > 0) ReportMemError(id, pass, mode, sIdx + firstBad, act, exp, bad);
                                }
                            }
                            Interlocked.Add(ref _memTested, ChunkBytes);
                        }
                    }
                    // A pass interrupted by cancellation is not counted.
                    if (!ct.IsCancellationRequested) { Interlocked.Increment(ref _memPasses); pass++; }
                }
            }
            catch (Exception ex) { Diag.Log("Stress", "Error", $"Worker RAM {id} lỗi: {Diag.Reason(ex)}", ex); }
            finally
            {
                // Every block is freed even after an exception, and this worker's bytes are
                // removed from the shared allocation total.
                foreach (var b in blocks)
                    try { Marshal.FreeHGlobal(b); }
                    catch (Exception fx) { Diag.Log("Stress", "Warn", "Giải phóng khối RAM lỗi: " + fx.Message, fx); }
                if (owned > 0) Interlocked.Add(ref _memAlloc, -owned);
                // Workers that stopped before the post-allocation decrement do it here; the phase
                // switches only if other workers still hold memory.
                if (!liveDecremented && Interlocked.Decrement(ref _memWorkersLive) == 0
                    && !ct.IsCancellationRequested && MemAllocatedMB > 0)
                    MemPhase = "Đang ghi / kiểm tra RAM";
                Interlocked.Decrement(ref _active);
            }
        }

        // ==================== Đĩa (FILE_FLAG_NO_BUFFERING) ====================
        private const FileOptions NoBuffering = (FileOptions)0x20000000; // FILE_FLAG_NO_BUFFERING
        /// <summary>
        /// 256 slices of 1 MB.
        /// </summary>
        private const long DiskFileBytes = 256L * 1024 * 1024;

        /// <summary>
        /// Returns a read handle for the file with unbuffered, sequential-scan options. If that
        /// open fails, it reopens normally; a failure of that second open propagates to DiskLoop's
        /// catch.
        /// </summary>
        private static Microsoft.Win32.SafeHandles.SafeFileHandle OpenForDiskTest(string path)
        {
            // Windows unbuffered reads need sector-aligned buffers, offsets and lengths, which
            // DiskLoop meets with a 4096-aligned buffer and 1 MB steps.
            try { return System.IO.File.OpenHandle(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read, NoBuffering | FileOptions.SequentialScan); }
            catch (Exception ex)
            {
                Diag.Log("Stress", "Warn", "Không mở được file ở chế độ NO_BUFFERING, dùng đọc thường (kết quả có thể bị cache RAM): " + ex.Message, ex);
                return System.IO.File.OpenHandle(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read, FileOptions.SequentialScan);
            }
        }

        // ---- Disk: đọc tuần tự file test theo lát 1 MB ----
        private static unsafe void DiskLoop(string path, CancellationToken ct)
        {
            Interlocked.Increment(ref _active);
            byte* native = default;
            try
            {
                // Aligned to 4096 to satisfy unbuffered I/O; freed in finally only if allocation
                // succeeded.
                native = (byte*)NativeMemory.AlignedAlloc(SliceBytes, 4096);
                var buf = new Span<byte>(native, SliceBytes);
                while (!ct.IsCancellationRequested)
                {
                    try
                    {
                        // The file is reopened on each outer iteration, and every read pass starts
                        // again at offset 0.
                        using var h = OpenForDiskTest(path);
                        long size = System.IO.RandomAccess.GetLength(h);
                        long pos = 0;
                        // Files smaller than one slice are retried every 500 ms until
                        // cancellation.
                        if (size < SliceBytes)
                        {
                            if (ct.WaitHandle.WaitOne(500)) break;
                            continue;
                        }
                        // Only whole 1 MB slices are read, so a tail shorter than a slice is
                        // skipped; a 256 MB file gives 256 reads per pass.
                        while (!ct.IsCancellationRequested && pos + SliceBytes <= size)
                        {
                            int n = System.IO.RandomAccess.Read(h, buf, pos);
                            if (n <= 0) break;
                            pos += n;
                            SinkI += (ulong)n;
                        }
                    }
                    catch (Exception ex)
                    {
                        Diag.Log("Stress", "Warn", "Đọc file test đĩa lỗi: " + ex.Message, ex);
                        // After an error, the loop waits 200 ms before reopening, so a missing
                        // file does not cause a busy retry loop.
                        if (ct.WaitHandle.WaitOne(200)) break;
                    }
                }
            }
            finally { if (native != null) NativeMemory.AlignedFree(native); Interlocked.Decrement(ref _active); }
        }

        /// <summary>
        /// Fixed name in the user's temp folder, shared by PrepareDiskFile, DiskLoop callers and
        /// DeleteDiskFile.
        /// </summary>
        public static string DiskFilePath => System.IO.Path.Combine(System.IO.Path.GetTempPath(), "sysinfo_stress_disk.tmp");

        // Tạo file test 256 MB dữ liệu ngẫu nhiên (ghi ra .part rồi đổi tên).
        public static string PrepareDiskFile()
        {
            string path = DiskFilePath;
            // An existing file of exactly 256 MB is reused as is.
            if (System.IO.File.Exists(path) && new System.IO.FileInfo(path).Length == DiskFileBytes) return path;

            var part = path + ".part";
            var buf = new byte[SliceBytes];
            // One random 1 MB buffer is written 256 times, so the file content repeats every
            // megabyte.
            new Random().NextBytes(buf);
            // A leftover part file is removed first, because CreateNew fails if the file exists.
            System.IO.File.Delete(part);
            using (var fs = new System.IO.FileStream(part, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None))
            {
                for (int i = 0; i < DiskFileBytes / SliceBytes; i++)
                    fs.Write(buf, 0, buf.Length);
            }
            // The finished file replaces any existing one only after all data is written; I/O
            // exceptions reach the caller.
            System.IO.File.Move(part, path, true);
            return path;
        }

        /// <summary>
        /// Removes both the test file and any leftover part file, logging failures instead of
        /// throwing.
        /// </summary>
        public static void DeleteDiskFile()
        {
            try
            {
                string path = DiskFilePath;
                if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
                if (System.IO.File.Exists(path + ".part")) System.IO.File.Delete(path + ".part");
            }
            catch (Exception ex) { Diag.Log("Stress", "Warn", "Không xóa được file tạm test đĩa: " + ex.Message, ex); }
        }
    }
}
