// ============================================================================
//  BlockRestoreService — Reversal path for the one-click feature-block cluster.
//
//  It walks the mechanisms that cluster turns ON and turns each one back OFF:
//
//    0. Windows Update  : lock guard off, before anything else touches WU state.
//    1. Windows Update  : EVVOVO's changes undone from its backup, then the Windows
//                         version pin lifted when EVVOVO's feature backup exists.
//    2. Drivers         : global Device Installation block off + every per-device
//                         block cleared, then policies re-applied (gpupdate).
//    3. Firewall        : whitelist mode off.
//    4. App blocks      : every EVVOVO-owned app-blocking rule removed.
//
//  Per-step status + the existing Diag.Reason() formatter, so a step that fails
//  shows the actual exception, not a blank "error".
// ============================================================================
using System;
using System.Text;
using System.Threading.Tasks;

namespace SysInfoWpf.Services
{
    public static class BlockRestoreService
    {
        /// <summary>
        /// The language is checked on every call, so each label follows the current setting.
        /// </summary>
        private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

        // -------------------------------------------------------------
        // Pure summary — reports how many steps failed rather than
        // always claiming success.
        // -------------------------------------------------------------
        public static string BuildSummary(int failedSteps, bool english)
        {
            // Zero or a negative count gives the success message.
            if (failedSteps > 0)
                return english
                    ? $"{failedSteps} item(s) could not be restored (see the ✗ lines above). Fix them and run again, then restart."
                    : $"Còn {failedSteps} mục chưa khôi phục được (xem các dòng ✗ ở trên). Sửa rồi chạy lại, sau đó khởi động lại máy.";
            return english
                ? "Done. Restart the PC so Windows applies everything."
                : "Xong. Khởi động lại máy để Windows áp dụng đầy đủ.";
        }

