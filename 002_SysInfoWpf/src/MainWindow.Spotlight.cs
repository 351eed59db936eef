/*
 * Builds the main window's central spotlight search and the RAM slot view shown above the spec
 * table. The spotlight side creates a SpotlightOptions object whose callbacks merge ranked pages
 * and tools, ranked browser extensions and a spec-filter row. `_mainSpot` holds the latest options
 * so late AI or catalog results can trigger a re-search. `_spotClosedAt` records when the
 * spotlight closed so that focus returning to the search box does not reopen it at once. The RAM
 * side hides the "Thanh RAM" rows of the info grid and builds a slot board plus module cards from
 * `Collector` data. `_ramSource` remembers which module list the cards were built from so they are
 * not rebuilt needlessly.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using SysInfoWpf.Controls;
using SysInfoWpf.Models;
using SysInfoWpf.Services;
using SysInfoWpf.Views;

namespace SysInfoWpf;

public partial class MainWindow : Window
{
    // ---------------- Spotlight tìm kiếm trung tâm ----------------

    /// <summary>Dựng spotlight của cửa sổ chính: tìm trang, công cụ, tinh chỉnh, và lọc thông số máy.</summary>
    private SysInfoWpf.Controls.SpotlightOptions BuildMainSpotlight()
    {
        // Search and Suggestions are lambdas over instance methods, so each keystroke or chip
        // change re-reads the current language and data. Closed stamps the UTC close time, which
        // OpenSpotlightFromBox compares against its 500 ms guard.
        SysInfoWpf.Controls.SpotlightOptions opt = new()
        {
            Placeholder = LanguageManager.IsEnglish
                ? "Search pages, tools, tweaks, specs…"
                : "Tìm trang, công cụ, tinh chỉnh, thông số… (vd: pin, ổ cứng, máy in)",
            Chips = MainSpotlightChips,
            Search = (q, chip) => MainSpotlightSearch(q, chip),
            Suggestions = chip => MainSpotlightSuggestions(chip),
            DidYouMean = q => ToolsSearchCore.Suggest(q, 4),
            AiSource = "app.features",
            Closed = () => _spotClosedAt = DateTime.UtcNow
        };
        // Each build replaces the stored options, so RefreshMainSpot only reaches the most
        // recently opened spotlight.
        _mainSpot = opt;                                // giữ tham chiếu để refresh khi kết quả thêm đến muộn
        return opt;
    }

    /// <summary>Yêu cầu spotlight tìm lại một lần (dùng khi xếp hạng AI hoặc danh sách tiện ích đến muộn).</summary>
    private void RefreshMainSpot() => _mainSpot?.RequestRefresh?.Invoke();

    /// <summary>
    /// Ứng viên <b>tiện ích mở rộng</b> trên cửa sổ chính, đã xếp hạng: bấm vào là mở ngay tiện ích đó.
    /// </summary>
    private List<(SpotlightItem Item, double Score)> SpotlightExtItems(string q)
    {
        // The list pairs each item with its raw score so MainSpotlightSearch can weigh extensions
        // against feature hits.
        List<(SpotlightItem, double)> outs = new();
        // Catalog đọc từ bộ nhớ — chưa có thì trả rỗng.
        Services.SoftwareCenter.SoftwareCatalog cat = Services.Ai.SemanticSearchService.CachedCatalog();
        // Returns empty when the catalog is not cached yet, has no extensions, or SemanticRank
        // judges the query not worth an AI lookup.
        if (cat == null || cat.BrowserExtensions.Count == 0 || !Services.AiSearch.SemanticRank.WorthAsking(q))
            return outs;
        bool en = LanguageManager.IsEnglish;
        var groups = cat.BrowserExtensionGroups;   // nhóm tiện ích trong catalog
        // RefreshMainSpot is handed over as the callback, so AI scores that arrive later cause one
        // more search pass; when no result exists yet, ai?.Scores passes null to the ranker.
        Services.AiSearch.AiResult ai = Services.Ai.SemanticSearchService.Instance.Result("hub.browserext",
            q, RefreshMainSpot);
        // Each extension is ranked on its name, its localized description, its toolbar hits
        // translated through the catalog groups, and the AI scores under the "hub.browserext" key.
        List<(Services.BrowserExt.BrowserExtension Ext, double Score)> scored =
            Services.AiSearch.FeatureRank.RankExternal(q, cat.BrowserExtensions, x => x.Name, x => Services.BrowserExt.BrowserExtLogic.Description(x, en),
                x => Services.BrowserExt.BrowserExtLogic.ToolbarHits.Translate(x, groups),
                ai?.Scores, "hub.browserext", 6);
        foreach ((Services.BrowserExt.BrowserExtension ext, double raw) in scored)
        {
            // Copying the id means the Open closure captures only the string, not the extension
            // object.
            string id = ext.Id;                         // mở đúng tiện ích đằng sau kết quả đó
            outs.Add((new SpotlightItem
            {
                Title = ext.Name,
                Subtitle = Services.BrowserExt.BrowserExtLogic.Description(ext, en),
                IconKey = "puzzle",
                Group = en ? "Browser extensions" : "Tiện ích trình duyệt",
                Badge = en ? "Extension" : "Tiện ích",
                Open = () => InstallHubWindow.OpenBrowserExtension(this, id)
            }, raw));
        }
        return outs;
    }

    /// <summary>Bộ lọc kết quả theo mục đã chọn trên hàng chip.</summary>
    private static Func<Services.AiSearch.FeatureEntry, bool> ChipFilter(string chip) => chip switch
    {
        "Trang" => e => e.Kind == Services.AiSearch.FeatureKind.Page,
        "Công cụ" => e => e.Kind != Services.AiSearch.FeatureKind.Page,
        _ => null
    };

    /// <summary>Tìm: trang + công cụ + tiện ích trình duyệt, cộng dòng lọc thông số.</summary>
    private List<SpotlightItem> MainSpotlightSearch(string q, string chip)
    {
        List<SpotlightItem> outs = new();
        bool en = LanguageManager.IsEnglish;
        // Feature hits come back already filtered by chip, with at most 12 requested;
        // RefreshMainSpot again lets late ranking data re-run the search.
        List<Services.AiSearch.FeatureHit> hits = FeatureOpener.Hits(q, ChipFilter(chip), RefreshMainSpot, 12);
        // Extensions are only searched under the "Tất cả" chip; other chips get an empty list and
        // therefore a threshold of 0 below.
        List<(SpotlightItem it, double score)> ext = chip == "Tất cả" ? SpotlightExtItems(q) : new();
        // KeepBeside receives the first extension's score, or 0 when there are none. Result order
        // is feature hits, then extensions, then the spec-filter row.
        foreach (Services.AiSearch.FeatureHit h in Services.AiSearch.FeatureRank.KeepBeside(hits, ext.Count > 0 ? ext[0].score : 0))
            outs.Add(FeatureOpener.ToSpotlight(this, h));
        outs.AddRange(ext.Select(x => x.it));
        // Lọc thông số máy: giữ bộ lọc nhanh hiện có của layout chính.
        if (chip == "Tất cả" && q.Length >= 2)
        {
            string query = q;
            outs.Add(new SpotlightItem
            {
                Title = en ? $"Filter specs for “{q}”" : $"Lọc thông số máy theo “{q}”",
                Subtitle = en ? "Shows matching rows in the current page" : "Hiện các dòng thông số khớp trong trang hiện tại",
                IconKey = "search", Group = en ? "Specs" : "Thông số",
                Open = () =>
                {
                    // Writing into TxtSearch hands the query to the main layout's quick filter.
                    // The caret is moved to the end of the text, and any failure is logged quietly
                    // rather than thrown from the spotlight.
                    try { TxtSearch.Text = query; TxtSearch.CaretIndex = query.Length; }
                    catch (Exception ex) { Diag.Silent("Spotlight.Filter", ex); }
                }
            });
        }
        return outs;
    }

    /// <summary>Hiện mặc định: trang thông dụng + công cụ nổi bật.</summary>
    private List<SpotlightItem> MainSpotlightSuggestions(string chip)
    {
        List<SpotlightItem> outs = new();
        bool en = LanguageManager.IsEnglish;
        // Page suggestions appear for every chip except "Công cụ".
        if (chip != "Công cụ")
        {
            // These keys are fixed and shown in this order. A key with no entry in _titles is
            // skipped, a missing description becomes "" and a missing icon falls back to "info".
            string[] keys = { "sum", "cpu", "gpu", "ram", "sto", "disp", "pwr", "sens" };
            foreach (string k in keys)
            {
                if (_titles.TryGetValue(k, out string? t))
                {
                    _descs.TryGetValue(k, out string? d);
                    _icons.TryGetValue(k, out string? ic);
                    // Local copy so each Open closure shows its own page.
                    string key = k;
                    outs.Add(new SpotlightItem
                    {
                        Title = t, Subtitle = d ?? "", IconKey = ic ?? "info",
                        Badge = en ? "Page" : "Trang",
                        Open = () => ShowPage(key)
                    });
                }
            }
        }
        // Tool suggestions are always fetched for "Tất cả" and then trimmed: 10 under the "Công
        // cụ" chip, 5 when mixed with pages.
        if (chip != "Trang")
            outs.AddRange(ToolsWindow.SpotlightSuggestions("Tất cả", OpenToolsEntry).Take(chip == "Công cụ" ? 10 : 5));
        return outs;
    }

    /// <summary>
    /// Callback used by ToolsWindow suggestions; a null entry is ignored and any exception is
    /// logged silently.
    /// </summary>
    private void OpenToolsEntry(ToolsSearchCore.SearchEntry? entry)
    {
        if (entry == null) return;
        try
        {
            // A "WebTest" entry runs the main window's web-test button handler directly; every
            // other action goes through ToolsWindow.ShowForEntry.
            if (entry.Action == "WebTest")               // chạy thẳng — đừng bắt mở cửa sổ thủ thuật
            {
                BtnWebTest_Click(this, new RoutedEventArgs());
                return;
            }
            ToolsWindow.ShowForEntry(this, entry);
        }
        catch (Exception ex) { Diag.Silent("MainWindow.SpotlightTools", ex); }
    }

    /// <summary>Trang tìm thấy ở Store: đưa cửa sổ lên trước rồi hiện đúng trang, không mở thêm bản thứ hai.</summary>
    internal void OpenPageFromSearch(string key)
    {
        // An empty or null key does nothing.
        if (string.IsNullOrEmpty(key)) return;
        try
        {
            // A minimized window is restored before Activate. ShowPage sits outside the try, so it
            // still runs if restoring or activating fails.
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
        }
        catch (Exception ex) { Diag.Silent("MainWindow.PageFromSearch", ex); }
        ShowPage(key);
    }

    /// <summary>Mở spotlight từ ô tìm (bỏ qua nếu spotlight vừa đóng dưới 500 ms).</summary>
    private void OpenSpotlightFromBox()
    {
        // Guard window: if Closed stamped _spotClosedAt at time t and focus lands on the box at
        // t+200 ms, this returns early; at t+600 ms it opens.
        if ((DateTime.UtcNow - _spotClosedAt).TotalMilliseconds < 500) return;
        // The box's current text, trimmed and with null treated as empty, seeds the spotlight
        // query.
        string seed = (TxtSearch.Text ?? "").Trim();
        try
        {
            // Focus is cleared from the window's focus scope and from the keyboard before the
            // spotlight appears.
            FocusManager.SetFocusedElement(this, null);
            Keyboard.ClearFocus();
            // Fresh options are built on every open, which also replaces _mainSpot.
            SysInfoWpf.Controls.SpotlightSearch.Show(this, BuildMainSpotlight(), seed);
        }
        catch (Exception ex) { Diag.Silent("MainWindow.SearchBox", ex); }
    }

    // Bấm chuột vào ô tìm luôn mở spotlight, bỏ qua khoảng chờ sau khi đóng.
    private void TxtSearch_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Marking the event handled keeps the TextBox from processing the click. Resetting the
        // stamp to MinValue makes the elapsed time huge, so the 500 ms guard always passes for a
        // click.
        e.Handled = true;
        _spotClosedAt = DateTime.MinValue;
        OpenSpotlightFromBox();
    }

    private void TxtSearch_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Ignored while the window is not loaded or not active. The open is queued at Input
        // priority so it runs after the current focus change finishes, and it still goes through
        // the 500 ms guard.
        if (!IsLoaded || !IsActive) return;
        Dispatcher.BeginInvoke(new Action(OpenSpotlightFromBox), DispatcherPriority.Input);
    }

    // ---------- Chế độ xem khe RAM ----------
    private void InitRamView()
    {
        PreviewKeyDown += RamOverlay_PreviewKeyDown;          // Esc đóng panel chi tiết (khi đang mở)
    }

    // Dòng thuộc cụm "Thanh RAM" trong bảng thông số.
    private static bool IsRamStickSection(object? o) =>
        o is InfoRow row && row.Section?.StartsWith("Thanh RAM", StringComparison.Ordinal) == true;

    /// <summary>
    /// The view is only used when switched on and at least one module exists; a null module list
    /// counts as empty.
    /// </summary>
    private void ShowRamView(bool on)
    {
        IReadOnlyList<RamModuleInfo> mods = Collector.RamModules ?? new RamModuleInfo[0];
        bool use = on && mods.Count > 0;
        // Ẩn cụm dòng "Thanh RAM" khỏi bảng lúc bật — thanh RAM dựng riêng từ RamModules.
        if (InfoGrid.ItemsSource is ListCollectionView stickView)
        {
            if (use)
            {
                // The hiding filter is only installed when the view has no filter yet. Switching
                // off clears whatever filter is set.
                if (stickView.Filter == null) stickView.Filter = o => !IsRamStickSection(o);
            }
            else if (stickView.Filter != null) stickView.Filter = null;   // tắt công tắc → trả lại y như trước
        }
        // When the view is off or has no modules, the strip collapses, the detail panel closes and
        // nothing else runs.
        RamStrip.Visibility = use ? Visibility.Visible : Visibility.Collapsed;
        if (!use)
        {
            CloseRamDetail();
            return;
        }
        // The glance panel is hidden whenever the RAM strip is shown.
        GlancePanel.Visibility = Visibility.Collapsed;
        // Cards are rebuilt only for a different module list instance or an empty card panel, so
        // toggling on again with the same list keeps the existing cards.
        if (!ReferenceEquals(_ramSource, mods) || RamCards.Children.Count == 0) BuildRamStrip(mods);
        // Cập nhật số dòng đang hiện sau khi lọc.
        if (InfoGrid.ItemsSource is ListCollectionView v)
            TxtCount.Text = LanguageManager.T(v.Count == 1 ? "hdr.props.1" : "hdr.props", v.Count);
    }

    /// <summary>
    /// Records the source list, clears the old cards, then fills the title, hint, slot board and
    /// cards from Collector data.
    /// </summary>
    private void BuildRamStrip(IReadOnlyList<RamModuleInfo> mods)
    {
        _ramSource = mods;
        RamCards.Children.Clear();
        bool soldered = Collector.RamSoldered;
        int slotsTotal = Collector.RamSlotsTotal;
        // Worked example: slotsTotal 4, 3 modules with 1 onboard give sockUsed 2, sockTotal 3 and
        // emptySlots 1. With slotsTotal 0 (unknown), sockTotal stays 0 and emptySlots is 0.
        int onboard = mods.Count(m => m.Onboard);
        int sockUsed = mods.Count - onboard;
        int sockTotal = slotsTotal > 0 ? Math.Max(0, slotsTotal - onboard) : slotsTotal;
        int emptySlots = sockTotal > 0 ? Math.Max(0, sockTotal - sockUsed) : 0;
        // Empty slots are drawn only when some exist, the RAM is not soldered, and there are at
        // most 16 sockets.
        bool showEmpty = emptySlots > 0 && !soldered && sockTotal <= 16;   // số khe bất thường thì không vẽ khe trống
        if (soldered)
        {
            RamStripTitle.Text = L("RAM hàn sẵn trên bo mạch", "Onboard memory");
            RamStripHint.Text = L("Bấm để xem chi tiết", "Click for details") + "   ·   " + L("không có khe cắm rời", "no removable slots");
        }
        else
        {
            // The used/total fraction is appended only when the socket total is positive.
            RamStripTitle.Text = L($"Thanh RAM đang cắm ({sockUsed})", $"Installed memory modules ({sockUsed})");
            RamStripHint.Text = L("Bấm vào thanh RAM để xem chi tiết", "Click a module for details")
                + (sockTotal > 0 ? "   ·   " + L($"{sockUsed}/{sockTotal} khe", $"{sockUsed}/{sockTotal} slots") : "");
        }
        BuildRamSlotBoard(mods, slotsTotal, sockUsed, sockTotal);
        // Các thanh giống hệt nhau thì gộp thành một card tổng hợp.
        bool identical = mods.Count > 1 && mods
            .Select(m => m.CapacityText + "|" + m.TypeSpeed + "|" + m.Vendor + "|" + (m.RunMts > 0 ? m.RunMts : m.SpeedMts))
            .Distinct().Count() == 1;
        // One summary card replaces the per-module cards when RAM is soldered, all modules match,
        // or there are more than 4 modules.
        if (soldered || identical || mods.Count > 4)
        {
            RamCards.Children.Add(MakeRamSummaryCard(mods, identical));
        }
        else
        {
            foreach (RamModuleInfo m in mods)
                RamCards.Children.Add(MakeRamCard(m));
        }
        if (showEmpty)
        {
            // At most 8 empty-slot cards are added, however many slots are free.
            for (int i = 0; i < Math.Min(emptySlots, 8); i++)
                RamCards.Children.Add(MakeEmptySlotCard());
        }
    }

    /// <summary>
    /// Text is trimmed with an ellipsis, bold means SemiBold, and the foreground is a resource
    /// reference so it follows theme brush changes.
    /// </summary>
    private TextBlock Tb(string text, double size, bool bold, string brushKey)
    {
        TextBlock tb = new() { Text = text, FontSize = size, TextTrimming = TextTrimming.CharacterEllipsis };
        if (bold) tb.FontWeight = FontWeights.SemiBold;
        tb.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        return tb;
    }

    /// <summary>
    /// Card layout is a three-column grid: the slot locator and capacity on the left, type/vendor
    /// and bus in the middle, and an optional help dot on the right.
    /// </summary>
    private Border MakeRamCard(RamModuleInfo m)
    {
        Border card = new()
        {
            MinWidth = 248,
            MaxWidth = 340,
            Margin = new Thickness(0, 0, 8, 6),
            Padding = new Thickness(12, 7, 12, 7),
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand,
            SnapsToDevicePixels = true,
            ToolTip = m.Title + (m.PartNumber.Length > 0 ? "\n" + m.PartNumber : "")
        };
        // Same brush keys that MouseLeave restores after a hover.
        card.SetResourceReference(Border.BackgroundProperty, "Surface2Brush");
        card.SetResourceReference(Border.BorderBrushProperty, "LineBrush");

        Grid grid = new();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Cột trái: khe + dung lượng
        StackPanel left = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        StackPanel head = new() { Orientation = Orientation.Horizontal };
        head.Children.Add(new Image
        {
            Width = 14, Height = 14, Margin = new Thickness(0, 0, 5, 0),
            Source = Icons.Get("ram"), VerticalAlignment = VerticalAlignment.Center
        });
        head.Children.Add(Tb(m.Locator, 11, true, "TextMutedBrush"));
        Ellipse dot = new() { Width = 6, Height = 6, Margin = new Thickness(5, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        dot.SetResourceReference(Shape.FillProperty, "OkBrush");
        head.Children.Add(dot);
        left.Children.Add(head);
        TextBlock cap = Tb(m.CapacityText, 18, true, "TextBrush");
        // The capacity line is raised from SemiBold to Bold so it stands out.
        cap.FontWeight = FontWeights.Bold;
        left.Children.Add(cap);
        Grid.SetColumn(left, 0);
        grid.Children.Add(left);

        // Cột giữa: loại/tốc độ/hãng + bus
        StackPanel mid = new() { VerticalAlignment = VerticalAlignment.Center };
        mid.Children.Add(Tb(m.TypeSpeed + (m.Vendor.Length > 0 ? "  ·  " + m.Vendor : ""), 11.5, false, "TextMutedBrush"));
        // Running speed wins over rated speed: RunMts 0 with SpeedMts 3200 shows "Bus 3200 MT/s".
        // When both are 0, the translated form factor is shown instead.
        long bus = m.RunMts > 0 ? m.RunMts : m.SpeedMts;
        TextBlock busText = Tb(bus > 0
                ? L($"Bus {bus} MT/s", $"Bus {bus} MT/s") + (m.Ecc ? "  ·  ECC" : "")
                : LanguageManager.Translate(m.Form),
            11, true, "AccentDarkBrush");
        busText.Margin = new Thickness(0, 2, 0, 0);
        mid.Children.Add(busText);
        Grid.SetColumn(mid, 1);
        grid.Children.Add(mid);

        // The help dot is added only when a bus speed is known.
        if (bus > 0)
        {
            HelpDot help = new()
            {
                Key = "ram.bus", Value = BusValueOf(m),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0)
            };
            Grid.SetColumn(help, 2);
            grid.Children.Add(help);
        }
        card.Child = grid;

        card.MouseEnter += (s, e) =>
        {
            card.SetResourceReference(Border.BackgroundProperty, "HoverBrush");
            card.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
        };
        card.MouseLeave += (s, e) =>
        {
            card.SetResourceReference(Border.BackgroundProperty, "Surface2Brush");
            card.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        };
        // ShowRamDetail gets the module's Index minus one, so Index 1 opens entry 0.
        int idx = m.Index - 1;
        card.MouseLeftButtonUp += (s, e) =>
        {
            ShowRamDetail(idx);
            // Handled stops the click from bubbling to parent elements.
            e.Handled = true;
        };
        return card;
    }

    /// <summary>
    /// Unlike Tb, the weight is given explicitly, the text is vertically centred, and no trimming
    /// is applied.
    /// </summary>
    private static TextBlock ThemedText(string text, double size, FontWeight weight, string fg)
    {
        TextBlock tb = new() { Text = text, FontSize = size, FontWeight = weight, VerticalAlignment = VerticalAlignment.Center };
        tb.SetResourceReference(TextBlock.ForegroundProperty, fg);
        return tb;
    }

    /// <summary>Dòng mô tả RAM hàn trên bo mạch: dung lượng (nếu biết) + loại.</summary>
    private static string RamOnboardLine(string? capFallback)
    {
        // Known onboard bytes are converted to GB by dividing by 2^30 (8589934592 bytes gives
        // 8.0). Otherwise the fallback text, or "" when there is none, is used.
        long bytes = Collector.RamOnboardBytes;
        string cap = bytes <= 0
            ? capFallback ?? ""
            : RamSlotMath.FormatGb(bytes / 1073741824.0, LanguageManager.Culture);
        string type = Collector.RamOnboardType ?? "";
        // The four cases are: neither capacity nor type, type only, capacity only, and both; each
        // returns its Vietnamese or English form.
        if (cap.Length == 0)
        {
            if (type.Length <= 0) return L("RAM hàn sẵn trên bo mạch", "Onboard memory");
            return L("RAM hàn sẵn trên bo mạch (" + type + ")", "Onboard memory (" + type + ")");
        }
        if (type.Length <= 0) return L(cap + " hàn sẵn trên bo mạch", cap + " onboard");
        return L(cap + " hàn sẵn trên bo mạch (" + type + ")", cap + " onboard (" + type + ")");
    }

    private void BuildRamSlotBoard(IReadOnlyList<RamModuleInfo> mods, int total, int sockUsed, int sockTotal)
    {
        try
        {
            bool soldered = Collector.RamSoldered;
            // Each module becomes a tuple of locator, capacity, type/speed with optional vendor,
            // and onboard flag; RamSlotMath.Layout turns these into cells.
            List<RamSlotCell> cells = RamSlotMath.Layout(
                mods.Select(m => (m.Locator, m.CapacityText,
                    m.TypeSpeed + (m.Vendor.Length > 0 ? " · " + m.Vendor : ""), m.Onboard)).ToList(),
                total, soldered);
            // With no cells the board is hidden and nothing is built.
            if (cells.Count == 0)
            {
                RamSlotBoard.Visibility = Visibility.Collapsed;
                return;
            }
            // Channel mode is derived only from occupied, socketed cells; soldered RAM gets no
            // channel text.
            string channel = soldered ? "" : LanguageManager.Translate(RamSlotMath.ChannelMode(
                cells.Where(c => c.Occupied && !c.Onboard).Select(c => c.ChannelKey)));
            bool hasOnboard = cells.Any(c => c.Onboard);
            // For example, sockUsed 2 and sockTotal 4 give "2/4 slots used", prefixed by the
            // channel text when present and suffixed with the soldered note when any cell is
            // onboard.
            string summary = soldered
                ? L("Hàn sẵn trên bo mạch   ·   không có khe cắm rời", "Onboard   ·   no removable slots")
                : (channel.Length > 0 ? channel + "   ·   " : "")
                  + (sockTotal > 0
                      ? L($"{sockUsed}/{sockTotal} khe đã cắm", $"{sockUsed}/{sockTotal} slots used")
                      : L($"{sockUsed} thanh", $"{sockUsed} modules"))
                  + (hasOnboard ? L("   ·   có RAM hàn trên bo", "   ·   soldered RAM present") : "");

            DockPanel header = new() { Margin = new Thickness(0, 0, 0, 4) };
            TextBlock summaryText = new() { FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Text = summary };
            summaryText.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            DockPanel.SetDock(summaryText, Dock.Right);
            header.Children.Add(summaryText);
            header.Children.Add(ThemedText(soldered ? L("BỘ NHỚ TRÊN BO MẠCH", "ONBOARD MEMORY") : L("SƠ ĐỒ KHE RAM", "MEMORY SLOT MAP"),
                10.5, FontWeights.Bold, "TextMutedBrush"));

            // More than 4 cells switches rows to compact form. Columns are clamped to 1–8: 6 cells
            // give 6 columns, and 12 cells give 8 columns wrapping onto a second row.
            bool compact = cells.Count > 4;
            int columns = Math.Max(1, Math.Min(8, cells.Count));
            // The -8 right margin cancels each row's 8-unit right margin, so the last column lines
            // up with the board's edge.
            UniformGrid slots = new() { Columns = columns, Margin = new Thickness(0, 0, -8, 0) };
            foreach (RamSlotCell cell in cells)
            {
                FrameworkElement row = SlotRow(cell, compact);
                row.Margin = new Thickness(0, 0, 8, 2);
                slots.Children.Add(row);
            }
            // Board content is replaced on every build rather than updated.
            RamSlotBoard.Child = new StackPanel { Children = { header, slots } };
            RamSlotBoard.Padding = new Thickness(12, 7, 12, 7);
            RamSlotBoard.CornerRadius = new CornerRadius(10);
            RamSlotBoard.SetResourceReference(Border.BackgroundProperty, "Surface2Brush");
            RamSlotBoard.BorderThickness = new Thickness(1);
            RamSlotBoard.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            RamSlotBoard.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            // Any failure while laying out the board is logged quietly and leaves the board
            // hidden.
            Diag.Silent("Ram.SlotBoard", ex);
            RamSlotBoard.Visibility = Visibility.Collapsed;
        }
    }
}
