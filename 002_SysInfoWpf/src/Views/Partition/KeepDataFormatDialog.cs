/*
 * Builds a PartitionOperation that reformats one partition while keeping its data, either to FAT32
 * or to a new cluster size, using another drive as temporary storage. The constructor works out
 * the temporary space needed, offers only drives with that much free, and disables OK when none
 * qualifies; Validate turns the chosen drive and cluster size into Result.
 */
using System.Windows;
using System.Windows.Controls;
using SysInfoWpf.Services.Partition;
using ComboBox = System.Windows.Controls.ComboBox;

namespace SysInfoWpf.Views.Partition;

/// <summary>Giữ dữ liệu + định dạng lại: chép toàn bộ phân vùng ra ổ tạm → định dạng lại → chép trả (xác minh SHA-256).</summary>
public sealed class KeepDataFormatDialog : PDialog
{
    readonly PartInfo _p; readonly bool _toFat;
    readonly ComboBox _cluster, _tmp;
    public PartitionOperation? Result;
    public KeepDataFormatDialog(Window owner, PartInfo p, bool toFat32, IEnumerable<(char L, long Free)> temps) : base(owner, toFat32 ? "Chuyển NTFS sang FAT32 (giữ dữ liệu)" : "Đổi cỡ cluster (giữ dữ liệu)", "OK", 560)
    {
        _p = p; _toFat = toFat32;
        SetResourceReference(BackgroundProperty, "SurfaceBrush");
        // Used bytes (negative counts as zero) plus 1 GiB; for example 30 GiB used needs 31 GiB
        // free.
        var need = Math.Max(0L, p.UsedBytes) + (1L << 30);
        Text(p.Title + " · đã dùng " + PartFmt.Size(Math.Max(0, p.UsedBytes)) + ". Cách làm: chép toàn bộ ra ổ tạm → xác minh SHA-256 → định dạng nhanh " + (toFat32 ? "FAT32" : "với cỡ cluster mới") + " → chép trả → xác minh → xóa bản tạm.", 12.5, false, "TextBrush");
        // FAT32 offers only the default entry, which Validate turns into cluster size 0.
        _cluster = Combo("Cỡ cluster mới", toFat32 ? new object[] { "Mặc định" } : new object[] { "4 KB", "8 KB", "16 KB", "32 KB", "64 KB", "128 KB", "256 KB", "512 KB", "1024 KB", "2048 KB" }, toFat32 ? "Mặc định" : "4 KB");
        // The partition's own drive cannot hold its temporary copy.
        var cands = temps.Where(t => t.L != p.Letter && t.Free >= need).ToList();
        _tmp = Combo("Ổ chứa tạm (cần trống ≥ " + PartFmt.Size(need) + ")", cands.Select(t => $"{t.L}:  (trống {PartFmt.Size(t.Free)})"), cands.Count > 0 ? $"{cands[0].L}:  (trống {PartFmt.Size(cands[0].Free)})" : null);
        if (toFat32) Text(L("FAT32: tệp > 4 GB không chứa được (sẽ kiểm tra trước); quyền NTFS (ACL), nén, mã hóa EFS, liên kết KHÔNG giữ được.", "FAT32: files > 4 GB cannot be stored (checked beforehand); NTFS permissions (ACL), compression, EFS encryption and links are NOT kept."), 11.5, false, "WarnBrush");
        if (cands.Count == 0) { Text(L("Không có ổ nào khác đủ chỗ chứa tạm.", "No other drive has enough space for temporary storage."), 12, false, "ErrBrush"); Ok.IsEnabled = false; }
    }

    protected override bool Validate()
    {
        // Items start with the drive letter, so t[0] becomes AuxLetter; an empty selection keeps
        // the dialog open.
        var t = _tmp.SelectedItem as string ?? "";
        if (t.Length == 0) return false;
        var c = _cluster.SelectedItem as string ?? "";
        // A choice such as "64 KB" becomes 64 × 1024 = 65536 bytes; the default entry has no " KB"
        // suffix and gives 0.
        Result = new PartitionOperation
        {
            Kind = _toFat ? OpKind.ConvertFat : OpKind.ReformatKeepData,
            DiskNumber = _p.DiskNumber, PartitionNumber = _p.PartitionNumber, OldLetter = _p.Letter, AuxLetter = t[0],
            Label = _p.Label, ClusterSize = c.EndsWith(" KB") ? int.Parse(c.Split(' ')[0]) * 1024 : 0,
            Description = _toFat ? L("Chuyển " + _p.Title + " NTFS → FAT32 (giữ dữ liệu, tạm trên " + t[0] + ":)", "Convert " + _p.Title + " NTFS → FAT32 (keep data, temp on " + t[0] + ":)") : L("Đổi cluster " + _p.Title + " → " + c + " (giữ dữ liệu, tạm trên " + t[0] + ":)", "Change cluster " + _p.Title + " → " + c + " (keep data, temp on " + t[0] + ":)")
        };
        return true;
    }
}
