/*
 * Builds the left-hand action panel of the disk partition tab: a badge naming the current disk or
 * partition, a group of actions chosen by what is selected, and a collapsed wizard section.
 * Selection comes from two places, `_selDisk` (a disk number, negative when no disk header is
 * chosen) and `_vm.Selected` (a partition), and `_selDisk` takes precedence throughout. Action
 * lists are (caption, callback) pairs that `LeftPanel` turns into links with `Link` and `Fold`.
 * Disk actions look up their disk only when clicked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SysInfoWpf.Services.Partition;
using SysInfoWpf.ViewModels;

namespace SysInfoWpf.Views
{
    /// <summary>Tab "Phân vùng ổ cứng" — bản đồ đĩa + menu ngữ cảnh + trơ thông tin.</summary>
    public partial class DiskPartitionView : UserControl
    {
        /// <summary>Trình hướng dẫn — mặc định thu gọn (xổ xuống khi cần).</summary>
        private IEnumerable<(string, Action)> WizardActions() => new (string, Action)[]
        {
            ("Sao chép phân vùng",                                      DoCopy),
            ("Khôi phục phân vùng (quét phân vùng bị mất)",             DoScanLost),
            ("Quản lý BitLocker",
                          () => new Views.Partition.BitLockerManagerDialog(Owner).ShowDialog()),
            ("Chuyển Windows sang ổ khác", () =>
            {
                // Finds the Windows disk by itself, ignoring the current selection: the first disk
                // that is the boot disk or holds a partition of kind `Os`.
                var d = _vm.Disks.FirstOrDefault(x => x.IsBoot
                        || x.Parts.Any(p => p.Kind == PartKind.Os));
                if (d == null) { Info("Không tìm thấy ổ Windows."); return; }
                // `os: true` sends the disk copy down the Windows-migration path. The copy runs
                // from the disk found above, whatever the user has selected.
                DoCopyDisk(d, os: true);     // copy phân vùng = chuyển Windows sang ổ khác
            }),
            ("Sao chép ổ",                   () =>
            {
                // Unlike the entry above, this copy needs an explicit source, so it uses the
                // current selection and stops with a message when there is none.
                var d = CurDisk();
                if (d == null) { Info("Hãy chọn ổ nguồn (bấm dòng tiêu đề ổ)."); return; }
                DoCopyDisk(d, os: false);
            }),
            ("Khôi phục dữ liệu",                                       DoDataRecovery),
            (TestVhdService.Exists ? "Gỡ ổ ảo thử nghiệm" : "Tạo ổ ảo thử nghiệm (8 GB)",
                                                                        DoTestVhd),
        };

        /// <summary>Ổ đang chọn — "" / ổ lạ → null (thao tác sẽ báo chọn ổ).</summary>
        private DiskLayout? CurDisk() => _selDisk >= 0
            ? _vm.Disks.FirstOrDefault(x => x.Number == _selDisk) : SelDiskQuiet();

        /// <summary>
        /// Maps the selected partition to its disk. It gives null when nothing is selected or no
        /// disk in the list has that number, and shows no message itself. `CurDisk` falls back to
        /// it when no disk header is selected.
        /// </summary>
        private DiskLayout? SelDiskQuiet() => _vm.Selected != null
            ? _vm.Disks.FirstOrDefault(x => x.Number == _vm.Selected.DiskNumber) : null;

        /// <summary>Thao tác ổ — hiện khi chọn 1 ổ đĩa; thao tác nhận ổ đang chọn.</summary>
        private IEnumerable<(string, Action)> DiskActions()
        {
            // Wraps a disk operation so the disk is resolved at click time rather than when the
            // list is built. With no disk selected, the user gets a hint and `f` is not called.
            Action On(Action<DiskLayout> f) => () =>
            {
                var d = CurDisk();
                if (d == null) { Info("Hãy chọn 1 ổ đĩa (bấm dòng tiêu đề ổ hoặc ô ổ trên bản đồ)."); return; }
                f(d);
            };
            // Order matters: `LeftPanel` shows the first five entries directly and folds the rest.
            // The GPT/MBR entry initialises as MBR only when `Style` is exactly "GPT`"; any other
            // style, MBR included, gets `InitGpt`. `CheckAlign`, `DoTableCheck` and `DoScanLost`
            // are not wrapped by `On`, so they take no disk argument.
            return new (string, Action)[]
            {
                ("Căn chỉnh tất cả phân vùng (kiểm tra 4K)", CheckAlign),
                ("Kiểm tra bảng phân vùng",                  DoTableCheck),
                ("Xóa tất cả phân vùng",                     On(d => DiskOp(d, OpKind.DeleteAll))),
                ("Kiểm tra bề mặt",                          On(d =>
                    new Views.Partition.SurfaceTestWindow(Owner, d).Show())),
                ("Khôi phục phân vùng",                      DoScanLost),
                ("Xóa sạch ổ",                               On(d => DiskOp(d, OpKind.WipeDisk))),
                ("Chuyển GPT ↔ MBR / Khởi tạo ổ (ổ trống)",
                                                             On(d => DiskOp(d, d.Style == "GPT" ? OpKind.InitMbr : OpKind.InitGpt))),
                ("Chuyển MBR sang GPT (ổ Windows, giữ dữ liệu)", On(DoMbr2Gpt)),
                ("Dựng lại khởi động (MBR / BCD)",           On(DoRebuildBoot)),
                ("Chuyển GPT ↔ MBR giữ dữ liệu (ổ dữ liệu)", On(DoConvertKeep)),
                ("Sao chép ổ",                               On(d => DoCopyDisk(d, false))),
                ("Chuyển Windows sang ổ khác",               On(d => DoCopyDisk(d, true))),
                ("Chuyển ổ động sang cơ bản (ổ trống)",      On(DoDynToBasic)),
                ("Sửa ổ RAW",                                On(FixRaw)),
                ("Thuộc tính ổ",                             On(DiskProps)),
            };
        }

        /// <summary>
        /// Rebuilds the whole panel from the current selection on each call.
        /// </summary>
        private UIElement LeftPanel()
        {
            var card = Card();
            card.Padding = new Thickness(8, 6, 8, 8);
            // Relies on `Card()` returning a border whose child is a `StackPanel`; otherwise this
            // cast throws.
            var panel = (StackPanel)card.Child;

            var part = _vm.Selected;
            // A selected disk header wins over a selected partition; with neither, no badge is
            // drawn.
            var disk = _selDisk >= 0 ? _vm.SimDisk(_selDisk)   // chọn ổ (bấm tiêu đề ổ) → luôn hiện ổ đó
                     : part != null  ? _vm.SimDisk(part.DiskNumber) : null;
            if (disk != null)
            {
                var badge = new Border
                {
                    CornerRadius = new CornerRadius(6), Margin = new Thickness(0, 0, 0, 2),
                    Padding = new Thickness(8, 5, 8, 5), BorderThickness = new Thickness(1),
                };
                // Resource references rather than fixed brushes, so the badge follows later
                // changes to the named resources.
                badge.SetResourceReference(Border.BackgroundProperty, "AccentSoftBrush");
                badge.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
                var sp = new StackPanel();
                var t1 = new TextBlock
                {
                    Text = "💽 Ổ " + disk.Number + " · " + disk.Model, FontWeight = FontWeights.Bold,
                    FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis,
                    ToolTip = disk.Model + " · " + UiSize(disk.Size),
                };
                t1.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
                sp.Children.Add(t1);
                // The partition line is shown only when no disk header is selected. If disk 1's
                // header is selected while a partition is also selected, this reads as the
                // whole-disk line with style and size.
                var t2 = new TextBlock {
                    Text = part != null && _selDisk < 0
                        ? "▸ " + PartitionLabels.Name(part) + " · " + UiSize(part.Size)
                          + (part.FileSystem.Length > 0 ? " · " + part.FileSystem : "")
                        : "▸ Cả ổ · " + disk.Style + " · " + UiSize(disk.Size),
                    FontSize = 11.5, TextTrimming = TextTrimming.CharacterEllipsis,
                };
                t2.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
                sp.Children.Add(t2);
                badge.Child = sp;
                panel.Children.Add(badge);
            }

            // Branch order sets the menu: disk header first, then unallocated space, then any
            // other partition, else a hint.
            if (_selDisk >= 0)          // ô ổ trống (không hệ thống tệp) / bấm tiêu đề 1 ổ
            {
                panel.Children.Add(Group(PartitionText.T("Thao tác ổ đĩa · Ổ ") + _selDisk));
                var diskActs = DiskActions().ToList();
                // With the 15 disk actions listed now, 5 links appear here and the fold reads
                // "(10)".
                foreach (var (t, a) in diskActs.Take(5))
                    panel.Children.Add(Link("\uEDA2", t, a));          // ổ đĩa (storage)
                if (diskActs.Count > 5)
                    panel.Children.Add(Fold("Thêm thao tác ổ (" + (diskActs.Count - 5) + ")",
                        diskActs.Skip(5).Select(x => Link("\uEDA2", x.Item1, x.Item2)), false));
            }
            else if (part != null && part.Kind == PartKind.Unallocated)
            {
                // Unallocated space only offers creation, recovery and a surface test; the
                // partition editing actions are not offered here.
                panel.Children.Add(Group("Vùng chưa phân vùng"));
                panel.Children.Add(Link("\uE710", "Tạo phân vùng", DoCreate, "Ctrl+N"));
                panel.Children.Add(Link("\uE721", "Khôi phục phân vùng", DoScanLost));
                panel.Children.Add(Link("\uE9F9", "Kiểm tra bề mặt", () =>
                {
                    // `_selDisk` is negative in this branch, so the disk comes from the selected
                    // partition. If it cannot be found, the click does nothing and shows no
                    // message.
                    var d = SelDiskQuiet();
                    if (d != null) new Views.Partition.SurfaceTestWindow(Owner, d).Show();
                }));
            }
            else if (part != null)          // phân vùng hệ thống tệp / chưa định dạng
            {
                // The last string passed to `Link` is the shortcut text shown beside the action.
                panel.Children.Add(Group("Phân vùng"));
                panel.Children.Add(Link("\uE740", "Di chuyển / Đổi kích thước", () => DoResize(false), "Ctrl+R"));
                panel.Children.Add(Link("\uE8C6", "Chia phân vùng",             () => DoResize(true), "Ctrl+S"));
                panel.Children.Add(Link("\uE8A0", "Mở rộng",                    DoExtendWizard, "Ctrl+E"));
                panel.Children.Add(Link("\uE8F4", "Gộp",                        DoMerge));
                panel.Children.Add(Link("\uE74D", "Xóa",                        () => DoDestroy(false), "Del"));
                panel.Children.Add(Link("\uE8B7", "Định dạng",                  () => DoDestroy(true), "Ctrl+F"));
                panel.Children.Add(Link("\uE70F", "Đặt tên",                    DoLabel, "F2"));
                panel.Children.Add(Link("\uE8AC", "Đổi ký tự ổ",                DoLetter));
                panel.Children.Add(Link("\uE721", "Cứu dữ liệu & Thư mục",      DoDataRecovery));
                // Toggle captions (hide, active, primary/logical) are fixed from the partition's
                // state when the panel is built, so they change only when it is rebuilt.
                panel.Children.Add(Fold("Thêm thao tác", new[]
                {
                    Link("\uE8C8", "Sao chép phân vùng",                  DoCopy),
                    Link("\uE9D9", "Căn chỉnh phân vùng",                 DoAlignPart),
                    Link("\uE9F9", "Kiểm tra hệ thống tệp",               DoChkdsk),
                    Link("\uE75C", "Xóa sạch phân vùng",                  DoWipePart),
                    Link("\uE8EC", "Đổi số serial",                       DoSerial),
                    Link("\uE8EC", "Đổi mã loại phân vùng",               DoTypeId),
                    Link("\uE7B3", part.IsHidden ? "Hiện phân vùng" : "Ẩn phân vùng", DoHide),
                    Link("\uE7E8", part.IsActive ? "Bỏ Active" : "Đặt Active (MBR)",  DoActive),
                    Link("\uE8AB", part.IsLogical ? "Đặt thành phân vùng Chính (MBR)"
                                                 : "Đặt thành phân vùng Logic (MBR)", DoMbrKind),
                    Link("\uE946", "Thuộc tính",                          () => { if (_vm.Selected != null) ShowPartProps(_vm.Selected); }),
                }, false));
            }
            else
                panel.Children.Add(Muted("Bấm chọn 1 ổ đĩa hoặc phân vùng để xem thao tác."));

            // The wizard section is added whatever is selected. `WizardActions()` runs again on
            // each build, so the test VHD caption reflects `TestVhdService.Exists` at that moment.
            panel.Children.Add(Fold("Trình hướng dẫn",
                WizardActions().Select(x => Link("\uE8C8", x.Item1, x.Item2)), false));

            // The operation queue card sits above the action card in the returned stack.
            return new StackPanel { Children = { QueueCard(), card } };
        }
    }
}
