using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SysInfoWpf.Services;
using SysInfoWpf.Services.SoftwareCenter.Install;

namespace SysInfoWpf.Views;

// Frame of the hub window that no other part builds: its look (Hub* brushes and button styles),
// the logo, the right dock and the refits on resize.
internal sealed partial class InstallHubWindow : Window
{
    /// <summary>The hub's own resource keys, taken from the app theme (ThemeManager) and the tools
    /// look (BtnSoft / BtnMain) so the hub follows the current light/dark palette. The New-PC
    /// wizard windows merge it too.</summary>
    internal static ResourceDictionary LookResources()
    {
        var d = new ResourceDictionary();
        object? Find(string key) => Application.Current?.TryFindResource(key);
        Brush Brush(string key, string fallback) =>
            Find(key) as Brush ?? new SolidColorBrush((Color)ColorConverter.ConvertFromString(fallback));
        void Alias(string hubKey, string appKey, string fallback)
        {
            if (Find(hubKey) == null) d[hubKey] = Brush(appKey, fallback);
        }
        bool dark = ThemeManager.IsDark;
        Alias("HubCanvasBrush", "WindowBgBrush", dark ? "#111318" : "#F4F5F7");
        Alias("HubCardBrush", "SurfaceBrush", dark ? "#1B1E24" : "#FFFFFF");
        Alias("HubCardBorderBrush", "LineBrush", dark ? "#2C313A" : "#E3E6EA");
        Alias("HubSubTextBrush", "TextMutedBrush", dark ? "#A0A7B4" : "#5B6472");
        Alias("HubAccentBrush", "AccentBrush", "#0067C0");
        Alias("HubAccentTextBrush", "AccentDarkBrush", dark ? "#60A5FA" : "#0057A3");
        Alias("HubAccentSoftBrush", "AccentSoftBrush", dark ? "#1E3A5F" : "#E5F0FB");
        Alias("HubPillNeutralBg", "SectionBgBrush", dark ? "#262A31" : "#EEF0F3");
        Alias("HubPillNeutralFg", "TextMutedBrush", dark ? "#C3C8D1" : "#4B5563");
        Alias("HubPillBorderBrush", "LineBrush", dark ? "#2C313A" : "#E3E6EA");
        Alias("HubPillOkBg", "OkBgBrush", dark ? "#12372A" : "#E7F7EF");
        Alias("HubPillOkFg", "OkBrush", dark ? "#34D399" : "#047857");
        Alias("HubOkPanelBg", "OkBgBrush", dark ? "#12372A" : "#EEF9F3");
        Alias("HubOkPanelBorderBrush", "OkBrush", dark ? "#1F6F50" : "#A7E3C4");
        Alias("HubInfoBorderBrush", "AccentSoftBrush", dark ? "#1E3A5F" : "#BFDBFE");
        Alias("HubErrRowBg", "ErrBgBrush", dark ? "#3B1D1D" : "#FDECEC");
        Alias("HubErrRowBorderBrush", "ErrBrush", dark ? "#7F2A2A" : "#F5B5B5");
        if (Find("HubBtnSoft") == null)
            d["HubBtnSoft"] = Find("BtnSoft") as Style ?? new Style(typeof(Button));
        if (Find("HubBtnMain") == null)
            d["HubBtnMain"] = Find("BtnMain") as Style ?? new Style(typeof(Button));
        return d;
    }

    /// <summary>A frozen brush from a "#AARRGGBB" / "#RRGGBB" colour.</summary>
    private static Brush ToB(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }

