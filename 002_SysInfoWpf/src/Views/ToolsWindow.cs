using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SysInfoWpf.Controls;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Licensing;

namespace SysInfoWpf.Views;

/// <summary>
/// The tools window ("Tiện ích"): one page a tag that ToolsSearchCore names, picked in the list on
/// the left. One window at a time (<see cref="ShowSingle"/>); each page passes the licence gate of
/// its tools page (ShopFeatureCatalog.ToolsPageFeatureId) before it is built. Also holds the small
/// dialogs and helpers that the other tool views share.
/// </summary>
public sealed partial class ToolsWindow : Window
{
    private static ToolsWindow? _open;

    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    // ───────────────────────────── shared dialogs and helpers ─────────────────────────────

    public static void ShowFluentAlert(Window? owner, string title, string heading, string message, bool warn)
        => ToolsFluentDialog.ShowAlert(owner, title, heading, message, warn);

    /// <summary>True when the user presses the confirm button. A Yes/No question gets "No" as its
    /// cancel text unless one is given.</summary>
    public static bool ShowFluentConfirm(Window? owner, string title, string heading, string message,
        string confirmText, bool isDanger, MessageBoxButton buttons, string? cancelText)
        => ToolsFluentDialog.ShowConfirm(owner, title, heading, message, confirmText, isDanger,
            cancelText ?? (buttons == MessageBoxButton.YesNo ? L("Không", "No") : null));

    /// <summary>Runs <paramref name="work"/> on its own STA thread (the shell's delete and copy
    /// dialogs need one) and completes when it ends, with its exception if it threw.</summary>
    public static Task RunStaAsync(Action work)
    {
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var t = new Thread(() =>
        {
            try { work(); tcs.SetResult(true); }
            catch (Exception ex) { tcs.SetException(ex); }
        }) { IsBackground = true, Name = "ToolsSta" };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        return tcs.Task;
    }

    /// <summary>
    /// Before sending <paramref name="path"/> to the Recycle Bin: when its volume has no Recycle
    /// Bin (network share, removable drive...), asks whether to delete it permanently instead.
    /// True to go on; <paramref name="permanent"/> is then true when the user agreed to a
    /// permanent delete.
    /// </summary>
    public static bool ConfirmIfNoRecycleBin(Window? owner, string path, out bool permanent)
    {
        permanent = false;
        bool has;
        try { has = DuplicateFinderService.HasRecycleBin(path); }
        catch (Exception ex) { Diag.Silent("ToolsWindow.RecycleBin", ex); has = false; }
        if (has) return true;
        bool ok = ToolsFluentDialog.ShowConfirm(owner,
            L("Ổ này không có Thùng rác", "This drive has no Recycle Bin"),
            L("Mục sẽ bị XÓA VĨNH VIỄN", "The item will be DELETED PERMANENTLY"),
            L("Ổ chứa mục này (ổ mạng, USB, thẻ nhớ...) không có Thùng rác Windows, nên không thể khôi phục lại sau khi xóa.\n\n",
              "The drive holding this item (network share, USB stick, memory card...) has no Windows Recycle Bin, so it cannot be restored after deletion.\n\n")
            + path,
            L("Xóa vĩnh viễn", "Delete permanently"), isDanger: true);
        permanent = ok;
        return ok;
    }

    /// <summary>Tools offered in the spotlight before anything is typed, for the group labelled
    /// <paramref name="groupLabel"/> (ToolsSearchCore.GroupLabel); picking one calls
    /// <paramref name="open"/> with its entry.</summary>
    public static List<SpotlightItem> SpotlightSuggestions(string groupLabel, Action<ToolsSearchCore.SearchEntry?> open)
    {
        bool en = LanguageManager.IsEnglish;
        var recent = ToolsWindowRoute.Recent();
        return ToolsWindowRoute.Suggestions(groupLabel, recent).Select(e =>
        {
            var entry = e;
            return new SpotlightItem
            {
                Title = e.Title,
                Subtitle = en ? PageTitle(e.PageTag) : ToolsSearchCore.PageLabel(e.PageTag),
                IconKey = "tools",
                Group = en ? "Tools" : "Công cụ",
                Badge = en ? (recent.Contains(e) ? "Recent" : "Tool") : (recent.Contains(e) ? "Gần đây" : "Công cụ"),
                Open = () => open?.Invoke(entry),
            };
        }).ToList();
    }

