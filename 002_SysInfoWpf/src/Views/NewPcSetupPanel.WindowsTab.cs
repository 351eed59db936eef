using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using SysInfoWpf.Controls.Wizard;
using SysInfoWpf.Services;
using SysInfoWpf.Services.NewPc;
using SysInfoWpf.Services.Partition;

namespace SysInfoWpf.Views;

internal sealed partial class NewPcSetupPanel
{
    // Marks a card as an AI suggestion when it is an AI-only hit for the current query.
    private void FoundBadge(PickCardItem it)
    {
        var q = (Host?.Search.Text ?? "").Trim();
        if (q.Length == 0 || it.Badge.Length > 0) return;
        var pkg = NewPcCatalogSearch.PackageOf(it.Tag as NewPcTask);
        // Results found for an earlier query are ignored. The search box may have changed since
        // the lookup ran.
        if (pkg is null || _foundQ != q || !_foundBy!.TryGetValue(pkg, out var hit) || !hit.Info.AiOnly) return;
        if (CardText(it, q)) return; // the name or description already proves why it is here
        it.Badge = L("✦ Gợi ý AI", "✦ AI suggestion");
        it.BadgeTone = "";
    }

    // Picking an AI-only result adds its catalogue entry as a forced pick, then selects the
    // task that came out of it.
    private void PickFound(PickCardItem it)
    {
        var pkg = NewPcCatalogSearch.PackageOf(it.Tag as NewPcTask);
        if (pkg is null || !_foundTasks.TryGetValue(pkg, out var f)) return;
        // Removed before applying, so a second pick of the same card finds nothing and adds no
        // duplicate.
        _foundTasks.Remove(pkg);
        ApplyPicked([NewPcCatalogSearch.Entry(f.Found)], new HashSet<string>(StringComparer.OrdinalIgnoreCase) { f.Found.Id }, true);
        var t = NewPcPlan.FindByPackage(Tasks, pkg);
        if (t is not null) SelectionChanged?.Invoke(t);
    }

    // Software chip only, and only while the box still holds the query the list belongs to:
    // ranked cards sort by their rank, unranked ones follow; ties keep their original order.
    private IEnumerable<PickCardItem> ReorderFound(string q, IEnumerable<PickCardItem> list)
    {
        if (_chip != ChipSw || q.Length == 0 || _foundQ != q || _found!.Count == 0) return list;
        // A negative rank means unranked. Mapping it to int.MaxValue puts those cards last, and
        // ToList fixes the order once.
        return list.Select((it, i) => (It: it, Pos: i, Rank: FoundRank(it, q)))
            .OrderBy(x => x.Rank < 0 ? int.MaxValue : x.Rank).ThenBy(x => x.Pos).Select(x => x.It).ToList();
    }

    /// <summary>
    /// Adapts a pair of delegates to INewPcExecutor, so each system task brings its own matcher and
    /// runner.
    /// </summary>
    private sealed class SysExecutor(System.Func<NewPcTask, bool> owns, System.Func<NewPcTask, IProgress<string>?, CancellationToken, Task<NewPcResult>> run) : INewPcExecutor
    {
        public bool Handles(NewPcTask task) => owns(task);
        public Task<NewPcResult> RunAsync(NewPcTask task, IProgress<string>? log, CancellationToken ct) => run(task, log, ct);
    }

    /// <summary>
    /// Null subtitles become empty strings. Every task built here is marked as a system task.
    /// </summary>
    private static NewPcTask SysTask(string id, string icon, NewPcTab tab, NewPcStage stage, int order, string vi, string en, string subVi, string subEn, bool toggle = false, bool doOn = true, bool restart = false)
        => new() { Id = id, IconKey = icon, Tab = tab, Stage = stage, Order = order, Vi = vi, En = en, SubVi = subVi ?? "", SubEn = subEn ?? "", SystemTask = true, Toggle = toggle, DoOn = doOn, NeedsRestart = restart };

    private static void SetImpact(NewPcTask t, (string Vi, string En) s)
    {
        t.ImpactVi = s.Vi;
        t.ImpactEn = s.En;
    }

    private static void SetResult(NewPcTask t, NewPcResult r) => t.Set(r.State, r.ReasonVi, r.ReasonEn);

