/*
 * Runs an end-to-end partition-resize test against a freshly created 4 GB VHDX. A PowerShell
 * script builds a GPT disk with three NTFS partitions, and 300 random files are written to P2 with
 * their SHA-256 hashes kept in memory. Stage one extends P1 by 512 MB through OperationPlanner and
 * DiskPartitionExecutor; stage two trims 256 MB off P2's left edge and gives it to P1. After each
 * stage the layout is re-read, sizes and offsets are checked and every file is rehashed. Each log
 * line is timestamped, echoed, collected and written to a report on the Desktop.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace SysInfoWpf.Services.Partition;

/// <summary>
/// Kiểm thử tích hợp an toàn — hiệu lực HIỆN TRƯỜNG: tạo MỘT ổ VHDX (File Backed Virtual,
/// không phải Detachable) trong %TEMP%, gắn (attach), khởi tạo, chia 3 phân vùng thật, ghi
/// 300 tệp có biết kích thước + băm SHA-256, rồi phóng to P1 thông qua planner và executor
/// thật (dời P2 thật). Sau đó kiểm tra bằng CHÍNH phần mềm: số phân vùng, kích
/// thước, dữ liệu còn nguyên (SHA-256). Cuối cùng gỡ VHDX (Dismount-DiskImage). KHÔNG chạm
/// đĩa nào khác. Chạy: EVVOVO.exe --partition-selftest (bắt buộc quyền Administrator).
/// Ghi nhật ký ra Desktop để kiểm chứng độc lập.
/// </summary>
public static class PartitionSelfTest
{
    public const string Arg = "--partition-selftest";
    /// <summary>
    /// Runs the blocking test on a thread-pool thread so a UI caller can await it; the task result
    /// is Run's exit code.
    /// </summary>
    public static Task<int> RunAsync(Action<string> echo) => Task.Run(() => Run(echo));

    /// <summary>
    /// Returns 0 when both stages pass, 2 when the process is not elevated, and 1 for any exception
    /// thrown inside the try block.
    /// </summary>
    public static int Run(Action<string>? echo = null)
    {
        var log = new StringBuilder();
        void Log(string s)
        {
            var line = DateTime.Now.ToString("HH:mm:ss") + "  " + s;
            log.AppendLine(line);
            // The line is already in the log buffer, so a failing echo sink is swallowed rather
            // than allowed to abort the test.
            try { echo?.Invoke(line); } catch (Exception ex) { Diag.Silent("PartitionSelfTest.Catch", ex); }
        }

        // This return happens before the try/finally, so no VHDX is created and no Desktop report
        // is written in the non-elevated case.
        if (!ElevationService.IsElevated)
        {
            Log("CẦN QUYỀN ADMINISTRATOR: kiểm thử chia ổ phải tạo / gắn ổ ảo VHDX. " +
                "Chuột phải EVVOVO → Run as administrator rồi chạy lại.");
            return 2;
        }

        // Six hex characters of a fresh GUID give each run its own image file name in the temp
        // folder.
        var vhd = Path.Combine(Path.GetTempPath(),
            "evvovo_selftest_" + Guid.NewGuid().ToString("N")[..6] + ".vhdx");
        // rc becomes 0 only after the last check passes; the finally block uses it to decide
        // whether to detach or leave the image attached.
        int rc = 1;
        try
        {
            Log("Tạo ổ ảo " + vhd);
            var disk = TestVhdService.CreateRaw(vhd, 4096); // 4 GB
            Log("VHDX gắn thành ổ " + disk + " (đã kiểm: ổ ảo File Backed Virtual)");

            // The script creates partitions of 1 GB, 2048 MB and the remainder, and prints the
            // disk number last; the timeout is 600000 ms, ten minutes.
            var (rcPs, psOut, psErr) = DiskPartitionManagerService.RunPs(
                $"$d = Get-Disk -Number {disk}; " +
                "Initialize-Disk -Number $d.Number -PartitionStyle GPT; " +
                "$a = New-Partition -DiskNumber $d.Number -Size 1GB -AssignDriveLetter; " +
                "Format-Volume -Partition $a -FileSystem NTFS -NewFileSystemLabel P1 -Confirm:$false | Out-Null; " +
                "$b = New-Partition -DiskNumber $d.Number -Size 2048MB -AssignDriveLetter; " +
                "Format-Volume -Partition $b -FileSystem NTFS -NewFileSystemLabel P2 -Confirm:$false | Out-Null; " +
                "$c = New-Partition -DiskNumber $d.Number -UseMaximumSize -AssignDriveLetter; " +
                "Format-Volume -Partition $c -FileSystem NTFS -NewFileSystemLabel P3 -Confirm:$false | Out-Null; " +
                "Write-Output $d.Number", timeoutMs: 600000);
            if (rcPs != 0) throw new InvalidOperationException("Không tạo được ổ ảo: " + psErr);
            // Only the last output line is parsed; a non-numeric value makes int.Parse throw,
            // which ends in the catch as a failure.
            var newDisk = int.Parse(psOut.Trim().Split('\n').Last().Trim());
            // The disk number and image path are checked again before any data is written, so a
            // mismatch stops the run with nothing written.
            if (newDisk != disk || !TestVhdService.IsThisVhd(newDisk, vhd))
                throw new InvalidOperationException("Số ổ không khớp VHDX - DỪNG, không ghi gì.");
            Thread.Sleep(3000);

            // First throws if the disk or a labelled partition is not found, which also lands in
            // the catch.
            var lay = DiskPartitionManagerService.ReadLayout().First(x => x.Number == disk);
            var p1 = lay.Parts.First(p => p.Label == "P1");
            var p2 = lay.Parts.First(p => p.Label == "P2");
            Log($"Ổ ảo = ổ {disk}; P1 {PartFmt.Size(p1.Size)} @{p1.Offset}, P2 {p2.LetterText} {PartFmt.Size(p2.Size)} @{p2.Offset}");

            // Ghi dữ liệu giả + băm
            var fileHashes = new Dictionary<string, string>();
            {
                // The fixed seed 42 reproduces the same file sizes and contents on every run.
                // Sizes range from 1000 to 999,999 bytes, so at most about 300 MB land on the 2 GB
                // P2.
                var rnd = new Random(42);
                var dir = $@"{p2.Letter}:\data";
                Directory.CreateDirectory(dir);
                for (int i = 0; i < 300; i++)
                {
                    var buf = new byte[rnd.Next(1000, 1000000)];
                    rnd.NextBytes(buf);
                    File.WriteAllBytes(Path.Combine(dir, $"f{i}.bin"), buf);
                    // The hash comes from the in-memory buffer, not from a re-read, so later
                    // checks compare against exactly what was meant to be written.
                    fileHashes[$"f{i}.bin"] = Convert.ToHexString(SHA256.HashData(buf));
                }
                Log("Đã ghi 300 tệp thử lên " + p2.LetterText);
            }
            // The layout is read again after writing, so p2 carries the current used-bytes figure
            // shown in the benchmark line.
            lay = DiskPartitionManagerService.ReadLayout().First(x => x.Number == disk);
            p1 = lay.Parts.First(p => p.Label == "P1");
            p2 = lay.Parts.First(p => p.Label == "P2");

            // Lập kế hoạch + thực thi phóng to P1
            var plan = OperationPlanner.PlanExtend(lay, p1, 512L << 20); // +512 MB
            Log("Kế hoạch: " + plan.Summary + " | " + string.Join(" ; ", plan.Ops.Select(o => o.Description)));
            if (!plan.Feasible) throw new InvalidOperationException("Planner không lập được kế hoạch: " + plan.Reason);
            foreach (var op in plan.Ops)
            {
                // Each operation is stamped with the disk's unique id. An operation whose
                // partition number is 0 or matches no partition keeps its existing source offset.
                op.DiskUniqueId = lay.UniqueId;
                var src = lay.Parts.FirstOrDefault(x => x.PartitionNumber == op.PartitionNumber);
                if (src != null && op.PartitionNumber > 0) op.SourceOffset = src.Offset;
            }
            // Chặn an toàn trước khi chạy: kế hoạch hợp lệ + mọi thao tác CHỈ nhắm VHDX vừa gắn + số ổ khớp
            var val = OperationPlanner.Validate(new[] { lay }, plan.Ops);
            if (val.Count > 0) throw new InvalidOperationException("Kế hoạch không hợp lệ: " + string.Join("; ", val));
            // This is a second guard after Validate: any operation aimed at another disk number,
            // or a disk no longer matching the image, stops the run before execution.
            if (plan.Ops.Any(o => o.DiskNumber != disk) || !TestVhdService.IsThisVhd(disk, vhd))
                throw new InvalidOperationException("Kế hoạch có thao tác ngoài VHDX - DỪNG.");
            var swBench = System.Diagnostics.Stopwatch.StartNew();
            // The executor's result is tested only after the benchmark line, so the elapsed time
            // is logged even when execution fails.
            bool exec1 = DiskPartitionExecutor.Run(plan.Ops, Log);
            // Benchmark giai đoạn 1
            Log($"⏱ BENCHMARK GĐ1 (thu nhỏ P2 → dời P2 → mở rộng P1): {swBench.Elapsed.TotalSeconds:0.0} s · " +
                $"dữ liệu P2 đã dùng {PartFmt.Size(Math.Max(0, p2.UsedBytes))} · " +
                "xem các dòng ⏱ ở trên cho từng giai đoạn");
            if (!exec1) throw new InvalidOperationException("Thực thi kế hoạch báo lỗi (xem nhật ký trên).");

            // Kiểm tra bằng phần mềm
            Thread.Sleep(3000);
            var lay2 = DiskPartitionManagerService.ReadLayout().First(x => x.Number == disk);
            // Partitions are looked up by number rather than label for the post-execution checks.
            var ap1 = lay2.Parts.First(p => p.PartitionNumber == p1.PartitionNumber);
            var bp2 = lay2.Parts.First(p => p.PartitionNumber == p2.PartitionNumber);
            Log($"Sau: P1 {PartFmt.Size(ap1.Size)}, P2 @{bp2.Offset} ({PartFmt.Size(bp2.Size)})");
            // This allows 12 MB of slack on the planned 512 MB. For example, a 1024 MB P1 must now
            // be at least 1524 MB.
            if (ap1.Size < p1.Size + (500L << 20)) throw new InvalidOperationException("P1 không lớn thêm như kế hoạch.");
            // Growing P1 in place requires P2 to have moved right, so an unchanged or lower offset
            // counts as failure.
            if (bp2.Offset <= p2.Offset) throw new InvalidOperationException("P2 chưa được dời.");
            // Kiểm tra toàn vẹn qua chữ cái ổ hiện tại của P2
            string newBase = $@"{bp2.Letter}:\data";
            // A file that is missing or has a different hash each add one to bad; the path uses
            // P2's current letter.
            int bad = 0;
            foreach (var kv in fileHashes)
            {
                var path = Path.Combine(newBase, kv.Key);
                if (!File.Exists(path) || Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))) != kv.Value) bad++;
            }
            Log("So SHA-256: " + (fileHashes.Count - bad) + "/" + fileHashes.Count + " tệp khớp");
            if (bad > 0) throw new InvalidOperationException(bad + " tệp KHÔNG khớp sau khi dời.");

            // ==========================================================
            // GIAI ĐOẠN 2: thu nhỏ P2 từ bên TRÁI rồi mở rộng P1 (ổ liền:
            // freespace KHÔNG nằm sau P2 → phải dời P2 lên trước).
            // ==========================================================
            var lay3 = DiskPartitionManagerService.ReadLayout().First(x => x.Number == disk);
            var cur1 = lay3.Parts.First(p => p.PartitionNumber == p1.PartitionNumber);
            var cur2 = lay3.Parts.First(p => p.PartitionNumber == p2.PartitionNumber);
            // 256 MiB, removed from P2's left edge in stage two.
            long cutFrom2 = 256L << 20;
            // P2's new start moves right by cutFrom2 and its size shrinks by the same amount, so
            // its end stays put. For example, offset 1536 MB and size 2048 MB become 1792 MB and
            // 1792 MB, both ending at 3584 MB.
            var ops2 = OperationPlanner.CompileResizeMove(lay3, cur2, cur2.Offset + cutFrom2,
                                                          cur2.Size - cutFrom2, 0);
            // This is appended after the move so P1 grows into the gap the move leaves. Its source
            // offset is set explicitly because the loop below stamps only DiskUniqueId.
            ops2.Add(new PartitionOperation
            {
                Kind = OpKind.Resize, DiskNumber = disk, PartitionNumber = cur1.PartitionNumber,
                OldSize = cur1.Size, NewSize = cur1.Size + cutFrom2,
                SourceOffset = cur1.Offset, OldLetter = cur1.Letter, Description = "Mở rộng P1 thêm 256 MB"
            });
            foreach (var o in ops2) o.DiskUniqueId = lay3.UniqueId;
            Log("Giai đoạn 2: " + string.Join(" ; ", ops2.Select(o => o.Description)));
            var val2 = OperationPlanner.Validate(new[] { lay3 }, ops2);
            if (val2.Count > 0) throw new InvalidOperationException("Kế hoạch giai đoạn 2 không hợp lệ: " + string.Join("; ", val2));
            if (ops2.Any(o => o.DiskNumber != disk) || !TestVhdService.IsThisVhd(disk, vhd))
                throw new InvalidOperationException("Thao tác ngoài VHDX - DỪNG.");
            var swB2 = System.Diagnostics.Stopwatch.StartNew();
            if (!DiskPartitionExecutor.Run(ops2, Log)) throw new InvalidOperationException("Giai đoạn 2 báo lỗi.");
            Log($"⏱ BENCHMARK GĐ2 (thu nhỏ P2 từ trái 256 MB → mở rộng P1): {swB2.Elapsed.TotalSeconds:0.0} s");
            Thread.Sleep(3000);
            var lay4 = DiskPartitionManagerService.ReadLayout().First(x => x.Number == disk);
            var fin1 = lay4.Parts.First(p => p.PartitionNumber == p1.PartitionNumber);
            var fin2 = lay4.Parts.First(p => p.PartitionNumber == p2.PartitionNumber);
            Log($"Sau GĐ2: P1 {PartFmt.Size(fin1.Size)}, P2 @{fin2.Offset} ({PartFmt.Size(fin2.Size)})");
            // P2's offset must match exactly, while P1 may fall up to 1 MiB short. For example, a
            // 1536 MB P1 must reach at least 1791 MB.
            if (fin2.Offset != cur2.Offset + cutFrom2 || fin1.Size < cur1.Size + cutFrom2 - (1 << 20))
                throw new InvalidOperationException("Giai đoạn 2 không ra bố cục mong đợi.");
            int bad2 = 0;
            foreach (var kv in fileHashes)
            {
                // P2's letter is read again after stage two because it is taken from the newest
                // layout.
                var path = Path.Combine(@$"{fin2.Letter}:\data", kv.Key);
                if (!File.Exists(path) || Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))) != kv.Value) bad2++;
            }
            Log("So SHA-256 sau GĐ2: " + (fileHashes.Count - bad2) + "/" + fileHashes.Count + " tệp khớp");
            if (bad2 > 0) throw new InvalidOperationException(bad2 + " tệp KHÔNG khớp sau khi thu nhỏ từ trái.");
            Log("KẾT QUẢ: ĐẠT");
            rc = 0;
        }
        catch (Exception ex)
        {
            Log("KẾT QUẢ: KHÔNG ĐẠT - " + ex.Message);
        }
        finally
        {
            // The image is detached only on a pass; on failure it stays attached with its file in
            // place for inspection.
            if (rc == 0) TestVhdService.Detach(vhd);
            else
            {
                Log("GIỮ NGUYÊN hiện trường để chẩn đoán: VHDX = " + vhd + " (vẫn đang gắn); nhật ký dời = " + PartitionMover.Dir);
                Log("Gỡ tay khi xong: PowerShell (Admin) -> Dismount-DiskImage -ImagePath '" + vhd + "'  rồi xóa tệp.");
            }
            try
            {
                // A timestamped file name keeps earlier reports from being overwritten; the report
                // is written for both pass and failure, and any write error is swallowed.
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    "EVVOVO_PartitionSelfTest_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");
                File.WriteAllText(path, log.ToString());
                echo?.Invoke("Báo cáo: " + path);
            }
            catch (Exception ex) { Diag.Silent("PartitionSelfTest.Catch", ex); }
        }
        return rc;
    }
}
