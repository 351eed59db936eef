using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
namespace SysInfoWpf.Services.Partition;

// Ổ đĩa & phân vùng
public sealed class PartInfo
{
    public int DiskNumber;
    public int PartitionNumber;        // 0 = vùng trống
    public long Offset;
    public long Size;
    public char Letter;                // 0 = không có
    public int MbrType;
    public bool IsSystem, IsBoot, IsHidden, IsActive;
    public long VolumeSize;
    public string GptType = "";        // type/RecoveryType dạng chữ (nếu có)
    public string Label = "";
    public string FileSystem = "";
    public long FreeBytes = -1;
    public string VolumePath = "";     // \\?\Volume{guid}\ (nếu có)
    public PartKind Kind;
    public bool Simulated;
    public bool IsLogical;             // nằm TRONG vùng Extended (ổ logic)
    public long End => Offset + Size;
    /// <summary>
    /// Returns -1 when free space is unknown or the volume size is 0, and never drops below 0.
    /// </summary>
    public long UsedBytes => FreeBytes >= 0 && VolumeSize > 0 ? Math.Max(0, VolumeSize - FreeBytes) : -1;
    public bool IsProtected => Kind is PartKind.Esp or PartKind.Msr or PartKind.Recovery or PartKind.OtherSystem;

    public string LetterText => Letter == 0 ? "" : Letter + ":";
    public string Title => Kind switch
    {
        PartKind.Unallocated => "Chưa phân vùng",
        PartKind.Esp => "EFI (khởi động)",
        PartKind.Msr => "MSR (dành riêng)",
        PartKind.Recovery => "Recovery (khôi phục)",
        PartKind.OtherSystem => "Hệ thống",
        _ => (LetterText.Length > 0 ? LetterText + " " : "") + (!string.IsNullOrWhiteSpace(Label) ? Label.Trim() : Kind == PartKind.Windows ? "Windows" : "Dữ liệu"),
    };

    public PartInfo Clone() => (PartInfo)MemberwiseClone();
}

public sealed class DiskLayout
{
    public int Number;
    public long Size;
    public string Model = "", Style = "", BusType = "";
    public int SectorSize = 512;
    public string UniqueId = "";
    public string Signature = "";      // MBR: "0x…"; GPT: GUID đĩa
    public bool IsBoot, IsSystem, IsReadOnly, IsOffline;
    public string Unsupported = "";
    public List<PartInfo> Parts = new();
    /// <summary>Short name for titles: "Ổ 1 · Model".</summary>
    public string Label => PartitionText.T("Ổ") + " " + Number + (Model.Length > 0 ? " · " + Model : "");
    // Vùng Extended (MBR), nếu có.
    public long ExtOffset, ExtSize;
    public bool HasExtended => ExtSize > 0;
    /// <summary>
    /// The whole range must fit inside, and it may end exactly at the Extended end. With ExtOffset
    /// 1 MiB and ExtSize 100 MiB, off + size may reach 101 MiB.
    /// </summary>
    public bool InExtended(long off, long size) => ExtSize > 0 && off >= ExtOffset && off + size <= ExtOffset + ExtSize;
    // MBR chỉ chứa 4 bản ghi; Extended chiếm 1 + các phân vùng logic phải gói gọn bên trong.
    public int MbrSlotsUsed => Parts.Count(p => p.Kind != PartKind.Unallocated && !p.IsLogical) + (ExtSize > 0 ? 1 : 0);
    /// <summary>
    /// Parts is copied item by item, so editing the clone's partitions leaves this layout
    /// untouched.
    /// </summary>
    public DiskLayout Clone() { var c = (DiskLayout)MemberwiseClone(); c.Parts = Parts.Select(p => p.Clone()).ToList(); return c; }
}