    // The Windows drive need not be C:. Falls back to C: when the variable is missing.
    private static string SystemDrive
    {
        get
        {
            return Environment.GetEnvironmentVariable("SystemDrive") ?? "C:";
        }
    }

    private void RereadWindows()
    {
        // Skipped during a run so detection cannot overwrite states the run is still producing.
        if (!Busy) _ = DetectWindowsAsync(_bl!, _wu!);
    }

    private void BuildWindows()
    {
        _bl = SysTask("bitlocker:os", "bitlocker", NewPcTab.Windows, NewPcStage.BitLocker, 0, "BitLocker", "BitLocker",
            "Tắt = giải mã ổ Windows, chặn Windows tự mã hóa, chặn mã hóa ổ USB, ẩn mục BitLocker ở menu chuột phải. Ổ dữ liệu giữ nguyên",
            "Off = decrypts the Windows drive, stops automatic encryption, blocks USB drive encryption, hides BitLocker from the right-click menu. Data drives are left as they are",
            toggle: true, doOn: false);
        LoadOptions(_bl);
        _bl.Set(NewPcState.Pending, "Đang kiểm tra…", "Checking…");
        Tasks.Add(_bl);
        // The executor claims a task only by its exact id.
        Executors.Add(new SysExecutor(t => t.Id == "bitlocker:os", RunBitLockerAsync));

        _wu = SysTask("wu:block", "wu", NewPcTab.Windows, NewPcStage.WindowsUpdate, 0, "Windows Update", "Windows Update",
            "Tắt = chặn hẳn sau khi cài xong; Bật = bật lại đầu phiên",
            "Off = blocks it after setup; On = turns it back on at the start",
            toggle: true, doOn: false);
        // Ticked is the value in place before LoadOptions runs, so the store stays allowed unless
        // LoadOptions changes it.
        _wu.Options["allowStore"] = "1";
        LoadOptions(_wu);
        // The impact text depends on direction. On uses the fixed text, while Off describes the
        // block with or without the store.
        SetImpact(_wu, _wu.WantOn ? WuOnImpact : NewPcSystemLogic.WuImpact(NewPcSystemLogic.AllowStore(_wu)));
        _wu.Set(NewPcState.Pending, "Đang kiểm tra…", "Checking…");
        Tasks.Add(_wu);
        Executors.Add(new SysExecutor(t => t.Id == "wu:block", RunWuAsync));
        _ = DetectWindowsAsync(_bl, _wu);
    }

    private void WuOptions(StackPanel body, NewPcTask wu)
    {
        var storeLabel = L("Vẫn cho phép tải ứng dụng từ Microsoft Store", "Still allow app downloads from Microsoft Store");
        var store = new CheckBox
        {
            Content = storeLabel,
            IsChecked = NewPcSystemLogic.AllowStore(wu),
            IsEnabled = !Busy,
            Margin = new Thickness(0, 2, 0, 4),
        };
        AutomationProperties.SetName(store, storeLabel);
        body.Children.Add(store);
        body.Children.Add(Note(L(
            "Tích: chặn Windows Update, Microsoft Store vẫn tải và cập nhật ứng dụng. Bỏ tích: chặn cứng cả Microsoft Store.",
            "Ticked: Windows Update is blocked, Microsoft Store still downloads and updates apps. Unticked: Microsoft Store is hard-blocked too.")));
        var now = Note("");
        var guard = Note("");
        body.Children.Add(now);
        body.Children.Add(guard);
        store.Click += (_, _) =>
        {
            // While the guard reported by the last read is on, or a run is in progress, ticking
            // changes neither the option nor the plan.
            if (_wuGuard || Busy) return;
            // An indeterminate or null check state counts as unticked, which means the store is
            // hard-blocked as well.
            wu.Options["allowStore"] = store.IsChecked == true ? "1" : "0";
            SetImpact(wu, wu.WantOn ? WuOnImpact : NewPcSystemLogic.WuImpact(store.IsChecked == true));
            SaveOptions(wu);
            ToggleRecalc(wu);
            WuNowText();
            SelectionChanged?.Invoke(wu);
            QueueRefresh();
        };
        WuNowText();

        body.Children.Add(ToolsButton("Update", RereadWindows));

        // The state now with the plan, and the Guard line (NewPcSystemLogic); the option stays
        // locked while the Update guard is on. Both take "selected" as "block"; with "Bật" picked
        // only the state now is shown (the impact text carries the plan).
        void WuNowText()
        {
            bool block = wu.Selected && !wu.WantOn;
            var st = NewPcSystemLogic.WuStateLine(_wuSnap.Item1, _wuSnap.Item4, _wuSnap.Item5, block, NewPcSystemLogic.AllowStore(wu));
            var gl = NewPcSystemLogic.WuGuardLine(_wuSnap.Item1, _wuGuard, block);
            now.Text = L(st.Vi, st.En);
            if (wu.Selected && wu.WantOn) now.Text = now.Text.Split(" · ")[0];
            guard.Text = L(gl.Vi, gl.En);
            guard.Visibility = guard.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            store.IsEnabled = !Busy && !_wuGuard;
        }
    }

