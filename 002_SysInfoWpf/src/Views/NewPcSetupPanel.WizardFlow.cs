/*
 * Builds the wizard's pick cards for the new-PC setup plan and handles removing planned items from
 * the cart. BuildItems turns each top-level task into a PickCardItem that is cached by id in
 * _items, folds all battery tasks into one shared battery card, appends found items and orders the
 * list by group. Fill and FillBattery set each card's title, sub line, selection, enabled state
 * and icon. Glyph icons are drawn once and kept in the static _kindIcons cache. The IWizardFlow
 * members filter cards by chip, filter and search, word the primary button, and hand review and
 * run to the panel's own builders. The Busy flag, set through SetBusy, disables cards and tool
 * buttons while a run is in progress.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using SysInfoWpf.Controls;
using SysInfoWpf.Controls.Wizard;
using SysInfoWpf.Services;
using SysInfoWpf.Services.NewPc;
using SysInfoWpf.Services.Prefs;
using SysInfoWpf.Services.Wizard;
using StackPanel = System.Windows.Controls.StackPanel;

namespace SysInfoWpf.Views;

internal sealed partial class NewPcSetupPanel : UserControl, IWizardFlow
{
    /// <summary>
    /// Builds one property row with a fixed 150-wide label column and a star-sized value column,
    /// both wrapping. SetResourceReference keeps the label and border brushes following theme
    /// changes.
    /// </summary>
    static FrameworkElement PropLine(string label, string value)
    {
        var g = new Grid { Margin = new Thickness(0, 0, 0, 0) };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var key = new TextBlock { Text = label, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 8, 6) };
        key.SetResourceReference(TextBlock.ForegroundProperty, "HubSubTextBrush");
        var val = new TextBlock { Text = value, FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 6) };
        Grid.SetColumn(val, 1);
        g.Children.Add(key);
        g.Children.Add(val);
        var row = new Border { Child = g, BorderThickness = new Thickness(0, 0, 0, 1) };
        row.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        return row;
    }

    /// <summary>
    /// The tooltip is also set as the automation name, so screen readers announce the longer tip
    /// rather than the short button text.
    /// </summary>
    static Button SoftBtn(string text, string tip)
    {
        var b = new Button
        {
            Content = text, Padding = new Thickness(9, 3, 9, 4),
            MinHeight = 0, VerticalAlignment = VerticalAlignment.Center, ToolTip = tip
        };
        b.SetResourceReference(FrameworkElement.StyleProperty, "HubBtnSoft");
        AutomationProperties.SetName(b, tip);
        return b;
    }

    /// <summary>
    /// Returns null when there is no Hub, or the task has no wingetId option, or that option is
    /// empty. Lookup exceptions are logged and also give null.
    /// </summary>
    InstallHubWindow.NewPcAppDetail AppDetail(NewPcTask t)
    {
        if (Hub == null || !t.Options.TryGetValue("wingetId", out var wid) || string.IsNullOrEmpty(wid)) return null;
        try { return Hub.NewPcDetail(wid); }
        catch (Exception ex) { Diag.Silent("NewPc.cart.detail", ex); return null; }
    }

    /// <summary>
    /// Lookup order: the card's cached icon, then the shared battery icon for battery tasks, then
    /// the software icon or default app icon for "app:" keys, then a TaskGlyphs entry, and finally
    /// the kind icon.
    /// </summary>
    ImageSource TaskIcon(NewPcTask t)
    {
        if (_items.TryGetValue(t.Id, out var cached) && cached.Icon != null) return cached.Icon;
        if (t.Id.StartsWith("battery:", StringComparison.Ordinal)) return KindIcon(BatteryCardId);
        if (t.IconKey.StartsWith("app:", StringComparison.OrdinalIgnoreCase)) return SoftwareIcon(t) ?? InstallHubWindow.DefaultAppIcon;
        return TaskGlyphs.TryGetValue(t.Id, out var g) ? GlyphIcon(t.Id, g.Glyph, g.Color) : KindIcon(t.IconKey);
    }

    /// <summary>
    /// Does nothing while busy, or for a null or unselected task. Battery tasks are unpicked
    /// through PickBattery, and toggle tasks that have a card are set to toggle state 2. Only plain
    /// cart items go through Remember, SelectionChanged and QueueRefresh. If the cart refuses the
    /// removal, the method returns before repainting. Callers that remove many items pass paint
    /// false and repaint once.
    /// </summary>
    void CartRemove(NewPcTask t, bool paint = true)
    {
        if (Busy || t == null || !t.Selected) return;
        if (t.Id.StartsWith("battery:", StringComparison.Ordinal)) PickBattery(t, false);
        else if (t.Toggle && _items.TryGetValue(t.Id, out var it)) SetToggle(it, 2);
        else if (!NewPcCart.Remove(t)) return;
        else
        {
            Remember(t);
            SelectionChanged?.Invoke(t);
            if (NewPcBrowserExt.IsChild(t)) PaintBrowserExtList();
            QueueRefresh();
        }
        if (paint) PaintCart(true);
    }

    /// <summary>
    /// The cart lines are read before any removal, so the loop works on a fixed snapshot. With n =
    /// 1 the English prompt uses the singular wording.
    /// </summary>
    void CartRemoveAll()
    {
        var lines = NewPcCart.Lines(Tasks);
        if (Busy || lines.Count == 0) return;
        int n = lines.Count;
        if (AppDialog.Show(Window.GetWindow(this), L($"Bỏ cả {n} mục đã chọn khỏi kế hoạch?",
                n == 1 ? "Remove the 1 selected item from the plan?" : $"Remove all {n} selected items from the plan?"),
                L("Bỏ tất cả", "Remove all"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // Each removal skips its own repaint, and the single PaintCart after the loop shows the
        // final state.
        foreach (var l in lines) CartRemove(l.Task, false);
        PaintCart(true);
    }

    /// <summary>
    /// Picks the Vietnamese or English text from the current language setting.
    /// </summary>
    static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;
    static UserPrefs Prefs => UserPrefs.Current;

    internal bool Busy { get; private set; }
    internal bool Resumed { get; set; }
    internal event Action<NewPcTask> SelectionChanged;
    internal event Action<string> OpenToolsRequested;
    internal event EventHandler Closing;
    internal event EventHandler Closed;
    internal bool Alive { get; private set; }

    internal static string Title => L("Thiết lập máy mới", "New PC Setup");

    internal IReadOnlyCollection<string> FallbackIconIds
        => Tasks.Where(t => t.IconKey.StartsWith("app:", StringComparison.OrdinalIgnoreCase) && SoftwareIcon(t) == null)
                .Select(t => t.Id).ToList();
    internal void SetPlanHidden(bool hidden) { }

    internal void HostClosing() => Closing?.Invoke(this, EventArgs.Empty);
    /// <summary>
    /// The Alive guard raises Closed only once while the panel is alive; later calls return at
    /// once.
    /// </summary>
    internal void HostClosed()
    {
        if (!Alive) return;
        Alive = false;
        Closed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The flag is set first so that PlanSession and the queued refresh see the new value. The
    /// flyout is closed on entering busy so it cannot be used during a run.
    /// </summary>
    internal void SetBusy(bool busy)
    {
        Busy = busy;
        PlanSession(busy);
        foreach (var b in _toolsButtons) b.IsEnabled = !busy;
        if (busy) _fly.IsOpen = false;
        QueueRefresh();
    }

    /// <summary>
    /// Builds a one-line machine summary from the OS name, elevation and network state. If the
    /// registry read fails, the OS part falls back to "Windows " plus the version string. If the
    /// admin check fails, the line reports not elevated.
    /// </summary>
    internal static string MachineLine()
    {
        string ver = Environment.OSVersion.Version.ToString(), osname = "";
        try
        {
            using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            string product = k?.GetValue("ProductName") as string ?? "Windows";
            // Builds from 22000 up can still report "Windows 10" in ProductName, so the name is
            // corrected from the build number.
            if (Environment.OSVersion.Version.Build >= 22000) product = product.Replace("Windows 10", "Windows 11");
            // For example, "Windows 10 Pro", 23H2, build 22631, UBR 2861 gives "Windows 11 Pro
            // 23H2 (build 22631.2861)". When DisplayVersion is missing, the double space it leaves
            // is collapsed.
            osname = $"{product} {k?.GetValue("DisplayVersion") as string ?? ""} (build {Environment.OSVersion.Version.Build}.{k?.GetValue("UBR") ?? 0})".Replace("  ", " ");
        }
        catch (Exception ex) { Diag.Silent("NewPc.osver", ex); osname = "Windows " + ver; }
        bool admin = false;
        try { admin = new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent()).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator); }
        catch (Exception ex) { Diag.Silent("NewPc.admin", ex); }
        bool netup = System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();
        string vi = $"Máy báo: {osname} · {(admin ? "Quyền quản trị" : "Chưa có quyền quản trị (Windows sẽ hỏi UAC)")} · {(netup ? "Có mạng" : "Không có mạng (dùng danh mục đã lưu)")}";
        string en = $"PC reports: {osname} · {(admin ? "Administrator" : "Not elevated (Windows will ask for UAC)")} · {(netup ? "Online" : "Offline (using the saved catalog)")}";
        return L(vi, en);
    }

    (string Vi, string En) IWizardFlow.Title => ("Thiết lập máy mới", "New PC setup");
    PickMode IWizardFlow.Mode => PickMode.Multi;
    IReadOnlyList<ChipItem> IWizardFlow.Chips => ChipDefs;

    Task<IReadOnlyList<PickCardItem>> IWizardFlow.LoadAsync(CancellationToken ct)
        => Task.FromResult<IReadOnlyList<PickCardItem>>(BuildItems());

    /// <summary>
    /// Filtering uses the panel's _chip and _filter fields, not the chipKey argument. A card must
    /// have a task passing the current filter, except that selected cards stay visible under filter
    /// 1. Found cards appear only for a non-empty search they rank for. Other cards match on an
    /// empty search, on card text, or on a found rank.
    /// </summary>
    bool IWizardFlow.Matches(PickCardItem it, string chipKey, string search)
    {
        if (ChipOf(it) != _chip) return false;
        var match = Filters[_filter].Pass;
        if ((!it.Selected || _filter != 1) && !TasksOf(it).Any(match)) return false;
        string q = (search ?? "").Trim();
        if (IsFoundCard(it)) return q.Length > 0 && FoundRank(it, q) >= 0;
        return q.Length == 0 || CardText(it, q) || FoundRank(it, q) >= 0;
    }

    /// <summary>
    /// Searches the normalized query against the card title and sub line, plus each task's
    /// Vietnamese and English texts and its id.
    /// </summary>
    bool CardText(PickCardItem it, string search)
    {
        string q = ToolsSearchCore.Normalize(search ?? "");
        return q.Length == 0 || ToolsSearchCore.ContainsNormalized(
            it.Title + " " + it.Sub + " " + string.Join(" ", TasksOf(it).Select(t => $"{t.Vi} {t.En} {t.SubVi} {t.SubEn} {t.Id}")), q);
    }

    /// <summary>
    /// The done count is the number of selected cards whose selected tasks are all finished.
    /// StartCount combines it with n, and the wording kind comes only from selected non-group
    /// tasks.
    /// </summary>
    string IWizardFlow.PrimaryText(int n)
    {
        if (n == 0) return L("Chọn mục cần thiết lập", "Pick what to set up");
        int done = _items.Values.Count(it => it.Selected && NewPcRunLogic.AllDone(TasksOf(it).Where(t => t.Selected)));
        var (vi, en) = NewPcWording.StartText(NewPcRunLogic.StartCount(n, done), NewPcWording.KindOf(Tasks.Where(t => t.Selected && !t.IsGroup)));
        return L(vi, en);
    }

    void IWizardFlow.BuildReview(ReviewPage page, IReadOnlyList<PickCardItem> picked) => BuildReviewPage(page);

    Task IWizardFlow.RunAsync(IReadOnlyList<PickCardItem> picked, IProgress<WizardItemState> progress, CancellationToken ct)
        => RunWizardAsync(picked, progress, ct);

    /// <summary>
    /// The battery card belongs to the Windows chip. A card without a NewPcTask tag defaults to the
    /// Tweaks chip.
    /// </summary>
    static string ChipOf(PickCardItem it) => it.Id == BatteryCardId ? ChipWin
        : ChipOf((it.Tag as NewPcTask)?.Tab ?? NewPcTab.Tweaks);
    static string ChipOf(NewPcTab tab) => tab switch
    {
        NewPcTab.Software => ChipSw, NewPcTab.BrowserExt => ChipBext, NewPcTab.Components => ChipComp,
        NewPcTab.Windows => ChipWin, NewPcTab.Office => ChipOffice, _ => ChipTweak
    };

    /// <summary>
    /// The battery card maps to all battery modes and a group card to its child tasks. A
    /// single-task card maps to its task, and anything else gives an empty sequence.
    /// </summary>
    IEnumerable<NewPcTask> TasksOf(PickCardItem it)
    {
        if (it.Id == BatteryCardId) return _batModes;
        if (it.Tag is NewPcTask t && t.IsGroup) return Tasks.Where(k => k.ParentId == t.Id);
        return it.Tag is NewPcTask tt ? new[] { tt } : Array.Empty<NewPcTask>();
    }

    /// <summary>
    /// Child tasks map to their parent's card and every "battery:" task maps to the one shared
    /// battery card.
    /// </summary>
    string CardIdOf(NewPcTask t)
    {
        if (t.Id.StartsWith("battery:", StringComparison.Ordinal)) return BatteryCardId;
        return t.ParentId.Length > 0 ? t.ParentId : t.Id;
    }

    /// <summary>
    /// Get-or-create, so the same card object is reused across rebuilds and keeps its identity.
    /// </summary>
    PickCardItem Item(string id) => _items.TryGetValue(id, out var it) ? it : _items[id] = new PickCardItem { Id = id };

    /// <summary>
    /// Only top-level tasks become cards. The first battery task adds the shared battery card, but
    /// only if battery modes exist; later battery tasks are skipped.
    /// </summary>
    List<PickCardItem> BuildItems()
    {
        var list = new List<PickCardItem>();
        bool bat = false;
        foreach (var t in Tasks.Where(t => t.ParentId.Length == 0))
        {
            if (t.Id.StartsWith("battery:", StringComparison.Ordinal))
            {
                if (!bat && _batModes.Count > 0) { bat = true; list.Add(FillBattery()); }
                continue;
            }
            list.Add(Fill(Item(t.Id), t));
        }
        list.AddRange(FoundItems().ToList());
        foreach (var it in list) FoundBadge(it);
        return OrderByGroup(list);
    }

    /// <summary>
    /// For groups, the group state is recomputed from the children and written back when it
    /// differs. The card counts as selected unless GroupCheck is false, so a partly checked group
    /// is selected. With 2 of 5 plannable packages chosen, the sub line ends in "· 2/5 packages". A
    /// selected card stays enabled even with nothing plannable, so it can still be unchecked. For
    /// single tasks, the sub parts are joined with " · " only when both are non-empty.
    /// </summary>
    PickCardItem Fill(PickCardItem it, NewPcTask t)
    {
        it.Tag = t;
        it.Title = L(t.Vi, t.En);
        if (t.IsGroup)
        {
            var kids = Tasks.Where(c => c.ParentId == t.Id).ToList();
            if (NewPcPlan.GroupState(kids) is { } gs && gs != t.State) t.Set(gs, "", "");
            int sel = kids.Count(c => c.Selected && c.Plannable), can = kids.Count(c => c.Plannable);
            it.Selected = NewPcPlan.GroupCheck(kids) != false;
            it.Enabled = !Busy && (can > 0 || it.Selected);
            it.Sub = can > 0 ? L($"{StatusLine(t)} · {sel}/{can} gói", $"{StatusLine(t)} · {sel}/{can} packages") : StatusLine(t);
        }
        else
        {
            it.Selected = t.Selected;
            it.Enabled = !Busy && (t.Plannable || t.Selected || (t.Toggle && ToggleUsable(t)));
            string wuPart = t.Id == "wu:block" && !t.WantOn
                ? (NewPcSystemLogic.AllowStore(t) ? L("Giữ Microsoft Store", "Keep Microsoft Store") : L("Chặn cả Microsoft Store", "Block Microsoft Store too")) : "";
            string stPart = t.Toggle ? ToggleSubLine(t) : StatusLine(t);
            it.Sub = wuPart.Length > 0 && stPart.Length > 0 ? wuPart + " · " + stPart : wuPart + stPart;
            it.Badge = t.Toggle ? ToggleBadge(t).Text : "";
            it.BadgeTone = t.Toggle ? ToggleBadge(t).Tone : "";
        }
        it.Pick = NewPcDefaults.Recommended(t);
        it.Icon = t.IconKey.StartsWith("app:", StringComparison.OrdinalIgnoreCase) ? SoftwareIcon(t) ?? InstallHubWindow.DefaultAppIcon
            : TaskGlyphs.TryGetValue(t.Id, out var g) ? GlyphIcon(t.Id, g.Glyph, g.Color) : KindIcon(t.IconKey);
        return it;
    }

    /// <summary>
    /// The card is tagged with the current battery mode, and it counts as selected when any mode is
    /// selected.
    /// </summary>
    PickCardItem FillBattery()
    {
        var it = Item(BatteryCardId);
        var cur = BatteryCurrent();
        it.Tag = cur;
        it.Title = L("Chế độ pin", "Battery mode");
        it.Icon = KindIcon(BatteryCardId);
        it.Selected = _batModes.Any(m => m.Selected);
        it.Enabled = !Busy && (it.Selected || NewPcSystemLogic.BatteryCardUsable(_batModes));
        string stLine = StatusLine(cur);
        it.Sub = stLine.Length > 0 ? L(cur.Vi, cur.En) + " · " + stLine : L(cur.Vi, cur.En);
        it.Pick = NewPcDefaults.Recommended(_batModes.FirstOrDefault());
        return it;
    }

    /// <summary>
    /// Unknown kinds get the last, default glyph. Kind names share the _kindIcons cache with task
    /// ids passed to GlyphIcon.
    /// </summary>
    static ImageSource KindIcon(string kind)
    {
        if (_kindIcons.TryGetValue(kind, out var img)) return img;
        var (glyph, color) = kind switch
        {
            "netfx"        => ("\uE943", Color.FromRgb(0x51, 0x2B, 0xD4)),
            "vcredist"     => ("\uE74C", Color.FromRgb(0x00, 0x78, 0xD4)),
            "bitlocker"    => ("\uE72E", Color.FromRgb(0x10, 0x6E, 0xBE)),
            "wu"           => ("\uE895", Color.FromRgb(0x00, 0x7A, 0x6E)),
            "battery"      => ("\uE83F", Color.FromRgb(0x10, 0x7C, 0x10)),
            "tweak"        => ("\uE713", Color.FromRgb(0x5C, 0x5C, 0x70)),
            "power"        => ("\uE7E8", Color.FromRgb(0x00, 0x63, 0xB1)),
            "office"       => ("\uE8A5", Color.FromRgb(0xD8, 0x3B, 0x01)),
            "driver"       => ("\uE964", Color.FromRgb(0x48, 0x4E, 0x8A)),
            "browserext"   => ("\uE774", Color.FromRgb(0xEA, 0x58, 0x0C)),
            _              => ("\uE7F8", Color.FromRgb(0x5C, 0x5C, 0x70))
        };
        return GlyphIcon(kind, glyph, color);
    }

    /// <summary>
    /// Draws a 52×52 square with corner radius 12 and centers a size-26 glyph using the measured
    /// text size. The image is frozen before caching so it can be shared. The first color drawn for
    /// a key is the one kept.
    /// </summary>
    static ImageSource GlyphIcon(string key, string glyph, Color color)
    {
        if (_kindIcons.TryGetValue(key, out var img)) return img;
        var ft = new FormattedText(glyph, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface("Segoe MDL2 Assets"), 26, Brushes.White, 1.0);
        var g = new DrawingGroup();
        g.Children.Add(new GeometryDrawing(new SolidColorBrush(color), null,
            new RectangleGeometry(new Rect(0, 0, 52, 52), 12, 12)));
        g.Children.Add(new GeometryDrawing(Brushes.White, null,
            ft.BuildGeometry(new Point((52 - ft.Width) / 2, (52 - ft.Height) / 2))));
        var di = new DrawingImage(g);
        di.Freeze();
        _kindIcons[key] = di;
        return di;
    }

    /// <summary>
    /// Uses the status name first, then the reason with its first letter upper-cased ("needs
    /// restart" becomes "Needs restart"), then the task's sub text.
    /// </summary>
    static string StatusLine(NewPcTask t)
    {
        string st = StatusName(t);
        string reason = L(t.ReasonVi, t.ReasonEn);
        if (st.Length > 0) return st;
        if (reason.Length > 0) return char.ToUpper(reason[0]) + reason[1..];
        return L(t.SubVi, t.SubEn);
    }
}
