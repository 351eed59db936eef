using System.Windows;
using System.Windows.Controls;
using SysInfoWpf.Services.Partition;

namespace SysInfoWpf.Views.Partition;

/// <summary>Copy a partition into free space (same or another disk): pick the free area and a letter.</summary>
public sealed class CopyDialog : PDialog
{
    private readonly PartInfo _p;
    private readonly List<(DiskLayout Disk, PartInfo Gap)> _gaps;
    private readonly ComboBox _dest, _letter;
    public PartitionOperation? Result;

    public CopyDialog(Window owner, IEnumerable<DiskLayout> disks, PartInfo p, List<char> letters)
        : base(owner, L("Sao chép " + p.Title, "Copy " + p.Title), L("Thêm vào hàng đợi", "Add to queue"), 560)
    {
        _p = p;
        // Free areas large enough for the whole partition, at a 1 MiB boundary.
        _gaps = disks.SelectMany(d => d.Parts.Where(g => g.Kind == PartKind.Unallocated
                    && PartFmt.AlignUp(g.Offset) + p.Size <= g.End).Select(g => (d, g))).ToList();
        Text(L($"Chép nguyên từng sector {p.Title} ({PartFmt.Size(p.Size)}) sang vùng trống đã chọn; đọc lại xác minh từng khối. Phân vùng gốc không đổi.",
               $"Copies {p.Title} ({PartFmt.Size(p.Size)}) sector by sector into the chosen free space, verifying every block. The source stays as it is."), 12.5);
        _dest = Combo(L("Vùng trống đích", "Destination free space"),
            _gaps.Select(x => (object)$"{L("Ổ", "Disk")} {x.Disk.Number} · {x.Disk.Model} · {x.Gap.Offset / 1048576} MB · {PartFmt.Size(x.Gap.Size)}"),
            null);
        // Combo items follow _gaps order, so SelectedIndex indexes _gaps directly.
        if (_gaps.Count > 0) _dest.SelectedIndex = 0;
        // "(none)" comes first. The first free letter is preselected when there is one.
        _letter = Combo(L("Ký tự cho bản sao", "Letter for the copy"), new object[] { L("(không)", "(none)") }.Concat(letters.Select(c => (object)(c + ":"))), letters.Count > 0 ? letters[0] + ":" : null);
        if (_gaps.Count == 0)
        {
            Text(L("Không có vùng trống nào đủ chứa phân vùng này.", "No free space is large enough for this partition."), 12, false, "ErrBrush");
            // With no usable gap, OK stays disabled, so Validate cannot build an operation.
            Ok.IsEnabled = false;
        }
    }

    protected override bool Validate()
    {
        int i = _dest.SelectedIndex;
        if (i < 0 || i >= _gaps.Count) return false;
        var (d, g) = _gaps[i];
        var l = _letter.SelectedItem as string ?? "";
        // Only an item of the form "X:" yields a letter. "(none)" gives '\0', which means no
        // letter.
        char letter = l.Length == 2 && l[1] == ':' ? l[0] : '\0';
        Result = new PartitionOperation
        {
            Kind = OpKind.CopyPartition, DiskNumber = _p.DiskNumber, PartitionNumber = _p.PartitionNumber,
            SourceOffset = _p.Offset, OldSize = _p.Size, OldLetter = _p.Letter, FileSystem = _p.FileSystem, Label = _p.Label,
            DestDisk = d.Number, DestDiskId = d.UniqueId, CreateOffset = PartFmt.AlignUp(g.Offset), CreateSize = _p.Size,
            NewLetter = letter, EstimatedCopyBytes = _p.Size,
            Description = L($"Sao chép {_p.Title} → ổ {d.Number} ({PartFmt.Size(_p.Size)})", $"Copy {_p.Title} → disk {d.Number} ({PartFmt.Size(_p.Size)})"),
        };
        return true;
    }
}
