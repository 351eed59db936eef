using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SysInfoWpf.Services.Partition;

/// <summary>
/// NtfsRawBitmap — đọc cấu trúc NTFS từ đĩa thô: $Bitmap (cluster đang dùng) và
/// bản ghi MFT của chính $MFT / $Bitmap nhằm xác nhận run list thực tế. Chỉ đọc.
///
/// Mục đích: chứng minh rằng mỗi cluster thu hồi được không bị Windows gán cho file khác.
///
/// Phạm vi hỗ trợ: $DATA của $MFT/$Bitmap nằm trọn trong bản ghi gốc (không xử lý attribute list).
/// Trường hợp khác → ném InvalidDataException kèm lý do.
/// </summary>
public static class NtfsRawBitmap
{
    // Bitmap của volume 16 TiB ≈ 512 MiB; giới hạn cao hơn → từ chối thay vì cấp phát vô hạn.
    private const long MaxBitmapBytes = 1L << 30;

    public sealed class Result
    {
        public byte[]? Bitmap;           // bit i = 1 ⇒ cluster i đang dùng
        public long Clusters;            // số cluster volume
        public int ClusterSize;
        public int BytesPerSector;
        public int RecordSize;
        public long UsedClusters;
        public long MftLcn;              // LCN bản ghi $MFT (từ boot sector)
        public long MftMirrLcn;          // LCN bản ghi $MFTMirr (từ boot sector)
        public List<(long Lcn, long Count)> MftRuns = new();    // run list thực tế của $MFT (từ record 0)
        public List<(long Lcn, long Count)> BitmapRuns = new(); // run list thực tế của $Bitmap
        /// <summary>
        /// Bit order is LSB-first inside each byte. Cluster 10 is byte 1, bit 2. Out-of-range
        /// clusters count as not used.
        /// </summary>
        public bool IsUsed(long c) => c >= 0 && c < Clusters && (Bitmap![c >> 3] & (1 << (int)(c & 7))) != 0;
    }

