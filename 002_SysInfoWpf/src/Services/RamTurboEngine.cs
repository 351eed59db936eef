using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Threading;

namespace SysInfoWpf.Services;

/// <summary>
/// RamTurbo — công cụ test RAM kiểu memtest chạy trong ứng dụng.
///   * Bộ 10 test: ánh xạ địa chỉ, moving inversions (8-bit / ngẫu nhiên), walking bits,
///     chuỗi ngẫu nhiên, di chuyển khối, bàn cờ, truy cập ngẫu nhiên, modulo-20, bit fade.
///   * Bộ nhớ ưu tiên large pages (SeLockMemoryPrivilege); nếu không được thì VirtualAlloc + VirtualLock.
///   * Hot path dùng con trỏ thô, non-temporal store (tuỳ chọn), tick tiến độ mỗi 1 MB,
///     hook FaultInjector để kiểm tra đường xử lý lỗi.
/// </summary>
public static class RamTurboEngine
{
    public const string EngineVersion = "RamTurbo/2.1";
    /// <summary>
    /// Cap on stored ErrorEntry objects. Errors beyond it are only counted in Dropped.
    /// </summary>
    public const int MaxStoredErrors = 1000;

    private const long BlockBytes = 1048576L;
    /// <summary>
    /// 131072 words × 8 B = 1 MB, the tick size. As a multiple of 4, it keeps each block start
    /// 32-byte aligned for the AVX loops.
    /// </summary>
    private const long BlockWords = 131072L;
    /// <summary>
    /// 2 MB, the unit per-worker sizes are rounded down to.
    /// </summary>
    private const long LargePage = 2097152L;
    /// <summary>
    /// 512 words = 4 KB. It divides BlockWords 256 times, so a random block never crosses a tick
    /// boundary.
    /// </summary>
    private const long RandBlockWords = 512L;

    /// <summary>Một phần tử test trong bộ bài 10 (giữ index ổn định cho UI/telemetry).</summary>
    public enum TestId : int
    {
        OwnAddress = 0,       // Address mapping
        MovingInvWalk8 = 1,   // Moving inversions, 8-bit
        MovingInvRandom = 2,  // Moving inversions, random pattern
        WalkingBits = 3,      // Walking 1/0 — per 64-bit lane
        RandomSeq = 4,        // Random sequence + complement
        BlockMove = 5,        // 4 MB block move
        Checker = 6,          // Checkerboard
        RandomAccess = 7,     // Random-access (row/bank)
        Modulo20 = 8,         // Modulo-20
        BitFade = 9,          // Bit-fade: giữ pattern vài giây (retention)
    }

    public static string TestNameUi(TestId t) => LanguageManager.IsEnglish
        ? t switch
        {
            TestId.OwnAddress        => "Address mapping",
            TestId.MovingInvWalk8    => "Moving inversions (8-bit)",
            TestId.MovingInvRandom   => "Moving inversions (random)",
            TestId.WalkingBits       => "Walking 1/0 — 64 bit lane",
            TestId.RandomSeq         => "Random sequence + complement",
            TestId.BlockMove         => "4 MB block move",
            TestId.Checker           => "Coupling checkerboard",
            TestId.RandomAccess      => "Random access (row/bank)",
            TestId.Modulo20          => "Modulo-20",
            TestId.BitFade           => "Bit fade (data retention)",
            _                        => t.ToString()
        }
        : TestName(t);

    /// <summary>Tên hiển thị (tiếng Việt có dấu, Việt hóa).</summary>
    public static string TestName(TestId t) => t switch
    {
        TestId.OwnAddress      => "Ánh xạ địa chỉ",
        TestId.MovingInvWalk8  => "Moving inversions (8-bit)",
        TestId.MovingInvRandom => "Moving inversions (ngẫu nhiên)",
        TestId.WalkingBits     => "Walking 1/0 — 64 bit lane",
        TestId.RandomSeq       => "Chuỗi ngẫu nhiên + đảo bù",
        TestId.BlockMove       => "Di chuyển khối 4 MB",
        TestId.Checker         => "Bàn cờ coupling",
        TestId.RandomAccess    => "Truy cập ngẫu nhiên (row/bank)",
        TestId.Modulo20        => "Modulo-20",
        TestId.BitFade         => "Bit fade (giữ dữ liệu)",
        _                      => t.ToString()
    };

    /// <summary>Bộ mặc định: đầy đủ 10.</summary>
    public static TestId[] DefaultTests => new[]
    {
        TestId.OwnAddress, TestId.MovingInvWalk8, TestId.WalkingBits, TestId.RandomSeq,
        TestId.Checker, TestId.MovingInvRandom, TestId.RandomAccess, TestId.BlockMove,
        TestId.Modulo20, TestId.BitFade,
    };

    /// <summary>Số sweep ghi/đọc 64-bit mỗi test (được dùng để tính tick tiến độ).</summary>
    private static int SweepsOf(TestId t) => t switch
    {
        TestId.OwnAddress      => 4,    // A + ¬A + A + ¬A
        TestId.MovingInvWalk8  => 12,   // 4 pattern × (ghi + ⇑ đọc/ghi + ⇓ đọc/ghi)
        TestId.MovingInvRandom => 3,    // store + ⇑ + ⇓
        TestId.WalkingBits     => 4,    // walk1, ¬, walk0, ¬
        TestId.RandomSeq       => 4,    // fill, verify, fill¬, verify¬
        TestId.BlockMove       => 5,    // fill, copy ×2, verify ×2
        TestId.Checker         => 4,    // fill 2 pha + verify ×2
        TestId.RandomAccess    => 3,    // ghi, đọc + ghi¬, xác nhận
        TestId.Modulo20        => 8,    // 4 offsets × fill + verify
        TestId.BitFade         => 4,    // fill + verify × 2 pha
        _                      => 2,
    };

    // =============================================================
    //  Telemetry tức thời cho UI (lock-free, cho caller throttle UI).
    // =============================================================

    private static Session? _current;

    public sealed class Snapshot
    {
        public string State = "Idle";       // Idle/Allocating/Running/Paused/Finished/Cancelled/Failed
        public int Cycle;                   // 1-based
        public int TestIndex;               // 1-based trong cycle hiện tại
        public int TestsPerCycle;
        public string CurrentTest = "";
        public double Percent;              // 0..100 ước tính theo vòng + cycle-budget
        public double CyclePercent;
        public double ThroughputGBs;        // GB/s (EMA)
        public long Errors;
        public double ElapsedSeconds;
        public double? EtaSeconds;          // null nếu không biết
        public long TestedBytes;
        public int Workers;
        public double[] WorkerProgress = Array.Empty<double>();   // 0..1 mỗi luồng trong test hiện tại
        public bool[] WorkerHasError = Array.Empty<bool>();
        public string Note = "";
    }

    public static Snapshot GetSnapshot()
    {
        var s = _current;
        var r = new Snapshot();
        if (s == null) { return r; }

        // A running session whose Pause event is reset reports Paused even before any worker
        // reaches Tick.
        r.State = s.State == "Running" && s.Opt.Pause is { IsSet: false } ? "Paused" : s.State;
        r.Cycle = s.Cycle;
        r.TestIndex = s.TestIdx + 1;
        r.TestsPerCycle = s.Tests?.Length ?? 0;
        r.CurrentTest = s.Tests != null && s.TestIdx >= 0 && s.TestIdx < s.Tests.Length
            ? TestName(s.Tests[s.TestIdx]) : "";
        r.Errors = Interlocked.Read(ref s.ErrorCount);

        double elapsed = s.Clock.Elapsed.TotalSeconds;
        r.ElapsedSeconds = elapsed;

        long done = Interlocked.Read(ref s.ProcessedBytes);
        // EMA throughput (lấy mẫu mỗi 0.5 s) để số không "nhảy cóc" giữa các tick.
        if (elapsed - s.LastSampleTime >= 0.5)
        {
            // Max with 1e-6 keeps a zero interval from dividing by zero.
            double gbs = (done - s.LastSampleBytes) / Math.Max(1e-6, elapsed - s.LastSampleTime) / 1e9;
            // Example: a previous 10 GB/s and a new sample of 20 GB/s give 14 GB/s.
            s.RecentGBs = s.RecentGBs <= 0 ? gbs : s.RecentGBs * 0.6 + gbs * 0.4;
            s.LastSampleBytes = done;
            s.LastSampleTime = elapsed;
        }
        r.ThroughputGBs = s.RecentGBs;

        // Tiến độ trong chu kỳ hiện tại.
        double cyclePlanned = s.BytesPerCycle;
        // Fraction of BytesPerCycle processed since the cycle began, capped at 1.
        double cycleFrac = cyclePlanned > 0 ? Math.Min(1.0,
            (done - Interlocked.Read(ref s.CycleStartProcessed)) / cyclePlanned) : 0;
        r.CyclePercent = cycleFrac * 100;
        (r.Percent, r.EtaSeconds) = ComputeProgress(s.Opt, s.Cycle, cycleFrac, elapsed);

        var ws = s.Workers;
        if (ws != null)
        {
            r.Workers = ws.Length;
            r.WorkerProgress = new double[ws.Length];
            r.WorkerHasError = new bool[ws.Length];
            long tested = 0;
            for (int i = 0; i < ws.Length; i++)
            {
                var w = ws[i];
                if (w == null) { continue; }
                long total = Interlocked.Read(ref w.Total);
                r.WorkerProgress[i] = total > 0
                    ? Math.Min(1.0, (double)Interlocked.Read(ref w.Done) / total) : 0;
                r.WorkerHasError[i] = w.HasError;
                // Counts each worker's region size, not bytes processed.
                tested += w.Words * 8;
            }
            r.TestedBytes = tested;
        }
        return r;
    }