// Một thao tác
public sealed class PartitionOperation
{
    /// <summary>
    /// This is a short 8-hex-character id taken from a fresh GUID.
    /// </summary>
    public string Id = Guid.NewGuid().ToString("N")[..8];
    public OpKind Kind;
    public int DiskNumber;
    public int PartitionNumber;
    public long OldSize;               // kích thước lúc Thu hẹp (để báo dung lượng giải phóng)
    public long SourceOffset;          // vị trí của phân vùng nguồn lúc xếp hàng
    public bool FullFormat;
    public bool Consolidate;
    public bool AllowDeleteShadows;    // Xoá bản sao VSS (Shadow Copy)
    public bool AckLoss;
    public int AuxPartition;
    public int ClusterSize;            // 0 = mặc định của Windows
    public int MbrKind;                // 0 = phân vùng chính, 1 = Extended, 2 = ổ logic
    public long AuxSize;               // Convert: kích thước EFI/MSR tự tạo
    public long AuxOffset;
    public char AuxLetter;             // Convert: chữ cho EFI/MSR mới
    public bool MetadataOnly;
    public bool FastPath;
    public bool NtfsLeftShrink;
    public bool LeftGrow;
    public long NewSize;               // Resize: kích thước mong muốn
    public long CreateOffset;
    public long CreateSize;
    public string DiskUniqueId = "";
    public string Value = "";          // nhãn đĩa (Create) hoặc code loại (TypeId)
    public string OldValue = "";       // nhãn cũ / code loại cũ
    public char OldLetter, NewLetter;
    public int DestDisk = -1;          // đĩa ĐÍCH của thao tác xuyên đĩa
    public string DestDiskId = "";
    public string FileSystem = "NTFS", Label = "";
    public string Description = "";    // Hiển thị trong hàng đợi/kịch bản
    public PartitionOperation Clone() => (PartitionOperation)MemberwiseClone();
    public bool Irreversible => Kind is OpKind.Delete or OpKind.Format or OpKind.DeleteAll or OpKind.WipeDisk
        or OpKind.ConvertStyle or OpKind.Merge or OpKind.Move or OpKind.WipePartition or OpKind.CopyDisk or OpKind.ConvertKeep;
    public bool ShrinksLeft => (MetadataOnly || NtfsLeftShrink) && NewSize > 0;
    public bool IsDiskOp => Kind is OpKind.DeleteAll or OpKind.WipeDisk or OpKind.ConvertStyle or OpKind.InitDisk or OpKind.Mbr2Gpt
                                   or OpKind.RebuildBoot or OpKind.ConvertKeep or OpKind.DynamicToBasic or OpKind.CopyDisk;
    public long EstimatedCopyBytes = -1;   // dung lượng dữ liệu sẽ đọc (CopyDisk)
}

// ----- Tiện ích định dạng / an toàn -----
public static class PartFmt
{
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    public const long MiB = 1024L * 1024, GiB = 1024L * 1024 * 1024;
    // Dung lượng hiển thị: TB/GB (nhị phân) từ 1 GiB lên; dưới đó MB.
    public static string Size(long b)
    {
        if (b < 0) return "—";
        // 1099511627776 is 2^40. For example, 1.5 GiB shows "1.5 GB" and 500 MiB shows "500 MB".
        if (b >= 1099511627776L) return (b / 1099511627776.0).ToString("0.00", Inv) + " TB";
        if (b >= GiB) return (b / 1073741824.0).ToString("0.0", Inv) + " GB";
        return (b / 1048576.0).ToString("0", Inv) + " MB";
    }
    /// <summary>
    /// Rounds up to whole MiB. For example, 1 byte gives 1 MiB, and exactly 2 MiB stays 2 MiB.
    /// </summary>
    public static long AlignUp(long v) => (v + MiB - 1) / MiB * MiB;
    public static long AlignDown(long v) => v / MiB * MiB;
}

// Số đĩa có thể bị đổi giữa lúc xếp hàng và lúc chạy: đĩa cắm thêm / rút ra, Windows đánh số lại.
public static class LayoutDrift
{
    // Cặp (số lúc xếp hàng → số hiện tại) cho từng đĩa, tìm theo UniqueId.
    public static Dictionary<int, int> Remap(IReadOnlyList<DiskLayout> queued, IReadOnlyList<DiskLayout> now, IEnumerable<int> disks)
    {
        var m = new Dictionary<int, int>();
        foreach (var n in disks.Distinct())
        {
            var q = queued.FirstOrDefault(x => x.Number == n);
            if (q == null || string.IsNullOrWhiteSpace(q.UniqueId)) continue;          // không có ID - không dám đoán
            var c = now.FirstOrDefault(x => x.Number == n);
            if (c != null && DiskIdentity.Same(q.UniqueId, c.UniqueId)) continue;      // còn khớp đúng số cũ
            int at = DiskFingerprint.FindDisk(q.UniqueId, now.Select(x => (x.Number, x.UniqueId)));   // = -1 nếu KHÔNG tìm thấy
            // Disks not found, or found under the same number, get no entry and keep their number.
            if (at >= 0 && at != n) m[n] = at;
        }
        // One collision drops the whole map, not just the clashing entries.
        return m.Values.Distinct().Count() != m.Count ? new Dictionary<int, int>() : m;   // 2+ số cũ chiếm cùng 1 ổ mới - bỏ remap
    }