    /// <summary>Đọc boot sector + bản ghi $MFT và $Bitmap; kiểm fixup/chữ ký/tên bản ghi.</summary>
    public static Result Read(IBlockDevice dev)
    {
        // The sector size is not known yet, so the boot sector is read as a 512-byte aligned
        // block.
        var boot = ReadAt(dev, 0, 512, 512);
        if (Encoding.ASCII.GetString(boot, 3, 8) != "NTFS    " || boot[510] != 0x55 || boot[511] != 0xAA)
            throw new InvalidDataException("Boot sector không phải NTFS.");
        int bps = BitConverter.ToUInt16(boot, 11);
        if (bps != 512 && bps != 1024 && bps != 2048 && bps != 4096)
            throw new InvalidDataException("Cỡ sector trong boot sector không hợp lệ: " + bps);
        int spc = boot[13];
        // A byte above 128 is a negative power of two. For example, 0xF4 (244) gives 1 << 12 =
        // 4096 sectors per cluster.
        long clsLong = spc <= 128 ? spc : (1L << (256 - spc));   // sectors-per-cluster có dạng 2^n
        // Caps the cluster size at 2 MiB (2 << 20) and keeps cs inside int.
        if (clsLong <= 0 || clsLong * bps > 2 << 20) throw new InvalidDataException("Cỡ cluster không hợp lệ.");
        int cs = (int)(clsLong * bps);
        long sectors = BitConverter.ToInt64(boot, 40);
        if (sectors <= 0) throw new InvalidDataException("Tổng sector không hợp lệ.");
        long clusters = sectors / clsLong;
        long mftLcn = BitConverter.ToInt64(boot, 48);
        long mftMirrLcn = BitConverter.ToInt64(boot, 56);
        if (mftLcn <= 0 || mftLcn >= clusters || mftMirrLcn <= 0 || mftMirrLcn >= clusters)
            throw new InvalidDataException("Vị trí $MFT / $MFTMirr nằm ngoài volume.");
        sbyte cr = (sbyte)boot[64];
        // A positive value counts clusters and a negative value is a byte exponent. For example,
        // 0xF6 is -10, which gives 1 << 10 = 1024 bytes.
        int recSize = cr > 0 ? cr * cs : 1 << -cr;
        if (recSize < 256 || recSize > 65536) throw new InvalidDataException("Cỡ bản ghi MFT không hợp lệ: " + recSize);

        var r = new Result { Clusters = clusters, ClusterSize = cs, BytesPerSector = bps, RecordSize = recSize,
                             MftLcn = mftLcn, MftMirrLcn = mftMirrLcn };

        // $MFT (record 0) — run list của nó là căn cứ so với vị trí ghi trong boot sector.
        var rec0 = ReadAt(dev, mftLcn * cs, recSize, bps);
        CheckRecord(rec0, bps, 0, "$MFT");
        var data0 = FindData(rec0);
        // The first run must begin at the boot sector's $MFT LCN, or record 0 was read from the
        // wrong place.
        if (!data0.NonResident || data0.Runs.Count == 0 || data0.Runs[0].Item1 != mftLcn)
            throw new InvalidDataException("Run list $MFT không khớp vị trí trong boot sector.");
        r.MftRuns = data0.Runs;

        // $Bitmap (record 6) — lần theo chính run list của $MFT thay vì đoán vị trí.
        long vcnByte = 6L * recSize;
        // Record 6 sits at byte 6 * recSize of $MFT. With recSize 1024 and cs 4096 that is byte
        // 6144, so VCN 1 at offset 2048.
        long recOff = MapVcnByte(data0.Runs, vcnByte, cs);
        var rec6 = ReadAt(dev, recOff, recSize, bps);
        CheckRecord(rec6, bps, 6, "$Bitmap");
        var data6 = FindData(rec6);
        long bytesNeeded = (clusters + 7) / 8;
        if (bytesNeeded > MaxBitmapBytes) throw new InvalidDataException("$Bitmap quá lớn để đọc an toàn.");
        if (data6.Size < bytesNeeded)
            throw new InvalidDataException($"$Bitmap ({data6.Size} B) nhỏ hơn số cluster của volume ({bytesNeeded} B).");

        var bitmap = new byte[bytesNeeded];
        if (!data6.NonResident)
        {
            // Copying bytesNeeded bytes stays in range because Size >= bytesNeeded was checked
            // above.
            Array.Copy(data6.Resident!, bitmap, bytesNeeded);
        }
        else
        {
            r.BitmapRuns = data6.Runs;
            long filled = 0;
            foreach (var (lcn, count) in data6.Runs)
            {
                if (filled >= bytesNeeded) break;
                if (lcn < 0) throw new InvalidDataException("$Bitmap có vùng thưa - không hợp lệ.");
                if (lcn + count > clusters) throw new InvalidDataException("Run của $Bitmap nằm ngoài volume.");
                // The last run may cover more bytes than the bitmap needs, so the copy stops at
                // bytesNeeded.
                long want = Math.Min(count * cs, bytesNeeded - filled);
                long done = 0;
                while (done < want)
                {
                    // Reads are capped at 4 MiB so each buffer stays small and its size fits in an
                    // int.
                    int chunk = (int)Math.Min(4 << 20, want - done);
                    var data = ReadAt(dev, lcn * cs + done, chunk, bps);
                    Array.Copy(data, 0, bitmap, filled + done, chunk);
                    done += chunk;
                }
                filled += want;
            }
            if (filled < bytesNeeded) throw new InvalidDataException("Run list $Bitmap ngắn hơn kích thước dữ liệu.");
        }
        // bit thừa trong byte cuối (clusters không chia hết cho 8) = 0
        int tail = (int)(clusters & 7);
        // Clear the unused high bits of the last byte so PopCount never counts clusters past the
        // volume end. For example, 13 clusters gives tail 5 and mask 0x1F, which keeps bits 0 to
        // 4.
        if (tail != 0) bitmap[bytesNeeded - 1] &= (byte)((1 << tail) - 1);
        r.Bitmap = bitmap;
        long used = 0;
        foreach (byte b in bitmap) used += System.Numerics.BitOperations.PopCount(b);
        r.UsedClusters = used;
        return r;
    }

