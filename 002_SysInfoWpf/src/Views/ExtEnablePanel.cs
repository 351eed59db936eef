using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SysInfoWpf.Services;
using SysInfoWpf.Services.BrowserExt;

namespace SysInfoWpf.Views;

/// <summary>
/// The "enable the extensions just installed" box: browsers add an extension installed through a
/// policy key switched off, so each pending (extension, browser) pair gets a row with a button that
/// copies the browser's extensions-page address for it. The pending list follows
/// <see cref="ExtEnableLogic"/> (merge, prune what is already on, drop removed pairs).
/// </summary>
internal sealed class ExtEnablePanel : UserControl
{
    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    /// <summary>One extension and the browsers it waits to be enabled in.</summary>
    internal sealed class Item
    {
        public BrowserExtension Ext { get; }
        public IReadOnlyList<BrowserKind> Browsers { get; }

        public Item(BrowserExtension ext, IEnumerable<BrowserKind> browsers)
        {
            Ext = ext;
            Browsers = (browsers ?? Enumerable.Empty<BrowserKind>()).Distinct().ToList();
        }

        /// <summary>An extension that is not in the catalog, known by its store id.</summary>
        public Item(string extId, IEnumerable<BrowserKind> browsers, string name)
            : this(new BrowserExtension
            {
                Id = extId ?? "",
                Name = string.IsNullOrEmpty(name) ? extId ?? "" : name,
                ChromeId = BrowserExtensionParser.IsExtensionId(extId) ? extId : "",
                EdgeId = BrowserExtensionParser.IsExtensionId(extId) ? extId : "",
            }, browsers) { }
    }

    private readonly List<Item> _items;

    public IReadOnlyList<Item> Items => _items;

    private ExtEnablePanel(List<Item> items)
    {
        _items = items;
        Content = Build(items);
    }

    private static List<(BrowserExtension Extension, IReadOnlyList<BrowserKind> Kinds)> Tuples(IEnumerable<Item> items)
        => (items ?? Enumerable.Empty<Item>()).Where(i => i != null).Select(i => (i.Ext, i.Browsers)).ToList();

    private static Func<BrowserKind, BrowserExtension, bool> IsOn(BrowserExtSnapshot snap)
        => snap == null ? null : (b, e) => snap.EnableOf(b, e.IdFor(b)) == ExtEnableState.Enabled;

    private static ExtEnablePanel Make(List<(BrowserExtension Extension, IReadOnlyList<BrowserKind> Kinds)> list)
        => list.Count == 0 ? null : new ExtEnablePanel(list.Select(t => new Item(t.Extension, t.Kinds)).ToList());

    /// <summary>
    /// The panel after adding <paramref name="added"/> to what <paramref name="have"/> shows, with
    /// every pair the snapshot reads as already on dropped. Null when nothing is left pending.
    /// </summary>
    public static ExtEnablePanel Accumulate(ExtEnablePanel have, IEnumerable<Item> added, BrowserExtSnapshot snap)
        => Make(ExtEnableLogic.Prune(ExtEnableLogic.Merge(Tuples(have?._items), Tuples(added)), IsOn(snap)));

    /// <summary>The panel without the (browser, id) pairs just removed; null when nothing is left.</summary>
    public static ExtEnablePanel Without(ExtEnablePanel have, IEnumerable<(BrowserKind Browser, string ExtId)> removed, BrowserExtSnapshot snap)
        => Make(ExtEnableLogic.Prune(ExtEnableLogic.Remove(Tuples(have?._items), removed), IsOn(snap)));

    /// <summary>Shows the pending list in its own small dialog (New-PC wizard, after a run).</summary>
    public static void ShowDialog(Window owner, IEnumerable<Item> items)
    {
        var panel = Accumulate(null, items, null);
        if (panel == null) return;
        var close = new Button { Content = L("Đóng", "Close"), Padding = new Thickness(16, 5, 16, 5), HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0), IsCancel = true };
        var root = new DockPanel { Margin = new Thickness(18) };
        DockPanel.SetDock(close, Dock.Bottom);
        root.Children.Add(close);
        root.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        var w = new Window
        {
            Title = L("Bật tiện ích trình duyệt", "Enable browser extensions"),
            Content = root,
            Width = 560,
            SizeToContent = SizeToContent.Height,
            MaxHeight = 640,
            WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
        };
        w.SetResourceReference(Window.BackgroundProperty, "SurfaceBrush");
        w.SetResourceReference(Window.ForegroundProperty, "TextBrush");
        close.Click += (_, _) => w.Close();
        try
        {
            if (owner != null && owner.IsLoaded) w.Owner = owner;
            w.ShowDialog();
        }
        catch (Exception ex) { Diag.Log("BrowserExt", "Warn", "enable dialog", ex); }
    }

    private static UIElement Build(List<Item> items)
    {
        var sp = new StackPanel { Margin = new Thickness(0, 6, 0, 6) };
        var head = new TextBlock
        {
            Text = L($"{items.Count} tiện ích chờ bật: mở trang tiện ích của trình duyệt (địa chỉ được chép sẵn) rồi gạt công tắc sang Bật.",
                     $"{items.Count} extension(s) waiting to be enabled: open the browser's extensions page (the address is copied) and switch it on."),
            TextWrapping = TextWrapping.Wrap,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 6),
        };
        head.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        sp.Children.Add(head);
        foreach (var it in items)
        {
            foreach (var b in it.Browsers)
            {
                var url = ExtEnableLinkLogic.PageUrl(b, it.Ext);
                var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
                var copy = new Button
                {
                    Content = L("Chép địa chỉ", "Copy address"),
                    Padding = new Thickness(10, 3, 10, 3),
                    FontSize = 12,
                    IsEnabled = url.Length > 0,
                };
                copy.SetResourceReference(StyleProperty, "HubBtnSoft");
                var browserName = b == BrowserKind.Edge ? "Edge" : "Chrome";
                copy.Click += (_, _) =>
                {
                    var ok = ExtEnableLinkLogic.TryCopy(Clipboard.SetText, url, wait: () => System.Threading.Thread.Sleep(60));
                    copy.Content = ok ? L("Đã chép", "Copied") : L("Không chép được", "Copy failed");
                };
                DockPanel.SetDock(copy, Dock.Right);
                row.Children.Add(copy);
                var t = new TextBlock
                {
                    Text = $"{it.Ext?.DisplayName} — {browserName}: {url}",
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center,
                    FontSize = 12.5,
                    Margin = new Thickness(0, 0, 8, 0),
                };
                t.SetResourceReference(TextBlock.ForegroundProperty, "HubSubTextBrush");
                row.Children.Add(t);
                sp.Children.Add(row);
            }
        }
        return sp;
    }
}
