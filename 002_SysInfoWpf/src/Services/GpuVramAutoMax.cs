namespace SysInfoWpf.Services;

using System;
using System.Collections.Generic;
using System.Threading;

/// <summary>
/// Stress VRAM: chiếm VRAM trống theo từng block tới khi driver từ chối hoặc hết ngân sách, rồi ghi / đọc-so / đảo bit theo vòng và chấm kết quả.
/// </summary>
public static class GpuVramAutoMax
{
    /// <summary>Block chính: 64 MB.</summary>
    public const long BlockBytes = 64L * 1024 * 1024;
    /// <summary>Block lớn nhất cho phép: 2 GB.</summary>
    public const long MaxBlockBytes = 2147483648L;
    /// <summary>Số block tối đa — chặn vòng lặp vô hạn nếu driver báo thành công sai.</summary>
    public const int MaxBlocks = 4096;
    /// <summary>Mức chiếm tối đa cần đạt so với VRAM trống.</summary>
    public const double CoverageThreshold = 0.95;
    /// <summary>
    /// Binary units: GiB is 2^30 bytes and MiB is 2^20 bytes.
    /// </summary>
    public const long GiB = 1024L * 1024 * 1024;
    public const long MiB = 1024L * 1024;

    public static readonly TimeSpan DefaultDuration = TimeSpan.FromMinutes(10);

    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    // ---------------------------------------------------------------- policy

    /// <summary>Chừa VRAM cho driver và ứng dụng khác: 3 % VRAM trống, trong khoảng 128–256 MB.</summary>
    public static long ReserveBytes(long freeBytes)
    {
        // Zero or negative free memory means there is nothing to reserve.
        if (freeBytes <= 0) return 0;
        long r = freeBytes * 3 / 100;
        // Examples: 2 GiB free gives 3 % of about 61 MiB, raised to 128 MiB; 8 GiB gives about 246
        // MiB, kept; 16 GiB gives about 492 MiB, capped at 256 MiB.
        return Math.Max(128L * MiB, Math.Min(256L * MiB, r));
    }

    /// <summary>
    /// Cần phủ bao nhiêu phần VRAM trống để PASS: VRAM trống trừ phần chừa và một block.
    /// Không bao giờ thấp hơn 85 %, không bao giờ cao hơn 95 %.
    /// </summary>
    public static double RequiredCoverage(long freeBytes)
    {
        // Unknown free memory gets the strictest target.
        if (freeBytes <= 0) return CoverageThreshold;
        // Examples: 8 GiB free gives (8192 − 245.76 − 64) / 8192 ≈ 0.962, capped to 0.95; 2 GiB
        // gives (2048 − 128 − 64) / 2048 ≈ 0.906; 1 GiB gives 0.8125, raised to 0.85.
        double need = (freeBytes - ReserveBytes(freeBytes) - BlockBytes) / (double)freeBytes;
        return Math.Max(0.85, Math.Min(CoverageThreshold, need));
    }

    // ---------------------------------------------------------------- allocation loop

    public enum AllocStop { None, Refused, Budget, MaxBlocks, Cancelled }

    /// <summary>Một block VRAM đã cấp phát; caller dispose để trả lại.</summary>
    public interface IVramBlock : IDisposable { long LengthBytes { get; } }

    /// <summary>Kết quả cấp phát.</summary>
    public sealed class AllocResult
    {
        public readonly List<IVramBlock> Blocks = new();
        public long Bytes;
        public AllocStop Stop;
        public int BackedOff; // số block đã trả lại khi dừng
    }

    /// <summary>
    /// Cấp phát block tới khi driver từ chối, vượt ngân sách, đủ số block tối đa hoặc bị hủy. Khi bị từ chối hay vượt ngân sách, trả lại block cuối để còn chỗ cho driver.
    /// </summary>
    public static AllocResult AllocateUntilRefused(
        Func<long, IVramBlock?> alloc,
        Func<long>? usedBytes,
        long limitBytes,
        long blockBytes,
        CancellationToken ct,
        Action<int, long>? onBlock = null)
    {
        var r = new AllocResult();
        // Uses the caller's usage reading when there is one; a missing callback or a negative
        // reading falls back to the bytes this loop has counted itself.
        long Used() { long u = usedBytes is null ? -1 : usedBytes(); return u < 0 ? r.Bytes : u; }
        // A non-positive or over-2 GB block size is replaced by the 64 MB default.
        if (blockBytes <= 0 || blockBytes > MaxBlockBytes) blockBytes = BlockBytes;
        while (true)
        {
            // A cancel, like the block-count stop and the pre-allocation budget stop, keeps every
            // block already obtained in the result for the caller to dispose.
            if (ct.IsCancellationRequested) { r.Stop = AllocStop.Cancelled; break; }
            if (r.Blocks.Count >= MaxBlocks) { r.Stop = AllocStop.MaxBlocks; break; }
            // Dừng TRƯỚC khi vượt ngân sách (`limitBytes`).
            if (Used() + blockBytes > limitBytes) { r.Stop = AllocStop.Budget; break; }
            IVramBlock? b = null;
            // An exception from the allocator is logged and treated as a refusal.
            try { b = alloc(blockBytes); }
            catch (Exception ex) { Diag.Silent("GpuVramAutoMax.Alloc", ex); b = null; }
            // On refusal the last accepted block is also released, leaving about one block of
            // headroom; with no blocks yet, nothing is freed.
            if (b is null) { r.Stop = AllocStop.Refused; PopLast(r); break; }
            // The tally uses the block's own reported length, not the requested size.
            r.Blocks.Add(b); r.Bytes += b.LengthBytes;
            // Usage is re-read after allocating; if it now exceeds the limit, the new block is
            // released.
            if (Used() > limitBytes) { r.Stop = AllocStop.Budget; PopLast(r); break; }
            // Progress is reported only for blocks that are kept.
            onBlock?.Invoke(r.Blocks.Count, r.Bytes);
        }
        return r;
    }

