using System.Windows;
using System.Windows.Controls;
using SysInfoWpf.Services.Partition;

namespace SysInfoWpf.Views.Partition;

/// <summary>Merges the next partition into this one: its files go to a folder of this one, then its space joins it.</summary>
public sealed class MergeDialog : PDialog
{
    private readonly PartInfo _p;
    private readonly List<PartInfo> _cands;
    private readonly ComboBox _other;
    private readonly TextBox _folder;
    public PartitionOperation? Result;

    public MergeDialog(Window owner, DiskLayout? disk, PartInfo p)
        : base(owner, L("Gộp vào " + p.Title, "Merge into " + p.Title), L("Thêm vào hàng đợi", "Add to queue"), 540)
    {
        _p = p;
        // Only the partition right after this one (free space between them allowed) can join it.
        _cands = disk == null ? new() : disk.Parts.Where(x => x.Offset > p.Offset && x.Kind == PartKind.Data && x.Letter != 0)
            .OrderBy(x => x.Offset).Take(1).ToList();
        Text(L("Tệp của phân vùng được gộp sẽ chép vào một thư mục trên phân vùng giữ lại, rồi phân vùng đó bị xóa và phần trống nhập vào.",
               "The merged partition's files are copied into a folder on the kept partition; then that partition is deleted and its space joins."), 12.5);
        _other = Combo(L("Phân vùng gộp vào", "Partition to merge"), _cands.Select(x => (object)x.Title), _cands.Count > 0 ? _cands[0].Title : null);
        // The default folder name carries the merged partition's drive letter after "Merged_".
        _folder = Input(L("Thư mục nhận tệp", "Folder for its files"), _cands.Count > 0 ? "Merged_" + _cands[0].Letter : "Merged");
        // Both this partition and the candidate need a drive letter. Without them, or with no
        // candidate, OK stays disabled for good.
        if (p.Letter == 0 || _cands.Count == 0)
        {
            Text(L("Cần phân vùng dữ liệu có ký tự ổ nằm ngay bên phải.", "Needs a data partition with a drive letter right after this one."), 12, false, "ErrBrush");
            Ok.IsEnabled = false;
        }
    }

    protected override bool Validate()
    {
        int i = _other.SelectedIndex;
        // A missing or stale selection fails validation instead of indexing out of range.
        if (i < 0 || i >= _cands.Count) return false;
        // Characters not allowed in a file name are dropped, not rejected, so "a/b" becomes "ab".
        // A name left empty fails below.
        var folder = new string(_folder.Text.Trim().Where(c => !System.IO.Path.GetInvalidFileNameChars().Contains(c)).ToArray());
        if (folder.Length == 0) return false;
        var b = _cands[i];
        // The kept partition supplies the number, letter, offset and size. The merged partition
        // travels only as AuxPartition.
        Result = new PartitionOperation
        {
            Kind = OpKind.Merge, DiskNumber = _p.DiskNumber, PartitionNumber = _p.PartitionNumber, AuxPartition = b.PartitionNumber,
            OldLetter = _p.Letter, SourceOffset = _p.Offset, OldSize = _p.Size, Value = folder,
            Description = L($"Gộp {b.Title} vào {_p.Title} (tệp vào \\{folder})", $"Merge {b.Title} into {_p.Title} (files into \\{folder})"),
        };
        return true;
    }
}