    /// <summary>
    /// Ước tính tiến độ kết hợp:
    ///   - <c>MaxCycles</c>: hoàn thành cycle / maxCycles (chính xác).
    ///   - <c>MinCycles</c>: cycle 1-based + cycle hiện tại/budget (ước lượng tham khảo).
    ///   - <c>TimeBudget</c>: elapsed / budget + số giây còn lại (chính xác).
    /// ETA lấy max(từ fraction-speed, timeBudget-còn-lại) — mỗi điều kiện dừng có thể đến trước.
    /// </summary>
    internal static (double percent, double? etaSeconds) ComputeProgress(
        Options o, int cycle, double cycleFrac, double elapsed)
    {
        // Example: cycle 2, cycleFrac 0.5, maxC 4 gives 1.5 cycles, or 37.5 %. After 30 s the ETA
        // is 30 × 2.5 / 1.5 = 50 s.
        int maxC = Math.Max(1, o.MaxCycles > 0 ? o.MaxCycles : o.MinCycles);
        double cyclesDone = Math.Max(0, cycle - 1) + Math.Max(0, Math.Min(1, cycleFrac));
        double byCycle = Math.Min(100, cyclesDone / maxC * 100);
        // No cycle-based ETA until 2 % of a cycle is done and 5 s have passed.
        double? byCycleEta = cyclesDone > 0.02 && elapsed > 5
            ? elapsed * Math.Max(0, maxC - cyclesDone) / cyclesDone : null;

        if (o.TimeBudgetSeconds <= 0) { return (byCycle, byCycleEta); }
        double byTime = Math.Min(100, elapsed / o.TimeBudgetSeconds * 100);
        double remaining = Math.Max(0, o.TimeBudgetSeconds - elapsed);
        // With a time budget and MinCycles 0, progress is time only and the ETA is the seconds
        // left.
        if (o.MinCycles <= 0) { return (byTime, remaining); }
        // Khi có cả cycle-budget và time-budget: lý do nào đến trước thì dừng — lấy min/max hợp lý.
        return (Math.Min(byTime, byCycle), byCycleEta != null ? Math.Max(remaining, byCycleEta.Value) : remaining);
    }

    /// <summary>Yêu cầu dừng từ bên ngoài (phím Esc / nút Dừng UI).</summary>
    public static void RequestStop()
    {
        var s = _current;
        if (s != null) { s.StopRequested = true; }
    }

    // =============================================================
    //  Cấu hình & kết quả.
    // =============================================================

    public sealed class Options
    {
        /// <summary>RAM (byte) muốn test. 0 = tự tính an toàn theo RAM trống.</summary>
        public long RequestedBytes = 0;
        /// <summary>Số luồng test. 0 = số lõi máy.</summary>
        public int Threads = 0;
        /// <summary>Giới hạn thời gian tổng (giây). 0 = không giới hạn.</summary>
        public int TimeBudgetSeconds = 0;
        /// <summary>Số vòng tối đa. 0 = không giới hạn (đi đến khi Esc hoặc hết time budget).</summary>
        public int MaxCycles = 0;
        /// <summary>Số vòng tối thiểu cho chế độ hoạt động không giới hạn (memtest86-style).</summary>
        public int MinCycles = 1;
        /// <summary>Bộ test. null/rỗng = <see cref="DefaultTests"/>.</summary>
        public TestId[]? Tests;
        /// <summary>Thời gian giữ pattern trước khi kiểm tra (giây) cho BitFade. 0 = bỏ BitFade.</summary>
        public int BitFadeSeconds = 2;
        /// <summary>Ghim luồng vào lõi logic (SetThreadAffinityMask).</summary>
        public bool PinThreads = true;
        /// <summary>Dùng non-temporal store khi ghi (mặc định bật).</summary>
        public bool UseNonTemporal = true;
        /// <summary>Hủy từ ngoài.</summary>
        public CancellationToken Cancellation = CancellationToken.None;
        /// <summary>Tạm dừng giữa các tick (nối nút Pause/Resume của UI).</summary>
        public ManualResetEventSlim? Pause = null;
        /// <summary>Yêu cầu ngừng ngay khi có lỗi đầu tiên.</summary>
        public bool StopOnFirstError = false;
        /// <summary>
        /// Hook lỗi có chủ đích: được gọi khi đọc với (workerIndex, globalWordIndex, raw word).
        /// Trả về giá trị đọc được từ "mạch" giả. null = hardware-only.
        /// </summary>
        public Func<int, long, ulong, ulong>? FaultInjector = null;
        /// <summary>Seed base cho SplitMix64.</summary>
        public ulong Seed = 0x5EED_2026_0A11_C0DEUL;
        /// <summary>Thử large pages 2 MB nếu OS/quyền cho phép.</summary>
        public bool TryLargePages = true;
    }

    public sealed class ErrorEntry
    {
        public TestId Test;
        public string Phase = "";
        public int Cycle;
        public int Worker;
        public long ByteOffset;
        public ulong Expected, Actual;
        public ulong Xor => Expected ^ Actual;
        public int BitsFlipped => RamTurboEngine.PopCount(Expected ^ Actual);
        public DateTime Utc = DateTime.UtcNow;
    }

    public sealed class Result
    {
        public int CompletedCycles = 0;
        public int TestsPerCycle;
        public long Errors;
        public long DroppedErrors;
        public long TestedBytes;
        public long InstalledBytes;
        public long AvailableBytes;
        public int Workers;
        public double ElapsedSeconds;
        public double AvgThroughputGBs;
        public bool LargePages;
        public bool Locked;
        public bool NonTemporal;
        public string State = "";            // NoErrors / Errors / Cancelled / Failed
        public List<ErrorEntry> ErrorList = new();
        public string Backend = "";          // VirtualAlloc Large / VirtualAlloc / native
        public string FailureReason = "";
        public List<string> Timeline = new();
        public Dictionary<int, long> ErrorsByBit = new();
        public Dictionary<int, long> ErrorsByWorker = new();
        public Dictionary<string, long> ErrorsByTest = new();
    }

    // =============================================================
    //  Entry point.
    // =============================================================

