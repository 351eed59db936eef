/*
 * Builds the clickable tiles of the partition map and runs the resize/split, create, format and
 * delete actions for the selected partition. Each action reads _vm.Selected and checks it against
 * the view model and the disk's rules. It then shows a dialog or a confirmation, adds to or edits
 * the view model's pending-operation queue, and calls Build to redraw from the simulated result.
 * When an operation is already queued for the partition, resize and format edit that queued entry
 * instead of adding a second one. Each tile stores its partition and a selection-styling callback
 * in _selVisuals.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using SysInfoWpf.Services.Partition;
using SysInfoWpf.ViewModels;
using SysInfoWpf.Views.Partition;

namespace SysInfoWpf.Views;

public partial class DiskPartitionView : UserControl
{
    /// <summary>
    /// Builds one map tile with a usage bar, a title, a size line and, for simulated partitions, a
    /// dashed outline; last drops the right margin so the final tile sits flush, and Hook wires the
    /// finished Border before it is returned.
    /// </summary>
    private UIElement MapSegment(PartInfo p, bool last)
    {
        var isUnal = p.Kind == PartKind.Unallocated;
        var kc = KindColor(p.Kind);
        // The fill fraction is 0 for unallocated space, UsedBytes / VolumeSize capped at 1 when
        // both are known, and otherwise 1 (a full bar); for example 30 GB used of 120 GB gives
        // 0.25.
        var used = isUnal ? 0d : (p.UsedBytes >= 0 && p.VolumeSize > 0 ? Math.Min(1, (double)p.UsedBytes / p.VolumeSize) : 1);
        var box = new Border
        {
            CornerRadius = new CornerRadius(7), Padding = new Thickness(7, 5, 7, 5),
            Margin = new Thickness(0, 0, last ? 0 : 4, 0), BorderThickness = new Thickness(1.5),
            Cursor = Cursors.Hand, SnapsToDevicePixels = true,
        };
        // Resource references rather than fixed brushes keep the tile following theme changes;
        // apply later switches between these same keys.
        box.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        box.SetResourceReference(Border.BorderBrushProperty, "LineStrongBrush");

        var st = new StackPanel();
        // Three borders stack in one grid cell: a white base, the track (hatched for unallocated,
        // a lightened kind color otherwise) and the left-aligned fill on top.
        var barWrap = new Grid { Height = 12, Margin = new Thickness(0, 0, 0, 5) };
        barWrap.Children.Add(new Border { CornerRadius = new CornerRadius(3), Background = Brushes.White });
        Brush unallocBg;
        if (isUnal)
        {
            // 🎨 Trắng + chéo xám để phân biệt với phần đã sử dụng
            var lb = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(6, 6), MappingMode = BrushMappingMode.Absolute, SpreadMethod = GradientSpreadMethod.Repeat };
            // The brush repeats over absolute 6×6 units, and the two stops at 0.45 make a hard
            // edge, so the track shows stripes rather than a smooth blend.
            lb.GradientStops.Add(new GradientStop(Color.FromArgb(102, 148, 163, 184), 0));
            lb.GradientStops.Add(new GradientStop(Color.FromArgb(102, 148, 163, 184), 0.45));
            lb.GradientStops.Add(new GradientStop(Color.FromArgb(30, 148, 163, 184), 0.45));
            lb.GradientStops.Add(new GradientStop(Color.FromArgb(30, 148, 163, 184), 1));
            unallocBg = lb;
        }
        else
        {
            // For real partitions the track behind the fill uses Lighten(kc, .72).
            unallocBg = new SolidColorBrush(Lighten(kc, .72));
        }
        barWrap.Children.Add(new Border { CornerRadius = new CornerRadius(3), Background = unallocBg });
        if (!isUnal)
        {
            var fill = new Border { CornerRadius = new CornerRadius(3), HorizontalAlignment = HorizontalAlignment.Left, Background = new LinearGradientBrush(Lighten(kc, .10), kc, 0) };
            // The real bar width is unknown while the tile is built, so the fill width is
            // recomputed on every size change; Math.Max keeps at least 4 px visible, e.g. 200 px
            // at 25% gives 50 px, and 200 px at 1% gives 4 px.
            barWrap.SizeChanged += (s, e) => fill.Width = Math.Max(4, e.NewSize.Width * used);
            barWrap.Children.Add(fill);
        }
        st.Children.Add(barWrap);

        var fs = PartitionText.T(PartitionLabels.FileSystem(p));
        // When the file-system text is empty or a dash, MSR partitions show "MSR" and all others
        // show the translated fallback.
        if (string.IsNullOrEmpty(fs) || fs == "—") fs = p.Kind == PartKind.Msr ? "MSR" : PartitionText.T("Khác");
        string head, sub;
        if (isUnal) { head = PartitionText.T("(Chưa phân vùng)"); sub = $"{UiSize(p.Size)} (Trống)"; }
        else
        {
            // A lettered partition reads as letter, colon, label, then the file system in
            // brackets; a letterless one shows only the bracketed file system, with a Recovery or
            // EFI suffix for those kinds.
            head = p.Letter != 0 ? $"{p.Letter}:{(string.IsNullOrEmpty(p.Label) ? "" : p.Label)} ({fs})" : "(" + fs + ")" + (p.Kind == PartKind.Recovery ? " Recovery" : p.Kind == PartKind.Esp ? " EFI" : "");
            // The usage percentage is added only when both byte counts are known; otherwise the
            // line shows the size alone.
            sub = UiSize(p.Size); if (p.UsedBytes >= 0 && p.VolumeSize > 0) sub += $" (Đã dùng: {Math.Round(used * 100)}%)";
        }
        var t1 = new TextBlock { Text = head, FontSize = 11.5, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        t1.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        st.Children.Add(t1);
        var t2 = new TextBlock { Text = sub, FontSize = 10.8, Margin = new Thickness(0, 1, 0, 0), FontFamily = new FontFamily("Cascadia Mono, Consolas"), TextTrimming = TextTrimming.CharacterEllipsis };
        t2.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
        st.Children.Add(t2);

        var wrap = new Grid();
        wrap.Children.Add(st);
        // The dashed overlay marks a partition that exists only in the pending plan;
        // IsHitTestVisible = false lets clicks reach the Border underneath.
        if (p.Simulated)
            wrap.Children.Add(new Rectangle { Stroke = new SolidColorBrush(Color.FromRgb(245, 158, 11)), StrokeThickness = 2, StrokeDashArray = new DoubleCollection { 3, 2 }, RadiusX = 6, RadiusY = 6, IsHitTestVisible = false });
        box.Child = wrap;

        // selected is captured by apply and by both hover handlers, so hovering recolors the
        // border only while the tile is not selected and never overrides the selected look.
        bool selected = false;
        Action<bool> apply = on =>
        {
            selected = on;
            if (on)
            {
                box.BorderBrush = new SolidColorBrush(kc);
                box.BorderThickness = new Thickness(2);
                box.SetResourceReference(Border.BackgroundProperty, "AccentSoftBrush");
            }
            else
            {
                box.SetResourceReference(Border.BorderBrushProperty, "LineStrongBrush");
                box.BorderThickness = new Thickness(1.5);
                box.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            }
        };
        // The tile starts in the state IsSel reports; storing apply in _selVisuals lets other code
        // restyle this tile without rebuilding the map.
        apply(IsSel(p));
        _selVisuals.Add((p, apply));
        box.MouseEnter += (s, e) => { if (!selected) box.BorderBrush = new SolidColorBrush(kc); };
        box.MouseLeave += (s, e) => { if (!selected) box.SetResourceReference(Border.BorderBrushProperty, "LineStrongBrush"); };
        // The tooltip adds file system and usage only for allocated space, the used part only when
        // UsedBytes is known, and a pending-change note for simulated partitions.
        box.ToolTip = p.Title + "\nDung lượng: " + UiSize(p.Size) + (isUnal ? "" : $"\nHệ thống tệp: {fs}{(p.UsedBytes >= 0 ? $" · Đã dùng {UiSize(p.UsedBytes)} ({Math.Round(used * 100)}%)" : "")}") + (p.Simulated ? "\n⏳ Thay đổi đang chờ áp dụng" : "");
        Hook(box, p);
        return box;
    }

    /// <summary>
    /// The null-forgiving operator assumes the view is inside a window whenever a dialog or message
    /// is shown.
    /// </summary>
    private Window Owner => Window.GetWindow(this)!;
    private bool Ask(string q) => PMsg.Ask(Owner, q, "Quản lý phân vùng");
    private void Info(string t) => PMsg.Info(Owner, t, "Quản lý phân vùng");

    /// <summary>
    /// Shows the reason and returns false when CanEdit gives a non-empty string, or when
    /// unallocated space is not allowed; p is dereferenced only after CanEdit has returned an empty
    /// string.
    /// </summary>
    private bool Guard(PartInfo? p, bool allowUnalloc)
    {
        var why = _vm.CanEdit(p);
        if (why.Length > 0) { Info(why); return false; }
        if (!allowUnalloc && p!.Kind == PartKind.Unallocated) { Info("Hãy chọn 1 phân vùng (không phải vùng trống)."); return false; }
        return true;
    }

    // ------------------------------------------------------------------
    // Hành động
    // ------------------------------------------------------------------
    private void DoResize(bool split)
    {
        // Selected is taken as non-null here; Guard then vets it and rejects unallocated space.
        var p = _vm.Selected!;
        if (!Guard(p, false)) return;
        var disk = _vm.SimDisk(p.DiskNumber);
        // vùng trống liền trước / liền sau
        var idx = disk!.Parts.FindIndex(x => x.Offset == p.Offset);
        long before = idx > 0 && disk.Parts[idx - 1].Kind == PartKind.Unallocated ? disk.Parts[idx - 1].Size : 0;
        long after = idx >= 0 && idx + 1 < disk.Parts.Count && disk.Parts[idx + 1].Kind == PartKind.Unallocated ? disk.Parts[idx + 1].Size : 0;

        // Đã có lệnh đổi kích thước trước đó RỒI? Sửa trực tiếp.
        var opIx = DiskPartitionViewModel.OpIndexOf(p);
        if (opIx >= 0)
        {
            if (split)
            {
                // The MBR limit counts every non-unallocated entry of the simulated disk, queued
                // partitions included.
                if (disk!.Style == "MBR" && disk.Parts.Count(x => x.Kind != PartKind.Unallocated) >= 4)
                { Info("Ổ MBR đã đủ 4 phân vùng chính - không chia thêm được."); return; }
                // The cloned queued entry is shrunk to the new size, and the space left after it
                // becomes a separate Create operation.
                var np = _vm.PendingOperations[opIx].Clone();
                var nDlg = new ResizeDialog(Owner, p, before, after, true, _vm.FreeLetters(),
                    () => Task.FromResult((0L, long.MaxValue)),
                    disk!);
                if (nDlg.ShowDialog() != true || nDlg.Result == null) return;
                var newSize = nDlg.Result.NewSize;
                // The new partition starts at the aligned-up end of the shrunk one, and its size
                // is aligned down. Anything below 16 MiB ((long)16 << 20 = 16,777,216 bytes) is
                // refused.
                long newOff = PartFmt.AlignUp(p.Offset + newSize);
                long rest = PartFmt.AlignDown(p.End - newOff);
                if (rest < (long)16 << 20) { Info("Phần còn lại quá nhỏ để tạo phân vùng."); return; }
                np.CreateSize = newSize;
                np.Description = np.Kind == OpKind.Split
                    ? L("Chia - phân vùng mới " + (np.NewLetter == '\0' ? "" : np.NewLetter + ": ") + PartFmt.Size(newSize),
                        "Split - new partition " + (np.NewLetter == '\0' ? "" : np.NewLetter + ": ") + PartFmt.Size(newSize))
                    : L("Tạo " + (np.NewLetter == '\0' ? "" : np.NewLetter + ": ") + PartFmt.Size(newSize),
                        "Create " + (np.NewLetter == '\0' ? "" : np.NewLetter + ": ") + PartFmt.Size(newSize));
                // Swaps the edited entry in at opIx and appends the Create, so both land in the
                // plan together before the redraw.
                _vm.ReplaceAndAddPlan(opIx, np, new[]
                {
                    new PartitionOperation { Kind = OpKind.Create, DiskNumber = p.DiskNumber,
                        CreateOffset = newOff, CreateSize = rest,
                        NewLetter = nDlg.Result.NewLetter, Label = nDlg.Result.Label, FileSystem = "NTFS",
                        Description = L("Tạo " + (nDlg.Result.NewLetter == '\0' ? "" : nDlg.Result.NewLetter + ": ") + PartFmt.Size(rest) + " (chia tiếp)",
                        "Create " + (nDlg.Result.NewLetter == '\0' ? "" : nDlg.Result.NewLetter + ": ") + PartFmt.Size(rest) + " (further split)") }
                });
                Build();
                return;
            }

            // Đổi kích thước trực tiếp
            var edit = _vm.PendingOperations[opIx].Clone();
            // The dialog may size the queued partition from 1 GiB (1024L << 20) up to all adjacent
            // free space plus its own size, e.g. 2 + 50 + 5 = 57 GB.
            Func<Task<(long min, long max)>> proposeEdit = () => Task.FromResult<(long, long)>(
                (1024L << 20, before + p.Size + after));
            var dlgEdit = new ResizeDialog(Owner, p, before, after, false, _vm.FreeLetters(), proposeEdit, disk!, true)
            {
                VirtualPartition = true // Dựa trên pending-create (chưa có partition thật)
            };
            if (dlgEdit.ShowDialog() != true || dlgEdit.Result == null) return;
            // A zero offset from the dialog keeps the queued start position.
            edit.CreateOffset = dlgEdit.Result.CreateOffset > 0 ? dlgEdit.Result.CreateOffset : edit.CreateOffset;
            edit.CreateSize = dlgEdit.Result.NewSize;
            edit.Description = edit.Kind == OpKind.Split
                ? L("Chia " + (edit.NewLetter == '\0' ? "" : edit.NewLetter + ": ") + PartFmt.Size(edit.CreateSize),
                    "Split " + (edit.NewLetter == '\0' ? "" : edit.NewLetter + ": ") + PartFmt.Size(edit.CreateSize))
                : L("Tạo ổ " + (edit.NewLetter == '\0' ? "" : edit.NewLetter + ": ") + PartFmt.Size(edit.CreateSize),
                    "Create drive " + (edit.NewLetter == '\0' ? "" : edit.NewLetter + ": ") + PartFmt.Size(edit.CreateSize));
            _vm.Replace(opIx, edit);
            Build();
            return;
        }

        // For a partition on the disk, the checks run in this order: MBR limit for split, no split
        // of Recovery, only Windows, data or Recovery kinds, Recovery must be movable, and NTFS
        // required for everything except Recovery.
        bool isReco = p.Kind == PartKind.Recovery;
        var disk2 = _vm.SimDisk(p.DiskNumber);
            if (split && disk2 != null && disk2.Style == "MBR" && disk2.Parts.Count(x => x.Kind != PartKind.Unallocated) >= 4)
            { Info("Ổ MBR đã đủ 4 phân vùng chính - không chia thêm được."); return; }
            if (isReco && split) { Info("Không chia phân vùng Recovery. Dùng \"Di chuyển / Đổi kích thước\" để dời nó."); return; }
            if (p.Kind != PartKind.Windows && p.Kind != PartKind.Data && !isReco) { Info("Chỉ chia / đổi kích thước ổ Windows, ổ dữ liệu hoặc dời phân vùng Recovery."); return; }
        if (isReco && !OperationPlanner.Movable(_vm.SimDisk(p.DiskNumber), p)) { Info("Phân vùng Recovery trên ổ MBR không dời được (Windows RE tham chiếu theo vị trí). Có thể xóa nó nếu không cần Windows RE."); return; }
        if (p.FileSystem != "NTFS" && !isReco) { Info($"Windows chỉ thu nhỏ / mở rộng an toàn ổ NTFS. Ổ này là {(p.FileSystem.Length > 0 ? p.FileSystem : "không rõ định dạng")}."); return; }

        var capturedP = p;
        var capturedDisk = disk!;
        // The proposal is the full range (0 to long.MaxValue) with no query, so any size limits
        // come from the dialog itself.
        Func<Task<(long min, long max)>> propose = () =>
        {
            return Task.FromResult<(long min, long max)>((0L, long.MaxValue));
        };

        // The last argument passes whether OperationPlanner.Movable allows this partition to be
        // moved on this disk.
        var dlg = new ResizeDialog(Owner, capturedP, before, after, split, _vm.FreeLetters(), propose, capturedDisk, OperationPlanner.Movable(capturedDisk, capturedP));
        if (dlg.ShowDialog() != true || dlg.Result == null) return;
        // A split is queued as the dialog's single Result, while a resize or move queues every
        // operation in ResultOps.
        if (split) _vm.Add(dlg.Result);              // split: 1 dòng đã chứa cả 2 phân vùng
        else _vm.AddPlan(dlg.ResultOps);
        Build();
    }

    private void DoCreate()
    {
        // Create works only on a selected unallocated region; a RAW disk is refused until it is
        // initialised.
        var p = _vm.Selected;
        if (p == null || p.Kind != PartKind.Unallocated) { Info("Hãy chọn một vùng \"Chưa phân vùng\" (kẻ sọc) trên bản đồ."); return; }
        var disk = _vm.SimDisk(p.DiskNumber);
        // 🔧 Ổ RAW (disk mới chưa có partition table) - cảnh báo yêu cầu khởi tạo trước
        if (disk != null && disk.Style == "RAW") { Info($"Ổ chưa khởi tạo - chuột phải dòng \"💽 Ổ {disk.Number}\" → Khởi tạo ổ trước."); return; }
        // MBR tối đa 4 phân vùng CHÍNH.
        if (disk != null && disk.Style == "MBR")
        {
            // MbrPlace is tried on the aligned region, and the error from the first call is shown
            // only when the second call, with the extra argument 2, also returns a message.
            string cluster = OperationPlanner.MbrPlace(disk, PartFmt.AlignUp(p.Offset), PartFmt.AlignDown(p.Size), null, out _, out _, out _);
            if (cluster.Length > 0 && OperationPlanner.MbrPlace(disk, PartFmt.AlignUp(p.Offset), PartFmt.AlignDown(p.Size), null, out _, out _, out _, out _, 2).Length > 0)
            { Info(cluster); return; }
        }
        var dlg = new CreateDialog(Owner, p, _vm.FreeLetters(), disk);
        if (dlg.ShowDialog() == true && dlg.Result != null) { _vm.Add(dlg.Result); Build(); }
    }

    private void DoDestroy(bool format)
    {
        var p = _vm.Selected;
        // Delete goes through DoDelete with its own checks; Guard and the later rules apply only
        // to formatting.
        if (!format) { DoDelete(p); return; }  // Xóa phân vùng (có xác nhận riêng, phân biệt rủi ro theo loại)
        if (!Guard(p, false)) return;
        if (p!.Kind == PartKind.Windows || p.IsBoot || p.IsSystem) { Info("Không thể định dạng ổ đang chạy Windows / phân vùng khởi động."); return; }
        if (p.Kind == PartKind.Recovery) { Info("Không định dạng phân vùng Recovery."); return; }
        // A letterless partition can be formatted only when it comes from a queued operation.
        if (format && p.Letter == '\0' && DiskPartitionViewModel.OpIndexOf(p) < 0)
        { Info("Phân vùng chưa có ký tự ổ - hãy đổi ký tự trước khi định dạng."); return; }
        var dlg = new DestroyDialog(Owner, p, format);
        if (dlg.ShowDialog() != true || dlg.Result == null) return;
        // Nếu phân vùng này có pending operation, sửa trực tiếp
        // thay vì add thêm (tránh lệnh trùng)
        int opIx = DiskPartitionViewModel.OpIndexOf(p);
        // If a queued entry already covers this partition, only its Label and FileSystem change,
        // which avoids a second operation for the same partition.
        if (opIx >= 0)
        {
            var edit = _vm.PendingOperations[opIx].Clone();
            edit.Label = dlg.Result.Label;
            edit.FileSystem = dlg.Result.FileSystem;
            _vm.Replace(opIx, edit);
        }
        else _vm.Add(dlg.Result);
        Build();
    }

    private void DoDelete(PartInfo? p)
    {
        if (p == null) { Info("Hãy bấm chọn 1 phân vùng trên bản đồ."); return; }
        if (p.Kind == PartKind.Unallocated) { Info("Hãy chọn 1 phân vùng (không phải vùng trống)."); return; }
        // Read-only, offline and unsupported checks use the disk list in _vm.Disks, not the
        // simulated disk.
        var killDisk = _vm.Disks.FirstOrDefault(x => x.Number == p.DiskNumber);
        if (killDisk != null && (killDisk.IsReadOnly || killDisk.IsOffline)) { Info("Ổ đang chỉ đọc / offline."); return; }
        if (killDisk != null && killDisk.Unsupported.Length > 0)
        { Info(killDisk.Unsupported); return; }

        // Phân vùng mới (chưa tạo trên ổ thật): chỉ bỏ khỏi hàng đợi
        if (p.PartitionNumber <= -1000)
        {
            if (!PMsg.Ask(Owner, "Bỏ phân vùng mới " + p.Title + " (" + PartFmt.Size(p.Size) + ") khỏi hàng đợi?", "Xóa phân vùng", true)) return;
            // The queue index is recovered as -1000 - PartitionNumber; for example, -1003 removes
            // entry 3, which drops the queued partition instead of deleting anything.
            _vm.RemoveAt(-1000 - p.PartitionNumber);
            Build();
            return;
        }

        // Because && binds tighter than ||, deletion is refused for a Windows partition that has
        // no letter or holds the system letter, and for a boot partition holding the system
        // letter; letters are compared case-insensitively.
        if (p.Kind == PartKind.Windows && (p.Letter == '\0' || char.ToUpperInvariant(p.Letter) == char.ToUpperInvariant(DiskPartitionManagerService.SystemLetter())) || p.IsBoot && p.Letter != '\0' && char.ToUpperInvariant(p.Letter) == char.ToUpperInvariant(DiskPartitionManagerService.SystemLetter()))
        { Info($"Ổ {p.Title} đang chạy Windows hiện tại - Windows không thể tự xóa ổ mình đang chạy.\nMuốn xóa: khởi động máy từ USB cài Windows / USB cứu hộ rồi xóa ở đó."); return; }

        var op = new PartitionOperation
        {
            Kind = OpKind.Delete, DiskNumber = p.DiskNumber, PartitionNumber = p.PartitionNumber,
            OldLetter = p.Letter, SourceOffset = p.Offset,
            Description = L($"Xóa {p.Title} ({PartFmt.Size(p.Size)})", $"Delete {p.Title} ({PartFmt.Size(p.Size)})"),
        };
        // The delete is tried on a copy of the queue with the new operation appended; any message
        // from Validate stops it, so the queue changes only after validation passes.
        var hypo = _vm.PendingOperations.Concat(new[] { op }).ToList();
        var blocked = OperationPlanner.Validate(_vm.Disks, hypo);
        if (blocked.Count > 0)
        { Info(L("Không xóa được " + p.Title + ":\n\n", "Cannot delete " + p.Title + ":\n\n") + string.Join("\n", blocked.Select(PartitionText.T)) + L("\n\nEFI / MSR là phân vùng khởi động - xóa sẽ làm Windows không khởi động được.", "\n\nEFI / MSR are boot partitions - deleting them would leave Windows unable to start.")); return; }

        // The warning depends on the partition kind; the default branch also separates system or
        // boot partitions, another Windows install, and plain data.
        string warn = p.Kind switch
        {
            PartKind.Esp => "⚠ Đây là phân vùng EFI (khởi động)" + (p.IsSystem ? " CỦA WINDOWS ĐANG CHẠY" : "") + ".\nXóa xong, Windows trên ổ này sẽ KHÔNG KHỞI ĐỘNG ĐƯỢC cho tới khi tạo lại EFI + sửa boot (bcdboot).",
            PartKind.Msr => "⚠ Đây là phân vùng MSR (Microsoft dành riêng).\nThường xóa được an toàn, nhưng một số công cụ của Windows (chuyển ổ động, BitLocker) cần nó.",
            PartKind.Recovery => $"⚠ Đây là phân vùng Recovery ({PartFmt.Size(p.Size)}).\nXóa có thể làm mất Windows RE (môi trường khôi phục / Reset this PC).",
            PartKind.OtherSystem => "⚠ Đây là phân vùng hệ thống / ẩn (OEM, khôi phục của hãng, hệ điều hành khác...).\nXóa có thể làm mất chức năng khôi phục máy hoặc làm hệ điều hành khác không khởi động được.",
            _ => (p.IsSystem || p.IsBoot) ? "⚠ Đây là phân vùng KHỞI ĐỘNG / hệ thống của Windows.\nXóa xong máy có thể KHÔNG KHỞI ĐỘNG ĐƯỢC."
                : p.Kind == PartKind.Windows ? "⚠ Phân vùng này chứa 1 bản Windows khác (không phải bản đang chạy).\nXóa xong bản Windows đó mất vĩnh viễn."
                : "Dữ liệu trên phân vùng sẽ mất khi Áp dụng.",
        };
        // The Delete operation is queued only when the user confirms; nothing is removed until the
        // plan is applied.
        if (!PMsg.Ask(Owner, $"Xóa phân vùng {p.Title} ({PartFmt.Size(p.Size)}{(p.FileSystem.Length > 0 ? ", " + p.FileSystem : "")})?" + "\n\n" + warn +
                     "\n\nCó = xóa (khi bấm Áp dụng)     Không = giữ nguyên", "Xóa phân vùng", true)) return;
        _vm.Add(op);
        Build();
    }
}
