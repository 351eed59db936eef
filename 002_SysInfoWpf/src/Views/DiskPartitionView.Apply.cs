/*
 * Runs the disk partition page's Apply action, from the admin check through the confirmation
 * dialogs to running or scheduling the queued partition operations. Apply guards against re-entry
 * and disables the page, then hands a snapshot of the pending queue to ApplyCore. ApplyCore
 * re-reads the disk layout and may remap disk numbers, reorders and optimizes the queue, and
 * refuses to start while an earlier interrupted run is still open. It then validates the queue,
 * runs the safety gates on a worker thread, and shows ApplyDialog. Accepted work either runs now
 * in a ProgressDialog or is split into steps before, during and after a reboot. Whatever stays
 * unfinished is written back through KeepQueue before the page reloads.
 */
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using SysInfoWpf.Models;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Partition;
using System;
using SysInfoWpf.ViewModels;
using SysInfoWpf.Views.Partition;
using WpfUi = Wpf.Ui.Controls;
using WinCursors = System.Windows.Input.Cursors;
using WinMouse = System.Windows.Input.Mouse;

namespace SysInfoWpf.Views;

public partial class DiskPartitionView
{
    private static readonly TimeSpan SmartMaxAge = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Built once by MakeActionTemplate and shared by every instance of the view through this
    /// static field.
    /// </summary>
    private static readonly ControlTemplate ActionTemplate = MakeActionTemplate();

    /// <summary>
    /// Built once by MakePillTemplate and shared across instances in the same way as
    /// ActionTemplate.
    /// </summary>
    private static readonly ControlTemplate PillTemplate = MakePillTemplate();

    /// <summary>
    /// Seven column headings, and Widths below holds seven matching numbers, so adding or removing
    /// a column means changing both arrays together.
    /// </summary>
    private static readonly string[] Heads = { "Phân vùng", "Dung lượng", "Đã dùng", "Chưa dùng", "Hệ thống tệp", "Loại", "Trạng thái" };
    private static readonly double[] Widths = { 2, 1, 1, 1, 1.05, 1.25, 1.45 };

    /// <summary>
    /// Declared async void so it can be started directly from UI code. Exceptions from ApplyCore
    /// are not caught here, but the finally block still re-enables the page and clears _applying.
    /// </summary>
    private async void Apply()
    {
        // The admin check comes before the queue is read, so a non-elevated user gets the banner
        // hint even when the queue is empty.
        if (!ElevationService.RequireAdmin())
        {
            Info(PartitionText.T("Tính năng này cần quyền Quản trị — bấm nút 'Khởi động lại với quyền Admin' ở banner trên cùng."));
            return;
        }
        // Snapshot of the queue, so the run works on a fixed list even if PendingOperations
        // changes while it is awaited.
        var ops = _vm.PendingOperations.ToList();
        if (ops.Count == 0) return;
        // The _applying flag blocks a second Apply while ApplyCore is still awaiting, since clicks
        // can arrive before IsEnabled takes effect.
        if (_applying) return;
        _applying = true;
        IsEnabled = false;
        try
        {
            await ApplyCore(ops);
        }
        finally
        {
            _applying = false;
            IsEnabled = true;
            // The flag is still set here if ApplyCore ended, by a return or an exception, without
            // finishing the deferred pagefile shrink. The pagefile setting is restored and the
            // user is told it applies after the next restart.
            if (_pagefileResume)
            {
                _pagefileResume = false;
                PagefileReboot.Restore(null);
                Info("Hàng đợi chưa chạy hết - cài đặt pagefile đã được trả như cũ (có hiệu lực sau lần khởi động lại tới).");
            }
        }
    }

    /// <summary>After a run: only the operations that did not finish stay queued.</summary>
    private void KeepQueue(IEnumerable<PartitionOperation> left)
    {
        // Materialized before the Clear, because a lazy sequence that reads PendingOperations
        // would otherwise come back empty.
        var keep = left.ToList();
        _vm.PendingOperations.Clear();
        foreach (var o in keep) _vm.PendingOperations.Add(o);
    }