    /// <summary>
    /// Chạy test. Hook <paramref name="opt"/>.<see cref="Options.Pause"/>/
    /// <see cref="Options.Cancellation"/> để dừng, <see cref="GetSnapshot"/> để nuôi UI.
    /// </summary>
    public static Result Run(Options opt)
    {
        if (opt == null) { throw new ArgumentNullException(nameof(opt)); }

        var r = new Result();
        // 64-bit StoreNonTemporal needs Sse2.X64, so non-temporal mode is off without it.
        r.NonTemporal = opt.UseNonTemporal && Sse2.X64.IsSupported;

        var sysMem = GetSystemMemory();
        long installed = sysMem.Installed;
        long available = sysMem.Available;
        r.InstalledBytes = installed;
        r.AvailableBytes = available;

        var s = new Session
        {
            Opt = opt,
            Tests = opt.Tests is { Length: > 0 } ? opt.Tests : DefaultTests,
            State = "Allocating",
            NonTemporal = r.NonTemporal,
        };
        // BitFadeSeconds <= 0 → bỏ BitFade khỏi bộ test.
        if (opt.BitFadeSeconds <= 0)
        {
            s.Tests = Array.FindAll(s.Tests, t => t != TestId.BitFade);
        }
        // If filtering left no test, RandomSeq runs alone so a cycle still does work.
        if (s.Tests.Length == 0) { s.Tests = new[] { TestId.RandomSeq }; }
        r.TestsPerCycle = s.Tests.Length;
        // Published before allocation so GetSnapshot can show Allocating.
        _current = s;

        try
        {
            int n = opt.Threads > 0 ? opt.Threads : Environment.ProcessorCount;
            // Clamped to 1..256 threads.
            n = Math.Max(1, Math.Min(n, 256));

            long budget = opt.RequestedBytes > 0 ? opt.RequestedBytes : AutoBudget(installed, available);
            if (budget <= 0)
            {
                r.Timeline.Add("Không đủ RAM trống để test an toàn (RAM trống ≤ phần chừa cho Windows)"
                    + " — không chạy.");
                s.State = "Idle";
                return r;
            }

            // Example: 8 GB over 16 threads gives 512 MB each. 100 MB over 16 gives 6 MB, below 16
            // MB, so the next step drops to 6 threads of 16 MB.
            long perWorker = AlignDown(budget / n, LargePage);          // chia đều, align theo large page
            if (perWorker < 16L * 1024 * 1024)
            {
                n = (int)Math.Max(1, budget / (16L * 1024 * 1024));
                perWorker = AlignDown(budget / n, LargePage);
            }
            // Mỗi luồng < 4 MB → dùng 1 luồng.
            if (perWorker < 4L * 1024 * 1024)
            {
                n = 1;
                perWorker = AlignDown(budget, LargePage);
                if (perWorker <= 0) { perWorker = budget; }
            }

            r.Timeline.Add("Ngân sách " + Gb(budget) + " · " + n + " luồng × " + Gb(perWorker) + ".");
            // Large pages are only tried when the lock-memory privilege could be enabled.
            bool wantLarge = opt.TryLargePages && TryEnableLockMemoryPrivilege();
            if (OperatingSystem.IsWindows())
            {
                TryRaiseWorkingSet(perWorker * n);
            }

            var alloc = new Worker[n];
            long grandTotal = 0;
            for (int i = 0; i < n; i++)
            {
                // Cancel is checked before each allocation. Regions already obtained are freed
                // here because s.Workers is not set yet, so Run's finally would miss them.
                if (opt.Cancellation.IsCancellationRequested || s.StopRequested)
                {
                    // Dọn vùng đã cấp phát trước khi thoát sớm.
                    for (int k = 0; k < i; k++) { if (alloc[k] != null) { FreeWorker(alloc[k]); } }
                    r.State = "Cancelled";
                    s.State = "Cancelled";
                    r.Timeline.Add("Đã dừng khi đang cấp phát bộ nhớ.");
                    return r;
                }

                var w = AllocateWorker(i, perWorker, wantLarge);
                if (w == null)
                {
                    // If no region at all can be allocated, the run fails. A later failure keeps
                    // the regions already obtained and continues with fewer threads.
                    if (i == 0) { throw new OutOfMemoryException("Không cấp phát được bộ nhớ test (" + Gb(perWorker) + ")."); }
                    Array.Resize(ref alloc, i);
                    r.Timeline.Add("Chỉ cấp phát được " + i + "/" + n + " vùng — tiếp tục với " + i + " luồng.");
                    break;
                }
                // The running word offset makes every region's indices global, so error offsets
                // and address-based patterns do not repeat across workers.
                w.GlobalWordOffset = grandTotal;
                grandTotal += w.Words;
                alloc[i] = w;
            }

            s.Workers = alloc;
            foreach (var w in s.Workers)
            {
                if (!w.Locked) { s.AnyLocked = false; }
                if (w.Large) { s.AnyLarge = true; }
            }
            r.Workers = s.Workers.Length;
            r.LargePages = s.AnyLarge;
            r.Locked = s.AnyLocked;
            r.Backend = !OperatingSystem.IsWindows()
                ? "Native (kiểm thử ngoài Windows)"
                : s.AnyLarge ? "VirtualAlloc Large Pages 2MB" : "VirtualAlloc 4KB";
            r.TestedBytes = grandTotal * 8;

            long totalSweeps = 0;
            foreach (var t in s.Tests) { totalSweeps += SweepsOf(t); }
            // Example: the 10 default tests add up to 51 sweeps, so testing 8 GB means about 408
            // GB processed per cycle.
            s.BytesPerCycle = totalSweeps * r.TestedBytes;

            r.Timeline.Add("Backend: " + r.Backend
                + (r.Locked ? " · đã khóa trong RAM" : " · KHÔNG khóa được (có thể bị đẩy ra pagefile)")
                + (r.NonTemporal ? " · ghi kiểu non-temporal" : "") + ".");

            // The participant count equals the regions actually allocated, which may be fewer than
            // requested.
            s.Barrier = new Barrier(s.Workers.Length);
            s.State = "Running";
            // Restarted so elapsed time and throughput leave out allocation and page touching.
            s.Clock.Restart();

            Exception? workerEx = null;
            // Khởi động & join các luồng (xem StartAndJoinWorkers). Nếu có luồng bắt ngoại lệ, dừng phần còn lại.
            StartAndJoinWorkers(s.Workers.Length, s.Barrier, () => s.StopRequested = true,
                i =>
            {
                var w = s.Workers[i];
                return new Thread(() =>
                {
                    try { WorkerLoop(s, w); }
                    catch (Exception ex) { workerEx ??= ex; s.StopRequested = true; }
                }, 256 * 1024)
                {
                    IsBackground = true,
                    Name = "RamTurbo-" + i,
                    Priority = ThreadPriority.Normal,
                };
            });

            r.ElapsedSeconds = s.Clock.Elapsed.TotalSeconds;
            r.CompletedCycles = s.Completed;
            r.Errors = Interlocked.Read(ref s.ErrorCount);
            lock (s.ErrLock)
            {
                r.ErrorList = new List<ErrorEntry>(s.Errors);
                r.DroppedErrors = s.Dropped;
            }
            r.AvgThroughputGBs = r.ElapsedSeconds > 0 ? Interlocked.Read(ref s.ProcessedBytes) / r.ElapsedSeconds / 1e9 : 0;

            // Phân tích
            foreach (var e in r.ErrorList)
            {
                ulong x = e.Xor;
                // The per-bit, per-worker and per-test counts come from stored entries only (at
                // most 1000), while Errors counts every mismatch.
                for (int b = 0; b < 64; b++) { if (((x >> b) & 1) != 0) { r.ErrorsByBit[b] = (r.ErrorsByBit.TryGetValue(b, out var c) ? c : 0) + 1; } }
                r.ErrorsByWorker[e.Worker] = (r.ErrorsByWorker.TryGetValue(e.Worker, out var c2) ? c2 : 0) + 1;
                string tn = TestName(e.Test);
                r.ErrorsByTest[tn] = (r.ErrorsByTest.TryGetValue(tn, out var c3) ? c3 : 0) + 1;
            }

            // Order of precedence: a worker exception wins, then any error, then a stop before
            // MinCycles completed. A stop after MinCycles counts as NoErrors.
            if (workerEx != null) { r.State = "Failed"; r.FailureReason = workerEx.Message; s.State = "Failed"; }
            else if (r.Errors > 0) { r.State = "Errors"; s.State = "Finished"; }
            else if (opt.Cancellation.IsCancellationRequested || (s.StopRequested && r.CompletedCycles < Math.Max(1, opt.MinCycles)))
                { r.State = "Cancelled"; s.State = "Cancelled"; }
            else { r.State = "NoErrors"; s.State = "Finished"; }

            r.Timeline.Add("Kết thúc: " + (r.State == "NoErrors" ? "Không lỗi" : r.State == "Errors" ? "Có lỗi" : r.State == "Cancelled" ? "Đã dừng" : r.State == "Failed" ? "Lỗi chạy" : r.State) +
                           " · " + r.CompletedCycles + " chu kỳ · " + r.Errors + " lỗi · " +
                           r.ElapsedSeconds.ToString("0") + " s · TB " + r.AvgThroughputGBs.ToString("0.0") + " GB/s.");
            return r;
        }
        catch (Exception ex)
        {
            r.State = "Failed";
            r.FailureReason = ex.Message;
            s.State = "Failed";
            r.Timeline.Add("Lỗi thực thi: " + ex.Message);
            return r;
        }
        finally
        {
            if (s.Workers != null)
            {
                // Regions are freed only after StartAndJoinWorkers has joined every started
                // thread.
                foreach (var w in s.Workers) { if (w != null) { FreeWorker(w); } }
            }
            // Leaves Workers non-null for anything reading the session after Run.
            s.Workers ??= Array.Empty<Worker>();
        }
    }

