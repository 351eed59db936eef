using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using SysInfoWpf.Controls.Wizard;
using SysInfoWpf.Services;
using SysInfoWpf.Services.BrowserExt;
using SysInfoWpf.Services.NewPc;

namespace SysInfoWpf.Views;

// Browser extensions for the New-PC wizard: the "Tiện ích trình duyệt" tab (default target pick,
// approved list with per-item target chooser) and the post-install enable prompt.
internal sealed partial class NewPcSetupPanel : UserControl, IWizardFlow
{
    private NewPcTask BextGroup => Tasks.FirstOrDefault(t => t.Id == ChipBext);

    // First launch with this session's installs detected: apply the shown/remembered target,
    // restore each kid's remembered pick, and let every follower follow the (possibly new) bar.
    private void ApplyBrowserExtTarget()
    {
        var g = BextGroup;
        // No snapshot means present browsers are unknown, so nothing can be derived yet.
        if (g == null || _bextSnap == null) return;
        // The default is worked out once per panel. Saved group options are loaded and migrated,
        // and the default then comes from the browsers present in the snapshot.
        if (!_bextTarget.HasValue)
        {
            LoadOptions(g);
            // The group is saved only when migration reports a change.
            if (NewPcBrowserExt.MigrateDefaultTarget(g.Options)) SaveOptions(g);
            _bextTarget = NewPcBrowserExt.TargetOf(g, null, _bextSnap.Present);
        }
        // The group's stored key is always rewritten from _bextTarget, including after a
        // migration.
        g.Options["target"] = BrowserExtTarget.ToKey(_bextTarget.Value);
        foreach (var (e, k) in _bext)
        {
            // HashSet.Add is true only the first time, so a kid's saved options are read once per
            // panel, and only when the kid has no in-memory target. A target found on disk differs
            // from the bar, so the kid is marked explicit.
            if (_bextOptLoaded.Add(k.Id) && !k.Options.ContainsKey("target"))
            {
                LoadOptions(k);
                if (k.Options.ContainsKey("target")) _bextExplicit.Add(k.Id); // saved ≠ bar
            }
            else if (k.Options.ContainsKey("target") && k.Selected)
                _bextExplicit.Add(k.Id);  // an old session's remembered choice stands only while
                                          // the kid stays picked; a deselected kid re-follows
            if (k.Selected && k.Options.ContainsKey("target"))
                _bextExplicit.Add(k.Id);
            else if (!_bextExplicit.Contains(k.Id))
                k.Options["target"] = BrowserExtTarget.ToKey(_bextTarget.Value);
        }
    }

    private ExtTarget KidTarget(NewPcTask k) =>
        NewPcBrowserExt.TargetOf(k, null, _bextSnap?.Present ?? BrowserExtSnapshot.Browsers);

    // Default target for newly picked items: remembered on the group; unpicked kids without an
    // explicit pick follow it.
    private void SetBrowserExtTarget(ExtTarget t)
    {
        _bextTarget = t;
        var g = BextGroup;
        if (g != null)
        {
            g.Options["target"] = BrowserExtTarget.ToKey(t);
            SaveOptions(g);
        }
        // Only unpicked, non-explicit kids follow a new default. Picked kids keep the target they
        // were picked with.
        foreach (var (ce, ck) in _bext.Where(x => !x.Task.Selected && !_bextExplicit.Contains(x.Task.Id)))
        {
            ck.Options["target"] = BrowserExtTarget.ToKey(t);
            RestateKid(ce, ck);
        }
        QueueRefresh();
        PaintBrowserExtList();
    }

    // A kid's own target pick (its chooser chip): remembered on the kid and its state restated.
    private void SetKidTarget(BrowserExtension e, NewPcTask k, ExtTarget t)
    {
        // Target changes are ignored while a run is in progress.
        if (Busy) return;
        k.Options["target"] = BrowserExtTarget.ToKey(t);
        // Once explicit, the kid no longer follows later changes to the default.
        _bextExplicit.Add(k.Id);
        SaveOptions(k);
        RestateKid(e, k);
        SelectionChanged?.Invoke(k);
        QueueRefresh();
    }