        /// <summary>Restores everything the block cluster turned off, step by step, reporting
        /// each step's result through <paramref name="progress"/>.</summary>
        public static async Task<string> RestoreAllAsync(Action<string> progress)
        {
            var sb = new StringBuilder();
            int failed = 0;

            async Task Step(string name, Func<Task> work)
            {
                try
                {
                    await work();
                    Ok(name);
                }
                catch (Exception ex)
                {
                    // A throwing step is logged as ✗ with its reason, and the remaining steps
                    // still run. One failure never stops the restore.
                    Log(name + ": " + Diag.Reason(ex), false);
                }
            }
            async Task TryStep(string name, Func<Task<bool>> work)
            {
                try
                {
                    // A false result counts as a failure just like an exception. Only a true
                    // result is reported as ✓.
                    if (await work()) Ok(name);
                    else Log(name + L(" (lệnh báo chưa thành công)", " (command reported it did not succeed)"), false);
                }
                catch (Exception ex)
                {
                    Log(name + ": " + Diag.Reason(ex), false);
                }
            }

            // 0) Drop the lock guard first, BEFORE anything else touches Windows Update's state:
            //    every later step here rewrites WU policy/service state.
            await Step(L("Windows Update: tắt Guard giữ khóa", "Windows Update: turn off the lock guard"),
                () => WindowsUpdateControlService.DisableGuardAsync());

            // 1) Windows Update — the state of EVVOVO's backup decides whether there is anything to
            //    undo. A backup that cannot be read counts as broken and the undo is still attempted.
            WuOpenPlanner.BackupState wuState;
            try
            {
                wuState = await Task.Run(WindowsUpdateControlService.ReadQa98BackupState);
            }
            catch
            {
                // A backup that cannot be read is treated as Broken, so the undo below is still
                // attempted instead of being skipped.
                wuState = WuOpenPlanner.BackupState.Broken;
            }

            // Only a backup known to be missing skips the undo. Every other state goes through
            // TakeControlAsync.
            if (wuState == WuOpenPlanner.BackupState.None)
            {
                Ok(L("Windows Update: EVVOVO không có thay đổi nào cần hoàn tác", "Windows Update: EVVOVO has no changes to undo"));
            }
            else
            {
                try
                {
                    // Go through TakeControlAsync with the UndoEvvovo intent, so this button and the
                    // Windows Update page share one orchestration.
                    var undo = await WindowsUpdateControlService.TakeControlAsync(
                        takeoverServices: false,
                        blockUpdates: true,
                        progress: null,
                        qa98BackupExists: null,
                        intent: WuOpenPlanner.Intent.UndoEvvovo,
                        resumeMode: false);

                    // A partial undo counts as a failure even when Success is set. Only full
                    // success with no partial flag gets ✓.
                    if (undo.Success && !undo.Partial)
                        Ok(L("Windows Update: đã hoàn tác phần EVVOVO đã chặn",
                             "Windows Update: undid what EVVOVO blocked"));
                    else if (undo.Partial)
                        Log(L("Windows Update: đã hoàn tác phần EVVOVO, nhưng còn bị phần mềm / chính sách khác chặn (xem trang Windows Update)",
                              "Windows Update: undid EVVOVO's part, but other software / policy still blocks it (see the Windows Update page)"),
                            false);
                    else
                        Log(L("Windows Update: chưa hoàn tác được, bản sao EVVOVO vẫn được giữ (xem trang Windows Update)",
                              "Windows Update: could not undo, EVVOVO's backup is kept (see the Windows Update page)"),
                            false);
                }
                catch (Exception ex)
                {
                    Log(L("Windows Update: hoàn tác EVVOVO", "Windows Update: undo EVVOVO")
                        + ": " + Diag.Reason(ex), false);
                }
            }

            // 1b) Version-pinning is lifted last and only when EVVOVO's feature backup exists.
            if (await Task.Run(WindowsUpdateControlService.HasQa98FeatureBackup))
            {
                await Step(L("Windows Update: bỏ khóa phiên bản Windows", "Windows Update: unlock the Windows version"),
                    () => Task.Run(() => WindowsUpdateControlService.UnlockFeatureVersion()));
            }

            // 2) Driver block.
            await Step(L("Driver: bỏ chặn Windows tự cài driver", "Drivers: allow Windows to install drivers again"),
                () => Task.Run(() => DriverBlockService.SetGlobalDriverBlock(false)));
            // This runs even if the global driver block step failed, because each Step catches its
            // own error.
            await Step(L("Driver: bỏ chặn mọi thiết bị đã chặn riêng", "Drivers: unblock every individually blocked device"),
                () => Task.Run(() => DriverBlockService.ClearAllBlockedDevices()));

            // One gpupdate is enough for both driver steps.
            await TryStep(L("Driver: áp dụng lại chính sách (gpupdate)", "Drivers: re-apply policies (gpupdate)"),
                () => DriverBlockService.RefreshGpUpdateAsync());

            // 3) Firewall whitelist rescue.
            await Step(L("Tường lửa: tắt chế độ danh sách trắng", "Firewall: turn off whitelist mode"), () => Task.Run(() =>
            {
                // Whitelist mode is turned off only when it carries EVVOVO's marker. Otherwise
                // the step still reports ✓ without changing anything.
                if (FirewallBlockerService.IsQa98WhitelistMarked())
                    FirewallBlockerService.DisableWhitelist();
            }));

            // 4) App blocks.
            await Step(L("Tường lửa: gỡ mọi luật chặn app do EVVOVO tạo", "Firewall: remove every app-blocking rule created by EVVOVO"), () => Task.Run(() =>
            {
                var own = FirewallBlockerService.ReadOwnRules();
                // With no owned rules, RemoveRules is never called and the step reports ✓.
                if (own.Count > 0) FirewallBlockerService.RemoveRules(own);
            }));

            // The summary goes only into the returned text. Progress is never called with it, so a
            // progress-only view ends at the last ✓/✗ line.
            sb.Append("\n" + BuildSummary(failed, LanguageManager.IsEnglish));
            return sb.ToString();

            // These local functions share sb and failed with both step helpers, so all reporting
            // goes through one counter and one log.
            void Ok(string text) => Log(text, true);
            void Log(string text, bool ok)
            {
                // Each failure raises the count that BuildSummary reports, so every ✗ line counts
                // once toward the total.
                if (!ok) failed++;
                sb.AppendLine((ok ? "✓ " : "✗ ") + text);
                // Progress receives the whole log built so far, not just the new line. A caller
                // should replace its display rather than append to it.
                progress?.Invoke(sb.ToString());
            }
        }
    }
}
