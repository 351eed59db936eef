using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SysInfoWpf.Services;
using SysInfoWpf.Services.NewPc;
using SysInfoWpf.Services.Prefs;
using static SysInfoWpf.Services.TweakLogic;

namespace SysInfoWpf.Views;

// Windows Update on/off card (task plan) and battery mode picking.
internal sealed partial class NewPcSetupPanel
{
    // Windows Update on/off card (task plan).
    private async Task<NewPcResult> RunWuAsync(NewPcTask t, IProgress<string>? log, CancellationToken ct)
    {
        // A WantOn task takes the unblock path, and nothing below runs for it.
        if (t.WantOn) return await RunWuOnAsync(log, ct);
        if (NewPcSystemLogic.PostInstallGate(Tasks, false) is { } gate) return gate;
        var allowStore = NewPcSystemLogic.AllowStore(t);
        var (st, snap) = await CheckWuAsync(allowStore);
        _wuSnap = snap;
        // Only Pending goes on to write. Any other state from the check is returned as it is,
        // but the snapshot above is still kept.
        if (st.State != NewPcState.Pending) return st;

        ct.ThrowIfCancellationRequested();
        log?.Report(allowStore ? L("Windows Update: chặn, giữ Microsoft Store", "Windows Update: blocking, keeping Microsoft Store")
                               : L("Windows Update: chặn cứng cả Microsoft Store", "Windows Update: hard-blocking, including Microsoft Store"));
        (string vi, string en)? err = null;
        // The write error is caught so the read-back below always runs. Task.Run unwraps the
        // returned Task, so its exception reaches this catch.
        try { await Task.Run(() => allowStore ? WindowsUpdateControlService.BlockSoftAsync() : WindowsUpdateControlService.BlockHardAsync()); }
        catch (Exception ex) { err = Diag.UserReasonBoth(ex); log?.Report(L(err.Value.vi, err.Value.en)); }
        // A failed write may have changed nothing: re-read and report the real state.
        var after = await Task.Run(WindowsUpdateControlService.Read);
        _wuSnap = (true, true, _wuSnap.Item3, after.HardBlocked, after.StoreFriendlyBlocked);
        _wuGuard = after.GuardEnabled;
        var v = NewPcSystemLogic.WuVerify(allowStore, after.HardBlocked, after.StoreFriendlyBlocked, after.HardPartial);
        // A write error fails the task only when the read-back does not verify. If the state reads
        // back as blocked despite the exception, the result is Success.
        return err == null || v.State == NewPcState.Success ? v
            : new NewPcResult(NewPcState.Failed, v.ReasonVi + " (" + err.Value.vi + ")", v.ReasonEn + " (" + err.Value.en + ")");
    }

    // Turning Windows Update back ON. Reads the real state first, so a block that is
    // already gone says so instead of being "applied" again, and the result is read
    // back after the write. Admin only.
    private async Task<NewPcResult> RunWuOnAsync(IProgress<string>? log, CancellationToken ct)
    {
        if (!ElevationService.IsElevated)
            return NewPcSystemLogic.WuPrecheck(false, false, true, false, false);

        var before = await Task.Run(WindowsUpdateControlService.Read);
        // With all five flags clear there is nothing to undo. Present is returned and nothing is
        // written.
        if (!before.Blocked && !before.HardBlocked && !before.StoreFriendlyBlocked && !before.ServiceDisabled && !before.AutoPolicyOff)
            return new NewPcResult(NewPcState.Present, "Windows Update đang bật sẵn", "Windows Update is already on");

        ct.ThrowIfCancellationRequested();
        log?.Report(L("Windows Update: đang bật lại", "Windows Update: turning back on"));
        (string vi, string en)? err = null;
        try
        {
            await Task.Run(async () =>
            {
                // A guard that fails to turn off is logged and ignored, so the unblock is still
                // attempted.
                try { await WindowsUpdateControlService.DisableGuardAsync(); }
                catch (Exception ex) { Diag.Silent("NewPc.wu.guard", ex); }
                return await WindowsUpdateControlService.UnblockHardAsync(false);
            });
        }
        catch (Exception ex) { err = Diag.UserReasonBoth(ex); }
        // Re-read for the real end state.
        var after = await Task.Run(WindowsUpdateControlService.Read);
        _wuSnap = (true, true, _wuSnap.Item3, after.HardBlocked, after.StoreFriendlyBlocked);
        _wuGuard = after.GuardEnabled;
        // Success is judged from the read-back alone, even when the write threw.
        if (!after.HardBackup && !after.Blocked && !after.AutoPolicyOff && !after.ServiceDisabled)
            return new NewPcResult(NewPcState.Success, "Đã bật lại Windows Update, đọc lại khớp", "Windows Update is back on, read-back matches");
        // The write error is shown only when the read-back still finds a block.
        return err.HasValue
            ? new NewPcResult(NewPcState.Failed, "Chưa bật lại được Windows Update: " + err.Value.vi, "Could not turn Windows Update back on: " + err.Value.en)
            : new NewPcResult(NewPcState.Failed, "Đọc lại: Windows Update vẫn bị chặn một phần (chính sách hoặc phần mềm khác)", "Read-back: Windows Update is still partly blocked (a policy or other software)");
    }

    // The battery mode the switch works on: the last pick, else the main card.
    private NewPcTask? BatteryCurrent() => _batPick ?? _batModes.FirstOrDefault();

    // Picks one battery mode; the others are deselected.
    private void PickBattery(NewPcTask? cur, bool on)
    {
        if (cur == null) return;
        // The pick is kept even when switching off, so the switch stays on this card.
        _batPick = cur;
        foreach (var m in _batModes)
        {
            // Only the picked mode can end up selected, and only if it is plannable or already
            // selected. With on false, every mode is deselected.
            var want = on && ReferenceEquals(m, cur) && (m.Plannable || m.Selected);
            if (m.Selected == want) continue;
            m.Selected = want;
            m.Touched = true;
            Remember(m);
        }
        // This must run after selection changes, so newly deselected modes lose their saved
        // target.
        BatteryDropRestore();
        SelectionChanged?.Invoke(cur);
        QueueRefresh();
    }

    // Unselected modes that do not target On forget their saved target state.
    private void BatteryDropRestore()
    {
        var dropped = false;
        // Remove returns true only when the key existed, so the re-read happens only if something
        // was dropped.
        foreach (var task in _batModes.Where(m => !m.Selected && !m.WantOn))
            dropped |= task.Options.Remove("want");
        if (dropped) RereadBattery();
    }

    private void SyncBatteryPick()
    {
        var picked = _batModes.FirstOrDefault(m => m.Selected);
        // The first selected mode wins. With none selected, the previous pick stays.
        if (picked != null) _batPick = picked;
        RereadBattery();
    }

    private void RereadBattery()
    {
        // This is skipped during a run, without a battery, or with no cards. Index 0 is the main
        // card and the rest are the modes. The call is not awaited.
        if (!Busy && _hasBattery && _batModes.Count > 0)
            DetectBatteryAsync(_batModes[0], _batModes.Skip(1).ToList());
    }
}
