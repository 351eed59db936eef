/*
 * Handlers behind the disk partition view's partition and disk commands. Most of them read the
 * selected partition from _vm.Selected, or take a DiskLayout, and check it against the simulated
 * disk from _vm.SimDisk. They then confirm through Ask or a dialog, queue a PartitionOperation
 * with _vm.Add, Replace or AddPlan, and call Build afterwards. Letter and label edits on a
 * partition that already has a pending operation are merged into that entry instead of being
 * queued again. The file-system check, data recovery, test virtual drive and alignment check do
 * not queue anything: they open a dialog, run a service or show a report.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Partition;
using SysInfoWpf.ViewModels;
using SysInfoWpf.Views.Partition;

namespace SysInfoWpf.Views
{
    public partial class DiskPartitionView : UserControl
    {
        #region Thao tác phân vùng

        /// <summary>
        /// Checks run in order: a real, applied partition; then a writable, supported disk; then
        /// not EFI, MSR or Recovery; then, only when hiding, not the Windows, boot or system
        /// partition. Unhiding the Windows partition passes these checks.
        /// </summary>
        private void DoHide()
        {
            var p = _vm.Selected;
            if (p == null || p.Kind == PartKind.Unallocated || p.PartitionNumber <= 0)
            { Info("Hãy chọn 1 phân vùng đã có trên ổ (đã Áp dụng)."); return; }
            // sim1 may be null; every check that uses it tests for null first, and a null disk
            // counts as not MBR.
            var sim1 = _vm.SimDisk(p.DiskNumber);
            if (sim1 != null && (sim1.Unsupported.Length > 0 || sim1.IsReadOnly || sim1.IsOffline))
            { Info(sim1.Unsupported.Length > 0 ? sim1.Unsupported : "Ổ đang chỉ đọc / offline."); return; }
            if (p.Kind == PartKind.Esp || p.Kind == PartKind.Msr || p.Kind == PartKind.Recovery)
            { Info("EFI / MSR / Recovery vốn đã ẩn - không cần đổi."); return; }
            // The action toggles the current state, so one command both hides and unhides.
            bool hide = !p.IsHidden;
            if (hide && (p.Kind == PartKind.Os || p.IsBoot || p.IsSystem))
            { Info("Không ẩn ổ đang chạy Windows / phân vùng khởi động - máy sẽ không khởi động được."); return; }
            bool mbr = sim1 != null && sim1.Style == "MBR";
            // On MBR, hiding works by changing the type byte, so a negative result from
            // HiddenMbrType means the current type has no hidden or visible counterpart and the
            // operation is refused.
            if (mbr && DiskPartitionManagerService.HiddenMbrType(p.MbrType, hide) < 0)
            { Info($"Loại phân vùng MBR 0x{p.MbrType:X2} không hỗ trợ ẩn / hiện."); return; }
            // '\0' marks "no letter chosen"; the messages below leave out the letter text in that
            // case.
            char newLet = '\0';
            if (!hide)
            {
                // Only an unhide takes a letter; a hide keeps newLet at '\0' and records the
                // current letter in OldLetter.
                var free = _vm.FreeLetters();   // ổ đang ẩn mất ký tự → trống
                newLet = free.Count > 0 ? free[0] : '\0';   // 0 = để Windows tự gán
            }
            string what = hide
                ? $"Ẩn " + "phân vùng " + p.Title + "?" +
                  $"\nỔ sẽ mất ký tự {(p.Letter == 0 ? "" : p.Letter + ":")} " +
                  "và không hiện trong File Explorer (dữ liệu giữ nguyên)."
                : "Hiện phân vùng " + p.Title + " (" + PartFmt.Size(p.Size) + ")" +
                  $"{(newLet == '\0' ? "" : " với ký tự " + newLet + ":")}" + "?";
            if (!Ask(what)) return;
            // AuxLetter carries the table style ('M' for MBR, 'G' otherwise), and OldValue keeps
            // the original MBR type as two hex digits, so type 0x07 is stored as "07"; on non-MBR
            // disks OldValue is empty.
            _vm.Add(new PartitionOperation
            {
                Kind = OpKind.SetHidden, DiskNumber = p.DiskNumber,
                PartitionNumber = p.PartitionNumber, OldLetter = p.Letter,
                NewLetter = newLet, Value = hide ? "1" : "0", AuxLetter = mbr ? 'M' : 'G',
                OldValue = mbr ? p.MbrType.ToString("X2") : "",
                Description = (hide ? L("Ẩn " + p.Title, "Hide " + p.Title) : L("Hiện " + p.Title, "Unhide " + p.Title)) +
                              (newLet != '\0' ? L($" (ký tự {newLet}:)", $" (letter {newLet}:)") : "")
            });
            Build();
        }

        /// <summary>Đặt phân vùng Logic / Chính - chỉ sửa BẢNG phân vùng MBR, không di chuyển dữ liệu.</summary>
        private void DoMbrKind()
        {
            // Toggles a partition between Primary and Logical; OperationPlanner.MbrKindWhy decides
            // whether the change is possible.
            var p = _vm.Selected;
            if (p == null || p.Kind == PartKind.Unallocated || p.PartitionNumber <= 0)
            { Info("Hãy chọn 1 phân vùng đã có trên ổ (đã Áp dụng)."); return; }
            var sim = _vm.SimDisk(p.DiskNumber);
            // A null simulated disk is treated the same as a non-MBR disk.
            if (sim == null || sim.Style != "MBR") { Info("Chỉ ổ MBR mới có phân vùng Chính / Logic."); return; }
            bool logical = !p.IsLogical;
            // An empty string from MbrKindWhy means the change is allowed; any other text is the
            // reason shown to the user.
            string why = OperationPlanner.MbrKindWhy(sim, p, logical);
            if (why.Length > 0) { Info("Không đổi được: " + why); return; }
            _vm.Add(new PartitionOperation
            {
                Kind = OpKind.SetMbrKind, DiskNumber = p.DiskNumber,
                PartitionNumber = p.PartitionNumber, OldLetter = p.Letter,
                Value = logical ? "L" : "P",
                Description = logical ? L("Đặt " + p.Title + " thành phân vùng Logic (chỉ sửa bảng phân vùng)", "Set " + p.Title + " as Logical partition (partition table only)") : L("Đặt " + p.Title + " thành phân vùng Chính (chỉ sửa bảng phân vùng)", "Set " + p.Title + " as Primary partition (partition table only)")
            });
            Build();
        }

        private void DoActive()
        {
            // Sets or clears the MBR Active flag on the selected partition, only on a writable MBR
            // disk.
            var p = _vm.Selected;
            if (p == null || p.Kind == PartKind.Unallocated || p.PartitionNumber <= 0)
            { Info("Hãy chọn 1 phân vùng đã có trên ổ (đã Áp dụng)."); return; }
            var sim0 = _vm.SimDisk(p.DiskNumber);
            if (sim0 == null || sim0.Style != "MBR")
            { Info("Cờ Active chỉ có trên ổ MBR (ổ GPT khởi động bằng phân vùng EFI)."); return; }
            if (sim0.Unsupported.Length > 0 || sim0.IsReadOnly || sim0.IsOffline)
            { Info(sim0.Unsupported.Length > 0 ? sim0.Unsupported : "Ổ đang chỉ đọc / offline."); return; }
            bool make = !p.IsActive;
            // Only setting Active is blocked for a Logical partition; clearing Active on one is
            // still allowed.
            if (make && p.IsLogical)
            {
                Info("Phân vùng Logic không đặt Active được - BIOS chỉ khởi động từ phân vùng Chính.\n" +
                     "Cách xử lý: chuột phải → \"Đặt thành phân vùng Chính\" trước, rồi mới đặt Active.");
                return;
            }
            var sim = sim0;
            // Finds another partition on the same disk that currently holds the flag, ignoring
            // entries without a partition number.
            var active = sim.Parts.FirstOrDefault(x => x.IsActive && x.PartitionNumber > 0
                                                         && x.PartitionNumber != p.PartitionNumber);
            // The warning is added only when the simulated disk is the boot disk.
            string warn = sim.IsBoot
                ? "\n\n⚠ Đây là ổ đang chạy Windows: đổi phân vùng Active sai có thể làm máy KHÔNG KHỞI ĐỘNG ĐƯỢC (máy BIOS / Legacy)."
                : "";
            string what = make ? "Đặt " + p.Title + " làm phân vùng Active (khởi động)" +
                              (active != null ? " - bỏ Active ở " + active.Title : "")
                              : "Bỏ Active ở " + p.Title;
            if (!Ask(what + "?" + warn)) return;
            // AuxPartition names the partition whose flag is cleared together with this one; it
            // stays 0 when clearing, or when no other partition holds the flag.
            _vm.Add(new PartitionOperation
            {
                Kind = OpKind.SetActive, DiskNumber = p.DiskNumber,
                PartitionNumber = p.PartitionNumber,
                Value = make ? "1" : "0",
                AuxPartition = make && active != null ? active.PartitionNumber : 0,   // phân vùng bỏ Active kèm
                Description = make ? L("Đặt Active " + p.Title, "Set Active " + p.Title) : L("Bỏ Active " + p.Title, "Unset Active " + p.Title)
            });
            Build();
        }

        private void DoLetter()
        {
            // Guard decides whether p is usable; the later p dereferences rely on it returning
            // false for a null selection.
            var p = _vm.Selected;
            if (!Guard(p, false)) return;
            if (p.Kind == PartKind.Os || p.IsBoot)
            { Info("Không đổi ký tự ổ Windows (C:) - Windows sẽ không khởi động được."); return; }
            // The dialog is given the current free letters from _vm.FreeLetters.
            var dlg = new LetterDialog(Owner, p, _vm.FreeLetters());
            if (dlg.ShowDialog() != true || dlg.Result == null) return;
            // A non-negative index means a pending operation already exists for this partition;
            // the new letter is then written into a Clone of that entry and put back at the same
            // index, so the list keeps one entry for the partition.
            int idx = DiskPartitionViewModel.OpIndexOf(p);
            if (idx >= 0)
            {   // dự bị 1 ổ mới → gộp: giữ gốc, đổi ký tự đích trên bản sao mới
                var op = _vm.PendingOperations[idx].Clone();
                op.NewLetter = dlg.Result.NewLetter;
                _vm.Replace(idx, op);
            }
            else _vm.Add(dlg.Result);
            Build();
        }

        private void DoSerial()
        {
            var p = _vm.Selected;
            if (!Guard(p, false)) return;
            // Needs both a drive letter and NTFS or FAT32; a lettered exFAT partition is refused
            // here.
            if (p.Letter == 0 || (p.FileSystem != "NTFS" && p.FileSystem != "FAT32"))
            { Info("Chỉ đổi serial được ổ NTFS / FAT32 có ký tự ổ."); return; }
            if (p.Kind == PartKind.Os || p.IsBoot)
            { Info("Không đổi serial ổ Windows đang chạy (không khóa được ổ)."); return; }
            var dlg = new SerialDialog(Owner, p);
            if (dlg.ShowDialog() == true && dlg.Result != null) { _vm.Add(dlg.Result); Build(); }
        }

        private void DoTypeId()
        {
            var p = _vm.Selected;
            if (!Guard(p, false)) return;
            if (p.Kind == PartKind.Os || p.IsBoot)
            { Info("Không đổi mã loại phân vùng Windows đang chạy."); return; }
            // The dialog is told whether the disk is MBR, since MBR and GPT use different kinds of
            // type codes.
            var sim = _vm.SimDisk(p.DiskNumber);
            var dlg = new TypeIdDialog(Owner, p, sim!.Style == "MBR");
            if (dlg.ShowDialog() == true && dlg.Result != null) { _vm.Add(dlg.Result); Build(); }
        }

        private void DoWipePart()
        {
            var p = _vm.Selected;
            if (!Guard(p, false)) return;
            // PartitionNumber <= 0 excludes entries that are not yet applied, on top of what Guard
            // checks.
            if (p.Kind == PartKind.Os || p.IsBoot || p.IsSystem || p.PartitionNumber <= 0)
            { Info("Chỉ xóa sạch được phân vùng dữ liệu (không phải ổ Windows / hệ thống)."); return; }
            var dlg = new WipeDialog(Owner, p.Title, p.Size);
            if (dlg.ShowDialog() != true) return;
            // The wipe method chosen in the dialog is stored as text in Value, along with the
            // partition's label and file system.
            _vm.Add(new PartitionOperation
            {
                Kind = OpKind.WipePartition, DiskNumber = p.DiskNumber,
                PartitionNumber = p.PartitionNumber, OldLetter = p.Letter,
                Label = p.Label, FileSystem = p.FileSystem, Value = dlg.Method.ToString(),
                Description = L($"XÓA SẠCH {p.Title} - {WipeEngine.Name(dlg.Method)} - KHÔNG hoàn tác được", $"WIPE {p.Title} - {WipeEngine.Name(dlg.Method)} - CANNOT be undone")
            });
            Build();
        }

        /// <summary>Chuyển FAT32/exFAT → NTFS giữ dữ liệu - lệnh convert.exe của Windows.</summary>
        private void DoToNtfs()
        {
            var p = _vm.Selected;
            if (!Guard(p, false)) return;
            // A partition without a drive letter returns here without any message.
            if (p.Letter == 0) { return; }
            if (!Ask("Chuyển " + p.Title + " từ " + p.FileSystem + " sang NTFS, GIỮ NGUYÊN dữ liệu (lệnh convert của Windows)?\nKhông chuyển ngược lại được."))
                return;
            _vm.Add(new PartitionOperation
            {
                Kind = OpKind.ConvertToNtfs, DiskNumber = p.DiskNumber,
                PartitionNumber = p.PartitionNumber, OldLetter = p.Letter, Label = p.Label,
                Description = L($"Chuyển {p.Title} {p.FileSystem} → NTFS (giữ dữ liệu)", $"Convert {p.Title} {p.FileSystem} → NTFS (keep data)")
            });
            Build();
        }

        /// <summary>Đổi TÊN ổ (nhãn phân vùng).</summary>
        private void DoLabel()
        {
            var p = _vm.Selected;
            if (!Guard(p, false)) return;
            // A partition without a letter is still accepted when a pending operation exists for
            // it.
            if (p.Letter == 0 && DiskPartitionViewModel.OpIndexOf(p) < 0)
            { Info("Phân vùng chưa có ký tự ổ - hãy đổi ký tự trước."); return; }
            var dlg = new LabelDialog(Owner, p);
            if (dlg.ShowDialog() != true || dlg.Result == null) return;
            // As in DoLetter, a pending entry is cloned, its Label replaced and written back at
            // the same index, instead of adding a second operation.
            int idx = DiskPartitionViewModel.OpIndexOf(p);
            if (idx >= 0)
            {   // dự bị 1 ổ mới → gộp: giữ gốc, đổi nhãn trên bản sao mới
                var op = _vm.PendingOperations[idx].Clone();
                op.Label = dlg.Result.Label;
                _vm.Replace(idx, op);
            }
            else _vm.Add(dlg.Result);
            Build();
        }

        /// <summary>Kiểm tra hệ thống tệp (bắt buộc ổ CÓ KÝ TỰ Ổ).</summary>
        private void DoChkdsk()
        {
            // Opens the file-system check directly rather than queueing it, and skips Guard; only
            // a selection and a drive letter are required.
            var p = _vm.Selected;
            if (p == null || p.Letter == 0)
            { Info("Kiểm tra hệ thống tệp cần ổ có ký tự (như tài liệu). Hãy gán ký tự ổ trước."); return; }
            // The second argument is true for the Windows or boot partition, so the dialog can
            // tell that case apart.
            new CheckFsDialog(Owner, p.Letter, p.Kind == PartKind.Os || p.IsBoot).ShowDialog();
        }

        /// <summary>Căn chỉnh 1 MB - phủ quyết có lý do.</summary>
        private void DoAlignPart()
        {
            var p = _vm.Selected;
            if (!Guard(p, false)) return;
            // CompileAlign returns either a ready operation or a reason; a null op means the move
            // is refused and why is shown.
            var (op, why) = OperationPlanner.CompileAlign(_vm.SimDisk(p.DiskNumber), p);
            if (op == null) { Info(why); return; }   // CÓ LÝ DO rõ ràng
            if (!Ask(op.Description + "?\nDữ liệu giữ nguyên (chép khối có nhật ký, đọc lại xác minh)."))
                return;
            // Unlike the other handlers, this goes through AddPlan with a one-element array.
            _vm.AddPlan(new[] { op });
            Build();
        }

        /// <summary>Đổi MBR↔GPT GIỮ phân vùng - đổi BẢNG, dữ liệu không di chuyển.</summary>
        private void DoConvertKeep(DiskLayout d)
        {
            // The target is the other style: GPT goes to MBR, and anything else goes to GPT.
            string to = d.Style == "GPT" ? "MBR" : "GPT";
            // Each check returns an empty string when the conversion is possible, or the blocking
            // reason otherwise.
            string why = to == "MBR" ? LayoutConvert.CheckToMbr(d) : LayoutConvert.CheckToGpt(d);
            if (why.Length > 0) { Info(why); return; }
            // The plan below is encoded from d as it is now, so it is built only when no other
            // operation for this disk is queued.
            if (_vm.PendingOperations.Any(o => o.DiskNumber == d.Number))
            { Info("Ổ này đang có thao tác chờ - Áp dụng hoặc Hủy trước."); return; }
            if (!Ask("Chuyển ổ " + d.Number + " từ " + d.Style + " sang " + to +
                     " GIỮ NGUYÊN dữ liệu?\nChỉ viết lại bảng phân vùng (mọi phân vùng giữ vị trí); các ổ đĩa logic trên ổ này bị khóa trong lúc chuyển." +
                     (to == "MBR" ? "\nPhân vùng MSR (16 MB, không chứa dữ liệu) sẽ bỏ." : "")))
                return;
            // FileSystem is reused to carry the target style, and Value holds the encoded plan
            // from LayoutConvert.Plan.
            _vm.Add(new PartitionOperation
            {
                Kind = OpKind.ConvertKeep, DiskNumber = d.Number, FileSystem = to,
                Value = LayoutConvert.Encode(LayoutConvert.Plan(d, to)),
                Description = L("Chuyển ổ " + d.Number + " " + d.Style + " → " + to + " (giữ dữ liệu)", "Convert disk " + d.Number + " " + d.Style + " → " + to + " (keep data)")
            });
            Build();
        }

        /// <summary>Sao lưu / nhân bản ổ.</summary>
        private void DoCopyDisk(DiskLayout d, bool os)
        {
            // With os set, the disk must be the boot disk or contain a Windows partition.
            if (os && !d.IsBoot && !d.Parts.Any(p => p.Kind == PartKind.Os))
            { Info("Ổ " + d.Number + " không chứa Windows."); return; }
            var dlg = new CopyDiskDialog(Owner, d, os, _vm.Disks);
            if (dlg.ShowDialog() == true && dlg.Result != null) { _vm.Add(dlg.Result); Build(); }
        }
        /// <summary>Đổi ổ ĐỘNG → CƠ BẢN (giữ dữ liệu). Windows chỉ cho khi ổ KHÔNG còn volume động — người
        /// dùng sao lưu + xóa volume động trong Disk Management trước; còn volume → Windows TỪ CHỐI, không mất gì.</summary>
        private void DoDynToBasic(DiskLayout d)
        {
            // A disk counts as dynamic only when its Unsupported text contains "Dynamic", compared
            // without regard to case.
            if (!d.Unsupported.Contains("Dynamic", StringComparison.OrdinalIgnoreCase))
            { Info("Ổ " + d.Number + " không phải ổ động."); return; }
            if (!Ask("Chuyển ổ động " + d.Number + " sang ổ cơ bản?\n" +
                     "Windows chỉ làm được khi ổ động KHÔNG còn volume nào (sao lưu + xóa volume " +
                     "động trong Disk Management trước). Còn volume → Windows từ chối, không mất dữ liệu.")) return;
            // A null UniqueId is stored as an empty string.
            _vm.Add(new PartitionOperation
            {
                Kind = OpKind.DynamicToBasic, DiskNumber = d.Number,
                DiskUniqueId = d.UniqueId ?? "",
                Description = L("Chuyển ổ động " + d.Number + " sang cơ bản", "Convert dynamic disk " + d.Number + " to basic")
            });
            Build();
        }
        /// <summary>Đổi hệ tệp GIỮ DỮ LIỆU (FAT32⇄exFAT).</summary>
        private void DoKeepFormat(bool toFat)
        {
            var p = _vm.Selected;
            if (!Guard(p, false)) return;
            // Guard runs first, then the Windows, boot and system partitions are refused.
            if (p.Kind == PartKind.Os || p.IsBoot || p.IsSystem)
            { Info("Không định dạng lại ổ Windows đang chạy."); return; }
            // Collects each ready fixed drive as (letter, free bytes), taking the first character
            // of a name like "D:\" as the letter, and passes the list to the dialog.
            var others = DriveInfo.GetDrives().Where(x => x.IsReady && x.DriveType == DriveType.Fixed)
                .Select(x => (x.Name[0], x.AvailableFreeSpace)).ToList();
            var dlg = new KeepDataFormatDialog(Owner, p, toFat, others);
            if (dlg.ShowDialog() == true && dlg.Result != null) { _vm.Add(dlg.Result); Build(); }
        }

        /// <summary>Khôi phục dữ liệu trên ổ đang chọn.</summary>
        private void DoDataRecovery()
        {
            var sel = _vm.Selected;
            // Picks the disk in this order: the selected partition's disk, then _selDisk when it
            // is zero or more, then the first disk; d is null when no disk matches.
            var d = sel != null ? _vm.Disks.FirstOrDefault(x => x.Number == sel.DiskNumber)
                 : _selDisk >= 0 ? _vm.Disks.FirstOrDefault(x => x.Number == _selDisk) : _vm.Disks.FirstOrDefault();
            // Uses the selected partition's letter if it has one, otherwise the first lettered
            // partition on d, otherwise '\0'.
            char letter = sel != null && sel.Letter != 0
                ? sel.Letter
                : d?.Parts.FirstOrDefault(x => x.Letter != 0)?.Letter ?? '\0';
            // Falls back to a 512-byte sector size and disk 0 when no disk was found.
            var dlg = new DataRecoveryDialog(Owner, letter, d?.SectorSize ?? 512, d?.Number ?? 0);
            dlg.ShowDialog();
        }

        /// <summary>MBR → GPT giữ dữ liệu - công cụ mbr2gpt của Microsoft.</summary>
        private void DoMbr2Gpt(DiskLayout d)
        {
            // A disk counts as a Windows disk when it is boot or system, or holds a partition of
            // kind Os.
            bool windows = d.IsBoot || d.IsSystem || d.Parts.Any(p => p.Kind == PartKind.Os);
            if (d.Style != "MBR") { Info("Ổ " + d.Number + " không phải MBR."); return; }
            // Data disks are refused with the manual route: back up, delete the partitions, change
            // the disk style, then recreate them.
            if (!windows)
            { Info("Chuyển MBR → GPT GIỮ dữ liệu chỉ hỗ trợ ổ Windows (công cụ mbr2gpt của Microsoft). Ổ dữ liệu: sao lưu → Xóa tất cả phân vùng → Chuyển kiểu ổ → tạo lại."); return; }
            if (!Ask("Chuyển ổ Windows " + d.Number + " từ MBR sang GPT bằng mbr2gpt (Microsoft)?\n\n" +
                     "• Công cụ tự kiểm tra trước, không đạt thì không đổi gì.\n" +
                     "• SAU khi xong phải vào BIOS / UEFI đổi sang chế độ khởi động UEFI, nếu không máy sẽ không khởi động.\n" +
                     "• Nên sao lưu dữ liệu trước.")) return;
            _vm.Add(new PartitionOperation
            {
                Kind = OpKind.Mbr2Gpt, DiskNumber = d.Number,
                Description = L("Chuyển ổ " + d.Number + " MBR → GPT (mbr2gpt, giữ dữ liệu)", "Convert disk " + d.Number + " MBR → GPT (mbr2gpt, keep data)")
            });
            Build();
        }

        /// <summary>Dựng lại khởi động Windows (BCD + bootsect) - dùng sau chuyển đổi nửa chừng
        /// mà máy không vào được.</summary>
        private void DoRebuildBoot(DiskLayout d)
        {
            // Uses the same Windows-disk test as DoMbr2Gpt.
            bool windows = d.IsBoot || d.IsSystem || d.Parts.Any(p => p.Kind == PartKind.Os);
            if (!windows) { Info("Dựng lại khởi động chỉ áp dụng cho ổ chứa Windows đang chạy."); return; }
            if (!Ask("Dựng lại tệp khởi động + BCD cho Windows (bcdboot)" +
                     (d.Style == "MBR" ? " và mã khởi động MBR (bootsect, nếu máy có)" : "") + "?")) return;
            // FileSystem carries the disk style; the prompt mentions bootsect only for MBR.
            _vm.Add(new PartitionOperation
            {
                Kind = OpKind.RebuildBoot, DiskNumber = d.Number, FileSystem = d.Style,
                Description = L("Dựng lại khởi động ổ " + d.Number + " (" + d.Style + ")", "Rebuild boot on disk " + d.Number + " (" + d.Style + ")")
            });
            Build();
        }

        /// <summary>Tạo / gỡ ổ ảo thử nghiệm để tập chia ổ.</summary>
        private async void DoTestVhd()
        {
            // exists is read once, before the prompt, and then decides both the wording and
            // whether the drive is removed or created.
            bool exists = TestVhdService.Exists;
            if (!Ask(exists
                    ? "Gỡ ổ ảo thử nghiệm và xóa tệp " + TestVhdService.FilePath + "?"
                    : "Tạo 1 ổ ảo 8 GB để tập chia ổ (không đụng dữ liệu thật)?\nTệp: " +
                      TestVhdService.FilePath + " (chỉ chiếm chỗ khi ghi dữ liệu)")) return;
            // Shows the wait cursor while the work runs on a pool thread through Task.Run, so the
            // UI thread is not blocked.
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                await System.Threading.Tasks.Task.Run(() =>
                {
                    if (exists) TestVhdService.Remove();
                    else TestVhdService.Create(8);
                });
            }
            catch (Exception ex)
            {
                // The cursor is reset before Info so the message is not shown with the wait
                // cursor; finally resets it again on every path.
                Mouse.OverrideCursor = null;
                Info((exists ? L("Không gỡ được ổ ảo: ", "Could not remove the virtual drive: ") : L("Không tạo được ổ ảo: ", "Could not create the virtual drive: ")) + Diag.UserReason(ex));
                return;
            }
            finally { Mouse.OverrideCursor = null; }
            // Start(true) is reached only when Create or Remove succeeded.
            Start(true);
        }

        /// <summary>Chỉ BÁO unaligned - căn chỉnh thật cần di chuyển dữ liệu.</summary>
        private void CheckAlign()
        {
            // Reports only and queues nothing. A partition is unaligned when its byte offset is
            // not a multiple of 1 MiB (1 << 20 = 1048576). An offset of 1048576 gives 0 and
            // passes, while 32256 leaves 32256 and is listed.
            var bad = _vm.Disks.SelectMany(d => d.Parts)
                .Where(p => p.Kind != PartKind.Unallocated && p.Offset % (1L << 20) != 0).ToList();
            // With an empty list one success message is shown; otherwise every unaligned partition
            // gets its own line with its disk, title and starting byte.
            Info(bad.Count == 0
                ? "✅ Mọi phân vùng đều căn chỉnh chuẩn 1 MB (4K) - tốc độ và tuổi thọ SSD tối ưu.\n" +
                  "Phân vùng tạo mới bằng QA98 luôn được căn chỉnh tự động."
                : "⚠ Phân vùng chưa căn chỉnh 1 MB:\n" +
                  string.Join("\n", bad.Select(p => $"  Ổ {p.DiskNumber} · {p.Title} · bắt đầu ở byte {p.Offset}")) +
                  "\n\nSửa căn chỉnh cần dời dữ liệu (không làm trong Windows). " +
                  "Cách an toàn: sao lưu dữ liệu, xóa và tạo lại phân vùng.");
        }

        #endregion
    }
}
