/*
 * Builds the battery cards and the tweak chip cards, registers an executor for each kind, and
 * fills in each card's current state. The battery side is one main card plus one card per
 * BatteryMode value, all kept in _batModes; the last pick is restored from prefs, and selection
 * changes either queue a refresh or re-read the battery. Each tweak chip covers a group of tweaks:
 * it is read once at build time with slow reads skipped, then cards with slow members are warmed
 * off the UI thread and re-read. The remaining helpers work out the Hibernate state that the
 * battery rules depend on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Win32;
using SysInfoWpf.Services;
using SysInfoWpf.Services.NewPc;
using SysInfoWpf.Services.Partition;
using SysInfoWpf.Services.Power;
using static SysInfoWpf.Services.TweakLogic;

namespace SysInfoWpf.Views;

// Battery mode cards and tweak chips.
internal sealed partial class NewPcSetupPanel
{
    // Builds the battery mode cards and the tweak chips.
    private void BuildTweaks()
    {
        // Battery main card.
        var battery = SysTask("battery:recommended", BatteryCardId, NewPcTab.Windows, NewPcStage.Battery, 0,
            "Chế độ 1: Tối ưu toàn diện (khuyên dùng)", "Mode 1: Full optimization (recommended)",
            "", "", restart: false);
        // Item1 sets _hasBattery and decides whether each battery card waits for a live check
        // ("Checking…") or gets its precheck result straight away.
        var bst = DiskPartitionSafetyGuard.Power();
        _hasBattery = bst.Item1;
        // No power state is known yet, so the impact text is built without a summary or a boost
        // value.
        SetImpact(battery, BatteryImpact(null));
        if (bst.Item1) battery.Set(NewPcState.Pending, "Đang kiểm tra…", "Checking…"); else
            SetResult(battery, NewPcSystemLogic.BatteryPrecheck(false, false));
        _batModes.Add(battery);
        Executors.Add(new SysExecutor(t => t.Id == "battery:recommended", RunBatteryAsync));
        // The main card took order 0, so the mode cards follow as 1, 2, 3 and so on, in enum
        // order.
        var order = 1;
        foreach (BatteryMode mode in Enum.GetValues(typeof(BatteryMode)))
        {
            var (vi, en) = NewPcSystemLogic.BatteryModeName(mode);
            var tk = SysTask(NewPcSystemLogic.BatteryModeId(mode), BatteryCardId, NewPcTab.Windows, NewPcStage.Battery, order++, vi, en,
                "", "", restart: false);
            SetImpact(tk, NewPcSystemLogic.BatteryModeImpact(mode, null, false));
            if (bst.Item1) tk.Set(NewPcState.Pending, "Đang kiểm tra…", "Checking…"); else
                SetResult(tk, NewPcSystemLogic.BatteryModePrecheck(mode, false, false));
            _batModes.Add(tk);
        }
        // Every battery card joins the task list once.
        foreach (var m in _batModes) if (!Tasks.Contains(m)) Tasks.Add(m);

        // Restore the mode picked last time.
        try
        {
            // The saved dictionary holds "mode", the picked card's id, and optionally "want",
            // either "on" or "off". An id that matches no card leaves _batPick null, so
            // BatteryCurrent falls back to the main card.
            var saved = Prefs?.Get<Dictionary<string, string>>(OptKey(BatteryCardId));
            if (saved != null && saved.TryGetValue("mode", out var id))
            {
                _batPick = _batModes.FirstOrDefault(x => x.Id == id);
                // Which state the pick targets, when it was saved.
                if (_batPick != null && saved.TryGetValue("want", out var w) && (w == "on" || w == "off"))
                    _batPick.Options["want"] = w;
            }
        }
        catch (Exception ex) { Diag.Silent("NewPc.prefs.battery", ex); }

        // Matches every card for which BatteryModeOf finds a mode. The main card is matched by its
        // id in the executor registered above.
        Executors.Add(new SysExecutor(t => NewPcSystemLogic.BatteryModeOf(t) != null, RunBatteryModeAsync));
        SelectionChanged += t =>
        {
            // A refresh is queued only when the changed task has battery cards it excludes.
            if (NewPcSystemLogic.BatteryExclusive(Tasks, t).Count > 0) QueueRefresh();
        };
        // Hibernate changes what the battery modes do, so they are re-read when it changes.
        SelectionChanged += t =>
        {
            if (t?.Id == "win:hibernate") RereadBattery();
        };
        RereadBattery();

        // Tweak chips, one card per group. Slow reads are skipped here and done in the background.
        var reg = new TweakService.RealReg { NoSlowReads = true };
        var admin = ElevationService.IsElevated;
        var order2 = 0;
        var slowCards = new List<(NewPcTask t, IReadOnlyList<Tweak> members)>();
        foreach (var (id, members) in NewPcSystemLogic.TweakCards())
        {
            // A card needs a restart if any member's English note contains "restart", in any
            // letter case. A null note counts as empty.
            var restart = members.Any(tw => (tw.NoteEn ?? "").IndexOf("restart", StringComparison.OrdinalIgnoreCase) >= 0);
            var inv = NewPcSystemLogic.FeatureOff(id);
            var (vi, en) = NewPcSystemLogic.CardName(id, members);
            var first = members[0];
            // Multi-feature groups say exactly what the card includes.
            var sumV = members.Count > 1 ? "Gồm: " + string.Join(", ", members.Select(m => NewPcSystemLogic.FeatureName(m).Vi)) : NewPcSystemLogic.ShortNote(first.NoteVi);
            var sumE = members.Count > 1 ? "Includes: " + string.Join(", ", members.Select(m => NewPcSystemLogic.FeatureName(m).En)) : NewPcSystemLogic.ShortNote(first.NoteEn);
            // The tab comes from the id with its "tweak:" prefix cut off, so "tweak:abc" passes
            // "abc".
            var tk = SysTask(id, ChipTweak, TweakTab(id["tweak:".Length..]), NewPcStage.Tweak, order2++,
                vi, en, sumV, sumE, restart: restart);
            // The impact text comes from the first member that needs admin rights, or from the
            // first member if none does.
            var imp = NewPcSystemLogic.TweakImpact(members.FirstOrDefault(m => m.NeedsAdmin) ?? first);
            SetImpact(tk, (JoinLines(string.Join("\n", members.Select(m => m.NoteVi)), imp.Vi),
                           JoinLines(string.Join("\n", members.Select(m => m.NoteEn)), imp.En)));
            LoadOptions(tk);
            // This first read skips slow values, so cards that have slow members may show a
            // provisional state until the background pass re-reads them.
            SetResult(tk, ReadTweakCard(tk, members, reg, admin));
            ToggleRecalc(tk);
            Tasks.Add(tk);
            if (members.Any(m => m.Slow)) slowCards.Add((tk, members));
        }
        Executors.Add(new SysExecutor(t => t.Id.StartsWith("tweak:", StringComparison.Ordinal), RunTweakAsync));

        // Slow members are read off the UI thread so loading is never blocked.
        if (slowCards.Count > 0) _ = ReadSlowTweakCardsAsync(slowCards, admin);
    }

    // Reads the cards' slow members off the UI thread, then re-reads only these cards;
    // every other chip keeps its existing value.
    private async Task ReadSlowTweakCardsAsync(List<(NewPcTask t, IReadOnlyList<Tweak> members)> cards, bool admin)
    {
        // Nothing awaits this task, so any failure is logged silently here instead of being
        // raised.
        try
        {
            await Task.Run(() => TweakService.WarmSlow(cards.SelectMany(c => c.members)));
            // If a run has started meanwhile, the re-read is dropped and nothing tries again.
            if (Busy) return; // skipped while a run is in progress
            var reg = new TweakService.RealReg { NoSlowReads = true };
            foreach (var (t, members) in cards)
            {
                SetResult(t, ReadTweakCard(t, members, reg, admin));
                ToggleRecalc(t);
            }
            PaintAll();
        }
        catch (Exception ex) { Diag.Silent("NewPc.tweak.slowread", ex); }
    }

    /// <summary>
    /// Turns the members' prechecks into a single card state, and records the card's toggle state,
    /// its parts and any block. With inv true and prechecks [Present, Pending], the parts read off
    /// and on, _now is true, and the card is Pending.
    /// </summary>
    private NewPcResult ReadTweakCard(NewPcTask t, IReadOnlyList<Tweak> members, TweakLogic.IReg reg, bool admin)
    {
        var inv = NewPcSystemLogic.FeatureOff(t.Id);
        var pres = members.Select(m => NewPcSystemLogic.TweakPrecheck(m, reg, admin)).ToList();
        // Only members whose precheck gives Present or Pending count. Any other state is left
        // out.
        var ok = Enumerable.Range(0, members.Count).Where(i => pres[i].State is NewPcState.Present or NewPcState.Pending).ToList();
        // When no member is usable, the first member's result both blocks the toggle and becomes
        // the card's result.
        if (ok.Count == 0) { _toggleBlock[t.Id] = pres[0]; return pres[0]; }
        _toggleBlock.Remove(t.Id);
        // The card counts as on when any usable member is on, where "on" is Present flipped by
        // inv.
        _now[t.Id] = ok.Any(i => (pres[i].State == NewPcState.Present) != inv);
        if (members.Count > 1)
            _parts[t.Id] = ok.Select(i => new NewPcSystemLogic.TogglePart(
                NewPcSystemLogic.FeatureName(members[i]).Vi, NewPcSystemLogic.FeatureName(members[i]).En,
                (pres[i].State == NewPcState.Present) != inv, true)).ToList();
        // Present only when every usable member is Present; otherwise Pending.
        return ok.All(i => pres[i].State == NewPcState.Present)
            ? new NewPcResult(NewPcState.Present, "", "")
            : new NewPcResult(NewPcState.Pending, "", "");
    }

    /// <summary>
    /// A null or empty part is dropped, so ("a", "") gives "a" with no trailing newline.
    /// </summary>
    private static string JoinLines(string a, string b) => string.Join("\n", new[] { a ?? "", b ?? "" }.Where(x => x.Length > 0));

    /// <summary>
    /// A null state leaves both the summary and the boost value null.
    /// </summary>
    private (string vi, string en) BatteryImpact(BatteryPowerState? st) => NewPcSystemLogic.BatteryImpact(
        st == null ? null : BatteryPowerService.FormatSummaryText(st, LanguageManager.IsEnglish),
        st?.BoostPluggedIn.ToString(), BatteryHibOff());

    // Whether Hibernate ends up off for the battery cards: the Hibernate card's known
    // state, else the registry's current value.
    private bool BatteryHibOff()
    {
        var hib = Tasks.FirstOrDefault(x => x.Id == "win:hibernate");
        // A known state from the Hibernate card takes priority over the registry.
        bool? now = hib != null && _now.TryGetValue(hib.Id, out var known) ? known : null;
        if (!now.HasValue) now = HibernateEnabledNow();
        return NewPcPowerRules.BatteryHibernateOff(hib?.Selected ?? false, hib?.WantOn ?? false, now);
    }

    // Null when the value is missing or unreadable.
    private static bool? HibernateEnabledNow()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Power");
            // Only an int value counts; for example 0 gives false, and a missing key, a missing
            // value or another type gives null.
            return key?.GetValue("HibernateEnabled") is int v ? v != 0 : null;
        }
        catch (Exception ex)
        {
            Diag.Silent("NewPc.HibernateNow", ex);
            return null;
        }
    }

    /// <summary>
    /// The critical-battery action depends on whether Hibernate ends up off.
    /// </summary>
    private int BatteryCriticalAction() => BatteryPolicyLogic.CriticalAction(BatteryHibOff());

    /// <summary>
    /// Applied only when the recommended checks pass, the on-battery critical action matches the
    /// one BatteryCriticalAction gives, and the Ultimate plan is not active.
    /// </summary>
    private bool BatteryApplied(BatteryPowerState st) =>
        NewPcSystemLogic.BatteryRecommendedApplied(st.IsTurboDisabledOnBattery, st.BoostPluggedIn == ProcessorBoostMode.Aggressive,
            st.EnergySaverThresholdDc, st.LowBatteryNotificationOptimized)
        && st.CriticalBatteryActionDc == BatteryCriticalAction()
        && !st.UltimateActive;
}