    private void BitLockerOptions(StackPanel body, NewPcTask t)
    {
        var need = L(t.ImpactVi, t.ImpactEn);
        body.Children.Add(Note(ToggleNowLine(t), 13));
        if (_parts.TryGetValue(t.Id, out var parts))
            foreach (var p in parts)
                body.Children.Add(Note(L(
                    p.On ? "• " + p.Vi + ": Đang bật" : "• " + p.Vi + ": Đang tắt",
                    p.On ? "• " + p.En + ": On" : "• " + p.En + ": Off")));
        // Spells out exactly what the switch covers, whatever its state.
        body.Children.Add(Note(L(t.SubVi, t.SubEn)));
        if (need.Length > 0) body.Children.Add(Note(need));
        body.Children.Add(ToolsButton("BitLocker", RereadWindows));
    }

    private async Task DetectWindowsAsync(NewPcTask bl, NewPcTask wu)
    {
        try
        {
            var (bp, vol, powered, wakeFree) = await CheckBitLockerAsync();
            var parts = await BlPartsAsync(vol, powered);
            var (wp, snap) = await CheckWuAsync(NewPcSystemLogic.AllowStore(wu));
            // A run may have started while detection was awaiting. Its fresher results must not be
            // overwritten, so this stale pass is dropped.
            if (Busy) return;
            // The order sets priority: missing rights first, then the precheck reason when there
            // is nothing to list, then user protection. Only when none of these apply is the block
            // lifted.
            if (!ElevationService.IsElevated) _toggleBlock[bl.Id] = new NewPcResult(NewPcState.NeedsAction, "Cần quyền quản trị: mở EVVOVO bằng quyền quản trị", "Needs administrator rights: run EVVOVO as administrator");
            else if (parts.Count == 0) _toggleBlock[bl.Id] = bp;
            else if (NewPcSystemLogic.BitLockerUserProtected(vol) is { } keep) _toggleBlock[bl.Id] = keep;
            else _toggleBlock.Remove(bl.Id);
            _parts[bl.Id] = parts;
            // The switch reads On as soon as any single part is on, so Off means every listed part
            // is off.
            _now[bl.Id] = parts.Any(x => x.On);
            ToggleRecalc(bl);
            if (vol is not null)
            {
                var (onBat, lid, _) = DiskPartitionSafetyGuard.Power();
                SetImpact(bl, NewPcSystemLogic.BitLockerDetail(vol, powered, onBat, lid, wakeFree));
            }
            _wuSnap = snap; SetResult(wu, wp);
            WuRecalc(wu);
            PaintAll();
        }
        catch (Exception ex) { Diag.Silent("NewPc.detectWindows", ex); }
    }

    // A failed scan (WMI error or timeout) yields no rows, which the planner reads as
    // "tool could not scan".
    private static async Task<List<BlVolume>?> ScanBitLockerQuietAsync()
    {
        try { return await BitLockerService.ScanStatusAsync(); }
        catch (Exception ex) { Diag.Silent("NewPc.bitlocker.scan", ex); return null; }
    }

