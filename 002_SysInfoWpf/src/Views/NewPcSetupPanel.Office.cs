/*
 * Decorates setup cards, opens per-card option popups, drives the side filter and saved-setup
 * chips, builds status wording, and hosts an embedded Office plan editor. Cards get a tooltip and,
 * for a few ids, an extra button that fills the shared popup `_fly` with content chosen by card
 * id; ShowFly then positions it against the window. BuildOffice creates the Office task once: it
 * loads or migrates saved options, registers an executor, and starts background detection. The
 * detection result lands in `_officeInst`, which PaintOfficeTask reads. The editor view is built
 * lazily and layered over the cards. Task selection and editor options stay in step through a
 * signature string compared before and after each change.
 */
using SysInfoWpf.Controls.Wizard;
using SysInfoWpf.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using SysInfoWpf.Services;
using SysInfoWpf.Services.NewPc;
using Office = SysInfoWpf.Services.Office;
using Profiles = SysInfoWpf.Services.Profiles;
using Primitives = System.Windows.Controls.Primitives;
namespace SysInfoWpf.Views;
internal sealed partial class NewPcSetupPanel : UserControl, IWizardFlow
{
    /// <summary>
    /// Tags the card with its item, then sets its tooltip. In toggle tab mode, toggle cards swap
    /// their child for a ToggleRow and return early. Other cards are changed only when their child
    /// is a Grid: the icon box is styled and, if HasFlyout allows it, an options button is added.
    /// </summary>
    private void DecorateCard(PickCard card, PickCardItem it)
    {
        card.Tag = it;
        // Stores CardSig(it) keyed by this card, replacing any earlier entry for the same card.
        _cardSig.AddOrUpdate(card, CardSig(it));
        NewPcTask task = it.Tag as NewPcTask;
        string impact = task == null ? "" : L(task.ImpactVi, task.ImpactEn);
        // Example: title "A", sub "B" and impact "X" give "A\nB\n\nX". With no impact and an empty
        // Sub, the tooltip is just "A".
        card.ToolTip = impact.Length > 0 ? $"{it.Title}\n{it.Sub}\n\n{impact}" : (it.Sub.Length > 0 ? it.Title + "\n" + it.Sub : it.Title);
        if (ToggleTab && IsToggleCard(it))
        {
            card.Child = ToggleRow(it);
            card.MinHeight = 0;
            // A null tooltip when impact is empty means the toggle row shows no tooltip at all.
            card.ToolTip = impact.Length > 0 ? impact : null;
            return;
        }
        if (!(card.Child is Grid grid)) return;
        // Only a Border in the grid's first child slot is treated as the icon box.
        if (grid.Children.Count > 0 && grid.Children[0] is Border iconBox) IconSquare(iconBox);
        if (!HasFlyout(it)) return;
        Button gear = new()
        {
            Content = new TextBlock { Text = "\uE713", FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"), FontSize = 14 },
            Width = 30, Height = 30, MinHeight = 0, Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
            ToolTip = L("Tùy chọn", "Options"),
        };
        gear.SetResourceReference(StyleProperty, "HubBtnSoft");
        AutomationProperties.SetName(gear, L("Tùy chọn: " + it.Title, "Options: " + it.Title));
        // The button spans two grid rows and is pinned top-left.
        Grid.SetRowSpan(gear, 2);
        // Captures both the button and the item, so the popup anchors to this button and shows
        // this card's options.
        gear.Click += (_, __) => OpenFlyout(gear, it);
        grid.Children.Add(gear);
    }

    /// <summary>
    /// The first three ids always get options. The two netfx ids get them only while their task is
    /// in NeedsAction; every other card gets no button.
    /// </summary>
    private bool HasFlyout(PickCardItem it) => it.Id == VcGroupId
        || it.Id == "wu:block"
        || it.Id == "bitlocker:os"
        || (it.Id is "netfx48" or "netfx35" && it.Tag is NewPcTask nt && nt.State == NewPcState.NeedsAction);

    /// <summary>
    /// Builds a title, then the options for this id, then a Close button. Any id not matched by the
    /// first three branches goes to NetFxOptions, which agrees with HasFlyout's list.
    /// </summary>
    private void OpenFlyout(FrameworkElement anchor, PickCardItem it)
    {
        StackPanel body = new();
        // ToolsButton adds each button it makes to `_toolsButtons`. Clearing the list first leaves
        // only the buttons of the popup being built.
        _toolsButtons.Clear();
        body.Children.Add(new TextBlock { Text = it.Title, FontSize = 15, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
        if (it.Id == VcGroupId) VcOptions(body);
        else if (it.Id == "wu:block") WuOptions(body, (NewPcTask)it.Tag);
        else if (it.Id == "bitlocker:os") BitLockerOptions(body, (NewPcTask)it.Tag);
        else NetFxOptions(body, (NewPcTask)it.Tag);
        Button close = new() { Content = L("Đóng", "Close"), Padding = new Thickness(14, 5, 14, 5), Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
        close.SetResourceReference(StyleProperty, "HubBtnSoft");
        close.Click += (_, __) => _fly.IsOpen = false;
        body.Children.Add(close);
        // The fixed Width is what ShowFly uses to compute the horizontal shift.
        Border box = new()
        {
            Width = ToggleCell,
            Child = new ScrollViewer { Content = body, MaxHeight = FlyoutMaxHeight(anchor), VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            Padding = new Thickness(16, 12, 16, 12), CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 4, 8, 8),
        };
        box.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        box.SetResourceReference(Border.BorderBrushProperty, "LineStrongBrush");
        AutomationProperties.SetName(box, L("Tùy chọn: " + it.Title, "Options: " + it.Title));
        ShowFly(anchor, box);
        // Focus moves to the first focusable element via the dispatcher at Input priority, so it
        // runs after this method returns and the popup is open.
        Dispatcher.BeginInvoke(() => body.MoveFocus(new TraversalRequest(FocusNavigationDirection.First)), System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Limits the popup to the space below the anchor, less 80, clamped to 220–480. Example: a
    /// 900-high window with the anchor bottom at 500 gives 320; with the anchor bottom at 700 it
    /// gives 120, raised to 220. The result is 480 when there is no window, the window height is
    /// zero, or TranslatePoint throws.
    /// </summary>
    private double FlyoutMaxHeight(FrameworkElement anchor)
    {
        const double Cap = 480, Floor = 220;
        try
        {
            if (Window.GetWindow(this) is Window win && win.ActualHeight > 0)
            {
                double winH = win.ActualHeight;
                double top = anchor.TranslatePoint(new Point(0, anchor.ActualHeight), win).Y;
                return Math.Max(Floor, Math.Min(Cap, winH - top - 80));
            }
        }
        catch (InvalidOperationException) { }
        return Cap;
    }

    /// <summary>
    /// Anchors `_fly` to the card, resets the horizontal offset, then asks NewPcLayout.FlyoutShift
    /// for a shift. If the window content can't be measured, or the translation throws, the offset
    /// stays 0.
    /// </summary>
    private void ShowFly(FrameworkElement anchor, FrameworkElement box)
    {
        _fly.Child = box;
        _fly.Tag = null;   // OpenCart tags the cart after this
        _fly.PlacementTarget = anchor;
        _fly.HorizontalOffset = 0;
        try
        {
            if (Window.GetWindow(this)?.Content is FrameworkElement root && root.ActualWidth > 0)
            {
                double left = anchor.TranslatePoint(new Point(0, 0), root).X;
                // A NaN width falls back to ToggleCell, and side margins are added. A box with
                // margins 0 and 8 counts 8 wider.
                double width = (double.IsNaN(box.Width) ? ToggleCell : box.Width) + box.Margin.Left + box.Margin.Right;
                _fly.HorizontalOffset = NewPcLayout.FlyoutShift(left, width, root.ActualWidth);
            }
        }
        catch (InvalidOperationException) { }
        _fly.IsOpen = true;
    }

    internal static TextBlock Note(string text, double size = 12.5)
        => Muted(new TextBlock { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 4) });

    /// <summary>
    /// The button is hidden when no OpenToolsRequested handler exists, and disabled while Busy at
    /// creation. The click handler checks both again, because they can change while the popup stays
    /// open. It closes the popup and raises the request with the tag. A throwing handler is logged
    /// and ignored, and reread still runs afterwards.
    /// </summary>
    internal Button ToolsButton(string tag, Action reread)
    {
        Button b = new()
        {
            Content = L("Mở trong Công cụ", "Open in Tools"),
            Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 8, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left, IsEnabled = !Busy,
            Visibility = OpenToolsRequested != null ? Visibility.Visible : Visibility.Collapsed,
        };
        b.SetResourceReference(StyleProperty, "HubBtnSoft");
        b.Click += (_, __) =>
        {
            if (Busy || OpenToolsRequested == null) return;
            _fly.IsOpen = false;
            try { OpenToolsRequested(tag); } catch (Exception ex) { Diag.Silent("NewPc.openTools", ex); }
            reread?.Invoke();
        };
        _toolsButtons.Add(b);
        return b;
    }

    /// <summary>
    /// Builds one Filters entry: two labels plus the predicate a task must pass.
    /// </summary>
    private static (string Vi, string En, Func<NewPcTask, bool> Pass) F(string vi, string en, Func<NewPcTask, bool> pass) => (vi, en, pass);
    /// <summary>
    /// Shows two side chips. The filter chip is highlighted only for an index above 0, so entry 0
    /// acts as no filter.
    /// </summary>
    private void PaintSide()
    {
        (string Vi, string En, _) = Filters[_filter];
        string f = L("Lọc: " + Vi + " ▾", "Filter: " + En + " ▾"), p = L("Bộ thiết lập đã lưu ▾", "Saved setups ▾");
        Host.Chips.SetSide([new("filter", f, f, -1), new("profile", p, p, -1)], _filter > 0 ? "filter" : null);
    }
    private void SideChip(string key)
    {
        // Chips are found by position (0 = filter, 1 = profile), matching the order PaintSide adds
        // them. If the chip is missing, target is null.
        FrameworkElement target = Host.Chips.Side.Children.OfType<FrameworkElement>().ElementAtOrDefault(key == "filter" ? 0 : 1);
        ContextMenu menu = new() { PlacementTarget = target, Placement = Primitives.PlacementMode.Bottom };
        if (key == "filter")
            for (int i = 0; i < Filters.Length; i++)
            {
                // A per-iteration copy, so each item's handler keeps its own index instead of the
                // loop's final value.
                int idx = i;
                MenuItem mi = new() { Header = L(Filters[idx].Vi, Filters[idx].En), IsChecked = i == _filter };
                // Saves the choice, repaints the chip label, refilters the host, and redecorates
                // the cards, in that order.
                mi.Click += (_, __) => { _filter = idx; Prefs?.Set("newpc.filter", idx); PaintSide(); Host.Refilter(); DecorateCards(); };
                menu.Items.Add(mi);
            }
        else
        {
            // While Busy the saved-setup menu never opens.
            if (Busy) return;
            ProfileMenu(menu);
        }
        menu.IsOpen = true;
    }

    /// <summary>
    /// Pending and any state not listed fall to the "To install" wording.
    /// </summary>
    internal static string StateName(NewPcState s) => s switch
    {
        NewPcState.Present => L("Đã có", "Already installed"),
        NewPcState.UpdateAvailable => L("Có bản được duyệt mới hơn", "Newer approved version"),
        NewPcState.Running => L("Đang xử lý", "In progress"),
        NewPcState.Success => L("Thành công", "Succeeded"),
        NewPcState.NeedsReboot => L("Cần khởi động lại", "Restart required"),
        NewPcState.NeedsAction => L("Cần bạn thao tác", "Needs your action"),
        NewPcState.Waiting => L("Đang chờ", "Waiting"),
        NewPcState.Skipped => L("Bỏ qua", "Skipped"),
        NewPcState.Failed => L("Lỗi", "Failed"),
        NewPcState.Unsupported => L("Chưa có sẵn", "Not available yet"),
        _ => L("Cần cài", "To install"),
    };

    /// <summary>
    /// Non-system tasks use StateName directly. For system tasks, Pending gives an empty name so
    /// StatusText shows only the reason. Present gets wording by id: "wu:block" depends on WantOn,
    /// and tweak-icon tasks read as applied.
    /// </summary>
    private static string StatusName(NewPcTask t) => !t.SystemTask ? StateName(t.State)
        : t.State == NewPcState.Pending ? ""
        : t.State == NewPcState.Present && t.Id == "wu:block" ? L(NewPcWording.WuPresentName(t.WantOn).vi, NewPcWording.WuPresentName(t.WantOn).en)
        : t.State == NewPcState.Present && t.IconKey == ChipTweak ? L("Đã áp dụng sẵn", "Already applied")
        : t.State == NewPcState.Present ? L("Đã đạt sẵn", "Already done")
        : StateName(t.State);

    internal static string StatusText(NewPcTask t)
    {
        string reason = L(t.ReasonVi, t.ReasonEn), state = StatusName(t);
        // With no state name, only the reason's first letter is raised. Example: "waiting" becomes
        // "Waiting"; an empty reason gives "".
        if (state.Length == 0) return reason.Length > 0 ? char.ToUpper(reason[0]) + reason[1..] : "";
        return reason.Length > 0 ? state + ": " + reason : state;
    }

    internal void Say(string vi, string en)
    {
        // Calls from other threads are re-posted to the UI thread, because the status text blocks
        // belong to it.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(() => Say(vi, en)); return; }
        _summaryShown = false;
        // Both status lines get the same text; the tooltip is cleared when the text is empty.
        _statusPick.Text = _statusRun.Text = L(vi, en);
        _statusPick.ToolTip = _statusPick.Text.Length > 0 ? _statusPick.Text : null;
    }

    internal static T Muted<T>(T tb) where T : TextBlock { tb.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush"); return tb; }

    /// <summary>
    /// Builds the single Office task and registers an executor that matches it by id.
    /// PaintOfficeTask runs before detection finishes; with `_officeInst` still null it only sets
    /// the sub text.
    /// </summary>
    private void BuildOffice()
    {
        NewPcTask office = _officeTask = new()
        {
            Id = "office:deploy", Tab = NewPcTab.Office, Stage = NewPcStage.Office, IconKey = ChipOffice,
            Vi = "Microsoft Office", En = "Microsoft Office",
            SubVi = "Office Deployment Tool chính thức của Microsoft", SubEn = "Microsoft's official Office Deployment Tool",
        };
        SetImpact(office, (Profiles.Profile.OfficeLicense.Vi + ".", Profiles.Profile.OfficeLicense.En + "."));
        LoadOptions(office);
        // Migration runs only when the "product" key is absent. PaintOfficeHost clears a product
        // by writing "", which keeps the key, so migration does not rerun after that.
        if (!office.Options.ContainsKey("product")) MigrateLegacyOffice(office);
        office.Set(NewPcState.Pending);
        PaintOfficeTask();
        Tasks.Add(office);
        Executors.Add(new SysExecutor(x => x.Id == "office:deploy", RunOfficeAsync));
        // Not awaited; DetectOfficeAsync catches its own exceptions.
        _ = DetectOfficeAsync();
    }

    /// <summary>
    /// Takes the first saved selected id that has a legacy key and converts that id's stored
    /// options. It merges the result over the task's options, overwriting matching keys, and saves
    /// a case-insensitive copy under the task's own key. Any exception is logged and ignored.
    /// </summary>
    private void MigrateLegacyOffice(NewPcTask t)
    {
        try
        {
            List<string> saved = Prefs?.Has("newpc.selected") == true ? Prefs.Get<List<string>>("newpc.selected") : null;
            string secKey = saved?.FirstOrDefault(id => NewPcOffice.LegacyKey(id) != null);
            if (secKey == null) return;
            Dictionary<string, string> o = NewPcOffice.FromLegacy(secKey, Prefs.Get<Dictionary<string, string>>(OptKey(secKey)));
            if (o == null) return;
            foreach (KeyValuePair<string, string> kv in o) t.Options[kv.Key] = kv.Value;
            Prefs.Set(OptKey(t.Id), new Dictionary<string, string>(t.Options, StringComparer.OrdinalIgnoreCase));
        }
        catch (Exception ex) { Diag.Silent("NewPc.office.migrate", ex); }
    }

    /// <summary>
    /// The sub text always follows the summary. The state is repainted only when not Busy,
    /// detection has finished, and the task is Pending or Present. Then: the chosen product is
    /// installed → Present; some other Office kind is found → Pending with a conflict note;
    /// otherwise plain Pending.
    /// </summary>
    private void PaintOfficeTask()
    {
        NewPcTask t = _officeTask;
        (string Vi, string En)? sum = NewPcOffice.Summary(t.Options);
        t.SubVi = sum?.Vi ?? "Không cài Office"; t.SubEn = sum?.En ?? "Don't install Office";
        if (Busy || _officeInst == null || t.State is not (NewPcState.Pending or NewPcState.Present)) return;
        Office.OfficeProduct prod = NewPcOffice.ProductOf(t.Options);
        if (prod != null && _officeInst.ProductReleaseIds.Any(r => Office.OfficeDetectLogic.SameProduct(r, prod.ProductId)))
            t.Set(NewPcState.Present, "đã có trên máy (" + _officeInst.Version + ")", "already on this PC (" + _officeInst.Version + ")");
        else if (_officeInst.Kind is not (Office.OfficeInstallKind.None or Office.OfficeInstallKind.Unknown))
            t.Set(NewPcState.Pending, "máy đang có bản Office khác: trình cài sẽ kiểm xung đột trước khi cài", "another Office is on this PC: setup checks for conflicts before installing");
        else
            t.Set(NewPcState.Pending);
    }

    /// <summary>
    /// Detection runs on the thread pool, and the rest continues on the UI thread. The result is
    /// stored even while Busy, so a later PaintOfficeTask can use it.
    /// </summary>
    private async Task DetectOfficeAsync()
    {
        try
        {
            Office.InstalledOffice d = await Task.Run(() => new OfficeDetectService().Detect());
            _officeInst = d;
            if (Busy) return;
            PaintOfficeTask();
            PaintAll();
        }
        catch (Exception ex) { Diag.Silent("NewPc.office.detect", ex); }
    }

    /// <summary>
    /// Example: Selected true with options {product=X, lang=en} gives "True|lang=en;product=X".
    /// Sorting makes the string independent of dictionary order.
    /// </summary>
    private string OfficeSig() => _officeTask.Selected + "|" + string.Join(";", _officeTask.Options.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase).Select(kv => kv.Key + "=" + kv.Value));

    /// <summary>
    /// Runs once. It moves Host.Cards into a new Grid placed at the same DockPanel index, so the
    /// Office view can share that cell. The cards are removed before being added because an element
    /// can have only one parent. Returns null if the cards are not in a DockPanel.
    /// </summary>
    private Grid CardsOverlay()
    {
        if (_cardsOverlay != null) return _cardsOverlay;
        if (Host?.Cards.Parent is not DockPanel dock) return null;
        int at = dock.Children.IndexOf(Host.Cards);
        dock.Children.RemoveAt(at);
        _cardsOverlay = new Grid();
        _cardsOverlay.Children.Add(Host.Cards);
        dock.Children.Insert(at, _cardsOverlay);
        return _cardsOverlay;
    }

    private void PaintOfficeHost()
    {
        if (Host == null || _officeTask == null) return;
        NewPcTask t = _officeTask;
        bool onOffice = _chip == ChipOffice;
        // Builds the view ahead of time at idle when Office is selected but its chip isn't shown.
        // The flag stops the build from being queued more than once.
        if (_officeView == null && !onOffice && t.Selected && !_officeIdleQueued)
        {
            _officeIdleQueued = true;
            Dispatcher.BeginInvoke(() => { if (_officeView == null) BuildOfficeView(); PaintOfficeHost(); }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }
        // The Office chip needs the view at once, so it is built in place.
        if (_officeView == null && onOffice) BuildOfficeView();
        if (_officeView != null)
        {
            _officeView.Visibility = onOffice ? Visibility.Visible : Visibility.Collapsed;
            Host.Cards.Visibility = onOffice ? Visibility.Collapsed : Visibility.Visible;
            _officeView.IsEnabled = !Busy;
        }
        if (Busy || (!Resumed && _remember == null)) return;
        bool hasProd = NewPcOffice.ProductOf(t.Options) != null;
        // Keeps Selected and the product consistent. Unselected with a product → product cleared
        // and saved. Selected without a product → unselected.
        if (!t.Selected && hasProd) { t.Options["product"] = ""; SaveOptions(t); }
        else if (t.Selected && !hasProd) { t.Selected = false; Remember(t); }
        if (_officeView == null || OfficeSig() == _officeSig) return;
        // While ReloadPlan runs, `_officeReloading` stops OnOfficePlanChanged from changing the
        // selection. The finally block resets the flag even if the reload throws.
        _officeReloading = true;
        try { _officeEditor.ReloadPlan(); } finally { _officeReloading = false; }
        _officeSig = OfficeSig();
        PaintOfficeTask();
    }

    /// <summary>
    /// Creates the editor over the task's own options, subscribes to plan changes, and adds the
    /// detached plan content, hidden, to the overlay grid. The signature is recorded first, so
    /// changes during detach compare against it.
    /// </summary>
    private void BuildOfficeView()
    {
        NewPcTask t = _officeTask;
        if (t == null || Host == null) return;
        Grid host = CardsOverlay();
        if (host == null) return;
        _officeEditor = new OfficeManagerWindow(null, t.Options);
        _officeEditor.PlanChanged += OnOfficePlanChanged;
        _officeSig = OfficeSig();
        _officeReloading = true;
        try { _officeView = _officeEditor.DetachPlanContent(); } finally { _officeReloading = false; }
        _officeView.Visibility = Visibility.Collapsed;
        host.Children.Add(_officeView);
    }

    /// <summary>
    /// Only when not reloading, the selection follows whether a product is chosen, and the change
    /// is reported. Because Selected is part of the signature, a selection flip also counts as a
    /// change. An unchanged signature stops here; otherwise the task is repainted, options saved,
    /// and a refresh queued.
    /// </summary>
    private void OnOfficePlanChanged()
    {
        NewPcTask t = _officeTask;
        string before = _officeSig;
        bool want = NewPcOffice.ProductOf(t.Options) != null;
        if (!_officeReloading && t.Selected != want)
        {
            t.Selected = want;
            t.Touched = true;
            Remember(t);
            SelectionChanged?.Invoke(t);
        }
        _officeSig = OfficeSig();
        if (_officeSig == before) return;
        PaintOfficeTask();
        SaveOptions(t);
        QueueRefresh();
    }

    private FrameworkElement OfficeReviewNote()
    {
        NewPcTask t = _officeTask;
        // Returns null unless the task is selected and the summary has a value.
        if (t == null || !t.Selected || NewPcOffice.Summary(t.Options) is not (string vi, string en)) return null;
        return new StackPanel
        {
            Margin = new Thickness(0, 12, 0, 0),
            Children =
            {
                new TextBlock { Text = "Microsoft Office", FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) },
                Note(L(vi, en), 13),
                Note(L(Profiles.Profile.OfficeLicense.Vi + ". Điều khoản sử dụng do Microsoft hiển thị — bạn tự đọc và chấp nhận.",
                    Profiles.Profile.OfficeLicense.En + ". Microsoft shows its license terms — you read and accept them yourself.")),
            },
        };
    }

    /// <summary>
    /// True only when the task is selected and its options name a product.
    /// </summary>
    private bool OfficePlanned => _officeTask is { Selected: true } t && NewPcOffice.ProductOf(t.Options) != null;
}
