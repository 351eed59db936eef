/*
 * Runs an app's uninstaller as a testable sequence: the quiet command first, then the shown one.
 * Each run result plus a presence re-check becomes a FlowResult. Launching and the "still
 * installed?" check come from the caller as delegates, so the flow only orders them. StopText
 * gives the messages for runs that did not complete, and ShowSkip and ScanAfterSkip decide the
 * Skip sheet and the follow-up scan.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SysInfoWpf.Services.Uninstall
{
    // Luồng gỡ của InstalledAppsDialog tách thành logic kiểm thử được.
    internal readonly record struct FlowResult(UnFlowKind Kind, bool Reboot = false, string Vi = "", string En = "");

    /// <summary>
    /// Outcome of one uninstaller launch; Detail is only shown in the StartFailed message.
    /// </summary>
    internal readonly record struct RunResult(RunStop Stop, int ExitCode, string Detail = "");

    internal static class UninstallFlow
    {
        /// <summary>
        /// Non-interactive runs get the Skip sheet only after this long since start.
        /// </summary>
        public static readonly TimeSpan SkipAfter = TimeSpan.FromMinutes(2);

        public static (string vi, string en) StopText(RunResult r) => r.Stop switch
        {
            RunStop.Cancelled  => ("Đã dừng chờ theo yêu cầu; trình gỡ có thể vẫn đang mở.", "Stopped waiting as requested; the uninstaller may still be open."),
            RunStop.Timeout    => ("Trình gỡ chạy quá lâu, đã dừng chờ.", "The uninstaller took too long; stopped waiting."),
            RunStop.UacDeclined=> ("Bạn đã từ chối quyền quản trị (UAC); chưa gỡ gì.", "Administrator permission (UAC) was declined; nothing was removed."),
            RunStop.StartFailed=> ($"Không chạy được trình gỡ: {r.Detail}", $"Could not run the uninstaller: {r.Detail}"),
            RunStop.Skipped    => ("Đã bỏ qua: đã kết thúc trình gỡ theo yêu cầu.", "Skipped: the uninstaller was ended on request."),
            _ => ("", "")
        };

        // Sheet Skip: cửa sổ gỡ HIỆN (interactive hoặc đã quá khoảnh khắc khởi động) thì sheet xuất hiện TỨC THÌ.
        public static bool ShowSkip(bool running, bool interactive, TimeSpan sinceStart)
            => running && (interactive || sinceStart >= SkipAfter);

        /// <summary>
        /// Scan after a skip only if scanning is on and either the app is gone or its recorded
        /// install folder has disappeared.
        /// </summary>
        public static bool ScanAfterSkip(bool scanOn, bool stillThere, bool hadDir, bool dirExists)
            => scanOn && (!stillThere || (hadDir && !dirExists));

        // exit code "YC máy khởi động lại" (MSI 1641 / 3010)
        public static bool NeedsReboot(int exitCode) => exitCode is 1641 or 3010;

        /// <summary>
        /// Failures never request a reboot.
        /// </summary>
        static FlowResult Fail((string vi, string en) t) => new(UnFlowKind.Failed, false, t.vi, t.en);

        public static async Task<FlowResult> RunAsync(
            (string exe, string args)? quiet, (string exe, string args)? shown,
            bool skipSilentMsi,
            Func<string, string, Task<RunResult>> run,
            Func<Task<bool>> stillThere,
            Action? needsClicks, CancellationToken ct, int graceTries = 3, int graceMs = 1000)
        {
            // With no command at all, nothing is launched and the user is pointed to the force
            // option.
            if (quiet == null && shown == null)
                return Fail(("Không tìm thấy trình gỡ của phần mềm này — quay lại, tick \"Ép gỡ\" để chỉ dọn tàn dư",
                    "This app's uninstaller was not found — go back and tick \"Force uninstall\" to clean leftovers only"));

            // If AfterRun returns none of the three handled outcomes, the loop moves on to the
            // next command.
            foreach (var (cfg, silent) in new[] { (quiet, true), (shown, false) })
            {
                // A missing command, or one with a null exe or args, is skipped rather than
                // failed.
                if (cfg is not var (exe, args) || exe == null || args == null) continue;
                bool msi = Path.GetFileName(exe).Equals("msiexec.exe", StringComparison.OrdinalIgnoreCase);
                // With skipSilentMsi, a quiet msiexec run is dropped in favour of the shown one,
                // but only when a shown command exists.
                if (silent && shown != null && msi && skipSilentMsi) continue;

                // Cancellation is checked before each launch, so a cancelled flow never starts the
                // shown command.
                if (ct.IsCancellationRequested)
                    return Fail(StopText(new RunResult(RunStop.Cancelled, 0)));

                // The caller is told before a visible uninstaller starts, because it needs the
                // user's clicks.
                if (!silent) needsClicks?.Invoke(); // cửa sổ HIỆN → yêu cầu bấm
                var r = await run.Invoke(exe, args);
                // A skip gets its own result kind rather than Failed.
                if (r.Stop == RunStop.Skipped) return new(UnFlowKind.Skipped, false, StopText(r).vi, StopText(r).en);
                if (r.Stop != RunStop.Completed) return Fail(StopText(r));

                // gỡ xong cần chuỗi cleanup: trình gỡ thoát rồi cleanup vẫn đang stop/delete service + rm thư mục.
                bool still = await stillThere();
                // Only quiet, non-MSI runs get this grace loop: up to graceTries re-checks graceMs
                // apart (3 × 1000 ms by default). Cancellation stops the waiting, and the last
                // still value is then used.
                for (int i = 0; still && silent && !msi && i < graceTries && !ct.IsCancellationRequested; i++)
                {
                    // Cancellation during the delay ends the loop without rethrowing.
                    try { await Task.Delay(graceMs, ct); }
                    catch (OperationCanceledException) { break; }
                    still = await stillThere();
                }
                // Gone becomes Removed, with Reboot set for exit codes 1641 or 3010.
                switch (UninstallLogic.AfterRun(msi, r.ExitCode, still))
                {
                    case RunOutcome.Gone:   return new FlowResult(UnFlowKind.Removed, NeedsReboot(r.ExitCode));
                    case RunOutcome.Busy:   return Fail(("Đang có một trình cài / gỡ khác chạy — đợi nó xong rồi thử lại", "Another install / uninstall is in progress — wait for it to finish, then retry"));
                    case RunOutcome.Orphan: return new FlowResult(UnFlowKind.Orphan);
                }
            }
            // Reached when neither command produced a handled outcome.
            return Fail(("Trình gỡ đã đóng nhưng phần mềm vẫn còn (có thể đã bấm Huỷ)", "The uninstaller closed but the app is still there (maybe cancelled)"));
        }
    }
}
