/*
 * Builds the Windows and Tweaks toggle rows of the new-PC setup panel, reads each toggle's current
 * state in the background, and turns that state into row status, text lines, badges and the wanted
 * on/off choice. BuildToggles registers definitions that pair a reader returning bool? (null means
 * unreadable) with a writer, plus optional hooks for applicability, a block reason and a custom
 * run. It then registers an executor and starts DetectTogglesAsync without awaiting it. Detection
 * fills two shared maps: _toggleBlock holds why a row cannot be done, and _now holds the last
 * reading; ToggleRecalc, the line builders and PrepareToggle all read both. The wu:block row takes
 * its state from the _wuSnap tuple instead of _now.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using SysInfoWpf.Controls.Wizard;
using SysInfoWpf.Services;
using SysInfoWpf.Services.NewPc;
using SysInfoWpf.Services.Power;
using Wpf.Ui.Controls;

namespace SysInfoWpf.Views
{
    // ---------------------------------------------------------------------
    // Cài đặt cơ bản — toggle Windows + Tweaks System.
    // ---------------------------------------------------------------------
    internal sealed partial class NewPcSetupPanel : System.Windows.Controls.UserControl, IWizardFlow
    {
        /// <summary>
        /// Registers every toggle definition, then the executor that runs selected toggles, then
        /// starts state detection, so detection always sees the full definition list.
        /// </summary>
        private void BuildToggles()
        {
            // Passed by ref so each AddToggle call can read and advance the running order value,
            // starting at 100.
            int order = 100;
            AddToggle(ref order, new ToggleDef("win:hibernate", NewPcTab.Windows, "Ngủ đông (Hibernate)", "Hibernate",
                "Tắt để giải phóng tệp hiberfil.sys trên ổ C:", "Turn off to free hiberfil.sys on drive C:", false,
                () => ReadPower(i => i.IsHibernateEnabled),
                on => SystemRepairService.SetHibernateStateAsync(on),
                null, null, null, null, null, false, null));
            AddToggle(ref order, new ToggleDef("win:faststartup", NewPcTab.Windows, "Khởi động nhanh (Fast Startup)", "Fast Startup",
                "Tắt nếu máy cài song song hệ điều hành khác hoặc hay lỗi khi bật", "Turn off for dual boot or if the PC misbehaves after power-on", false,
                () => ReadPower(i => i.IsFastStartupEnabled),
                on => SystemRepairService.SetFastStartupStateAsync(on),
                null, null, null, null, null, false, null));
            // Sleep row: the writer only enables, the reason hook refuses a request to turn sleep
            // off, and S3Block supplies the machine-specific reason it cannot be done.
            AddToggle(ref order, new ToggleDef("win:sleeps3", NewPcTab.Windows, "Nút Sleep (chế độ ngủ)", "Sleep button",
                "Máy đã có thì hiện Đã có; chưa có thì EVVOVO ép bật, không bật được thì báo không hỗ trợ", "Shows Already when the PC has it; otherwise EVVOVO forces it on, or reports not supported", true,
                () => Task.Run<bool?>(() => SleepS3Service.Ready()),
                on => Task.Run(() => SleepS3Service.Enable()),
                null,
                S3Block,
                () => Task.Run<bool>(SleepS3Service.RestartPending),
                want => Task.FromResult<(string, string)?>(want ? null : ("EVVOVO không tắt chế độ ngủ của máy", "EVVOVO does not turn off the PC's sleep mode")),
                () => Task.Run<bool>(SleepS3Service.Fixable),
                true, null));
            // The reader reports on unless every dimming source is off, so a partly dimming screen
            // reads as on.
            AddToggle(ref order, new ToggleDef("win:autobright", NewPcTab.Windows, "Tự đổi độ sáng màn hình", "Automatic screen brightness",
                "Tắt = màn hình không tự sáng / tối theo ánh sáng phòng, theo nền sáng / tối (Intel DPST, AMD Vari-Bright), khi Tiết kiệm pin", "Off = the screen no longer brightens / dims with room light, light / dark content (Intel DPST, AMD Vari-Bright) or Energy Saver", true,
                ReadScreenDim,
                on => Task.Run(() =>
                {
                    // Item1 of the service result is an error text; any non-null value becomes an
                    // exception so the task faults and the run is seen as failed.
                    string error = on ? ScreenDimmingService.TurnOn().Item1 : ScreenDimmingService.TurnAllOff().Item1;
                    if (error != null) throw new InvalidOperationException(error);
                }),
                null, null,
                () => Task.Run(() => ScreenDimmingService.RestartPending),
                null, null, false, null));
            // The writer does nothing; the real work is the last lambda, which runs VnTimeLogic
            // and maps its outcome to a NewPcResult. Asking to turn it off is refused with a
            // reason.
            AddToggle(ref order, new ToggleDef(VnTimeId, NewPcTab.Windows, "Giờ Việt Nam (múi giờ UTC+7, chỉnh giờ chuẩn)", "Vietnam time (UTC+7 time zone, correct clock)",
                "Ép múi giờ Hà Nội, tắt tự đổi múi giờ, đồng bộ giờ chuẩn — kể cả khi Windows không tự cập nhật được", "Forces the Hanoi time zone, turns off automatic time zone and syncs the correct time — even when Windows cannot update it", false,
                ReadVnTime,
                _ => Task.CompletedTask,
                null, null, null,
                want => Task.FromResult<(string, string)?>(want ? null : ("EVVOVO không đổi sang múi giờ khác", "EVVOVO does not switch to another time zone")),
                null, true,
                _ => Task.Run(() =>
                {
                    var outcome = VnTimeLogic.Run(new VnTimeEnv());
                    return new NewPcResult(outcome.State, outcome.Vi, outcome.En);
                })));
            // On here means telemetry is sent, so the reader negates the disabled flag and the
            // writer passes the negated wish.
            AddToggle(ref order, new ToggleDef("win:telemetry", NewPcTab.Windows, "Gửi dữ liệu chẩn đoán (Telemetry)", "Diagnostic data (Telemetry)",
                "Tắt = giảm dữ liệu gửi về Microsoft", "Off = less data sent to Microsoft", false,
                () => ReadPower(i => !i.IsTelemetryDisabled),
                on => SystemRepairService.SetTelemetryStateAsync(!on),
                null, null, null, null, null, false, null));
            // Applicable only on builds 22000 and later, the Windows 11 builds; older systems get
            // an Unsupported block during detection.
            AddToggle(ref order, new ToggleDef("sys:classicmenu", NewPcTab.Tweaks, "Menu chuột phải kiểu cũ (Windows 10)", "Classic right-click menu (Windows 10)",
                "Bật = menu đầy đủ ngay, không qua \"Hiện thêm tùy chọn\"", "On = full menu at once, no \"Show more options\"", false,
                () => ReadSys(s => s.IsClassicContextMenuEnabled),
                on => SystemRepairService.SetClassicContextMenuStateAsync(on),
                () => Environment.OSVersion.Version.Build >= 22000,
                null, null, null, null, false, null));
            // Same inverted sense as telemetry: on means recording is active.
            AddToggle(ref order, new ToggleDef("sys:gamedvr", NewPcTab.Tweaks, "Ghi hình nền Game DVR", "Game DVR background recording",
                "Tắt = bớt tải khi chơi game", "Off = less load while gaming", false,
                () => ReadSys(s => !s.IsGameDvrDisabled),
                on => SystemRepairService.SetGameDvrStateAsync(!on),
                null, null, null, null, null, false, null));
            AddToggle(ref order, new ToggleDef("sys:dualboot", NewPcTab.Tweaks, "Giờ UTC khi cài song song Linux", "UTC clock for Linux dual boot",
                "Bật khi máy cài song song Linux để giờ không bị lệch", "Turn on when dual-booting Linux so the clock does not drift", true,
                () => ReadSys(s => s.IsDualBootTimeFixEnabled),
                on => SystemRepairService.SetDualBootTimeFixAsync(on),
                null, null, null, null, null, false, null));
            Executors.Add(new SysExecutor(IsToggleTask, RunToggleAsync));
            // Fire-and-forget: detection catches its own per-step failures and repaints when done.
            _ = DetectTogglesAsync();
        }

        /// <summary>
        /// Returns null when sleep can be enabled, or a Vietnamese/English reason pair when it
        /// cannot.
        /// </summary>
        private static Task<(string, string)?> S3Block()
        {
            return Task.Run<(string, string)?>(() =>
            {
                // Must run before AutoUndone is read, since the post-restart check is what can set
                // that flag.
                SleepS3Service.VerifyAfterReboot();
                if (SleepS3Service.AutoUndone)
                    return ("Đã tự hoàn tác: sau khởi động lại máy vẫn không có S3 — khởi động lại lần nữa để về Modern Standby", "Undone automatically: S3 was still missing after the restart — restart again to return to Modern Standby");
                // With no auto-undo, the reason comes from the support level and whether a fix is
                // possible.
                return SleepS3Logic.BlockReason(SleepS3Service.Support(), SleepS3Service.Fixable());
            });
        }

        /// <summary>
        /// Reports whether the zone, auto-zone setting and clock drift all meet the Vietnam time
        /// rule; a probe failure is logged and gives null (state unknown).
        /// </summary>
        private static Task<bool?> ReadVnTime()
        {
            return Task.Run<bool?>(() =>
            {
                try
                {
                    var (zone, autoZone, drift) = VnTimeEnv.Probe();
                    return VnTimeLogic.IsMet(zone, autoZone, drift);
                }
                catch (Exception ex)
                {
                    Diag.Silent("NewPc.toggle.vntime", ex);
                    return null;
                }
            });
        }

        /// <summary>
        /// Same error handling as ReadVnTime: any exception is logged quietly and the state becomes
        /// unknown.
        /// </summary>
        private static Task<bool?> ReadScreenDim()
        {
            return Task.Run<bool?>(() =>
            {
                try
                {
                    return !ScreenDimmingService.AllOff();
                }
                catch (Exception ex)
                {
                    Diag.Silent("NewPc.toggle.screendim", ex);
                    return null;
                }
            });
        }

        private async Task DetectTogglesAsync()
        {
            // Query current toggle states on background thread.
            var admin = ElevationService.IsElevated; // chay khong quyen ⇒ toggle khoa
            // Definitions are checked one at a time, each awaiting its own Block and Read before
            // the next starts.
            foreach (var def in _toggleDefs)
            {
                var task = Tasks.FirstOrDefault(t => t.Id == def.Id);
                // A definition with no matching task row is skipped.
                if (task == null) continue;

                // dieu kien may + he dieu hanh
                bool applicable = true;
                // A throwing applicability check is logged and the row is treated as applicable.
                try { applicable = def.Applicable?.Invoke() ?? true; } catch (Exception ex) { Diag.Silent("NewPc.toggle.applicable", ex); }
                // Priority: not applicable beats missing admin rights, which beats a definition's
                // own block reason; Block is only asked once the first two pass. Entries are only
                // added here, never removed.
                if (!applicable) _toggleBlock[def.Id] = new NewPcResult(NewPcState.Unsupported, "Máy này không có mục này", "Not available on this PC");
                else if (!admin) _toggleBlock[def.Id] = new NewPcResult(NewPcState.NeedsAction, "Cần quyền quản trị: mở EVVOVO bằng quyền quản trị", "Needs administrator rights: run EVVOVO as administrator");
                else if (def.Block != null) { try { var why = await def.Block(); if (why.HasValue) _toggleBlock[def.Id] = new NewPcResult(NewPcState.Unsupported, why.Value.Item1, why.Value.Item2); } catch (Exception ex) { Diag.Silent("NewPc.toggle.block", ex); } }

                // The reading is taken even for blocked rows; a failure stores null so the key
                // exists, which lets ToggleNowLine tell "could not read" apart from "still
                // checking".
                try { _now[def.Id] = await def.Read(); } catch (Exception ex) { Diag.Silent("NewPc.toggle.read", ex); _now[def.Id] = null; }
                // Each row refreshes as soon as its reading lands, unless a run is in progress.
                if (!Busy) ToggleRecalc(task);
            }
            // The power rule and full repaint run once after all rows are read, again only when
            // not Busy.
            if (!Busy) { EnforcePowerRule(); PaintAll(); }
        }

        /// <summary>
        /// A row is usable when it has no block and is neither NeedsAction nor Unsupported; an
        /// already selected row always counts as usable.
        /// </summary>
        private bool ToggleUsable(NewPcTask t)
        {
            bool usable = !_toggleBlock.ContainsKey(t.Id)
                && !(t.State == NewPcState.NeedsAction || t.State == NewPcState.Unsupported);
            return usable || t.Selected;
        }

        // Recompute hien/khong cho mot ban ghi tu bang da biet.
        private void ToggleRecalc(NewPcTask t)
        {
            if (Busy || !t.Toggle) return;
            // The Windows Update row has its own snapshot-based logic and skips the block and
            // reading paths below.
            if (t.Id == "wu:block") { WuRecalc(t); DropNoChange(t); return; }
            // Máy này KHÔNG thể làm mục này ⇒ hiện lý do và bỏ chọn.
            if (_toggleBlock.TryGetValue(t.Id, out var block)) { SetResult(t, block); t.Options.Remove("alreadyMet"); if (t.Selected) { t.Selected = false; if (_items.TryGetValue(t.Id, out var bi)) bi.Selected = false; } return; }
            // No entry, or a null reading, both show the row as still checking.
            if (!_now.TryGetValue(t.Id, out var now) || now == null)
            { t.Set(NewPcState.Pending, "Đang kiểm tra…", "Checking…"); return; }
            // Multi-part rows are judged by their parts; otherwise met means the reading equals
            // the wanted value. Example: reading true, WantOn false gives not met, so the row
            // becomes NeedsAction "Currently on".
            bool partsMode = _parts.TryGetValue(t.Id, out var parts) && parts.Count > 0; bool met = partsMode ? NewPcSystemLogic.PartsSatisfied(parts, t.WantOn) : now == t.WantOn;
            // PartsNow can return null, which is shown as "Partly on".
            bool? nowEff = partsMode ? NewPcSystemLogic.PartsNow(parts) : now;
            var (nsVi, nsEn) = nowEff == false ? ("Đang tắt", "Currently off") : nowEff == true ? ("Đang bật", "Currently on") : ("Bật một phần", "Partly on");
            t.Set(met ? NewPcState.Present : NewPcState.NeedsAction, nsVi, nsEn);
            DropNoChange(t); // dòng nào không đổi gì thì bỏ chọn
        }

        private void DropNoChange(NewPcTask t)
        {
            // Does nothing unless NewPcSystemLogic.DropUnchanged decides the row would change
            // nothing.
            if (!NewPcSystemLogic.DropUnchanged(t)) return;
            // Marks the row as already met and clears the matching item's selection so nothing
            // runs for it.
            t.Options["alreadyMet"] = "1";
            if (_items.TryGetValue(t.Id, out var item)) item.Selected = false;
        }

        private void WuRecalc(NewPcTask wu)
        {
            // When the snapshot flag in Item1 is false and the app is elevated, the row keeps its
            // current state.
            if (!_wuSnap.Item1 && ElevationService.IsElevated) return;
            var pre = NewPcSystemLogic.WuPrecheck(_wuSnap.Item2, _wuSnap.Item3, NewPcSystemLogic.AllowStore(wu), _wuSnap.Item4, _wuSnap.Item5);
            // Not wanting on, or a precheck outside NeedsAction/Present, shows the precheck result
            // as is.
            if (!wu.WantOn || pre.State is not (NewPcState.NeedsAction or NewPcState.Present)) { SetResult(wu, pre); return; }
            // Either of the two snapshot flags counts as blocked; the same pair decides the
            // current value in PrepareToggle.
            bool blocked = _wuSnap.Item4 || _wuSnap.Item5;
            wu.Set(blocked ? NewPcState.NeedsAction : NewPcState.Present, blocked ? "Đang bị chặn" : "Đang bật", blocked ? "Currently blocked" : "Currently on");
            DropNoChange(wu);
        }

        private string ToggleNowLine(NewPcTask t)
        {
            // A stored block reason wins, with its first letter capitalised; an empty reason falls
            // through to ResultLine below.
            if (_toggleBlock.TryGetValue(t.Id, out var blk)) { var why = L(blk.ReasonVi, blk.ReasonEn); if (why?.Length > 0) return char.ToUpper(why[0]) + why[1..]; }
            // Rows that are not NeedsAction or Present, or that are blocked, show their result
            // text instead of a current value.
            if (t.State is not (NewPcState.NeedsAction or NewPcState.Present) || _toggleBlock.ContainsKey(t.Id)) return ResultLine(t);
            // Prefixes the reason set by WuRecalc with "Now:", or shows nothing when it is empty.
            if (t.Id == "wu:block") return L(t.ReasonVi, t.ReasonEn).Length > 0 ? L("Hiện tại: " + t.ReasonVi, "Now: " + t.ReasonEn) : "";
            if (_now.TryGetValue(t.Id, out var now) && now != null)
            {
                // Mục ghép nhiều thành phần: hiện dòng theo từng thành phần thay vì "Đang bật" chung chung.
                if (_parts.TryGetValue(t.Id, out var grp) && grp.Count > 0)
                {
                    var gl = NewPcSystemLogic.PartsLine(grp);
                    return L(gl.Item1, gl.Item2);
                }
                return L(now == false ? "Hiện tại: Đang tắt" : "Hiện tại: Đang bật", now == false ? "Now: Off" : "Now: On");
            }
            // Tweak rows with no reading show their own subtitle.
            if (t.Id.StartsWith("tweak:", StringComparison.Ordinal)) return L(t.SubVi, t.SubEn);
            // A stored null reading means the read failed; no entry at all means detection has not
            // reached this row yet.
            return _now.ContainsKey(t.Id) ? L("Không đọc được trạng thái hiện tại", "Could not read the current state") : L("Đang kiểm tra…", "Checking…");
        }

        private string ToggleSubLine(NewPcTask t)
        {
            // The change preview is shown only for a selected, unblocked row still Pending,
            // Waiting or Failed; every other case shows the current-state line.
            if (!t.Selected || _toggleBlock.ContainsKey(t.Id) || (t.State is not (NewPcState.Pending or NewPcState.Waiting or NewPcState.Failed))) return ToggleNowLine(t);
            // Flags a partly-on multi-part row so the wording can differ from a plain "on".
            bool m = _parts.TryGetValue(t.Id, out var g) && g.Count > 0 && NewPcSystemLogic.PartsNow(g) == null; // 'đang bật một phần' phải khác 'đang bật'
            var (vi, en) = NewPcWording.ToggleChange(ToggleNow(t), m, t.WantOn);
            return L(vi, en);
        }

        private static string ResultLine(NewPcTask t)
        {
            string why = L(t.ReasonVi, t.ReasonEn);
            // Only NeedsAction and Unsupported rows with a non-empty reason show that reason;
            // everything else uses the generic status text.
            if ((t.State == NewPcState.NeedsAction || t.State == NewPcState.Unsupported) && why.Length > 0)
                return char.ToUpper(why[0]) + why[1..];
            return StatusText(t);
        }

        private (string Text, string Tone) ToggleBadge(NewPcTask t)
        {
            // No badge for unselected or already-met rows, nor for any state outside Pending,
            // Waiting and Failed.
            if (!t.Selected || t.State == NewPcState.Present) return ("", "");
            if (t.State is not (NewPcState.Pending or NewPcState.Waiting or NewPcState.Failed)) return ("", "");
            bool on = t.WantOn;
            // A known current value gives a from → to badge; an unknown one only names the target
            // state.
            return ToggleNow(t) is bool now
                ? (on ? L("Sẽ đổi: Tắt → Bật", "Will change: Off → On") : L("Sẽ đổi: Bật → Tắt", "Will change: On → Off"),
                   "warn")
                : (on ? L("Sẽ đổi sang Bật", "Will change to On") : L("Sẽ đổi sang Tắt", "Will change to Off"),
                   "warn");
        }

        private void PrepareToggle(NewPcTask t)
        {
            // For wu:block the current value is "not blocked" when the snapshot flag is set, else
            // unknown; other rows use their stored reading.
            bool? now = t.Id == "wu:block" ? (_wuSnap.Item1 ? !_wuSnap.Item4 && !_wuSnap.Item5 : (bool?)null)
                : _now.TryGetValue(t.Id, out var n1) ? n1 : (bool?)null;
            // A known reading is flipped, so a row read as on prepares to turn off; an unknown
            // reading falls back to DoOn.
            bool on = now != null ? now == false : t.DoOn;
            // Tweak rows with no reading instead want on unless NewPcSystemLogic.FeatureOff says
            // the feature is one that gets turned off.
            if (t.Id.StartsWith("tweak:", StringComparison.Ordinal) && now == null)
                on = !NewPcSystemLogic.FeatureOff(t.Id);
            t.Options["want"] = on ? "on" : "off";
            if (NewPcSystemLogic.FeatureOff(t.Id)) t.Options["sem"] = "x";
            // The choice is saved before the row is recomputed and the power rule re-applied, so
            // both see the stored want.
            SaveOptions(t);
            ToggleRecalc(t);
            EnforcePowerRule();
        }
    }
}