    /// <summary>
    /// Đối chiếu cluster thu hồi được với bitmap. Trả chuỗi rỗng nếu nhất quán; trả lý do nếu có
    /// cluster vẫn bị đánh dấu đang dùng hoặc số cluster dùng kém hẳn Windows báo.
    /// </summary>
    public static string? CrossCheck(Result r, long windowsUsedBytes)
    {
        // A non-null, non-empty string is a failure reason. An empty string means every check
        // passed.
        if (r == null || r.Bitmap == null) return "không có bitmap";
        if (windowsUsedBytes < 0) return "không có số dung lượng đang dùng của Windows để đối chiếu";
        // cluster 0 ($Boot) luôn đang dùng — nếu bitmap báo trống thì bitmap không đọc được đúng.
        if (!r.IsUsed(0)) return "cluster 0 ($Boot) không được đánh dấu đang dùng";
        if (!r.IsUsed(r.MftMirrLcn)) return "$MFTMirr không được đánh dấu đang dùng";
        foreach (var (lcn, count) in r.MftRuns)
            if (lcn >= 0 && !AllUsed(r, lcn, count)) return $"cluster của $MFT (LCN {lcn}) không được đánh dấu đang dùng";
        foreach (var (lcn, count) in r.BitmapRuns)
            if (lcn >= 0 && !AllUsed(r, lcn, count)) return $"cluster của $Bitmap (LCN {lcn}) không được đánh dấu đang dùng";
        // Bitmap phải ghi ít nhất thứ Windows ghi, trong một dung sai.
        long bitmapBytes = r.UsedClusters * r.ClusterSize;
        // The tolerance is the larger of 64 MiB and 1% of the Windows figure. 500 GB used allows 5
        // GB, and 2 GB used allows 64 MiB.
        long tol = Math.Max(64L << 20, windowsUsedBytes / 100);
        // Only under-reporting fails this check. A bitmap that shows more used space than Windows
        // passes.
        if (bitmapBytes + tol < windowsUsedBytes)
            return $"bitmap báo dùng {PartFmt.Size(bitmapBytes)} < Windows báo {PartFmt.Size(windowsUsedBytes)} (vượt dung sai)";
        return "";
    }

    private static bool AllUsed(Result r, long lcn, long count)
    {
        for (long c = lcn; c < lcn + count; c++) if (!r.IsUsed(c)) return false;
        return true;
    }

    private static void CheckRecord(byte[] rec, int bps, long number, string name)
    {
        // Fixups use a 512-byte stride here whatever the sector size is.
        if (!NtfsUndelete.ApplyFixups(rec, 512))
            throw new InvalidDataException($"Bản ghi MFT {number} ({name}) hỏng (chữ ký / fixup).");
        if ((BitConverter.ToUInt16(rec, 22) & 1) == 0)
            throw new InvalidDataException($"Bản ghi MFT {number} ({name}) không ở trạng thái đang dùng.");
        // When the update sequence offset is 48 or more, the header stores the record number at
        // offset 44. Headers with a smaller offset skip this check.
        if (BitConverter.ToUInt16(rec, 4) >= 48 && BitConverter.ToUInt32(rec, 44) != number)
            throw new InvalidDataException($"Bản ghi MFT tại vị trí {number} mang số {BitConverter.ToUInt32(rec, 44)}.");
        string got = FileName(rec);
        if (got != name) throw new InvalidDataException($"Bản ghi MFT {number} tên '{got}' (mong đợi {name}).");
    }

    // Tên = thuộc tính $FILE_NAME (0x30) thường trú đầu tiên.
    private static string FileName(byte[] rec)
    {
        int off = BitConverter.ToUInt16(rec, 20);
        while (off + 16 <= rec.Length)
        {
            uint t = BitConverter.ToUInt32(rec, off);
            int len = BitConverter.ToInt32(rec, off + 4);
            if (t == 0xFFFFFFFFu || len <= 0 || off + len > rec.Length) break;
            // Only a resident FILE_NAME is read. The name length is at byte 64 and the UTF-16 name
            // starts at byte 66.
            if (t == 0x30 && rec[off + 8] == 0)
            {
                int soff = off + BitConverter.ToUInt16(rec, off + 20);
                if (soff + 66 <= rec.Length)
                {
                    int nch = rec[soff + 64];
                    if (soff + 66 + nch * 2 <= rec.Length) return Encoding.Unicode.GetString(rec, soff + 66, nch * 2);
                }
            }
            off += len;
        }
        return "";
    }

