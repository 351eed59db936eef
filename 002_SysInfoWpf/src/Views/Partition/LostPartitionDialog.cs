/*
 * Searches one disk for partitions that are no longer in its partition table, then offers to
 * recreate their entries or to rescue files from them. The constructor lays out a disk map, three
 * mode tiles, Start/Stop buttons, a status line and a result list. Start calls RunScan for
 * boot-sector scans (modes 0 and 1) or CheckGpt for mode 2. Both read the disk on a worker task
 * and pass their results to Fill, which rebuilds `_items`, the cards and the map's copy. Each
 * card's buttons select that card and then call RestoreSelected, which rechecks the disk and backs
 * up the table before writing, or RescueSelected, which opens a read-only recovery dialog over
 * that range; `_busy` blocks restores and disables the controls while any task runs.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Partition;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;
using FontFamily = System.Windows.Media.FontFamily;
using Pen = System.Windows.Media.Pen;
using Point = System.Windows.Point;

namespace SysInfoWpf.Views.Partition;

/// <summary>
///     Tìm phân vùng bị mất trên một ổ: quét boot sector trong vùng chưa phân vùng hoặc toàn ổ (nhanh hoặc từng
///     sector), hoặc đọc bảng GPT dự phòng rồi đối chiếu với bảng phân vùng hiện tại.
///     Chỉ ĐỌC trong lúc quét. [Khôi phục phân vùng] tạo lại MỤC phân vùng (không định dạng, không ghi vào dữ liệu;
///     sao lưu bảng phân vùng hiện tại trước). [Cứu tệp] mở DataRecoveryDialog chỉ đọc trên đúng vùng đó
///     (SubRangeDevice) để lưu tệp sang ổ khác.
/// </summary>
public sealed class LostPartitionDialog : PDialog
{
    /// <summary>
    /// Layout captured when the dialog opens and never refreshed here, which is why RestoreSelected
    /// checks the disk again before writing.
    /// </summary>
    private readonly DiskLayout _disk;
    /// <summary>
    /// Sector size in bytes, used both to open the device and to turn GPT entries into byte offsets
    /// and sizes through `Offset(_sector)` and `Size(_sector)`.
    /// </summary>
    private readonly int _sector;
    /// <summary>
    /// Each tile's index equals the mode value it passes to SelectMode, and SelectMode uses that
    /// index to highlight exactly one tile.
    /// </summary>
    private readonly Border[] _tiles;
    private readonly Button _btnScan;
    private readonly Button _btnStop;
    private readonly ProgressBar _prog;
    private readonly TextBlock _st;
    private readonly ListBox _list;
    private readonly DiskMap _map;
    /// <summary>
    /// Model behind the result list, kept in step with `_list.Items` because Fill adds to both in
    /// the same loop.
    /// </summary>
    private readonly List<Item> _items = [];
    /// <summary>
    /// A new source is created for each RunScan, and both Stop and closing the window cancel it.
    /// CheckGpt creates none, which is why SetBusy keeps Stop disabled in mode 2.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Set by SetBusy. While it is true, CanRestore returns false and RestoreSelected returns at
    /// once.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Only mode 2 changes what Start does. Modes 0 and 1 differ only in the scope and depth that
    /// SelectMode sets.
    /// </summary>
    private int _mode; // 0 quét boot sector | 1 tìm kỹ toàn ổ | 2 bảng GPT dự phòng
    /// <summary>
    /// RunScan copies this into a local at the start, and that local can still switch to 1 if no
    /// unallocated region is found.
    /// </summary>
    private int _scopeIdx; // 0 vùng chưa phân vùng | 1 toàn đĩa
    private int _depthIdx; // 0 nhanh | 1 kỹ
    /// <summary>
    /// Disk number confirmed on the worker thread during restore checks and read back on the UI
    /// thread after the await; -1 until the first successful check.
    /// </summary>
    private int _target = -1;

    /// <summary>
    /// Becomes true only after an entry is recreated; nothing in this class resets it.
    /// </summary>
    public bool Changed;

    /// <summary>Red of the "lost" accents.</summary>
    private static Brush LostBrush() => new SolidColorBrush(Color.FromRgb(220, 38, 38));

    /// <summary>Muted text brush of the current theme.</summary>
    private static Brush MutedBrush() => Application.Current?.TryFindResource("TextMutedBrush") as Brush ?? Brushes.Gray;

    /// <summary>Legend of the disk map: existing partitions and found regions.</summary>
    private static UIElement Legend()
    {
        // Builds one colour swatch and label. The two colours are the light-theme fills that
        // DiskMap uses for partitions and for found regions.
        StackPanel Key(Brush b, string t) => new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 14, 0), Children =
        {
            new Border { Width = 12, Height = 12, CornerRadius = new CornerRadius(3), Background = b, Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center },
            new TextBlock { Text = t, FontSize = 11, Foreground = MutedBrush(), VerticalAlignment = VerticalAlignment.Center },
        } };
        // A WrapPanel lets the two keys move to a second line when the dialog is narrow.
        return new WrapPanel { Margin = new Thickness(0, 0, 0, 8), Children =
        {
            Key(new SolidColorBrush(Color.FromRgb(219, 234, 254)), L("Phân vùng hiện có", "Existing partition")),
            Key(new SolidColorBrush(Color.FromArgb(112, 34, 197, 94)), L("Vùng tìm thấy", "Found region")),
        } };
    }

    /// <summary>A numbered section heading.</summary>
    private static void AddHead(StackPanel sp, string text)
    {
        var t = new TextBlock { Text = text, FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 6) };
        // A resource reference, unlike a fixed brush, follows later changes to the `TextBrush`
        // resource.
        t.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        sp.Children.Add(t);
    }

    /// <summary>Gives a button the dialog's rounded look.</summary>
    private static Button Polish(Button b)
    {
        // Keeps any padding the caller already set and replaces only the default all-zero
        // Thickness.
        b.Padding = b.Padding == default ? new Thickness(14, 4, 14, 4) : b.Padding;
        b.SetResourceReference(Control.BackgroundProperty, "Surface2Brush");
        b.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        return b;
    }

    /// <summary>
    /// Builds the whole window in display order: header, map, mode tiles, buttons, progress,
    /// status, then results. Sizing runs after all controls exist, and the initial mode is set
    /// last.
    /// </summary>
    public LostPartitionDialog(Window? owner, DiskLayout disk, int sector)
        : base(owner!, L("Phân vùng bị mất", "Lost partitions"), L("Đóng", "Close"), 900)
    {
        Owner = owner;
        _disk = disk;
        _sector = sector;
        Title = L("Phân vùng bị mất", "Lost partitions") + " · " + disk.Label;

        var red = LostBrush();

        // ---------------- HEADER ----------------
        var hdr = new TextBlock
        {
            Text = L("Khôi phục phân vùng hoặc cứu dữ liệu", "Recover partitions or rescue data"),
            FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = red, Margin = new Thickness(0, 0, 0, 4)
        };

        // ---------------- CONTENT ----------------
        var disktxt = new TextBlock
        {
            Text = L("Ổ: ", "Disk: ") + disk.Label + "   GUID đĩa: " + disk.Signature.ToUpperInvariant() +
                   "   " + disk.Style,
            FontSize = 12,
            Foreground = MutedBrush(),
            Margin = new Thickness(0, 0, 0, 10)
        };

        var sp = new StackPanel();
        sp.Children.Add(hdr);
        sp.Children.Add(disktxt);

        // The map gets the same layout and sector size so it can place GPT entries, which are
        // stored in sectors, on the byte scale.
        _map = new DiskMap { Disk = disk, Sector = sector, Height = 34, Margin = new Thickness(0, 0, 0, 8) };
        sp.Children.Add(_map);
        sp.Children.Add(Legend());

        // ---------------- OPTIONS ----------------
        AddHead(sp, L("1. Cách tìm", "1. How to search"));

        // Two auto rows and three equal columns: each tile sits in row 0 at its own column, and
        // the note spans all three columns in row 1.
        var opts = new Grid();
        opts.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        opts.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        opts.ColumnDefinitions.Add(new ColumnDefinition());
        opts.ColumnDefinitions.Add(new ColumnDefinition());
        opts.ColumnDefinitions.Add(new ColumnDefinition());
        _tiles =
        [
            Tile("\uE721", L("Quét boot sector", "Scan boot sectors"),
                L("Tìm dấu vết phân vùng NTFS / FAT32 / exFAT còn nguyên", "Looks for surviving NTFS / FAT32 / exFAT remains"),
                "", () => SelectMode(0)),
            Tile("\uF427", L("Tìm kỹ toàn ổ", "Deep search whole disk"),
                L("Đọc toàn bộ ổ từng sector, không bỏ sót", "Reads the whole disk sector by sector, nothing is skipped"),
                "", () => SelectMode(1)),
            Tile("\uEA18", L("Bảng GPT dự phòng", "Backup GPT table"),
                L("Mỗi ổ GPT có 2 bản bảng phân vùng: ở đầu và ở cuối đĩa; khi bản ở đầu bị xóa, bản ở cuối thường vẫn đúng", "Every GPT disk keeps two copies of the partition table: at the start and at the end; when the first copy is deleted, the one at the end is usually still correct"),
                "", () => SelectMode(2))
        ];
        // Column i matches tile i, so the visual order left to right is mode 0, 1, 2.
        for (var i = 0; i < _tiles.Length; i++)
        {
            var tile = _tiles[i];
            opts.Children.Add(tile);
            Grid.SetRow(tile, 0);
            Grid.SetColumn(tile, i);
        }

        var tileNote = new TextBlock
        {
            Text = L("Khôi phục phân vùng = CÓ THAO TÁC GHI lên đĩa (chỉ ghi bảng phân vùng, sao lưu bảng cũ trước).",
                 "Restoring a partition = a WRITE operation on the disk (partition table only, old table backed up first)."),
            FontSize = 10.5,
            Foreground = MutedBrush(),
            Margin = new Thickness(2, 6, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetRow(tileNote, 1);
        Grid.SetColumn(tileNote, 0);
        Grid.SetColumnSpan(tileNote, 3);
        opts.Children.Add(tileNote);
        sp.Children.Add(opts);

        // Computed once for the opening status text and the initial scope. A RAW disk counts as
        // having free space because RunScan scans it whole as one region.
        var noFree = !HasFree();

        _btnScan = Polish(new Button
        {
            MinHeight = 36, Width = 160,
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    new TextBlock { Text = "▶", FontSize = 13, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center },
                    new TextBlock { Text = L("Bắt đầu tìm", "Start searching"), VerticalAlignment = VerticalAlignment.Center }
                }
            }
        });
        // Mode 2 reads the GPT copies. Any other mode scans with whatever scope and depth
        // SelectMode last set.
        _btnScan.Click += (_, _) => { if (_mode == 2) CheckGpt(); else RunScan(); };
        // Starts disabled; SetBusy enables it only while busy outside mode 2.
        _btnStop = Polish(new Button { Content = L("Dừng", "Stop"), MinHeight = 36, Padding = new Thickness(14, 4, 14, 4), Margin = new Thickness(8, 0, 0, 0), IsEnabled = false });
        // Any exception thrown by Cancel is logged through Diag.Silent and not shown to the user.
        _btnStop.Click += (_, _) => { try { _cts?.Cancel(); } catch (Exception ex) { Diag.Silent("LostPartitionDialog.Catch", ex); } };
        var bar = new WrapPanel
        {
            Margin = new Thickness(2, 10, 0, 0),
            Children = { _btnScan, _btnStop }
        };
        sp.Children.Add(bar);

        // Value runs from 0 to 100 to match the whole percent from RunScan's callback. CheckGpt
        // and restore switch the bar to indeterminate instead.
        _prog = new ProgressBar { Height = 6, IsIndeterminate = false, Value = 0, Visibility = Visibility.Collapsed, Margin = new Thickness(2, 10, 0, 0) };
        sp.Children.Add(_prog);
        _st = new TextBlock
        {
            FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 6, 0, 0),
            Text = L("Có thể bấm [▶ Bắt đầu tìm] bất cứ lúc nào để quét ổ ", "You can press [▶ Start searching] at any time to scan disk ")
                 + disk.Label + " (" + PartFmt.Size(disk.Size) + ")." + (noFree
                     ? L("  ·  ổ này không còn vùng chưa phân vùng → đã chuyển sang quét TOÀN Ổ.", "  ·  this disk has no unallocated space → switched to scanning the WHOLE disk.")
                     : "")
        };
        _st.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
        sp.Children.Add(_st);
        sp.Children.Add(Legend());

        // ---------------- RESULTS ----------------
        AddHead(sp, L("2. Phân vùng có thể bị mất", "2. Possibly lost partitions"));
        // Disks with 4096-byte sectors get a taller minimum and a taller cap on window height.
        var minH = _disk.SectorSize == 4096 ? 480.0 : 440.0;
        var biggestW = SystemParameters.PrimaryScreenWidth - 80;
        var biggestH = SystemParameters.PrimaryScreenHeight - (_disk.SectorSize == 4096 ? 400 : 360);
        // Worked example on a 1920×1080 screen with 512-byte sectors: biggestW 1840 gives maxW =
        // max(min(1200, 1840), 1226.67) = 1226.67. maxH = min(560, 720) = 560, and Height =
        // min(560, 720) = 560.
        var maxW = Math.Max(Math.Min(1200, biggestW), biggestW * 2 / 3);
        var maxH = Math.Min(_disk.SectorSize == 4096 ? 580 : 560, biggestH);
        Width = maxW;
        Height = Math.Min(maxH, SystemParameters.PrimaryScreenHeight * 2 / 3);
        // Since MinWidth equals MaxWidth, the width is effectively fixed. MaxHeight equals the
        // starting Height, so the window can only shrink vertically, down to MinHeight.
        MinWidth = Math.Min(Width, maxW);
        MinHeight = Math.Min(minH, maxH);
        MaxWidth = maxW;
        MaxHeight = Height;
        SizeToContent = SizeToContent.Manual;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // With maxH at most 580, maxH - 500 is at most 80, so this height is 120.
        _list = new ListBox
        {
            Height = Math.Max(120, maxH - 500),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Margin = new Thickness(0, 0, 0, 8),
            SelectionMode = SelectionMode.Single,
        };
        // Pushes the selected Item into the map and redraws it so the matching region gets the
        // thicker selection pen.
        _list.SelectionChanged += (_, _) => { _map.Selected = Selected(); _map.InvalidateVisual(); };
        sp.Children.Add(_list);
        Body.Children.Add(sp);

        _mode = 0;
        // Mode 0 starts highlighted, with quick depth; scope falls back to the whole disk when
        // there is no free space.
        SetTileSelected(_tiles[0], true);
        _scopeIdx = noFree ? 1 : 0;
        _depthIdx = 0;
        // Gives the map its own copy of the (still empty) list.
        _map.Found = [.. _items];

        // Cancelling on close lets a running scan stop, but its awaited continuation still runs
        // and updates the controls.
        Closed += (_, _) => { try { _cts?.Cancel(); } catch (Exception ex) { Diag.Silent("LostPartitionDialog.Catch", ex); } };
    }

    /// <summary>
    /// True when the layout has any Unallocated part or the disk is RAW.
    /// </summary>
    private bool HasFree() => _disk.Parts.Any(p => p.Kind == PartKind.Unallocated) || _disk.Style == "RAW";

    /// <summary>
    /// Mode 2 leaves scope and depth unchanged because CheckGpt ignores them. The status text
    /// changes only when idle, so it never overwrites scan progress.
    /// </summary>
    private void SelectMode(int m)
    {
        _mode = m;
        for (var i = 0; i < _tiles.Length; i++) SetTileSelected(_tiles[i], i == m);
        if (m == 0) { _scopeIdx = HasFree() ? 0 : 1; _depthIdx = 0; }   // quét boot sector = nhanh
        if (m == 1) { _scopeIdx = 1; _depthIdx = 1; }                   // tìm kỹ = toàn ổ, từng sector
        if (!_busy) _st.Text = m == 2 ? "Bấm [▶ Bắt đầu tìm] để đọc bảng GPT dự phòng."
            : "Bấm [▶ Bắt đầu tìm]. Có thể bấm [⏹ Dừng] bất cứ lúc nào.";
    }

    /// <summary>
    /// Each operation opens its own device and disposes it inside its worker lambda, so no handle
    /// is kept between scans.
    /// </summary>
    private IBlockDevice OpenDisk() => new PhysicalDiskDevice(@"\\.\PhysicalDrive" + _disk.Number, _sector, false);

    /// <summary>Phân vùng hiện có trong bảng của Windows.</summary>
    private IEnumerable<(long off, long size, string title)> Existing() =>
        _disk.Parts.Where(p => p.Kind != PartKind.Unallocated).Select(p => (p.Offset, p.Size, p.Title));

    /// <summary>
    /// Reads back the Item that Fill stored in the card's Tag; null when nothing is selected.
    /// </summary>
    private Item? Selected() => (_list.SelectedItem as ListBoxItem)?.Tag as Item;

    /// <summary>
    /// GPT entries can be restored whenever the dialog is idle. Scan finds can be restored only if
    /// they overlap no existing partition.
    /// </summary>
    private bool CanRestore(Item? it) => !_busy && it != null && (it.Gpt != null || (it.Lost != null && it.Lost.OverlapWith.Length == 0));

    /// <summary>
    /// Rebuilds `_items`, the cards and the map from scratch. Callers pass `_items.ToList()`
    /// because the first step clears `_items`, and passing the list itself would leave nothing to
    /// iterate. The rebuild after SetBusy(false) also re-evaluates CanRestore, which is what
    /// enables the Restore buttons once a task ends.
    /// </summary>
    private void Fill(IEnumerable<Item> items)
    {
        _items.Clear();
        _list.Items.Clear();
        foreach (var it in items)
        {
            _items.Add(it);
            // GPT entries always count as strong; scan finds use their own Strong flag.
            var strong = it.Gpt != null || (it.Lost?.Strong ?? false);
            var overlapped = it.Lost != null && it.Lost.OverlapWith.Length > 0;
            // Each Item here has exactly one of Gpt or Lost set, so the `!` branch is reached only
            // for scan finds.
            var off = it.Gpt != null ? it.Gpt.Offset(_sector) : it.Lost!.Offset;
            var size = it.Gpt != null ? it.Gpt.Size(_sector) : it.Lost!.Size;
            var name = it.Gpt != null
                ? it.Gpt.TypeText + (it.Gpt.Name.Length > 0 ? " · \"" + it.Gpt.Name + "\"" : "")
                : it.Lost!.FileSystem;

            var head = new TextBlock { Text = name + " · " + PartFmt.Size(size), FontSize = 14, FontWeight = FontWeights.SemiBold };
            head.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            // Integer division gives whole MiB, truncating. For example, an offset of
            // 1,048,576,000 bytes shows as "1,000 MB".
            var pos = new TextBlock
            {
                Text = L($"Vị trí {off / 1048576:N0} MB", $"Position {off / 1048576:N0} MB"),
                FontSize = 11.5,
                Margin = new Thickness(0, 1, 0, 3)
            };
            pos.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            // The badge is chosen in this order: overlapped (red), then GPT, then strong (green),
            // then weak (amber).
            var badge = new Border
            {
                CornerRadius = new CornerRadius(6), Padding = new Thickness(7, 1, 7, 1), HorizontalAlignment = HorizontalAlignment.Left,
                Background = new SolidColorBrush(overlapped ? Color.FromRgb(254, 226, 226)
                    : strong ? Color.FromRgb(220, 252, 231) : Color.FromRgb(254, 243, 199)),
                Child = new TextBlock
                {
                    FontSize = 11, FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(overlapped ? Color.FromRgb(153, 27, 27)
                        : strong ? Color.FromRgb(22, 101, 52) : Color.FromRgb(146, 64, 14)),
                    Text = overlapped ? L("⛔ Bị phân vùng " + it.Lost!.OverlapWith + " đè - chỉ cứu tệp được", "⛔ Overwritten by partition " + it.Lost!.OverlapWith + " - files can only be rescued")
                        : it.Gpt != null ? "✔ Có trong bảng GPT dự phòng"
                        : strong ? "✔ Chắc chắn - còn boot sector / cấu trúc hợp lệ"
                        : "⚠ Có thể - dấu vết yếu, có thể đã bị ghi đè một phần"
                }
            };
            var evidence = new TextBlock
            {
                Text = it.Gpt != null ? "Có trong bảng GPT nhưng không còn trong bảng phân vùng Windows đang dùng." : it.Lost!.Evidence,
                FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0)
            };
            evidence.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            var body = new StackPanel { Children = { head, pos, badge, evidence } };

            // Enabled state is fixed when the card is built. SetBusy does not touch it, so only a
            // new Fill refreshes it.
            var restoreBtn = new Button
            {
                Content = "Khôi phục phân vùng", MinHeight = 32,
                Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 0, 6),
                IsEnabled = CanRestore(it),
                ToolTip = "Tạo lại MỤC phân vùng đúng vị trí / kích thước (không định dạng, không ghi vào dữ liệu)"
            };
            // The PrimaryButton style is applied only if the application defines that resource.
            if (Application.Current?.TryFindResource("PrimaryButton") is Style btnStyle)
                restoreBtn.Style = btnStyle;
            var rescueBtn = new Button
            {
                Content = "Cứu tệp", MinHeight = 32,
                Padding = new Thickness(12, 4, 12, 4),
                ToolTip = "Mở trình cứu dữ liệu (chỉ đọc) trên vùng này, lưu tệp sang ổ khác"
            };
            var btns = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0),
                Children = { restoreBtn, rescueBtn }
            };
            // The body takes the remaining width, and the button column sizes to its content.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.Children.Add(body);
            Grid.SetColumn(btns, 1);
            grid.Children.Add(btns);

            var icon = new TextBlock
            {
                Text = overlapped ? "\uE7BA" : "\uEDA2",
                FontSize = 22,
                Margin = new Thickness(0, 2, 12, 0),
                VerticalAlignment = VerticalAlignment.Top,
                FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                Foreground = new SolidColorBrush(overlapped ? Color.FromRgb(220, 38, 38) : Color.FromRgb(22, 163, 74))
            };
            var dock = new DockPanel();
            DockPanel.SetDock(icon, Dock.Left);
            dock.Children.Add(icon);
            dock.Children.Add(grid);

            var wrap = new Border
            {
                CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 10, 12, 10), Child = dock
            };
            wrap.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            wrap.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            // The Tag is how Selected() finds the model behind a card.
            var item = new ListBoxItem { Content = wrap, Tag = it };
            item.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            item.Padding = new Thickness(0, 0, 0, 6);
            // Each button first selects its own card, because RestoreSelected and RescueSelected
            // act on the current selection, not on a captured item.
            restoreBtn.Click += (_, _) => { _list.SelectedItem = item; RestoreSelected(); };
            rescueBtn.Click += (_, _) => { _list.SelectedItem = item; RescueSelected(); };
            _list.Items.Add(item);
        }
        // The map gets a new list, and its selection is cleared because every card was just
        // rebuilt.
        _map.Found = [.. _items];
        _map.Selected = null;
        _map.InvalidateVisual();
    }

    /// <summary>
    /// Locks or unlocks Start, the tiles and the progress bar together, and allows Stop only for
    /// boot-sector scans.
    /// </summary>
    private void SetBusy(bool on)
    {
        _busy = on;
        _btnScan.IsEnabled = !on;
        _btnStop.IsEnabled = on && _mode != 2;
        foreach (var t in _tiles) t.IsEnabled = !on;
        _prog.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// async void, so every failure is caught inside. Regions are byte ranges passed unchanged to
    /// the engine.
    /// </summary>
    private async void RunScan()
    {
        var scope = _scopeIdx;
        var depth = _depthIdx;
        var regions = new List<(long off, long size)>();
        var startNote = "";
        if (scope == 0)
        {
            // Scope 0 scans only the Unallocated parts of the layout.
            regions = _disk.Parts.Where(x => x.Kind == PartKind.Unallocated).Select(x => (x.Offset, x.Size)).ToList();
            // On a RAW disk the whole disk replaces that list as a single region.
            if (_disk.Style == "RAW") regions = [(0, _disk.Size)];
            // With nothing to scan, the scope switches to the whole disk, and the note is prefixed
            // to every status message of this run.
            if (regions.Count == 0) { scope = 1; startNote = L("Ổ này không còn vùng chưa phân vùng → tự chuyển sang quét TOÀN Ổ. ", "This disk has no unallocated space → switched to scanning the WHOLE disk. "); }
        }
        if (scope == 1) regions = [(0, _disk.Size)];

        SetBusy(true);
        _prog.Value = 0;
        // Clears the previous results and the map before the new scan starts.
        Fill([]);
        _st.Text = startNote + L("Đang tìm...", "Searching...");
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        try
        {
            // Because the token is also passed to Task.Run, a cancel before the task starts raises
            // OperationCanceledException here.
            var list = await Task.Run(() =>
            {
                // Progress is reported only when the whole percent changes. For example, fractions
                // 0.123 and 0.128 both give 12, so the second is dropped.
                var lastPct = -1;
                Action<double> cb = f =>
                {
                    var pct = (int)(f * 100);
                    if (pct == lastPct) return;
                    lastPct = pct;
                    var what = depth == 1
                        ? (scope == 1
                            ? L("Đang dò từng sector trên toàn ổ...", "Scanning every sector of the whole disk...") + " " + pct + "%"
                            : L("Đang dò từng sector trong vùng chưa phân vùng...", "Scanning every sector of unallocated space...") + " " + pct + "%")
                        : (scope == 1
                            ? L("Đang dò boot sector trên toàn ổ...", "Scanning boot sectors on the whole disk...") + " " + pct + "%"
                            : L("Đang dò boot sector trong vùng chưa phân vùng...", "Scanning boot sectors in unallocated space...") + " " + pct + "%");
                    // The callback runs on the worker thread, so UI updates are queued to the
                    // dispatcher and never block the scan.
                    Dispatcher.BeginInvoke(() => { _prog.Value = pct; _st.Text = startNote + what; });
                };
                // The device is disposed when the lambda exits, whether the scan returns or
                // throws.
                using var dev = OpenDisk();
                // Depth 1 reads every sector of each region; depth 0 uses the quick boot-sector
                // scan.
                return depth == 1 ? PartitionRecoveryEngine.ScanFull(dev, regions, _sector, cb, ct)
                    : PartitionRecoveryEngine.ScanQuick(dev, regions, _sector, cb, ct);
            }, ct);

            // After the await, execution is back on the UI thread. Classify weighs the raw finds
            // against the partitions Windows currently lists.
            var existing = Existing();
            var cand = PartitionRecoveryEngine.Classify(list, existing);

            Fill(cand.Select(c => new Item { Lost = c }));
            // After a quick search the hint suggests the deep search, and adds the backup GPT
            // option only for GPT disks.
            string note = depth == 0
                ? L("Không tìm thấy phân vùng bị mất (NTFS / FAT32 / exFAT). Thử [Tìm kỹ toàn ổ]"
                    + (_disk.Style == "GPT" ? " hoặc [Bảng GPT dự phòng]" : "")
                    + "; hoặc dùng [Cứu dữ liệu] để quét sâu theo chữ ký tệp.", "No lost partition found (NTFS / FAT32 / exFAT). Try [Deep search whole disk]" + (_disk.Style == "GPT" ? " or [Backup GPT table]" : "") + "; or use [Data Recovery] for a deep file-signature scan.")
                : L("Không tìm thấy phân vùng bị mất (NTFS / FAT32 / exFAT). Thử [Cứu dữ liệu] để quét sâu theo chữ ký tệp.", "No lost partition found (NTFS / FAT32 / exFAT). Try [Data Recovery] for a deep file-signature scan.");
            _st.Text = startNote + (cand.Count == 0 ? note
                : L("Tìm thấy " + cand.Count + " phân vùng có thể đã mất - chọn hành động ngay trên thẻ ở bước 2.", "Found " + cand.Count + " possibly lost partition(s) - choose an action on the card in step 2."));
        }
        catch (OperationCanceledException) { _st.Text = L("Đã dừng tìm.", "Search stopped."); }
        catch (Exception ex) { _st.Text = L("Không quét được: ", "Could not scan: ") + Diag.UserReason(ex); }
        finally
        {
            // Busy must be cleared before Fill so the rebuilt cards get enabled Restore buttons.
            SetBusy(false);
            Fill(_items.ToList());
        }
    }

    /// <summary>
    /// Vietnamese wording of a validity flag, used in CheckGpt's status line.
    /// </summary>
    internal static string ValidVi(bool v) => v ? "hợp lệ" : "KHÔNG hợp lệ / không có";

    internal static string ValidEn(bool v) => v ? "valid" : "NOT valid / missing";

    /// <summary>
    /// Reads the primary and backup GPT and lists entries that the current table lacks. It has no
    /// cancellation source, so it runs to the end.
    /// </summary>
    private async void CheckGpt()
    {
        SetBusy(true);
        _prog.IsIndeterminate = true;
        _st.Text = "Đang đọc bảng GPT (chính + dự phòng)...";
        try
        {
            // The device is opened and disposed entirely on the worker thread.
            var table = await Task.Run(() => { using var dev = OpenDisk(); return GptRecovery.Read(dev, _sector); });
            var state = L($"GPT chính: {ValidVi(table.PrimaryValid)} · GPT dự phòng: {ValidVi(table.BackupValid)}. ",
                $"Primary GPT: {ValidEn(table.PrimaryValid)} · Backup GPT: {ValidEn(table.BackupValid)}. ");
            // With neither copy readable, the list is cleared and the method returns; the finally
            // block still resets the progress bar and busy state.
            if (!table.PrimaryValid && !table.BackupValid)
            {
                Fill([]);
                _st.Text = state + L("Không có bảng GPT nào đọc được (ổ MBR, hoặc cả hai bản đã bị xóa). Dùng [Tìm kỹ toàn ổ].", "No readable GPT table (MBR disk, or both copies erased). Use [Deep search whole disk].");
                return;
            }
            // Compares the GPT entries with the existing partitions' byte ranges and returns those
            // not present.
            var lost = GptRecovery.Missing(table, _sector, Existing().Select(x => (x.off, x.size)));
            Fill(lost.Select(e => new Item { Gpt = e }));
            _st.Text = state + (lost.Count == 0
                ? L("Mọi phân vùng trong bảng GPT đều đã có trong bảng hiện tại - bảng phân vùng không bị mất mục nào.", "Every partition in the GPT table is already in the current table - no entry is missing.")
                : L("Có " + lost.Count + " phân vùng có thể khôi phục từ GPT - chọn hành động ngay trên thẻ ở bước 2.", lost.Count + " partition(s) can be restored from GPT - choose an action on the card in step 2."));
        }
        catch (Exception ex) { _st.Text = L("Không đọc được GPT: ", "Could not read the GPT: ") + Diag.UserReason(ex); }
        finally { _prog.IsIndeterminate = false; SetBusy(false); Fill(_items.ToList()); }
    }

    /// <summary>
    /// Formats a GUID as a single-quoted, braced PowerShell literal, e.g.
    /// `'{ebd0a0a2-b9e5-4433-87c0-68b6b72699c7}'`.
    /// </summary>
    private static string Quote(Guid g) => "'{" + g.ToString("D") + "}'";

    /// <summary>
    /// Scan finds and GPT entries of this type are restored through PartitionRestore; other GPT
    /// types go through New-Partition.
    /// </summary>
    private static readonly Guid BasicDataType = new("ebd0a0a2-b9e5-4433-87c0-68b6b72699c7");

    /// <summary>
    /// Restores in steps: overlap check, confirmation, recheck on a worker, table backup, then the
    /// write. Any failure ends with a message, and the finally block always reopens the dialog.
    /// </summary>
    private async void RestoreSelected()
    {
        // Returns at once while another task runs; the card buttons still respond because they are
        // not disabled during work.
        if (Selected() is not { } it || _busy) return;
        string desc;
        long off, size;
        if (it.Gpt != null)
        {
            off = it.Gpt.Offset(_sector);
            size = it.Gpt.Size(_sector);
            desc = it.Gpt.TypeText + " " + PartFmt.Size(size);
        }
        else
        {
            off = it.Lost!.Offset;
            size = it.Lost.Size;
            desc = it.Lost.FileSystem + " " + PartFmt.Size(size);
        }

        // Half-open ranges overlap when each one starts before the other ends. An existing 0–100
        // MiB partition and a region starting exactly at 100 MiB do not overlap. This is the only
        // overlap check that applies to GPT entries.
        if (Existing().Any(e => e.off < off + size && off < e.off + e.size))
        {
            PMsg.Info(this, "Vùng này chồng lên phân vùng đang có - không thể tạo lại mục. Hãy dùng [Cứu tệp].", Title);
            return;
        }

        var mb = off / 1048576;
        var question = L($"Khôi phục = tạo lại MỤC phân vùng {desc} tại {mb} MB.\nKHÔNG định dạng, KHÔNG ghi vào vùng dữ liệu. Phần mềm sẽ sao lưu bảng phân vùng hiện tại trước khi ghi.\n",
                           $"Restore = recreate the partition ENTRY {desc} at {mb} MB.\nNo format, nothing is written to the data area. The current partition table is backed up before writing.\n")
                       + (it.Lost != null && !it.Lost.Strong
                           ? L("\n⚠ Bằng chứng YẾU - có thể là dữ liệu cũ đã bị ghi đè một phần.\n", "\n⚠ WEAK evidence - may be old data that was partly overwritten.\n")
                           : "")
                       + (_disk.Style == "RAW"
                           ? L("\nỔ chưa khởi tạo (RAW): sẽ khởi tạo bảng GPT trống trước (chỉ ghi bảng phân vùng).\n", "\nUninitialized disk (RAW): an empty GPT table is created first (partition table only).\n")
                           : "")
                       + L("\nKhôi phục ngay?", "\nRestore now?");
        // If the user declines, nothing is written and busy is never set.
        if (!PMsg.Ask(this, question, Title, true))
        {
            return;
        }

        SetBusy(true);
        _prog.IsIndeterminate = true;
        _st.Text = "Đang khôi phục mục phân vùng...";
        try
        {
            // 1) Kiểm tra lại: không có thao tác dở dang, đúng ổ, vùng vẫn còn trống.
            string err = await Task.Run(() =>
            {
                try
                {
                    if (PartitionMover.Blocked())
                        return L("Có lần dời phân vùng / sửa hệ thống tệp dở dang hoặc nhật ký hỏng - mở trang Chia ổ để Chạy tiếp / Hoàn tác trước.", "A partition move / file system repair is unfinished or its log is damaged - open the Partition page to Resume / Undo first.");
                    // Maps the stored number and unique id to the disk's current number. A
                    // mismatch raised by DiskIdentity.Require becomes the message.
                    int disk = DiskPartitionManagerService.ResolveDisk(_disk.Number, _disk.UniqueId, null);
                    DiskIdentity.Require(_disk.UniqueId, DiskPartitionManagerService.DiskIdFor(disk, _disk.UniqueId), disk);
                    // A renumbered disk is refused even when its identity matches, because the
                    // scan's layout belongs to the old number.
                    if (disk != _disk.Number)
                        return L($"Windows đã đánh số lại ổ (\"Ổ {_disk.Number}\" nay là \"Ổ {disk}\") sau khi quét - hãy đóng hộp thoại, Đọc lại rồi quét lại.", $"Windows renumbered the disk (\"Disk {_disk.Number}\" is now \"Disk {disk}\") after the scan - close this dialog, Reload and scan again.");
                    // Item1 false means the region is no longer free in the live table.
                    if (!DiskPartitionManagerService.RegionFree(disk, off, size).Item1)
                        return L($"Vùng {off / 1048576} MB ({PartFmt.Size(size)}) trên ổ {disk} không còn trống - bảng phân vùng đã đổi kể từ lúc quét. Hãy đóng hộp thoại, Đọc lại rồi quét lại.", $"The region at {off / 1048576} MB ({PartFmt.Size(size)}) on disk {disk} is no longer free - the partition table changed since the scan. Close this dialog, Reload and scan again.");
                    // Written on the worker thread and read after the await as disk2.
                    _target = disk;
                    return "";
                }
                catch (Exception ex) { return ex.Message; }
            });
            if (err.Length > 0)
            {
                PMsg.Info(this, L("Không khôi phục: " + err + "\nChưa thay đổi gì.", "Not restored: " + err + "\nNothing was changed."), Title);
                return;
            }

            int disk2 = _target;

            // 2) Sao lưu bảng phân vùng hiện tại trước khi ghi.
            string? backupErr = null;
            // A failed backup does not stop the restore by itself; the user decides whether to go
            // on.
            await Task.Run(() => { try { DiskPartitionBackup.Backup(_disk); } catch (Exception ex) { backupErr = Diag.UserReason(ex); } });
            if (backupErr != null && !PMsg.Ask(this, L("Không sao lưu được bảng phân vùng hiện tại (" + backupErr + ").\nVẫn tiếp tục khôi phục?", "Could not back up the current partition table (" + backupErr + ").\nContinue restoring anyway?"), Title, true))
            {
                return;
            }

            // 3) Tạo lại mục phân vùng.
            string result;
            // Scan finds and basic-data GPT entries go through RestoreEntry, which also receives
            // the disk style and size.
            if (it.Gpt == null || it.Gpt.TypeGuid == BasicDataType)
            {
                // GPT entries have no Lost, so their file system defaults to "NTFS".
                var fs = it.Lost?.FileSystem ?? "NTFS";
                // Fields are copied to locals before the worker task starts.
                string style = _disk.Style;
                long dsz = _disk.Size;
                int sec = _sector;
                result = await Task.Run(() =>
                {
                    try { return PartitionRestore.RestoreEntry(disk2, style, dsz, sec, off, size, fs, l => PartitionLog.Line(l)); }
                    catch (Exception ex) { return ex.Message; }
                });
            }
            else
            {
                // Offset and size are in bytes. On a RAW disk an Initialize-Disk GPT command runs
                // first in the same script. Example: disk 3, offset 1048576, size 104857600 gives
                // `New-Partition -DiskNumber 3 -Offset 1048576 -Size 104857600 -GptType '{…}'
                // -ErrorAction Stop | Out-Null`.
                var ps = (_disk.Style == "RAW" ? "Initialize-Disk -Number " + disk2 + " -PartitionStyle GPT -ErrorAction Stop; " : "")
                         + "New-Partition -DiskNumber " + disk2 + " -Offset " + off + " -Size " + size
                         + " -GptType " + Quote(it.Gpt.TypeGuid) + " -ErrorAction Stop | Out-Null";
                var run = await Task.Run(() => DiskPartitionManagerService.RunPs(ps, -1));
                // Item1 of 0 counts as success; otherwise Item3 becomes the error text.
                result = run.Item1 == 0 ? "" : run.Item3;
            }

            // Both paths use an empty string to mean success.
            if (result.Length == 0)
            {
                Changed = true;
                PMsg.Info(this, L("Đã tạo lại mục phân vùng. Mở File Explorer để kiểm tra dữ liệu; nếu Windows báo cần định dạng thì KHÔNG định dạng - dùng [Cứu tệp].\nBản sao lưu bảng phân vùng: " + DiskPartitionBackup.Dir,
                    "Partition entry recreated. Open File Explorer to check the data; if Windows asks to format, do NOT format - use [Rescue files].\nPartition table backup: " + DiskPartitionBackup.Dir), Title);
                _st.Text = "✔ Đã khôi phục mục phân vùng. Đóng hộp thoại để đọc lại danh sách ổ.";
            }
            else
            {
                PMsg.Info(this, L("Không tạo được: " + result, "Could not create: " + result), Title);
                _st.Text = L("Không khôi phục được - xem thông báo.", "Could not restore - see the message.");
            }
        }
        catch (Exception ex)
        {
            PMsg.Info(this, L("Không khôi phục được: ", "Recovery failed: ") + Diag.UserReason(ex), Title);
        }
        finally { _prog.IsIndeterminate = false; SetBusy(false); Fill(_items.ToList()); }
    }

    /// <summary>
    /// Works on any card, including overlapped ones and while busy, because it only reads through a
    /// separate device.
    /// </summary>
    private void RescueSelected()
    {
        if (Selected() is not { } it) return;
        long off, size;
        string title;
        if (it.Gpt != null)
        {
            off = it.Gpt.Offset(_sector);
            size = it.Gpt.Size(_sector);
            title = "Vùng GPT " + it.Gpt.TypeText + " · " + PartFmt.Size(size) + " · " + off / 1048576 + " MB";
        }
        else
        {
            off = it.Lost!.Offset;
            size = it.Lost.Size;
            title = "Vùng mất " + it.Lost.FileSystem + " · " + PartFmt.Size(size) + " · " + off / 1048576 + " MB";
        }
        int disk = _disk.Number;
        int sec = _sector;
        // Drive letters of the partitions that have one (Letter not zero) are passed on to the
        // recovery dialog.
        var letters = _disk.Parts.Where(p => p.Letter != 0).Select(p => p.Letter).ToList();
        // Each call opens a new physical device wrapped in a SubRangeDevice over off..off+size.
        // The captured locals keep the factory independent of later dialog state.
        Func<IBlockDevice> factory = () => new SubRangeDevice(new PhysicalDiskDevice(@"\\.\PhysicalDrive" + disk, sec, false), off, size, true);
        var dlg = new DataRecoveryDialog(this, factory, title, sec, letters);
        dlg.ShowDialog();
    }

    /// <summary>
    /// Fill's callers set exactly one of Lost or Gpt on each Item.
    /// </summary>
    private sealed class Item
    {
        public LostPartition? Lost;
        public GptEntry? Gpt;
        public string Text = "";
    }

    /// <summary>Biểu đồ một ổ: từng phân vùng Windows biết + mỗi vùng tìm thấy (xanh lá), trên cùng một hàng.</summary>
    private sealed class DiskMap : FrameworkElement
    {
        public DiskLayout? Disk;
        public List<Item> Found = [];
        public int Sector = 512;
        public Item? Selected;

        private static Brush Fz(byte r, byte g, byte b, byte a = 255)
        {
            var br = new SolidColorBrush(Color.FromArgb(a, r, g, b));
            br.Freeze();
            return br;
        }

        /// <summary>
        /// Brushes are read on every render, so a theme change takes effect at the next redraw.
        /// </summary>
        private static bool Dk => ThemeManager.IsDark;

        private static Brush Track => Dk ? Fz(31, 41, 55) : Fz(243, 244, 246);
        private static Brush Part => Dk ? Fz(30, 58, 95) : Fz(219, 234, 254);
        private static Brush TextBr => Dk ? Fz(229, 231, 235) : Fz(31, 41, 55);

        /// <summary>
        /// Fixed colours are frozen once and shared by all maps.
        /// </summary>
        private static readonly Brush FoundBr = Fz(34, 197, 94, 112);
        private static readonly Pen Edge = new(Fz(147, 197, 253), 1);
        private static readonly Pen FoundPen = new(Fz(22, 163, 74), 1.5);
        private static readonly Pen SelPen = new(Fz(21, 128, 61), 3);

        private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

        /// <summary>
        /// Draws the track first, then existing partitions, then found regions on top, so found
        /// areas stay visible over partitions they overlap.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            var w = ActualWidth;
            // Maps a byte offset to pixels, clamped to [0, w]. With w = 800 and a 1,000 GB disk,
            // an offset of 250 GB gives 200 px. It is only called after the size check below.
            double X(long o) => Math.Max(0, Math.Min(w, w * o / Disk!.Size));
            var h = ActualHeight;

            // Drawn before the null and size check, so an empty map still shows its track.
            dc.DrawRoundedRectangle(Track, null, new Rect(0, 0, w, h), 6, 6);
            if (Disk == null || Disk.Size <= 0) return;

            foreach (var p in Disk.Parts.Where(x => x.Kind != PartKind.Unallocated))
            {
                var x = X(p.Offset);
                // Partitions are at least 2 px wide, and a label is drawn only when a partition is
                // wider than 34 px.
                var r = Math.Max(x + 2, X(p.End));
                dc.DrawRoundedRectangle(Part, Edge, new Rect(x, 2, r - x, h - 4), 4, 4);
                if (r - x > 34) T(dc, p.LetterText.Length > 0 ? p.LetterText : PartFmt.Size(p.Size), x + 4, 4);
            }

            foreach (var f in Found)
            {
                var off = f.Gpt != null ? f.Gpt.Offset(Sector) : f.Lost!.Offset;
                var size = f.Gpt != null ? f.Gpt.Size(Sector) : f.Lost!.Size;
                var x = X(off);
                // Found regions are at least 3 px wide and are inset 6 px vertically, against 2 px
                // for partitions, so they sit inside partition bars.
                var r = Math.Max(x + 3, X(off + size));
                // Selection is matched by reference against the Item that SelectionChanged stored.
                dc.DrawRoundedRectangle(FoundBr, f == Selected ? SelPen : FoundPen, new Rect(x, 6, r - x, h - 12), 4, 4);
                if (r - x > 50) T(dc, PartFmt.Size(size), x + 4, h - 20);
            }

            if (Found.Count == 0)
                T(dc, L("Phân vùng tìm thấy sẽ hiện màu xanh lá ở đây", "Partitions found will appear in green here"), 8, h - 18);
        }

        /// <summary>
        /// Uses the element's DPI so text stays sharp on scaled displays.
        /// </summary>
        private void T(DrawingContext dc, string s, double x, double y) =>
            dc.DrawText(new FormattedText(s, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), 11, TextBr, VisualTreeHelper.GetDpi(this).PixelsPerDip), new Point(x, y));
    }
}
