using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using SysInfoWpf.Services;
using SysInfoWpf.Services.BrowserExt;

namespace SysInfoWpf.Views;

/// <summary>
/// EVVOVO Tiện ích — trang "Tiện ích trình duyệt" trong shell: danh sách tiện ích Chrome / Edge
/// theo nhóm, ô tìm, chọn trình duyệt để cài, đọc lại tiện ích đã có trên máy và chân trang cài.
/// </summary>
internal sealed partial class InstallHubWindow
{
    private void EnsureExtPage()
    {
        // Building is idempotent. Later calls reuse the page made the first time, so every control
        // is created exactly once.
        if (_extPage != null) return;

        // The page starts collapsed, and only ShowExtPage makes it visible.
        var page = new Grid { Margin = new Thickness(22, 0, 22, 0), Visibility = Visibility.Collapsed };
        page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });    // 0 thanh lọc
        page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });    // 1 báo trao đổi
        page.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // 2 thẻ tiện ích
        page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });    // 3 ô bật-tiện-ích
        page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });    // 4 chân trang cài

        // ===== Thanh lọc và công cụ — lọc theo nhóm, tìm tiện ích, chọn trình duyệt cài, đổi chế độ xem =====
        _extBar = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        _extBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // With star weights of 100 against 1, the search column takes nearly all spare width up to
        // 320. Column 2 absorbs the rest, which pushes the right-hand tools to the edge. For
        // example, with 500 spare px the search gets 320 and column 2 gets 180.
        _extBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100, GridUnitType.Star), MaxWidth = 320 });
        _extBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _extBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _extBar.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // 0 thanh lọc
        _extBar.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // 1 lối dẫn tới Chrome Web Store
        _extGroupBox = new ComboBox { MinWidth = 200, Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(_extGroupBox, L("Lọc theo nhóm", "Filter by group"));
        _extGroupBox.SelectionChanged += (_, _) =>
        {
            // PaintExtGroups raises this flag while it refills the items. Without the guard,
            // rebuilding the list would repaint it and could start a store load on each rebuild.
            if (_extGroupSync || _extGroupBox.SelectedItem is not ComboBoxItem item) return;
            _extGroup = item.Tag as string ?? "";
            PaintExtList();
            // Choosing the store group also starts a web browse load, which is not awaited.
            if (_extGroup == ExtGroupStore) _ = ExtBrowseLoadAsync(false);
        };

        // Ô tìm nhận ngôn ngữ tự nhiên qua trợ lý cục bộ.
        var searchHost = new Grid { MinWidth = 170, VerticalAlignment = VerticalAlignment.Center };
        _extSearch = new TextBox { Padding = new Thickness(8, 4, 8, 4), FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(_extSearch, L("Tìm tiện ích", "Search extensions"));
        _extSearchHint = Muted(new TextBlock { Text = L("Tìm tiện ích theo tên hoặc công dụng…", "Search extensions by name or purpose…"),
            IsHitTestVisible = false, Margin = new Thickness(11, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center, FontSize = 13.5 });
        searchHost.Children.Add(_extSearch);
        searchHost.Children.Add(_extSearchHint);
        // The wide right padding keeps typed text from running under the assistant button, which
        // is aligned right inside the same host.
        _extSearch.Padding = new Thickness(8, 4, 62, 4);
        var ai = new Services.Ai.AiSearchBox(_extSearch, _extSearchHint, searchHost, new CornerRadius(5), default,
            searchHost, 56, L(
                "Hỏi bằng lời: chặn quảng cáo, dịch trang, lưu mật khẩu…",
                "Ask in plain words: block ads, translate pages, save passwords…"));
        ai.Button.HorizontalAlignment = HorizontalAlignment.Right;
        ai.Button.Margin = new Thickness(0, 0, 5, 0);
        searchHost.Children.Add(ai.Button);
        Services.Ai.AiSearchHook.Attach(searchHost, () =>
        {
            // An empty query already yields catalog order, so assistant results only need a
            // repaint when there is a query.
            if (_extSearch.Text.Trim().Length > 0) PaintExtList();
        });
        _extSearchTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(250),
        };
        // The timer stops itself, so it fires once per pause in typing rather than every 250 ms.
        _extSearchTimer.Tick += (_, _) => { _extSearchTimer.Stop(); PaintExtList(); };
        _extSearch.TextChanged += (_, _) =>
        {
            // The hint goes by raw length. Whitespace hides it even though search treats a
            // whitespace-only query as empty.
            _extSearchHint.Visibility = _extSearch.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Stopping and then starting restarts the countdown from zero on every keystroke.
            _extSearchTimer.Stop();
            _extSearchTimer.Start();   // dừng ~250 ms mới lọc — gõ liên tục khỏi dựng danh sách mỗi phím
            ExtWebQueryChanged();
        };
        // Clearing the text raises TextChanged, so the list repaints through the same debounce.
        _extSearch.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) _extSearch.Text = ""; };
        _extRescan = new Button { Content = L("Kiểm tra lại", "Check again"), Padding = new Thickness(12, 5, 12, 5),
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = L("Đọc lại tiện ích đã có trong Chrome / Edge trên máy này.","Re-read the extensions already in Chrome / Edge on this PC.") };
        _extRescan.SetResourceReference(StyleProperty, "HubBtnSoft");
        _extRescan.Click += (_, _) => _ = ExtRescanAsync();
        DockPanel.SetDock(_extRescan, Dock.Right);

        // Nút Cài trên từng hàng cài vào trình duyệt nào. Mặc định Chrome, đổi được.
        _extTargetBox = new ComboBox { MinWidth = 100, Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        AutomationProperties.SetName(_extTargetBox, L("Cài vào trình duyệt", "Install into browser"));
        _extTargetBox.ToolTip = L("Nút Cài trên từng hàng cài vào Chrome, Edge hay cả hai. Mặc định là Chrome.",
                                  "The Install button on each row installs into Chrome, Edge or both. Defaults to Chrome.");
        _extTargetBox.SelectionChanged += (_, _) =>
        {
            // The same guard as the group box covers programmatic refills. Each item's Tag must
            // hold an ExtTarget value.
            if (_extTargetSync || _extTargetBox.SelectedItem is not ComboBoxItem item) return;
            _extTarget = (ExtTarget)item.Tag;
            // The choice is saved only when HubPrefs exists.
            HubPrefs?.Set("hub.ext_target", BrowserExtTarget.HubKey(_extTarget));
            PaintExtList();
        };
        DockPanel.SetDock(_extTargetBox, Dock.Right);
        var targetLabel = Muted(new TextBlock
        {
            Text = L("Cài vào:", "Install into:"), VerticalAlignment = VerticalAlignment.Center, FontSize = 13,
            Margin = new Thickness(0, 0, 6, 0),
        });
        // Nhãn và ô chọn đi cùng nhau: trên máy có một trình duyệt thì không có gì mà chọn,
        // nhưng nhãn treo đó thì chữ chẳng nói với ai điều gì.
        targetLabel.SetBinding(VisibilityProperty, new System.Windows.Data.Binding("Visibility") { Source = _extTargetBox });
        DockPanel.SetDock(targetLabel, Dock.Right);
        _extGroupBox.MinWidth = 180;
        _extTargetBox.MinWidth = ExtTargetBoxMin(_extTargetBox);
        _extTargetBox.Margin = new Thickness(0, 0, 10, 0);
        _extSearchHint.TextTrimming = TextTrimming.CharacterEllipsis;
        var viewToggle = ViewToggle();
        viewToggle.Margin = new Thickness(10, 0, 0, 0);
        var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(10, 0, 0, 0) };
        right.Children.Add(targetLabel);
        right.Children.Add(_extTargetBox);
        right.Children.Add(_extRescan);
        right.Children.Add(viewToggle);
        Grid.SetColumn(searchHost, 1); Grid.SetColumn(right, 3);
        _extBar.Children.Add(_extGroupBox); _extBar.Children.Add(searchHost); _extBar.Children.Add(right);
        // The right-hand panel changes width when the target box shows or hides, so the bar is
        // refitted on both events.
        _extBar.SizeChanged += (_, _) => FitExtBar(right, viewToggle);
        _extTargetBox.IsVisibleChanged += (_, _) => FitExtBar(right, viewToggle);
        page.Children.Add(_extBar);

        _extMsg = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13.5 };
        _extMsgBox = new Border { Child = _extMsg, CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 9, 14, 9),
            Margin = new Thickness(0, 0, 0, 10), Visibility = Visibility.Collapsed };
        _extMsgBox.SetResourceReference(Border.BackgroundProperty, "WarnBgBrush");
        var msgRow = new StackPanel();
        msgRow.Children.Add(_extMsgBox);
        msgRow.Children.Add(_extEnableHost);
        Grid.SetRow(msgRow, 1);
        page.Children.Add(msgRow);

        // ===== Danh sách tiện ích trình duyệt chia theo nhóm =====
        var listGrp = new StackPanel();
        _extList = ExtRowsGroup(listGrp);
        // ExtRowsGroup builds its card inside listGrp, so the card is the first child there.
        _extListCard = (Border)listGrp.Children[0];
        // A WPF element can have only one parent. Adding the card to the stack while listGrp still
        // holds it would throw.
        listGrp.Children.Clear();   // gỡ thẻ khỏi khung tạm để đặt vào trang
        _extEmpty = Muted(new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13.5,
            Margin = new Thickness(4, 12, 4, 12), Visibility = Visibility.Collapsed });
        var stack = new StackPanel();
        stack.Children.Add(_extEmpty);     // hiện khi danh sách rỗng hoặc lọc không ra gì
        stack.Children.Add(_extListCard);
        stack.Children.Add(BuildExtBrowseBox());
        stack.Children.Add(BuildExtWebBox());
        _extScroll = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        Grid.SetRow(_extScroll, 2);
        page.Children.Add(_extScroll);
        _extScroll.SizeChanged += (_, e) => { if (e.HeightChanged) QueueCardSize(); };
        _extScroll.IsVisibleChanged += (_, _) => QueueCardSize();
        // The enable panel may take 30% of the page height, but never less than 120. A 600 px page
        // gives 180, and a 300 px page gives 120.
        page.SizeChanged += (_, e) => _extEnableHost.MaxHeight = Math.Max(120, e.NewSize.Height * 0.3);

        // ===== Chân trang cài: nút cài, thanh thao tác hàng loạt và tóm tắt lựa chọn =====
        var foot = new DockPanel { Margin = new Thickness(0, 8, 0, 12) };
        _extInstall = new Button { Padding = new Thickness(18, 6, 18, 6), MinWidth = 120,
            VerticalAlignment = VerticalAlignment.Center };
        _extInstall.SetResourceReference(StyleProperty, "HubBtnMain");
        SysInfoWpf.Controls.ActionGlyph.Set(_extInstall, "\uE896");
        _extInstall.Click += (_, _) => _ = ExtInstallAsync();
        DockPanel.SetDock(_extInstall, Dock.Right);
        var bulk = BuildExtBulkBar();
        bulk.Margin = new Thickness(0, 0, 8, 0);
        DockPanel.SetDock(bulk, Dock.Left);
        _extSel = Muted(new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 12, 0) });
        foot.Children.Add(_extInstall);
        foot.Children.Add(bulk);
        foot.Children.Add(_extSel);
        Grid.SetRow(foot, 4);
        page.Children.Add(foot);

        BuildExtDetailLayer(page);

        _extPage = page;
        _pickLayer.Children.Add(page);
    }

    private void ShowExtPage(bool on)
    {
        // Ẩn một trang chưa từng dựng thì khỏi dựng nó.
        if (!on && _extPage == null) return;
        EnsureExtPage();
        _extPage!.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        // A scan starts only when no snapshot exists and none is running. Reopening the page
        // reuses the last result.
        if (on && _extSnap == null && !_extBusy) _ = ExtRescanAsync();   // lần đầu mở trang: tự đọc
    }

    private void RenderExtPage()
    {
        EnsureExtPage();
        _pageTitle.Text = PageTitle(L("Tiện ích trình duyệt", "Browser extensions"));
        _pageSub.Text = L(
            "Tiện ích cho Chrome / Edge từ cửa hàng chính thức. Cài xong, lần mở trình duyệt tới sẽ hỏi bạn bật tiện ích.",
            "Chrome / Edge extensions from the official stores. After installing, the browser asks you to enable them the next time it opens.");
        PaintExtGroups();
        PaintExtTargetBox();
        PaintExtList();
    }

    /// <summary>Catalog đổi: bỏ lựa chọn không còn trong danh mục, rồi đọc lại máy và dựng lại trang.</summary>
    private void ExtCatalogChanged()
    {
        // AI registration happens even when the page was never built.
        RegisterExtAi(_catalogModel);
        if (_extPage == null) return;
        // Selections whose id is no longer in the catalog are dropped, so the footer and install
        // never count them.
        _extPicked.RemoveWhere(id => ExtCatalog.All(e => e.Id != id));   // tiện ích mất khỏi danh mục nếu thay đổi
        // Clearing the snapshot makes installed counts show 0 until the new scan finishes.
        _extSnap = null;
        if (IsBrowserExt) { RenderExtPage(); _ = ExtRescanAsync(); }
    }

    private async Task ExtRescanAsync()
    {
        // Only one scan runs at a time. A call made while one is running returns without scanning.
        if (_extBusy) return;
        _extBusy = true;
        _extBusyText = L("Đang kiểm tra Chrome / Edge…", "Checking Chrome / Edge…");
        PaintExtFooter();
        // The catalog is copied on the UI thread so the background scan never reads the live
        // collection.
        var cat = ExtCatalog.ToList();
        // If the scan throws, the error is logged and _extSnap keeps its previous value, which may
        // be null.
        try { _extSnap = await Task.Run(() => BrowserExtSnapshot.TakeMachine(cat)); }
        catch (Exception e) { Diag.Log("InstallHub", "Warn", "browserext scan", e); }
        finally { _extBusy = false; }
        // This code runs after the await on the UI thread, once the busy flag has been cleared.
        InitExtTarget();
        if (IsBrowserExt) RenderExtPage(); else PaintExtFooter();
        // The enable panel is refreshed from the new snapshot only if one is showing.
        if (_extEnableHost.Content is ExtEnablePanel panel) ExtEnableSet(ExtEnablePanel.Accumulate(panel, null, _extSnap));
    }

    private void PaintExtGroups()
    {
        _extGroupSync = true;
        try
        {
            _extGroupBox.Items.Clear();
            Item("", L($"Tất cả ({ExtCatalog.Count})", $"All ({ExtCatalog.Count})"), "puzzle");
            // This sums the lengths of every list in Installed. An extension present in two lists
            // counts twice.
            var installed = _extSnap == null ? 0 : _extSnap.Installed.Values.Sum(l => l.Count);
            Item(ExtGroupInstalled,
                L($"Đã có trên máy ({installed})", $"On this PC ({installed})"),
                "ok");
            if (ExtBrowseLogic.Available(ExtWebConfig))
                Item(ExtGroupStore, L("Khám phá Chrome Web Store", "Browse Chrome Web Store"), "globe");
            foreach (var g in ExtGroups)
            {
                var count = ExtCatalog.Count(e => e.Group == g.Id);
                // Groups with no catalog entries are left out of the box.
                if (count > 0) Item(g.Id, L($"{g.NameVi} ({count})", $"{g.NameEn} ({count})"),
                                    AppIconMap.ExtGroup(g.Id, g.NameEn));
            }
            // Tiện ích thuộc nhóm không có trong danh sách nhóm gom vào mục "Khác".
            var others = ExtCatalog.Count(e => ExtGroups.All(g => g.Id != e.Group));
            if (others > 0) Item("*other", L($"Khác ({others})", $"Other ({others})"), "puzzle");

            var select = _extGroupBox.Items.Cast<ComboBoxItem>()
                .FirstOrDefault(i => i.Tag as string == _extGroup);
            // A filter group that no longer exists falls back to "All", which is the first item.
            if (select == null) _extGroup = "";   // nhóm lọc không còn trong danh sách — về mọi tiện ích
            _extGroupBox.SelectedItem = select ?? _extGroupBox.Items[0];
        }
        finally { _extGroupSync = false; }

        // One entry of the group box: icon and text, the group key in Tag.
        void Item(string key, string text, string icon)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(new Image { Source = SysInfoWpf.Controls.Icons.Get(icon), Width = 16, Height = 16, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
            var item = new ComboBoxItem { Content = row, Tag = key };
            System.Windows.Automation.AutomationProperties.SetName(item, text);
            _extGroupBox.Items.Add(item);
        }
    }

    /// <summary>Thứ tự khóa tiện ích cho truy vấn. Truy vấn rỗng: giữ thứ tự catalog.
    /// Có truy vấn: gộp kết quả tìm cục bộ với các mục khớp ý định, rồi xếp lại cùng
    /// kết quả của trợ lý.</summary>
    private List<string> ExtSearchKeys(string q)
    {
        var entries = BrowserExtSearchEntries();
        // A blank or whitespace-only query keeps catalog order.
        if (q.Trim().Length == 0) return entries.Select(x => x.Key).ToList();
        // Local matches come first and intent hits follow. Distinct keeps the first occurrence, so
        // local order wins.
        var local = BrowserExtLogic.LocalSearch(entries, q)
            .Concat(entries.Where(x => ExtIntentLogic.IntentHit(x.Text, q)).Select(x => x.Key))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        // The assistant gets the trimmed query, while the local search above gets it as typed.
        return Services.AiSearch.SemanticRank.Merge(local, entries.Select(x => x.Key), k => k, ExtAiHits(q.Trim()));
    }

    private void ExtKeepScroll()
    {
        // Giữ vị trí cuộn khi phần trên trang (báo, bật tiện ích) đổi chiều cao.
        if (_extScroll is null || _extScrollPending) return;
        _extScrollPending = true;
        _extScrollKeep = _extScroll.VerticalOffset;
        // Loaded priority runs after the pending layout pass, so ScrollableHeight reflects the new
        // content.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            _extScrollPending = false;
            if (_extScroll is null) return;
            _extScroll.UpdateLayout();
            // The offset is clamped to the new range. If 800 was kept and only 500 can scroll, the
            // view goes to 500.
            _extScroll.ScrollToVerticalOffset(Math.Min(_extScrollKeep, Math.Max(0, _extScroll.ScrollableHeight)));
            _extScroll.InvalidateMeasure();
            (_extScroll.Content as UIElement)?.InvalidateVisual();
        });
    }

    private void ExtEnableSet(ExtEnablePanel panel)
    {
        // The offset must be captured before the content swap changes the height.
        ExtKeepScroll();
        _extEnableHost.Content = panel;
    }
}