    /// <summary>
    /// Khởi động & join các luồng test, giữ Barrier nhất quán:
    /// <list type="bullet">
    /// <item>nếu Start giữa chừng ném, gọi <paramref name="stop"/> và RemoveParticipants cho các luồng chưa chạy
    /// để luồng đã chạy không treo ở Barrier, rồi ném lại ngoại lệ;</item>
    /// <item>Join trong finally: mọi luồng đã start đều được Join.</item>
    /// </list>
    /// </summary>
    internal static void StartAndJoinWorkers(int count, Barrier barrier, Action stop, Func<int, Thread> create)
    {
        var threads = new Thread[count];
        int started = 0;
        try
        {
            for (int i = 0; i < count; i++)
            {
                threads[i] = create(i);
                threads[i].Start();
                // Counts only threads whose Start returned, which is the number the catch and the
                // joins rely on.
                started++;
            }
        }
        catch
        {
            // Dừng các luồng đã start + bỏ participant của các luồng chưa start → không treo Join.
            stop();
            // Threads that never started would never signal, so their participant slots are
            // removed here. The started threads then see the stop flag and leave through their own
            // RemoveParticipant.
            barrier.RemoveParticipants(count - started);
            throw;
        }
        finally
        {
            // Every started thread is joined even when a Start failed, so Run's finally never
            // frees a region a worker is still touching.
            for (int i = 0; i < started; i++) { threads[i].Join(); }
        }
    }

    // =============================================================
    //  Worker loop.
    // =============================================================

    private static void WorkerLoop(Session s, Worker w)
    {
        var o = s.Opt;
        try
        {
            if (o.PinThreads) { PinCurrentThread(w.Index); }

            int cyc = 0;
            while (true)
            {
                cyc++;
                if (w.Index == 0)
                {
                    s.Cycle = cyc;
                    // The other workers are waiting at the test barrier below and add no bytes
                    // yet, so this count marks the exact start of the cycle for CyclePercent.
                    Interlocked.Exchange(ref s.CycleStartProcessed, Interlocked.Read(ref s.ProcessedBytes));
                }
                for (int ti = 0; ti < s.Tests.Length; ti++)
                {
                    // Keeps all workers on the same test, so the shared TestIdx and per-worker
                    // progress describe one test at a time.
                    s.Barrier.SignalAndWait();
                    if (w.Index == 0) { s.TestIdx = ti; }
                    if (ShouldStop(s)) { return; }

                    var t = s.Tests[ti];
                    Interlocked.Exchange(ref w.Done, 0);
                    // Total must equal the words this test ticks, which SweepsOf counts as sweeps
                    // per word; otherwise the bars stop short of or pass 100 %.
                    Interlocked.Exchange(ref w.Total, w.Words * SweepsOf(t));
                    RunTest(s, w, t, cyc);
                    if (ShouldStop(s)) { return; }
                }

                // Hết vòng: thống nhất quyết định dừng.
                s.Barrier.SignalAndWait();
                // Only worker 0 decides. The barrier before guarantees every worker finished the
                // cycle, and the barrier after makes every worker read the same ExitNow before
                // breaking.
                if (w.Index == 0)
                {
                    s.Completed = cyc;
                    bool timeUp = o.TimeBudgetSeconds > 0 && s.Clock.Elapsed.TotalSeconds >= o.TimeBudgetSeconds;
                    bool minOk = cyc >= Math.Max(1, o.MinCycles);
                    bool cycleDone = o.MaxCycles > 0 ? cyc >= o.MaxCycles : false;
                    // Lặp vô hạn nếu TimeBudget = 0, MaxCycles = 0 và MinCycles = 0.
                    bool hardUnlimited = o.TimeBudgetSeconds <= 0 && o.MaxCycles <= 0 && !(o.MinCycles > 0);
                    // Worked cases: with all three limits at 0 it loops until stopped. MaxCycles
                    // 0, TimeBudget 0, MinCycles 1 exits after cycle 1. TimeBudget 60 with
                    // MinCycles 1 exits at the first cycle end past 60 s, so time is only checked
                    // between cycles.
                    s.ExitNow = cycleDone || (!hardUnlimited && minOk && (o.TimeBudgetSeconds > 0 ? timeUp : o.MaxCycles <= 0));
                }
                s.Barrier.SignalAndWait();
                if (s.ExitNow || ShouldStop(s)) { break; }
            }
        }
        finally
        {
            // Leaving the barrier on every exit path, early return or exception included, is what
            // keeps the other workers from blocking forever in SignalAndWait once this thread
            // stops taking part.
            try { s.Barrier.RemoveParticipant(); } catch { }
        }
    }

    private static bool ShouldStop(Session s)
        => s.StopRequested
        || s.Opt.Cancellation.IsCancellationRequested
        || (s.Opt.StopOnFirstError && Interlocked.Read(ref s.ErrorCount) > 0);

    // Tick tiến độ + giám sát điều khiển mỗi 1 MB (131072 word × 8 B).
    private static bool Tick(Session s, Worker w, long wordsDone)
    {
        Interlocked.Add(ref w.Done, wordsDone);
        Interlocked.Add(ref s.ProcessedBytes, wordsDone * 8);
        var pause = s.Opt.Pause;
        if (pause is { IsSet: false })
        {
            // Only worker 0 writes State, so workers do not race on it.
            if (w.Index == 0) { s.State = "Paused"; }
            // Polls every 100 ms, so a stop or cancel still ends a pause.
            while (!pause.IsSet && !ShouldStop(s)) { pause.Wait(100); }
            if (w.Index == 0) { s.State = "Running"; }
        }
        return ShouldStop(s);
    }

    // Ghi lỗi (chỉ chạy khi có lỗi → dùng lock).
    private static void Record(Session s, Worker w, TestId t, string phase, int cycle, long localWord, ulong exp, ulong act)
    {
        // Set even when the list is full, so the UI still flags this worker.
        w.HasError = true;
        Interlocked.Increment(ref s.ErrorCount);
        lock (s.ErrLock)
        {
            // Only the first 1000 entries are kept. Later ones only raise Dropped, while
            // ErrorCount counts all of them.
            if (s.Errors.Count >= MaxStoredErrors) { s.Dropped++; return; }
            s.Errors.Add(new ErrorEntry
            {
                Test = t, Phase = phase, Cycle = cycle, Worker = w.Index,
                ByteOffset = (w.GlobalWordOffset + localWord) * 8L,
                Expected = exp, Actual = act,
            });
        }
    }

    // Đọc thô 1 word. FaultInjector (nếu có) áp lên giá trị đọc TRƯỚC khi so sánh.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe ulong Read(Session s, Worker w, long index)
    {
        ulong raw = w.Base[index];
        var inject = s.Opt.FaultInjector;
        // The injector gets the global word index and the raw value, and its result is what gets
        // compared.
        return inject != null ? inject(w.Index, w.GlobalWordOffset + index, raw) : raw;
    }

    // =============================================================
    //  Test implementations. Raw pointer, tick mỗi 1 MB.
    // =============================================================

    private static void RunTest(Session s, Worker w, TestId t, int cycle)
    {
        // Multiplication binds before XOR, so key = Seed ^ (cycle × 0x9E3779B97F4A7C15). Each
        // cycle gets a new key, while all workers in one cycle share it.
        ulong key = s.Opt.Seed ^ (uint)cycle * 0x9E3779B97F4A7C15UL;
        switch (t)
        {
            case TestId.OwnAddress:
            {
                var p = new AddrPat { Base = w.GlobalWordOffset, Key = key };
                Fill(s, w, p);
                // Each break here means a stop was requested, not that errors were found.
                if (Verify(s, w, t, "địa chỉ", cycle, p)) { break; }
                p.Inv = true;
                Fill(s, w, p);
                Verify(s, w, t, "địa chỉ đảo", cycle, p);
                break;
            }
            case TestId.MovingInvWalk8:
            {
                // Mẫu 1 bit mỗi byte, dịch theo cycle; nhân 0x0101010101010101 để lặp ra đủ 64 bit.
                for (int pidx = 0; pidx < 4; pidx++)
                {
                    // Cycle 1 gives bytes 0x02, 0x04, 0x08, 0x10, for example pat
                    // 0x0202020202020202. The bits used shift by one each cycle.
                    byte b = (byte)(1 << ((pidx + cycle) % 8));
                    ulong pat = 0x0101010101010101UL * b;
                    if (MovingInversion(s, w, t, cycle, pat, "mẫu 0x" + b.ToString("X2"))) { break; }
                }
                break;
            }
            case TestId.MovingInvRandom:
            {
                ulong pat = SplitMix(key ^ 0xA5A5A5A5UL);
                MovingInversion(s, w, t, cycle, pat, "mẫu ngẫu nhiên");
                break;
            }
            case TestId.WalkingBits:
            {
                // Walk khác nhau mỗi vòng (sh = cycle) để 64 bit lane được cover như nhau qua các vòng.
                var p = new WalkPat { Sh = cycle };
                Fill(s, w, p);
                if (Verify(s, w, t, "walking 1", cycle, p)) { break; }
                p.Inv = true;
                Fill(s, w, p);
                Verify(s, w, t, "walking 0", cycle, p);
                break;
            }
            case TestId.RandomSeq:
            {
                if (RandomFill(s, w, key, complement: false)) { break; }
                if (RandomVerify(s, w, t, cycle, key, complement: false, "ngẫu nhiên")) { break; }
                if (RandomFill(s, w, key, complement: true)) { break; }
                RandomVerify(s, w, t, cycle, key, complement: true, "ngẫu nhiên đảo bù");
                break;
            }
            case TestId.BlockMove:
            {
                BlockMove(s, w, t, cycle, key);
                break;
            }
            case TestId.Checker:
            {
                // Bàn cờ 0x55…/0xAA… theo bit 0 của (i ^ i >> 3), sau đó đảo.
                var c0 = new CheckerPat();
                Fill(s, w, c0);
                if (Verify(s, w, t, "bàn cờ", cycle, c0)) { break; }
                c0.Inv = true;
                Fill(s, w, c0);
                Verify(s, w, t, "bàn cờ đảo", cycle, c0);
                break;
            }
            case TestId.RandomAccess:
            {
                RandomAccess(s, w, t, cycle, key);
                break;
            }
            case TestId.Modulo20:
            {
                Modulo20(s, w, t, cycle, key);
                break;
            }
            case TestId.BitFade:
            {
                BitFade(s, w, t, cycle, key);
                break;
            }
        }
    }

