using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace SysInfoWpf.Services.Partition;

/// <summary>
/// Ổ ảo VHDX thử nghiệm chỉ dùng để KIỂM CHỨNG chức năng này chạy được trên máy khác,
/// không áp trên ổ thật. Là VHDX thật (diskpart) - đọc/ghi phải chạy qua đúng
/// PowerShell nghiệp vụ giống ổ thật.
/// </summary>
public static class TestVhdService
{
    public static string FilePath => Path.Combine(AppPaths.Common, "PartitionTest", "evvovo_test.vhdx");
    public static bool Exists => File.Exists(FilePath);

    /// <summary>Chạy diskpart với script ghi ra tệp tạm.</summary>
    private static void DiskPart(string script)
    {
        // The script goes to a uniquely named temp file so parallel runs don't collide, and the
        // finally block deletes it even when diskpart fails or times out.
        var temp = Path.Combine(Path.GetTempPath(), "evvovo_dp_" + Guid.NewGuid().ToString("N") + ".txt");
        File.WriteAllText(temp, script, Encoding.Unicode);
        try
        {
            using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("diskpart.exe", "/s \"" + temp + "\"")
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true })!;
            // Both pipes are drained asynchronously before waiting. Otherwise a full output buffer
            // could block diskpart and turn into a false timeout.
            var so = p.StandardOutput.ReadToEndAsync(); var se = p.StandardError.ReadToEndAsync();
            // The whole process tree is killed on timeout, so a hung diskpart doesn't keep the
            // image locked.
            if (!p.WaitForExit(180000)) { try { p.Kill(true); } catch (Exception) { } throw new TimeoutException("diskpart VHDX không trả lời sau 180 giây."); }
            Task.WaitAll(so, se);
            if (p.ExitCode != 0) throw new InvalidOperationException("diskpart báo lỗi: " + so.Result.Trim() + " " + se.Result.Trim());
        }
        finally { try { File.Delete(temp); } catch (Exception e) { Diag.Silent("TestVhdService.Catch", e); } }
    }

    public static void Create(int sizeGb = 8)
    {
        if (Exists) throw new InvalidOperationException("Ổ ảo thử nghiệm đã có. Hãy gỡ trước khi tạo lại.");
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // maximum is in MB: the default 8 GB gives maximum=8192.
        DiskPart($"create vdisk file=\"{FilePath}\" maximum={sizeGb * 1024} type=expandable\r\nselect vdisk file=\"{FilePath}\"\r\nattach vdisk\r\n");
        // Only a 3 GB partition is made on the 8 GB default disk. The rest stays unallocated for
        // partition operations to work on.
        var (rc, _, err) = DiskPartitionManagerService.RunPs(
            $"$d = Get-DiskImage -ImagePath {PsQuoting.Quote(FilePath)} | Get-Disk; " +
            "Initialize-Disk -Number $d.Number -PartitionStyle GPT; " +
            "New-Partition -DiskNumber $d.Number -Size 3GB -AssignDriveLetter | Format-Volume -FileSystem NTFS -NewFileSystemLabel 'EVVOVO THU' -Confirm:$false -Force | Out-Null",
            300_000);
        // The image stays on disk and attached here, so Exists is true and Create refuses again
        // until Remove runs.
        if (rc != 0) throw new InvalidOperationException("Đã tạo ổ ảo nhưng khởi tạo lỗi: " + err);
    }

    // ---------- THỬ MỨC THIẾT BỊ - TUYỆT ĐỐI KHÔNG ĐỤNG PHẦN MỀM ----------
    /// <summary>
    /// Tạo VHDX để ĐO đọc/ghi thật qua đúng PowerShell EVVOVO, nhưng KHÔNG tạo phân vùng,
    /// KHÔNG định dạng, KHÔNG gắn nhãn ổ (khác với Create gắn "EVVOVO THU").
    /// Trả về số ổ vật lý của ảnh vừa gắn.
    /// </summary>
    public static int CreateRaw(string path, int sizeMb)
    {
        DiskPart($"create vdisk file=\"{path}\" maximum={sizeMb} type=expandable\r\nselect vdisk file=\"{path}\"\r\nattach vdisk\r\n");
        // Select-Object -First 1 keeps a single disk, so the output is one "Number|BusType" line
        // such as "3|15".
        var (rc,so,err) = DiskPartitionManagerService.RunPs(
            $"$d = Get-DiskImage -ImagePath {PsQuoting.Quote(path)} | Get-Disk; $d = $d | Select-Object -First 1; Write-Output ($d.Number.ToString() + '|' + [string]$d.BusType)", 120_000);
        // Không đoán số ổ vật lý: PARSE đầu ra + XÁC MINH BusType là ổ ảo.
        if (rc != 0 || !TryParseDiskBus(so, out int disk, out string bus))
            throw new InvalidOperationException("Không gắn được VHDX: " + (err.Trim().Length > 0 ? err.Trim() : "không đọc được số ổ (\"" + so.Trim() + "\")"));
        if (!IsFileBackedVirtual(bus))
            throw new InvalidOperationException("Ổ vừa gắn KHÔNG phải ổ ảo (BusType " + bus + ") - dừng để bảo vệ ổ thật.");
        return disk;
    }

    /// <summary>
    /// An toàn trước khi GHI lên một ổ vật lý: phải ĐÚNG ổ ảo thử nghiệm của EVVOVO (đúng số
    /// ổ), không thể là ổ thật, và tệp ảnh phải nằm trong thư mục tạm của Windows.
    /// </summary>
    public static void RequireTestTarget(int expectedDisk, int actualDisk, string busType, string imagePath)
    {
        // A negative expected number also rejects the -1 that TryParseDiskBus leaves on failure.
        if (expectedDisk < 0 || actualDisk != expectedDisk)
            throw new InvalidOperationException("Ổ đích (" + actualDisk + ") không phải ổ VHDX thử nghiệm (" + expectedDisk + ") - từ chối ghi.");
        if (!IsFileBackedVirtual(busType))
            throw new InvalidOperationException("Ổ " + actualDisk + " không phải ổ ảo (BusType " + busType + ") - từ chối ghi.");
        string tmp = Path.GetFullPath(Path.GetTempPath()), img = Path.GetFullPath(imagePath ?? "");
        // The path must both sit under the temp folder and end in .vhdx. A .vhdx stored anywhere
        // else is refused.
        if (!img.StartsWith(tmp, StringComparison.OrdinalIgnoreCase) || !img.EndsWith(".vhdx", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Tệp ảnh " + img + " không phải VHDX thử nghiệm trong thư mục tạm - từ chối ghi.");
    }

    public static bool IsFileBackedVirtual(string bus)
    {
        var b = (bus ?? "").Trim();
        // Accepts "15" or the name with case and spaces ignored, so "File Backed Virtual" also
        // matches.
        return b == "15" || string.Equals(b.Replace(" ", ""), "FileBackedVirtual", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Output "DiskNumber|BusType" (dòng không rỗng cuối cùng), tách theo '|' ĐẦU TIÊN ("0|15", không có '|' thì tách theo khoảng trắng đầu).</summary>
    public static bool TryParseDiskBus(string output, out int disk, out string bus)
    {
        disk = -1; bus = "";
        // Only the last non-empty line counts, so warnings printed earlier are ignored: "WARNING
        // x\n3|15" gives disk 3, bus "15".
        var raw = (output ?? "").Replace("\r", "").Split('\n').Select(x => x.Trim()).LastOrDefault(x => x.Length > 0) ?? "";
        int sep = raw.IndexOf('|');
        // Falls back to the first space, e.g. "3 FileBackedVirtual".
        if (sep < 0) sep = raw.IndexOf(' ');
        // A separator at index 0 means an empty disk number, so it is rejected like a missing one.
        if (sep <= 0) return false;
        // TryParse may already have stored a negative value, so disk is reset to the -1 failure
        // value.
        if (!int.TryParse(raw.Substring(0, sep).Trim(), out disk) || disk < 0) { disk = -1; return false; }
        bus = raw.Substring(sep + 1).Trim();
        // An empty bus returns false but leaves disk set to the parsed number.
        return bus.Length > 0;
    }

    /// <summary>Xác minh ổ ảo VẪN đúng tệp đã tạo (số ổ + đường dẫn ảnh) trước khi gắn/gỡ bỏ.</summary>
    public static bool IsThisVhd(int disk, string path)
    {
        var (rc, so, _) = DiskPartitionManagerService.RunPs(
            $"$d = Get-DiskImage -ImagePath {PsQuoting.Quote(path)} | Get-Disk; $d = $d | Select-Object -First 1; Write-Output ($d.Number.ToString() + '|' + [string]$d.BusType)", 60_000);
        if (rc != 0 || !TryParseDiskBus(so, out int num, out string bus)) return false;
        // Turns the guard's refusal into false. Callers get a yes/no instead of an exception.
        try { RequireTestTarget(disk, num, bus, path); return true; } catch (InvalidOperationException) { return false; }
    }

    /// <summary>Tách ổ ảo thử nghiệm rồi xoá tệp ảnh.</summary>
    public static void Detach(string path) => DetachImage(path);

    /// <summary>
    /// Script PowerShell tách một VHDX an toàn: bỏ gán ký tự ổ của TẤT CẢ phân vùng trên đĩa của ảnh trước, rồi mới Dismount.
    /// Dismount KHÔNG dùng -Force.
    /// </summary>
    private static string DetachScript(string path)
    {
        string q = PsQuoting.Quote(path);
        // Drive letters are removed first so Dismount can work without -Force. SilentlyContinue
        // lets an already-detached image go straight to Dismount.
        return "$d = Get-DiskImage -ImagePath " + q + " -ErrorAction SilentlyContinue | Get-Disk -ErrorAction SilentlyContinue; " +
               "if ($d) { Get-Partition -DiskNumber $d.Number -ErrorAction SilentlyContinue | Where-Object DriveLetter | " +
               "ForEach-Object { Remove-PartitionAccessPath -DiskNumber $d.Number -PartitionNumber $_.PartitionNumber -AccessPath ('' + $_.DriveLetter + ':\\') -ErrorAction SilentlyContinue } }; " +
               "Dismount-DiskImage -ImagePath " + q + " | Out-Null";
    }

    private static void DetachImage(string path)
    {
        // Each step's failure is only logged, so the file delete is still tried after a failed
        // dismount.
        try { DiskPartitionManagerService.RunPs(DetachScript(path), 120_000); } catch (Exception e) { Diag.Silent("TestVhdService.Catch", e); }
        try { File.Delete(path); } catch (Exception e) { Diag.Silent("TestVhdService.Catch", e); }
    }

    public static void Remove()
    {
        if (!Exists) return;
        // Unlike DetachImage, nothing is caught here, so a failed File.Delete reaches the caller.
        DiskPartitionManagerService.RunPs(DetachScript(FilePath), 120_000);
        File.Delete(FilePath);
    }

    /// <summary>Gom MỌI nhật ký liên quan thành 1 file zip trên Desktop để gửi về chẩn đoán.</summary>
    public static string ExportLogs()
    {
        var dest = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        var png = "EVVOVO_ChiaO_NhatKy_";
        // The name has one-second resolution. Create mode won't overwrite, so a second export
        // within the same second throws.
        var zipPath = Path.Combine(dest, png + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".zip");
        using (var z = System.IO.Compression.ZipFile.Open(zipPath, System.IO.Compression.ZipArchiveMode.Create))
        {
            void AddDir(string dir, string prefix, string pattern)
            {
                if (!Directory.Exists(dir)) return;
                foreach (var f in Directory.GetFiles(dir, pattern))
                {
                    // FileShare.ReadWrite lets logs that are still open for writing be copied. A
                    // file that fails is logged and skipped.
                    try { using var fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite); using var es = z.CreateEntry(prefix + Path.GetFileName(f)).Open(); fs.CopyTo(es); } catch (Exception e) { Diag.Silent("TestVhdService.Catch", e); }
                }
            }
            // Unlike AddDir, a failure on the journal or a table backup aborts the whole export.
            if (File.Exists(DiskPartitionJournal.FilePath)) System.IO.Compression.ZipFileExtensions.CreateEntryFromFile(z, DiskPartitionJournal.FilePath, "partition_operations.journal");
            if (Directory.Exists(DiskPartitionBackup.Dir))
                foreach (var f in Directory.GetFiles(DiskPartitionBackup.Dir)) System.IO.Compression.ZipFileExtensions.CreateEntryFromFile(z, f, "PartitionTables/" + Path.GetFileName(f));
            AddDir(PartitionLog.Dir, "ApplyLogs/", "*.log");
            AddDir(Path.Combine(AppPaths.Common, "PartitionMoves"), "MoveJournals/", "*");
            // Nhật ký tự kiểm tra thuật toán nằm trên Desktop.
            AddDir(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "SelfTest/", "EVVOVO_PartitionSelfTest_*.txt");
        }
        return zipPath;
    }
}
