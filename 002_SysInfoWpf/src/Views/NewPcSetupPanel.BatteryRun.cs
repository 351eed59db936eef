/*
 * Detects, applies and verifies the battery power settings and registry-style tweaks for the
 * new-PC setup panel, and builds the toggle-card layout those tasks appear in. Detection reads the
 * live battery state on a worker thread and writes impact and precheck results onto the battery
 * card and its mode tasks. Every run method first checks the post-install gate and then, for a
 * task not wanted on, either restores defaults or undoes the tweak; otherwise it prechecks,
 * applies off the UI thread, re-reads state and verifies against it. Undo records what it saw in
 * the shared _now map, keyed by task id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SysInfoWpf.Controls.Wizard;
using SysInfoWpf.Services;
using SysInfoWpf.Services.NewPc;
using SysInfoWpf.Services.Partition;
namespace SysInfoWpf.Views;
internal sealed partial class NewPcSetupPanel : UserControl, IWizardFlow
{
    /// <summary>
    /// Formats a power-state summary in the current UI language; it is used wherever a task's
    /// impact text is refreshed.
    /// </summary>
    static string CurrentSummary(BatteryPowerState st) => BatteryPowerService.FormatSummaryText(st, SysInfoWpf.Services.LanguageManager.IsEnglish);

    /// <summary>
    /// Fills the battery card and each mode task with an impact line and a precheck result from one
    /// state read; unwanted tasks then get a restore message, and DropUnchanged runs last. Any
    /// exception is logged silently and, unless Busy, resets all of these tasks to a blank Pending.
    /// </summary>
    async System.Threading.Tasks.Task DetectBatteryAsync(NewPcTask bat, List<NewPcTask> modes)
    {
        try
        {
            BatteryPowerState st = await System.Threading.Tasks.Task.Run(BatteryPowerService.GetState);
            // Busy is rechecked after the background read, so a precheck that finishes late writes
            // nothing onto tasks.
            if (Busy) return;
            SetImpact(bat, BatteryImpact(st));
            // The first argument takes the noBattery flag in RunBatteryAsync; detection always
            // passes true here.
            SetResult(bat, NewPcSystemLogic.BatteryPrecheck(true, BatteryApplied(st)));
            foreach (NewPcTask m in modes)
            {
                // The null-forgiving .Value throws if a task in modes has no mode, which lands in
                // the catch and blanks every task in the group.
                BatteryMode mode = NewPcSystemLogic.BatteryModeOf(m)!.Value;
                SetImpact(m, NewPcSystemLogic.BatteryModeImpact(mode, CurrentSummary(st), BatteryHibOff()));
                SetResult(m, NewPcSystemLogic.BatteryModePrecheck(mode, true,
                    BatteryPowerService.ModeApplied(mode, st, BatteryCriticalAction())));
            }
            // Prepend puts the battery card in the same pass as the modes; this replaces the
            // precheck result just set for any task whose WantOn is false.
            foreach (NewPcTask t in modes.Prepend(bat).Where(t => !t.WantOn))
                t.Set(NewPcState.Pending, "sẽ khôi phục thiết lập nguồn mặc định của Windows",
                    "will restore the Windows default power settings");
            // Runs after all results and restore messages are set, so it sees the final state of
            // each task.
            foreach (NewPcTask t in modes.Prepend(bat)) NewPcSystemLogic.DropUnchanged(t);
            PaintAll();
        }
        catch (Exception ex) { Diag.Silent("NewPc.battery.state", ex); if (!Busy) { foreach (NewPcTask t in modes.Prepend(bat)) { t.Set(NewPcState.Pending, "", ""); Paint(t); } } }
    }

    /// <summary>
    /// Shared by both battery runners when a task is not wanted on; err is filled by the out
    /// parameter inside the lambda and read only after the await. On failure, ErrorSides splits the
    /// error into Vietnamese and English text, and each side falls back to a generic sentence when
    /// its text is empty.
    /// </summary>
    async System.Threading.Tasks.Task<NewPcResult> RunBatteryRestoreAsync(IProgress<string>? log)
    {
        log?.Report(L("Pin: khôi phục thiết lập nguồn mặc định của Windows", "Battery: restoring the Windows default power settings"));
        string? err = null;
        if (await System.Threading.Tasks.Task.Run(() => BatteryPowerService.RestoreWindowsDefaults(out err)))
            return new NewPcResult(NewPcState.Success,
                "Đã khôi phục thiết lập nguồn mặc định của Windows", "Restored the Windows default power settings");
        var (msgVi, msgEn) = NewPcWording.ErrorSides(err, SysInfoWpf.Services.LanguageManager.IsEnglish);
        return new NewPcResult(NewPcState.Failed,
            msgVi.Length > 0 ? "Không khôi phục được: " + msgVi : "Không khôi phục được thiết lập nguồn mặc định",
            msgEn.Length > 0 ? "Could not restore: " + msgEn : "Could not restore the default power settings");
    }

    /// <summary>
    /// Steps run in a fixed order: gate, restore if unwanted, precheck against live state, apply,
    /// re-read, verify. Cancellation is checked once, just before applying. Verification uses the
    /// state read after applying, not just the ApplyMode return value.
    /// </summary>
    async System.Threading.Tasks.Task<NewPcResult> RunBatteryModeAsync(NewPcTask t, IProgress<string>? log, System.Threading.CancellationToken ct)
    {
        NewPcResult? gate = NewPcSystemLogic.PostInstallGate(Tasks);
        if (gate.HasValue) return gate.Value;
        if (!t.WantOn) return await RunBatteryRestoreAsync(log);

        BatteryMode mode = NewPcSystemLogic.BatteryModeOf(t)!.Value;
        // Only the first of the three values is used here.
        var (noBattery, _, _) = DiskPartitionSafetyGuard.Power();
        bool hibOff = BatteryHibOff();       // cách «Khi pin cực yếu» dồn về Tắt máy, không đánh thức lại ngủ đông vừa tắt
        // The same action value goes to ModeApplied in the precheck and in the verify step, so
        // both judge the mode by one rule.
        int action = BatteryCriticalAction();
        BatteryPowerState st = await System.Threading.Tasks.Task.Run(BatteryPowerService.GetState);
        NewPcResult pre = NewPcSystemLogic.BatteryModePrecheck(mode, noBattery,
            BatteryPowerService.ModeApplied(mode, st, action));
        // Any result other than Pending, such as a mode already in place, is returned without
        // applying anything.
        if (pre.State != NewPcState.Pending) return pre;
        ct.ThrowIfCancellationRequested();
        log?.Report(L("Pin: trước khi áp — " + BatteryPowerService.FormatSummaryText(st, false), "Battery: before — " + BatteryPowerService.FormatSummaryText(st, true)));
        if (hibOff)
            log?.Report(L("Pin: Ngủ đông đang để Tắt — mốc pin cực yếu dùng Tắt máy, không bật lại ngủ đông",
                "Battery: Hibernate is set to Off — the critical battery level shuts down instead, Hibernate is not turned back on"));
        string? err = null, powerLog = null, vendor = null;
        bool ok = await System.Threading.Tasks.Task.Run(() =>
            BatteryPowerService.ApplyMode(mode, hibOff, out err, out powerLog, out vendor));
        // A fresh read after applying lets the impact line and the verify step reflect what the
        // system now reports.
        BatteryPowerState st2 = await System.Threading.Tasks.Task.Run(BatteryPowerService.GetState);
        SetImpact(t, NewPcSystemLogic.BatteryModeImpact(mode, CurrentSummary(st2), hibOff));
        return NewPcSystemLogic.BatteryModeVerify(mode, ok, BatteryPowerService.ModeApplied(mode, st2, action),
            NewPcWording.ErrorSides(err, SysInfoWpf.Services.LanguageManager.IsEnglish));
    }

    /// <summary>
    /// Follows the same order as RunBatteryModeAsync but runs the one-click optimization. It logs
    /// one line per step, with a success word or that step's error message.
    /// </summary>
    async System.Threading.Tasks.Task<NewPcResult> RunBatteryAsync(NewPcTask t, IProgress<string>? log, System.Threading.CancellationToken ct)
    {
        NewPcResult? gate = NewPcSystemLogic.PostInstallGate(Tasks);
        if (gate.HasValue) return gate.Value;
        if (!t.WantOn) return await RunBatteryRestoreAsync(log);

        var (noBattery, _, _) = DiskPartitionSafetyGuard.Power();
        BatteryPowerState st = await System.Threading.Tasks.Task.Run(BatteryPowerService.GetState);
        NewPcResult pre = NewPcSystemLogic.BatteryPrecheck(noBattery, BatteryApplied(st));
        if (pre.State != NewPcState.Pending) return pre;
        ct.ThrowIfCancellationRequested();
        log?.Report(L("Pin: trước khi áp — " + BatteryPowerService.FormatSummaryText(st, false), "Battery: before — " + BatteryPowerService.FormatSummaryText(st, true)));

        bool en = SysInfoWpf.Services.LanguageManager.IsEnglish;
        bool hibOff = BatteryHibOff();
        // The language flag read once above is used both for this call and for ErrorSides, so the
        // report and the result wording match.
        var rep = await System.Threading.Tasks.Task.Run(
            () => BatteryPowerService.RunOneClickOptimization(25, 24, BextWebMax, en, hibOff, null));
        foreach (BatteryPowerService.OneClickStepReport s in rep.Steps)
            log?.Report(s.Title + ": " + (s.Success ? L("Thành công", "Succeeded") : s.ErrorMessage));
        BatteryPowerState st2 = await System.Threading.Tasks.Task.Run(BatteryPowerService.GetState);
        SetImpact(t, BatteryImpact(st2));
        // Only failed steps go into the report, e.g. two failures give "A (x); B (y)"; when every
        // step succeeds it is empty.
        string report = string.Join("; ",
            rep.Steps.Where(s => !s.Success).Select(s => s.Title + " (" + s.ErrorMessage + ")"));
        return NewPcSystemLogic.BatteryVerify(rep.AllSucceeded, BatteryApplied(st2), NewPcWording.ErrorSides(report, en));
    }

    /// <summary>
    /// Each member tweak of the task runs in order, with cancellation checked before each one, so
    /// members finished earlier stay changed if a later one is cancelled. Per-member results are
    /// labelled with the feature name and merged by CombineParts.
    /// </summary>
    async System.Threading.Tasks.Task<NewPcResult> RunTweakAsync(NewPcTask t, IProgress<string>? log, System.Threading.CancellationToken ct)
    {
        NewPcResult? gate = NewPcSystemLogic.PostInstallGate(Tasks);
        if (gate.HasValue) return gate.Value;
        var members = NewPcSystemLogic.TweaksOf(t);
        TweakService.RealReg reg = new TweakService.RealReg();
        bool admin = ElevationService.IsElevated;
        // Undo is chosen when WantOn equals FeatureOff: for example, WantOn true with FeatureOff
        // true undoes, and WantOn true with FeatureOff false applies.
        bool undo = t.WantOn == NewPcSystemLogic.FeatureOff(t.Id);
        var parts = new List<(string Vi, string En, NewPcResult R)>();   // (Vi, En, result) per member
        foreach (var tw in members)
        {
            ct.ThrowIfCancellationRequested();
            var (vi, en) = NewPcSystemLogic.FeatureName(tw);
            parts.Add((vi, en, undo
                ? await System.Threading.Tasks.Task.Run(() => UndoTweak(t, tw, reg, admin, log))
                : await ApplyTweakAsync(tw, reg, admin, log, ct)));
        }
        // The card is re-read with a second RealReg that has NoSlowReads set; this is skipped when
        // the task has no members.
        if (members.Count > 0) ReadTweakCard(t, members, new TweakService.RealReg { NoSlowReads = true }, admin);
        return NewPcSystemLogic.CombineParts(parts);
    }

    /// <summary>
    /// The precheck moves to a worker thread only for tweaks marked Slow. The apply loads the
    /// store, runs inside PartitionSafetyGuardSync and saves the store, then verifies with the
    /// error text, or the log text when err is null, and a fresh IsApplied read.
    /// </summary>
    async System.Threading.Tasks.Task<NewPcResult> ApplyTweakAsync(TweakLogic.Tweak tw, TweakService.RealReg reg,
        bool admin, IProgress<string>? log, System.Threading.CancellationToken ct)
    {
        NewPcResult pre = tw.Slow ? await System.Threading.Tasks.Task.Run(() => NewPcSystemLogic.TweakPrecheck(tw, reg, admin))
            : NewPcSystemLogic.TweakPrecheck(tw, reg, admin);
        if (pre.State != NewPcState.Pending) return pre;
        ct.ThrowIfCancellationRequested();
        return await System.Threading.Tasks.Task.Run(() =>
        {
            TweakLogic.Store store = TweakService.LoadStore();
            string? err = null, logMsg = null;
            List<string>? warnings = null;
            var oc = TweakService.PartitionSafetyGuardSync(() =>
                TweakService.ApplyTweak(tw, reg, store, out err, out logMsg, out warnings, admin));
            // Saving here, inside each member's apply, means the next member's LoadStore sees this
            // member's changes.
            TweakService.SaveStore(store);
            return NewPcSystemLogic.TweakVerify(oc, err ?? logMsg, TweakLogic.IsApplied(tw, reg));
        });
    }

    /// <summary>
    /// If the tweak is already not applied, it only records the state and reports Present.
    /// Otherwise it undoes from the stored backup and logs when it falls back to the Windows
    /// default. It then stores in _now whether the result differs from the wanted state: for want
    /// true and a successful undo, isOff is true, so !isOff != want gives false != true, which is
    /// true.
    /// </summary>
    NewPcResult UndoTweak(NewPcTask t, TweakLogic.Tweak tw, TweakService.RealReg reg, bool admin, IProgress<string>? log)
    {
        bool want = NewPcSystemLogic.FeatureOff(t.Id);
        if (!TweakLogic.IsApplied(tw, reg))
        {
            _now[t.Id] = want;
            return want ? new NewPcResult(NewPcState.Present, "Đang bật sẵn", "Already on")
                        : new NewPcResult(NewPcState.Present, "Đang tắt sẵn", "Already off");
        }
        TweakLogic.Store store = TweakService.LoadStore();
        // A store entry with no items counts as having no backup.
        bool hadBackup = store.TryGetValue(tw.Id, out var bak) && bak.Count > 0;
        if (!hadBackup && TweakLogic.HasWindowsDefault(tw))
        {
            var (vi, en) = NewPcSystemLogic.FeatureName(tw);
            log?.Report(L(vi + ": không có bản sao lưu của EVVOVO — đặt về giá trị mặc định của Windows",
                en + ": no EVVOVO backup — setting the Windows default value"));
        }
        var (outcome, msg) = TweakLogic.Undo(tw, reg, store, admin, true, TweakService.SaveStore);
        // A failed save is logged and does not change the result returned below.
        try { TweakService.SaveStore(store); }
        catch (Exception ex) { Diag.Log("NewPc", "Error", "Không lưu được bản sao lưu tinh chỉnh: " + Diag.Reason(ex), ex); }
        bool isOff = !TweakLogic.IsApplied(tw, reg);
        _now[t.Id] = !isOff != want;
        return NewPcSystemLogic.TweakUndoResult(outcome, msg, isOff, hadBackup, want);
    }

    /// <summary>
    /// True only when _chip matches ChipWin or ChipTweak.
    /// </summary>
    bool ToggleTab => _chip is ChipWin or ChipTweak;
    /// <summary>
    /// Does nothing while Host is null.
    /// </summary>
    void FitCellForTab() { if (Host != null) Host.Cards.MinCell = ToggleTab ? ToggleCell : GridCell; }

    /// <summary>
    /// The battery card is matched by id because its Tag is not checked; other cards need a
    /// NewPcTask tag with Toggle set.
    /// </summary>
    bool IsToggleCard(PickCardItem it) =>
        it.Id == BatteryCardId || it.Tag is NewPcTask { Toggle: true };

    /// <summary>
    /// Lays out a two-by-two grid: the logo in column 0, the text body in column 1 of row 0, and a
    /// bottom-aligned action row in column 1 of row 1. The battery card takes its task from
    /// BatteryCurrent(); other cards take it from Tag.
    /// </summary>
    FrameworkElement ToggleRow(PickCardItem it)
    {
        bool battery = it.Id == BatteryCardId;
        NewPcTask? task = battery ? BatteryCurrent() : it.Tag as NewPcTask;
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Border logo = PickCard.Logo(it.Id, it.Title, it.Icon, 44);
        logo.Margin = new Thickness(0, 2, 12, 0);
        grid.Children.Add(logo);
        var body = new StackPanel();
        System.Windows.Controls.Grid.SetColumn(body, 1);
        var head = new DockPanel();
        // The help button is docked right and added before the title, so the title as last child
        // fills the remaining width.
        var helpKey = HelpId(it);
        var helpInfo = NewPcHelp.Of(helpKey);
        if (helpInfo != null)
        {
            Button hbtn = HelpButton(it, helpInfo);
            DockPanel.SetDock(hbtn, Dock.Right);
            head.Children.Add(hbtn);
        }
        head.Children.Add(new TextBlock { Text = it.Title, Tag = "title", FontSize = 15, FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap });
        body.Children.Add(head);
        // When why is set, the line gets the warning brush and the "why" tag instead of "now".
        var (nowVi, nowEn, why) = ToggleLines(it, task);
        if (nowVi.Length > 0)
        {
            var now = new TextBlock { Text = nowVi, FontSize = 13.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0),
                Tag = why ? "why" : "now" };
            now.SetResourceReference(TextBlock.ForegroundProperty, why ? "WarnBrush" : "TextBrush");
            body.Children.Add(now);
        }
        // The English line is added muted only when it differs from the Vietnamese one.
        if (nowEn.Length > 0 && nowEn != nowVi)
            body.Children.Add(Muted(new TextBlock { Text = nowEn, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) }));
        // A non-battery task card with no badge text still gets a chip holding one space, hidden
        // rather than collapsed, so it keeps its height; it is tagged "badgeSlot".
        if (it.Badge.Length > 0 || (task != null && !battery))
        {
            bool reserve = it.Badge.Length == 0;
            var badge = new TextBlock { Text = reserve ? " " : it.Badge, FontSize = 12, FontWeight = FontWeights.SemiBold,
                TextWrapping = reserve ? TextWrapping.NoWrap : TextWrapping.Wrap };
            // Any tone other than warn, err or ok uses the muted foreground and hover background.
            var (fg, bgRes) = it.BadgeTone switch
            {
                "warn" => ("WarnBrush", "WarnBgBrush"), "err" => ("ErrBrush", "ErrBgBrush"),
                "ok" => ("OkBrush", "OkBgBrush"), _ => ("TextMutedBrush", "HoverBrush"),
            };
            badge.SetResourceReference(TextBlock.ForegroundProperty, fg);
            var chip = new Border { Child = badge, CornerRadius = new CornerRadius(10), Padding = new Thickness(8, 2, 8, 3),
                Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            chip.SetResourceReference(Border.BackgroundProperty, bgRes);
            if (reserve) { chip.Visibility = Visibility.Hidden; chip.Tag = "badgeSlot"; }
            body.Children.Add(chip);
        }
        if (it.Pick)
            body.Children.Add(PickCard.PickPill(System.Windows.HorizontalAlignment.Left));
        grid.Children.Add(body);
        var row = new WrapPanel { Margin = new Thickness(0, 10, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Bottom };
        System.Windows.Controls.Grid.SetRow(row, 1);
        System.Windows.Controls.Grid.SetColumn(row, 1);
        // Marking the release as handled stops clicks on the controls in this row from bubbling up
        // to the card.
        row.MouseLeftButtonUp += (_, e) => e.Handled = true;
        // The battery card gets a combo box and other tasks a segment control; a card with no task
        // gets neither.
        if (task != null) row.Children.Add(battery ? BatteryCombo(it) : Segment(it, task, helpInfo));
        if (battery && helpInfo != null)
            row.Children.Add(RecLabel(helpInfo, new Thickness(0, 0, 12, 4)));
        if (battery)
        {
            // The content text set just below replaces whatever ToolsButton set.
            var pw = ToolsButton("Saver", RereadBattery);
            pw.Content = L("Cài đặt pin nâng cao…", "Advanced battery settings…");
            pw.FontSize = 13; pw.Height = BtnH; pw.Padding = new Thickness(12, 0, 12, 0);
            pw.VerticalContentAlignment = VerticalAlignment.Center; pw.Margin = new Thickness(0, 0, 0, 4);
            pw.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            System.Windows.Automation.AutomationProperties.SetName(pw, L("Mở trang Nguồn & Pin trong Công cụ", "Open the Power & battery page in Tools"));
            row.Children.Add(pw);
        }
        if (HasFlyout(it))
        {
            var fly = new Button { Content = L("Tùy chọn…", "Options…"), FontSize = 13, Height = BtnH, Padding = new Thickness(12, 0, 12, 0),
                VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 4), VerticalAlignment = System.Windows.VerticalAlignment.Top };
            fly.SetResourceReference(FrameworkElement.StyleProperty, "HubBtnSoft");
            System.Windows.Automation.AutomationProperties.SetName(fly, L("Tùy chọn: " + it.Title, "Options: " + it.Title));
            // The click is marked handled so it does not also reach the card.
            fly.Click += (_, e) => { e.Handled = true; OpenFlyout(fly, it); };
            row.Children.Add(fly);
        }
        grid.Children.Add(row);
        return grid;
    }
}
