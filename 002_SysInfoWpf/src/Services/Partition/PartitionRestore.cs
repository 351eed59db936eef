using System.Text;

namespace SysInfoWpf.Services.Partition;

/// <summary>
/// KHÔI PHỤC NGUYÊN PHÂN VÙNG: vùng dữ liệu vẫn còn NGUYÊN VẸN nhưng mất mục trong bảng phân vùng → tạo lại
/// mục phân vùng ĐÚNG VỊ TRÍ CŨ để phân vùng hiện ra với dữ liệu cũ. Ổ chưa khởi tạo → tạo GPT TRỐNG bằng IOCTL
/// trước (KHÔNG tạo phân vùng MSR). Đầu/cuối vùng được chụp lại trước và kiểm tra sau khi tạo mục.
/// </summary>
public static class PartitionRestore
{
    /// <summary>Tạo lại một mục phân vùng khớp {off,size,fs}. "" = thành công; log tường thuật từng bước.</summary>
    public static string RestoreEntry(int disk, string style, long diskSize, int sector, long off, long size,
        string fs, Action<string> log)
    {
        log ??= _ => { };
        sector = Math.Max(512, sector);
        // size is truncated to whole sectors. off must already be sector-aligned and positive.
        size = (size / sector) * sector;
        if (off <= 0 || off % sector != 0 || size <= 0) return "Vị trí / kích thước phân vùng không hợp lệ.";
        // 1) ổ trống mới (chưa bảng phân vùng) → tạo GPT TRỐNG trong ioctl trước (KHÔNG tạo MSR).
        if (style == "RAW")
        {
            using (var raw = new PhysicalDiskDevice(disk, diskSize, sector)) raw.CreateDisk("GPT");
            log("✓ Ổ chưa khởi tạo: đã tạo bảng GPT trống (IOCTL, không tạo MSR, không ghi vào vùng dữ liệu)");
        }
        // 2) chụp đầu/cuối phân vùng TRƯỚC KHI tạo mục (phòng Windows ghi đè đầu/cuối phân vùng).
        int hl = (int)Math.Min(65536, size), tl = (int)Math.Min(65536, size);
        var head = new byte[hl]; var tail = new byte[tl];
        using (var rd = new PhysicalDiskDevice("\\\\.\\PhysicalDrive" + disk, sector, false))
        { rd.Read(off, head, hl); rd.Read(off + size - tl, tail, tl); }
        string backup = "";
        try
        {
            System.IO.Directory.CreateDirectory(DiskPartitionBackup.Dir);
            backup = System.IO.Path.Combine(DiskPartitionBackup.Dir, "Restore_Disk" + disk + "_" + off + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".bin");
            using var bf = System.IO.File.Create(backup);
            bf.Write(head, 0, hl); bf.Write(tail, 0, tl);
        }
        catch (Exception ex) { Diag.Silent("PartitionRecovery.Snap", ex); }
        // 3) boot sector NTFS đầu vùng hỏng mà còn BẢN SAO (sector cuối vùng hoặc ngay sau vùng)
        //    → dựng lại boot sector đầu phân vùng NGAY TRÊN Ổ từ bản sao.
        if (fs == "NTFS" && !(head.Length >= 512 && head[510] == 0x55 && head[511] == 0xAA
            && Encoding.ASCII.GetString(head, 3, 8) == "NTFS    "))
        {
            var sec = new byte[sector];
            using var ph = new PhysicalDiskDevice("\\\\.\\PhysicalDrive" + disk, sector, false);
            // Candidates are the partition's last sector and the sector right after it.
            foreach (long cand in new[] { off + size - sector, off + size })
            {
                if (cand + sector > diskSize) continue;
                ph.Read(cand, sec, sector);
                if (!(sec[510] == 0x55 && sec[511] == 0xAA && Encoding.ASCII.GetString(sec, 3, 8) == "NTFS    ")) continue;
                long bsr = BitConverter.ToInt64(sec, 40); int bps = BitConverter.ToUInt16(sec, 11);
                // The copy is used only if its bytes-per-sector equals sector and its sector count
                // matches size to within 1 MiB.
                if (bps != sector || bsr <= 0 || (bsr + 1) * bps < size - (1L << 20) || bsr * bps > size) continue;
                using (var bk = new PhysicalDiskDevice(disk, diskSize, sector)) { bk.Write(off, sec, sector); bk.Flush(); }
                // head is updated so the check in step 5 compares against the rebuilt sector, not
                // the damaged one.
                Array.Copy(sec, 0, head, 0, sector);
                log("✓ Boot sector đầu đã hỏng → dựng lại từ bản sao (byte " + cand + ")");
                break;
            }
        }
        // 4) tạo mục phân vùng: IOCTL trước; không được (hoặc ghi trực tiếp bị tắt) → New-Partition của Windows.
        int pn = 0; string werr = "";
        // The IOCTL path is tried only when native writes are enabled and the OS is Windows.
        // Otherwise pn stays 0.
        if (DiskPartitionManagerService.NativeWrites && OperatingSystem.IsWindows())
        {
            try { pn = NativeDisk.CreatePartition(disk, off, size, fs, out werr, true, 0); }
            catch (Exception e) { werr = e.Message; }
        }
        if (pn > 0) log("✓ Đã tạo lại mục phân vùng bằng IOCTL (đúng vị trí cũ, không ghi vào vùng dữ liệu)");
        else
        {
            log("ⓘ Tạo mục bằng IOCTL không được (" + werr + ") → dùng New-Partition của Windows");
            var r = DiskPartitionManagerService.RunPs("New-Partition -DiskNumber " + disk + " -Offset " + off + " -Size " + size + " -ErrorAction Stop | Out-Null", -1);
            if (r.Code != 0) return "Không tạo được mục phân vùng: " + r.Error;
            // PartitionAt may return 0, and then no drive letter is assigned.
            pn = DiskPartitionManagerService.PartitionAt(disk, off);
        }
        // 5) so sánh đầu & cuối phân vùng với bản chụp: Windows đã GHI ĐÈ → KHÔNG định dạng, KHÔNG ghi thêm,
        //    báo lỗi kèm đường dẫn bản chụp để cứu tệp từ vùng này.
        var head2 = new byte[hl]; var tail2 = new byte[tl];
        using (var ph = new PhysicalDiskDevice("\\\\.\\PhysicalDrive" + disk, sector, false))
        { ph.Read(off, head2, hl); ph.Read(off + size - tl, tail2, tl); }
        // Any byte difference stops the restore here, before a drive letter is assigned.
        if (!head.AsSpan().SequenceEqual(head2) || !tail.AsSpan().SequenceEqual(tail2))
            return "Windows đã ghi đè đầu / cuối phân vùng khi tạo mục - KHÔNG định dạng, KHÔNG ghi gì thêm vào ổ; dùng [Cứu tệp từ vùng này]. Bản chụp dữ liệu gốc: " + backup;
        if (pn > 0)
        {
            // A result of '\0' means no free letter.
            char L = DiskPartitionManagerService.FreeLetters(Array.Empty<DiskLayout>()).FirstOrDefault();
            if (L != 0) { try { DiskPartitionManagerService.AssignLetter(disk, pn, L, log); } catch (Exception ex) { Diag.Silent("PartitionRecovery.Letter", ex); } }
        }
        return "";
    }
}
