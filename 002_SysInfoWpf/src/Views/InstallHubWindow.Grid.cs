using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Wizard;

namespace SysInfoWpf.Views;

/// <summary>
/// Kiểu hiển thị Lưới/Danh sách, cỡ thẻ theo chiều cao vùng cuộn và nền Hero theo
/// màu chủ đạo của icon.
/// </summary>
internal sealed partial class InstallHubWindow : Window
{
    /// <summary>
    /// Compact mode always counts as dense, whatever card size was computed.
    /// </summary>
    private bool DenseCards => _compact || _cardSize == CardGridLogic.CardSize.Dense;

    /// <summary>Đợi kích thước ổn định 150 ms rồi mới tính lại cỡ thẻ.</summary>
    private void QueueCardSize()
    {
        // The timer is created once. Stopping and restarting it on every call means only the last
        // resize in a 150 ms burst applies.
        if (_cardSizeTimer is null)
        {
            _cardSizeTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(150)
            };
            _cardSizeTimer.Tick += (_, _) =>
            {
                _cardSizeTimer!.Stop();
                ApplyCardSize();
            };
        }
        _cardSizeTimer.Stop();
        _cardSizeTimer.Start();
    }

    private void ApplyCardSize()
    {
        // Only the extension tab and the plain app grid have a card grid; other tabs return
        // without resizing.
        var scroll = IsBrowserExt ? _extScroll
            : (!IsOffice && !IsNewPc && !IsHistory && !IsUninstall) ? _grid?.Scroll
            : null;
        // Hidden scroll views are skipped. IsVisibleChanged queues a new pass once they show.
        if (scroll is null || !scroll.IsVisible) return;
        var size = CardGridLogic.SizeFor(scroll.ActualHeight, _cardSize);
        if (size == _cardSize) return;
        _cardSize = size;
        PaintHeaderDensity();
        // In list view only the header density changes, and no cards are rebuilt.
        if (!GridView) return;
        foreach (var it in AllItems())   // thẻ cũ vẽ ở kích thước cũ, dựng lại
        {
            it.Card = null;
            it.IconLoaded = false;
        }
        if (IsBrowserExt)
        {
            PaintExtList();
            return;
        }
        FitGridMode();
        Render();
    }

    /// <summary>
    /// Lưới hay Danh sách. Chưa lưu thì theo <see cref="CardGridLogic.IsGrid"/>; đã lưu
    /// thì cách lưu thắng.
    /// </summary>
    private bool GridView
    {
        get
        {
            // The stored preference is read once and then kept in _gridViewPref, which SetGridView
            // overwrites.
            if (_gridViewPref is { } v) return v;
            var pref = HubPrefs?.Get<string?>("hub.view", null);
            var grid = CardGridLogic.IsGrid(pref);
            _gridViewPref = grid;
            return grid;
        }
    }

    /// <summary>
    /// Công tắc chế độ hiển thị — Grid (lưới thẻ lớn) / List (liệt kê gọn phẳng).
    /// </summary>
    private FrameworkElement ViewToggle()
    {
        Button Seg(string text, string tip, bool grid)
        {
            var btn = new Button
            {
                Content = text,
                Padding = new Thickness(10, 3, 10, 3),
                FontSize = 12.5,
                MinWidth = 0,
                MinHeight = 0,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(grid ? 0 : 4, 0, 0, 0),
                ToolTip = tip
            };
            // The automation name uses the tooltip, so screen readers still get full text when the
            // label is shortened to an icon.
            AutomationProperties.SetName(btn, tip);
            btn.Click += (_, _) => SetGridView(grid);
            return btn;
        }
        var grid_ = Seg(L("▦ Lưới", "▦ Grid"), L("Xem dạng lưới thẻ (ảnh lớn)", "Show as a card grid (large images)"), true);
        var list = Seg(L("☰ Danh sách", "☰ List"), L("Xem dạng danh sách gọn", "Show as a compact list"), false);
        var toggle = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { grid_, list }
        };
        AutomationProperties.SetName(toggle, L("Kiểu hiển thị", "View"));
        // Every toggle built is registered, so PaintViewToggles and SetViewToggleShort reach all
        // instances.
        _viewToggles.Add((grid_, list));
        PaintViewToggles();
        return toggle;
    }

    /// <summary>Hai nhãn dài rộng ngang; khi dải chật, đổi thành icon cho vừa một hàng.</summary>
    private void SetViewToggleShort(FrameworkElement row, bool shortLabels)
    {
        foreach (var (grid, list) in _viewToggles)
        {
            // Only the toggle whose StackPanel is row changes. Toggles in other bars keep their
            // labels.
            if (!ReferenceEquals(grid.Parent, row))
            {
                continue;
            }
            grid.Content = shortLabels ? "▦" : L("▦ Lưới", "▦ Grid");
            list.Content = shortLabels ? "☰" : L("☰ Danh sách", "☰ List");
        }
    }

    /// <summary>
    /// Rộng tối thiểu của hộp chọn trình duyệt: đo nhãn dài nhất (Chrome / Edge /
    /// Cả hai) theo font của hộp rồi chừa chỗ cho lề và mũi tên.
    /// </summary>
    private static double ExtTargetBoxMin(System.Windows.Controls.ComboBox box)
    {
        double text = 0;
        var ppd = System.Windows.Media.VisualTreeHelper.GetDpi(box).PixelsPerDip;
        foreach (var s in new[] { "Chrome", "Edge", L("Cả hai", "Both") })
        {
            var probe = new System.Windows.Media.FormattedText(s,
                System.Globalization.CultureInfo.CurrentUICulture,
                System.Windows.FlowDirection.LeftToRight,
                new System.Windows.Media.Typeface(box.FontFamily, box.FontStyle,
                    box.FontWeight, box.FontStretch),
                Math.Max(12, box.FontSize), System.Windows.Media.Brushes.Black, ppd);
            text = Math.Max(text, probe.WidthIncludingTrailingWhitespace);
        }
        // Example: a widest label of 50.3 px gives Ceiling(94.3) = 95.
        return Math.Ceiling(text + 44); // chừa chỗ lề và mũi tên
    }

    /// <summary>
    /// Xếp cụm phải của thanh tiện ích: vừa một hàng thì giữ nhãn dài; chật thì đổi
    /// sang icon; vẫn chật thì xuống hàng 2 (nhãn dài nếu hàng 2 đủ chỗ).
    /// </summary>
    private void FitExtBar(FrameworkElement right, FrameworkElement viewToggle)
    {
        // Before the first layout pass ActualWidth is 0, so nothing is measured.
        if (_extBar is null || _extBar.ActualWidth <= 0)
        {
            return;
        }
        double Need(bool shortLabels)
        {
            SetViewToggleShort(viewToggle, shortLabels);
            right.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            return right.DesiredSize.Width;
        }
        var avail = _extBar.ActualWidth;
        // 170 px is kept beside the group box on the first row.
        var left = _extGroupBox.ActualWidth + _extGroupBox.Margin.Left + _extGroupBox.Margin.Right + 170;
        var wrap = false;
        var iconOnly = false;
        if (left + Need(false) > avail)
        {
            iconOnly = true;
            if (left + Need(true) > avail)
            {
                wrap = true;
                // On row 2 the right group gets the full bar width, so the left part is not added
                // here.
                iconOnly = Need(false) > avail; // hàng 2 có chỗ ⇒ đưa chữ lại
                SetViewToggleShort(viewToggle, iconOnly);
            }
        }
        // When wrapped, the group spans all four columns of row 1. Otherwise it sits in column 3
        // of row 0.
        Grid.SetRow(right, wrap ? 1 : 0);
        Grid.SetColumn(right, wrap ? 0 : 3);
        Grid.SetColumnSpan(right, wrap ? 4 : 1);
        right.Margin = new Thickness(wrap ? 0 : 10, wrap ? 6 : 0, 0, 0);
    }

    /// <summary>Nút đang chọn dùng kiểu HubBtnMain, nút còn lại dùng HubBtnSoft.</summary>
    private void PaintViewToggles()
    {
        var grid = GridView;
        foreach (var (gridBtn, listBtn) in _viewToggles)
        {
            gridBtn.SetResourceReference(FrameworkElement.StyleProperty,
                grid ? "HubBtnMain" : "HubBtnSoft");
            listBtn.SetResourceReference(FrameworkElement.StyleProperty,
                grid ? "HubBtnSoft" : "HubBtnMain");
        }
    }

    /// <summary>
    /// Lưu lựa chọn rồi dựng lại: gỡ thẻ đã dựng, đổi kiểu nhóm dòng tiện ích, vẽ lại
    /// danh sách tiện ích hoặc lưới app.
    /// </summary>
    private void SetGridView(bool grid)
    {
        // Changed is taken before the field is overwritten. Toggles are repainted every time, but
        // the preference is saved and cards rebuilt only on a real change.
        var changed = GridView != grid;
        _gridViewPref = grid;
        PaintViewToggles();
        if (!changed)
        {
            return;
        }
        HubPrefs?.Set("hub.view", CardGridLogic.PrefOf(grid));
        foreach (var it in AllItems())
        {
            it.Card = null;
            it.IconLoaded = false;
        }
        if (_extListCard is not null && _extList is not null)
        {
            StyleExtRowsGroup(_extListCard, _extList);
        }
        if (IsBrowserExt)
        {
            PaintExtList();
            return;
        }
        if (!IsOffice && !IsNewPc && !IsHistory && !IsUninstall)
        {
            Render();
        }
    }

    /// <summary>
    /// Đặt ô tối thiểu và số thẻ mỗi đợt của lưới theo bề rộng / chiều cao vùng cuộn;
    /// lần đầu móc sự kiện đổi kích thước.
    /// </summary>
    private void FitGridMode()
    {
        var grid = GridView;
        // Usable width, for example 900 − 17 scrollbar − 8 − 8 margins − 1 = 866.
        var wrap = _grid.Scroll.ActualWidth - SystemParameters.VerticalScrollBarWidth
                   - _grid.Panel.Margin.Left - _grid.Panel.Margin.Right - 1;
        _grid.MinCell = grid
            ? CardGridLogic.CellFor(wrap, 10)
            : (_compact ? HistoryNameMinWidth : CardCell);
        // The resize handlers are attached only once. FitGridMode runs again inside the handler
        // without hooking twice.
        if (!_gridResizeHooked)
        {
            _gridResizeHooked = true;
            _grid.Scroll.SizeChanged += (_, e) =>
            {
                // Height changes go through the debounced card-size pass. Width changes refit only
                // in grid view, and FitCards runs only when the minimum cell changed.
                if (e.HeightChanged) QueueCardSize();
                if (!GridView) return;
                var before = _grid.MinCell;
                FitGridMode();
                if (_grid.MinCell != before) _grid.FitCards();
            };
            _grid.Scroll.IsVisibleChanged += (_, _) => QueueCardSize();
        }
        if (!grid)
        {
            // List view loads a fixed 48 rows per batch.
            _grid.Chunk = 48;
            return;
        }
        // Math.Max guards against zero or negative width before layout.
        var (cols, cell) = WizardLogic.Columns(Math.Max(1, wrap),
            _grid.MinCell, 10);
        _grid.Chunk = CardGridLogic.Chunk(_grid.Scroll.ActualHeight,
            CardGridLogic.CardHeight(
                (CardGridLogic.CardSize)(DenseCards ? 1 : 0), cell, _compact),
            cols, 2);
    }

    /// <summary>
    /// Màu chủ đạo của icon (thu về tối đa 32×32, đọc điểm ảnh BGRA), nhớ theo từng ảnh
    /// trong <see cref="ConditionalWeakTable{TKey, TValue}"/>; không đọc được ⇒ null.
    /// </summary>
    private static (byte, byte, byte)? IconTint(ImageSource? img)
    {
        if (img is not BitmapSource src)
        {
            return null;
        }
        // The StrongBox lets a null tint be cached, so images that could not be read are not
        // decoded again.
        if (_tintOf.TryGetValue(img, out var cached))
        {
            return cached.Value;
        }
        (byte, byte, byte)? rgb = null;
        try
        {
            // Thu nhỏ về 32×32 trước khi đọc điểm ảnh.
            var dom = src;
            // Each axis is scaled to 32 on its own, so 128×64 becomes 32×32 and the aspect ratio
            // is not kept.
            if (src.PixelWidth > 32 || src.PixelHeight > 32)
            {
                dom = new TransformedBitmap(src,
                    new ScaleTransform(32.0 / Math.Max(1, src.PixelWidth),
                        32.0 / Math.Max(1, src.PixelHeight)));
            }
            var bgra = new FormatConvertedBitmap(dom, PixelFormats.Bgra32, null, 0);
            var w = bgra.PixelWidth;
            var h = bgra.PixelHeight;
            // The pixel count is capped at 4096, which keeps the buffer at no more than 16 KB.
            if (w > 0 && h > 0 && w * h <= 4096)
            {
                var px = new byte[w * h * 4];
                bgra.CopyPixels(px, w * 4, 0);
                rgb = CardGridLogic.Dominant(px);
            }
        }
        catch (Exception ex) { Diag.Silent("InstallHub.iconTint", ex); }
        // The result is stored even when null. Errors from the weak table are ignored, and the
        // tint is still returned.
        try
        {
            _tintOf.AddOrUpdate(img, new StrongBox<(byte, byte, byte)?>(rgb));
        }
        catch (Exception) { }
        return rgb;
    }

    /// <summary>
    /// Nền Hero: màu chủ đạo của icon, không có thì màu theo khoá, pha theo theme sáng/tối.
    /// </summary>
    private static void TintHero(Border hero, ImageSource? icon, string key)
    {
        // Without an icon tint, the colour comes from the key, so the same key always gets the
        // same hue.
        var (rr, gg, bb) = IconTint(icon) ?? CardGridLogic.KeyColor(key);
        var (r, g, b) = CardGridLogic.HeroTint(rr, gg, bb, ThemeManager.IsDark);
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        hero.Background = brush;
    }

    private static void PaintHero(Border hero, Image big,
        ImageSource? img, string key)
    {
        // The tint uses the real image, not DefaultAppIcon, so a missing icon falls back to the
        // key colour.
        big.Source = img ?? DefaultAppIcon;
        TintHero(hero, img, key);
    }
}
