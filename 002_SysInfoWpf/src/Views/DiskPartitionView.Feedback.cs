/*
 * Provides the disk-level actions of the partition view: a read-only partition table check,
 * queueing a partition copy, scanning for lost partitions, recovery guidance, RAW repair and a
 * disk properties sheet. Most actions look the chosen disk up again in _vm.Disks by its number and
 * fall back to the layout they were given, so they read the current enumeration. A copy is only
 * queued: the pending list plus the new operation must pass OperationPlanner.Validate before
 * _vm.Add and Build redraw the plan. FixRaw can lead into RecoveryInfo and then DoDestroy, and
 * DoScanLost forces a Start refresh when its dialog reports a change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using SysInfoWpf.Models;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Partition;
using SysInfoWpf.Views.Partition;

namespace SysInfoWpf.Views;

public partial class DiskPartitionView
{
    /// <summary>
    /// Runs PartitionTableDiagnostics.Check on a thread-pool thread so the window stays responsive,
    /// then lists each finding as an error or OK row.
    /// </summary>
    private async void DoTableCheck()
    {
        var d = SelDisk();
        if (d == null)
            return;
        // The wait cursor is set before the await and cleared in finally, so it is restored after
        // success and after the early return from catch.
        Mouse.OverrideCursor = Cursors.Wait;
        List<TableFinding> f;
        try
        {
            f = await Task.Run(() => PartitionTableDiagnostics.Check(d));
        }
        catch (Exception ex)
        {
            Info(L("Không kiểm tra được: ", "Could not check: ") + Diag.UserReason(ex));
            return;
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }

        // Evidence is appended in brackets only when it is non-empty; for example, Text "GPT
        // header" with Evidence "LBA 1" becomes "GPT header  [LBA 1]".
        new PropertiesDialog(
            Owner,
            "Kiểm tra bảng phân vùng - Ổ " + d.Number + " (chỉ đọc)",
            f.Select(x => (x.Error ? "✖ Lỗi" : "✔ Ổn", x.Text + (x.Evidence.Length > 0 ? "  [" + x.Evidence + "]" : "")))
        ).ShowDialog();
    }

    // Chép phân vùng: nguồn = ô phân vùng đang chọn
    private void DoCopy()
    {
        var p = _vm.Selected;
        if (!Guard(p, false))
            return;
        // Letter 0 means no drive letter, so the source must be a data partition with a real
        // partition number and an assigned letter.
        if (p.Kind != PartKind.Data || p.PartitionNumber <= 0 || p.Letter == 0)
        {
            Info("Chọn 1 phân vùng DỮ LIỆU có ký tự ổ (không chép được ổ Windows đang chạy).");
            return;
        }

        var dlg = new CopyDialog(Owner, _vm.SimDisks, p, _vm.FreeLetters());
        if (dlg.ShowDialog() == true && dlg.Result != null)
        {
            // Validation runs on the plan as it would be after the copy, with the existing pending
            // operations followed by the new one; any warning blocks queueing and is shown one per
            // line.
            var after = _vm.PendingOperations.Concat(new[] { dlg.Result }).ToList();
            var warn = OperationPlanner.Validate(_vm.Disks, after);
            if (warn.Count > 0)
                Info(string.Join("\n", warn));
            else
            {
                _vm.Add(dlg.Result);
                Build();
            }
        }
    }

    private void DoScanLost()
    {
        var d = SelDisk();
        if (d == null)
            return;
        // Falls back to the selected layout when no disk in _vm.Disks has the same number.
        var live = _vm.Disks.FirstOrDefault(x => x.Number == d.Number) ?? d;
        var dlg = new LostPartitionDialog(Owner, live, live.SectorSize);
        dlg.ShowDialog();
        // A forced Start reloads the layout so that partitions written by the dialog appear.
        if (dlg.Changed)
            Start(force: true);
    }

    private void RecoveryInfo()
    {
        Info(
            "Khôi phục dữ liệu / phân vùng đã xóa - làm theo thứ tự:\n\n"
                + "1) NGỪNG ghi vào ổ đó ngay (không cài phần mềm, không chép thêm tệp vào ổ).\n"
                + "2) Mất phân vùng: dùng \"Khôi phục phân vùng\" (quét vùng trống / toàn ổ, từng sector, bảng GPT dự phòng).\n"
                + "3) Mất tệp hoặc ổ bị RAW / định dạng nhầm: dùng \"Cứu dữ liệu & Thư mục\" ($MFT NTFS, FAT32 / exFAT đã xóa, quét sâu chữ ký) và LƯU sang ổ vật lý KHÁC.\n\n"
                + "Công cụ ngoài uy tín: TestDisk / PhotoRec (cgsecurity.org), Windows File Recovery (Microsoft Store).\n"
                + "Bản sao lưu bảng phân vùng EVVOVO tạo trước mỗi lần chia ổ: " + DiskPartitionBackup.Dir + " (gửi kèm cho kỹ thuật viên)."
        );
    }

    // Sửa ổ RAW (chẩn đoán & sửa)
    private void FixRaw(DiskLayout d)
    {
        var live = _vm.Disks.FirstOrDefault(x => x.Number == d.Number) ?? d;
        // Style "RAW" marks an uninitialised disk; after one confirmation an InitDisk operation
        // goes to DiskOp, and the method returns whatever the answer.
        if (live.Style == "RAW")
        {
            // CHƯA khởi tạo (disk mới hoặc bị xóa sạch bảng phân vùng): MỘT click khởi tạo, ghi rõ hậu quả.
            if (Ask("Ổ " + d.Number + " chưa khởi tạo (RAW) - ổ mới hoặc đã bị xóa bảng phân vùng.\nKhởi tạo ổ để dùng được?\n\nNếu đây là ổ CŨ có dữ liệu bị mất bảng phân vùng: chọn Không và dùng công cụ khôi phục phân vùng trước."))
                DiskOp(d, OpKind.InitDisk);
            return;
        }
        // A data partition counts as unreadable when its file system name is empty or equals "RAW"
        // in any letter case.
        var raw = live.Parts.Where(p => p.Kind == PartKind.Data && (p.FileSystem.Length == 0 || p.FileSystem.Equals("RAW", StringComparison.OrdinalIgnoreCase))).ToList();
        if (raw.Count == 0)
        {
            Info("Ổ " + d.Number + " không có phân vùng RAW - mọi phân vùng đều đọc được.");
            return;
        }
        // The message reports how many RAW partitions there are, but only the first one is
        // repaired or formatted.
        var p0 = raw[0];
        // For example, letter E gives "E:", and partition 3 with no letter gives "phân vùng 3".
        var tag = p0.Letter == 0 ? "phân vùng " + p0.PartitionNumber : p0.Letter + ":";
        var r = PMsg.YesNoCancel(Owner, "Phát hiện " + raw.Count + " phân vùng RAW (Windows không đọc được hệ thống tệp), VD " + tag + " · " + PartFmt.Size(p0.Size) + ".\n\nCó  = thử sửa nhẹ bằng chkdsk /f (không xóa dữ liệu; nhiều trường hợp RAW do lỗi nhẹ sẽ đọc lại được).\nKhông = hướng dẫn cứu dữ liệu rồi định dạng lại (định dạng sẽ XÓA dữ liệu - chỉ làm sau khi đã cứu).", "Sửa ổ RAW", MessageBoxImage.Question);
        if (r == MessageBoxResult.Yes)
        {
            // chkdsk is given a drive letter, so a partition without one cannot be checked this
            // way.
            if (p0.Letter == 0)
            {
                Info("Phân vùng chưa có ký tự ổ - hãy \"Đổi ký tự ổ\" trước rồi chạy lại.");
                return;
            }
            try
            {
                // The /k switch keeps the console open after chkdsk so the user can read its
                // result; a launch failure is only reported through Info.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe",
                    "/k chkdsk " + p0.Letter + ": /f & echo. & echo Neu bao 'CHKDSK is not available for RAW drives': can cuu du lieu truoc roi dinh dang lai.")
                { UseShellExecute = true });
            }
            catch (Exception ex) { Info(ex.Message); }
        }
        else if (r == MessageBoxResult.No)
        {
            // The recovery guide is shown before the format question, and p0 is selected first so
            // DoDestroy(format: true) acts on it; Cancel does nothing.
            RecoveryInfo();
            if (Ask("Đã cứu xong dữ liệu (hoặc không cần) và muốn ĐỊNH DẠNG LẠI " + tag + " để dùng tiếp?"))
            {
                _vm.Selected = p0;
                DoDestroy(format: true);
            }
        }
    }

    // ===== Thuộc tính ổ: thông tin tĩnh + sức khỏe ổ =====
    private void DiskProps(DiskLayout d)
    {
        var live = _vm.Disks.FirstOrDefault(x => x.Number == d.Number) ?? d;
        DiskDriveInfo smart = null;
        try
        {
            // A failed or missing drive lookup leaves smart null, and the sheet is then shown
            // without the health rows.
            smart = Collector.DiskDrives?.FirstOrDefault(x => x.Index == d.Number);
        }
        catch (Exception ex)
        {
            Diag.Silent("DiskPartitionView.Catch", ex);
        }

        // The partition count leaves out unallocated areas, and the unallocated row sums their
        // sizes.
        var rows = new List<(string, string)>
        {
            ("Ổ số", live.Number.ToString()),
            ("Tên / model", live.Model),
            ("Dung lượng", UiSize(live.Size) + "  (" + live.Size.ToString("N0") + " byte)"),
            ("Kiểu bảng phân vùng", live.Style),
            ("Giao tiếp (bus)", live.BusType),
            ("Cỡ sector logic", live.SectorSize + " byte"),
            ("Nhận dạng ổ", Services.Partition.DiskFingerprint.Parse(live.UniqueId).Describe()),
            ("Ổ khởi động / hệ thống", (live.IsBoot ? "Có" : "Không") + " / " + (live.IsSystem ? "Có" : "Không")),
            ("Chỉ đọc / offline", (live.IsReadOnly ? "Có" : "Không") + " / " + (live.IsOffline ? "Có" : "Không")),
            ("Số phân vùng", live.Parts.Count(p => p.Kind != PartKind.Unallocated).ToString()),
            ("Vùng chưa phân vùng", UiSize(live.Parts.Where(p => p.Kind == PartKind.Unallocated).Sum(p => p.Size))),
        };
        // Each health row is added only when its value is present.
        if (smart != null)
        {
            if (smart.HealthPercent.HasValue)
                rows.Add(("Sức khỏe", smart.HealthPercent.Value.ToString("0") + " %"));
            if (smart.TemperatureC.HasValue)
                rows.Add(("Nhiệt độ", smart.TemperatureC.Value.ToString("0") + " °C"));
            if (smart.PowerOnHours.HasValue)
                rows.Add(("Số giờ đã chạy", smart.PowerOnHours.Value.ToString("N0") + " giờ"));
        }

        // Cho biết phần mềm chia ổ có hỗ trợ ổ này không
        if (live.Unsupported.Length > 0)
            rows.Add(("Hỗ trợ chia ổ", "Không - " + live.Unsupported));
        new PropertiesDialog(Owner, "Thuộc tính ổ " + d.Number, rows).ShowDialog();
    }
}