    // ───────────────────────────── opening ─────────────────────────────

    /// <summary>Shows the tools window on the page that <paramref name="tag"/> names (null: the
    /// page shown last, AppSettings.ToolsLastPage), reusing the open window if there is one.</summary>
    public static void ShowSingle(Window? owner, string? tag) => Open(owner, ToolsWindowRoute.PageOf(tag, AppSettings.ToolsLastPage), null);

    /// <summary>Shows the page of a search entry and scrolls to its tool.</summary>
    public static void ShowForEntry(Window? owner, ToolsSearchCore.SearchEntry entry)
    {
        if (entry == null) { ShowSingle(owner, null); return; }
        ToolsWindowRoute.Remember(entry);
        var (page, scroll) = ToolsWindowRoute.TargetOf(entry);
        Open(owner, page, scroll);
    }

    private static void Open(Window? owner, string page, string? scroll)
    {
        try
        {
            if (_open == null)
            {
                _open = new ToolsWindow();
                if (owner != null && owner.IsLoaded && owner.IsVisible)
                {
                    _open.Owner = owner;
                    _open.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    if (owner.Icon != null) _open.Icon = owner.Icon;
                }
                else _open.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                _open.Closed += (_, _) => _open = null;
                _open.Navigate(page, scroll);
                _open.Show();
                return;
            }
            if (_open.WindowState == WindowState.Minimized) _open.WindowState = WindowState.Normal;
            _open.Navigate(page, scroll);
            _open.Activate();
        }
        catch (Exception ex) { Diag.Log("ToolsWindow", "Warn", "open " + page + ": " + Diag.Reason(ex), ex); }
    }

    // ───────────────────────────── the window ─────────────────────────────

    private readonly ListBox _nav = new();
    private readonly Border _host = new();
    private readonly Dictionary<string, FrameworkElement> _pages = new(StringComparer.Ordinal);
    private string? _page;
    private bool _shopHooked;

    private ToolsWindow()
    {
        Title = L("Tiện ích — EVVOVO", "Tools — EVVOVO");
        var wa = SystemParameters.WorkArea;
        Width = Math.Min(1180, Math.Max(900, wa.Width * 0.8));
        Height = Math.Min(820, Math.Max(600, wa.Height * 0.85));
        MinWidth = 820; MinHeight = 540;
        FontFamily = Application.Current?.TryFindResource("UiFont") as FontFamily ?? new FontFamily("Segoe UI, Tahoma, Arial");
        FontSize = 13;
        UseLayoutRounding = true;
        SetResourceReference(BackgroundProperty, "HubCanvasBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");
        // The Hub* brushes and the HubBtnMain / HubBtnSoft styles the pages ask for.
        Resources.MergedDictionaries.Add(InstallHubWindow.LookResources());
        SourceInitialized += (_, _) => ApplyChrome();
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { e.Handled = true; Close(); } };

        var root = new Grid();
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        _nav.BorderThickness = new Thickness(0);
        _nav.Padding = new Thickness(8, 12, 8, 12);
        _nav.SetResourceReference(BackgroundProperty, "HubCardBrush");
        _nav.SetResourceReference(ForegroundProperty, "TextBrush");
        foreach (var p in ToolsWindowRoute.Pages)
            _nav.Items.Add(new ListBoxItem { Content = PageTitle(p), Tag = p, Padding = new Thickness(10, 7, 10, 7) });
        _nav.SelectionChanged += (_, _) =>
        {
            if (_nav.SelectedItem is ListBoxItem { Tag: string tag } && tag != _page) Navigate(tag, null);
        };
        root.Children.Add(_nav);

