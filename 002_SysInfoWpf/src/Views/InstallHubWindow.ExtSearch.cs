/*
 * Adds two extra kinds of results to the install hub's search: matching app features, and
 * extensions from the whole Chrome Web Store. It also builds the grid cards for these results and
 * for catalog browser extensions. The wanted query in _allWebWant drives AllWebSearchAsync, which
 * runs one store search per query idea, caches the merged hits in _allWebItems with their key in
 * _allWebQuery, and re-renders. WebCandidates and FeatureCandidates then turn cached hits into
 * AppItem objects, reusing them by id, and BuildSpecialCard routes a click to opening a feature,
 * installing an extension or focusing an extension row. The static openers reuse a loaded window
 * when ShowExisting allows it.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using SysInfoWpf.Controls;
using SysInfoWpf.Controls.Wizard;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Ai;
using SysInfoWpf.Services.AiSearch;
using SysInfoWpf.Services.BrowserExt;
using SysInfoWpf.Services.NewPc;
using SysInfoWpf.Services.SoftwareCenter;
using Wpf.Ui.Controls;
using Button = System.Windows.Controls.Button;
using Border = System.Windows.Controls.Border;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using SystemIcons = System.Drawing.SystemIcons;
using Image = System.Windows.Controls.Image;
using ListBox = System.Windows.Controls.ListBox;
using MenuItem = System.Windows.Controls.MenuItem;
using UserControl = System.Windows.Controls.UserControl;

namespace SysInfoWpf.Views;

/// <summary>Cửa sổ duy nhất: cài phần mềm + tiện ích trình duyệt.</summary>
internal sealed partial class InstallHubWindow : Window
{
    // ═════════════════════════════ Tiện ích trình duyệt ═════════════════════════════

    /// <summary>Gợi ý tìm trên toàn bộ Chrome Web Store mỗi khi dừng gõ — không chặn giao diện và không ghi manifest.</summary>
    private async Task AllWebSearchAsync()
    {
        // Nothing is fetched when no query is wanted or when the wanted query already matches the
        // cached one in _allWebQuery, so repeated calls for the same text cost nothing.
        string? q = _allWebWant;
        if (q is null || q == _allWebQuery) return;
        // The earlier run is cancelled, and the new source is stored in the field, so an older run
        // can later see it has been superseded by comparing its local cts with _allWebCts.
        _allWebCts?.Cancel();
        CancellationTokenSource cts = _allWebCts = new();
        // Holds one result list for each query idea whose search returned no error.
        List<List<ExtWebItem>> lists = new();
        try
        {
            // The searches run one after another, one per idea from StoreQueries. An idea that
            // returns an error is skipped while the others still run.
            foreach (string idea in ExtIntentLogic.StoreQueries(q))
            {
                (List<ExtWebItem> all, var err) = await ExtWebFetch.SearchAsync(ExtWebConfig, idea,
                    LanguageManager.IsEnglish, cts.Token);
                // A failed idea only drops its own list. Any other exception is logged silently
                // and still falls through to caching whatever lists were gathered before it.
                if (err == ExtWebError.None) lists.Add(all);
            }
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex) { Diag.Silent("InstallHub.allWeb", ex); }
        // A cancelled or superseded run must not overwrite the cache, because it would replace
        // results belonging to a newer query.
        if (cts.IsCancellationRequested || cts != _allWebCts) return;
        _allWebQuery = q;
        // The cache key and the merged items are set together, so WebCandidates never pairs one
        // query's key with another query's hits. Merge is passed 100 as its limit.
        _allWebItems = ExtIntentLogic.Merge(lists, 100);
        // PH4-12: gõ chữ ngay sau phải thắng — bỏ kết quả cũ nếu có từ khóa mới.
        if (ExtWebSearchLogic.NormalizeQuery(_query.Text) == q && _navKey.Length == 0) Render();
    }

    /// <summary>The "Search everything" card: moves to the top page, whose search (same query) also
    /// covers extensions and the Chrome Web Store.</summary>
    private void RunAllWebSearch() => GoNav("");

    /// <summary>Dãy ứng viên trên toàn bộ Chrome Web Store (ngoài bộ đã duyệt) — bộ lọc chung ở ExtWebSearchLogic.</summary>
    private List<AppItem> WebCandidates(string q, IEnumerable<AppItem> shown)
    {
        // An empty list means no store cards, which is what every early return below gives.
        List<AppItem> list = new();
        string? key = ExtWebSearchLogic.NormalizeQuery(q);
        // Only hits cached for exactly this normalized query are used. Until the background search
        // finishes for new text, no store cards appear, and AllWebSearchAsync re-renders once they
        // arrive.
        if (key is null || key != _allWebQuery) return list;
        if (ExtWebConfig.Mode == ExtSearchMode.Off) return list;
        // Store hits have no install status and no known license. They therefore show only when
        // the status filter accepts the not-installed, not-updatable case and the license filter
        // accepts Unknown.
        if (!Services.HubWorkLogic.MatchStatus(_status, false, false)
            || !Services.HubListLogic.LicenseMatch(LicenseLabel.Unknown, _lic)) return list;
        // The Chrome ids of every catalog extension that has one are passed to Filter as its
        // installed list. Entries with an empty ChromeId are left out.
        List<string> installed = ExtCatalog.Where(e => e.ChromeId.Length > 0).Select(e => e.ChromeId).ToList();
        // Chrome ids of extensions already shown in the list, compared ordinally (case-sensitive).
        HashSet<string> have = new(shown.Where(a => a.Ext is not null && a.Ext.ChromeId.Length > 0)
            .Select(a => a.Ext!.ChromeId), StringComparer.Ordinal);
        // Filter is given the cached hits, the search config, the id list and 30 as its limit.
        IEnumerable<ExtWebItem> hits = ExtWebSearchLogic.Filter(_allWebItems, ExtWebConfig, installed, 30)
            // PH4-13: tiện ích đã duyệt hiển thị ở phần trên — không lặp lại theo Web Store.
            .Where(x => !have.Contains(x.Id));
        // At most 8 store cards are added, taken in the order Filter returns them.
        foreach (ExtWebItem it in hits.Take(8))
        {
            // Each store id keeps one AppItem across renders. Its fields are refreshed, and Card
            // is reset to null so a fresh card is built. The "web:" prefix keeps these ids apart
            // from catalog ids.
            if (!_webItems.TryGetValue(it.Id, out AppItem? a)) _webItems[it.Id] = a = new AppItem();
            a.Web = it;
            a.Id = "web:" + it.Id;
            a.Name = it.Name;
            a.Card = null;
            list.Add(a);
        }
        return list;
    }

    /// <summary>Cài tiện ích đã duyệt hoặc tiện ích từ Chrome Web Store theo ô Cài vào.</summary>
    private async Task ExtAllInstallAsync(BrowserExtension? approved, ExtWebItem? web)
    {
        // Returns at once while another extension operation is flagged busy.
        if (_extBusy) return;
        // A scan runs only when no snapshot exists yet. If the snapshot is still null afterwards,
        // nothing is installed.
        if (_extSnap is null) await ExtRescanAsync();
        if (_extSnap is null) return;
        // Moves to the extension page and makes sure it is built, and rendered when it is the
        // active page, before any install starts.
        GoNav(ExtNavKey);
        EnsureExtPage();
        if (IsBrowserExt) RenderExtPage();
        // Store items install to the targets from ExtWebTargets and skip the catalog selection
        // entirely.
        if (web is not null) { await ExtWebInstallAsync(web, ExtWebTargets()); return; }
        if (approved is null) return;
        // The selection is replaced with just this extension, so any earlier picks on the
        // extension page are dropped before ExtInstallAsync runs.
        _extPicked.Clear();
        _extPicked.Add(approved.Id);
        await ExtInstallAsync(null);
    }

    // Một nút “Cài vào <mục tiêu hiện tại>” tái dùng cho tiện ích đã duyệt và tiện ích từ Chrome Web Store.
    private string ExtTargetNames() => NewPcBrowserExt.BrowserNames(BrowserExtTarget.BrowsersOf(_extTarget));

    private Button ExtAllInstallButton(string name, Action go)
    {
        // The target names are read once when the button is built. If the target changes later,
        // the label stays stale until the card is rebuilt.
        string to = ExtTargetNames();
        var b = new Button
        {
            Content = L("Cài vào " + to, "Install to " + to),
            Padding = new(12, 4, 12, 4),
            FontSize = 12.5,
            Margin = new(0, 6, 0, 0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            ToolTip = L("Cài theo ô Cài vào của trang Tiện ích trình duyệt.",
                        "Installs to the browser chosen in Install into on the Browser extensions page."),
        };
        // A resource reference is used instead of a fixed style, so theme changes reach existing
        // buttons.
        b.SetResourceReference(FrameworkElement.StyleProperty, "HubBtnSoft");
        ActionGlyph.Set(b, "\uE896");
        // The accessible name includes the item name, so screen readers can tell apart the
        // identical visible labels on several cards.
        AutomationProperties.SetName(b, L("Cài " + name + " vào " + to, "Install " + name + " to " + to));
        // The card passes in the action, so one button serves both catalog and store installs.
        b.Click += (_, _) => go();
        return b;
    }

    // ═══════════════════ Tìm kiếm: chức năng của EVVOVO ═══════════════════

    /// <summary>Tối đa 4 chức năng của EVVOVO khớp truy vấn; gợi ý chỉ từ AI phải đạt ngưỡng điểm.
    /// Chức năng Cài không có mục đích bị bỏ qua.</summary>
    private List<AppItem> FeatureCandidates(string q)
    {
        List<AppItem> list = new();
        // Queries that SemanticRank judges not worth asking give no feature results at all.
        if (!SemanticRank.WorthAsking(q)) return list;
        List<FeatureHit> hits;
        try
        {
            // Install-kind entries are only accepted when they have a target. The callback
            // re-renders for late results, but only if the query text is unchanged and the top
            // page is still active. 8 is passed as the hit count.
            hits = FeatureOpener.Hits(q,
                e => e.Kind != FeatureKind.Install || e.Target.Length > 0,
                () => { if (_query.Text.Trim() == q && _navKey.Length == 0) Render(); }, 8);
        }
        catch (Exception ex) { Diag.Silent("Hub.FeatureSearch", ex); return list; }
        // Hits that came only from AI must score at least 0.55; for example, an AI-only hit at 0.5
        // is dropped while a normal hit at 0.3 stays. Then at most 4 are kept.
        foreach (FeatureHit h in hits.Where(h => !h.AiOnly || h.Score >= 0.55).Take(4))
        {
            // Feature items are reused by entry key, like the store items, and take a "feat:" id
            // prefix.
            if (!_featItems.TryGetValue(h.Entry.Key, out AppItem? a)) _featItems[h.Entry.Key] = a = new AppItem();
            a.Feature = h.Entry;
            a.Id = "feat:" + h.Entry.Key;
            a.Name = h.Entry.Title(LanguageManager.IsEnglish);
            a.Card = null;
            list.Add(a);
        }
        return list;
    }

    /// <summary>Mở chức năng: Cài phần mềm → chuyển tới mục nav; Máy mới → cài một chạm; còn lại mở qua FeatureOpener.</summary>
    private void OpenFeature(FeatureEntry e)
    {
        // Install features normally name a nav key. The special target "*newpc" is routed to the
        // one-click new-PC install instead of navigation.
        if (e.Kind == FeatureKind.Install)
        {
            if (e.Target == "*newpc") { OneClickNewPc(); return; }
            GoNav(e.Target);
            return;
        }
        // Features of kind NewPc take the same one-click path. Every other kind is opened by
        // FeatureOpener.
        if (e.Kind == FeatureKind.NewPc) { OneClickNewPc(); return; }
        FeatureOpener.Open(this, e);
    }

    /// <summary>Ô vuông biểu tượng của chức năng.</summary>
    private Border FeatureIcon(FeatureEntry e)
    {
        // A 48-pixel rounded box with a centred 26-pixel icon, top-aligned so it stays put beside
        // multi-line text.
        var box = new Border
        {
            Width = 48, Height = 48, CornerRadius = new(10), VerticalAlignment = System.Windows.VerticalAlignment.Top,
            Child = new Image
            {
                Source = Icons.Get(FeatureOpener.IconOf(e)), Width = 26, Height = 26,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            }
        };
        // Uses a resource reference so the background follows theme changes.
        box.SetResourceReference(Border.BackgroundProperty, "Surface2Brush");
        return box;
    }

    /// <summary>Thẻ card chế độ Lưới: tiêu đề + (web: lượt tải • đánh giá) + huy hiệu + nút cài → WithIcon thêm ô vuông.</summary>
    private Border BuildSpecialCard(AppItem a)
    {
        // The right margin keeps text clear of the card edge; WithIcon later puts the icon box
        // beside this stack.
        var c = new StackPanel { Margin = new(0, 0, 8, 0) };
        FrameworkElement content;
        // The branches are checked in order: feature, then "search all", then store hit, then
        // catalog extension. Any item that reaches the last branch must carry Ext.
        if (a.Feature is { } e)
        {
            bool en = LanguageManager.IsEnglish;
            c.Children.Add(new TextBlock
            {
                Text = e.Title(en), FontSize = 15, FontWeight = FontWeights.Bold,
                TextWrapping = System.Windows.TextWrapping.Wrap, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis, MaxHeight = 42,
            });
            // The description and its tooltip are added only when the entry has text for the
            // current language.
            string desc = e.Desc(en);
            if (desc.Length > 0)
                c.Children.Add(Muted(new TextBlock
                {
                    Text = desc, FontSize = 12.5, Margin = new(0, 3, 0, 0),
                    TextWrapping = System.Windows.TextWrapping.Wrap, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                    MaxHeight = 36, ToolTip = desc,
                }));
            // The pills show the feature group and the entry's kind label.
            var pillRow = new WrapPanel { Margin = new(0, 6, 0, 0) };
            pillRow.Children.Add(WizardLook.Pill(FeatureOpener.GroupName, "HubPillNeutralBg", "HubPillNeutralFg"));
            Border kind = WizardLook.Pill(FeatureOpener.KindLabel(e.Kind), "HubPillNeutralBg", "HubPillNeutralFg");
            kind.Margin = new(6, 0, 0, 0);
            pillRow.Children.Add(kind);
            c.Children.Add(pillRow);
            content = WithIcon(FeatureIcon(e), c);
        }
        else if (a.SuggestAll)
        {
            c.Children.Add(new TextBlock
            {
                Text = a.Name, FontSize = 15, FontWeight = FontWeights.Bold,
                TextWrapping = System.Windows.TextWrapping.Wrap,
            });
            // The message uses the query text as it was at build time. It changes only when the
            // card is rebuilt.
            c.Children.Add(Muted(new TextBlock
            {
                Text = L("Nhóm này có ít kết quả cho “" + _query.Text.Trim() + "”. Bấm để tìm trong mọi phần mềm và tiện ích trình duyệt.",
                         "This group has few results for “" + _query.Text.Trim() + "”. Click to search all software and browser extensions."),
                FontSize = 12.5, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new(0, 4, 0, 0),
            }));
            // This card has no icon, so the stack is used directly.
            content = c;
        }
        else if (a.Web is { } it)
        {
            bool en = LanguageManager.IsEnglish;
            c.Children.Add(new TextBlock
            {
                Text = it.Name, FontSize = 15, FontWeight = FontWeights.Bold,
                TextWrapping = System.Windows.TextWrapping.Wrap, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                MaxHeight = 42,
            });
            // Stats may come back empty, for example with no rating or user count, and then no
            // line is added.
            string stats = ExtWebSearchLogic.Stats(it.Rating, it.Users, en);
            if (stats.Length > 0)
                c.Children.Add(Muted(new TextBlock { Text = stats, FontSize = 12.5, Margin = new(0, 2, 0, 0) }));
            if (it.Description.Length > 0)
                c.Children.Add(new TextBlock
                {
                    Text = it.Description, FontSize = 12.5, Margin = new(0, 3, 0, 0),
                    TextWrapping = System.Windows.TextWrapping.NoWrap, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                    ToolTip = it.Description,
                });
            var pillRow = new WrapPanel { Margin = new(0, 6, 0, 0) };
            pillRow.Children.Add(WizardLook.Pill(L("Tiện ích", "Extension"), "HubPillNeutralBg", "HubPillNeutralFg"));
            Border src = WizardLook.Pill("Chrome Web Store", "HubPillNeutralBg", "HubPillNeutralFg");
            src.Margin = new(6, 0, 0, 0);
            pillRow.Children.Add(src);
            c.Children.Add(pillRow);
            // Store hits not marked curated get a warning line in the warning brush.
            if (!it.Curated)
            {
                var warn = new TextBlock
                {
                    Text = L("Chưa qua EVVOVO duyệt", "Not reviewed by EVVOVO"),
                    FontSize = 12, Margin = new(0, 4, 0, 0),
                };
                warn.SetResourceReference(TextBlock.ForegroundProperty, "WarnBrush");
                c.Children.Add(warn);
            }
            // The install task is started and not awaited, so the click handler returns at once.
            c.Children.Add(ExtAllInstallButton(it.Name, () => _ = ExtAllInstallAsync(null, it)));
            content = WithIcon(ExtWebIcon(it.IconUrl, 48), c);
        }
        else
        {
            // Catalog extensions show publisher and description only when these are non-empty.
            BrowserExtension ext = a.Ext!;
            c.Children.Add(new TextBlock
            {
                Text = ext.DisplayName, FontSize = 15, FontWeight = FontWeights.Bold,
                TextWrapping = System.Windows.TextWrapping.Wrap, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                MaxHeight = 42,
            });
            if (ext.Publisher.Length > 0)
                c.Children.Add(Muted(new TextBlock
                {
                    Text = ext.Publisher, FontSize = 12.5, Margin = new(0, 2, 0, 0),
                    TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                }));
            string desc = BrowserExtLogic.Description(ext, LanguageManager.IsEnglish);
            if (desc.Length > 0)
                c.Children.Add(new TextBlock
                {
                    Text = desc, FontSize = 12.5, Margin = new(0, 3, 0, 0),
                    TextWrapping = System.Windows.TextWrapping.NoWrap, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                    ToolTip = desc,
                });
            Border kind = WizardLook.Pill(L("Tiện ích", "Extension"), "HubPillNeutralBg", "HubPillNeutralFg");
            kind.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            kind.Margin = new(0, 6, 0, 0);
            c.Children.Add(kind);
            // Items in _aiOnly get the AI suggestion tag.
            if (_aiOnly.Contains(a))
            {
                Border chip = AiLook.SuggestionTag();
                chip.Margin = new(0, 5, 0, 0);
                c.Children.Add(chip);
            }
            // Extensions that use a zip package get no direct install button. The card click still
            // opens the extension page.
            if (!ext.UsesZip)
                c.Children.Add(ExtAllInstallButton(ext.DisplayName, () => _ = ExtAllInstallAsync(ext, null)));
            content = WithIcon(ExtIcon(ext.IconUrl, 48), c);
        }
        // The minimum height shrinks from 132 to 62 in compact mode. The width is fixed at 370.
        var card = new PickCard
        {
            Width = 370, MinHeight = _compact ? 62 : 132,
            Child = content, Cursor = Cursors.Hand,
        };
        // Pad is set to the same thickness as Padding.
        card.Pad = card.Padding = new Thickness(16, 14, 16, 12);
        // Focus is enabled so keyboard users can reach the card and trigger it with Enter or
        // Space.
        card.Focusable = true;
        // The accessible name follows the same branch order as the content, so each kind reads
        // with its own prefix.
        string aria = a.Feature is not null ? L("Trong EVVOVO: " + a.Name, "In EVVOVO: " + a.Name)
            : a.SuggestAll ? a.Name
            : a.Web is not null ? L("Tiện ích " + a.Web.Name + " trên Chrome Web Store", "Extension " + a.Web.Name + " on the Chrome Web Store")
            : L("Tiện ích " + a.Ext!.Name, "Extension " + a.Ext!.Name);
        AutomationProperties.SetName(card, aria);
        card.ToolTip = a.Feature is not null ? L("Chức năng của EVVOVO — bấm để mở", "A EVVOVO feature — click to open")
            : a.SuggestAll ? null
            : a.Web is not null ? L("Tiện ích trên Chrome Web Store — bấm để cài theo ô Cài vào",
                                    "Extension on the Chrome Web Store — click to install to the browser in Install into")
            : L("Tiện ích trình duyệt — bấm để mở trang Tiện ích trình duyệt",
                "Browser extension — click to open the Browser extensions page");
        // A mouse click takes the same routes, in the same order, as the keyboard handler below.
        // Keep the two in step when adding a kind.
        card.MouseLeftButtonUp += (_, _) =>
        {
            if (a.SuggestAll) RunAllWebSearch();
            else if (a.Feature is { } f) OpenFeature(f);
            else if (a.Web is { } w) _ = ExtAllInstallAsync(null, w);
            else FocusExtension(a.Ext!.Id);
        };
        card.KeyDown += (_, kb) =>
        {
            // Only Enter and Space act, and only those are marked handled, so other keys such as
            // Tab still move focus.
            if (kb.Key != Key.Enter && kb.Key != Key.Space) return;
            if (a.SuggestAll) RunAllWebSearch();
            else if (a.Feature is { } f) OpenFeature(f);
            else if (a.Web is { } w) _ = ExtAllInstallAsync(null, w);
            else FocusExtension(a.Ext!.Id);
            kb.Handled = true;
        };
        // Hover repaints pass a.Tentative, while the first paint below passes false for it.
        card.MouseEnter += (_, _) => card.PaintFrame(false, a.Tentative, true);
        card.MouseLeave += (_, _) => card.PaintFrame(false, a.Tentative, false);
        card.PaintFrame(false, false, false);
        return card;
    }

    /// <summary>Tiện ích theo id: chuyển tới trang Tiện ích trình duyệt rồi cuộn + nhấp nháy viền <paramref name="id"/>;
    /// chưa có trong catalog thì ghi nhớ để mở khi sẵn sàng — cũng dùng cho bấm kết quả tìm kiếm.</summary>
    internal void FocusExtension(string? id)
    {
        // Null or empty ids are ignored.
        if (string.IsNullOrEmpty(id)) return;
        // An id not yet in the catalog is stored in _focusExtWhenReady. FocusExtIfRequested
        // retries it once the catalog contains it.
        if (ExtCatalog.All(e => e.Id != id)) { _focusExtWhenReady = id; return; }
        GoNav(ExtNavKey);
        EnsureExtPage();
        // The group and search filters are cleared so the target row is not filtered out. The
        // search timer is stopped so a pending search cannot filter the list again afterwards.
        _extGroup = "";
        if (_extSearch!.Text.Length > 0) { _extSearch.Text = ""; _extSearchTimer!.Stop(); }
        _extAddAll = true;
        if (IsBrowserExt) RenderExtPage();
        // Chờ tới khi dòng được dựng rồi mới cuộn + tô viền.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // The row may still be missing, for example if rendering did not produce it. Then
            // nothing is highlighted.
            if (!_extRowOf.TryGetValue(id, out Border? row) || row is null) return;
            row.BringIntoView();
            row.BorderThickness = new(2);
            row.SetResourceReference(Border.BorderBrushProperty, "HubAccentBrush");
            // The accent border lasts 2.5 seconds. After that the thickness goes back to 1, with
            // the border brush matching grid or list view.
            var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
            t.Tick += (_, _) =>
            {
                t.Stop();
                row.BorderThickness = new(1);
                row.SetResourceReference(Border.BorderBrushProperty,
                    GridView ? "HubCardBorderBrush" : "LineBrush");
            };
            t.Start();
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>Nếu tiện ích chờ focus đã có trong catalog, mở sau khi danh sách hiện tại được dựng.</summary>
    private void FocusExtIfRequested()
    {
        // Returns when nothing is pending or the id is still absent from the catalog, leaving the
        // request stored.
        string? id = _focusExtWhenReady;
        if (id is null || ExtCatalog.All(e => e.Id != id)) return;
        // The pending id is cleared before the call, so FocusExtension does not store it again.
        _focusExtWhenReady = null;
        // Background priority runs the focus after the current list has finished building.
        Dispatcher.BeginInvoke(new Action(() => FocusExtension(id)), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>Mở cửa sổ ở mục nav <paramref name="key"/>: dùng lại cửa sổ hiện có nếu đang mở.</summary>
    internal static void OpenNav(Window owner, string? key)
    {
        // A null key becomes the top page.
        key ??= "";
        InstallHubWindow? cur = Current;
        // A loaded window is reused only when ShowExisting succeeds. Otherwise a new window is
        // created.
        if (cur is not null && cur.IsLoaded && ShowExisting()) { cur.GoNav(key); return; }
        // The license check applies only to creating a new window; a reused window skips it.
        if (!Services.Licensing.ShopLicenseUi.EnsureAllowed(owner, "tools.page.repair")) return;
        try
        {
            // GoNav runs before Show, so the window opens directly on the requested page.
            var w = new InstallHubWindow(owner);
            w.GoNav(key);
            w.Show();
        }
        catch (Exception ex)
        {
            // Failures while creating or showing the window are logged and reported in an error
            // dialog instead of propagating.
            Diag.Log("InstallHub", "Error", "open-nav " + key, ex);
            AppDialog.Show(owner,
                L("Không mở được cửa sổ Cài phần mềm. Chi tiết lỗi đã ghi vào nhật ký chẩn đoán.",
                  "Could not open the Install Software window. The error details were written to the diagnostic log."),
                "EVVOVO", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>Cửa sổ tiện ích trình duyệt: dùng lại cửa sổ hiện có, mở ở trang Tiện ích trình duyệt.</summary>
    internal static void OpenBrowserExtension(Window owner, string id)
    {
        InstallHubWindow? cur = Current;
        // An open window jumps to the extension at once, and FocusExtension remembers the id if
        // the catalog is not loaded yet.
        if (cur is not null && cur.IsLoaded && ShowExisting()) { cur.FocusExtension(id); return; }
        if (!Services.Licensing.ShopLicenseUi.EnsureAllowed(owner, "tools.page.repair")) return;
        // A new window starts with the id pending, so FocusExtIfRequested can focus it once the
        // catalog contains it.
        try { new InstallHubWindow(owner) { _focusExtWhenReady = id }.Show(); }
        catch (Exception ex)
        {
            Diag.Log("InstallHub", "Error", "open-ext", ex);
            AppDialog.Show(owner,
                L("Không mở được cửa sổ Cài phần mềm. Chi tiết lỗi đã ghi vào nhật ký chẩn đoán.",
                  "Could not open the Install Software window. The error details were written to the diagnostic log."),
                "EVVOVO", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Only items that are both selected and selectable count as picked.
    /// </summary>
    private List<AppItem> Picked() => AllItems().Where(a => a.Selected && a.Selectable).ToList();
    /// <summary>
    /// Builds an order-independent key for a pick set: each item becomes id@version plus ":d" for
    /// direct, ":s" for store or ":w" otherwise, sorted case-insensitively. For example, b with
    /// version 2 on ":w" and a with version 1 direct give "a@1:d|b@2:w". With no catalog, the
    /// version part is empty.
    /// </summary>
    private static string Signature(IEnumerable<AppItem> pick) => string.Join("|", pick.Select(a => a.Id + "@" + a.Catalog?.ApprovedVersion + (a.Direct ? ":d" : a.Catalog?.Store == true ? ":s" : ":w")).OrderBy(s => s, StringComparer.OrdinalIgnoreCase));

    /// <summary>Ngôn ngữ cài đọc qua <see cref="HubPrefs"/> (pref "hub.install_locale");
    /// đọc một lần rồi giữ lại, không có prefs hoặc chưa lưu → "".</summary>
    private string LocalePref => _localePref ??= HubPrefs?.Get<string>("hub.install_locale", null) ?? "";

}
