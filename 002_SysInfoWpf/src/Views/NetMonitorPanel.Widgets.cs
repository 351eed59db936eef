/*
 * Builds the panel's UI pieces in code and routes its side effects. The widget helpers bind
 * colours to theme resource keys. IconLabel and ChipContent produce a fixed child layout of glyph,
 * text and optional count chip, which SetLabel, LabelOf and SetChipCount depend on by index.
 * Dialogs and firewall calls check the static _dryRun flag: in dry-run mode, messages are appended
 * to _dryLog and firewall changes are skipped. File facts and process icons are cached per path in
 * shared static dictionaries.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SysInfoWpf.Services;
using static SysInfoWpf.Services.FirewallBlockerLogic;

namespace SysInfoWpf.Views;

public sealed partial class NetMonitorPanel : UserControl
{
    /// <summary>
    /// Modes "info" and "whois" open lookup pages keyed by the raw IP, and "https" or "http" force
    /// that scheme with no port. Any other mode picks the scheme from the port and appends the port
    /// when it is not the scheme's default.
    /// </summary>
    async void OpenIp(RowVm vm, string mode)
    {
        var ip = vm.Ip;
        // IPv6 addresses contain colons, so they must be bracketed to be valid in a URL; for
        // example, ::1 becomes [::1].
        var lit = ip.Contains(':') ? "[" + ip + "]" : ip;
        var host = string.IsNullOrEmpty(vm.Domain) ? lit : vm.Domain;       // domain in URL → valid TLS cert
        // Inbound rows always use 443 instead of the row's port, so they resolve to https with no
        // port suffix.
        int port = vm.R.Inbound ? 443 : vm.Port;

        string url;
        if (mode == "info") url = "https://ipinfo.io/" + ip;
        else if (mode == "whois") url = "https://who.is/whois-ip/ip-address/" + ip;
        else if (mode == "https" || mode == "http") url = mode + "://" + host;
        else
        {
            if (new[] { 80, 8080, 8000, 8008, 8888, 3000, 5000 }.Contains(port)) mode = "http";
            else if (new[] { 443, 8443, 9443 }.Contains(port)) mode = "https";
            else
            {
                // ask the host itself over TLS — decides the link
                var tls = await System.Threading.Tasks.Task.Run(() => NetMonitorService.TestTls(ip, port, 2000));
                // TestTls runs on a thread-pool task so the UI thread is not held during the
                // probe; any false result falls back to http.
                mode = tls ? "https" : "http";
            }
            url = mode + "://" + host;
            if (!(mode == "http" && port == 80) && !(mode == "https" && port == 443)) url += ":" + port;
        }
        // If the launch fails, a warning shows the URL, or the warning is logged in dry-run mode.
        if (!ShellLaunch.Open(url)) Warn(L("Không mở được: ", "Couldn't open: ") + url);
    }

    /// <summary>
    /// Callers use the false result to stop before admin-only work; the warning tells the user why.
    /// </summary>
    private bool EnsureAdmin()
    {
        if (_admin) return true;
        Warn(L("Cần quyền Admin. Mở EVVOVO bằng “Run as administrator” rồi thử lại.", "Administrator rights required. Reopen EVVOVO as administrator."));
        return false;
    }

    private bool Confirm(string msg)
    {
        // In dry run, the question is logged with a "?" prefix and treated as accepted, so the
        // flow carries on into the guarded firewall calls, which then do nothing.
        if (_dryRun) { _dryLog.Add("? " + msg); return true; }
        return AppDialog.Show(Host, msg, "EVVOVO", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK;
    }
    /// <summary>
    /// Dry-run log entries are prefixed "!" for warnings and "i" for info, matching the "?" used by
    /// Confirm.
    /// </summary>
    private void Warn(string msg)
    {
        if (_dryRun) { _dryLog.Add("! " + msg); return; }
        AppDialog.Show(Host, msg, "EVVOVO", MessageBoxButton.OK, MessageBoxImage.Warning);
    }
    private void Info(string msg)
    {
        if (_dryRun) { _dryLog.Add("i " + msg); return; }
        AppDialog.Show(Host, msg, "EVVOVO", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    // dry-run guards: every destructive / heavy call checks this
    private static void FwBlockIp(string key) { if (!_dryRun) FirewallBlockerService.BlockRemoteIp(key); }
    private static void FwUnblockIp(string key) { if (!_dryRun) FirewallBlockerService.UnblockRemoteIp(key); }
    /// <summary>
    /// Only rules returned by ReadOwnRules whose action is ActBlock and whose application name
    /// passes the match are removed.
    /// </summary>
    private static void FwUnblockApps(Func<string, bool> match)
    {
        if (!_dryRun) FirewallBlockerService.RemoveRules(
            FirewallBlockerService.ReadOwnRules().Where(r => r.Action == ActBlock && match(r.ApplicationName)));
    }
    private static void FwBlockApp(string path)
    {
        if (_dryRun) return;
        // Blocking an app adds two rules for the path, one outbound and one inbound.
        FirewallBlockerService.AddApplications([path], DirOut, ActBlock);
        FirewallBlockerService.AddApplications([path], DirIn, ActBlock);
    }

    static TextBlock Txt(string s, double size, string brushKey, FontWeight? weight = null)
    {
        var t = new TextBlock { Text = s, FontSize = size, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 1, 0, 1) };
        // A resource reference rather than a fixed brush lets the text follow changes to the brush
        // resource, such as a theme switch.
        t.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        if (weight is { } w) t.FontWeight = w;
        return t;
    }

    /// <summary>
    /// The large number's TextBlock is returned through the out parameter so the caller can update
    /// the count later; it starts at "0".
    /// </summary>
    static Border StatCard(string label, string accentKey, string glyph, out TextBlock value)
    {
        var card = new Border { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 0, 10, 0) };
        card.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        card.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        var dock = new DockPanel();
        var bar = new Border { Width = 4, CornerRadius = new CornerRadius(2), Margin = new Thickness(0, 0, 12, 0) };
        bar.SetResourceReference(Border.BackgroundProperty, accentKey);
        dock.Children.Add(bar);
        var col = new StackPanel();
        value = Txt("0", 20, "TextBrush", FontWeights.SemiBold);
        // NoWrap matters here, because wrapped digits would grow taller instead of letting the
        // Viewbox shrink them.
        value.TextWrapping = TextWrapping.NoWrap;
        // Viewbox keeps the big digits inside the card's 30px cap when a
        // count is four digits (ScaleDown only, no clip).
        col.Children.Add(new Viewbox
        {
            Child = value,
            StretchDirection = StretchDirection.DownOnly,
            HorizontalAlignment = HorizontalAlignment.Left,
            Height = 30
        });
        var lblRow = new DockPanel();
        var gl = Glyph(glyph, 12.5, accentKey);
        gl.Margin = new Thickness(0, 1, 6, 0);
        gl.VerticalAlignment = VerticalAlignment.Top;
        lblRow.Children.Add(gl);
        lblRow.Children.Add(Txt(label, 12, "TextMutedBrush"));
        col.Children.Add(lblRow);
        dock.Children.Add(col);
        card.Child = dock;
        return card;
    }

    static TextBlock Glyph(string glyph, double size, string? brushKey)
    {
        var t = new TextBlock { Text = glyph, FontFamily = new FontFamily(IconFont), FontSize = size, VerticalAlignment = VerticalAlignment.Center };
        if (brushKey != null) t.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        return t;
    }

    static StackPanel IconLabel(string glyph, string text, string brushKey)
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal };
        var tb = Glyph(glyph, 14, brushKey);
        tb.Margin = new Thickness(0, 0, 7, 0);
        sp.Children.Add(tb);
        sp.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return sp;
    }

    /// <summary>
    /// For IconLabel-shaped content, only the text changes, plus the glyph when one is given.
    /// Anything else has its whole content replaced by the plain string.
    /// </summary>
    static void SetLabel(ContentControl b, string text, string? glyph = null)
    {
        if (b.Content is StackPanel sp && sp.Children.Count > 1 && sp.Children[1] is TextBlock t)
        {
            t.Text = text;                      // IconLabel's second child is the text
            if (glyph != null && sp.Children[0] is TextBlock g) g.Text = glyph;
        }
        else b.Content = text;
    }

    /// <summary>
    /// When the chip is visible, its count is appended in parentheses; for example, text "Apps"
    /// with chip "12" gives "Apps (12)". Otherwise it falls back to the content's ToString, or ""
    /// for null content.
    /// </summary>
    internal static string LabelOf(ContentControl b)
    {
        if (b.Content is StackPanel sp && sp.Children.Count >= 2 && sp.Children[1] is TextBlock t)
            return sp.Children.Count > 2 && sp.Children[2] is Border ch && ch.Visibility == Visibility.Visible
                && ch.Child is TextBlock ct
                ? t.Text + " (" + ct.Text + ")"
                : t.Text;
        return b.Content?.ToString() ?? "";
    }

    /// <summary>
    /// The chip starts collapsed and stays hidden until SetChipCount is given a count of zero or
    /// more.
    /// </summary>
    static StackPanel ChipContent(string glyph, string text, string brushKey)
    {
        var sp = IconLabel(glyph, text, brushKey);
        var chip = new Border
        {
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(7, 0, 7, 1),
            Margin = new Thickness(7, 0, 0, 0),
            MinWidth = 22,
            Visibility = Visibility.Collapsed,
            VerticalAlignment = VerticalAlignment.Center
        };
        chip.SetResourceReference(Border.BackgroundProperty, "LineBrush");
        var num = new TextBlock { FontSize = 11.5, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center };
        num.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        chip.Child = num;
        sp.Children.Add(chip);
        return sp;
    }

    /// <summary>
    /// A negative count hides the chip, while zero still shows "0". Content without a chip at index
    /// 2 is left untouched.
    /// </summary>
    static void SetChipCount(ContentControl b, int n)
    {
        if (b.Content is StackPanel sp && sp.Children.Count > 2 && sp.Children[2] is Border ch
            && ch.Child is TextBlock t)
        { ch.Visibility = n < 0 ? Visibility.Collapsed : Visibility.Visible; t.Text = n.ToString("N0"); }
    }

    static Border BarSep()
    {
        var s = new Border { Width = 1, Height = 20, Margin = new Thickness(4, 6, 10, 0), VerticalAlignment = VerticalAlignment.Top };
        s.SetResourceReference(Border.BackgroundProperty, "LineBrush");
        return s;
    }

    private CheckBox Chk(string text, bool on)
    {
        var c = new CheckBox { Content = text, IsChecked = on };
        c.VerticalAlignment = VerticalAlignment.Center;
        c.Margin = new Thickness(0, 0, 14, 6);
        return c;
    }

    /// <summary>
    /// Tone.None keeps the default button style. Green and Red get their own colours and every
    /// other tone is blue. The background uses the same colour at alpha 48 of 255, while the border
    /// is fully opaque.
    /// </summary>
    static void Paint(Button b, Tone tone)
    {
        if (tone == Tone.None) return;
        var c = tone == Tone.Green ? Color.FromRgb(16, 185, 129)
              : tone == Tone.Red ? Color.FromRgb(239, 68, 68)
              : Color.FromRgb(59, 130, 246);
        b.Background = new SolidColorBrush(Color.FromArgb(48, c.R, c.G, c.B));
        b.BorderBrush = new SolidColorBrush(c);
    }

    private Button ToolBtn(string glyph, string text, string iconBrush, Action onClick, string tip)
    {
        var b = new Button();
        b.Content = IconLabel(glyph, text, iconBrush);
        b.Height = 32;
        b.Padding = new Thickness(10, 0, 12, 0);
        b.Margin = new Thickness(0, 0, 6, 0);
        b.BorderThickness = new Thickness(1);
        b.ToolTip = tip;
        // The handler discards the sender and event arguments and just runs the callback.
        b.Click += (_, __) => onClick();
        return b;
    }

    private Button SmallBtn(string text, Action onClick, Tone tone = Tone.None)
    {
        var b = new Button();
        b.Content = text;
        b.Height = 28;
        b.Padding = new Thickness(10, 0, 10, 0);
        b.Margin = new Thickness(0, 0, 6, 6);
        b.BorderThickness = new Thickness(1);
        Paint(b, tone);
        b.Click += (_, __) => onClick();
        return b;
    }

    // owning-process icon, cached per executable path
    private static ImageSource? IconFor(string exe)
    {
        // An empty path returns null without touching the cache.
        if (string.IsNullOrEmpty(exe)) return null;
        if (_icons.TryGetValue(exe, out var cached)) return cached;
        // A resolver failure is cached as null too, so a path that throws is not retried on every
        // refresh.
        try { cached = AppIconResolver.FromIconPath(exe); } catch { cached = null; }
        _icons[exe] = cached;
        return cached;
    }

    /// <summary>
    /// Any non-empty path returns a FileFacts object. If the file is missing or reading it throws,
    /// the fields keep their defaults, and the result is cached either way.
    /// </summary>
    private static FileFacts? FactsOf(string path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        if (_fileFacts.TryGetValue(path, out var f)) return f;
        f = new FileFacts();
        try
        {
            var fi = new FileInfo(path);
            if (fi.Exists)
            {
                f.Size = Bytes(fi.Length);
                f.Modified = fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm");
                var vi = FileVersionInfo.GetVersionInfo(path);
                f.Desc = (vi.FileDescription ?? "").Trim();
                f.Product = (vi.ProductName ?? "").Trim();
                f.Company = (vi.CompanyName ?? "").Trim();
                // FileVersion is preferred, with ProductVersion as the fallback, and "" when both
                // are missing.
                f.Version = (vi.FileVersion ?? vi.ProductVersion ?? "").Trim();
            }
        }
        catch { }
        _fileFacts[path] = f;
        return f;
    }

    /// <summary>
    /// The detail content is rebuilt from scratch, and the previous scroll offset is restored so a
    /// refresh does not jump back to the top. The method does nothing when the window or its row is
    /// unset.
    /// </summary>
    void ShowDetail()
    {
        if (_detailWin == null || _detailVm == null) return;
        var sv = _detailWin.Content as ScrollViewer;
        var top = sv?.VerticalOffset ?? 0;
        _detail.Children.Clear();
        _detail.Children.Add(BuildInfo(_detailVm, true));
        sv?.ScrollToVerticalOffset(top);
    }

    /// <summary>
    /// The tooltip reuses BuildInfo with false as its second argument, and its width is capped at
    /// 620 so long values wrap.
    /// </summary>
    FrameworkElement RowTip(RowVm vm)
    {
        var wrap = new Border { MaxWidth = 620, Padding = new Thickness(4, 4, 4, 2) };
        wrap.Child = BuildInfo(vm, false);
        return wrap;
    }
}