    // Cập nhật số đĩa của các thao tác trong hàng đợi theo ánh xạ remap.
    public static void Apply(IEnumerable<PartitionOperation> ops, IReadOnlyDictionary<int, int> map)
    {
        if (map == null || map.Count == 0) return;
        foreach (var o in ops)
        {
            // Each field is looked up once, so a swap such as {1→2, 2→1} does not chain. A
            // DestDisk below 0 means no destination disk.
            if (map.TryGetValue(o.DiskNumber, out int nn)) o.DiskNumber = nn;
            if (o.DestDisk >= 0 && map.TryGetValue(o.DestDisk, out int dd)) o.DestDisk = dd;
        }
    }

    // Diễn giải ngắn lý do lệch giữa lúc xếp hàng và hiện tại ("" nếu không lệch).
    public static string Describe(IReadOnlyList<DiskLayout> queued, IReadOnlyList<DiskLayout> now, IEnumerable<int> disks, IReadOnlyDictionary<int, int> map = null)
    {
        // Disks are checked in ascending order, and only the first mismatch found is reported.
        foreach (var n in disks.Distinct().OrderBy(x => x))
        {
            var q = queued.FirstOrDefault(x => x.Number == n);
            // Đang remap thì so với đĩa hiện tại của số mục tiêu.
            int cn = map != null && map.TryGetValue(n, out var tgt) ? tgt : n;
            var c = now.FirstOrDefault(x => x.Number == cn);
            // Disks missing from the queued snapshot are not checked.
            if (q == null) continue;
            if (c == null)
                return "Ổ " + n + " (" + q.Model + ") không còn - đã bị rút hoặc Windows đã đánh số lại ổ (không tìm thấy ổ cùng số sê-ri).";
            if (q.UniqueId.Length > 0 && c.UniqueId.Length > 0)
            {
                var mr = DiskFingerprint.Match(q.UniqueId, c.UniqueId);
                if (!mr.Ok) return "\"Ổ " + n + "\" bây giờ là ổ KHÁC (" + c.Model + ", " + PartFmt.Size(c.Size) + ") - "
                    + "trước là " + q.Model + ", " + PartFmt.Size(q.Size) + " (" + mr.Why + "). Windows đã đánh số lại ổ sau khi cắm / rút.";
            }
            // Xác nhận lại bằng chữ ký bảng phân vùng (MBR-signature / DiskGuid)
            if (q.Signature.Length > 0 && c.Signature.Length > 0 && q.Signature != c.Signature)
                return "Ổ " + n + " (" + c.Model + ") có chữ ký bảng phân vùng khác lúc xếp hàng (" + q.Signature + " → " + c.Signature
                    + ") - có thể là ổ cùng loại khác, hoặc bảng phân vùng đã bị sửa bởi công cụ khác.";
            // Differences up to 1 MiB are tolerated.
            if (Math.Abs(q.Size - c.Size) > PartFmt.MiB) return "Dung lượng ổ " + n + " đã khác lúc xếp hàng.";
            if (Sig(q) != Sig(c)) return "Bảng phân vùng ổ " + n + " (" + c.Model + ") đã thay đổi kể từ lúc đọc (công cụ khác / Disk Management / cắm rút ổ).";
        }
        return "";

        // Free-space rows and number-0 entries are excluded, so only numbered partitions with
        // their offset and size count. Letters and labels are ignored.
        static string Sig(DiskLayout d) => string.Join(";", d.Parts.Where(p => p.Kind != PartKind.Unallocated && p.PartitionNumber > 0)
            .OrderBy(p => p.Offset).Select(p => p.PartitionNumber + "@" + p.Offset + "+" + p.Size));
    }

    // Dấu hiệu danh sách ổ: số, UniqueId, chữ ký, dung lượng.
    public static string Roster(IEnumerable<DiskLayout> disks)
        => string.Join("|", disks.OrderBy(d => d.Number).Select(d => d.Number + "=" + d.UniqueId + "#" + d.Signature + "#" + d.Size));

    // Roster kèm bố cục phân vùng (vị trí/cỡ/chữ/FS/nhãn).
    public static string Layout(IEnumerable<DiskLayout> disks)
        => Roster(disks) + "§" + string.Join("|", disks.OrderBy(d => d.Number).SelectMany(d => (d.Parts ?? new()).Where(p => p.PartitionNumber > 0 && !p.Simulated)
            .OrderBy(p => p.Offset).Select(p => d.Number + "." + p.PartitionNumber + "@" + p.Offset + "+" + p.Size + ":" + p.Letter + ":" + p.FileSystem + ":" + p.Label)));
}