    // ---------------- fill & verify ----------------

    private interface IPat { ulong At(long i); }

    // Giá trị cố định
    private struct ConstPat : IPat { public ulong V; [MethodImpl(MethodImplOptions.AggressiveInlining)] public ulong At(long _) => V; }

    // Mẫu địa chỉ (mỗi word = (base+i)*8 XOR key, có thể đảo)
    private struct AddrPat : IPat
    {
        public long Base; public ulong Key; public bool Inv;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ulong At(long i) { ulong v = (ulong)((Base + i) * 8) ^ Key; return Inv ? ~v : v; }
    }

    // Walking-bit ring
    private struct WalkPat : IPat
    {
        public int Sh; public bool Inv;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ulong At(long i) { ulong v = 1UL << ((int)(i + Sh) & 63); return Inv ? ~v : v; }
    }

    // Bàn cờ: 0x5555… hoặc 0xAAAA… theo bit 0 của (i ^ i >> 3), có thể đảo.
    private struct CheckerPat : IPat
    {
        public bool Inv;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ulong At(long i)
        {
            // Worked values: words 0..7 give 55,AA,55,AA,55,AA,55,AA and words 8..15 give AA,55,….
            // The phase alternates within each 8-word run and flips from one run to the next.
            ulong r = (((i >> 3) ^ i) & 1) == 0 ? 0x5555555555555555UL : 0xAAAAAAAAAAAAAAAAUL;
            return Inv ? ~r : r;
        }
    }

    // Modulo-20: P1 tại offset, P2 ở các vị trí còn lại
    private struct Mod20Pat : IPat
    {
        public int Off; public ulong P1, P2;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ulong At(long i) => i % 20 == Off ? P1 : P2;
    }

    // Mẫu riêng theo địa chỉ (random access check).
    private struct HashPat : IPat
    {
        public long Base; public ulong Seed; public bool Inv;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ulong At(long i) { ulong v = SplitMix(Seed ^ (ulong)(Base + i)); return Inv ? ~v : v; }
    }

    // Block-move pattern (nửa đầu / nửa sau theo First/Second; còn lại = 0).
    private struct MovePat : IPat
    {
        public ulong Key; public long Half; public bool First, Second;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static ulong F(ulong key, long i) => RotL(key, (int)(i & 63)) ^ (ulong)i;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ulong At(long i)
        {
            // Both halves use F with the in-half index, so after a copy word i and word half+i are
            // equal. Example with half 1024: words 5 and 1029 both hold F(Key, 5).
            if (i < Half) { return First ? F(Key, i) : 0UL; }
            if (i >= 2 * Half) { return 0UL; }
            return Second ? F(Key, i - Half) : 0UL;
        }
    }

    private static unsafe void Fill<T>(Session s, Worker w, T pat) where T : struct, IPat
    {
        var b = w.Base;
        bool nt = s.NonTemporal;
        for (long i = 0; i < w.Words; i += BlockWords)
        {
            long end = Math.Min(w.Words, i + BlockWords);
            if (nt)
            {
                for (long k = i; k < end; k++) { Sse2.X64.StoreNonTemporal((long*)&b[k], (long)pat.At(k)); }
            }
            else
            {
                for (long k = i; k < end; k++) { b[k] = pat.At(k); }
            }
            if (Tick(s, w, end - i)) { break; }
        }
        // Non-temporal stores are weakly ordered, and the fence orders them before the Verify
        // reads that follow. It also runs after an early break.
        if (nt) { Sse.StoreFence(); }
    }

    private static unsafe bool Verify<T>(Session s, Worker w, TestId t, string phase, int cycle, T pat) where T : struct, IPat
    {
        var b = w.Base;
        // Tách nhánh có/không FaultInjector để hot loop không phải kiểm tra mỗi word.
        bool inject = s.Opt.FaultInjector != null;
        for (long i = 0; i < w.Words; i += BlockWords)
        {
            long end = Math.Min(w.Words, i + BlockWords);
            if (!inject)
            {
                for (long k = i; k < end; k++)
                {
                    ulong exp = pat.At(k);
                    ulong act = b[k];
                    if (act != exp) { Record(s, w, t, phase, cycle, k, exp, act); }
                }
            }
            else
            {
                for (long k = i; k < end; k++)
                {
                    ulong exp = pat.At(k);
                    ulong act = Read(s, w, k);
                    if (act != exp) { Record(s, w, t, phase, cycle, k, exp, act); }
                }
            }
            if (Tick(s, w, end - i)) { return true; }
        }
        // Returns true only when the run should stop, never for a mismatch, so callers go on to
        // the next phase after errors.
        return false;
    }

    // Moving inversion: ghi P; ⇑ đọc P, ghi ¬P; ⇓ đọc ¬P, ghi P.
    private static unsafe bool MovingInversion(Session s, Worker w, TestId t, int cycle, ulong pat, string phase)
    {
        var b = w.Base;
        long N = w.Words;
        ulong inv = ~pat;

        // Vector loads read memory directly and would bypass FaultInjector, so any injector forces
        // the scalar path. The 32-byte check is required by the aligned AVX loads and stores.
        bool avx2 = Avx2.IsSupported && (((ulong)b) & 31) == 0 && s.Opt.FaultInjector == null;
        if (avx2 && s.NonTemporal)
        {
            var vp = Vector256.Create(pat);
            for (long i = 0; i < N; i += BlockWords)
            {
                long end = Math.Min(N, i + BlockWords);
                long k = i;
                for (; k + 4 <= end; k += 4) { Avx.StoreAlignedNonTemporal(&b[k], vp); }
                for (; k < end; k++) { b[k] = pat; }
                if (Tick(s, w, end - i)) { return true; }
            }
            // Non-temporal stores are weakly ordered, and the fence orders them before the reads
            // of the ⇑ pass.
            Sse.StoreFence();
        }
        else
        {
            Fill(s, w, new ConstPat { V = pat });
        }

        // ⇑ Đọc từng block 4 word, so với pat, ghi ¬pat ngay tại chỗ.
        if (avx2)
        {
            var vp = Vector256.Create(pat);
            var vinv = Vector256.Create(inv);
            for (long i = 0; i < N; i += BlockWords)
            {
                long end = Math.Min(N, i + BlockWords);
                long j = i;
                for (; j + 4 <= end; j += 4)
                {
                    var v = Avx.LoadAlignedVector256(&b[j]);
                    // The whole-vector compare is the fast path. The per-word checks below run
                    // only on a mismatch, so each bad word is recorded on its own.
                    if (!v.Equals(vp))
                    {
                        // Chẻ ra 4 từ để ghi lỗi chi tiết (chỉ chạy khi có lỗi).
                        for (int z = 0; z < 4; z++)
                        {
                            if (b[j + z] != pat) { Record(s, w, t, phase + " ⇑", cycle, j + z, pat, b[j + z]); }
                        }
                    }
                    // Writes ¬pat right after checking pat, so the ⇓ pass expects every word to
                    // hold ¬pat.
                    Avx.StoreAligned(&b[j], vinv);
                }
                for (; j < end; j++)
                {
                    ulong exp = b[j];
                    if (exp != pat) { Record(s, w, t, phase + " ⇑", cycle, j, pat, exp); }
                    b[j] = inv;
                }
                if (Tick(s, w, end - i)) { return true; }
            }
            // ⇓ Đọc → so với ¬pat → ghi pat.
            for (long ee = N; ee > 0; ee -= BlockWords)
            {
                long end = Math.Max(0L, ee - BlockWords);
                long j = ee;
                // Peels single words off the top until j is a multiple of 4, so the 4-word loads
                // below land on 32-byte boundaries. Because BlockWords is a multiple of 4, this
                // only happens when N is not.
                while (j > end && (j & 3) != 0)
                {
                    j--;
                    ulong exp = b[j];
                    if (exp != inv) { Record(s, w, t, phase + " ⇓", cycle, j, inv, exp); }
                    b[j] = pat;
                }
                while (j - 4 >= end)
                {
                    var v = Avx.LoadAlignedVector256(&b[j - 4]);
                    if (!v.Equals(vinv))
                    {
                        for (int z = 0; z < 4; z++)
                        {
                            if (b[j - 4 + z] != inv) { Record(s, w, t, phase + " ⇓", cycle, j - 4 + z, inv, b[j - 4 + z]); }
                        }
                    }
                    Avx.StoreAligned(&b[j - 4], vp);
                    j -= 4;
                }
                while (j > end)
                {
                    j--;
                    ulong exp = b[j];
                    if (exp != inv) { Record(s, w, t, phase + " ⇓", cycle, j, inv, exp); }
                    b[j] = pat;
                }
                if (Tick(s, w, ee - end)) { return true; }
            }
        }
        else
        {
            // Đường vô hướng (có FaultInjector hoặc không có AVX2).
            for (long i = 0; i < N; i += BlockWords)
            {
                long end = Math.Min(N, i + BlockWords);
                for (long k = i; k < end; k++)
                {
                    ulong cur = Read(s, w, k);                       // có thể bị corrupt giả lập
                    if (cur != pat) { Record(s, w, t, phase + " ⇑", cycle, k, pat, cur); }
                    b[k] = inv;
                }
                if (Tick(s, w, end - i)) { return true; }
            }
            for (long ee = N; ee > 0; ee -= BlockWords)
            {
                long end = Math.Max(0L, ee - BlockWords);
                for (long k = ee - 1; k >= end; k--)
                {
                    ulong cur = Read(s, w, k);
                    if (cur != inv) { Record(s, w, t, phase + " ⇓", cycle, k, inv, cur); }
                    b[k] = pat;
                }
                if (Tick(s, w, ee - end)) { return true; }
            }
        }
        return false;
    }

