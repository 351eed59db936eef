/*
 * Runs a preset's phase table against one allocated memory region. For each pass and phase it
 * checks pause, cancellation and the time budget. It then sends the phase to RunPhase on the whole
 * region, or to RunPhasePartitioned when ParallelWorkers is above 1 and the algorithm is
 * partitionable. One RamLabRunContext carries seed, pass, phase position, callbacks and the shared
 * error list through every algorithm call. Afterwards the request's Coverage is filled in and the
 * state is derived from errors, cancellation and the partial flag, while any exception ends the
 * run as ExecutionFailed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using SysInfoWpf.Models.RamDeepTest;

namespace SysInfoWpf.Services
{
    /// <summary>
    /// Điều phối RAM Lab: chạy preset theo bảng phase, hủy, tạm dừng, theo dõi tiến độ và chạy song song theo phân đoạn.
    /// </summary>
    public static partial class RamLabCore
    {
        public sealed class RamLabRunResult
        {
            public RamDeepResultState State;
            public bool IsPartial;
            public List<RamDeepErrorRecord> Errors = new List<RamDeepErrorRecord>();
            public long DroppedErrors;
            public double ElapsedSeconds;
            public RamDeepCoverage Coverage = new RamDeepCoverage();
            public List<string> Timeline = new List<string>();
            public string FailureReason = "";
        }

        /// <summary>
        /// Input to RunPreset. Coverage is updated in place and returned in the result:
        /// PatternCoverage and SweepKind are set, and VerifiedBytes is copied from AllocatedBytes.
        /// AllocatedBytes therefore needs to be set by the caller beforehand.
        /// </summary>
        public sealed class RamLabRunRequest
        {
            public RamDeepPreset Preset;
            public IRamLabMemory Memory;
            public CancellationToken Cancellation;
            public ManualResetEventSlim PauseEvent;
            public Action<RamLabProgress> Progress;
            public Action<int, bool, ulong, ulong?> MarchTrace;
            public string SessionId = Guid.NewGuid().ToString();
            public RamDeepCoverage Coverage = new RamDeepCoverage();
            public bool ConfirmErrors = true;
            /// <summary>
            /// A value of 0 or more replaces the dwell phase's DwellMinutes, so 0 skips the wait.
            /// The default -1 keeps the preset value.
            /// </summary>
            public int DwellMillisecondsOverride = -1;
            /// <summary>
            /// Values above 1 split partitionable phases across that many tasks. A value of 1 or
            /// less runs every phase on the calling thread.
            /// </summary>
            public int ParallelWorkers = 1;
        }

        /// <summary>
        /// Chạy một preset: lặp các pass và phase, dừng khi bị hủy hoặc hết time budget (INCOMPLETE),
        /// cập nhật coverage và trạng thái kết quả. Lỗi thực thi được bắt lại và ghi thành ExecutionFailed.
        /// </summary>
        public static RamLabRunResult RunPreset(RamLabRunRequest req)
        {
            var result = new RamLabRunResult { Coverage = req.Coverage };
            var sw = Stopwatch.StartNew();
            // Built before the try so the catch block can still copy the errors found before a
            // failure. With a null Preset the seed falls back to a fixed constant, and the null
            // check below then throws.
            var ctx = new RamLabRunContext
            {
                SessionId = req.SessionId,
                RunId = Guid.NewGuid().ToString(),
                Seed = (ulong)(req.Preset?.Seed ?? 305419896),
                Pass = 1,
                Cancellation = req.Cancellation,
                PauseEvent = req.PauseEvent,
                Progress = req.Progress,
                MarchTrace = req.MarchTrace,
                ConfirmErrors = req.ConfirmErrors,
                StopOnFirstError = req.Preset != null && req.Preset.StopMode == RamDeepStopMode.StopOnFirstError,
            };
            var preset = req.Preset;
            var mem = req.Memory;
            try
            {
                if (preset == null || mem == null) throw new ArgumentException("Preset hoặc memory null.");
                result.Timeline.Add($"Bắt đầu preset {preset.Id} (seed={ctx.Seed:X}).");
                // Minutes become milliseconds, e.g. 30 gives 1,800,000 ms. No budget means
                // long.MaxValue, which the elapsed time cannot exceed.
                long timeBudgetMs = preset.TimeBudgetMinutes.HasValue ? (long)preset.TimeBudgetMinutes.Value * 60_000 : long.MaxValue;
                var algSeen = new HashSet<string>();
                bool verifiedFullNonSampled = false;
                // Used for overall progress. With 4 phases and PassBudget 3 this is 12, and the
                // 6th phase to finish reports 6/12 = 50%. A PassBudget of 0 or less still runs one
                // pass.
                int totalPhases = preset.Phases.Count * Math.Max(1, preset.PassBudget);
                int phaseIdx = 0;
                bool stopped = false;
                for (int p = 1; p <= Math.Max(1, preset.PassBudget) && !stopped; p++)
                {
                    ctx.Pass = p;
                    foreach (var ph in preset.Phases)
                    {
                        phaseIdx++;
                        ctx.WaitIfPaused();
                        if (ctx.Cancellation.IsCancellationRequested) { result.Timeline.Add($"Hủy ở pha {ph.AlgorithmId} (pass {p})."); stopped = true; break; }
                        // The budget is checked only between phases, so a phase that starts just
                        // before the limit runs to its end. The run is then marked partial, not
                        // failed.
                        if (sw.ElapsedMilliseconds > timeBudgetMs) { result.Timeline.Add($"Hết time budget giữa pha {ph.AlgorithmId} → INCOMPLETE."); result.IsPartial = true; stopped = true; break; }
                        string cache = ph.CachePolicy.ToString();
                        ctx.PhaseId = ph.AlgorithmId ?? "";
                        ctx.PhaseIndex = phaseIdx - 1;
                        ctx.TotalPhases = totalPhases;
                        long found = (req.ParallelWorkers > 1 && IsPartitionablePhase(ph.AlgorithmId))
                            ? RunPhasePartitioned(mem, ctx, ph, cache, req, req.ParallelWorkers)
                            : RunPhase(mem, ctx, ph, cache, req, 0);
                        algSeen.Add(ph.AlgorithmId);
                        // A phase counts toward full verification only under three conditions. It
                        // must not have been cancelled mid-way, its algorithm must write and check
                        // the whole region, and a stop-on-first-error run must not have cut it
                        // short.
                        if (!ctx.Cancellation.IsCancellationRequested && (!ctx.StopOnFirstError || found <= 0)
                            && IsFullCoverageVerify(ph.AlgorithmId)) verifiedFullNonSampled = true;
                        result.Timeline.Add($"Pha {ph.AlgorithmId} (pass {p}): {found} lỗi mới (tổng {ctx.Errors.Count}).");
                        ReportProgress(ctx, ph.AlgorithmId, 1.0, (double)phaseIdx / Math.Max(1, totalPhases), $"Pha {ph.NameVi} xong.");
                        if (ctx.StopOnFirstError && found > 0) { stopped = true; break; }
                    }
                }
                result.ElapsedSeconds = sw.Elapsed.TotalSeconds;
                result.Errors = ctx.Errors;
                result.DroppedErrors = ctx.DroppedErrors;
                req.Coverage.PatternCoverage = new List<string>(algSeen);
                // Only the preset whose Id is "custom" is labelled a sampled sweep; every other id
                // is labelled a full sweep.
                req.Coverage.SweepKind = preset != null && preset.Id == "custom" ? RamDeepSweepKind.SampledSweep.ToString() : RamDeepSweepKind.FullSweep.ToString();
                // VerifiedBytes rises to AllocatedBytes only after a complete, uncancelled run
                // that included a full-coverage phase. Otherwise it keeps the value the caller
                // set.
                if (verifiedFullNonSampled && !result.IsPartial && !ctx.Cancellation.IsCancellationRequested) req.Coverage.VerifiedBytes = req.Coverage.AllocatedBytes;
                result.Coverage = req.Coverage;
                bool cancelled = ctx.Cancellation.IsCancellationRequested;
                // Errors take precedence. A cancelled run with errors reports ErrorsDetected with
                // IsPartial set, while a cancelled run without errors reports Incomplete.
                if (ctx.Errors.Count > 0) { result.State = RamDeepResultState.ErrorsDetected; if (cancelled || result.IsPartial) result.IsPartial = true; }
                else if (cancelled || result.IsPartial) { result.State = RamDeepResultState.Incomplete; result.IsPartial = true; }
                else result.State = RamDeepResultState.NoErrorsDetected;
                result.Timeline.Add($"Kết thúc: {result.State} sau {result.ElapsedSeconds:F1}s.");
            }
            catch (Exception ex)
            {
                result.State = RamDeepResultState.ExecutionFailed;
                result.FailureReason = ex.Message;
                result.Errors = ctx.Errors;
                result.DroppedErrors = ctx.DroppedErrors;
                result.ElapsedSeconds = sw.Elapsed.TotalSeconds;
                result.Timeline.Add($"EXECUTION_FAILED: {ex.Message}");
            }
            return result;
        }

        /// <summary>
        /// Các thuật toán chạy được song song theo phân đoạn (kết quả không phụ thuộc vị trí phân đoạn);
        /// còn lại chạy tuần tự.
        /// </summary>
        private static bool IsPartitionablePhase(string algorithmId)
        {
            // Only these ids go through RunPhasePartitioned. Their expected values are constants
            // or come from ctx.Pattern, which adds the slice's IndexBase. Any other id runs
            // sequentially on the whole region.
            switch (algorithmId)
            {
                case "solid":
                case "checkerboard":
                case "moving-inversions":
                case "moving-inversions-random":
                case "march-c":
                case "march-b":
                case "random":
                case "stride":
                    return true;
                default: return false;
            }
        }

        /// <summary>
        /// Các thuật toán ghi và verify toàn bộ vùng đã cấp phát (không lấy mẫu) — dùng để tính VerifiedBytes.
        /// </summary>
        private static bool IsFullCoverageVerify(string algorithmId)
        {
            // Feeds verifiedFullNonSampled in RunPreset. walking-sampled is not listed because it
            // only touches the first WalkWindowWords of the region.
            switch (algorithmId)
            {
                case "solid":
                case "checkerboard":
                case "walking":
                case "march-c":
                case "march-b":
                case "handoff":
                case "moving-inversions":
                case "moving-inversions-random":
                case "random":
                case "stride":
                    return true;
                default: return false;
            }
        }
    }
}