    private struct DataAttr { public bool NonResident; public long Size; public byte[]? Resident; public List<(long, long)> Runs; }

    // $DATA (0x80) không đặt tên, bắt đầu ở VCN 0. Run list nằm chung một bản ghi (không xử lý ATTRIBUTE_LIST).
    private static DataAttr FindData(byte[] rec)
    {
        int off = BitConverter.ToUInt16(rec, 20);
        bool hasList = false;
        while (off + 16 <= rec.Length)
        {
            uint t = BitConverter.ToUInt32(rec, off);
            int len = BitConverter.ToInt32(rec, off + 4);
            if (t == 0xFFFFFFFFu || len <= 0 || off + len > rec.Length) break;
            // Type 0x20 is the attribute list. It is only used to give a more specific error when
            // no $DATA is found.
            if (t == 32) hasList = true;
            // A name length of 0 at byte 9 picks the unnamed stream.
            if (t == 0x80 && rec[off + 9] == 0)
            {
                if (rec[off + 8] == 0)
                {
                    int vlen = BitConverter.ToInt32(rec, off + 16);
                    int voff = off + BitConverter.ToUInt16(rec, off + 20);
                    if (vlen < 0 || voff + vlen > rec.Length) throw new InvalidDataException("Thuộc tính $DATA thường trú hỏng.");
                    var res = new byte[vlen];
                    Array.Copy(rec, voff, res, 0, vlen);
                    return new DataAttr { NonResident = false, Size = vlen, Resident = res };
                }
                // A non-resident $DATA must start at VCN 0 here. Otherwise this record holds a
                // later piece of the run list.
                if (BitConverter.ToInt64(rec, off + 16) != 0)
                    throw new InvalidDataException("$DATA bắt đầu từ VCN khác 0 (nằm rải nhiều bản ghi) - không hỗ trợ.");
                long size = BitConverter.ToInt64(rec, off + 48);
                // Run parsing is bounded by the end of the attribute, not the end of the record.
                var runs = NtfsUndelete.ParseRuns(rec, off + BitConverter.ToUInt16(rec, off + 32), off + len);
                return new DataAttr { NonResident = true, Size = size, Runs = runs };
            }
            off += len;
        }
        throw new InvalidDataException(hasList ? "$DATA nằm trong danh sách thuộc tính (attribute list) - không hỗ trợ." : "Không có thuộc tính $DATA.");
    }

    // Đổi vị trí byte trong $MFT thành byte trên đĩa theo run list; run thưa (lcn < 0) là sai với metadata.
    private static long MapVcnByte(List<(long lcn, long count)> runs, long vcnByte, int cs)
    {
        // Any leftover part of a cluster (vcnRem) is added back after the VCN is mapped to an LCN.
        long vcn = vcnByte / cs, vcnRem = vcnByte % cs;
        long acc = 0;
        foreach (var (lcn, count) in runs)
        {
            if (vcn < acc + count)
            {
                if (lcn < 0) throw new InvalidDataException("Bản ghi MFT nằm trong vùng thưa.");
                return (lcn + (vcn - acc)) * cs + vcnRem;
            }
            acc += count;
        }
        throw new InvalidDataException("Bản ghi MFT nằm ngoài run list $MFT.");
    }

    // Raw device read có thể cần bội số sector — đọc mở rộng rồi cắt.
    private static byte[] ReadAt(IBlockDevice dev, long off, int len, int align)
    {
        // Widens the read to whole aligned blocks and slices the result. For example, off 1000,
        // len 100 and align 512 gives start 512, skip 488 and span 1024.
        long start = off / align * align;
        int skip = (int)(off - start);
        int span = (skip + len + align - 1) / align * align;
        var buf = new byte[span];
        dev.Read(start, buf, span);
        if (skip == 0 && span == len) return buf;
        var outBuf = new byte[len];
        Array.Copy(buf, skip, outBuf, 0, len);
        return outBuf;
    }
}