    // Chuỗi ngẫu nhiên xorshift64* (state 64-bit).
    private static unsafe bool RandomFill(Session s, Worker w, ulong seed, bool complement)
    {
        var b = w.Base;
        bool nt = s.NonTemporal;
        for (long blockStart = 0; blockStart < w.Words; blockStart += BlockWords)
        {
            long blockEnd = Math.Min(w.Words, blockStart + BlockWords);
            for (long blk = blockStart; blk < blockEnd; blk += RandBlockWords)
            {
                // Mỗi block 512 word mang state hashed từ seed ⊕ số thứ tự block.
                ulong a = SplitMix(seed ^ (ulong)((w.GlobalWordOffset + blk) / RandBlockWords));
                long stop = Math.Min(blockEnd, blk + RandBlockWords);
                for (long i = blk; i < stop; i++)
                {
                    // xorshift64* step. RandomVerify must repeat these exact shifts and
                    // multiplier, or every word will mismatch.
                    a ^= a >> 12; a ^= a << 25; a ^= a >> 27;
                    ulong v = a * 0x2545F4914F6CDD1DUL;
                    if (complement) { v = ~v; }
                    if (nt) { Sse2.X64.StoreNonTemporal((long*)&b[i], (long)v); }
                    else { b[i] = v; }
                }
            }
            if (Tick(s, w, blockEnd - blockStart))
            {
                // Fences before the early return too, so no store is left unordered when the
                // caller stops.
                if (nt) { Sse.StoreFence(); }
                return true;
            }
        }
        if (nt) { Sse.StoreFence(); }
        return false;
    }

    private static bool RandomVerify(Session s, Worker w, TestId t, int cycle, ulong seed, bool complement, string phase)
    {
        for (long blockStart = 0; blockStart < w.Words; blockStart += BlockWords)
        {
            long blockEnd = Math.Min(w.Words, blockStart + BlockWords);
            for (long blk = blockStart; blk < blockEnd; blk += RandBlockWords)
            {
                ulong a = SplitMix(seed ^ (ulong)((w.GlobalWordOffset + blk) / RandBlockWords));
                long stop = Math.Min(blockEnd, blk + RandBlockWords);
                for (long i = blk; i < stop; i++)
                {
                    a ^= a >> 12; a ^= a << 25; a ^= a >> 27;
                    ulong v = a * 0x2545F4914F6CDD1DUL;
                    if (complement) { v = ~v; }
                    // Must mirror RandomFill step for step.
                    ulong exp = v;
                    ulong act = Read(s, w, i);
                    if (act != exp) { Record(s, w, t, phase, cycle, i, exp, act); }
                }
            }
            if (Tick(s, w, blockEnd - blockStart)) { return true; }
        }
        return false;
    }

    // Di chuyển khối 4 MB: ghi nửa đầu theo key, copy sang nửa sau, verify;
    // rồi ghi nửa sau, copy ngược về nửa đầu, verify.
    private static unsafe void BlockMove(Session s, Worker w, TestId t, int cycle, ulong key)
    {
        var b = w.Base;
        // Rounding half down to a multiple of 4 words keeps b[half] 32-byte aligned for the AVX
        // copy. Example: 1003 words gives 501, rounded to 500. Words from 2·half upward stay 0 in
        // MovePat.
        long half = AlignDown(w.Words / 2, 4);
        // A half under 1024 words is too small to split, so a random fill and verify runs instead.
        if (half < 1024) { RandomFill(s, w, key, false); RandomVerify(s, w, t, cycle, key, false, "khối nhỏ"); return; }
        ulong pat = 0x0123456789ABCDEFUL ^ key;
        Fill(s, w, new MovePat { Key = pat, Half = half, First = true });

        // This copy path also requires NonTemporal, because it writes with non-temporal stores.
        bool avx2 = Avx2.IsSupported && (((ulong)b) & 31) == 0 && s.NonTemporal;
        // Each chunk is 512 K words = 4 MB, with one tick per chunk.
        for (long i = 0; i < half; i += 512L * 1024)   // 4 MB block
        {
            long cnt = Math.Min(512L * 1024, half - i);
            if (avx2)
            {
                long k = 0;
                for (; k + 4 <= cnt; k += 4) { Avx.StoreAlignedNonTemporal(&b[half + i + k], Avx.LoadAlignedVector256(&b[i + k])); }
                for (; k < cnt; k++) { b[half + i + k] = b[i + k]; }
            }
            else { Buffer.MemoryCopy(&b[i], &b[half + i], cnt * 8, cnt * 8); }
            if (Tick(s, w, cnt))
            { if (avx2) { Sse.StoreFence(); } return; }
        }
        // Orders the non-temporal copy before the Verify reads.
        if (avx2) { Sse.StoreFence(); }
        // Fill wrote only the first half and zeroed the rest. Any word the copy missed still reads
        // 0 here and fails against the second-half pattern.
        if (Verify(s, w, t, "copy ⇒ nửa sau", cycle, new MovePat { Key = pat, Half = half, First = true, Second = true })) { return; }

        // Lượt ngược: ghi nửa sau bằng pattern, copy về nửa đầu.
        Fill(s, w, new MovePat { Key = pat, Half = half, Second = true });
        for (long i = 0; i < half; i += 512L * 1024)
        {
            long cnt = Math.Min(512L * 1024, half - i);
            Buffer.MemoryCopy(&b[half + i], &b[i], cnt * 8, cnt * 8);
            if (Tick(s, w, cnt)) { return; }
        }
        Verify(s, w, t, "copy ⇐ nửa đầu", cycle, new MovePat { Key = pat, Half = half, First = true, Second = true });
    }

