/*
 * Handles the three-way toggle cards (on, off, leave alone) of the new-PC setup panel, then
 * applies and checks each chosen change. SetToggle writes the user's choice into the task's
 * Options, saves it, and calls EnforcePowerRule so fast startup stays consistent with the
 * hibernate choice before a refresh is queued. RunToggleAsync applies one toggle definition: it
 * checks rights, applicability and any refusal, reads the state, sets it and reads it back to pick
 * a result. VerifyPowerFinalAsync re-reads power settings after the job and may override results.
 * The _now dictionary of last-read states is shared by all of these.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SysInfoWpf.Controls.Wizard;
using SysInfoWpf.Services;
using SysInfoWpf.Services.NewPc;
using SysInfoWpf.Services.Power;
using WpfUi = Wpf.Ui.Controls;

namespace SysInfoWpf.Views
{
    /// <summary>
    /// Thiết lập máy mới: ba loại (bật, tắt, giữ) rồi chạy.
    /// </summary>
    internal sealed partial class NewPcSetupPanel : UserControl, IWizardFlow
    {
        /// <summary>
        /// Choice 0 means on, 1 means off, and 2 means leave the item alone, which deselects it.
        /// </summary>
        internal void SetToggle(PickCardItem it, int choice)
        {
            // Input is ignored while the panel is Busy.
            if (Busy) return;
            if (choice == 1 && (_toggleDefs.FirstOrDefault(d => d.Id == it.Id)?.OnOnly ?? false)) return; // mục bật một chiều: nút Tắt đã tắt, không thể đến đây
            // The battery card is handled separately: its task comes from BatteryCurrent rather
            // than the card's Tag, and this branch returns early.
            if (it.Id == BatteryCardId)
            {
                var bt = BatteryCurrent();
                if (bt == null) return;
                if (choice == 2) PickBattery(bt, false);
                else
                {
                    // Both the mode id and the want value are saved under OptKey(BatteryCardId),
                    // so the battery pick and its direction can be stored together.
                    bt.Options["want"] = choice == 0 ? "on" : "off";
                    Prefs?.Set<System.Collections.Generic.Dictionary<string, string>>(OptKey(BatteryCardId), new System.Collections.Generic.Dictionary<string, string>
                    { ["mode"] = bt.Id, ["want"] = bt.Options["want"] });
                    // Off marks the battery task Pending with a restore-defaults note; on re-reads
                    // the battery state instead.
                    if (choice == 1) bt.Set(NewPcState.Pending,
                        "sẽ khôi phục thiết lập nguồn mặc định của Windows",
                        "will restore the Windows default power settings");
                    else
                        RereadBattery();
                    PickBattery(bt, true);
                    QueueAutoSave();
                    return;
                }
            }
            else if (it.Tag is NewPcTask t)
            {
                // Every choice drops the alreadyMet option before the new want is recorded.
                t.Options.Remove("alreadyMet");
                if (choice == 2)
                {
                    // Leaving an item alone deselects it, but its options are still saved.
                    t.Selected = false;
                    SaveOptions(t);
                }
                else
                {
                    t.Options["want"] = choice == 0 ? "on" : "off";
                    // Tasks for which FeatureOff returns true also get the "sem" option set to
                    // "x".
                    if (NewPcSystemLogic.FeatureOff(t.Id)) t.Options["sem"] = "x";
                    SaveOptions(t);
                    t.Selected = true;
                }
                t.Touched = true;
                ToggleRecalc(t);
                // The Windows Update block card shows WuOnImpact when the want is on, otherwise
                // the text from WuImpact with the AllowStore result.
                if (t.Id == "wu:block")
                    SetImpact(t, t.WantOn ? WuOnImpact
                        : NewPcSystemLogic.WuImpact(NewPcSystemLogic.AllowStore(t)));
                it.Selected = t.Selected;
                Remember(t);
                SelectionChanged?.Invoke(t);
                // Runs after the change is recorded, so the fast-startup card can react to the new
                // hibernate choice.
                EnforcePowerRule();
                QueueRefresh();
            }
        }

        /// <summary>
        /// True only for the fast-startup task, and only when a hibernate task exists, is not
        /// blocked, and NewPcPowerRules reports fast startup locked for the hibernate choice and
        /// want.
        /// </summary>
        private bool FastStartupOnLocked(NewPcTask t)
        {
            if (t == null || t.Id != "win:faststartup") return false;
            var hb = Tasks.FirstOrDefault(x => x.Id == "win:hibernate");
            if (hb == null || _toggleBlock.ContainsKey(hb.Id)) return false;
            return NewPcPowerRules.FastStartupOnLocked(
                NewPcPowerRules.HibernateChosen(hb), hb.WantOn);
        }

        /// <summary>
        /// True when fast startup is selected with want on while hibernate is not selected and was
        /// last read as off.
        /// </summary>
        private bool FastStartupWillEnableHibernate(NewPcTask t)
        {
            if (t != null && t.Id == "win:faststartup" && t.Selected && t.WantOn)
            {
                var hb = Tasks.FirstOrDefault(x => x.Id == "win:hibernate");
                // If hibernate has never been read into _now, the result is false.
                if (hb != null && !hb.Selected && _now.TryGetValue(hb.Id, out var hbNow) && hbNow == false) return true;
            }
            return false;
        }

        /// <summary>
        /// Keeps the fast-startup task consistent with the hibernate task, changing only fast
        /// startup.
        /// </summary>
        private void EnforcePowerRule()
        {
            var hb = Tasks.FirstOrDefault(x => x.Id == "win:hibernate");
            var fs = Tasks.FirstOrDefault(x => x.Id == "win:faststartup");
            // Nothing happens if either task is missing or blocked, or if neither is selected.
            if (hb == null || fs == null || _toggleBlock.ContainsKey(hb.Id) || _toggleBlock.ContainsKey(fs.Id)) return;
            if (!hb.Selected && !fs.Selected) return;

            // fsNow keeps its default value when fast startup has not been read yet.
            _now.TryGetValue(fs.Id, out var fsNow);
            var pick = NewPcPowerRules.ResolveFastStartup(
                NewPcPowerRules.HibernateChosen(hb), hb.WantOn, fs.Selected, fs.WantOn, fsNow);
            // The task is rewritten only when the resolver reports a change, so repeated calls
            // make no further changes.
            if (!pick.Changed) return;

            fs.Options.Remove("alreadyMet");
            fs.Options["want"] = pick.WantOn ? "on" : "off";
            SaveOptions(fs);
            fs.Selected = pick.Selected;
            ToggleRecalc(fs);
            // The card is updated only when one exists for the fast-startup id.
            if (_items.TryGetValue(fs.Id, out var card)) card.Selected = fs.Selected;
            Remember(fs);
            SelectionChanged?.Invoke(fs);
            // The user is told, in both languages, that fast startup depends on hibernate.
            var (vi, en) = NewPcPowerRules.FastStartupNeedsHibernate;
            Say(vi, en);
            QueueRefresh();
        }

        /// <summary>
        /// After the job, re-reads screen dimming, hibernate and fast startup, stores the readings
        /// in _now, and lets FinalCheck replace a task's result when it returns one.
        /// </summary>
        private async Task VerifyPowerFinalAsync()
        {
            // The dimming check runs only if a battery task succeeded; the reading goes into _now
            // even when no autobright task is in the job.
            if (_job.Any(t => t.Id.StartsWith("battery:", StringComparison.Ordinal) && t.State == NewPcState.Success))
            {
                try
                {
                    var dim = await ReadScreenDim();
                    _now["win:autobright"] = dim;
                    var ab = _job.FirstOrDefault(t => t.Id == "win:autobright");
                    if (ab != null)
                    {
                        var res = NewPcPowerRules.FinalCheck("win:autobright", ab.State, ab.WantOn, dim, false);
                        if (res.HasValue)
                        {
                            SetResult(ab, res.Value);
                            Paint(ab);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure here is logged silently, and the hibernate and fast-startup check
                    // still runs.
                    Diag.Silent("NewPc.autobright.final", ex);
                }
            }

            // Only interacting tasks that ended Present or Success are rechecked; if there are
            // none, nothing is read.
            var ran = _job.Where(t => NewPcPowerRules.InteractingIds.Contains(t.Id)
                                      && (t.State == NewPcState.Present || t.State == NewPcState.Success)).ToList();
            if (ran.Count == 0) return;

            PowerStorageTweaksInfo info;
            try
            {
                info = await SystemRepairService.GetPowerStorageTweaksInfoAsync();
            }
            catch (Exception ex)
            {
                Diag.Silent("NewPc.power.final", ex);
                return;
            }
            // A null result leaves every task result unchanged.
            if (info == null) return;

            bool fastWanted = _job.Any(t => t.Id == "win:faststartup" && t.WantOn);
            foreach (var task in ran)
            {
                // Any task other than hibernate takes the fast-startup flag.
                bool isOn = task.Id == "win:hibernate" ? info.IsHibernateEnabled : info.IsFastStartupEnabled;
                _now[task.Id] = isOn;
                var res = NewPcPowerRules.FinalCheck(task.Id, task.State, task.WantOn, isOn, fastWanted);
                if (res.HasValue)
                {
                    SetResult(task, res.Value);
                    Paint(task);
                }
            }
        }

        /// <summary>
        /// Vietnamese and English impact text for the Windows Update card when it is set to on.
        /// </summary>
        private static (string, string) WuOnImpact =>
            ("Bật lại Windows Update (gỡ chặn của EVVOVO, tắt Guard) để Windows tải bản vá và driver. Chạy đầu phiên.",
             "Turns Windows Update back on (removes the EVVOVO block, turns off Guard) so Windows can download patches and drivers. Runs first.");

        /// <summary>
        /// Returns NeedsAction, Unsupported, Present, Success, NeedsReboot or Failed, depending on
        /// how far the steps get and what the read-back shows.
        /// </summary>
        private async Task<NewPcResult> RunToggleAsync(NewPcTask t, IProgress<string> log, CancellationToken ct)
        {
            // First throws if no definition matches the task id.
            var d = _toggleDefs.First(x => x.Id == t.Id);
            // Rights are checked before any read, so without elevation nothing is touched.
            if (!ElevationService.IsElevated)
                return new NewPcResult(NewPcState.NeedsAction,
                    "Cần quyền quản trị: mở EVVOVO bằng quyền quản trị",
                    "Needs administrator rights: run EVVOVO as administrator");
            // A definition with no Applicable check counts as applicable.
            if (d.Applicable != null && !d.Applicable())
                return new NewPcResult(NewPcState.Unsupported, "Máy này không có mục này", "Not available on this PC");

            bool want = t.WantOn;
            // Refuse can veto the change and supplies its own bilingual reason.
            if (d.Refuse != null)
            {
                var no = await d.Refuse(want);
                if (no.HasValue)
                    return new NewPcResult(NewPcState.Unsupported, no.Value.Item1, no.Value.Item2);
            }

            // If the current state already equals the want, Present is returned and nothing is
            // written.
            var before = await d.Read();
            if (before == want)
                return new NewPcResult(NewPcState.Present,
                    want ? "Đã bật sẵn" : "Đã tắt sẵn",
                    want ? "Already on" : "Already off");

            // Cancellation is checked only here, before any change; later steps do not observe it.
            ct.ThrowIfCancellationRequested();

            // Definitions with a Run delegate return its result as is; only the read-back is
            // stored.
            if (d.Run != null)
            {
                log?.Report(L(t.Vi + ": đang thực hiện", t.En + ": working"));
                var rr = await d.Run(want);
                _now[t.Id] = await d.Read();
                return rr;
            }

            // The pending-fix state is read before the change so it can be compared afterward.
            bool fixBefore = d.FixPending != null && await d.FixPending();
            log?.Report(want
                ? L(t.Vi + ": đang bật", t.En + ": turning on")
                : L(t.Vi + ": đang tắt", t.En + ": turning off"));

            (string, string)? err = null;
            // An exception from Set is caught so the read-back still decides the result.
            try
            {
                await d.Set(want);
            }
            catch (Exception ex)
            {
                err = Diag.UserReasonBoth(ex);
                Diag.Silent("NewPc.toggle." + t.Id, ex);
            }

            var after = await d.Read();
            _now[t.Id] = after;
            if (after == want)
            {
                // A restart is needed when NeedsRestart is set and either there is no RestartNow
                // check or it returns true.
                bool reboot = d.NeedsRestart && (d.RestartNow == null || await d.RestartNow());
                return reboot
                    ? new NewPcResult(NewPcState.NeedsReboot, "Đã đổi, cần khởi động lại để có hiệu lực", "Changed; restart needed to take effect")
                    : new NewPcResult(NewPcState.Success,
                        want ? "Đã bật, đọc lại khớp" : "Đã tắt, đọc lại khớp",
                        want ? "Turned on, read-back matches" : "Turned off, read-back matches");
            }

            // A read-back mismatch can still mean NeedsReboot if Set did not throw and a fix was
            // pending before, as FixAwaitsReboot decides.
            if (!err.HasValue && fixBefore)
            {
                bool fixAfter = await d.FixPending();
                bool restartNow = d.RestartNow != null && await d.RestartNow();
                if (SleepS3Logic.FixAwaitsReboot(fixBefore, fixAfter, restartNow))
                    return new NewPcResult(NewPcState.NeedsReboot, "Đã đổi, cần khởi động lại để có hiệu lực", "Changed; restart needed to take effect");
            }

            // Otherwise it fails, giving the exception's reason if there was one, or else the
            // unchanged read-back.
            return err.HasValue
                ? new NewPcResult(NewPcState.Failed, "Không đổi được: " + err.Value.Item1, "Could not change it: " + err.Value.Item2)
                : new NewPcResult(NewPcState.Failed, "Đọc lại: trạng thái chưa đổi", "Read-back: the state did not change");
        }
    }
}
