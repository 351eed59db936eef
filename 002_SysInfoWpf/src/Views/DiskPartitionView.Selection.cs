/*
 * Builds the partition table card for the partition-manager mode and handles selecting disks and
 * partitions in it. TableCard lays out a header row and then, for each disk in _vm.SimDisks, a
 * clickable disk header followed by one grid row per partition. HookDisk and Hook attach the click
 * handlers and the context menus whose items dispatch to the Do* actions. Selection is shared
 * between _vm.Selected (a partition) and _selDisk (a disk number, -1 when none); Select and
 * SelectDisk clear each other's side, repaint every row through callbacks stored in _selVisuals
 * and rebuild the left panel. DiskOp, DoExtendWizard and DoMerge validate the target, ask through
 * dialogs, queue operations on the view model and then call Build to redraw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SysInfoWpf.Services.Partition;
using SysInfoWpf.ViewModels;
using SysInfoWpf.Views.Partition;

namespace SysInfoWpf.Views
{
    /// <summary>Chế độ Quản lý phân vùng - giả lập các thao tác rồi Áp dụng.</summary>
    public partial class DiskPartitionView : UserControl
    {
        // Chip màu theo loại phân vùng - đồng bộ màu với thanh visual bên trên (PartKindBrush /
        // PartUsedBrush trong App.xaml). Chỉ hiện ở cột "Phân vùng" của card bình thường (col==0),
        // bảng visual/simulator giữ nhãn chữ thuần gọn.
        private static UIElement KindChip(PartInfo p, string full, int col)
        {
            // The label and base colour come from p.Kind; any kind not listed falls through to the
            // default "Hệ thống" label and slate colour.
            string label; Color base_;
            switch (p.Kind)
            {
                case PartKind.Os: label = "Hệ điều hành"; base_ = Color.FromRgb(0x1D, 0x4E, 0xD8); break;
                case PartKind.Data: label = "Dữ liệu"; base_ = Color.FromRgb(0x63, 0x66, 0xF1); break;
                case PartKind.Recovery: label = "Recovery"; base_ = Color.FromRgb(0xD9, 0x77, 0x06); break;
                case PartKind.Unallocated: label = "Trống"; base_ = Color.FromRgb(0x94, 0xA3, 0xB8); break;
                default: label = "Hệ thống"; base_ = Color.FromRgb(0x64, 0x74, 0x8B); break;
            }
            // The background reuses the base RGB with alpha 0x1E, so the chip is a light tint of
            // the text colour. The tooltip carries the full cell text passed in, because the chip
            // shows only the short kind label.
            var chip = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 1, 8, 2),
                Margin = new Thickness(8, 6, 4, 6),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Background = new SolidColorBrush(Color.FromArgb(0x1E, base_.R, base_.G, base_.B)),
                Child = new TextBlock
                {
                    Text = PartitionText.T(label),
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(base_),
                    TextTrimming = TextTrimming.CharacterEllipsis
                },
                ToolTip = full
            };
            // The column is set here so the caller only has to add the chip to its row grid.
            Grid.SetColumn(chip, col);
            return chip;
        }

        private UIElement ReadStatusUi()
        {
            // With no disks read, the status line shows a warning, plus LoadError when that is
            // non-empty. Otherwise it shows the drive count, LastReadInfo and a compatibility
            // suffix when CompatRead is on. The English text picks "drive" for exactly one disk,
            // so two disks read as "Read 2 drives · …".
            var bar = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
            // Thông tin ổ lấy từ WMI (Win32_DiskDrive/LogicalDisk) - tương tích mọi driver ổ,
            // không phụ thuộc storage stack DeviceIoControl (đó là lỗi "Access is denied" trước đây).
            var info = Muted(_vm.Disks.Count == 0
                ? "⚠ Chưa đọc được ổ đĩa nào." + (_vm.LoadError.Length > 0 ? " Lỗi: " + _vm.LoadError : "")
                : L("Đã đọc " + _vm.Disks.Count + " ổ · " + DiskPartitionManagerService.LastReadInfo + (DiskPartitionManagerService.CompatRead ? " (chế độ tương thích)" : ""),
                    "Read " + _vm.Disks.Count + (_vm.Disks.Count == 1 ? " drive · " : " drives · ") + DiskPartitionManagerService.LastReadInfo + (DiskPartitionManagerService.CompatRead ? " (compatibility mode)" : "")));
            info.Margin = new Thickness(2, 4, 10, 0);
            // The error brush is used only when the disk list is empty. SetResourceReference keeps
            // it following theme resource changes.
            if (_vm.Disks.Count == 0) info.SetResourceReference(TextBlock.ForegroundProperty, "ErrBrush");
            bar.Children.Add(info);
            // Nút "Đọc lại chế độ tương thích": đổi qua lại giữa đọc nhanh (IOCTL) và đọc tương thích.
            var re = new Button { Content = PartitionText.T(DiskPartitionManagerService.CompatRead ? "Đọc lại kiểu nhanh (IOCTL)" : "Thiếu ổ? Đọc lại chế độ tương thích"), Padding = new Thickness(10, 2, 10, 2), Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = "Đọc danh sách ổ bằng PowerShell (Get-Disk / Get-Partition) như bản cũ - chậm hơn vài giây nhưng tương thích mọi driver ổ" };
            // The button toggles CompatRead and restarts the read with Start(true). When
            // operations are queued, the user must confirm first, because the prompt states that
            // rereading discards the queue. The button label reflects the mode at the time the
            // card was built.
            re.Click += (s, e) => { if (_vm.PendingOperations.Count > 0 && !Ask("Đọc lại sẽ hủy hàng đợi hiện tại. Tiếp tục?")) return; DiskPartitionManagerService.CompatRead = !DiskPartitionManagerService.CompatRead; Start(true); };
            bar.Children.Add(re);
            return bar;
        }

        private UIElement TableCard()
        {
            var card = Card();
            // Card() is expected to return a border whose Child is a StackPanel; this cast throws
            // otherwise.
            var sp = (StackPanel)card.Child;
            // Responsive: khi cửa sổ hẹp (chia đôi màn hình cạnh cửa sổ quản lý) cột "Tình trạng" co lại
            // trước rồi đến các cột khác, chữ rút ngắn và cắt bằng "…" - KHÔNG ăn đè lên cột kế bên.
            card.SizeChanged += (s, e) => FitColumns(e.NewSize.Width - card.Padding.Left - card.Padding.Right - 2);
            sp.Children.Add(ReadStatusUi());

            // Header row
            var head = RowGrid();
            // The header cells come from Heads. The row is recorded in _tblRows with null cell
            // texts, alongside every data row, so column sizing covers the header too.
            head.SetResourceReference(Panel.BackgroundProperty, "Surface2Brush");
            for (int c = 0; c < Heads.Length; c++)
                head.Children.Add(Cell(PartitionText.T(Heads[c]), c, true, "TextMutedBrush"));
            ApplyColumns(head, null);
            _tblRows.Add((head, null));
            sp.Children.Add(head);

            foreach (var disk in _vm.SimDisks)
            {
                // The disk header shows number, model, partition style and size, with a suffix
                // when Unsupported holds a reason. HookDisk makes clicking it select the whole
                // disk.
                var dh = new Border { CornerRadius = new CornerRadius(4), Margin = new Thickness(0, 8, 0, 2), Padding = new Thickness(6, 5, 6, 5) };
                dh.SetResourceReference(Border.BackgroundProperty, "Surface2Brush");
                var dt = new TextBlock
                {
                    Text = "💽  Ổ " + disk.Number + "  (" + disk.Model + ", " + disk.Style + ", " + UiSize(disk.Size) + ")" + (disk.Unsupported.Length > 0 ? "   - không hỗ trợ chia" : ""),
                    FontWeight = FontWeights.Bold, FontSize = 12.5
                };
                dt.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
                dh.Child = dt;
                HookDisk(dh, disk);
                sp.Children.Add(dh);

                // Each partition of the simulated disk becomes one row: a bottom divider, a
                // selection background spanning all columns, then the cells.
                foreach (var p in disk.Parts)
                {
                    var row = RowGrid();
                    row.MinHeight = 40;
                    // Dòng mờ giữa các hàng
                    var divider = new Border { Height = 1, VerticalAlignment = VerticalAlignment.Bottom, Opacity = 0.6 };
                    divider.SetResourceReference(Border.BackgroundProperty, "LineBrush");
                    Grid.SetColumnSpan(divider, Widths.Length);
                    row.Children.Add(divider);
                    bool isSel = IsSel(p);
                    var bg = new Border { CornerRadius = new CornerRadius(6), Margin = new Thickness(0, 1, 0, 1) };
                    // applySel updates this captured flag, so the hover handlers below still know
                    // the current state after Select repaints the row without rebuilding it.
                    bool isSel_ = isSel; // biến giữ trạng thái chọn cho từng hàng (closure)
                    Action<bool> applySel = on =>
                    {
                        isSel_ = on;
                        if (on)
                        {
                            bg.SetResourceReference(Border.BackgroundProperty, "AccentSoftBrush");
                            bg.BorderThickness = new Thickness(1);
                            bg.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
                        }
                        else
                        {
                            // Deselecting drops the accent resource background and border, leaving
                            // a transparent fill that the hover handlers can tint.
                            bg.ClearValue(Border.BackgroundProperty);
                            bg.Background = Brushes.Transparent;
                            bg.BorderThickness = new Thickness(0);
                        }
                    };
                    applySel(isSel);
                    // The callback is stored so that Select and SelectDisk can repaint every
                    // existing row in place.
                    _selVisuals.Add((p, applySel));
                    // Hover tinting applies only to unselected rows, so it never overwrites the
                    // accent background; leaving resets to transparent.
                    row.MouseEnter += (s, e) => { if (!isSel_) bg.Background = new SolidColorBrush(Color.FromArgb(0x14, 0x40, 0x70, 0xA0)); };
                    row.MouseLeave += (s, e) => { if (!isSel_) bg.Background = Brushes.Transparent; };
                    Grid.SetColumnSpan(bg, Widths.Length);
                    row.Children.Add(bg);

                    // Used and free show "—" when the value is negative, except for unallocated
                    // space. For example, a 10 GB unallocated area with UsedBytes -1 shows "0 B"
                    // used and the full 10 GB free.
                    var cells = new[]
                    {
                        (p.IsProtected ? "🔒 " : "") + PartitionLabels.Name(p),
                        UiSize(p.Size),
                        p.UsedBytes >= 0 ? UiSize(p.UsedBytes) : p.Kind == PartKind.Unallocated ? "0 B" : "—",
                        p.FreeBytes >= 0 ? UiSize(p.FreeBytes) : p.Kind == PartKind.Unallocated ? UiSize(p.Size) : "—",
                        PartitionText.T(PartitionLabels.FileSystem(p)),
                        PartitionText.T(PartitionLabels.Type(disk.Style, p)),
                        PartitionText.T(PartitionLabels.Status(p))
                    };
                    for (int c = 0; c < cells.Length; c++)
                    {
                        // Columns 4 and 5 render as a badge and a chip instead of plain text, but
                        // their strings stay in cells for column fitting and for the chip tooltip.
                        if (c == 4) { row.Children.Add(FsBadge(p, c)); continue; }  // cột Hệ thống tệp → huy hiệu màu
                        if (c == 5) { row.Children.Add(KindChip(p, cells[c], c)); continue; }  // cột Kiểu → chip màu theo loại
                        // The third argument is true for header cells and here only for the name
                        // cell of a selected row.
                        var lbl = Cell(cells[c], c, c == 0 && isSel, "TextBrush");
                        // The size columns 1 to 3 use a monospaced font at a smaller size, so the
                        // numbers line up across rows.
                        if (c >= 1 && c <= 3) { lbl.FontFamily = new System.Windows.Media.FontFamily("Cascadia Mono, Consolas"); lbl.FontSize = 12; }
                        lbl.ToolTip = cells[c].Length > 0 ? cells[c] : null; // hover xem chữ đầy đủ khi bị rút gọn
                        row.Children.Add(lbl);
                    }
                    // The row and its texts are registered in _tblRows like the header, so later
                    // width changes can shorten the texts again.
                    ApplyColumns(row, cells);
                    _tblRows.Add((row, cells));
                    Hook(row, p);
                    sp.Children.Add(row);
                }
            }
            return card;
        }

        /// <summary>
        /// The disk is resolved in priority order: an explicitly selected disk, then the disk of
        /// the selected partition, then the only disk when exactly one exists. Otherwise the user
        /// is told to pick one and null is returned. A number missing from _vm.Disks also yields
        /// null.
        /// </summary>
        private DiskLayout? SelDisk()
        {
            if (_selDisk >= 0) return _vm.Disks.FirstOrDefault(x => x.Number == _selDisk);
            var p = _vm.Selected;
            if (p != null) return _vm.Disks.FirstOrDefault(x => x.Number == p.DiskNumber);
            if (_vm.Disks.Count == 1) return _vm.Disks[0];
            Info("Hãy bấm chọn 1 ổ đĩa hoặc phân vùng cần thao tác.");
            return null;
        }

        /// <summary>Hộp thoại thuộc tính chi tiết của phân vùng (có căn chỉnh 1MB, GPT type...).</summary>
        private void ShowPartProps(PartInfo p)
        {
            var owner = this.Owner;
            var title = "Thuộc tính " + p.Title;
            var rows = new List<(string, string)>();
            rows.Add(("Ổ / phân vùng số", p.DiskNumber + " / " + p.PartitionNumber));
            rows.Add(("Ký tự / tên", (p.LetterText.Length > 0 ? p.LetterText : "(không có)") + " " + p.Label));
            rows.Add(("Hệ thống tệp", p.FileSystem.Length > 0 ? p.FileSystem : "RAW / không rõ"));
            rows.Add(("Dung lượng", UiSize(p.Size) + "  (" + p.Size.ToString("N0") + " byte)"));
            rows.Add(("Đã dùng / còn trống", UiSize(p.UsedBytes) + " / " + UiSize(p.FreeBytes)));
            // The offset is shown in whole MB by integer division, and alignment means the offset
            // is an exact multiple of 1 MiB. For example, offset 1048576 gives "1 MB" and "Đạt",
            // while offset 32256 gives "0 MB" and "Chưa".
            rows.Add(("Bắt đầu tại", (p.Offset / (1024 * 1024)).ToString("N0") + " MB  (byte " + p.Offset.ToString("N0") + ")"));
            rows.Add(("Căn chỉnh 1 MB (4K)", p.Offset % (1024 * 1024) == 0 ? "Đạt" : "Chưa"));
            rows.Add(("Loại GPT", p.GptType));
            rows.Add(("Đường dẫn ổ", p.VolumePath));
            rows.Add(("Khởi động / hệ thống / ẩn", (p.IsBoot ? "Có" : "Không") + " / " + (p.IsSystem ? "Có" : "Không") + " / " + (p.IsHidden ? "Có" : "Không")));
            var dlg = new PropertiesDialog(owner, title, rows);
            dlg.ShowDialog();
        }

        /// <summary>
        /// The order matters: Selected must be assigned before the repaint loop, because IsSel
        /// compares every row against the new selection.
        /// </summary>
        private void Select(PartInfo p)
        {
            _vm.Selected = p;  // tự bỏ chọn ổ (setter)
            _selDisk = -1;
            foreach (var (q, set) in _selVisuals) set(IsSel(q));
            // _leftHost may still be null before the left panel exists; in that case only the row
            // visuals change.
            if (_leftHost != null) _leftHost.Content = LeftPanel();  // mở đúng ngữ cảnh chức năng của ổ/phân vùng vừa chọn
        }

        /// <summary>Chọn ổ (header) → left panel hiện các chức năng cấp ổ. Card này là chế độ ổ, card khác bỏ chọn.</summary>
        private void SelectDisk(DiskLayout d)
        {
            _vm.Selected = null;   // tự bỏ chọn phân vùng (setter)
            _selDisk = d.Number;
            // Every partition row is painted unselected, because a disk selection excludes any
            // partition selection.
            foreach (var (q, set) in _selVisuals) set(false);
            if (_leftHost != null) _leftHost.Content = LeftPanel();
        }

        /// <summary>
        /// Rows match by disk number and start offset rather than by reference, so a PartInfo from
        /// a rebuilt list still counts as selected.
        /// </summary>
        private bool IsSel(PartInfo p) => _vm.Selected != null && _vm.Selected.DiskNumber == p.DiskNumber && _vm.Selected.Offset == p.Offset;

        /// <summary>
        /// Right-click also selects before the menu opens. Several actions, such as DoMerge and
        /// DoExtendWizard, read _vm.Selected instead of the captured p.
        /// </summary>
        private void Hook(FrameworkElement el, PartInfo p)
        {
            el.Cursor = System.Windows.Input.Cursors.Hand;
            el.MouseLeftButtonDown += (s, e) => Select(p);
            el.MouseRightButtonDown += (s, e) => Select(p);
            var m = new ContextMenu();
            // Unallocated space offers only partition creation; every other kind gets the full
            // menu below.
            if (p.Kind == PartKind.Unallocated)
            {
                Item(m, "Tạo phân vùng", () => DoCreate());
            }
            else
            {
                Item(m, "Khôi phục dữ liệu...", () => DoDataRecovery());
                Item(m, "Định dạng", () => DoFormat(p));
                Item(m, "Xóa", () => DoDelete(p));
                Item(m, "Di chuyển / Đổi kích thước", () => DoMove(p));
                Item(m, "Mở rộng", () => DoExtendWizard());
                Item(m, "Gộp", () => DoMerge());
                Item(m, "Chia", () => DoSplit(p));
                Item(m, "Sao chép", () => DoCopy());
                Item(m, "Đặt tên", () => DoLabel());
                Item(m, "Căn chỉnh", () => DoAlignPart());
                Item(m, "Kiểm tra hệ thống tệp", () => DoChkdsk());
                // Some items appear only when they apply: opening in Explorer needs a drive
                // letter, and NTFS to FAT32 also requires a size of at most 32 GiB (34359738368
                // bytes).
                if (p.Letter != 0) Item(m, "Mở trong File Explorer", () => DoOpenFolder(p));
                if (p.FileSystem == "FAT32" || p.FileSystem == "FAT") Item(m, "Chuyển FAT sang NTFS", () => DoToNtfs());
                if (p.FileSystem == "NTFS" && p.Letter != 0) Item(m, "Đổi cỡ cluster (giữ dữ liệu)", () => DoClusterResize(p));
                if (p.FileSystem == "NTFS" && p.Letter != 0 && p.Size <= 32L * 1024 * 1024 * 1024) Item(m, "Chuyển NTFS sang FAT32 (giữ dữ liệu)", () => DoNtfsToFat32(p));
                Item(m, "Đổi số serial", () => DoSerial());
                Item(m, "Đổi mã loại phân vùng", () => DoTypeId());
                Item(m, p.IsHidden ? "Hiện phân vùng" : "Ẩn phân vùng", () => DoHide());
                // The Active and primary/logical items appear only on MBR disks; if SimDisk finds
                // no disk, the null style omits both.
                if (_vm.SimDisk(p.DiskNumber)?.Style == "MBR") Item(m, p.IsActive ? "Bỏ Active" : "Đặt Active", () => DoActive());
                if (_vm.SimDisk(p.DiskNumber)?.Style == "MBR") Item(m, p.IsLogical ? "Đặt thành phân vùng Chính" : "Đặt thành phân vùng Logic", () => DoMbrKind());
                Item(m, "Kiểm tra bề mặt", () => DoSurfaceTestPart(p));
                Item(m, "Xóa sạch phân vùng", () => DoWipePart());
                Item(m, "Đổi ký tự ổ", () => DoLetter());
                // RAW repair is offered only for data partitions whose file system is empty or
                // "RAW", compared case-insensitively.
                if (p.Kind == PartKind.Data && (p.FileSystem.Length == 0 || p.FileSystem.Equals("RAW", StringComparison.OrdinalIgnoreCase)))
                    Item(m, "Sửa phân vùng RAW...", () => DoRecoverRaw(p));
                Item(m, "Thuộc tính", () => ShowPartProps(p));
            }
            el.ContextMenu = m;
        }

        private void HookDisk(FrameworkElement el, DiskLayout d)
        {
            el.Cursor = System.Windows.Input.Cursors.Hand;
            el.MouseLeftButtonDown += (s, e) => SelectDisk(d);
            el.MouseRightButtonDown += (s, e) => SelectDisk(d);
            var m = new ContextMenu();
            Item(m, "Kiểm tra căn chỉnh tất cả phân vùng", () => CheckAlign());
            Item(m, "Xóa tất cả phân vùng", () => DoDeleteAll(d));
            Item(m, "Kiểm tra bề mặt ổ (tìm sector lỗi)", () => DoSurfaceTest(d));
            m.Items.Add(new Separator());
            Item(m, "Quản lý thư mục & Khôi phục dữ liệu...", () => DoDataRecovery());
            Item(m, "Khôi phục phân vùng...", () => DoScanLost());
            Item(m, "Sửa ổ RAW...", () => DoRecoverRaw());
            m.Items.Add(new Separator());
            Item(m, "Xóa sạch ổ (Wipe)", () => DoWipe(d));
            // A disk with style "RAW" offers initialisation; any other style offers conversion to
            // the opposite style, with GPT converting to MBR and anything else to GPT.
            if (d.Style == "RAW") Item(m, "Khởi tạo ổ (GPT)", () => DoInitDisk(d));
            else Item(m, d.Style == "GPT" ? "Chuyển ổ GPT sang MBR" : "Chuyển ổ MBR sang GPT", () => DoConvert(d));
            m.Items.Add(new Separator());
            Item(m, "Thuộc tính", () => DoDiskProps(d));
            el.ContextMenu = m;
        }

        private void DiskOp(DiskLayout d, OpKind kind)
        {
            // The current entry from _vm.Disks is preferred over the passed layout, which is used
            // only when that number is no longer listed.
            var diskNow = _vm.Disks.FirstOrDefault(x => x.Number == d.Number) ?? d;
            // A disk counts as the running system disk if it is flagged boot or system, or if any
            // partition is an OS partition or flagged boot.
            bool isBoot = diskNow.IsBoot || diskNow.IsSystem || diskNow.Parts.Any(p => p.Kind == PartKind.Os || p.IsBoot);
            // The checks run in order: any queued operation on this disk blocks everything, the
            // system disk blocks every kind except InitDisk, and an Unsupported reason is shown
            // as-is.
            if (_vm.PendingOperations.Any(o => o.DiskNumber == d.Number))
            { Info("Ổ này đang có thao tác chờ - hãy Áp dụng hoặc Hủy trước."); return; }
            if (kind != OpKind.InitDisk && isBoot)
            { Info("Đây là ổ đang chạy Windows - không thể " + (kind == OpKind.ConvertStyle ? "chuyển kiểu ổ" : "xóa") + " khi Windows đang chạy trên nó."); return; }
            if (diskNow.Unsupported.Length > 0) { Info(diskNow.Unsupported); return; }

            // The operation is queued only after the switch completes; any cancelled prompt or
            // dialog returns before _vm.Add.
            var op = new PartitionOperation { Kind = kind, DiskNumber = d.Number };
            switch (kind)
            {
                case OpKind.DeleteAll:
                    if (!Ask("Xóa TOÀN BỘ phân vùng trên ổ " + d.Number + " (" + d.Model + ", " + PartFmt.Size(d.Size) + ")?\nDữ liệu sẽ mất khi Áp dụng.")) return;
                    op.Description = L($"XÓA TẤT CẢ phân vùng ổ {d.Number} - KHÔNG hoàn tác được", $"DELETE ALL partitions on disk {d.Number} - CANNOT be undone");
                    break;
                case OpKind.WipeDisk:
                    var wipeDlg = new WipeDialog(Owner, "ổ " + d.Number, d.Size);
                    if (wipeDlg.ShowDialog() != true) return;
                    op.Value = wipeDlg.Method.ToString();
                    // The method is stored as text and parsed back only for the description; if
                    // parsing fails, the ZeroFill name is shown.
                    string wipeMethodText = WipeEngine.Name(Enum.TryParse<WipeMethod>(op.Value, out var wipeMethod) ? wipeMethod : WipeMethod.ZeroFill);
                    op.Description = L($"XÓA SẠCH toàn bộ ổ {d.Number} - {wipeMethodText} - KHÔNG hoàn tác được", $"WIPE entire disk {d.Number} - {wipeMethodText} - CANNOT be undone");
                    break;
                case OpKind.ConvertStyle:
                    // A disk with any non-unallocated partition is routed to DoConvertKeep, and
                    // nothing is queued here.
                    bool hasParts = diskNow.Parts.Any(p => p.Kind != PartKind.Unallocated);
                    if (hasParts)
                    {
                        DoConvertKeep(diskNow);   // ổ có dữ liệu: chế độ giữ nguyên phân vùng
                        return;
                    }
                    op.FileSystem = diskNow.Style == "GPT" ? "MBR" : "GPT";   // chuyển = đổi sang kiểu đối nghịch
                    op.Description = L($"Chuyển ổ {d.Number} {diskNow.Style} → {op.FileSystem} (ổ trống)", $"Convert disk {d.Number} {diskNow.Style} → {op.FileSystem} (empty disk)");
                    break;
                // Disks larger than 2199023255552 bytes get GPT without a prompt. Otherwise
                // answering yes selects GPT and no selects MBR.
                case OpKind.InitDisk:
                    // Ổ ≥ 2TB phải GPT (MBR chỉ đánh địa chỉ 2TB, không boot được máy EFI hiện đại).
                    op.FileSystem = diskNow.Size > 2199023255552L ? "GPT" : (Ask("Khởi tạo ổ " + d.Number + " kiểu GPT (khuyên dùng, máy mới / UEFI)?\nChọn Không để dùng MBR (máy rất cũ).") ? "GPT" : "MBR");
                    op.Description = L($"Khởi tạo ổ {d.Number} ({op.FileSystem})", $"Initialize disk {d.Number} ({op.FileSystem})");
                    break;
            }
            // Build redraws the view, so the new operation and the simulated layout appear at
            // once.
            _vm.Add(op);
            Build();
        }

        /// <summary>
        /// The extend wizard works only on an OS or data partition that passes Guard. Its
        /// operations are queued as a plan only when the dialog is accepted and its result is
        /// marked Feasible.
        /// </summary>
        private void DoExtendWizard()
        {
            var p = _vm.Selected;
            if (!Guard(p, false)) return;
            if (p.Kind != PartKind.Os && p.Kind != PartKind.Data) { Info("Hãy chọn ổ Windows hoặc ổ dữ liệu cần mở rộng."); return; }
            var dlg = new ExtendDialog(Owner, _vm.SimDisk(p.DiskNumber), p);
            if (dlg.ShowDialog() == true && dlg.Result != null && dlg.Result.Feasible)
            { _vm.AddPlan(dlg.Result.Ops); Build(); }
        }

        /// <summary>
        /// The merge dialog targets the selected OS or data partition as the one that grows. An
        /// accepted result is queued as a single operation before the view is rebuilt.
        /// </summary>
        private void DoMerge()
        {
            var p = _vm.Selected;
            if (!Guard(p, false)) return;
            if (p.Kind != PartKind.Os && p.Kind != PartKind.Data) { Info("Chọn phân vùng sẽ được mở rộng (NTFS)."); return; }
            var dlg = new MergeDialog(Owner, _vm.SimDisk(p.DiskNumber), p);
            if (dlg.ShowDialog() == true && dlg.Result != null)
            { _vm.Add(dlg.Result); Build(); }
        }
    }
}