    // Truy cập ngẫu nhiên: ghi theo hoán vị block (a·j + c mod NB), đọc kiểm theo hoán vị lệch NB/2 và ghi đảo,
    // cuối cùng xác nhận mẫu đảo.
    private static unsafe void RandomAccess(Session s, Worker w, TestId t, int cycle, ulong seed)
    {
        var b = w.Base;
        long NB = w.Words / RandBlockWords;
        // With fewer than 4 random blocks (under 2048 words), it falls back to a sequential random
        // fill and verify.
        if (NB < 4) { RandomFill(s, w, seed, false); RandomVerify(s, w, t, cycle, seed, false, "ngẫu nhiên"); return; }
        // The |1 makes the starting candidate odd, and FindCoprime searches upward from it.
        long a = FindCoprime(NB, (long)(SplitMix(seed) % (ulong)NB) | 1L);
        long c = (long)(SplitMix(seed ^ 7UL) % (ulong)NB);
        var pat = new HashPat { Base = w.GlobalWordOffset, Seed = seed };
        long processed = 0;

        // Fill pass addresses
        for (long j = 0; j < NB; j++)
        {
            // UInt128 keeps a·j + c from overflowing for large NB. Because a is coprime with NB, j
            // → (a·j + c) mod NB visits every block exactly once.
            long ind = (long)((((System.UInt128)(ulong)a * (ulong)j + (ulong)c) % (ulong)NB)) * RandBlockWords;
            for (long k = ind; k < ind + RandBlockWords; k++) { b[k] = pat.At(k); }
            processed += RandBlockWords;
            // Ticks are batched to at least BlockWords words.
            if (processed >= BlockWords) { if (Tick(s, w, processed)) { return; } processed = 0; }
        }
        // Words past the last whole 512-word block are outside the permutation and are written in
        // order.
        for (long i = NB * RandBlockWords; i < w.Words; i++) { b[i] = pat.At(i); }
        if (Tick(s, w, processed + (w.Words - NB * RandBlockWords))) { return; }

        // Đọc kiểm theo hoán vị khác, ghi đảo.
        processed = 0;
        for (long j = NB - 1; j >= 0; j--)
        {
            // Adding NB/2 shifts the same permutation, so it still covers every block once but in
            // a different order. Example with NB 8, a 3, c 1: the fill order is 1,4,7,2,5,0,3,6,
            // and here j 7 gives (21+1+4) % 8 = 2.
            long inv = (long)((((System.UInt128)(ulong)a * (ulong)j + (ulong)c + (ulong)(NB / 2)) % (ulong)NB)) * RandBlockWords;
            for (long k = inv; k < inv + RandBlockWords; k++)
            {
                ulong exp = pat.At(k);
                ulong act = Read(s, w, k);
                if (act != exp) { Record(s, w, t, "đọc ngẫu nhiên", cycle, k, exp, act); }
                // The complement is written in place right after the read, so the final pass
                // checks the inverted hash.
                b[k] = ~exp;
            }
            processed += RandBlockWords;
            if (processed >= BlockWords) { if (Tick(s, w, processed)) { return; } processed = 0; }
        }
        for (long i = NB * RandBlockWords; i < w.Words; i++) { b[i] = ~pat.At(i); }
        if (Tick(s, w, processed)) { return; }
        pat.Inv = true;   // xác nhận mẫu đảo
        Verify(s, w, t, "xác nhận đảo", cycle, pat);
    }

    // Modulo-20: 4 offset theo (c*5+cycle)%20.
    private static void Modulo20(Session s, Worker w, TestId t, int cycle, ulong seed)
    {
        ulong p1 = SplitMix(seed ^ 0x20UL);
        ulong p2 = ~p1;
        for (int c = 0; c < 4; c++)
        {
            // Cycle 1 gives offsets 1, 6, 11, 16, and the set shifts by one every cycle.
            int off = (c * 5 + cycle) % 20;
            var pat = new Mod20Pat { Off = off, P1 = p1, P2 = p2 };
            Fill(s, w, pat);
            if (Verify(s, w, t, "offset " + off, cycle, pat)) { break; }
        }
    }

    // BitFade: fill 0x00..., chờ N giây, verify; sau đó lặp với 0xFF....
    private static void BitFade(Session s, Worker w, TestId t, int cycle, ulong seed)
    {
        // Run drops BitFade when BitFadeSeconds ≤ 0, and the max keeps the hold at 1 s or more.
        int sec = Math.Max(1, s.Opt.BitFadeSeconds);
        for (int phase = 0; phase < 2; phase++)
        {
            // Phase 0 holds all zeros and phase 1 all ones (−1 as ulong).
            ulong pat = (ulong)(phase == 0 ? 0L : -1L);
            Fill(s, w, new ConstPat { V = pat });
            var sw = Stopwatch.StartNew();
            // Pausing does not halt this timer. When the hold ends while paused, Verify's Tick
            // waits instead.
            while (sw.Elapsed.TotalSeconds < sec)
            {
                if (ShouldStop(s)) { return; }
                Thread.Sleep(100);
                if (s.Opt.Pause is { IsSet: false } p) { p.Wait(100); }
            }
            if (Verify(s, w, t, (phase == 0 ? "giữ 0x00 " : "giữ 0xFF ") + sec + "s", cycle,
                       new ConstPat { V = pat })) { return; }
        }
    }

    // =============================================================
    //  Helpers bit-ops (SplitMix64).
    // =============================================================

    private static ulong SplitMix(ulong z)
    {
        // SplitMix64 mixer. The same input always gives the same output, which every verify pass
        // relies on to rebuild expected values.
        z += 0x9E3779B97F4A7C15UL;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        return z ^ (z >> 31);
    }

    /// <summary>
    /// Subtraction binds before &amp;, so the right shift is (64 − r) &amp; 63. For r 0 that shift
    /// is 0 and the result is x itself.
    /// </summary>
    private static ulong RotL(ulong x, int r) => (x << r) | (x >> (64 - r & 63));

    private static long AlignDown(long v, long a) => (v / a) * a;

    private static int PopCount(ulong x) => BitOperations.PopCount(x);

    private static long Gcd(long a, long b)
    {
        while (b != 0) { var t = a % b; a = b; b = t; }
        return Math.Abs(a);
    }

    private static long FindCoprime(long n, long start)
    {
        // For n ≤ 1, only 1 is usable.
        if (n <= 1) { return 1; }
        // Max with 1 avoids starting at 0, which shares every factor with n.
        long a = Math.Max(1, start % n);
        // Tries at most 1000 candidates stepping by 2, then falls back to 1, which is coprime with
        // every n, so the permutation stays a bijection.
        for (int i = 0; i < MaxStoredErrors; i++) { if (a > 0 && Gcd(a, n) == 1) { return a; } a = (a + 2) % n; }
        return 1;
    }

    private static string Gb(long b) => (b / (1024.0 * 1024 * 1024)).ToString("0.00") + " GB";

    // =============================================================
    //  Memory allocation & sanity helpers.
    // =============================================================

    /// <summary>
    /// Tính quỹ RAM an toàn tự động:
    ///   - giữ lại cho Windows: ~3 % RAM trống, ít nhất 512 MB;
    ///   - chỉ dùng RAM đang trống.
    /// Trả 0 nếu phần còn lại dưới 64 MB.
    /// </summary>
    public static long AutoBudget(long installed, long available)
    {
        // Chừa lại: 3 % RAM đang trống (min 512 MB).
        long reserve = Math.Max(512L * 1024 * 1024, (long)(available * 0.03));
        // An toàn: chỉ dùng RAM thật đang trống.
        long candidate = available - reserve;
        // Example: with 16 GB free, 3 % is about 491 MB, so the 512 MB floor applies and about
        // 15.5 GB is tested. With less than 576 MB free, it returns 0.
        if (candidate >= 64L * 1024 * 1024) { return candidate; }
        return 0;
    }

    private static unsafe Worker? AllocateWorker(int index, long bytes, bool tryLarge)
    {
        var w = new Worker { Index = index };

        if (OperatingSystem.IsWindows())
        {
            // 1) Ưu tiên large page VirtualAlloc (large pages không bị đẩy ra pagefile).
            IntPtr mem = IntPtr.Zero;
            if (tryLarge)
            {
                long large = GetLargePageMinimum();
                if (large > 0)
                {
                    // Rounds up to the large-page size, e.g. 101 MB with 2 MB pages becomes 102
                    // MB. The extra is allocated but not tested.
                    long rounded = (((bytes + large - 1) / large) * large);
                    mem = VirtualAlloc(IntPtr.Zero, (UIntPtr)rounded, MEM_COMMIT | MEM_RESERVE | MEM_LARGE_PAGES, PAGE_READWRITE);
                    if (mem != IntPtr.Zero)
                    {
                        w.Large = true;
                        // Large pages are not paged out, so they count as locked without
                        // VirtualLock.
                        w.Locked = true;           // large pages không bị đẩy
                        w.AllocBytes = rounded;
                    }
                }
            }

            // 2) Fallback 4 KB pages + VirtualLock.
            if (mem == IntPtr.Zero)
            {
                mem = VirtualAlloc(IntPtr.Zero, (UIntPtr)bytes, MEM_COMMIT | MEM_RESERVE, PAGE_READWRITE);
                if (mem == IntPtr.Zero) { return null; }
                w.AllocBytes = bytes;
                // Locking can fail, for example beyond the working-set minimum. The test still
                // runs, but Result reports the region as not locked.
                try { w.Locked = VirtualLock(mem, (UIntPtr)bytes); } catch { w.Locked = false; }
            }

            w.Alloc = mem;
            w.Base = (ulong*)mem;
            // Words follow the requested size, not the rounded one.
            w.Words = bytes / 8;

            // Chạm mỗi trang để tránh page-fault lười trong hot loop.
            for (long p = 0; p < bytes; p += 4096) { ((byte*)mem)[p] = 0; }
            return w;
        }

        // Ngoài Windows: NativeMemory.AlignedAlloc, không khóa được trong RAM.
        try
        {
            // 2 MB alignment also satisfies the 32-byte alignment the AVX paths check for.
            void* p = NativeMemory.AlignedAlloc((UIntPtr)bytes, (UIntPtr)(2 * 1024 * 1024));
            if (p == null) { return null; }
            w.Base = (ulong*)p;
            w.Words = bytes / 8;
            w.Managed = false;
            w.AllocBytes = bytes;
            w.Alloc = (IntPtr)p;
            w.Locked = false;
            return w;
        }
        catch (OutOfMemoryException) { return null; }
    }

