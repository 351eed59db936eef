/*
 * Builds the RAM area of the main window: one row per memory slot cell, a summary card, cards for
 * empty slots, and a detail modal for each module. Clicking a slot cell or the summary card calls
 * ShowRamDetail with a module index. That method reads the shared _ramSource list, stores the
 * index in _ramSel, rebuilds the title, tabs, tiles and field rows, then shows RamOverlay. RamStep
 * and the tab chips move through _ramSource by calling the same method, and CloseRamDetail
 * collapses the overlay. _ramSource must be set before any detail view opens; otherwise
 * ShowRamDetail returns without showing anything. Brushes are attached with SetResourceReference,
 * so theme switches restyle the elements already built.
 */
using System.Windows.Controls.Primitives;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;       // Border, TextBlock
using System.Windows.Media;           // Brush, SolidColorBrush, Color
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using SysInfoWpf.Models;
using SysInfoWpf.Services;


namespace SysInfoWpf;

public partial class MainWindow
{
    // ==== Khe RAM: minh hoạ kênh + modal chi tiết từng thanh (khi bật) ====
    private FrameworkElement SlotRow(RamSlotCell c, bool compact = false)
    {
        // The row has a fixed height. It holds an optional channel badge docked left, then either
        // a dashed empty placeholder or a clickable module cell. Because the DockPanel fills with
        // its last child, that placeholder or cell takes the rest of the width.
        var row = new DockPanel { Height = 26 };
        // The badge appears only when the cell carries a channel label; with an empty Channel the
        // slot content starts at the left edge.
        if (c.Channel.Length > 0)
        {
            var chBadge = new Border
            {
                Width = 22, Height = 20, CornerRadius = new CornerRadius(5),
                Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center,
                Child = ThemedText(c.Channel, 10.5, FontWeights.Bold, "TextBrush"),
                ToolTip = L("Kênh bộ nhớ " + c.Channel, "Memory channel " + c.Channel),
            };
            // A resource reference rather than a fixed brush, so the badge background follows the
            // active theme.
            chBadge.SetResourceReference(Border.BackgroundProperty, "NaBgBrush");
            ((TextBlock)chBadge.Child).HorizontalAlignment = HorizontalAlignment.Center;
            DockPanel.SetDock(chBadge, Dock.Left);
            row.Children.Add(chBadge);
        }
        // Empty slots return early with only the dashed placeholder: no tooltip and no click
        // handler, so they never open ShowRamDetail.
        if (!c.Occupied)
        {
            var empty = new Grid();
            var dash = new Rectangle {
                StrokeThickness = 1.2, StrokeDashArray = new DoubleCollection { 4, 3 },
                RadiusX = 5, RadiusY = 5, Fill = Brushes.Transparent };
            dash.SetResourceReference(Shape.StrokeProperty, "LineStrongBrush");
            empty.Children.Add(dash);
            var emptyLbl = ThemedText(L("Khe trống", "Empty slot"), 11, FontWeights.Normal, "TextMutedBrush");
            emptyLbl.Margin = new Thickness(10, 0, 0, 0);
            empty.Children.Add(emptyLbl);
            row.Children.Add(empty);
            return row;
        }
        // Onboard styling needs both the flag and a positive OnboardCount; an onboard cell with
        // count 0 is drawn like a socketed slot, with its Locator tooltip and gold accent strip.
        bool onboard = c.Onboard && c.OnboardCount > 0;
        // Tooltip: mã khe, hoặc với RAM hàn sẵn thì nói rõ đó không phải khe cắm.
        string tip = onboard
            ? (c.OnboardCount > 1
                ? L($"RAM hàn sẵn trên bo mạch - SMBIOS báo {c.OnboardCount} mục (chip / kênh), không phải khe cắm",
                    $"Onboard memory - SMBIOS lists {c.OnboardCount} entries (chips / channels), not slots")
                : L("RAM hàn sẵn trên bo mạch - không phải khe cắm", "Onboard memory - not a slot"))
            : c.Locator;
        // Detail is appended on its own line only when the tip already has text; e.g. Locator
        // "DIMM_A1" plus Detail "DDR4" gives two lines, while an empty locator gives just "DDR4".
        if (c.Detail.Length > 0) tip = (tip.Length > 0 ? tip + "\n" : "") + c.Detail;
        var cell = new Grid
        {
            Cursor = Cursors.Hand,
            ToolTip = tip,
        };
        // The first row takes the remaining height for the body; the second row is a fixed 3 px
        // strip that holds the accent bar for socketed slots.
        cell.RowDefinitions.Add(new RowDefinition());
        cell.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3) });

        var body = new Border
        {
            CornerRadius = new CornerRadius(4, 4, 1, 1),
            Padding = new Thickness(8, 0, 8, 0),
            BorderThickness = new Thickness(1),
        };
        body.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        body.SetResourceReference(Border.BorderBrushProperty, "TempCoolBrush");
        var content = new DockPanel();
        // Capacity is docked right and added first, so it keeps its width and the label filling
        // the rest is the part that gets trimmed with an ellipsis.
        var cap = ThemedText(c.Capacity, 11.5, FontWeights.Bold, "TextBrush");
        cap.Margin = new Thickness(6, 0, 0, 0);
        DockPanel.SetDock(cap, Dock.Right);
        content.Children.Add(cap);
        string label = onboard ? L("Hàn sẵn trên bo mạch", "Onboard") : c.Locator;
        // Compact mode blanks the label only for socketed modules, so onboard cells still read
        // "Onboard". The Where drops blank pieces, so a missing Detail leaves no trailing
        // separator.
        var typ = ThemedText(compact && !onboard ? "" : string.Join(" · ",
            new[] { label, c.Detail }.Where(s => !string.IsNullOrWhiteSpace(s))),
            11, FontWeights.Normal, "TextMutedBrush");
        typ.TextTrimming = TextTrimming.CharacterEllipsis;
        content.Children.Add(typ);
        body.Child = content;
        cell.Children.Add(body);

        if (!onboard)
        {
            var accent = new Border
            {
                Background = new SolidColorBrush(Gold),
                CornerRadius = new CornerRadius(0, 0, 2, 2),
                Margin = new Thickness(5, 0, 5, 0),
            };
            Grid.SetRow(accent, 1);
            cell.Children.Add(accent);
        }
        // The index is copied before the closure. A negative ModuleIndex makes the click do
        // nothing, but the click is still marked handled.
        int idx = c.ModuleIndex;
        // Setting Handled stops the mouse-up from bubbling to the containers around the row.
        cell.MouseLeftButtonUp += (s, e) => { if (idx >= 0) ShowRamDetail(idx); e.Handled = true; };
        row.Children.Add(cell);
        return row;
    }

    // Thẻ tóm tắt RAM. Bấm để mở chi tiết từng thanh.
    private Border MakeRamSummaryCard(IReadOnlyList<RamModuleInfo> mods, bool uniform)
    {
        // The first module stands for the whole set, so an empty list throws here; callers must
        // pass at least one module.
        var d = mods[0];
        // Running speed prefers RunMts and falls back to the rated SpeedMts; e.g. RunMts 0 and
        // SpeedMts 3200 give "Bus 3200 MT/s", and when both are 0 the bus part is left out.
        long running = d.RunMts > 0 ? d.RunMts : d.SpeedMts;
        // Soldered mode comes from the collector, not from the module list, so it can apply even
        // when several entries are passed.
        bool soldered = Collector.RamSoldered;
        var parts = new List<string>();
        string title;
        if (soldered)
        {
            // RAM hàn trên bo mạch: SMBIOS không có khe nào để đếm. Số "thanh"
            // hay "số thiết bị nhớ" đều gây hiểu nhầm, nên không dùng.
            title = RamOnboardLine(mods.Count == 1 ? d.CapacityText : "");
            // TypeSpeed is added only when the collector has no onboard type string (null counts
            // as empty), all entries match, and the module has a type.
            if ((Collector.RamOnboardType ?? "").Length == 0 && uniform && d.TypeSpeed.Length > 0) parts.Add(d.TypeSpeed);
            // Bus and vendor are shown for soldered memory only when the entries are uniform or
            // there is just one; VendorShown returns empty for unknown vendors, so that part is
            // skipped.
            if (uniform || mods.Count == 1)
            {
                if (running > 0) parts.Add("Bus " + running + " MT/s");
                if (VendorShown(d).Length > 0) parts.Add(d.Vendor);
            }
            parts.Add(L("Không nâng cấp được", "Not upgradable"));
        }
        else
        {
            // A uniform set gives a title like "2 × 8 GB"; a mixed set gives the module count plus
            // a click prompt, with no detail parts.
            title = uniform
                ? mods.Count + " × " + d.CapacityText
                : L($"{mods.Count} thanh RAM — bấm để xem từng thanh",
                    $"{mods.Count} modules — click for details");

            if (uniform && d.TypeSpeed.Length > 0) parts.Add(d.TypeSpeed);
            if (uniform && running > 0) parts.Add("Bus " + running + " MT/s");
            if (uniform && d.Vendor.Length > 0 && !d.Vendor.StartsWith("Không xác định", StringComparison.Ordinal))
                parts.Add(d.Vendor);
        }

        var card = new Border
        {
            Margin = new Thickness(0, 0, 8, 6),
            Padding = new Thickness(12, 7, 12, 7),
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand,
            ToolTip = soldered
                ? L("Bấm để xem chi tiết (← / → để chuyển giữa các mục SMBIOS)",
                    "Click for details (← / → to switch SMBIOS entries)")
                : L("Bấm để xem chi tiết từng thanh (← / → để chuyển thanh)",
                    "Click for per-module details (← / → to switch)"),
        };
        card.SetResourceReference(Border.BackgroundProperty, "Surface2Brush");
        card.SetResourceReference(Border.BorderBrushProperty, "LineBrush");

        var line = new StackPanel { Orientation = Orientation.Horizontal };
        line.Children.Add(new Image { Width = 16, Height = 16, Margin = new Thickness(0, 0, 8, 0), Source = Controls.Icons.Get("ram"), VerticalAlignment = VerticalAlignment.Center });
        var titleTb = Tb(title, 15, true, "TextBrush"); titleTb.FontWeight = FontWeights.Bold;
        titleTb.VerticalAlignment = VerticalAlignment.Center; titleTb.TextTrimming = TextTrimming.None;
        line.Children.Add(titleTb);
        if (parts.Count > 0)
        {
            // The subtitle starts with the same spaced dot used between parts, so it reads as a
            // continuation of the title.
            var sub = Tb("   ·   " + string.Join("   ·   ", parts), 12, false, "TextMutedBrush");
            sub.VerticalAlignment = VerticalAlignment.Center;
            line.Children.Add(sub);
        }
        card.Child = line;
        // Hover swaps in hover and accent brushes. MouseLeave restores the same two keys set at
        // creation, so a change to the initial keys must be made in all three places.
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
        // The card always opens the first module; the tabs and arrow keys move on from there.
        card.MouseLeftButtonUp += (s, e) => { ShowRamDetail(0); e.Handled = true; };
        return card;
    }

    // Ô khe trống: viền nét đứt kèm gợi ý có thể nâng cấp.
    private FrameworkElement MakeEmptySlotCard()
    {
        // The fixed size and the same 0,0,8,6 margin as the summary card let it sit in line with
        // the other cards.
        var g = new Grid { Width = 170, Height = 54, Margin = new Thickness(0, 0, 8, 6) };
        var dash = new Rectangle
        {
            StrokeThickness = 1.4, StrokeDashArray = new DoubleCollection { 4, 3 },
            RadiusX = 10, RadiusY = 10, Fill = Brushes.Transparent,
        };
        dash.SetResourceReference(Shape.StrokeProperty, "LineBrush");
        g.Children.Add(dash);
        var stack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        var plus = Tb("+", 18, true, "TextMutedBrush"); plus.Margin = new Thickness(0, 0, 6, 0);
        var txt = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        txt.Children.Add(Tb(L("Khe trống", "Empty slot"), 11.5, true, "TextMutedBrush"));
        txt.Children.Add(Tb(L("Nâng cấp được", "Upgradable"), 10.5, false, "OkBrush"));
        stack.Children.Add(plus); stack.Children.Add(txt);
        g.Children.Add(stack);
        g.ToolTip = L("Khe RAM còn trống (theo SMBIOS) - có thể gắn thêm RAM", "Free RAM slot (per SMBIOS)");
        return g;
    }

    // Hiển thị 1 thanh theo chỉ số trong tập hiện tại (← / → dùng cùng hàm này để
    // chuyển thanh). Popup gồm: thanh chọn thanh (nếu có nhiều) · đèn tóm tắt ·
    // dòng bảng tính đầy đủ — các dòng có Live thì lấy lại giá trị mới nhất.
    private void ShowRamDetail(int idx)
    {
        var mods = _ramSource;
        // A null source or an out-of-range index returns silently, leaving the overlay and _ramSel
        // unchanged; RamStep and stale indices rely on this.
        if (mods == null || idx < 0 || idx >= mods.Count) return;
        // _ramSel is set before the tabs are rebuilt because the tab click handlers compare
        // against it to ignore clicks on the current chip.
        _ramSel = idx;
        var m = mods[idx];

        RamPopTitle.Text = RamName(m, mods) + "  ·  " + m.TypeSpeed;
        // Trim removes the leading space left when VendorShown returns empty.
        RamPopSub.Text = (VendorShown(m) + " " + m.CapacityText + (m.PartNumber.Length > 0 ? "  ·  " + m.PartNumber : "")).Trim();
        BuildRamTabs(mods, idx);

        RamPopTiles.Children.Clear();
        long running = m.RunMts > 0 ? m.RunMts : m.SpeedMts;
        AddTile(L("Dung lượng", "Capacity"), m.CapacityText, accent: true);
        // The help dot is attached only when a running speed exists. Its value comes from
        // BusValueOf, so the help text can set the SMBIOS bus against the running speed shown
        // here.
        AddTile(L("Tốc độ đang chạy", "Running speed"), running > 0 ? running + " MT/s" : "N/A", false, helpKey: running > 0 ? "ram.bus" : null, helpValue: BusValueOf(m));
        AddTile(L("Điện áp", "Voltage"), m.Voltage.Length > 0 ? m.Voltage : "N/A", false);
        // Only the text before the first " - " is translated and shown; e.g. "DIMM - 288 pin"
        // becomes the translation of "DIMM".
        AddTile(L("Dạng chân", "Form factor"), m.Form.Length > 0 ? LanguageManager.Translate(m.Form.Split(new[] { " - " }, StringSplitOptions.None)[0]) : "N/A", false);

        RamPopRows.Children.Clear();
        foreach (var rr in m.Rows)
        {
            // Live rows are re-read every time a module is shown. On an exception the error is
            // logged silently, the previous Value is kept, and the row is still drawn.
            if (rr.Live != null) { try { rr.Value = rr.Live(); } catch (Exception ex) { Diag.Silent("RamPopup.Live", ex); } }
            string v = rr.DisplayValue ?? "";
            // Rows with a blank value are skipped unless they offer a Google lookup; in that case
            // the row stays so the button is reachable.
            if (string.IsNullOrWhiteSpace(v) && !rr.HasGoogleLookup) continue;
            var rg = new Grid { Margin = new Thickness(0, 0, 0, 0) };
            // There are four columns: a fixed 190 px label, a star-sized value, an auto-width
            // Google button and an auto-width help dot. Missing items leave their auto column at
            // zero width.
            rg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
            rg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            rg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var br = new Border { BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(2, 9, 2, 9), Child = rg };
            br.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            var rowLbl = Tb(rr.DisplayField, 12.5, false, "TextMutedBrush");
            rowLbl.TextWrapping = TextWrapping.Wrap; rowLbl.TextTrimming = TextTrimming.None; rowLbl.Margin = new Thickness(0, 0, 12, 0);
            rg.Children.Add(rowLbl);
            // Guessed values get EstBrush. When MarkEstimate returns a flag, the value and the
            // flag are wrapped together in column 1; otherwise the text goes there alone.
            var valTb = Tb(v, 13, rr.IsHighlight, rr.IsGuess ? "EstBrush" : "TextBrush");
            var valFlag = Controls.Ui.MarkEstimate(valTb, rr.IsEstimate, 11);
            if (valFlag != null)
            {
                var stack = new WrapPanel { Children = { valTb, valFlag } };
                Grid.SetColumn(stack, 1);
                rg.Children.Add(stack);
            }
            else
            {
                Grid.SetColumn(valTb, 1);
                rg.Children.Add(valTb);
            }
            if (rr.HasGoogleLookup)
            {
                string url = rr.GoogleUrl;
                var gbtn = new Button
                {
                    Content = "Google ↗",
                    Padding = new Thickness(10, 3, 10, 3),
                    Margin = new Thickness(10, 0, 0, 0),
                    FontSize = 11.5,
                    Cursor = Cursors.Hand,
                    VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = rr.GoogleTip,
                };
                gbtn.Click += (s, e) => InfoRow.OpenExternal(url);
                Grid.SetColumn(gbtn, 2);
                rg.Children.Add(gbtn);
            }
            // Dấu "?" nằm ở cột riêng cuối dòng.
            if (rr.HasHelp)
            {
                var dot = new Controls.HelpDot { DataContext = rr, Margin = new Thickness(8, 0, 2, 0) };
                Grid.SetColumn(dot, 3);
                rg.Children.Add(dot);
            }
            RamPopRows.Children.Add(br);
        }

        // Độ rộng modal theo cửa sổ; chiều cao ≥ WorkspaceInfoMinHeight.
        RamPopupCard.Width = Math.Max(420, Math.Min(780, ActualWidth - 80));
        // MaxHeight is the window height minus 90, but never below WorkspaceInfoMinHeight, so
        // small windows scroll inside the card.
        RamPopupCard.MaxHeight = Math.Max(WorkspaceInfoMinHeight, ActualHeight - 90);
        RamPopBodyScroll.ScrollToTop();            // mở là về đầu: tóm tắt + tab chọn thanh
        RamOverlay.Visibility = Visibility.Visible;
    }

    // Tab chọn thanh trong popup — Wrap nên cắt dòng khi nhiều thanh.
    private void BuildRamTabs(IReadOnlyList<RamModuleInfo> mods, int sel)
    {
        // All chips are cleared and rebuilt on every call, so the selected highlight comes from
        // rebuilding, not from toggling existing chips.
        RamPopTabs.Children.Clear();
        for (int i = 0; i < mods.Count; i++)
        {
            var m = mods[i];
            bool on = i == sel;
            var chip = new Controls.ClickableBorder
            {
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 7, 14, 7),
                Margin = new Thickness(0, 0, 8, 8),
                Cursor = Cursors.Hand,
                ToolTip = m.Title,
            };
            chip.SetResourceReference(Border.BackgroundProperty, on ? "AccentSoftBrush" : "Surface2Brush");
            chip.SetResourceReference(Border.BorderBrushProperty, on ? "AccentBrush" : "LineBrush");
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            content.Children.Add(new Image { Width = 15, Height = 15, Margin = new Thickness(0, 0, 7, 0), Source = Controls.Icons.Get("ram"), VerticalAlignment = VerticalAlignment.Center });
            var name = Tb(RamName(m, mods), 12.5, true, on ? "AccentDarkBrush" : "TextBrush");
            name.TextTrimming = TextTrimming.None;
            var meta = Tb(m.CapacityText + "  ·  " + m.TypeSpeed, 12, false, "TextMutedBrush");
            meta.Margin = new Thickness(8, 0, 0, 0);
            meta.TextTrimming = TextTrimming.None;
            content.Children.Add(name);
            content.Children.Add(meta);
            chip.Child = content;
            // Only unselected chips get hover handlers, so the selected chip keeps its accent
            // background under the mouse.
            if (!on)
            {
                chip.MouseEnter += (s, e) => chip.SetResourceReference(Border.BackgroundProperty, "HoverBrush");
                chip.MouseLeave += (s, e) => chip.SetResourceReference(Border.BackgroundProperty, "Surface2Brush");
            }
            // A for-loop variable is a single shared variable, so without this copy every handler
            // would see mods.Count after the loop.
            int idx = i;
            // Clicking the already selected chip does nothing; any other chip rebuilds the whole
            // popup for that index.
            chip.Click += (s, e) => { if (idx != _ramSel) ShowRamDetail(idx); };
            RamPopTabs.Children.Add(chip);
        }
    }

    // Tên ngắn của 1 thanh: locator khe (DIMM_A1 → "DIMM_A1") hoặc "#index";
    // nếu nhiều thanh trùng locator thì đánh số theo chỉ số.
    private static string RamName(RamModuleInfo m, IReadOnlyList<RamModuleInfo>? mods)
    {
        // Counts modules sharing this locator; a null list counts as 0, so the module is treated
        // as unique.
        int sameLoc = mods == null ? 0 : mods.Count(x => x.Locator == m.Locator);
        // A unique locator is used as-is; an empty locator falls back to "#" plus Index.
        if (sameLoc <= 1) return m.Locator.Length > 0 ? m.Locator : "#" + m.Index;
        // Duplicate locators are told apart by Index; e.g. two socketed modules both at "DIMM0"
        // with indexes 1 and 2 become "Module 1" and "Module 2", and onboard ones read "Memory
        // device N".
        return m.Onboard ? L($"Thiết bị nhớ {m.Index}", $"Memory device {m.Index}") : (LanguageManager.IsEnglish ? "Module " : "Thanh ") + m.Index;
    }

    // Tính hiển thị nhà sản xuất: không xác định → để trống.
    private static string VendorShown(RamModuleInfo m)
        => m.Vendor.StartsWith("Không xác định", StringComparison.Ordinal) || m.Vendor.StartsWith("Unknown", StringComparison.OrdinalIgnoreCase) ? "" : m.Vendor;

    // Bus lý thuyết (SMBIOS) để đối chiếu với tốc độ đang chạy ở ô kế bên.
    private static string BusValueOf(RamModuleInfo m)
    {
        // Prefers the first row whose Field starts with "Bus (" and returns its Value unchanged. A
        // null Rows list skips straight to the speed fallback.
        var r = m.Rows?.FirstOrDefault(x => x.Field != null && x.Field.StartsWith("Bus (", StringComparison.Ordinal));
        if (r != null) return r.Value;
        // Without such a row, the running or rated speed is formatted; if both are 0, the result
        // is empty.
        long mts = m.RunMts > 0 ? m.RunMts : m.SpeedMts;
        return mts > 0 ? mts + " MT/s" : "";
    }

    // Ô tóm tắt trong popup: nhãn nhỏ + giá trị lớn; ô chủ đạo (dung lượng) nền xanh nhạt.
    private void AddTile(string label, string value, bool accent, string? helpKey = null, string? helpValue = null)
    {
        var b = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 9, 12, 10),
            Margin = new Thickness(0, 0, 8, 0),
        };
        b.SetResourceReference(Border.BackgroundProperty, accent ? "AccentSoftBrush" : "NaBgBrush");
        var sp = new StackPanel();
        // With a help key, the dot is added first and docked right, so the label fills the rest of
        // the header and the dot stays at the tile's right edge.
        if (helpKey != null)
        {
            // Nhãn + dấu ? cùng một hàng: nhãn co dãn, dấu ? dính ở mép phải ô.
            var head = new DockPanel { LastChildFill = true };
            // A null helpValue falls back to the value displayed in the tile.
            var info = new Controls.HelpDot { Key = helpKey, Value = helpValue ?? value };
            DockPanel.SetDock(info, Dock.Right);
            head.Children.Add(info);
            head.Children.Add(Tb(label, 11, false, "TextMutedBrush"));
            sp.Children.Add(head);
        }
        else
            sp.Children.Add(Tb(label, 11, false, "TextMutedBrush"));
        var vt = Tb(value, 17, true, accent ? "AccentDarkBrush" : "TextBrush");
        vt.Margin = new Thickness(0, 2, 0, 0);
        sp.Children.Add(vt);
        b.Child = sp;
        RamPopTiles.Children.Add(b);
    }

    // Gom vào một hàm thay vì gán Visibility ở 5-6 chỗ: đường đóng popup nào sau này cũng dùng chung
    private void CloseRamDetail()
    {
        // Collapses the overlay only when it is visible, so calling it while the modal is already
        // closed changes nothing.
        if (RamOverlay.Visibility == Visibility.Visible) RamOverlay.Visibility = Visibility.Collapsed;
    }

    // ← / → chuyển thanh ngay trong popup
    private void RamStep(int d)
    {
        // d is a step relative to _ramSel; without a source list there is nothing to step through.
        if (_ramSource == null) return;
        int ni = _ramSel + d;
        // Steps past either end are ignored rather than wrapped; e.g. _ramSel 0 with d -1 gives
        // -1, and nothing happens.
        if (ni >= 0 && ni < _ramSource.Count) ShowRamDetail(ni);
    }
}