    private async Task ApplyCore(List<PartitionOperation> ops)
    {
        // Includes destination disks (DestDisk >= 0) as well as source disks, so a drift on a
        // target disk is also caught.
        var involved = ops.Select(o => o.DiskNumber)
            .Concat(ops.Where(o => o.DestDisk >= 0).Select(o => o.DestDisk)).ToList();

        (string warn, Dictionary<int, int>? truth, List<DiskLayout>? freshNow) Probe()
        {
            try
            {
                // Probe re-reads the live layout and maps old disk numbers to new ones for the
                // involved disks. A non-empty warn string means the drift could not be resolved. A
                // read failure returns a warning with null map and layout, which also stops the
                // run.
                var fresh = DiskPartitionManagerService.ReadLayout();
                var map = LayoutDrift.Remap(_vm.Disks, fresh, involved);
                return (LayoutDrift.Describe(_vm.Disks, fresh, involved, map), map, fresh);
            }
            catch (Exception ex)
            {
                return (L("Không đọc lại được danh sách ổ (", "Could not re-read the drive list (") + Diag.UserReason(ex) + ").", null, null);
            }
        }

        string warn;
        Dictionary<int, int>? truth = null;
        List<DiskLayout>? freshDrift = null;
        // The layout read runs on a worker thread under a wait cursor, and the finally clears the
        // cursor even if the read throws.
        WinMouse.OverrideCursor = WinCursors.Wait;
        try
        {
            (warn, truth, freshDrift) = await Task.Run(() => Probe());
        }
        finally { WinMouse.OverrideCursor = null; }

        var remapNote = "";
        // The remap is only adopted when there is no warning. The queued operations are rewritten
        // to the new numbers, the fresh layout replaces _vm.Disks, and the simulation and view are
        // rebuilt before any later check reads them.
        if (warn.Length == 0 && truth is { Count: > 0 } && freshDrift != null)
        {
            remapNote = string.Join(", ", truth.Select(kv => "Ổ " + kv.Key + " → Ổ " + kv.Value));
            LayoutDrift.Apply(ops, truth);
            _vm.Disks = freshDrift;
            _vm.Simulate();
            Build();
            PartitionLog.Line("ⓘ Windows đã đổi số thứ tự ổ (" + remapNote + ") - hàng đợi tự chuyển theo số sê-ri");
        }
        // On unresolved drift nothing is touched. The page reloads with the queue kept, so the
        // user can check the disk numbers and names.
        if (warn.Length > 0)
        {
            PartitionLog.Line("⛔ Dừng Áp dụng - danh sách ổ đã đổi: " + warn);
            Info("⛔ KHÔNG ÁP DỤNG để bảo vệ dữ liệu:\n\n" + warn + "\n\nChưa thay đổi gì trên ổ. Trang sẽ đọc lại ổ đĩa - hãy kiểm tra đúng \"Ổ số mấy / tên ổ\" rồi xếp lại thao tác.");
            Start(keepPending: true);
            return;
        }

        var optNotes = new List<string>();
        // RepairOrder runs first and may replace ops. The optimized queue is adopted only when its
        // length changed or notes were produced; otherwise the repaired order is kept.
        ops = OperationPlanner.RepairOrder(_vm.Disks, ops, optNotes);
        var optimized = OperationPlanner.OptimizeSmart(_vm.Disks, ops, optNotes);
        if (optimized.Count != ops.Count || optNotes.Count > 0)
        {
            Diag.Log("Partition", "Info", "Tối ưu hàng đợi: " + ops.Count + " → " + optimized.Count + " thao tác · " + string.Join(" ; ", optNotes));
            PartitionLog.Line("⚡ Tối ưu hàng đợi: " + ops.Count + " → " + optimized.Count + " thao tác" + (optNotes.Count > 0 ? "\n  • " + string.Join("\n  • ", optNotes) : ""));
            ops = optimized;
        }

        // Any one of three leftovers blocks a new run: unfinished file-system edits or orphan hide
        // markers, an interrupted GPT/MBR conversion journal, or an unfinished partition move. The
        // move scan runs first, but its message is only shown if the other two checks pass.
        var pending = PartitionMover.Scan();
        if (FsEditLog.Pending().Count > 0 || FsEditLog.OrphanHideMarkers().Count > 0)
        {
            Info("Có thao tác sửa hệ thống tệp chưa hoàn tất - bấm Chạy tiếp ở banner đỏ phía trên trước.");
            return;
        }
        if (DiskPartitionExecutor.ConvertJournal.Pending() != null)
        {
            Info(L("Lần chuyển GPT ↔ MBR trước bị gián đoạn - bấm \"Ghi lại bảng phân vùng\" ở banner đỏ phía trên trước.",
                   "A previous GPT ↔ MBR conversion was interrupted - click \"Rewrite Partition Table\" in the red banner above first."));
            return;
        }
        if (pending.Count > 0)
        {
            Info("Đang có thao tác dời phân vùng chưa hoàn tất - hãy Chạy tiếp hoặc Hoàn tác nó (banner đỏ phía trên) trước khi áp dụng thao tác mới.");
            return;
        }

        var swAll = Stopwatch.StartNew();
        var perf = new StringBuilder();
        var swp = Stopwatch.StartNew();
        // Validation runs against the possibly optimized queue. Any error stops the run before
        // gates or backups, and the elapsed time goes into the perf text passed to ProgressDialog.
        var planErrors = OperationPlanner.Validate(_vm.Disks, ops);
        perf.AppendLine("⏱ Kiểm tra hợp lệ hàng đợi (planner): " + swp.ElapsedMilliseconds + " ms");
        if (planErrors.Count > 0)
        {
            Info("Hàng đợi có thao tác không thực hiện được theo thứ tự hiện tại:\n\n"
                 + string.Join("\n", planErrors) + "\n\nHãy sửa / bỏ thao tác đó rồi Áp dụng lại.");
            return;
        }

        // Only disks that are the source of some operation are selected; destination-only disks
        // get no health, dirty or backup step in this method.
        var disks = _vm.Disks.Where(d => ops.Any(o => o.DiskNumber == d.Number)).ToList();
        var gates = new List<GateResult>();

        var bootNeed = new Dictionary<string, string>();
        OperationPlanner.BootPlan? plan = null;

        // Runs inside Task.Run and assigns the captured ops, plan and bootNeed. Those outer
        // variables are read only after the await completes.
        async Task<List<GateResult>> SafetyGates()
        {
            var list = new List<GateResult>();
            var (hasBattery, charging, percent) = DiskPartitionSafetyGuard.Power();
            PartitionLog.Begin("Pin: " + (hasBattery ? percent + "% · " + (charging ? "đang cắm sạc" : "chạy pin") : "máy không có pin")
                + "\n" + string.Join("\n", ops.Select((o, k) => "Thao tác " + (k + 1) + ": [" + o.Kind + ", op " + o.Id + ", ổ " + o.DiskNumber + ", phân vùng " + o.PartitionNumber + "] " + o.Description)));
            var sw = Stopwatch.StartNew();
            // ConfigureAwait(false) keeps the rest of the gate work off the UI thread. The loop
            // then adds only health gates at Block level, plus the dirty-flag gates.
            var (drives, source) = await SmartCacheAsync().ConfigureAwait(false);
            PartitionLog.Line("⏱ Kiểm tra: S.M.A.R.T / sức khỏe ổ - " + source + " - " + sw.ElapsedMilliseconds + " ms");
            foreach (var d in disks)
            {
                sw.Restart();
                // Each check has its own try, so one failing disk check is logged silently and
                // does not skip the next check or disk.
                try
                {
                    list.AddRange(DiskPartitionSafetyGuard.HealthAndThermal(d, drives)
                        .Where(g => g.Gate == "health" && g.Level == GateLevel.Block));
                }
                catch (Exception ex) { Diag.Silent("DiskPartitionView.Catch", ex); }
                PartitionLog.Line("⏱ Kiểm tra: đánh giá sức khỏe ổ " + d.Number + " - " + sw.ElapsedMilliseconds + " ms");
                sw.Restart();
                try { list.AddRange(DiskPartitionSafetyGuard.DirtyGates(d)); }
                catch (Exception ex) { Diag.Silent("DiskPartitionView.Catch", ex); }
                PartitionLog.Line("⏱ Kiểm tra: cờ dirty (fsutil) ổ " + d.Number + " - " + sw.ElapsedMilliseconds + " ms");
            }
            sw.Restart();
            var unsplit = ops.ToList();
            // The loop walks backwards so that replacing ops[p] with several expanded steps does
            // not shift the indices still to be visited. Only NTFS left shrinks with a letter
            // whose volume is locked or holds a pagefile are expanded.
            for (int p = ops.Count - 1; p >= 0; p--)
            {
                if (ops[p].NtfsLeftShrink && ops[p].OldLetter != 0
                    && (LockProbe.Test(ops[p].OldLetter).Length > 0 || NativeDisk.PagefileOn(ops[p].OldLetter)))
                {
                    var expanded = OperationPlanner.ExpandLeftShrink(ops[p]);
                    ops.RemoveAt(p);
                    ops.InsertRange(p, expanded);
                }
            }
            // Steps naming a partition the queue creates follow their step to its new place.
            if (ops.Count > unsplit.Count) ops = OperationPlanner.Keep(unsplit, ops, new Dictionary<int, int>());
            // -1 is passed when no disk is marked as boot. PlanBoot splits the queue into Pre,
            // Boot and Post steps, and Why maps operation ids to the reason each needs the pre-OS
            // run.
            var bootDisk = _vm.Disks.FirstOrDefault(d => d.IsBoot)?.Number ?? -1;
            plan = OperationPlanner.PlanBoot(_vm.Disks, ops, NativeBootService.NeedsBootReason, NativeBootService.IsHard, bootDisk);
            foreach (var kv in plan.Why) bootNeed[kv.Key] = kv.Value;
            PartitionLog.Line("⏱ Kiểm tra: cần chạy trước khi Windows khởi động (LockProbe / pagefile / ổ Windows) - " + sw.ElapsedMilliseconds + " ms · "
                + plan.Boot.Count + " bước" + (plan.Error.Length > 0 ? " · " + plan.Error : ""));
            sw.Restart();
            // With boot steps, the preflight checks the full plan (plan.All) in boot mode;
            // otherwise it checks the plain queue.
            list.AddRange(DiskPartitionSafetyGuard.RunPreflightSafetyCheck(_vm.Disks, plan.Any ? plan.All : ops, plan.Any));
            PartitionLog.Line("⏱ Kiểm tra tiền khởi chạy (BitLocker / nguồn / VSS / Windows RE) - " + sw.ElapsedMilliseconds + " ms · chặn: " + list.Count(g => g.Hard));
            return list;
        }

        WinMouse.OverrideCursor = WinCursors.Wait;
        try
        {
            // Gates run on a worker thread with the wait cursor held, and the cursor is released
            // even if a gate throws.
            gates = await Task.Run(() => SafetyGates());
        }
        finally { WinMouse.OverrideCursor = null; }
        perf.AppendLine("⏱ Kiểm tra an toàn (nguồn / sức khỏe / BitLocker / dirty) xong sau: "
                        + swAll.ElapsedMilliseconds + " ms");

        // The optimize and remap entries are Ok-level gates, so they appear in the dialog as
        // information without blocking.
        if (optNotes.Count > 0)
            gates.Add(new GateResult { Level = GateLevel.Ok, Gate = "optimize", Title = "Tối ưu hàng đợi",
                Detail = "⚡ " + string.Join("\n⚡ ", optNotes) });
        if (remapNote.Length > 0)
            gates.Add(new GateResult { Level = GateLevel.Ok, Gate = "remap", Title = "Windows đã đổi số thứ tự ổ",
                Detail = remapNote + " - đã tự chuyển thao tác theo SỐ SÊ-RI ổ (đúng ổ vật lý lúc xếp hàng)." });
        // A planning error stops the run before the confirmation dialog, with nothing changed on
        // disk.
        if (plan is { Error.Length: > 0 })
        {
            PartitionLog.End("Không lập được kế hoạch chạy lúc khởi động: " + plan.Error);
            Info(plan.Error + "\n\nChưa thay đổi gì trên ổ.");
            return;
        }
        var shownOps = plan is { Any: true } ? plan.All : ops;
        var bootMode = plan is { Any: true };

        // Hộp thoại xác nhận mở LUÔN (kể cả khi có chặn) - người dùng CẦN thấy vì sao Áp dụng bị chặn.
        var swc = Stopwatch.StartNew();
        // The callback lets ApplyDialog re-run the preflight on the same shown queue and mode.
        var confirm = new ApplyDialog(Owner!, shownOps, gates, bootNeed,
            () => DiskPartitionSafetyGuard.RunPreflightSafetyCheck(_vm.Disks, shownOps, bootMode), bootMode);
        var go = confirm.ShowDialog() == true;
        PartitionLog.Line("⏱ Người dùng đọc / bấm xác nhận Áp dụng: " + (swc.ElapsedMilliseconds / 1000.0).ToString("0.0")
            + " s (không phải thời gian xử lý)" + (go ? "" : " - ĐÃ HỦY"));
        if (go && bootMode)
        {
            var ask = new PreOsDialog(Owner!, plan!);
            // Closing the dialog or leaving Choice empty cancels the run. "online" drops boot mode
            // and runs in Windows; any other choice keeps the boot plan.
            if (ask.ShowDialog() != true || ask.Choice.Length == 0) go = false;
            else if (ask.Choice == "online")
            {
                // A shrink held back by the paging file can run in Windows once the paging file has
                // left the volume: that is saved with the queue, and after the restart the page
                // resumes it (TakePagefileResume) and puts the pagefile setting back.
                var pf = ops.FirstOrDefault(o => o.Kind == OpKind.Resize && o.OldLetter != 0 && o.NewSize < o.OldSize
                    && plan!.Why.TryGetValue(o.Id, out var w) && w.Contains("pagefile", StringComparison.OrdinalIgnoreCase));
                // The deferred path is offered only for a shrinking Resize whose boot reason
                // mentions the pagefile, and only when no pagefile resume is already pending.
                if (pf != null && !_pagefileResume
                    && Ask(L("Tệp hoán trang (pagefile) đang giữ phần bị cắt của ổ " + pf.OldLetter + ":. Tạm chuyển pagefile sang ổ khác, khởi động lại rồi chạy tiếp hàng đợi trong Windows?\n(Không: chạy ngay, có thể không thu nhỏ được tới mức đã chọn.)",
                             "The paging file holds the part of drive " + pf.OldLetter + ": being cut. Move the paging file to another drive for now, restart, then continue the queue in Windows?\n(No: run now; it may not shrink as far as chosen.)")))
                {
                    try { PagefileReboot.Begin(pf.OldLetter, ops, l => PartitionLog.Line(l)); }
                    catch (Exception ex) { Info(L("Không chuyển được pagefile: ", "Could not move the paging file: ") + Diag.UserReason(ex)); PagefileReboot.Restore(null); go = false; }
                    if (go)
                    {
                        DiskPartitionSafetyGuard.ResumePendingBitLocker(l => PartitionLog.Line(l));
                        PartitionLog.End("Đã tạm chuyển pagefile khỏi ổ " + pf.OldLetter + ": - chờ khởi động lại");
                        Build();
                        if (Ask(L("Khởi động lại máy ngay? (Lưu công việc đang mở trước.)", "Restart the PC now? (Save open work first.)")))
                            try { NativeBootService.Reboot(); }
                            catch (Exception ex) { Info(L("Không tự khởi động lại được: ", "Could not restart automatically: ") + Diag.UserReason(ex)); }
                        // The queue was handed to PagefileReboot.Begin, so this returns without
                        // running anything; the work continues after the restart.
                        return;
                    }
                }
                // Chạy như thường trong Windows, không khởi động lại.
                bootMode = false;
                plan = null;
                bootNeed.Clear();
                PartitionLog.Line("Người dùng chọn chạy ngay trong Windows (không khởi động lại)");
            }
        }
        if (!go)
        {
            // Every cancel here resumes pending BitLocker suspension and closes the log. A
            // pagefile move that is still pending is undone, taking effect after the next restart.
            DiskPartitionSafetyGuard.ResumePendingBitLocker(l => PartitionLog.Line(l));
            PartitionLog.End("Người dùng hủy ở bước xác nhận");
            if (_pagefileResume) { _pagefileResume = false; PagefileReboot.Restore(null); Info("Đã hủy - cài đặt pagefile được trả như cũ (có hiệu lực sau lần khởi động lại tới)."); }
            return;
        }
        var swb = Stopwatch.StartNew();
        try
        {
            WinMouse.OverrideCursor = WinCursors.Wait;
            // Sao lưu bảng phân vùng cho các ổ bị đụng.
            foreach (var d in disks) { var dd = d; await Task.Run(() => Services.Partition.DiskPartitionBackup.Backup(dd)); }
        }
        catch (Exception bex)
        {
            Diag.Log("Partition", "Warn", "Sao lưu bảng phân vùng lỗi: " + Diag.Reason(bex), bex);
            // The cursor is cleared before Ask so the question is not shown under a wait cursor;
            // the finally clears it again.
            WinMouse.OverrideCursor = null;
            if (!Ask(L("Không sao lưu được bảng phân vùng (" + Diag.UserReason(bex) + ").\n\nVẫn tiếp tục áp dụng thay đổi (không có bản sao lưu bảng phân vùng)?",
                       "Could not back up the partition table (" + Diag.UserReason(bex) + ").\n\nContinue applying the changes anyway (without a partition table backup)?")))
            { DiskPartitionSafetyGuard.ResumePendingBitLocker(l => PartitionLog.Line(l)); PartitionLog.End("Người dùng dừng vì không sao lưu được bảng phân vùng"); return; }
        }
        finally { WinMouse.OverrideCursor = null; }
        perf.AppendLine("⏱ Sao lưu bảng phân vùng: " + swb.ElapsedMilliseconds + " ms");

        if (bootMode)
        {
            var pre = plan!.Pre;
            var boot = plan.Boot;
            var post = plan.Post;
            // Steps name the partitions the queue creates by their place in it: what is kept or
            // scheduled is renumbered as a queue of its own (OperationPlanner.Keep).
            var all = plan.All;
            // Created is the mapping returned by the pre-step run. Keep uses it to renumber the
            // remaining steps that refer to partitions the queue creates.
            var created = new Dictionary<int, int>();
            if (pre.Count > 0)
            {
                // The run renumbers the steps it leaves: it gets copies, so Keep reads the queue's numbers.
                var pdPre = new ProgressDialog(Owner!, pre.Select(o => o.Clone()).ToList(), DiskPartitionExecutor.PerfLog ? perf.ToString() : null);
                pdPre.ShowResultPopup = false;
                pdPre.ShowDialog();
                created = pdPre.Created;
                // If a pre step fails, its unfinished steps plus all boot and post steps are
                // requeued, and no reboot is scheduled.
                if (!pdPre.Success)
                { KeepQueue(OperationPlanner.Keep(all, pdPre.NotDone(pre).Concat(boot).Concat(post), created)); Start(keepPending: true); Info("Các bước chạy trước đã lỗi (đã tự hoàn tác) - KHÔNG lên lịch khởi động lại."); return; }
            }
            var lines = new StringBuilder();
            try
            {
                WinMouse.OverrideCursor = WinCursors.Wait;
                await Task.Run(() =>
                {
                    // Boot and post steps are renumbered through Keep before scheduling. Every
                    // schedule line is both logged and collected, so it can be shown if scheduling
                    // or the restart fails.
                    NativeBootService.Schedule(OperationPlanner.Keep(all, boot, created), OperationPlanner.Keep(all, post, created),
                        l => { lines.AppendLine(l); PartitionLog.Line(l); });
                });
            }
            catch (Exception sex)
            {
                Info(L("Không lên lịch được thao tác lúc khởi động: ", "Could not schedule the boot-time operation: ") + Diag.UserReason(sex) + "\n" + lines
                     + L("\nChưa thay đổi gì ở bước Dời.", "\nNothing was changed in the Move step."));
                // Scheduling failed after the pre steps ran, so only the boot and post steps go
                // back into the queue.
                KeepQueue(OperationPlanner.Keep(all, boot.Concat(post), created));
                Start(keepPending: true);
                return;
            }
            finally { WinMouse.OverrideCursor = null; }
            PartitionLog.End("Đã lên lịch " + boot.Count + " bước chạy trước khi Windows khởi động - khởi động lại ngay");
            try { NativeBootService.Reboot(); }
            catch (Exception sex)
            {
                // The steps are already scheduled, so the queue is emptied and the user is asked
                // to Restart rather than Shut down.
                Info(L("Đã lên lịch nhưng không tự khởi động lại được (", "Scheduled, but could not restart automatically (") + Diag.UserReason(sex)
                     + L(").\nHãy Restart máy (không dùng Shut down) để thực hiện:\n", ").\nRestart the PC (do not use Shut down) to run:\n") + lines);
                KeepQueue(Array.Empty<PartitionOperation>());   // all of it is scheduled
                Start(keepPending: true);
            }
            return;
        }
        // Online run: the dialog executes ops, and afterwards the cleanup restores BitLocker,
        // Windows RE and the pagefile.
        var pd = new ProgressDialog(Owner!, ops, DiskPartitionExecutor.PerfLog ? perf.ToString() : null);
        pd.ShowDialog();
        var swr = Stopwatch.StartNew();
        try
        {
            await Task.Run(() =>
                {
                    DiskPartitionSafetyGuard.ResumePendingBitLocker(l => PartitionLog.Line(l));
                    // Cleanup runs on a worker thread. The pagefile restore collects its messages
                    // and shows them as one notice.
                    WinReGuard.Restore(ops, l => PartitionLog.Line(l));
                });
            if (_pagefileResume)
            { _pagefileResume = false; var pl = new StringBuilder(); PagefileReboot.Restore(l => pl.AppendLine(l)); Info(pl.ToString().Trim()); }
        }
        catch (Exception pex)
        {
            Diag.Log("Partition", "Warn", "Bước dọn sau Áp dụng lỗi: " + Diag.Reason(pex), pex);
            Info(L("Các thao tác đã chạy xong nhưng bước bật lại BitLocker / Windows RE / pagefile bị lỗi: " + Diag.UserReason(pex),
                   "The operations finished, but re-enabling BitLocker / Windows RE / pagefile failed: " + Diag.UserReason(pex)));
        }
        // Only the operations the progress dialog did not finish stay queued.
        KeepQueue(pd.NotDone(ops));
        Start(keepPending: true);
        // swr spans the cleanup and the Start call after the progress dialog closed, so it
        // excludes the execution time reported by ElapsedMs.
        Diag.Log("Partition", "Info", "⏱ Áp dụng: thực thi " + (pd.ElapsedMs / 1000.0).ToString("0.0")
            + " s; đọc lại bố cục khởi chạy sau " + swr.ElapsedMilliseconds + " ms");
    }
}