    /// <summary>The program's icon above the side menu.</summary>
    private static FrameworkElement Logo()
    {
        var img = new Image { Width = 28, Height = 28, VerticalAlignment = VerticalAlignment.Center };
        try { img.Source = new BitmapImage(new Uri("pack://application:,,,/app.ico", UriKind.Absolute)); }
        catch (Exception ex) { Diag.Silent("InstallHub.Logo", ex); }
        return new Border { Child = img, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
    }

    /// <summary>The card page and the right dock: column 0 holds the cards (row 0) and the pick
    /// footer (row 1); column 1 (<c>_dockCol</c>) holds the dock with the app details, the plan,
    /// the selection and the queue. On narrow windows ApplyDockMode turns it into an overlay.</summary>
    private void BuildDock()
    {
        _appsPage.ColumnDefinitions.Clear();
        _appsPage.RowDefinitions.Clear();
        _appsPage.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _appsPage.ColumnDefinitions.Add(_dockCol);
        _appsPage.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _appsPage.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(_cardsHost, 0); Grid.SetColumn(_cardsHost, 0);
        _appsPage.Children.Add(_cardsHost);
        if (_footer != null)
        {
            Grid.SetRow(_footer, 1); Grid.SetColumn(_footer, 0);
            _appsPage.Children.Add(_footer);
        }

        _btnDockClose = new Button { Content = "\u2715", Padding = new Thickness(10, 2, 10, 4), VerticalAlignment = VerticalAlignment.Center,
            ToolTip = L("Đóng khung", "Close the panel") };
        _btnDockClose.SetResourceReference(StyleProperty, "HubBtnSoft");
        _btnDockClose.Click += (_, _) => { _detailFor = null; SetDockOpen(false); PaintDock(); };
        _dockTitle.FontSize = 15;
        _dockTitle.FontWeight = FontWeights.SemiBold;
        _dockTitle.VerticalAlignment = VerticalAlignment.Center;
        var head = new DockPanel();
        DockPanel.SetDock(_btnDockClose, Dock.Right);
        head.Children.Add(_btnDockClose);
        head.Children.Add(_dockTitle);
        _dockHead = new Border { Child = head, Padding = new Thickness(16, 10, 10, 10), BorderThickness = new Thickness(0, 0, 0, 1) };
        _dockHead.SetResourceReference(Border.BorderBrushProperty, "HubCardBorderBrush");

        var queueHint = new TextBlock
        {
            Text = L("Chưa có gì trong hàng đợi.", "Nothing in the queue yet."),
            TextWrapping = TextWrapping.Wrap, FontSize = 13,
        };
        queueHint.SetResourceReference(TextBlock.ForegroundProperty, "HubSubTextBrush");
        _queueEmpty = new Border { Child = queueHint, Padding = new Thickness(18, 12, 18, 12) };
        _dockQueue.Children.Add(_queueEmpty);

        var body = new StackPanel();
        if (_detail != null) body.Children.Add(_detail);
        body.Children.Add(BuildPickPlan());
        if (_selPanel != null && _selPanel.Parent == null) body.Children.Add(_selPanel);
        if (_progressBox != null && _progressBox.Parent == null) _dockQueue.Children.Insert(0, _progressBox);
        body.Children.Add(_dockQueue);
        _dockScroll = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };

        var frame = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(_dockHead, Dock.Top);
        frame.Children.Add(_dockHead);
        frame.Children.Add(_dockScroll);
        _dock = new Border { Child = frame, RenderTransform = _dockSlide, BorderThickness = new Thickness(1, 0, 0, 0) };
        _dock.SetResourceReference(Border.BackgroundProperty, "HubCardBrush");
        _dock.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        Grid.SetColumn(_dock, 1);
        Grid.SetRowSpan(_dock, 2);
        _appsPage.Children.Add(_dock);
        ApplyDockMode();
    }

    /// <summary>Refit on every size change: dock column or overlay, then the card columns.</summary>
    private void FitTotalWork()
    {
        ApplyDockMode();
        FitCards();
    }

    /// <summary>The terms box grew or shrank (text wrapped, policy card added): the cards refit to the
    /// height left.</summary>
    private void TermsSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (e.HeightChanged) FitCards();
    }

    // The side-menu click on empty space (InstallHubWindow.Fields.cs) reads the page shown as a number:
    // 0 the list ("All"), 3 the browser-extension page, 1 any other page.
    private int _page => _navKey.Length == 0 ? 0 : IsBrowserExt ? 3 : 1;

    /// <summary>The side menu is locked while app work runs.</summary>
    private Func<bool> _sideBlocked => () => AppsBusy || _unBusy;

    /// <summary>Back on the extension page: close the extension detail and show the list again.</summary>
    private void ExtClearOnBack()
    {
        CloseExtDetail();
        RenderExtPage();
    }
    /// <summary>After the catalog loads: jobs of the store whose process died mid-run become
    /// Interrupted; those cut off while running, retrying or cancelling are verified at once against what
    /// the hub sees installed. The history page offers the rest for resuming.</summary>
    private void RecoverJobs()
    {
        try
        {
            var store = InstallJobStore.Load(JobsPath);
            var demoted = store.Recover(PidAlive, DateTime.UtcNow);
            foreach (var j in demoted.Where(j => InstallJobStore.NextAction(j) == RecoveryAction.VerifyFirst))
            {
                var a = _apps.FirstOrDefault(x => (j.Slug.Length > 0 && string.Equals(x.Package?.Slug, j.Slug, StringComparison.OrdinalIgnoreCase))
                                                  || (j.WingetId.Length > 0 && string.Equals(NewPcKey(x), j.WingetId, StringComparison.OrdinalIgnoreCase)));
                InstallJobStore.ConcludeVerify(j, a?.IsInstalled == true);
            }
            _jobs = store;
            // Saved with the time Recover gave them (their last heartbeat), not the reopen time;
            // background "auto" jobs stay unsaved here, as SaveJobs skips them.
            if (demoted.Count > 0)
                InstallJobStore.Update(JobsPath, d => { foreach (var j in demoted.Where(j => j.Source != "auto")) d.UpsertKeepTime(j); });
        }
        catch (Exception ex) { Diag.Log("InstallHub", "Warn", "recover jobs", ex); }
    }
}
