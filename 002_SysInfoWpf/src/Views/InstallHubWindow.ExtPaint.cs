using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SysInfoWpf.Services;
using SysInfoWpf.Services.BrowserExt;

namespace SysInfoWpf.Views;

// Browser-extension page pieces that no other part defines: the install footer and the detail title.
internal sealed partial class InstallHubWindow : Window
{
    /// <summary>The extension page's footer: the install button with the count of picked catalog
    /// extensions, the selection / busy line and the bulk buttons, all off while a job runs.</summary>
    private void PaintExtFooter()
    {
        if (_extInstall == null) return;
        int cat = _extPicked.Count, web = _extWebPicked.Count, inst = _extInstPicked.Count;
        int picked = cat + web + inst;
        _extInstall.Content = cat > 0 ? L($"Cài {cat} tiện ích", $"Install {cat} extension(s)") : L("Cài tiện ích", "Install extensions");
        _extInstall.IsEnabled = !_extBusy && _extSnap != null && cat > 0;
        if (_extRescan != null) _extRescan.IsEnabled = !_extBusy;
        if (_extSel != null)
            _extSel.Text = _extBusy ? _extBusyText ?? ""
                : _extSnap == null ? L("Đang kiểm tra Chrome / Edge…", "Checking Chrome / Edge…")
                : picked == 0 ? L("Tick tiện ích để cài hoặc gỡ hàng loạt.", "Tick extensions to install or remove them together.")
                : L($"Đã chọn {picked} tiện ích", $"{picked} extension(s) selected");
        foreach (var b in _extBulkBtns.Values) b.IsEnabled = !_extBusy && _extSnap != null && picked > 0;
        foreach (var m in _extBulkMore) m.IsEnabled = !_extBusy && _extSnap != null && picked > 0;
        if (_extSelAll != null) _extSelAll.IsEnabled = !_extBusy;
        if (_extSelNone != null) _extSelNone.IsEnabled = !_extBusy && picked > 0;
    }