    /// <summary>Bỏ và giải phóng block cuối cùng.</summary>
    private static void PopLast(AllocResult r)
    {
        if (r.Blocks.Count == 0) return;
        var b = r.Blocks[^1]; r.Blocks.RemoveAt(r.Blocks.Count - 1); r.Bytes -= b.LengthBytes; r.BackedOff++;
        // A failed Dispose is logged; the block has already left the list and the byte count
        // either way.
        try { b.Dispose(); } catch (Exception ex) { Diag.Silent("GpuVramAutoMax.Free", ex); }
    }

    // ---------------------------------------------------------------- pattern

    public enum PatternKind { Hash, Checker, WalkingOnes }

    /// <summary>Băm số nguyên 32-bit.</summary>
    public static uint Hash(uint x)
    {
        // A pure function of x, so a verify pass recomputes exactly the value that was written.
        x ^= x >> 16;
        x *= 0x7feb352du;
        x ^= x >> 15;
        x *= 0x846ca68bu;
        x ^= x >> 16;
        return x;
    }

    /// <summary>Khóa của một block theo chỉ số block và seed.</summary>
    public static uint BlockKey(uint blockIdx, uint seed) => Hash(unchecked(blockIdx * 0x9e3779b9u + seed));

    /// <summary>Giá trị kỳ vọng của một word.</summary>
    public static uint Pattern(PatternKind kind, uint key, uint seed, uint word) => kind switch
    {
        PatternKind.Checker => ((word + seed) & 1u) == 0 ? 0x55555555u : 0xAAAAAAAAu,
        PatternKind.WalkingOnes => unchecked(1u << (int)((word + seed) & 31)),
        _ => Hash(word ^ key),
    };

    public enum PassOp { Write, VerifyInvert, Verify }

    public struct PassSpec
    {
        public PassOp Op;
        public PatternKind Kind;
        public uint Seed;
        public bool Invert;
        /// <summary>
        /// The verify-and-invert pass reads and then writes every word, so it counts as two sweeps
        /// of traffic.
        /// </summary>
        public int Traffic => Op == PassOp.VerifyInvert ? 2 : 1;
    }

    /// <summary>Một vòng test: ghi → đọc-so + đảo bit → đọc-so bản đảo. Kiểu mẫu luân phiên theo vòng.</summary>
    public static PassSpec[] RoundPasses(int round)
    {
        // The double modulo keeps the kind in 0..2 even for a negative round: rounds 0, 1 and 2
        // give Hash, Checker and WalkingOnes, and round −1 gives WalkingOnes.
        var kind = (PatternKind)(((round % 3) + 3) % 3);
        // Wrapping multiply by a 32-bit constant; round 0 gives seed 1.
        uint seed = unchecked((uint)(round * unchecked((int)0x9E3779B9) + 1));
        // For Checker and WalkingOnes the seed is the round itself, so the checker phase flips
        // each round and the walking bit moves one position, wrapping every 32 rounds.
        if (kind != PatternKind.Hash) seed = (uint)round;
        // Order matters: the third pass has Invert set because it checks the complement written by
        // the second.
        return new[]
        {
            new PassSpec { Op = PassOp.Write,        Kind = kind, Seed = seed, Invert = false },
            new PassSpec { Op = PassOp.VerifyInvert, Kind = kind, Seed = seed, Invert = false },
            new PassSpec { Op = PassOp.Verify,       Kind = kind, Seed = seed, Invert = true },
        };
    }

