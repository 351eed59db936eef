/*
 * Lets the user choose a target disk for copying a whole disk or only its Windows partitions, and
 * turns that choice into a CopyDisk PartitionOperation. The constructor works out which partitions
 * will be copied, the space they need, which disks qualify as targets and whether any copied
 * partition may be BitLocker-encrypted; it also warns when the source GPT header reads as damaged.
 * Validate checks the selection and the BitLocker acknowledgement, asks before erasing the target,
 * and only then sets Result.
 */
using System.Windows;
using System.Windows.Controls;
using SysInfoWpf.Services.Partition;
using Wpf.Ui.Controls;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using CheckBox = System.Windows.Controls.CheckBox;
using UniformGrid = System.Windows.Controls.Primitives.UniformGrid;

namespace SysInfoWpf.Views.Partition;

/// <summary>Chọn ổ đích cho Copy Disk; đích sẽ bị xóa (trước đó có xác nhận).</summary>
public sealed class CopyDiskDialog : PDialog
{
    readonly DiskLayout _src;
    readonly bool _os;
    readonly ComboBox _dst;
    /// <summary>
    /// Kept in the same order as the combo items, so the selected index maps straight to a disk
    /// here.
    /// </summary>
    readonly List<DiskLayout> _cands;
    /// <summary>
    /// Stays null unless Validate has accepted a target.
    /// </summary>
    public PartitionOperation? Result;
    /// <summary>
    /// Letters of copied partitions that may be BitLocker-encrypted; a non-empty list shows the
    /// acknowledgement checkbox and adds "|plain" to the operation value.
    /// </summary>
    readonly List<char> _bl;
    readonly CheckBox _plainOk;

    public CopyDiskDialog(Window owner, DiskLayout src, bool migrateOs, IEnumerable<DiskLayout> targets) : base(owner, migrateOs ? "Chuyển OS sang ổ khác" : "Copy Disk", "Chuyển", 640)
    {
        _src = src; _os = migrateOs;
        SetResourceReference(BackgroundProperty, "SurfaceBrush");
        // The same partition filter recurs below: unallocated space is skipped, and Data
        // partitions too when migrating Windows; partitions without a letter cannot be checked and
        // are left out here.
        _bl = src.Parts.Where(p => p.Kind != PartKind.Unallocated && (!migrateOs || p.Kind != PartKind.Data) && p.Letter != 0 && DiskPartitionSafetyGuard.BitLocker(p.Letter).MaybeEncrypted).Select(p => p.Letter).ToList();
        var hasBl = _bl.Count > 0;
        Text("Hãy tắt TẤT CẢ chương trình đang dùng dữ liệu trên ổ nguồn; mọi chương trình sẽ bị đóng khi chuyển sang ổ đích.", 12.5, false, "WarnBrush");
        // Compared with false so that null, meaning not GPT or unreadable, shows no warning.
        if (GptHeaderIntact(src) == false)
            Text(L("Bảng phân vùng ổ nguồn đã hỏng, dung lượng cuối ổ có thể không chính xác nếu bản sao lỗi; hãy chạy Kiểm tra sửa bảng phân vùng trước khi copy.", "The source table is damaged, so the end area may not be accurate if copying fails; run Repair partition table before copying."), 12, false, "WarnBrush");
        if (migrateOs)
        {
            // Picks one of two notes depending on whether the source has an ESP partition.
            var bios = (src.Parts.Count(p => p.Kind == PartKind.Esp) > 0);
            Text(L(bios ? "Chuyển sang UEFI: hãy giữ bản Windows có sẵn trong BIOS rồi thêm mục boot mới, hoặc dùng bcdboot từ Windows mới nếu chỉ cần ổ mới tự khởi động. Chữ ổ có thể đổi theo thứ tự boot." : "Chuyển sang BIOS (Legacy): hãy giữ bản UEFI có sẵn rồi thêm mục boot mới, hoặc tạo BCD BIOS bằng bcdboot.",
                bios ? "Migration to UEFI: keep the existing Windows in BIOS and add a boot entry, or use bcdboot from a new Windows if the new disk alone must boot. Drive letters may change with boot order." :
                "Migration to Legacy BIOS: keep the existing UEFI Windows and add a boot entry, or create BIOS BCD with bcdboot."), 12, false, "TextMutedBrush");
        }
        var cc = new UniformGrid { Columns = 3, Margin = new Thickness(0, 0, 0, 4) };
        Line(L("Ổ nguồn", "Source disk"), "Ổ " + src.Number + " — " + src.Model + " — " + PartFmt.Size(src.Size) + " " + "(" + src.Style + ")");
        Line(L("Số phân vùng", "Partition count"), src.Parts.Count(p => p.Kind != PartKind.Unallocated && (!migrateOs || p.Kind != PartKind.Data)).ToString());
        // Negative used-byte values count as zero in the sum.
        Line(L("Nội dung đã dùng", "Used space"), PartFmt.Size(src.Parts.Where(p => p.Kind != PartKind.Unallocated && (!migrateOs || p.Kind != PartKind.Data)).Sum(p => Math.Max(0, p.UsedBytes))));
        Body.Children.Add(cc);
        // Adds 1 GiB (1L << 30 bytes) of headroom; for example partitions needing 100 GiB and 20
        // GiB give 121 GiB.
        var need = src.Parts.Where(p => p.Kind != PartKind.Unallocated && (!migrateOs || p.Kind != PartKind.Data)).Sum(p => DiskPartitionWindowsOptimizationService.RequiredCopySpace(p)) + (1L << 30);
        Text("Ổ đích (chọn ổ chưa dùng bên dưới):", 12.5, true); ForeignSpace(need);
        // A target must be another disk, neither boot nor system, with an empty Unsupported
        // reason, at least need bytes in size and the same sector size as the source.
        _cands = targets.Where(x => x.Number != src.Number && !x.IsBoot && !x.IsSystem && x.Unsupported.Length == 0 && x.Size >= need && x.SectorSize == src.SectorSize).ToList();
        _dst = Combo("Ổ đích", _cands.Select(x => "Ổ " + x.Number + "  " + PartFmt.Size(x.Size) + "  " + "(" + x.Style + ")" + "  " + x.Model), null);
        Text(L("Chương trình chọn MBR/GPT cho ổ đích rỗng. Ổ đã chứa dữ liệu giữ kiểu bảng phân vùng cũ để tránh ngắt người đang dùng; chương trình sẽ liệt kê tệp đang mở/VSS/chia sẻ trước khi cho phép dừng lại. Thêm vùng OEM phía cuối nếu có, Windows không mở khóa BitLocker sau khi copy, không ghi Windows 7 lên GPT, ổ nguồn không còn trên máy và an toàn/giới hạn được phần mềm áp dụng đều phải chọn trước.",
            "Drives with data keep their current partition table so open files/VSS/shares stop first. Copying onto a blank disk writes MBR/GPT from the source. The image keeps its final OEM region byte-for-byte by default; Windows does not unlock BitLocker copied to a new machine, Windows 7 is not written to GPT, the source OS must not still run from its original drive and safety/app-owner limits are required before writing."), 11.5, false, "TextMutedBrush");
        _plainOk = new CheckBox { Content = "Tôi hiểu: bản sao của ổ BitLocker sẽ KHÔNG được mã hóa.", Margin = new Thickness(0, 4, 0, 4), Visibility = hasBl ? Visibility.Visible : Visibility.Collapsed };
        Body.Children.Add(_plainOk);
    }