    // Without elevation nothing is read and the precheck reports the missing rights.
    private static async Task<(NewPcResult Parts, BlVolume? Vol, bool Powered, bool WakeFree)> CheckBitLockerAsync()
    {
        // No scan is made without elevation. The volume is null and both flags are false.
        if (!ElevationService.IsElevated) return (NewPcSystemLogic.BitLockerPrecheck(false, false, false, null), null, false, false);
        var vols = await ScanBitLockerQuietAsync();
        var managed = await Task.Run(WindowsUpdateControlService.DetectManagement) == WuOpenPlanner.Management.Managed;
        var os = NewPcSystemLogic.OsVolume(vols, SystemDrive);
        // True only when some non-Windows volume has auto-unlock. A failed scan (null) gives
        // false.
        var auto = vols?.Any(v => v.VolumeType != 0 && v.AutoUnlock) == true;
        // The Powered slot carries the managed flag, not a power reading, and callers pass it on
        // as BlPartsAsync's managed argument.
        return (NewPcSystemLogic.BitLockerPrecheck(true, vols is not null, managed, os), os, managed, auto);
    }

    private static bool BlApplicable(BitLockerService.Block b)
    {
        try { return BitLockerService.IsApplicable(b); }
        catch (Exception ex) { Diag.Silent("NewPc.toggle.applicable", ex); return false; }
    }

    // A rule is worth listing only when this Windows actually carries it and its state can be read.
    private static async Task<List<NewPcSystemLogic.TogglePart>> BlPartsAsync(BlVolume? os, bool managed)
    {
        var ps = new List<NewPcSystemLogic.TogglePart>();
        if (os is not null)
        {
            var st = BitLockerLogic.StateOf(os);
            // With Group Policy management the app never writes BitLocker state, so the switch
            // must not claim a drive section it cannot actually change.
            if (st != BitLockerLogic.DriveState.Unknown && (!managed || st == BitLockerLogic.DriveState.Off))
                ps.Add(new NewPcSystemLogic.TogglePart("Mã hóa ổ Windows", "Windows drive encryption",
                    st != BitLockerLogic.DriveState.Off,
                    st == BitLockerLogic.DriveState.Encrypted || st == BitLockerLogic.DriveState.Encrypting ||
                    st == BitLockerLogic.DriveState.EncryptPaused || st == BitLockerLogic.DriveState.Locked));
        }
        foreach (var (b, vi, en) in BlBlocks)
        {
            if (!BlApplicable(b)) continue;
            // A block whose state cannot be read is left out rather than shown with a guessed
            // value.
            if (await ReadBl(b) is not bool o) continue;
            ps.Add(new NewPcSystemLogic.TogglePart(vi, en, o, true));
        }
        return ps;
    }

    // Off = every applicable block plus decrypting the Windows drive; On = the blocks only.
    // Each block is read back after it is set, so "Done" means the state really changed.
    private async Task<NewPcResult> RunBitLockerAsync(NewPcTask t, IProgress<string>? log, CancellationToken ct)
    {
        if (!ElevationService.IsElevated)
            return new NewPcResult(NewPcState.NeedsAction, "Cần quyền quản trị: mở EVVOVO bằng quyền quản trị", "Needs administrator rights: run EVVOVO as administrator");
        var want = t.WantOn;
        // Turning off stops here when the Windows drive is protected by the user.
        if (!want && NewPcSystemLogic.BitLockerUserProtected((await CheckBitLockerAsync()).Vol) is { } hand)
        {
            log?.Report(L(hand.ReasonVi, hand.ReasonEn));
            return hand;
        }
        var parts = new List<(string Vi, string En, NewPcResult R)>();
        foreach (var (b, vi, en) in BlBlocks)
        {
            if (!BlApplicable(b)) continue;
            ct.ThrowIfCancellationRequested();
            // A block already at the wanted value is not written, and it counts as Present rather
            // than Success.
            if (await ReadBl(b) == want) { parts.Add((vi, en, new NewPcResult(NewPcState.Present, "", ""))); continue; }
            log?.Report(want ? L(vi + ": đang bật", en + ": turning on") : L(vi + ": đang tắt", en + ": turning off"));
            (string Vi, string En)? err = null;
            try { await SetBl(b, want); }
            catch (Exception ex) { err = Diag.UserReasonBoth(ex); Diag.Silent("NewPc.bitlocker.block", ex); }
            // Read-back decides the outcome: a setter that reports success without moving the
            // value shows as Failed instead of a quiet Done.
            parts.Add((vi, en, (await ReadBl(b)) == want
                ? new NewPcResult(NewPcState.Success, "đọc lại khớp", "read-back matches")
                : err is { } e
                    ? new NewPcResult(NewPcState.Failed, "không đổi được: " + e.Vi, "could not change it: " + e.En)
                    : new NewPcResult(NewPcState.Failed, "đọc lại: trạng thái chưa đổi", "read-back: the state did not change")));
        }
        // Decryption runs only for Off and only after every block has been handled. Its result
        // joins the parts that CombineParts merges.
        if (!want)
            parts.Add(("Mã hóa ổ Windows", "Windows drive encryption", await DecryptOsAsync(t, log, ct)));
        // Re-reads everything after the run so the options panel lists the post-run state rather
        // than the pre-run one.
        var post = await CheckBitLockerAsync();
        _parts[t.Id] = await BlPartsAsync(post.Vol, post.Powered);
        _now[t.Id] = _parts[t.Id].Any(x => x.On);
        return NewPcSystemLogic.CombineParts(parts);
    }