    public static string KindName(PatternKind k) => k switch
    {
        PatternKind.Checker => L("bàn cờ", "checkerboard"),
        PatternKind.WalkingOnes => L("bit chạy", "walking ones"),
        _ => L("băm địa chỉ", "address hash"),
    };

    public static string OpName(PassOp op) => op switch
    {
        PassOp.Write => L("ghi", "write"),
        PassOp.VerifyInvert => L("đọc-so + đảo bit", "verify + invert"),
        _ => L("đọc-so", "verify"),
    };

    // ---------------------------------------------------------------- verdict

    public enum Verdict { Pass, Review, Fail }

    /// <summary>
    /// Final figures of one run, read by Judge, Reasons and Summary.
    /// </summary>
    public sealed class RunStats
    {
        public long TotalVramBytes;
        public long FreeBytesAtStart;
        public long AllocatedBytes;
        public int Blocks;
        public int RoundsDone;
        public long PassesDone;
        public long ErrorWords;
        public long BitErrors;
        public bool DeviceLost;
        public bool StoppedByUser;
        public double ReadGBs;
        public double WriteGBs;
        public double AvgGBs;
        public TimeSpan Elapsed;

        public string AdapterName = "";

        /// <summary>Phần VRAM trống đã chiếm được (0..1).</summary>
        public double Coverage => FreeBytesAtStart <= 0 ? 0 : (double)AllocatedBytes / FreeBytesAtStart;

        /// <summary>Tổng dung lượng đã kiểm: VRAM đã chiếm × số vòng xong.</summary>
        public long TestedBytes => AllocatedBytes * Math.Max(0, RoundsDone);

        public string DeviceError = "";
        public string FirstFault = "";
        public string Error = "";
    }

    /// <summary>
    /// Divides by 2^30, so "GB" in the summary text is GiB.
    /// </summary>
    private static double ToGb(long bytes) => bytes / 1.073741824e9;

    /// <summary>Lỗi dữ liệu hoặc mất thiết bị → Fail; đã phủ đủ và chạy trọn ít nhất 1 vòng → Pass; còn lại → Review.</summary>
    public static Verdict Judge(RunStats? s)
    {
        // Without statistics there is nothing to pass or fail.
        if (s is null) return Verdict.Review;
        bool full = s.AllocatedBytes > 0 && s.RoundsDone >= 1 && s.Coverage >= RequiredCoverage(s.FreeBytesAtStart);
        // Data errors or a lost device fail the run whatever the coverage.
        if (s.ErrorWords > 0 || s.BitErrors > 0 || s.DeviceLost) return Verdict.Fail;
        return full ? Verdict.Pass : Verdict.Review;
    }

    /// <summary>Đã chiếm đủ VRAM trống và chạy trọn ít nhất 1 vòng.</summary>
    public static bool FullyCovered(RunStats? s)
        => s is not null && s.AllocatedBytes > 0 && s.RoundsDone >= 1
           && s.Coverage >= RequiredCoverage(s.FreeBytesAtStart);

    /// <summary>Ghi chú khi người dùng dừng tay mà không có lỗi; chuỗi rỗng nếu không áp dụng.</summary>
    public static string StoppedEarlyNote(RunStats? s)
    {
        // Only a clean manual stop gets this note; faults are reported elsewhere in Reasons.
        if (s is null || !s.StoppedByUser || s.DeviceLost || s.ErrorWords > 0 || s.BitErrors > 0) return "";
        if (FullyCovered(s))
        {
            double min = Math.Max(0, s.Elapsed.TotalMinutes);
            return L(
                $"Dừng sớm sau {s.RoundsDone} vòng, {min:0.#} phút — đã kiểm trọn toàn bộ dung lượng, 0 lỗi.",
                $"Stopped early after {s.RoundsDone} rounds, {min:0.#} min — full capacity tested, 0 errors.");
        }
        return L("Đã dừng tay — chưa kiểm hết dung lượng.", "Stopped manually — not all capacity was tested.");
    }

