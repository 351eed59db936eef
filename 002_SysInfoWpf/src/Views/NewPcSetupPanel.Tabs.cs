/*
 * Builds the tab row above the wizard host, groups cards under inserted headers, widens each
 * group's trailing partial row, and shows the help flyout and live toggle reads for the setup
 * panel. PickTab stores the chosen chip in _chip and in Prefs, repaints the tabs, refits cells and
 * refilters the host, then decorates the cards once layout has run. PlaceGroupHeaders relies on
 * OrderByGroup having placed each group's cards next to each other, and both it and FillLastRows
 * act only once every card has been built. _tabSig, _headerHook, _addSw and _tabBar hold state
 * shared across these calls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using SysInfoWpf.Controls.Wizard;
using SysInfoWpf.Services;
using SysInfoWpf.Services.NewPc;
using SysInfoWpf.Services.Wizard;

namespace SysInfoWpf.Views;

internal sealed partial class NewPcSetupPanel : UserControl, SysInfoWpf.Controls.Wizard.IWizardFlow
{
    /// <summary>Explainer popup anchored to the card's own ⓘ: the catalog's help body
    /// (HelpPanel) plus a Close button, inside a scrollable bordered flyout.</summary>
    private void ShowHelp(FrameworkElement anchor, PickCardItem it, NewPcHelp.Entry e)
    {
        // The help body is a panel whose children can be appended, so the Close button lands below
        // the catalog text.
        var body = HelpPanel(it, e);
        var close = new Button { Content = L("Đóng", "Close"), Padding = new Thickness(14, 5, 14, 5),
                                 Margin = new Thickness(0, 12, 0, 0),
                                 HorizontalAlignment = HorizontalAlignment.Right };
        close.SetResourceReference(StyleProperty, "HubBtnSoft");
        close.Click += (_, _) => _fly.IsOpen = false;
        body.Children.Add(close);
        var gb = new Border
        {
            Width = 440, Padding = new Thickness(16, 12, 16, 12),
            CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 4, 8, 8)
        };
        gb.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        gb.SetResourceReference(Border.BorderBrushProperty, "LineStrongBrush");
        // The height cap comes from the anchor, so long help text scrolls inside the flyout.
        gb.Child = new ScrollViewer { Content = body, MaxHeight = FlyoutMaxHeight(anchor), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        AutomationProperties.SetName(gb, L("Giải thích: " + it.Title, "Explanation: " + it.Title));
        ShowFly(anchor, gb);
        // Focus is queued at Input priority, so it runs after ShowFly has shown the flyout rather
        // than on an element not yet displayed.
        Dispatcher.BeginInvoke(() => close.Focus(),
            System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>A tweak listed in a Windows group rides the Windows tab; any other tweak the Tweaks tab.</summary>
    private static NewPcTab TweakTab(string tweakId)
        => WinGroupOf.ContainsKey("tweak:" + tweakId) ? NewPcTab.Windows : NewPcTab.Tweaks;

    /// <summary>Group header of a card: Windows groups (order + Vi/En names), then a tweak's catalog
    /// group, then a runtime's group; no header (-1, null) for anything else.</summary>
    private static (int Order, string? Name) GroupOf(PickCardItem it)
    {
        // Header order bands: Windows groups use their index in WinGroups (0 upward), tweak groups
        // 100 plus the enum value (group 2 gives 102), record-less system tweaks 200, runtime
        // groups 300 plus their rank.
        if (WinGroupOf.TryGetValue(it.Id, out var won))
        {
            int k = Array.FindIndex(WinGroups, g => g.Key == won);
            return (k, L(WinGroups[k].Vi, WinGroups[k].En));
        }
        // Only the first tweak record of the task decides its group.
        if (it.Tag is NewPcTask { Tab: NewPcTab.Tweaks } tw
            && NewPcSystemLogic.TweaksOf(tw).FirstOrDefault() is { } tweak)
            return (100 + (int)tweak.Group, TweakLogic.GroupName(tweak.Group));
        else if (it.Tag is NewPcTask { Tab: NewPcTab.Tweaks })
            return (200, L("Hệ thống", "System")); // system tweaks without a Tweak record
        // A runtime task gets a header only when its group has a non-negative rank.
        if (it.Tag is NewPcTask { Tab: NewPcTab.Components } rt
            && NewPcRuntimes.GroupOfTask(rt.Id) is { } grt
            && NewPcRuntimes.GroupRank(grt) is int rk && rk >= 0)
            return (300 + rk, L(NewPcRuntimes.Groups[rk].Vi, NewPcRuntimes.Groups[rk].En));
        // -1 sorts ungrouped cards ahead of every grouped one in OrderByGroup, and the null name
        // gives them no header.
        return (-1, null);
    }

    /// <summary>Stable sort by group order; within a group the battery card comes first,
    /// then fast startup, the rest keep their order.</summary>
    private static List<PickCardItem> OrderByGroup(List<PickCardItem> list)
        => list.OrderBy(it => GroupOf(it).Order)
               .ThenBy(it => it.Id switch { BatteryCardId => 0, "win:faststartup" => 1, _ => 2 })
               .ToList();

    /// <summary>Width of a full-width group header inside the card panel; NaN until the
    /// panel has laid out.</summary>
    private double HeaderWidth()
    {
        var cg = Host.Cards;
        double w = cg.Scroll.ActualWidth - SystemParameters.VerticalScrollBarWidth
                 - cg.Panel.Margin.Left - cg.Panel.Margin.Right;
        // A further 11 is taken off. Example: scroll 800, scrollbar 17, margins 12 and 12 gives
        // 759, then 748. A result of 100 or less returns NaN.
        w -= 1 + 10;
        return w > 100 ? w : double.NaN;
    }

    /// <summary>
    /// Rebuilds group headers: drops old ones, inserts one before the first card of each new group
    /// name, then resizes the last rows.
    /// </summary>
    private void PlaceGroupHeaders()
    {
        var panel = Host.Cards.Panel;
        // The ToList snapshot lets headers be removed while iterating. Clearing first makes
        // repeated calls leave one header per group.
        foreach (var h in panel.Children.OfType<GroupHeader>().ToList()) panel.Children.Remove(h);
        // The resize handler is attached only once; each later resize recomputes every header's
        // Full width, coerces its Width, and refills the rows.
        if (!_headerHook)
        {
            _headerHook = true;
            Host.Cards.Scroll.SizeChanged += (_, _) =>
            {
                double w = HeaderWidth();
                foreach (var h in Host.Cards.Panel.Children.OfType<GroupHeader>())
                { h.Full = w; h.CoerceValue(WidthProperty); }
                FillLastRows();
            };
        }
        // Headers appear only on toggle tabs or the components chip, and only after all cards are
        // built, so they are never placed against a partial list.
        if ((!ToggleTab && _chip != ChipComp) || Host.Cards.Built < Host.Cards.Total) return;
        string? last = null;
        foreach (var c in panel.Children.OfType<PickCard>().ToList()) // snapshot: Insert below
        {
            if (c.Tag is not PickCardItem it) continue;
            string? g = GroupOf(it).Name;
            // A header is added only when the name changes from the previous card. An unsorted
            // list would repeat headers.
            if (g == null || g == last) continue;
            last = g;
            var tb = new TextBlock { Text = g, FontSize = 14, FontWeight = FontWeights.SemiBold,
                                     TextWrapping = TextWrapping.Wrap };
            tb.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            var hdr = new GroupHeader { Child = tb, Margin = new Thickness(0, 8, 10, 6),
                                        Full = HeaderWidth() };
            AutomationProperties.SetName(hdr, g);
            AutomationProperties.SetHeadingLevel(hdr, AutomationHeadingLevel.Level2);
            panel.Children.Insert(panel.Children.IndexOf(c), hdr);
            hdr.CoerceValue(WidthProperty);
        }
        FillLastRows();
    }

    /// <summary>Widens the trailing partial row of every group (split by the group headers)
    /// so it spans the full width; full rows keep the column width.</summary>
    private void FillLastRows()
    {
        if (!ToggleTab || Host.Cards.Built < Host.Cards.Total) return;
        var cg = Host.Cards;
        double avail = cg.Scroll.ActualWidth - SystemParameters.VerticalScrollBarWidth
                     - cg.Panel.Margin.Left - cg.Panel.Margin.Right - 1;
        if (avail < 150) return;
        // Columns gives the column count and cell width for the available width with a 10 gap.
        var (cols, cw) = WizardLogic.Columns(avail, cg.MinCell, 10);
        var run = new List<PickCard>();
        void Flush()
        {
            double rw = WizardLogic.LastRowWidth(run.Count, cols, cw, 10);
            for (int i = 0; i < run.Count; i++)
                run[i].Width = i >= run.Count - run.Count % cols ? rw : cw;
            run.Clear();
        }
        foreach (var child in cg.Panel.Children)
        {
            // A header closes the previous group's run. The final Flush after the loop handles the
            // last group, and an empty run changes nothing.
            if (child is GroupHeader) Flush();
            else if (child is PickCard c) run.Add(c);
        }
        Flush();
    }

    /// <summary>Tab row (group tabs plus the advanced button) docked above the wizard host;
    /// hidden while the wizard's steps are showing.</summary>
    private FrameworkElement BuildTabBar()
    {
        var root = new DockPanel();
        var adv = new Button { Content = L("Thứ tự & luật nâng cao…", "Order & advanced rules…"),
                               Padding = new Thickness(12, 5, 12, 5),
                               VerticalAlignment = VerticalAlignment.Center,
                               Margin = new Thickness(0, 12, 20, 0) };
        adv.SetResourceReference(StyleProperty, "HubBtnSoft");
        AutomationProperties.SetName(adv, L("Thứ tự chạy và luật nếu-thì cho kỹ thuật viên",
                                            "Run order and if-then rules for technicians"));
        adv.Click += (_, _) => OpenAdvanced();
        // The Software tab's own opener for the catalog picker (OpenPicker).
        _addSw = new Button { Content = L("Thêm phần mềm…", "Add software…"), Padding = new Thickness(12, 5, 12, 5),
                              VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 12, 8, 0) };
        _addSw.SetResourceReference(StyleProperty, "HubBtnSoft");
        _addSw.Click += (_, _) => OpenPicker();
        // The two buttons are docked right before _tabs is added last. The advanced button
        // therefore sits at the far right, Add software to its left, and the tabs fill the rest.
        var row = new DockPanel();
        DockPanel.SetDock(adv, Dock.Right);
        row.Children.Add(adv);
        DockPanel.SetDock(_addSw, Dock.Right);
        row.Children.Add(_addSw);
        row.Children.Add(_tabs);
        _tabBar = new Border { Child = row };
        AutomationProperties.SetName(_tabs, L("Nhóm thiết lập", "Setup groups"));
        DockPanel.SetDock(_tabBar, Dock.Top);
        root.Children.Add(_tabBar);
        root.Children.Add(Host);
        // The host's own chip row is hidden because these tabs take its place.
        Host.Chips.Host.Visibility = Visibility.Collapsed;
        // Watches Steps visibility, hiding the tab bar while the wizard steps are visible and
        // showing it otherwise.
        DependencyPropertyDescriptor.FromProperty(UIElement.VisibilityProperty, typeof(UIElement))
            .AddValueChanged(Host.Steps, (_, _) =>
                _tabBar.Visibility = Host.Steps.Visibility == Visibility.Visible
                    ? Visibility.Collapsed : Visibility.Visible);
        PaintTabs();
        return root;
    }

    /// <summary>
    /// For ordinary tabs, counts the tab's tasks through CountCollapsed, leaving out battery:
    /// tasks; on the Windows tab any selected battery mode adds exactly one. The browser-extension
    /// tab counts selected, plannable extension child tasks.
    /// </summary>
    internal int TabCount(string key) => key != ChipBext
        ? NewPcBrowserExt.CountCollapsed(Tasks.Where(t => !t.Id.StartsWith("battery:", StringComparison.Ordinal)
            && ChipOf(t.Tab) == key)) + (key == ChipWin && _batModes.Any(m => m.Selected) ? 1 : 0)
        : Tasks.Count(t => NewPcBrowserExt.IsChild(t) && t.Selected && t.Plannable);

    private void PaintTabs()
    {
        if (_addSw != null) _addSw.Visibility = _chip == ChipSw ? Visibility.Visible : Visibility.Collapsed;
        // The signature joins the current chip with every tab's count, for example "win|3,0,2". An
        // unchanged signature skips the rebuild.
        string sig = _chip + "|" + string.Join(",", ChipDefs.Select(d => TabCount(d.Key)));
        if (sig == _tabSig) return;
        _tabSig = sig;
        _tabs.Children.Clear();
        foreach (var d in ChipDefs)
        {
            var key = d.Key;
            int n = TabCount(key);
            // A nonzero count is appended to the label as "Name · n", and the automation name says
            // "n selected".
            Border b = ChipBar.MakeChip(n > 0 ? L($"{d.Vi} · {n}", $"{d.En} · {n}") : L(d.Vi, d.En),
                key == _chip, () => PickTab(key));
            b.Margin = new Thickness(0, 0, 8, 6);
            ((TextBlock)b.Child).FontSize = 14;
            b.Padding = new Thickness(16, 7, 16, 8);
            AutomationProperties.SetName(b, n > 0
                ? L($"{d.Vi}, đã chọn {n}", $"{d.En}, {n} selected") : L(d.Vi, d.En));
            _tabs.Children.Add(b);
        }
    }

    /// <summary>
    /// Unknown keys are ignored, so a stale saved chip cannot select a missing tab.
    /// </summary>
    internal void PickTab(string key)
    {
        if (!ChipDefs.Any(d => d.Key == key)) return;
        _chip = key;
        Prefs?.Set("newpc.chip", key);
        PaintTabs();
        FitCellForTab();
        Host?.Refilter();
        // After the layout pass: decorate then
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,
            new Action(DecorateCards));
    }

    /// <summary>Live state reads for the toggles; null when the read fails.</summary>
    private static async Task<bool?> ReadPower(Func<PowerStorageTweaksInfo, bool> f)
    { try { return f(await SystemRepairService.GetPowerStorageTweaksInfoAsync()); } catch (Exception ex) { Diag.Silent("NewPc.toggle.power", ex); return null; } }

    /// <summary>
    /// Each read returns null and logs silently when the query throws, so a failed read is told
    /// apart from false.
    /// </summary>
    private static async Task<bool?> ReadSys(Func<SystemTweaksState, bool> f)
    { try { return f(await SystemRepairService.GetSystemTweaksStateAsync()); } catch (Exception ex) { Diag.Silent("NewPc.toggle.sys", ex); return null; } }

    /// <summary>
    /// Runs on the thread pool. A block that is in place reads as the toggle being off.
    /// </summary>
    private static Task<bool?> ReadBl(BitLockerService.Block b)
        => Task.Run<bool?>(() => { try { return !BitLockerService.IsBlocked(b); } catch (Exception ex) { Diag.Silent("NewPc.toggle.bl", ex); return null; } });

    /// <summary>
    /// Turning the toggle on clears the block. A false success flag throws, with the returned text
    /// as the message.
    /// </summary>
    private static Task SetBl(BitLockerService.Block b, bool on)
        => Task.Run(() => { var r = BitLockerService.SetBlock(b, !on); if (!r.Item1) throw new InvalidOperationException(r.Item2); });
}