    // Turns BitLocker off on the Windows drive, then re-scans a few times to see the
    // decryption under way.
    private async Task<NewPcResult> DecryptOsAsync(NewPcTask t, IProgress<string>? log, CancellationToken ct)
    {
        var checkedS = await CheckBitLockerAsync();
        if (checkedS.Vol is not null)
        {
            var (od, ol, _) = DiskPartitionSafetyGuard.Power();
            SetImpact(t, NewPcSystemLogic.BitLockerDetail(checkedS.Vol, checkedS.Powered, od, ol, checkedS.WakeFree));
        }
        // Any precheck state other than Pending means decryption cannot start, so that precheck
        // result is returned as the outcome unchanged.
        if (checkedS.Parts.State != NewPcState.Pending) return checkedS.Parts;
        var (onBat, lid, _) = DiskPartitionSafetyGuard.Power();
        // Decryption is refused on battery or with the lid closed. The gate's result is returned
        // as the outcome.
        if (NewPcSystemLogic.BitLockerPowerGate(onBat, lid) is { } gate) return gate;
        ct.ThrowIfCancellationRequested();
        var drive = checkedS.Vol!.Drive;
        log?.Report(L("BitLocker: bắt đầu tắt trên ổ Windows " + drive, "BitLocker: turning off on Windows drive " + drive));
        // Saved auto-unlock keys are cleared before the conversion; a paused decryption is
        // resumed instead of started again.
        if (log is not null) log.Report((await BitLockerService.ClearAutoUnlockAsync(drive)).Item2);
        var stc = BitLockerLogic.StateOf(checkedS.Vol);
        var ok2 = stc == BitLockerLogic.DriveState.DecryptPaused
            ? await BitLockerService.ResumeConversionAsync(drive)
            : await BitLockerService.DecryptAsync(drive);
        log?.Report(ok2.Item2);
        BlVolume? af = null;
        // Up to three scans, 1.5 s and then 3 s apart, so at most 7.5 s of waiting. The loop stops
        // early once the drive reads Decrypting or FullyDecrypted. A failed scan leaves af null
        // for the final verdict.
        for (int i = 0; i < 3; i++)
        {
            await Task.Delay(i == 0 ? 1500 : 3000);
            af = NewPcSystemLogic.OsVolume(await ScanBitLockerQuietAsync(), SystemDrive);
            var s = BitLockerLogic.StateOf(af);
            if (s is BitLockerLogic.DriveState.Off or BitLockerLogic.DriveState.Decrypting) break;
        }
        return NewPcSystemLogic.BitLockerAfterStart(af, ok2.Item1, ok2.Item2);
    }

    private async Task<(NewPcResult, (bool Ok, bool Present, bool PolMgr, bool Hrd, bool Fly))> CheckWuAsync(bool allowStore)
    {
        // Without elevation the snapshot is the default tuple, with every flag false.
        if (!ElevationService.IsElevated) return (NewPcSystemLogic.WuPrecheck(false, false, allowStore, false, false), default);
        var managed = await Task.Run(WindowsUpdateControlService.DetectManagement) == WuOpenPlanner.Management.Managed;
        var snap = await Task.Run(WindowsUpdateControlService.Read);
        // Side effect: the guard flag read here is what the store checkbox handler checks.
        _wuGuard = snap.GuardEnabled;
        return (NewPcSystemLogic.WuPrecheck(true, managed, allowStore, snap.HardBlocked, snap.StoreFriendlyBlocked), (true, true, managed, snap.HardBlocked, snap.StoreFriendlyBlocked));
    }
}