    /// <summary>One "label: value" line.</summary>
    private void Line(string label, string value) => Text(label + ": " + value, 12.5, false, "TextBrush");

    /// <summary>The space the target must have.</summary>
    private void ForeignSpace(long need) =>
        Text(L("Ổ đích cần ít nhất ", "The target needs at least ") + PartFmt.Size(need) + L(" và cùng cỡ sector với ổ nguồn.", " and the same sector size as the source."), 12, false, "TextMutedBrush");

    /// <summary>false when the source's primary GPT header is damaged, null when not GPT or unreadable.</summary>
    private static bool? GptHeaderIntact(DiskLayout d)
    {
        if (d.Style != "GPT") return null;
        try
        {
            // Opens the disk with a sector size of at least 512 bytes; any failure while reading
            // is logged and reported as unknown.
            using var dev = new PhysicalDiskDevice(@"\\.\PhysicalDrive" + d.Number, Math.Max(512, d.SectorSize), false);
            return GptRecovery.Read(dev, d.SectorSize).PrimaryValid;
        }
        catch (Exception ex) { Services.Diag.Silent("CopyDisk.Gpt", ex); return null; }
    }

    protected override bool Validate()
    {
        // With no target selected the dialog stays open without a message.
        if (_dst.SelectedIndex < 0) return false;
        var hasBL = _bl.Count > 0;
        if (hasBL && _plainOk.IsChecked != true) { Info("Hãy đánh dấu ô xác nhận: bản sao của ổ BitLocker sẽ KHÔNG được mã hóa."); return false; }
        var d = _cands[_dst.SelectedIndex];
        if (!Ask("XÓA TOÀN BỘ dữ liệu trên Ổ " + d.Number + " (" + d.Model + ") để chứa bản sao?", Title, true)) return false;
        // Value encodes the scope and the BitLocker flag: an OS migration with BitLocker volumes
        // gives "os|plain", a full copy without them gives "all". A missing UniqueId becomes an
        // empty string.
        Result = new PartitionOperation { Kind = OpKind.CopyDisk, DiskNumber = _src.Number, DestDisk = d.Number, DestDiskId = d.UniqueId ?? "", Value = (_os ? "os" : "all") + (hasBL ? "|plain" : ""),
            Description = _os ? L("Chuyển Windows: ổ " + _src.Number + " → ổ " + d.Number + " (ổ đích bị xóa)", "Migrate Windows: disk " + _src.Number + " → disk " + d.Number + " (target disk is erased)") : L("Sao chép ổ " + _src.Number + " → ổ " + d.Number + " (ổ đích bị xóa)", "Copy disk " + _src.Number + " → disk " + d.Number + " (target disk is erased)") };
        return true;
    }
}