        _host.Padding = new Thickness(20, 16, 20, 16);
        Grid.SetColumn(_host, 1);
        root.Children.Add(_host);
        Content = root;
    }

    /// <summary>The page's title: ToolsSearchCore's label, or its English name.</summary>
    private static string PageTitle(string tag) => LanguageManager.IsEnglish ? tag switch
    {
        "Device" => "Device test",
        "Disk" => "Disk usage",
        "Clean" => "Junk & Zalo cleanup",
        "Update" => "Windows Update",
        "Version" => "Version lock",
        "DriverBlock" => "Block driver updates",
        "Startup" => "Startup apps",
        "Bloatware" => "Remove bloatware",
        "Firewall" => "Block apps (Firewall)",
        "Saver" => "Battery saver",
        "Lunar" => "Lunar calendar",
        "Tray" => "System tray",
        "Tweaks" => "Windows tweaks",
        "Repair" => "Network & Windows repair",
        "Printer" => "Printer repair",
        _ => tag,
    } : ToolsSearchCore.PageLabel(tag);

    /// <summary>Shows a page (built on first visit, after the licence gate) and scrolls to the
    /// element named <paramref name="scroll"/> on it.</summary>
    private void Navigate(string page, string? scroll)
    {
        _page = page;
        AppSettings.ToolsLastPage = page;
        foreach (ListBoxItem it in _nav.Items)
            if ((string)it.Tag == page && !it.IsSelected) it.IsSelected = true;
        try
        {
            if (Gate(page)) return;
            if (!_pages.TryGetValue(page, out var el))
            {
                el = BuildPage(page);
                _pages[page] = el;
            }
            _host.Child = el;
            if (!string.IsNullOrEmpty(scroll))
                Dispatcher.BeginInvoke(() =>
                {
                    if (LogicalTreeHelper.FindLogicalNode(el, scroll) is FrameworkElement target)
                    {
                        target.BringIntoView();
                        if (target is Control c) c.Focus();
                    }
                }, System.Windows.Threading.DispatcherPriority.Loaded);
        }
        catch (Exception ex)
        {
            Diag.Log("ToolsWindow", "Warn", "page " + page + ": " + Diag.Reason(ex), ex);
            _host.Child = Note(L("Không mở được trang này: ", "Could not open this page: ") + Diag.UserReason(ex));
        }
    }

    /// <summary>The licence gate of a tools page. When the page is not allowed, shows the lock
    /// banner in its place and returns true. A licence change re-checks the page shown.</summary>
    private bool Gate(string page)
    {
        var svc = ShopLicenseService.Instance;
        string id = ShopFeatureCatalog.ToolsPageFeatureId(page);
        if (!_shopHooked)
        {
            // A licence change (activated, revoked) re-checks the page shown; the handler goes
            // with the window.
            _shopHooked = true;
            Action changed = () => Dispatcher.BeginInvoke(() =>
            {
                try { if (_page != null && IsLoaded) Navigate(_page, null); }
                catch (Exception ex) { Diag.Silent("ToolsWindow.ShopChanged", ex); }
            });
            svc.Changed += changed;
            Closed += (_, _) => svc.Changed -= changed;
        }
        bool ok;
        string why;
        try { ok = svc.IsAllowed(id, out why); }
        catch (Exception ex) { Diag.Silent("ToolsWindow.Gate", ex); ok = false; why = Diag.UserReason(ex); }
        if (ok) return false;
        var st = svc.StateOf(id);
        var banner = ShopLicenseUi.BuildLockBanner(st, why ?? "", () => ShopLicenseUi.RecheckWithFeedback(this, id));
        var p = new StackPanel();
        p.Children.Add(Header(page));
        p.Children.Add(banner);
        _host.Child = p;
        return true;
    }

    private FrameworkElement BuildPage(string page)
    {
        var p = new StackPanel();
        p.Children.Add(Header(page));
        int before = p.Children.Count;
        switch (page)
        {
            case "Device": BuildDevicePage(p); break;
            case "Disk":
                FrameworkElement? whole = null;
                BuildDiskPage(p, ref whole);
                if (whole != null) return whole;
                break;
            case "Clean": BuildCleanPage(p); break;
            case "Update": BuildUpdatePage(p); break;
            case "Version": BuildVersionPage(p); break;
            case "DriverBlock": BuildDriverBlockPage(p); break;
            case "Startup": BuildStartupPage(p); break;
            case "Bloatware": BuildBloatwarePage(p); break;
            case "Firewall": BuildFirewallPage(p); break;
            case "Saver": BuildSaverPage(p); break;
            case "Lunar": BuildLunarPage(p); AddLunarCalendar(p); break;
            case "Tray":
            case "Tweaks":
                FrameworkElement? panel = null;
                if (page == "Tray") BuildTrayPanel(ref panel); else BuildTweaksPanel(ref panel);
                if (panel != null) return Hosted(p, panel);
                break;
            case "Repair": BuildRepairPage(p); break;
            case "Printer": BuildPrinterPage(p); break;
            case "BitLocker": BuildBitLockerPage(p); break;
            case "Defender": BuildDefenderPage(p); break;
        }
        if (p.Children.Count == before)
            p.Children.Add(Note(L("Trang này chưa có trong bản dựng này.", "This page is not part of this build.")));
        return new ScrollViewer { Content = p, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    // Each page lives in a part file of its own group (ToolsWindow.Pages.*.cs), so a page whose
    // service is not in the build yet leaves only that page empty.
    partial void BuildDevicePage(StackPanel p);
    partial void BuildDiskPage(StackPanel p, ref FrameworkElement? whole);
    partial void BuildCleanPage(StackPanel p);
    partial void BuildDriverBlockPage(StackPanel p);
    partial void BuildStartupPage(StackPanel p);
    partial void BuildBloatwarePage(StackPanel p);
    partial void BuildFirewallPage(StackPanel p);
    partial void BuildSaverPage(StackPanel p);
    partial void BuildRepairPage(StackPanel p);
    partial void BuildBitLockerPage(StackPanel p);
    partial void BuildTrayPanel(ref FrameworkElement? panel);
    partial void BuildTweaksPanel(ref FrameworkElement? panel);
    /// <summary>The Windows 11 title bar and backdrop (Win11Chrome), once the handle exists.</summary>
    partial void ApplyChrome();
    partial void BuildUpdatePage(StackPanel p);
    partial void BuildVersionPage(StackPanel p);
    partial void BuildLunarPage(StackPanel p);
    partial void BuildPrinterPage(StackPanel p);
    partial void BuildDefenderPage(StackPanel p);
    partial void AddFullCheckButton(WrapPanel row);
    partial void AddDiskSuiteTab(TabControl tabs);
    partial void AddNetDiagButtons(WrapPanel row, TextBox log);
    partial void AddRestorePointButton(WrapPanel row, TextBox log);
    partial void AddAppRestore(StackPanel p, TextBox log);
    partial void AddNetMonitorButton(WrapPanel row);
    partial void AddLunarCalendar(StackPanel p);
    partial void AddKeyboardButton(WrapPanel row);
    partial void AddBatterySaverButton(WrapPanel row);
    partial void AddSaverModes(StackPanel p, TextBox log);
    partial void AddDriverPickerButtons(WrapPanel row);
    partial void AddSymptomButton(WrapPanel row);
    partial void AddBloatUninstallButton(WrapPanel row);
    partial void AddRamLabButton(WrapPanel row);

    /// <summary>A page made of a header over a panel that fills the rest.</summary>
    private static FrameworkElement Hosted(StackPanel header, FrameworkElement panel)
    {
        var g = new Grid();
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        g.Children.Add(header);
        Grid.SetRow(panel, 1);
        g.Children.Add(panel);
        return g;
    }

    // ───────────────────────────── page building blocks ─────────────────────────────

    private static FrameworkElement Header(string page)
    {
        var t = new TextBlock { Text = PageTitle(page), FontSize = 22, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12) };
        t.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        return t;
    }

    private static TextBlock Note(string text)
    {
        var t = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };
        t.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
        return t;
    }

    /// <summary>A titled card holding a row of buttons; returns the row.</summary>
    private static WrapPanel Section(StackPanel page, string title, string? note = null, string? name = null)
    {
        var card = new Border { CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Padding = new Thickness(14, 12, 14, 8), Margin = new Thickness(0, 0, 0, 12) };
        card.SetResourceReference(Border.BackgroundProperty, "HubCardBrush");
        card.SetResourceReference(Border.BorderBrushProperty, "HubInfoBorderBrush");
        if (!string.IsNullOrEmpty(name)) card.Name = name;
        var sp = new StackPanel();
        var h = new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) };
        h.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        sp.Children.Add(h);
        if (!string.IsNullOrEmpty(note)) sp.Children.Add(Note(note));
        var row = new WrapPanel();
        sp.Children.Add(row);
        card.Child = sp;
        page.Children.Add(card);
        return row;
    }

    /// <summary>The page's result box: every action writes what it did there. Added to
    /// <paramref name="page"/> when one is given (else the caller places it).</summary>
    private static TextBox Log(StackPanel? page, string? name = null)
    {
        var tb = new TextBox
        {
            IsReadOnly = true, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, MinHeight = 140, MaxHeight = 360,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, FontFamily = new FontFamily("Consolas, Segoe UI"),
            Margin = new Thickness(0, 4, 0, 0), Padding = new Thickness(8),
        };
        if (!string.IsNullOrEmpty(name)) tb.Name = name;
        tb.SetResourceReference(BackgroundProperty, "HubCardBrush");
        tb.SetResourceReference(ForegroundProperty, "TextBrush");
        page?.Children.Add(tb);
        return tb;
    }

    private static void Write(TextBox log, string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        log.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + text.TrimEnd() + Environment.NewLine);
        log.ScrollToEnd();
    }

    /// <summary>
    /// A button that runs <paramref name="work"/> and writes its result to <paramref name="log"/>.
    /// The button stays disabled while it runs; a failure is logged and written as the reason.
    /// </summary>
    private static Button Act(WrapPanel row, TextBox log, string? name, string text, Func<Task<string?>> work, bool main = false)
    {
        var b = new Button { Content = text, Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 0, 8, 8), Cursor = Cursors.Hand };
        if (!string.IsNullOrEmpty(name)) b.Name = name;
        b.SetResourceReference(StyleProperty, main ? "HubBtnMain" : "HubBtnSoft");
        b.Click += async (_, _) =>
        {
            b.IsEnabled = false;
            try { Write(log, await work()); }
            catch (Exception ex)
            {
                Diag.Log("ToolsWindow", "Warn", text + ": " + Diag.Reason(ex), ex);
                Write(log, L("Lỗi: ", "Error: ") + Diag.UserReason(ex));
            }
            finally { b.IsEnabled = true; }
        };
        row.Children.Add(b);
        return b;
    }

    /// <summary>A button that opens something (a window, a system tool) with no result text.</summary>
    private static Button Opener(WrapPanel row, string? name, string text, Action open)
    {
        var b = new Button { Content = text, Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 0, 8, 8), Cursor = Cursors.Hand };
        if (!string.IsNullOrEmpty(name)) b.Name = name;
        b.SetResourceReference(StyleProperty, "HubBtnSoft");
        b.Click += (_, _) =>
        {
            try { open(); }
            catch (Exception ex) { Diag.Log("ToolsWindow", "Warn", text + ": " + Diag.Reason(ex), ex); }
        };
        row.Children.Add(b);
        return b;
    }

    /// <summary>Asks before a change to the system.</summary>
    private bool Ask(string title, string message, bool danger = false)
        => ToolsFluentDialog.ShowConfirm(this, title, null, message, L("Tiếp tục", "Continue"), danger);

    private static string OkText(Tuple<bool, string> r) => (r.Item1 ? "✔ " : "✖ ") + r.Item2;

    /// <summary>Opens a shell URI (ms-settings:, windowsdefender: ...), which ShellLaunch refuses:
    /// it opens only http(s) links, files and programs.</summary>
    private static void OpenUri(string uri) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri) { UseShellExecute = true })?.Dispose();
}