    /// <summary>Title block of the extension detail: name, then publisher and store stats when known.</summary>
    private static FrameworkElement ExtDetailTitle(string name, string publisher, string stats)
    {
        var sp = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        sp.Children.Add(new TextBlock { Text = name, FontSize = 18, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap });
        var sub = string.Join(" · ", new[] { publisher, stats }.Where(s => !string.IsNullOrWhiteSpace(s)));
        if (sub.Length > 0) sp.Children.Add(Muted(new TextBlock { Text = sub, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) }));
        return sp;
    }
    /// <summary>Fills the extension detail panel from its source (re-read on every paint, so states
    /// follow a rescan): header, warnings, description, permissions, per-browser status, address
    /// rows, actions, the store link and the action note; shows the layer.</summary>
    private void PaintExtDetail()
    {
        if (_extDetailLayer == null || _extDetailBody == null) return;
        ExtDetailSpec? d = null;
        try { d = _extDetailSrc?.Invoke(); }
        catch (Exception ex) { Diag.Log("InstallHub", "Warn", "browserext detail", ex); }
        if (d == null) { CloseExtDetail(); return; }
        var body = _extDetailBody;
        body.Children.Clear();
        var close = new Button { Content = "\u2715", Padding = new Thickness(10, 2, 10, 4), HorizontalAlignment = HorizontalAlignment.Right, ToolTip = L("Đóng", "Close") };
        close.SetResourceReference(StyleProperty, "HubBtnSoft");
        close.Click += (_, _) => CloseExtDetail();
        body.Children.Add(close);
        if (d.Header != null)
        {
            if (d.Header.Parent is Panel oldParent) oldParent.Children.Remove(d.Header);
            d.Header.Margin = new Thickness(0, 4, 0, 10);
            body.Children.Add(d.Header);
        }
        TextBlock Line(string text, string brush, double top = 6)
        {
            var t = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 13, Margin = new Thickness(0, top, 0, 0) };
            t.SetResourceReference(TextBlock.ForegroundProperty, brush);
            return t;
        }
        if (d.Unreviewed)
            body.Children.Add(Line(L("Tiện ích này chưa được EVVOVO duyệt — chỉ cài khi bạn tin nhà phát hành.",
                                     "EVVOVO has not reviewed this extension — install it only if you trust the publisher."), "WarnBrush"));
        if (d.Desc.Length > 0) body.Children.Add(Line(d.Desc, "TextBrush"));
        if (d.Note.Length > 0) body.Children.Add(Line(d.Note, "TextMutedBrush"));
        if (d.Permissions.Count > 0)
        {
            body.Children.Add(new TextBlock { Text = L("Quyền truy cập", "Permissions"), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 0) });
            foreach (var (text, risky) in d.Permissions) body.Children.Add(Line("• " + text, risky ? "WarnBrush" : "TextMutedBrush", 2));
        }
        if (d.Status.Count > 0)
        {
            body.Children.Add(new TextBlock { Text = L("Trên máy này", "On this PC"), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 0) });
            foreach (var s in d.Status) body.Children.Add(Line(s, "TextMutedBrush", 2));
        }
        foreach (var a in d.Addresses)
        {
            if (a.Parent is Panel p) p.Children.Remove(a);
            body.Children.Add(a);
        }
        if (d.Actions.Count > 0)
        {
            var acts = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
            bool first = true;
            foreach (var (label, tip, click, enabled) in d.Actions)
            {
                var b = new Button { Content = label, ToolTip = tip, Padding = new Thickness(14, 5, 14, 6), Margin = new Thickness(0, 0, 8, 6), IsEnabled = enabled && !_extBusy };
                b.SetResourceReference(StyleProperty, first ? "HubBtnMain" : "HubBtnSoft");
                System.Windows.Automation.AutomationProperties.SetName(b, label);
                var go = click;
                b.Click += (_, _) => go();
                acts.Children.Add(b);
                first = false;
            }
            body.Children.Add(acts);
        }
        if (d.StoreUrl.Length > 0)
        {
            var link = new TextBlock { Margin = new Thickness(0, 10, 0, 0) };
            var h = new System.Windows.Documents.Hyperlink(new System.Windows.Documents.Run(L("Mở trang trên cửa hàng", "Open the store page")));
            var url = d.StoreUrl;
            h.Click += (_, _) => { if (!ShellLaunch.Open(url)) ExtDetailSay(L("Không mở được trang cửa hàng.", "Could not open the store page."), true); };
            link.Inlines.Add(h);
            body.Children.Add(link);
        }
        _extDetailNote = Line(_extDetailNoteText, _extDetailNoteWarn ? "WarnBrush" : "TextMutedBrush", 10);
        _extDetailNote.Visibility = _extDetailNoteText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        body.Children.Add(_extDetailNote);
        _extDetailLayer.Visibility = Visibility.Visible;
    }
    /// <summary>HTTP client for extension icons and hero images of web results: short timeout,
    /// compressed responses.</summary>
    private static System.Net.Http.HttpClient MakeExtWebHttp() => new(new System.Net.Http.HttpClientHandler
    {
        AutomaticDecompression = System.Net.DecompressionMethods.All,
    }) { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>HTTP client for the Chrome Web Store category pages browsed on the extension page.</summary>
    private static System.Net.Http.HttpClient MakeExtStoreHttp() => new(new System.Net.Http.HttpClientHandler
    {
        AutomaticDecompression = System.Net.DecompressionMethods.All,
    }) { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>Heading of a Chrome Web Store block (browse or search); with more than one result it
    /// carries the sort box (featured / most users / top rated), which repaints the list.</summary>
    private FrameworkElement ExtStoreHeader(string title, bool sortable)
    {
        var row = new DockPanel { Margin = new Thickness(2, 10, 0, 4) };
        if (sortable)
        {
            var box = new ComboBox { MinWidth = 140, VerticalAlignment = VerticalAlignment.Center };
            System.Windows.Automation.AutomationProperties.SetName(box, L("Sắp xếp", "Sort"));
            foreach (var (sort, vi, en) in new[] { (ExtSort.Featured, "Nổi bật", "Featured"), (ExtSort.Users, "Nhiều người dùng", "Most users"), (ExtSort.Rating, "Đánh giá cao", "Top rated") })
                box.Items.Add(new ComboBoxItem { Content = L(vi, en), Tag = sort, IsSelected = sort == _extSort });
            // The list (and this header) is rebuilt after the event, not inside it.
            box.SelectionChanged += (_, _) =>
            {
                if (box.SelectedItem is ComboBoxItem { Tag: ExtSort s } && s != _extSort)
                {
                    _extSort = s;
                    Dispatcher.BeginInvoke(new Action(PaintExtList));
                }
            };
            DockPanel.SetDock(box, Dock.Right);
            row.Children.Add(box);
        }
        row.Children.Add(new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        return row;
    }

    /// <summary>One state chip per browser on this PC for which <paramref name="chipOf"/> gives one.</summary>
    private void ExtAddChips(ExtRowSpec spec, Func<BrowserKind, ExtChipKind?> chipOf)
    {
        foreach (var b in _extSnap?.Present ?? Enumerable.Empty<BrowserKind>())
            if (chipOf(b) is { } k) spec.Chips.Add((b, k));
    }

    /// <summary>True when the (fresh) snapshot reads the extension as switched on in every browser it
    /// was just written to, so it needs no "enable" prompt.</summary>
    private bool ExtKnown(string extId, List<BrowserKind> browsers)
        => _extSnap is { } snap && browsers.All(b => snap.EnableOf(b, extId) == ExtEnableState.Enabled);
}
