/*
 * Keeps the New PC setup panel's pick cards, task selections and saved preferences in step, and
 * repaints the card list. SyncFromItems pushes card selection into the tasks, while Remember,
 * SaveOptions and ApplyRemembered write and restore the selected ids and per-task options through
 * Prefs. Paint and PaintAll funnel into QueueRefresh, which merges repeated requests into one
 * Background-priority DoRefresh on the dispatcher thread. DoRefresh first tries TryPatchCards,
 * which redecorates only toggle cards whose CardSig changed; otherwise it rebuilds every item and
 * lets DecorateCards work through undecorated cards within a time budget, deferring the rest.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using SysInfoWpf.Controls;
using SysInfoWpf.Controls.Wizard;
using SysInfoWpf.Services;
using SysInfoWpf.Services.NewPc;
using SysInfoWpf.Services.Prefs;
using SysInfoWpf.Services.Wizard;

namespace SysInfoWpf.Views;

internal sealed partial class NewPcSetupPanel : UserControl, IWizardFlow
{
    /// <summary>
    /// Copies each card's Selected flag into its task and raises SelectionChanged only where the
    /// two disagree, so a card already matching its task leaves it untouched.
    /// </summary>
    private void SyncFromItems()
    {
        foreach (KeyValuePair<string, PickCardItem> kvp in _items)
        {
            if (kvp.Value.Id == BatteryCardId)
            {
                // While idle, a failed battery mode is reset to Pending with a "Checking…" text
                // and the battery is read again, so reopening the selection retries the failed
                // check.
                if (!Busy && _hasBattery && _batModes.Any((NewPcTask m) => m.State == NewPcState.Failed))
                {
                    foreach (NewPcTask item in _batModes.Where((NewPcTask m) => m.State == NewPcState.Failed))
                    {
                        item.Set(NewPcState.Pending, "Đang kiểm tra…", "Checking…");
                    }
                    RereadBattery();
                }
                // The battery card counts as selected when any battery mode is selected; only a
                // mismatch calls PickBattery with the current mode.
                if (kvp.Value.Selected != _batModes.Any((NewPcTask m) => m.Selected))
                {
                    PickBattery(BatteryCurrent(), kvp.Value.Selected);
                }
                continue;
            }
            // Cards whose Tag is not a NewPcTask carry no selection to sync.
            if (!(kvp.Value.Tag is NewPcTask newPcTask))
            {
                continue;
            }
            // Found cards only act on selection; deselecting one here changes nothing.
            if (IsFoundCard(kvp.Value))
            {
                if (kvp.Value.Selected)
                {
                    PickFound(kvp.Value);
                }
                continue;
            }
            // A toggle task is prepared before its first selection, while it is still unselected.
            if (kvp.Value.Selected && !newPcTask.Selected && newPcTask.Toggle)
            {
                PrepareToggle(newPcTask);
            }
            if (newPcTask.IsGroup)
            {
                List<NewPcTask> list = Tasks.Where((NewPcTask c) => c.ParentId == newPcTask.Id).ToList();
                // The group reads as checked unless GroupCheck returns false; the children are
                // rewritten only when that disagrees with the card.
                if (kvp.Value.Selected != (NewPcPlan.GroupCheck(list) != false))
                {
                    // The "bext" group sets its children through the browser-extension logic
                    // instead of the plan's general group setter.
                    if (newPcTask.Id == "bext")
                    {
                        NewPcBrowserExt.SetGroup(list, kvp.Value.Selected);
                    }
                    else
                    {
                        NewPcPlan.SetGroup(list, kvp.Value.Selected);
                    }
                    foreach (NewPcTask child in list)
                    {
                        Remember(child);
                    }
                    // One SelectionChanged is raised for the group, not one per child.
                    this.SelectionChanged?.Invoke(newPcTask);
                }
            }
            else if (newPcTask.Selected != kvp.Value.Selected)
            {
                // Touched marks the task as changed by the user before it is remembered and
                // announced.
                newPcTask.Selected = kvp.Value.Selected;
                newPcTask.Touched = true;
                Remember(newPcTask);
                this.SelectionChanged?.Invoke(newPcTask);
            }
        }
    }

    /// <summary>
    /// Restores the remembered selection and options at load; a read error is logged silently and
    /// leaves the list null, which falls through to the default selection.
    /// </summary>
    private void ApplyRemembered()
    {
        List<string> list = null;
        try
        {
            if (Prefs?.Has("newpc.selected") ?? false)
            {
                list = Prefs.Get<List<string>>("newpc.selected");
            }
        }
        catch (Exception ex)
        {
            Diag.Silent("NewPc.prefs", ex);
        }
        try
        {
            // A missing version reads as 0; when ResetRemembered accepts it, the saved selection
            // is discarded and the version is stored as 6, so the reset happens once.
            int version = (Prefs?.Has("newpc.defaults_v") ?? false) ? Prefs.Get("newpc.defaults_v", 0) : 0;
            if (Prefs != null && NewPcDefaults.ResetRemembered(version))
            {
                list = null;
                Prefs.Reset("newpc.selected");
                Prefs.Set("newpc.defaults_v", 6);
            }
        }
        catch (Exception ex2)
        {
            Diag.Silent("NewPc.prefs.defaults", ex2);
        }
        // Office ids are migrated before the merge check so the check sees the migrated list.
        list = NewPcOffice.MigrateSelected(list);
        // When any saved id maps to a different merged id, each toggle task's "want" option is
        // rebuilt from the old ids and their saved options before the list is rewritten.
        if (list != null && list.Any((string id) => NewPcSystemLogic.MergedId(id) != id))
        {
            foreach (NewPcTask item in Tasks.Where((NewPcTask t) => t.Toggle))
            {
                string text = NewPcSystemLogic.MergedWant(item.Id, list, (string id) => Prefs?.Get<Dictionary<string, string>>(OptKey(id)));
                if (text != null)
                {
                    // If the old list held "bitlocker:os" itself, the merged want for that task is
                    // forced to "off".
                    if (item.Id == "bitlocker:os" && list.Contains("bitlocker:os", StringComparer.OrdinalIgnoreCase))
                    {
                        text = "off";
                    }
                    item.Options["want"] = text;
                    if (NewPcSystemLogic.FeatureOff(item.Id))
                    {
                        item.Options["sem"] = "x";
                    }
                    SaveOptions(item);
                }
            }
            // Ids are collapsed to their merged ids, case-insensitively, so two old ids that merge
            // to one leave a single entry, and the result is saved so the migration runs once.
            list = list.Select((string id) => NewPcSystemLogic.MergedId(id)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            Prefs?.Set("newpc.selected", list);
        }
        NewPcPlan.ApplyRemembered(Tasks, list);
        // With no remembered list, each system toggle that has a default want saves its options,
        // recomputes its state and copies its selection to its card.
        if (list == null)
        {
            foreach (NewPcTask sys in Tasks.Where((NewPcTask t) => t.Toggle && NewPcDefaults.SystemWants.ContainsKey(t.Id)))
            {
                SaveOptions(sys);
                ToggleRecalc(sys);
                if (_items.TryGetValue(sys.Id, out PickCardItem value))
                {
                    value.Selected = sys.Selected;
                }
            }
        }
        // The remember set is seeded once, from the saved list if there is one, otherwise from
        // every selected non-group task.
        if (_remember == null)
        {
            _remember = ((list != null) ? new HashSet<string>(list, StringComparer.OrdinalIgnoreCase) : new HashSet<string>(from t in Tasks
                                                                                                                            where !t.IsGroup && t.Selected
                                                                                                                            select t.Id, StringComparer.OrdinalIgnoreCase));
        }
        // The first selected battery mode becomes the remembered battery pick before the battery
        // dropdown is restored.
        if (_batModes.FirstOrDefault((NewPcTask m) => m.Selected) is NewPcTask batPick)
        {
            _batPick = batPick;
        }
        BatteryDropRestore();
    }

    /// <summary>
    /// Records one leaf task's selection and saves the whole set; groups and changes made while
    /// _quiet are ignored.
    /// </summary>
    private void Remember(NewPcTask t)
    {
        if (t.IsGroup || _quiet)
        {
            return;
        }
        // A first call before ApplyRemembered seeds the set from the tasks' current selection.
        if (_remember == null)
        {
            _remember = new HashSet<string>(from x in Tasks
                                            where !x.IsGroup && x.Selected
                                            select x.Id, StringComparer.OrdinalIgnoreCase);
        }
        if (t.Selected)
        {
            _remember.Add(t.Id);
        }
        else
        {
            _remember.Remove(t.Id);
        }
        // The set is saved sorted by ordinal order, so the same selection always produces the same
        // stored list.
        Prefs?.Set("newpc.selected", _remember.OrderBy((string x) => x, StringComparer.Ordinal).ToList());
        QueueAutoSave();
    }

    /// <summary>
    /// Builds the per-task preference key under which SaveOptions and LoadOptions keep a task's
    /// options.
    /// </summary>
    private static string OptKey(string taskId) => PrefCatalog.Dyn("newpc.opt", taskId);

    /// <summary>
    /// Overlays saved options that PersistOption accepts onto the task, then lets MigrateWant
    /// update an older "want" value; any failure is logged and the task keeps the options it
    /// already had.
    /// </summary>
    private void LoadOptions(NewPcTask t)
    {
        try
        {
            Dictionary<string, string> saved = Prefs?.Get<Dictionary<string, string>>(OptKey(t.Id));
            if (saved != null)
            {
                foreach (KeyValuePair<string, string> item in saved.Where((KeyValuePair<string, string> kv) => NewPcSystemLogic.PersistOption(kv.Key)))
                {
                    t.Options[item.Key] = item.Value;
                }
            }
            NewPcSystemLogic.MigrateWant(t.Id, t.Options);
        }
        catch (Exception ex)
        {
            Diag.Silent("NewPc.prefs.opt", ex);
        }
    }

    /// <summary>
    /// Writes only the options PersistOption accepts, replacing the task's whole saved entry, then
    /// queues an auto-save.
    /// </summary>
    private void SaveOptions(NewPcTask t)
    {
        Prefs?.Set(OptKey(t.Id), t.Options.Where((KeyValuePair<string, string> kv) => NewPcSystemLogic.PersistOption(kv.Key)).ToDictionary((KeyValuePair<string, string> kv) => kv.Key, (KeyValuePair<string, string> kv) => kv.Value));
        QueueAutoSave();
    }

    internal void PaintAll()
    {
        QueueRefresh();
    }

    /// <summary>
    /// Calls from other threads are re-posted to the dispatcher; while busy, the plan and the
    /// task's progress report are refreshed as well as the cards.
    /// </summary>
    internal void Paint(NewPcTask t)
    {
        if (!base.Dispatcher.CheckAccess())
        {
            base.Dispatcher.BeginInvoke(new Action(delegate
            {
                Paint(t);
            }));
            return;
        }
        if (Busy)
        {
            QueuePlan();
            ReportTask(t);
        }
        QueueRefresh();
    }

    /// <summary>
    /// The flag keeps at most one refresh pending; any number of calls before it runs cost one
    /// DoRefresh at Background priority.
    /// </summary>
    private void QueueRefresh()
    {
        if (_refreshQueued)
        {
            return;
        }
        _refreshQueued = true;
        base.Dispatcher.BeginInvoke(new Action(DoRefresh), DispatcherPriority.Background);
    }

    private void DoRefresh()
    {
        // The flag is cleared first so a Paint made during this refresh queues another one.
        _refreshQueued = false;
        if (Host == null)
        {
            return;
        }
        // Scroll offset and the focused card button's automation name are captured so both can be
        // restored after the cards are rebuilt.
        double verticalOffset = Host.Cards.Scroll.VerticalOffset;
        Button focused = Keyboard.FocusedElement as Button;
        string focusName = ((focused != null && Host.Cards.Panel.IsAncestorOf(focused)) ? AutomationProperties.GetName(focused) : null);
        HubStartTiming hubStartTiming = (LastRefreshTiming = new HubStartTiming());
        FitCellForTab();
        List<PickCardItem> list;
        using (hubStartTiming.Step("items"))
        {
            list = BuildItems();
        }
        using (hubStartTiming.Step("patch"))
        {
            // A successful in-place patch only repaints the side plan and the open cart and
            // returns, leaving LastFullRefreshTiming at the last full rebuild.
            if (TryPatchCards(list, focusName))
            {
                using (hubStartTiming.Step("side"))
                {
                    PaintSidePlan();
                }
                if (CartOpen)
                {
                    PaintCart(keepPlan: false);
                }
                return;
            }
        }
        LastFullRefreshTiming = hubStartTiming;
        using (hubStartTiming.Step("setItems"))
        {
            Host.SetItems(list);
        }
        using (hubStartTiming.Step("tabs"))
        {
            Host.Chips.SetChips(ChipDefs, _chip);
            PaintTabs();
        }
        if (ToggleTab)
        {
            using (hubStartTiming.Step("decorate"))
            {
                // At the top of the list decoration gets a 60 ms budget and defers the rest; when
                // scrolled down, every card is decorated before the offset is restored.
                DecorateCards(verticalOffset <= 0.0 ? 60 : int.MaxValue);
            }
            if (focusName != null)
            {
                // Focus returns to the first enabled button with the same automation name, since
                // the rebuilt cards hold new button instances.
                Button refocus = Host.Cards.Panel.Children.OfType<PickCard>().SelectMany((PickCard c) => LogicalDescendants(c)).OfType<Button>()
                    .FirstOrDefault((Button b) => AutomationProperties.GetName(b) == focusName && b.IsEnabled);
                if (refocus != null)
                {
                    refocus.Focus();
                }
            }
            using (hubStartTiming.Step("layout"))
            {
                // Layout is forced so ScrollableHeight reflects the new cards before the saved
                // offset is clamped to it.
                Host.Cards.Scroll.UpdateLayout();
            }
            Host.Cards.Scroll.ScrollToVerticalOffset(Math.Min(verticalOffset, Host.Cards.Scroll.ScrollableHeight));
        }
        // At Loaded priority, after layout settles, the offset is applied again without clamping
        // and decoration reruns; this happens for every full rebuild, not only on the toggle tab.
        base.Dispatcher.BeginInvoke(new Action(delegate
        {
            Host.Cards.Scroll.ScrollToVerticalOffset(verticalOffset);
            DecorateCards(verticalOffset <= 0.0 ? 60 : int.MaxValue);
        }), DispatcherPriority.Loaded);
        using (hubStartTiming.Step("side"))
        {
            PaintSidePlan();
        }
        if (CartOpen)
        {
            PaintCart(keepPlan: false);
        }
        // Timing is logged for the first refresh and afterwards only for refreshes taking 150 ms
        // or more.
        if (!_firstRefreshLogged || (double)hubStartTiming.Elapsed >= 150.0)
        {
            _firstRefreshLogged = true;
            Diag.Log("NewPc.loaded", "Info", $"timing loaded@{_loadedAt}; refresh@{OpenTiming.Elapsed}: {hubStartTiming.Summary()}");
        }
    }

    /// <summary>
    /// Builds a string of everything a card shows, so TryPatchCards can tell a card is unchanged by
    /// comparing it with the stored signature.
    /// </summary>
    private string CardSig(PickCardItem it)
    {
        // The icon enters by object identity, not by value, so a new icon object changes the
        // signature.
        string text = $"{it.Title}|{it.Sub}|{it.Enabled}|{it.Badge}|{it.BadgeTone}|{it.Pick}|{RuntimeHelpers.GetHashCode(it.Icon)}|{Busy}|{HasFlyout(it)}";
        // Only toggle cards on the toggle tab add selection and task state to the signature.
        if (!ToggleTab || !IsToggleCard(it))
        {
            return text;
        }
        // The battery card folds in every battery mode's id, selection, want, state and
        // plannability, since any of them can change its look.
        if (it.Id == "battery")
        {
            return string.Concat(new string[5]
            {
                text,
                $"|{it.Selected}|",
                string.Join(",", _batModes.Select((NewPcTask m) => $"{m.Id}:{m.Selected}:{m.WantOn}:{m.State}:{m.Plannable}")),
                "|",
                ToggleLines(it, BatteryCurrent()).ToString()
            });
        }
        (string, string, bool) tuple = ToggleLines(it, it.Tag as NewPcTask);
        return text + $"|{it.Selected}|{(it.Tag as NewPcTask)?.Selected}|{(it.Tag as NewPcTask)?.WantOn}|{(it.Tag as NewPcTask)?.State}|{ToggleNow(it.Tag as NewPcTask)}|{FastStartupOnLocked(it.Tag as NewPcTask)}|{tuple.Item1}|{tuple.Item2}|{tuple.Item3}";
    }

    /// <summary>
    /// Returns true when the cards on screen can be kept and only changed toggle cards redecorated;
    /// any structural difference returns false and forces a full rebuild.
    /// </summary>
    private bool TryPatchCards(List<PickCardItem> items, string focusName)
    {
        // Searching, any step other than Pick, and the office and bext chips always take the full
        // rebuild.
        if (Host.Step != WizardStep.Pick || (Host.Search.Text ?? "").Trim().Length > 0 || (_chip == "office" || _chip == "bext"))
        {
            return false;
        }
        IReadOnlyList<PickCardItem> hostItems = Host.Items;
        // The host must already hold the same items in the same order; an empty host counts as
        // different.
        if (hostItems.Count == 0 || hostItems.Count != items.Count)
        {
            return false;
        }
        for (int i = 0; i < items.Count; i++)
        {
            if (hostItems[i] != items[i])
            {
                return false;
            }
        }
        IReadOnlyList<PickCardItem> shown = Host.Cards.Shown;
        // The shown cards must match exactly what the current chip filter selects with an empty
        // search.
        List<PickCardItem> wanted = items.Where((PickCardItem it) => ((IWizardFlow)this).Matches(it, _chip, "")).ToList();
        if (wanted.Count != shown.Count)
        {
            return false;
        }
        for (int j = 0; j < wanted.Count; j++)
        {
            if (wanted[j] != shown[j])
            {
                return false;
            }
        }
        List<PickCard> cards = Host.Cards.Panel.Children.OfType<PickCard>().ToList();
        List<(PickCard, PickCardItem)> changed = new List<(PickCard, PickCardItem)>();
        foreach (PickCard card in cards)
        {
            // A card without an item tag or a stored signature cannot be checked, so the whole
            // patch is abandoned.
            if (!(card.Tag is PickCardItem cardItem) || !_cardSig.TryGetValue(card, out string sig))
            {
                return false;
            }
            if (!(sig == CardSig(cardItem)))
            {
                // A changed signature is patchable only on a toggle card of the toggle tab; any
                // other changed card forces a rebuild.
                if (!ToggleTab || !IsToggleCard(cardItem))
                {
                    return false;
                }
                changed.Add((card, cardItem));
            }
        }
        double verticalOffset = Host.Cards.Scroll.VerticalOffset;
        foreach (var pair in changed)
        {
            DecorateCard(pair.Item1, pair.Item2);
        }
        Host.SyncPicked();
        PaintTabs();
        // Focus and scroll are restored only when a card was redecorated; with nothing changed the
        // patch still succeeds.
        if (changed.Count > 0)
        {
            if (focusName != null)
            {
                Button button = changed.SelectMany(((PickCard Card, PickCardItem Item) r) => LogicalDescendants(r.Card)).OfType<Button>()
                    .FirstOrDefault((Button b) => AutomationProperties.GetName(b) == focusName && b.IsEnabled);
                if (button != null)
                {
                    button.Focus();
                }
            }
            Host.Cards.Scroll.UpdateLayout();
            Host.Cards.Scroll.ScrollToVerticalOffset(Math.Min(verticalOffset, Host.Cards.Scroll.ScrollableHeight));
        }
        return true;
    }

    /// <summary>
    /// Walks the logical tree depth first, yielding each node before its children;
    /// non-DependencyObject children such as plain text are skipped.
    /// </summary>
    private static IEnumerable<DependencyObject> LogicalDescendants(DependencyObject root)
    {
        foreach (DependencyObject item in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            yield return item;
            foreach (DependencyObject descendant in LogicalDescendants(item))
            {
                yield return descendant;
            }
        }
    }

    private void DecorateCards()
    {
        DecorateCards(int.MaxValue);
    }

    /// <summary>
    /// Decorates cards whose Tag is not yet the shown item at the same index, pairing cards and
    /// shown items up to the shorter list.
    /// </summary>
    private void DecorateCards(int budgetMs)
    {
        PaintOfficeHost();
        PaintBextHost();
        IReadOnlyList<PickCardItem> shown = Host.Cards.Shown;
        List<PickCard> list = Host.Cards.Panel.Children.OfType<PickCard>().ToList();
        Stopwatch sw = Stopwatch.StartNew();
        for (int i = 0; i < Math.Min(shown.Count, list.Count); i++)
        {
            PickCard pickCard = list[i];
            if (!(pickCard.Tag is PickCardItem pickCardItem) || pickCardItem != shown[i])
            {
                // The budget is checked before each card, so the card that passes it still
                // finishes; with 60 ms, a card reached at 70 ms elapsed is deferred.
                if (sw.ElapsedMilliseconds >= budgetMs)
                {
                    // Only one continuation is queued at a time; a later overrun while one is
                    // pending just stops.
                    if (_decorateQueued)
                    {
                        break;
                    }
                    _decorateQueued = true;
                    base.Dispatcher.BeginInvoke(new Action(delegate
                    {
                        _decorateQueued = false;
                        // The continuation keeps the budget while the list is still at the top and
                        // decorates everything once the user has scrolled.
                        if (Host.Cards.Scroll.VerticalOffset <= 0.0)
                        {
                            DecorateCards(budgetMs);
                        }
                        else
                        {
                            DecorateCards();
                        }
                    }), DispatcherPriority.Background);
                    break;
                }
                DecorateCard(pickCard, shown[i]);
            }
        }
        // Group headers are placed after every pass, including one cut short by the budget.
        PlaceGroupHeaders();
    }
}
