using System;
using System.Collections.Generic;

namespace SysInfoWpf.Services.Partition;

/// <summary>Một file tìm thấy: trên NTFS (bản ghi MFT + run list) hoặc định dạng khác (đoạn file thô).</summary>
public sealed class DeletedFile
{
    // NTFS: bản ghi MFT + run list để khôi phục nguyên trạng từ cluster
    public long Record;                  // số bản ghi MFT
    /// <summary>
    /// -1 means the parent record is unknown.
    /// </summary>
    public long ParentRecord = -1;       // bản ghi thư mục cha
    public int ParentSeq;
    public string Name = "";
    public string FolderPath = "\\";
    public long Size;
    public DateTime ModifiedUtc;
    public string Category = "Khác";
    public string Integrity = "Tốt (Nguyên vẹn)";
    public bool Resident;                // nội dung nằm ngay trong bản ghi MFT
    public byte[]? ResidentData;
    public List<(long lcn, long count)> Runs = new();   // run list: cluster logic→physical LCN
    public bool Deleted = true;
    public bool IsRawCarved;             // tìm theo chữ ký header (nội dung thô, không có tên/nhãn thời gian)
    public long RawOffset;               // vị trí header trên đĩa
    public string Note = "";
    public bool Compressed;              // run list đang giữ dữ liệu NÉN → không khôi phục nguyên byte ra được
    public bool Encrypted;               // dữ liệu EFS — không đọc được nội dung
    internal List<(long, long)>? AttrList;
    internal List<(long, long)>? AttrListRuns;
    internal long AttrListSize;
    // Các mảnh $DATA: Item1 = VCN bắt đầu của mảnh.
    internal List<(long lowVcn, List<(long lcn, long count)> runs)>? DataPieces;
    /// <summary>
    /// Stored as an exponent. For example, 4 means 16-cluster units.
    /// </summary>
    public int CompressionUnit;     // lũy thừa của 2 (số cluster), 0 = dữ liệu không nén
    /// <summary>
    /// A value of 0..1 is the measured overwritten fraction. A negative value means it has not been
    /// assessed.
    /// </summary>
    public double Overwritten = -1; // % cụm bị ghi đè (0..1); <0 = chưa đánh giá / không có dữ liệu
    public long NameSize;           // kích thước ghi trong FILE_NAME
    /// <summary>File đã xoá còn dấu vết kích thước / attribute list nhưng không còn run list nào.</summary>
    public bool RunsLost => Deleted && !Resident && !IsRawCarved && (Runs == null || Runs.Count == 0)
                            && (NameSize > 0 || AttrList != null || AttrListRuns != null);

    // Carving (định dạng khác): các vùng byte (offset, số byte) của file.
    public List<(long offset, long bytes)>? ByteRuns;
    /// <summary>
    /// Set when only part of the file could be recovered.
    /// </summary>
    public bool Partial;  // chỉ khôi phục được một phần file
    public string OrigFolder => RecoveryPath.Canon(FolderPath);
    /// <summary>NameSize là số byte ghi trong mục FILE_NAME. Khi không đọc được dữ liệu,
    /// hiển thị con số CÓ NHÃN "~" thay vì số 0 gây hiểu sai như file mất hoàn toàn.</summary>
    public string SizeText => RunsLost && Size <= 0 && NameSize > 0 ? "~" + PartFmt.Size(NameSize) : PartFmt.Size(Size);

    public string Tip => Name + "\nThư mục: " + FolderPath + "\nDung lượng: " + SizeText + "\nPhân loại: " + Category + "\nTrạng thái: " + Integrity;
    /// <summary>
    /// Years up to 1980, including default(DateTime), are shown as "—".
    /// </summary>
    public string DateText => ModifiedUtc.Year > 1980 ? ModifiedUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm") : "—";
    public override string ToString() => Name + " (" + PartFmt.Size(Size) + ")";
}