    /// <summary>Danh sách lý do giải thích kết quả.</summary>
    public static List<string> Reasons(RunStats? s)
    {
        var r = new List<string>();
        if (s is null) return r;
        if (s.ErrorWords > 0 || s.BitErrors > 0)
            r.Add(L($"Phát hiện {s.ErrorWords:N0} word sai ({s.BitErrors:N0} bit lỗi) — VRAM hỏng hoặc không ổn định.",
                $"Found {s.ErrorWords:N0} bad words ({s.BitErrors:N0} bit errors) — VRAM is faulty or unstable."));
        if (s.FirstFault.Length > 0)
            r.Add(L("Lỗi đầu tiên: " + s.FirstFault, "First error: " + s.FirstFault));
        if (s.DeviceLost)
            r.Add(L("Driver GPU bị reset / mất thiết bị (TDR)" + (s.DeviceError.Length > 0 ? ": " + s.DeviceError : "") + ".",
                "GPU driver reset / device removed (TDR)" + (s.DeviceError.Length > 0 ? ": " + s.DeviceError : "") + "."));
        // When the device was lost, DeviceError already explains it, so the generic error is left
        // out.
        if (!s.DeviceLost && s.Error.Length > 0)
            r.Add(s.Error);
        if (s.AllocatedBytes <= 0)
            r.Add(L("Không chiếm được VRAM nào.", "Could not allocate any VRAM."));
        else if (s.Coverage < RequiredCoverage(s.FreeBytesAtStart))
            r.Add(L($"Chỉ chiếm {s.Coverage * 100:0.0} % VRAM trống (cần ≥ {RequiredCoverage(s.FreeBytesAtStart) * 100:0} %).",
                $"Only {s.Coverage * 100:0.0} % of free VRAM was allocated (need ≥ {RequiredCoverage(s.FreeBytesAtStart) * 100:0} %)."));
        // A lost device explains the unfinished round, so this line is skipped in that case.
        if (s.AllocatedBytes > 0 && s.RoundsDone < 1 && !s.DeviceLost)
            r.Add(L("Chưa chạy trọn 1 vòng (ghi + đọc-so + đảo bit).",
                "Did not finish one full round (write + verify + invert)."));
        if (s.StoppedByUser)
        {
            string early = StoppedEarlyNote(s);
            // Falls back to a generic stop line when StoppedEarlyNote returns nothing.
            r.Add(early.Length > 0 ? early : L("Đã dừng tay trước khi hết giờ.", "Stopped manually before the time was up."));
        }
        return r;
    }

    public static string VerdictText(Verdict v) => v switch
    {
        Verdict.Pass => L("ĐẠT", "PASS"),
        Verdict.Fail => L("KHÔNG ĐẠT", "FAIL"),
        _ => L("CẦN XEM", "REVIEW"),
    };

    public static string Summary(RunStats? s)
    {
        if (s is null) return "";
        var v = Judge(s);
        return L(
            $"{VerdictText(v)} — đã chiếm {ToGb(s.AllocatedBytes):0.00} GB / {ToGb(s.FreeBytesAtStart):0.00} GB VRAM trống ({s.Coverage * 100:0.0} %), " +
            $"{s.RoundsDone} vòng ({s.PassesDone} lượt), đã kiểm {ToGb(s.TestedBytes):0.00} GB, băng thông TB {s.AvgGBs:0} GB/s, {s.ErrorWords:N0} lỗi.",
            $"{VerdictText(v)} — allocated {ToGb(s.AllocatedBytes):0.00} GB / {ToGb(s.FreeBytesAtStart):0.00} GB free VRAM ({s.Coverage * 100:0.0} %), " +
            $"{s.RoundsDone} rounds ({s.PassesDone} passes), tested {ToGb(s.TestedBytes):0.00} GB, avg bandwidth {s.AvgGBs:0} GB/s, {s.ErrorWords:N0} errors.");
    }
}

/// <summary>Trạng thái sống của một lượt stress VRAM, worker ghi và HUD đọc.</summary>
public sealed class GpuVramLive
{
    /// <summary>Trạng thái một ô trên lưới bản đồ VRAM (HUD).</summary>
    public const byte CellFree = 0, CellAllocated = 1, CellWriting = 2, CellReading = 3, CellOk = 4, CellBad = 5;

    public enum Stage { Starting, Allocating, Testing, Releasing, Done }

    /// <summary>
    /// The worker writes and the HUD reads Phase, BlockCount, Round, RoundsDone, DeviceLost and the
    /// strings through volatile fields.
    /// </summary>
    public volatile Stage Phase = Stage.Starting;

    public long TotalVramBytes;
    public long BudgetBytes;
    public long FreeBytesAtStart;
    public long AllocatedBytes;
    public volatile int BlockCount;

    public long BytesMoved;
    public volatile int Round;
    public GpuVramAutoMax.PassSpec Pass;
    public long PassesDone;
    public volatile int RoundsDone;
    public long ErrorWords;
    public long BitErrors;

    public volatile bool DeviceLost;
    public volatile string AdapterName = "";

    /// <summary>Lưới 64 × 64 ô bản đồ VRAM.</summary>
    public readonly byte[] Cells = new byte[64 * 64];

    /// <summary>
    /// NaN means no bandwidth figure yet, distinct from a measured zero.
    /// </summary>
    public double ReadGBs = double.NaN;
    public double WriteGBs = double.NaN;
    public double AvgGBs = double.NaN;

    public volatile string FirstFault = "";
    public volatile string Error = "";

    public readonly System.Diagnostics.Stopwatch Clock = new();

    public TimeSpan Duration = GpuVramAutoMax.DefaultDuration;
}