    private static unsafe void FreeWorker(Worker w)
    {
        try
        {
            if (w.Alloc == IntPtr.Zero) { return; }
            if (OperatingSystem.IsWindows())
            {
                // Large pages were never VirtualLock'ed, so only the 4 KB path gets unlocked.
                if (w.Locked && !w.Large)
                {
                    try { VirtualUnlock(w.Alloc, (UIntPtr)w.AllocBytes); } catch { }
                }
                // MEM_RELEASE requires size 0 and the base VirtualAlloc returned, and it releases
                // the whole region.
                VirtualFree(w.Alloc, UIntPtr.Zero, MEM_RELEASE);
            }
            else
            {
                NativeMemory.AlignedFree((void*)w.Alloc);
            }
        }
        catch { /* không quăng finally */ }
        finally
        {
            // Clearing Alloc makes a second call return at the top.
            w.Alloc = IntPtr.Zero;
            w.Base = null;
        }
    }

    private static void PinCurrentThread(int index)
    {
        if (!OperatingSystem.IsWindows()) { return; }
        try
        {
            int cpu = Environment.ProcessorCount;
            // One affinity mask covers at most 64 logical processors, so pinning is skipped on
            // larger machines.
            if (cpu > 64) { return; }
            // Ghim tới lõi logic thứ index (wrap nếu hơn số lõi).
            Thread.BeginThreadAffinity();
            // Example: index 10 on 8 processors pins to processor 2.
            SetThreadAffinityMask(GetCurrentThread(), (nuint)(1L << (index % cpu)));
        }
        catch
        {
        }
    }

    private static void TryRaiseWorkingSet(long total)
    {
        try
        {
            var proc = GetCurrentProcess();
            long min = total + 160L * 1024 * 1024;
            long max = total + 640L * 1024 * 1024;
            // VirtualLock can only lock up to the process minimum working set, so the minimum is
            // raised to the test size plus 160 MB. The flags keep both limits soft.
            SetProcessWorkingSetSizeEx(proc, (nuint)min, (nuint)max,
                QUOTA_LIMITS_HARDWS_MIN_DISABLE | QUOTA_LIMITS_HARDWS_MAX_DISABLE);
        }
        catch { }
    }

    private static bool TryEnableLockMemoryPrivilege()
    {
        if (!OperatingSystem.IsWindows()) { return false; }
        IntPtr token = IntPtr.Zero;
        try
        {
            if (!OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out token))
            {
                return false;
            }
            if (!LookupPrivilegeValue(null, "SeLockMemoryPrivilege", out long luid))
            {
                return false;
            }
            var tp = new TOKEN_PRIVILEGES { PrivilegeCount = 1, Luid = luid, Attributes = SE_PRIVILEGE_ENABLED };
            if (!AdjustTokenPrivileges(token, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero)) { return false; }
            // AdjustTokenPrivileges returns true even when the privilege was not granted. A zero
            // last error is the only sign it was actually enabled.
            return Marshal.GetLastWin32Error() == 0;
        }
        catch { return false; }
        finally { if (token != IntPtr.Zero) { CloseHandle(token); } }
    }

    private static long GetLargePageMinimum()
    {
        try { return (long)GetLargePageMinimumNative(); } catch { return 0; }
    }

    public static (long Installed, long Available) GetSystemMemory()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                var mem = new MEMORYSTATUSEX();
                if (GlobalMemoryStatusEx(mem))
                {
                    return ((long)mem.ullTotalPhys, (long)mem.ullAvailPhys);
                }
            }
            else if (File.Exists("/proc/meminfo"))
            {
                long total = 0, avail = 0;
                foreach (var line in File.ReadAllLines("/proc/meminfo"))
                {
                    // Lines look like "MemTotal:   16318480 kB". Values are in kB, hence the ×1024
                    // below.
                    var parts = line.Split(new[] { ' ', ':' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 2 && long.TryParse(parts[1], out long kb))
                    {
                        if (parts[0] == "MemTotal") { total = kb * 1024; }
                        if (parts[0] == "MemAvailable") { avail = kb * 1024; }
                    }
                }
                return (total, avail);
            }
        }
        catch { }
        // (0, 0) makes AutoBudget return 0, so Run stops before allocating unless RequestedBytes
        // is set.
        return (0, 0);
    }

    // =============================================================
    //  Worker & Session & Interop.
    // =============================================================

    private sealed class Worker
    {
        public int Index;
        public unsafe ulong* Base;
        public long Words;
        public long GlobalWordOffset;
        public long Done, Total;
        public bool HasError;

        public IntPtr Alloc;
        public long AllocBytes;
        public bool Large, Locked, Managed;
    }

    private sealed class Session
    {
        public Options Opt = null!;
        public Worker[] Workers = null!;
        public TestId[] Tests = null!;
        public long ProcessedBytes, ErrorCount, Dropped;
        /// <summary>
        /// Written by worker 0 and read by the UI thread without locks, hence volatile.
        /// </summary>
        public volatile int Cycle, TestIdx;
        public volatile bool StopRequested;
        public volatile int Completed;
        public volatile bool ExitNow;
        public Barrier Barrier = null!;
        public readonly object ErrLock = new();
        public List<ErrorEntry> Errors = new();
        public Stopwatch Clock = Stopwatch.StartNew();
        public long BytesPerCycle;
        public long CycleStartProcessed;
        public long LastSampleBytes;
        public double LastSampleTime;
        public double RecentGBs;
        public volatile string State = "Running";
        /// <summary>
        /// AnyLocked starts true, and Run clears it when any region could not be locked.
        /// </summary>
        public bool AnyLarge, AnyLocked = true;   // false nếu có vùng nào không khóa được
        public bool NonTemporal;
    }

    // ---- P/Invoke ----------------------------------------------------------
    private const uint MEM_COMMIT = 0x1000;
    private const uint MEM_RESERVE = 0x2000;
    private const uint MEM_RELEASE = 0x8000;
    private const uint MEM_LARGE_PAGES = 0x20000000;
    private const uint PAGE_READWRITE = 0x04;
    private const uint QUOTA_LIMITS_HARDWS_MIN_DISABLE = 0x00000002U;
    private const uint QUOTA_LIMITS_HARDWS_MAX_DISABLE = 0x00000008U;
    private const uint TOKEN_ADJUST_PRIVILEGES = 0x20;
    private const uint TOKEN_QUERY = 0x08;
    private const uint SE_PRIVILEGE_ENABLED = 0x2;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr VirtualAlloc(IntPtr a, UIntPtr size, uint type, uint protect);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool VirtualFree(IntPtr a, UIntPtr size, uint type);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool VirtualLock(IntPtr a, UIntPtr size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool VirtualUnlock(IntPtr a, UIntPtr size);

    [DllImport("kernel32.dll", EntryPoint = "GetLargePageMinimum")]
    private static extern UIntPtr GetLargePageMinimumNative();

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentThread();

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("kernel32.dll")]
    private static extern UIntPtr SetThreadAffinityMask(IntPtr h, UIntPtr mask);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetProcessWorkingSetSizeEx(IntPtr h, UIntPtr min, UIntPtr max, uint flags);

    [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx([In, Out] MEMORYSTATUSEX b);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr h);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr p, uint access, out IntPtr tok);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LookupPrivilegeValue(string? sys, string name, out long luid);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(
        IntPtr tok, bool disableAll, ref TOKEN_PRIVILEGES n, uint len, IntPtr prev, IntPtr retLen);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private sealed class MEMORYSTATUSEX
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

        public MEMORYSTATUSEX()
        {
            // The API rejects the call unless dwLength holds the struct size.
            dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
        }
    }

    /// <summary>
    /// Pack 4 puts the 8-byte Luid at offset 4, matching the native layout where LUID is two 32-bit
    /// halves. Default packing would insert padding.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct TOKEN_PRIVILEGES
    {
        public uint PrivilegeCount;
        public long Luid;
        public uint Attributes;
    }
}