    // The install label reflects the chosen target.
    private void RestateKid(BrowserExtension e, NewPcTask k)
    {
        if (_bextSnap == null || e.UsesZip) return;
        // Only not-yet-installed states are restated. Results written by a run (success, failure)
        // are left as they are.
        if (k.State is not (NewPcState.Pending or NewPcState.UpdateAvailable)) return;
        if (NewPcBrowserExt.IsWeb(e))
        {
            // Web-sourced items are rechecked asynchronously instead of being read from the
            // snapshot.
            RecheckWebAsync(e, k);
            return;
        }
        var (st, label, detail) = NewPcBrowserExt.BaseState(
            NewPcBrowserExt.ForTarget(e, _bextSnap.StatesOf(e.Id), KidTarget(k)));
        k.Set(st, label, detail);
    }

    // A kid chooser's Chrome/Edge/Both chips, shown under its row.
    private FrameworkElement KidTargetChips(BrowserExtension e, NewPcTask k)
    {
        var opts = _bextSnap == null
            ? new List<ExtTarget>() : BrowserExtTarget.Choices(_bextSnap.Present);
        // No choice to make: fewer than two targets, a pinned kid or a zip-based extension.
        if (opts.Count < 2 || BrowserExtTarget.OnlyFor(e) != null || e.UsesZip) return null;
        var cur = KidTarget(k);
        var sp = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(28, 0, 0, 4) };
        sp.Children.Add(Note(L("Cài vào:", "Install into:"), 12));
        foreach (var t in opts)
        {
            var name = t == ExtTarget.Edge ? "Edge" : t == ExtTarget.Both ? L("Cả hai", "Both") : "Chrome";
            var on = t == cur;
            var b = new Button
            {
                Content = (on ? "✓ " : "") + name,
                FontSize = 12,
                Padding = new Thickness(9, 1, 9, 1),
                Margin = new Thickness(6, 0, 0, 0),
                MinHeight = 0,
                IsEnabled = !Busy,
                Tag = k.Id + "|" + t,
            };
            b.SetResourceReference(StyleProperty, on ? "HubBtnMain" : "HubBtnSoft");
            AutomationProperties.SetName(b, L("Cài " + e.DisplayName + " vào " + name, "Install " + e.DisplayName + " into " + name));
            AutomationProperties.SetItemStatus(b, on ? L("Đang chọn", "Selected") : L("Không chọn", "Not selected"));
            var t0 = t;
            b.Click += (_, _) =>
            {
                // Clicking the chip already in effect does nothing, so it neither marks the kid
                // explicit nor saves it.
                if (KidTarget(k) != t0) SetKidTarget(e, k, t0);
            };
            sp.Children.Add(b);
        }
        return sp;
    }

    // The top row: which browser the extensions install into by default — selecting an
    // extension in the list installs it into this target (the per-item chooser still wins).
    // Drawn only when there is a choice to make.
    private FrameworkElement BrowserExtTargetRow()
    {
        var opts = _bextSnap == null
            ? new List<ExtTarget>() : BrowserExtTarget.Choices(_bextSnap.Present);
        if (opts.Count < 2) return null;
        var row = new WrapPanel { Margin = new Thickness(0, 2, 0, 8) };
        row.Children.Add(Note(L("Mặc định cài vào (mục mới chọn):", "Default install target (newly picked items):"), 12.5));
        foreach (var t in opts)
        {
            var name = t == ExtTarget.Edge ? "Edge" : t == ExtTarget.Both ? L("Cả hai", "Both") : "Chrome";
            var rb = new RadioButton
            {
                Content = name,
                GroupName = "bextTarget",
                IsChecked = _bextTarget == t,
                IsEnabled = !Busy,
                Margin = new Thickness(10, 2, 0, 2),
                VerticalAlignment = VerticalAlignment.Center,
            };
            AutomationProperties.SetName(rb, L("Mặc định cài tiện ích vào " + name, "Install extensions into " + name + " by default"));
            var t0 = t;
            rb.Checked += (_, _) =>
            {
                // The comparison skips a re-check of the current default, which would resave the
                // group and repaint for nothing.
                if (!Busy && _bextTarget != t0) SetBrowserExtTarget(t0);
            };
            row.Children.Add(rb);
        }
        return row;
    }

    // Idle-state nudge after the extensions went in (the browser asks to enable installs it
    // didn't see at startup). Only shown when this run installed extensions.
    private FrameworkElement BrowserExtEnableRow()
    {
        // Only kids in this run's job that ended in Success count. Zip-based extensions are left
        // out.
        var items = _bext
            .Where(x => !x.Ext.UsesZip && _job.Contains(x.Task) && x.Task.State == NewPcState.Success)
            // Exactly the browsers this run installed it into.
            .Select(x => new ExtEnablePanel.Item(
                x.Ext, BrowserExtTarget.Targets(x.Ext, KidTarget(x.Task))))
            .Where(i => i.Browsers.Count > 0)
            .ToList();
        if (items.Count == 0) return null;
        var sp = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        var b = new Button
        {
            Content = L("Bật tiện ích…", "Enable extensions…"),
            Padding = new Thickness(14, 5, 14, 5),
            FontSize = 12.5,
        };
        b.SetResourceReference(StyleProperty, "HubBtnSoft");
        AutomationProperties.SetName(b, L($"Bật {items.Count} tiện ích trình duyệt vừa cài",
                                          $"Enable the {items.Count} browser extensions just installed"));
        b.Click += (_, _) => ExtEnablePanel.ShowDialog(Window.GetWindow(this), items);
        DockPanel.SetDock(b, Dock.Right);
        sp.Children.Add(b);
        sp.Children.Add(Note(L($"Tiện ích trình duyệt: {items.Count} tiện ích vừa cài đang chờ bạn bật trong trình duyệt.",
                               $"Browser extensions: {items.Count} just installed, waiting for you to enable them in the browser."), 13));
        return sp;
    }

    // Build the tab inside the cards host (over it while the tab is shown) and show/hide with
    // the host paint.
    private void PaintBextHost()
    {
        if (Host == null) return;
        // The view is built lazily on the first visit to the tab. Until then, painting other tabs
        // does nothing here.
        if (_bextView == null && _chip != ChipBext) return;
        if (_bextView == null)
        {
            var tabOverlay = CardsOverlay();
            // Without an overlay, _bextView stays null, so the build is tried again on the next
            // paint.
            if (tabOverlay == null) return;
            var body = new StackPanel
            {
                Margin = new Thickness(24, 8, 24, 16),
                MaxWidth = 900,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            body.Children.Add(Note(L("Chọn tiện ích sẽ cài cho Chrome / Edge có trên máy. Tiện ích cài sau phần mềm (trình duyệt cài trong cùng kế hoạch thì có trước). Lần mở trình duyệt tới, trình duyệt sẽ hỏi bật tiện ích.",
                                     "Pick the extensions to install for Chrome / Edge on this PC. Extensions install after the apps (a browser installed in the same plan comes first). The next time the browser opens, it asks to enable them."), 13));
            _bextTargetHost = new ContentControl { Focusable = false, IsTabStop = false };
            body.Children.Add(_bextTargetHost);
            BrowserExtWebSearch(body);
            body.Children.Add(new TextBlock
            {
                Text = L("Tiện ích đã duyệt", "Approved extensions"),
                FontWeight = FontWeights.SemiBold,
                FontSize = 14,
                Margin = new Thickness(0, 10, 0, 4),
            });
            _bextBulkHost = new ContentControl { Focusable = false, IsTabStop = false };
            body.Children.Add(_bextBulkHost);
            _bextListPanel = new StackPanel();
            AutomationProperties.SetName(_bextListPanel, L("Danh sách tiện ích trình duyệt", "Browser extension list"));
            body.Children.Add(_bextListPanel);
            _bextView = new ScrollViewer
            {
                Content = body,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Visibility = Visibility.Collapsed,
            };
            AutomationProperties.SetName(_bextView, L("Tiện ích trình duyệt", "Browser extensions"));
            tabOverlay.Children.Add(_bextView);
            // Attached once, inside the one-time build, so the handler is never stacked. Search
            // text only repaints while this tab is shown.
            Host.Search.TextChanged += (_, _) =>
            {
                if (_chip == ChipBext)
                {
                    PaintBextTab();
                    BextWebQueryChanged();
                }
            };
        }
        var show = _chip == ChipBext;
        _bextView.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (show)
        {
            Host.Cards.Visibility = Visibility.Collapsed;
            PaintBextTab();
        }
        else if (_chip != ChipOffice || _officeView == null)
            Host.Cards.Visibility = Visibility.Visible;
    }

    private void PaintBextTab()
    {
        if (_bextView == null) return;
        // The row is rebuilt on every paint so the radios reflect Busy and the current default. It
        // is null when fewer than two targets exist.
        _bextTargetHost.Content = BrowserExtTargetRow();
        if (_bextQ != null) _bextQ.IsEnabled = !Busy;
        PaintBrowserExtList();
        PaintBrowserExtWeb();
    }
}
