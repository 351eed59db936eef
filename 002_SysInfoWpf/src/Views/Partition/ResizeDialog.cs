/*
 * Lets the user resize, move or split a partition by dragging a ResizeBar or by typing into three
 * number rows. Sync copies the bar's values into the rows, and FromBox and Nudge push row edits
 * back into the bar. The constructor sets the size limits from the used bytes, the free space on
 * either side and the space that can be borrowed from the next data partition. When the dialog
 * loads, it narrows those limits with the asynchronous proposal and, for a mounted NTFS volume,
 * runs a shrink analysis in the background; UpdateAnalysis shows the analysis for the current
 * size. Validate checks the limits and asks for confirmations, then fills Result with a single
 * operation or ResultOps with a planned chain, in which case Result is the chain's last operation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SysInfoWpf.Services.Partition;

namespace SysInfoWpf.Views.Partition;

/// <summary>Kéo dải = thay đổi kích thước + vị trí. Ba ô hiển thị bên dưới đồng bộ với dải.</summary>
public sealed class ResizeDialog : PDialog
{
    /// <summary>
    /// The partition being edited; Validate compares the bar against its original Offset and Size
    /// to work out the new offset and to detect "no change".
    /// </summary>
    readonly PartInfo _p;
    readonly bool _split;
    /// <summary>
    /// Free bytes before the partition, forced to 0 when moving is not allowed, so the bar starts
    /// with no left gap.
    /// </summary>
    readonly long _before;
    readonly ResizeBar _bar;
    readonly TextBox _bBefore, _bSize, _bAfter;
    readonly System.Windows.Controls.ComboBox _unit;
    readonly System.Windows.Controls.TextBlock _info;
    System.Windows.Controls.ComboBox? _letter;
    System.Windows.Controls.TextBox? _label;
    System.Windows.Controls.ComboBox? _splitFs, _splitCluster;     // cấu hình phân vùng được tạo khi chia
    /// <summary>
    /// Size limits for the bar. The constructor sets them, and the Loaded handler can only raise
    /// _min and lower _max.
    /// </summary>
    long _min, _max;
    long _winMin;                                  // điểm thu nhỏ được Windows cho PHÉP ngay lập tức
    /// <summary>
    /// Re-entrancy guard, set while Sync writes the text boxes, so FromBox ignores those writes as
    /// user input.
    /// </summary>
    bool _sync;
    CheckBox? _shadows;
    /// <summary>
    /// Null until the background analysis finishes; UpdateAnalysis and Validate treat null as
    /// having no analysis.
    /// </summary>
    NativeDisk.ShrinkAnalysis? _ana;
    readonly TextBlock _anaText;
    public PartitionOperation? Result;          // kết quả CHÍNH (op cuối khi có chuỗi)
    /// <summary>
    /// Read only by the Loaded handler and Validate, so the caller can still set it after
    /// construction, before the dialog loads.
    /// </summary>
    public bool VirtualPartition;               // phân vùng ảo: chỉ tạo (Create), không dời
    public List<PartitionOperation>? ResultOps; // chuỗi thao tác cần áp dụng
    readonly DiskLayout _disk;                  // để lập kế hoạch
    readonly bool _movable;
    /// <summary>
    /// Resize / move (or split) p: <paramref name="before"/> and <paramref name="after"/> are the
    /// free bytes next to it, <paramref name="propose"/> gives the (min, max) size Windows allows
    /// now (0 / long.MaxValue = no limit known). Split keeps the left part and makes a new
    /// partition of the rest.
    /// </summary>
    public ResizeDialog(Window owner, PartInfo p, long before, long after, bool split, List<char> letters,
        Func<Task<(long min, long max)>> propose, DiskLayout disk, bool movable = true)
        : base(owner, split ? L("Chia ", "Split ") + p.Title : L("Di chuyển / đổi kích thước ", "Move / resize ") + p.Title, L("Thêm vào hàng đợi", "Add to queue"), 640)
    {
        // Moving is always off for a split, whatever the caller passes.
        _p = p; _split = split; _disk = disk; _movable = movable && !split;
        _before = _movable ? before : 0;
        long used = Math.Max(0, p.UsedBytes);
        // Space the right edge may take from the next data partition (a plan then shrinks and moves it).
        long borrow = 0;
        if (!split)
        {
            // Takes the first partition at a higher offset that is not unallocated. It may lend
            // space only if it is a data partition with more than 64 MiB free, and it keeps 64 MiB
            // of that. Example: the next partition has 10 GiB free, so borrow = AlignDown(10 GiB -
            // 64 MiB).
            var next = disk.Parts.SkipWhile(x => x.Offset <= p.Offset).FirstOrDefault(x => x.Kind != PartKind.Unallocated);
            if (next != null && next.Kind == PartKind.Data && next.FreeBytes > 64L << 20) borrow = PartFmt.AlignDown(next.FreeBytes - (64L << 20));
        }
        // The lower limit is at least 64 MiB and at least the used bytes; a split adds 64 MiB on
        // top of the used bytes. Example: 30 GiB used in a split gives 30 GiB + 64 MiB.
        _min = Math.Max(64L << 20, used + (split ? 64L << 20 : 0));
        // In a split the kept part can grow to the partition size minus 16 MiB, but never below
        // _min. Otherwise the limit is both free gaps plus the partition plus the borrowable
        // space. Example: 0 before, 100 GiB size, 20 GiB after and 5 GiB borrow give 125 GiB.
        _max = split ? Math.Max(_min, p.Size - (16L << 20)) : _before + p.Size + after + borrow;
        _unit = UnitPicker();
        // Range leaves out the borrowable space, which is passed separately as Borrow. A split
        // starts with the kept part at half the partition, aligned down.
        _bar = new ResizeBar
        {
            Margin = new Thickness(0, 4, 0, 10), HorizontalAlignment = HorizontalAlignment.Stretch,
            Range = split ? p.Size : _before + p.Size + after, Before = _before, Size = split ? PartFmt.AlignDown(p.Size / 2) : p.Size,
            Min = _min, Max = _max, Used = split ? used : 0, Borrow = borrow,
        };
        Text(split ? L($"Giữ lại phần đầu cho {p.Title}, phần còn lại thành phân vùng mới. Đã dùng {PartFmt.Size(used)}.", $"Keep the first part for {p.Title}; the rest becomes a new partition. Used {PartFmt.Size(used)}.")
                   : L($"Kéo mép để đổi kích thước{(_movable ? ", kéo thân để dời" : "")}. Đã dùng {PartFmt.Size(used)}.", $"Drag an edge to resize{(_movable ? ", drag the body to move" : "")}. Used {PartFmt.Size(used)}."), 12.5);
        Body.Children.Add(_bar);
        var rows = new StackPanel();
        if (split)
        {
            // A split has no "before" row; Sync skips a null _bBefore, and Nudge and FromBox only
            // compare against it.
            _bBefore = null!;
            _bSize = NumRow(rows, L("Giữ lại cho ", "Keep for ") + p.Title, true);
            _bAfter = NumRow(rows, L("Phân vùng mới", "New partition"), true);
        }
        else
        {
            _bBefore = NumRow(rows, L("Vùng trống phía trước", "Free space before"), _movable);
            _bSize = NumRow(rows, L("Kích thước", "Size"), true);
            _bAfter = NumRow(rows, L("Vùng trống phía sau", "Free space after"), true);
        }
        Body.Children.Add(rows);
        if (split)
        {
            // The first free letter is the default. With an empty list nothing is selected, and
            // Validate turns that into letter 0.
            _letter = Combo(L("Ký tự ổ mới", "New drive letter"), letters.Select(c => (object)(c + ":")), letters.Count > 0 ? letters[0] + ":" : null);
            _label = Input(L("Tên ổ mới", "New volume label"), "");
            _splitFs = Combo(L("Hệ thống tệp", "File system"), new object[] { "NTFS", "FAT32", "exFAT" }, "NTFS");
            _splitCluster = Combo(L("Cỡ cluster", "Cluster size"), new object[] { L("Mặc định", "Default"), "4 KB", "8 KB", "16 KB", "32 KB", "64 KB" }, L("Mặc định", "Default"));
        }
        // Shown only for partitions with a drive letter. Validate still reads it when hidden,
        // where it stays unchecked.
        _shadows = new CheckBox { Content = L("Cho phép xóa điểm khôi phục (VSS) nếu Windows không thu nhỏ được", "Allow deleting restore points (VSS) if Windows cannot shrink"), Margin = new Thickness(0, 6, 0, 0),
            Visibility = p.Letter != 0 ? Visibility.Visible : Visibility.Collapsed };
        _shadows.SetResourceReference(ForegroundProperty, "TextBrush");
        Body.Children.Add(_shadows);
        _info = Text("", 12, false, "TextMutedBrush");
        _anaText = Text("", 12, false, "TextBrush");
        _unit.SelectionChanged += (_, _) => Sync(true);
        _bar.ValueChanged += _ => Sync(true);
        // The first Sync fills the rows before the awaited proposal. A positive min raises _min,
        // and a max is used only if it is positive and tighter. Any exception is logged silently,
        // and the dialog keeps the limits set by the constructor.
        Loaded += async (_, _) =>
        {
            Sync(true);
            try
            {
                var (min, max) = await propose();
                if (min > 0) { _winMin = min; _min = Math.Max(_min, min); _bar.Min = _min; }
                if (max > 0 && max < _max) { _max = max; _bar.Max = max; }
                _info.Text = L($"Cho phép: {PartFmt.Size(_min)} - {PartFmt.Size(_max)}", $"Allowed: {PartFmt.Size(_min)} - {PartFmt.Size(_max)}");
                // Shrink analysis of a mounted NTFS volume: used and unmovable data past each size.
                if (_p.Letter != 0 && _p.FileSystem == "NTFS" && _p.PartitionNumber > 0 && !VirtualPartition)
                {
                    _anaText.Text = "⏳ " + L("Đang phân tích dữ liệu cuối ổ…", "Analysing the data at the end of the volume…");
                    char letter = _p.Letter;
                    int disk = _p.DiskNumber, pn = _p.PartitionNumber;
                    // Only plain values are captured for the background task. After the await,
                    // UpdateAnalysis runs on the dialog's thread.
                    _ana = await Task.Run(() => NativeDisk.AnalyzeShrink(letter, DiskPartitionManagerService.SupportedMin(disk, pn)));
                    UpdateAnalysis();
                }
            }
            catch (Exception ex) { Services.Diag.Silent("ResizeDialog.Propose", ex); }
        };
    }

    /// <summary>
    /// Bytes per display unit: index 1 is MiB, index 2 is TiB, and any other index, including none
    /// selected, is GiB.
    /// </summary>
    double Unit => _unit.SelectedIndex == 1 ? 1048576.0 : _unit.SelectedIndex == 2 ? 1099511627776.0 : 1073741824.0;
    /// <summary>
    /// Decimals depend on the unit; for example 1.5 GiB shows as "1.50" in GiB and "1536" in MiB.
    /// </summary>
    string Fmt(long b) => (b / Unit).ToString(_unit.SelectedIndex == 1 ? "0" : _unit.SelectedIndex == 2 ? "0.000" : "0.00", Inv);

    /// <summary>Hàng số: ô chọn đơn vị chỉ nằm ở hàng ĐẦU, bên PHẢI ô số.</summary>
    TextBox NumRow(StackPanel host, string label, bool editable)
    {
        // Four columns: label, number box, spin buttons, then the unit picker (first row) or an
        // empty unit label.
        var g = new System.Windows.Controls.Grid { Margin = new Thickness(0, 3, 0, 3) };
        g.ColumnDefinitions.Add(new() { Width = new GridLength(190) });
        g.ColumnDefinitions.Add(new() { Width = new GridLength(160) });
        g.ColumnDefinitions.Add(new() { Width = new GridLength(26) });
        g.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var lb = new System.Windows.Controls.TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center };
        lb.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextBrush");
        var t = new System.Windows.Controls.TextBox { Padding = new Thickness(4, 2, 4, 2), IsEnabled = editable, VerticalContentAlignment = VerticalAlignment.Center };

        // Khi ô nhận focus (bàn phím hoặc cú click đầu tiên) thì chọn nguyên chuỗi.
        t.GotKeyboardFocus += (s, e) => t.SelectAll();
        // The first click on an unfocused box is swallowed and only focuses it, so the SelectAll
        // from GotKeyboardFocus is not undone by placing the caret.
        t.PreviewMouseLeftButtonDown += (s, e) => { if (!t.IsKeyboardFocusWithin) { e.Handled = true; t.Focus(); } };
        var up = new System.Windows.Controls.Primitives.RepeatButton { Content = "▲", FontSize = 7, Padding = new Thickness(0), IsEnabled = editable, Interval = 60 };
        var dn = new System.Windows.Controls.Primitives.RepeatButton { Content = "▼", FontSize = 7, Padding = new Thickness(0), IsEnabled = editable, Interval = 60 };
        var spin = new System.Windows.Controls.Primitives.UniformGrid { Rows = 2, Margin = new Thickness(2, 0, 0, 0), Children = { up, dn } };
        var unitLbl = new System.Windows.Controls.TextBlock { Text = "", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
        System.Windows.Controls.Grid.SetColumn(t, 1);
        System.Windows.Controls.Grid.SetColumn(spin, 2);
        g.Children.Add(lb); g.Children.Add(t); g.Children.Add(spin);
        // A row is first when the host has no Grid yet. Only that row hosts the shared _unit
        // combo, because a WPF element can have only one parent.
        bool first = host.Children.OfType<System.Windows.Controls.Grid>().Count() == 0;
        if (first) { System.Windows.Controls.Grid.SetColumn(_unit, 3); g.Children.Add(_unit); }
        else { unitLbl.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextMutedBrush"); System.Windows.Controls.Grid.SetColumn(unitLbl, 3); g.Children.Add(unitLbl); }
        host.Children.Add(g);
        // Chỉ ô cho phép sửa mới nhận gõ số / ▲▼.
        if (editable)
        {
            // Edits are committed on focus loss or Enter, not on every keystroke.
            t.LostFocus += (s, e) => FromBox(t);
            t.KeyDown += (s, e) => { if (e.Key == Key.Enter) FromBox(t); };
            up.Click += (s, e) => Nudge(t, 1);
            dn.Click += (s, e) => Nudge(t, -1);
        }
        return t;
    }

    void Nudge(TextBox t, int dir)
    {
        // One step is 256 MiB in MiB mode and 1 GiB for both GiB and TiB.
        long step = _unit.SelectedIndex == 1 ? 256L << 20 : 1L << 30;
        if (_split)
        {
            // In a split, the kept size is the only variable, so ▲ on the new-partition row
            // shrinks the kept part by one step.
            if (t == _bSize) _bar.SetValue(_bar.Size + dir * step, true); else _bar.SetValue(_bar.Size - dir * step, true);
            return;
        }
        // The "after" row keeps the start and changes the size, so raising it by a step shrinks
        // the partition by a step. The "before" row moves the partition and keeps its size.
        if (t == _bSize) _bar.Set(_bar.Before, _bar.Size + dir * step, true);
        else if (t == _bAfter) _bar.Set(_bar.Before, _bar.Size - dir * step, true);
        else if (t == _bBefore) _bar.Set(_bar.Before + dir * step, _bar.Size, true);
    }

    void FromBox(TextBox t)
    {
        if (_sync || _bar.Busy) return;
        // Tag holds the text Sync last wrote. A box left unchanged is skipped, so a rounded
        // display such as "1.50" is not written back over the exact byte size.
        if (t.Tag is string tag && tag == (t.Text ?? "").Trim()) return;     // ô KHÔNG ĐỔI (chỉ click vào rồi ra): không làm tròn lại
        // A comma is accepted as the decimal point; text that cannot be parsed is replaced by the
        // bar's current values.
        if (!double.TryParse((t.Text ?? "").Replace(',', '.'), NumberStyles.Float, Inv, out double v)) { Sync(true); return; }
        // Example: "20" in GiB gives 20 × 1073741824 bytes, then aligned down.
        long b = PartFmt.AlignDown((long)(v * Unit));
        if (_split)
        {
            if (t == _bSize) _bar.SetValue(b, true);
            else if (t == _bAfter) _bar.SetValue(_bar.Range - b, true);
        }
        else
        {
            if (t == _bSize) _bar.Set(_bar.Before, b, true);
            else if (t == _bAfter) _bar.Set(_bar.Before, _bar.Range - _bar.Before - b, true);
            else if (t == _bBefore) _bar.Set(b, _bar.Size, true);
        }
        // Re-syncs so the rows show the values the bar actually accepted after its own clamping.
        Sync(true);
    }

    void Sync(bool fromBar)
    {
        if (_sync) return;
        _sync = true;
        try
        {
            // Text and Tag get the same string, which is what lets FromBox recognise an untouched
            // box.
            if (_bBefore != null) { _bBefore.Text = Fmt(_bar.Before); _bBefore.Tag = Fmt(_bar.Before); }
            _bSize.Text = Fmt(_bar.Size); _bSize.Tag = Fmt(_bar.Size);
            // In a split the last row shows the remainder of the partition, never below 0;
            // otherwise it shows the bar's After.
            _bAfter.Text = Fmt(_split ? Math.Max(0, _bar.Range - _bar.Size) : _bar.After);
            _bAfter.Tag = Fmt(_split ? Math.Max(0, _bar.Range - _bar.Size) : _bar.After);
        }
        finally { _sync = false; }
        // Runs after the guard is released, so the analysis line follows every sync.
        UpdateAnalysis();
    }

    void UpdateAnalysis()
    {
        var a = _ana;
        // With no analysis, only the "analysing" placeholder (hourglass prefix) is cleared, and
        // any other text stays.
        if (a == null) { if (_anaText.Text.StartsWith("⏳")) _anaText.Text = ""; return; }
        long size = _bar.Size;
        // Keeping or growing the size in resize mode needs no shrink advice.
        if (!_split && size >= _p.Size) { _anaText.Text = ""; return; }
        // Summary line: the instant limit, the soft blocker if any, and the hard limit only when
        // it is above 2 MiB. A negative HardMin adds nothing, and 0 to 2 MiB reads as no unmovable
        // files.
        string tmplOp = $"⚡ Tức thì tới {PartFmt.Size(a.InstantMin)}" +
            (a.SoftMin > 0 ? $" · {a.SoftBlocker} chặn ở {PartFmt.Size(a.SoftMin)}" : "") +
            (a.HardMin > 2L << 20 ? $" · ⛔ không nhỏ hơn {PartFmt.Size(a.HardMin)} ({a.HardBlocker})" : a.HardMin < 0 ? "" : " · không có tệp cấm dời");
        string s;
        // The thresholds are checked in order: instant, then hard, then soft, then data movement.
        // Example: with InstantMin 80 GiB, no soft or hard limit and a size of 70 GiB, the last
        // branch says 10 GiB at the end must be moved.
        if (size >= a.InstantMin) { s = $"✅ Kích thước này: thu nhỏ TỨC THÌ (không phải dời dữ liệu)."; _anaText.SetResourceReference(TextBlock.ForegroundProperty, "OkBrush"); }
        else if (a.HardMin > 0 && size < a.HardMin)
        {
            // The hard-limit message differs for boot, system or pagefile blockers (shrink before
            // the OS starts) and for all others.
            s = $"⛔ Kích thước này nhỏ hơn mức {a.HardBlocker} cho phép khi Windows đang chạy" +
                ((_p.IsBoot || _p.Kind == PartKind.System || _ana.HardBlocker.StartsWith("pagefile"))
                    ? " - EVVOVO sẽ thu nhỏ ở chế độ KHỞI ĐỘNG LẠI (trước khi Windows chạy, như MiniTool): lúc đó pagefile / tệp hệ thống không bị khóa." : ".");
            _anaText.SetResourceReference(TextBlock.ForegroundProperty, "ErrBrush");
        }
        else if (a.SoftMin > 0 && size < a.SoftMin)
        { s = $"⏳ Kích thước này: phải dời dữ liệu + {(a.SoftBlocker.StartsWith("hiber") ? "tạm tắt ngủ đông" : "xóa điểm khôi phục")} (ô tick bên dưới)."; _anaText.SetResourceReference(TextBlock.ForegroundProperty, "WarnBrush"); }
        else
        { s = $"⏳ Kích thước này: phải dời dữ liệu ở phần bị cắt trước ({PartFmt.Size(Math.Max(0, a.InstantMin - size))} cuối ổ) - lâu hơn, vẫn an toàn."; _anaText.SetResourceReference(TextBlock.ForegroundProperty, "WarnBrush"); }
        _anaText.Text = $"{tmplOp}\n{s}";
    }

    /// <summary>
    /// Returns false after showing a message, or when the user declines one of the questions.
    /// </summary>
    protected override bool Validate()
    {
        long size = _bar.Size;
        // Nhỏ hơn mức Windows cho phép khi đang chạy: phải xác nhận tường minh trước mọi kiểm tra khác.
        if (_ana != null && _ana.HardMin > 0 && size < _ana.HardMin && !_bar.Busy)
        {
            if (!PMsg.Ask(this, $"Kích thước {PartFmt.Size(size)} nhỏ hơn mức Windows cho phép khi đang chạy ({PartFmt.Size(_ana.HardMin)}, do {_ana.HardBlocker}).\n\n" +
                (_ana.HardBlocker.StartsWith("pagefile") || _p.IsBoot || _p.Kind == PartKind.System
                    ? "Khi Áp dụng, EVVOVO sẽ khởi động lại máy và thu nhỏ ở màn hình đen TRƯỚC khi Windows chạy (như MiniTool) - lúc đó pagefile / hiberfil / tệp hệ thống chưa bị khóa nên dời được.\n\n"
                    : "Thao tác có thể không thực hiện được.\n\n") + "Vẫn dùng kích thước này?", Title))
                return false;
        }
        // A busy bar is rejected along with out-of-range sizes.
        if (_bar.Busy || size < _min || size > _max)
        { PMsg.Info(this, $"Kích thước phải trong khoảng {PartFmt.Size(_min)} - {PartFmt.Size(_max)}.", Title); return false; }
        // The VSS permission counts only when shrinking; growing never sets it.
        bool wantShadows = _shadows!.IsChecked == true && size < _p.Size;
        if (wantShadows && !PMsg.Ask(this, $"CẢNH BÁO: thao tác này có thể XÓA điểm khôi phục / bản sao lưu VSS của ổ {_p.Letter}:.\n\n" +
            "Bạn đã sao lưu dữ liệu quan trọng và thực sự muốn cho phép xóa điểm khôi phục nếu Windows không thể thu nhỏ ổ?", "Xác nhận xóa điểm khôi phục", true))
            return false;
        if (!_split)
        {
            // The offset shifts by the change in the left gap. Example: offset 10 GiB, _before 2
            // GiB and bar Before 0.5 GiB give an offset of 8.5 GiB.
            long off = _p.Offset - _before + _bar.Before;
            if (size == _p.Size && off == _p.Offset) { PMsg.Info(this, "Chưa thay đổi kích thước / vị trí.", Title); return false; }
            // Phân vùng ảo: chỉ một thao tác Create, không lập kế hoạch dời.
            if (VirtualPartition)
            {
                // The offset is aligned up and the sizes aligned down, so the created partition
                // stays inside the chosen span.
                Result = new PartitionOperation
                {
                    Kind = OpKind.Create, DiskNumber = _p.DiskNumber,
                    CreateOffset = PartFmt.AlignUp(off), NewSize = PartFmt.AlignDown(size), CreateSize = PartFmt.AlignDown(size),
                };
                return true;
            }

            // Lấy thêm dung lượng từ phân vùng bên phải: lập kế hoạch mở rộng.
            if (_bar.Borrowed > 0)
            {
                // Borrowing only extends the right edge, so the start must stay where it is. The
                // planner gets the growth (size minus _p.Size), and the user sees its numbered
                // steps before accepting.
                if (off != _p.Offset) { PMsg.Info(this, "Khi lấy thêm dung lượng từ phân vùng bên phải, hãy giữ nguyên vị trí bắt đầu (không kéo mép trái / thân cùng lúc).", Title); return false; }
                var ext = OperationPlanner.PlanExtend(_disk, _p, size - _p.Size);
                if (!ext.Feasible) { PMsg.Info(this, ext.Reason, Title); return false; }
                if (!PMsg.Ask(this, $"Kế hoạch: {ext.Summary}\n\n{string.Join("\n", ext.Steps.Select((x, k) => (k + 1) + ". " + x))}\n\nThêm vào hàng đợi?", Title)) return false;
                ResultOps = ext.Ops;
                // Only the shrinking Resize steps in the plan carry the VSS permission.
                foreach (var debug in ResultOps) if (debug.Kind == OpKind.Resize && debug.NewSize < debug.OldSize) debug.AllowDeleteShadows = wantShadows;
                Result = ResultOps.LastOrDefault();
                return true;
            }
            if (_p.Kind == PartKind.Recovery && !PMsg.Ask(this, "Di chuyển phân vùng Recovery có thể ảnh hưởng Windows RE (môi trường khôi phục). Phần mềm sẽ kiểm tra và bật lại Windows RE sau khi dời.\nBạn có chắc chắn không?", "Di chuyển Recovery", true)) return false;
            try
            {
                // If the planner throws, its message is shown and the dialog stays open. An empty
                // plan makes Validate return false.
                ResultOps = OperationPlanner.CompileResizeMove(_disk, _p, off, size, _winMin);
                foreach (var debug in ResultOps) if (debug.Kind == OpKind.Resize && debug.NewSize < debug.OldSize) debug.AllowDeleteShadows = wantShadows;
            }
            catch (Exception ex) { PMsg.Info(this, ex.Message, Title); return false; }
            Result = ResultOps.LastOrDefault();
            return ResultOps.Count > 0;
        }
        // Only a split reaches this point, because every non-split path above returns.
        Result = new PartitionOperation
        {
            Kind = _split ? OpKind.Split : OpKind.Resize, DiskNumber = _p.DiskNumber, PartitionNumber = _p.PartitionNumber,
            OldSize = _p.Size, NewSize = size, OldLetter = _p.Letter, Consolidate = true, AllowDeleteShadows = wantShadows
        };
        if (_split)
        {
            // The new partition starts at the first aligned point after the kept part and runs to
            // the old end. Example: offset 1 GiB, size 100 GiB, kept 40 GiB give CreateOffset 41
            // GiB and CreateSize 60 GiB, when already aligned.
            Result.CreateOffset = PartFmt.AlignUp(_p.Offset + size);
            Result.CreateSize = PartFmt.AlignDown(_p.Offset + _p.Size - Result.CreateOffset);
            // With no selected letter, "\0" yields letter 0, and the description then leaves out
            // the drive.
            Result.NewLetter = (_letter!.SelectedItem as string ?? "\0")[0];
            Result.Label = DiskPartitionManagerService.CleanLabel(_label!.Text);
            Result.FileSystem = (_splitFs?.SelectedItem as string) ?? "NTFS";
            string cs = (_splitCluster?.SelectedItem as string) ?? "";
            // "32 KB" becomes 32768; "Default", or anything not ending in " KB", becomes 0.
            Result.ClusterSize = cs.EndsWith(" KB", StringComparison.Ordinal) && int.TryParse(cs.Split(' ')[0], out int kb) ? kb * 1024 : 0;
            // FAT32 rejects a cluster size above 64 KB before Result is treated as final.
            if (Result.FileSystem == "FAT32" && Result.ClusterSize > 65536)
            { PMsg.Info(this, "FAT32 chỉ hỗ trợ cỡ cluster tới 64 KB.", Title); return false; }
            string newDrv = Result.NewLetter == 0 ? "" : $"{Result.NewLetter}: ";
            Result.Description = L($"Chia {_p.Title}: giữ {PartFmt.Size(size)}, tạo ổ {newDrv}{PartFmt.Size(Result.CreateSize)}", $"Split {_p.Title}: keep {PartFmt.Size(size)}, create drive {newDrv}{PartFmt.Size(Result.CreateSize)}");
        }
        else Result.Description = size < _p.Size
            ? L($"Thu nhỏ {_p.Title}: {PartFmt.Size(_p.Size)} → {PartFmt.Size(size)}", $"Shrink {_p.Title}: {PartFmt.Size(_p.Size)} → {PartFmt.Size(size)}")
            : L($"Mở rộng {_p.Title}: {PartFmt.Size(_p.Size)} → {PartFmt.Size(size)}", $"Extend {_p.Title}: {PartFmt.Size(_p.Size)} → {PartFmt.Size(size)}");
        return true;
    }
}
