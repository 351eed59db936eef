/*
 * Runs an end-to-end self-test of the partitioning tools on two temporary VHDX disks in the temp
 * folder: disk A is initialized GPT at 48 GB and disk B MBR at 4 GB. Run chains named steps
 * through Step, and the first failed or cancelled step stops every later step from running. Each
 * step builds PartitionOperation lists and sends them through Exec, which stamps, validates,
 * optimizes, checks the disk numbers, executes and then reloads the layout. The step then checks
 * layout, file systems and SHA-256 hashes of the test files it wrote. Steps share the Ctx (disk
 * numbers, current layout), the hash dictionaries and the copyAt offset, so each step depends on
 * the partitions and data left by the steps before it.
 */
using Microsoft.Win32.SafeHandles;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace SysInfoWpf.Services.Partition;

/// <summary>
/// Self-test cho bộ công cụ Chia ổ, chạy trên Ổ ẢO: tự gắn 2 file VHDX tạm trong %TEMP%
/// (ổ A = GPT 48 GB, ổ B = MBR 4 GB) rồi <b>thật sự</b> thao tác — không ai nhìn thấy.
/// </summary>
public static class PartitionSuite
{
    /// <summary>
    /// Command-line switch string for this suite; nothing in this class reads it.
    /// </summary>
    public const string Arg = "--partition-suite";

    /// <summary>
    /// Outcome of one Step call: Ok is true only if the step body returned without throwing, Detail
    /// holds the exception message otherwise, and Seconds is the body's wall-clock time.
    /// </summary>
    public sealed class StepResult
    {
        public bool Ok;
        public string Name = "";
        public string Detail = "";
        public double Seconds;
    }

    /// <summary>
    /// Result of Run: the per-step list plus the full text (summary, then the timestamped log)
    /// built in the finally block.
    /// </summary>
    public sealed class Report
    {
        public List<StepResult> Steps = [];
        public string Text = "";
        /// <summary>
        /// An empty list counts as not passed, so the early non-elevated return, which adds no
        /// steps, is reported as a failure.
        /// </summary>
        public bool Passed => Steps.Count > 0 && Steps.All(s => s.Ok);
    }

    /// <summary>
    /// M is 1 MiB (1,048,576 bytes) and G is 1 GiB (1,073,741,824 bytes); every size and offset
    /// below is built from them, e.g. 9 * G / 2 is 4.5 GiB.
    /// </summary>
    private const long M = 1L << 20, G = 1L << 30;

    /// <summary>
    /// Blocks until every step has run or the chain has stopped; echo receives each log line as it
    /// is written, and ct is only checked at the start of each step, never inside one.
    /// </summary>
    public static Report Run(Action<string>? echo = null, CancellationToken ct = default)
    {
        var rep = new Report();
        var log = new StringBuilder();
        // This return comes before the try, so the finally block never runs: no disks are created,
        // rep.Steps stays empty and Text holds only the single log line.
        if (!ElevationService.IsElevated)
        {
            L("CẦN QUYỀN ADMINISTRATOR: bộ tự kiểm tra chia ổ phải tạo / gắn 2 ổ ảo VHDX. " +
              "Chuột phải EVVOVO → Run as administrator rồi chạy lại.");
            rep.Text = log.ToString();
            return rep;
        }
        // The context's logger is the local function L, so helper methods outside Run write to the
        // same log and echo.
        var c = new Ctx { L = L };
        // Six hex characters from a fresh GUID make the VHDX names unique per run, so files kept
        // from a failed earlier run don't collide with this run's files.
        var suffix = Guid.NewGuid().ToString("N")[..6];
        c.PathA = Path.Combine(Path.GetTempPath(), "evvovo_suiteA_" + suffix + ".vhdx");
        c.PathB = Path.Combine(Path.GetTempPath(), "evvovo_suiteB_" + suffix + ".vhdx");
        // Relative path to hex SHA-256 for every file written under data on SUITE1; the split,
        // extend and whole-partition recovery steps and the final check all compare against it.
        var hashes = new Dictionary<string, string>();
        var sw = Stopwatch.StartNew();
        try
        {
            // Mỗi bước nếu thất bại thì các bước sau gần như chắc chắn vô nghĩa — kết thúc sớm có chủ đích.
            var okPrep = Step("Chuẩn bị 2 ổ ảo (GPT 48 GB + MBR 4 GB)", () =>
            {
                // c.A and c.B stay -1 until these calls return disk numbers, and the finally block
                // reads them to tell whether any disk was attached. The size argument is 48 * 1024
                // = 49152 for the 48 GB disk in the step title.
                c.A = TestVhdService.CreateRaw(c.PathA, 48 * 1024);
                c.B = TestVhdService.CreateRaw(c.PathB, 4 * 1024);
                L($"   ổ ảo A = ổ {c.A} · ổ ảo B = ổ {c.B}");
                var (code, _, err) = DiskPartitionManagerService.RunPs(
                    $"Initialize-Disk -Number {c.A} -PartitionStyle GPT; Initialize-Disk -Number {c.B} -PartitionStyle MBR", 300_000);
                // A non-zero PowerShell exit code fails the preparation step, and every later step
                // is then skipped.
                if (code != 0) throw new InvalidOperationException("Khởi tạo ổ ảo lỗi: " + err);
                // Reload waits and re-reads every disk; the style check below confirms the layout
                // reader sees the new tables before any partition work starts.
                Reload(c);
                if (c.DA.Style != "GPT" || c.DB.Style != "MBR")
                    throw new InvalidOperationException($"Kiểu bảng ổ ảo không đúng ({c.DA.Style} / {c.DB.Style}).");
            });
            if (okPrep) okPrep = Step("Tạo phân vùng NTFS 8 GB (đường IOCTL + FormatEx)", () =>
            {
                // A freshly initialized disk A has one unallocated region; SUITE1 starts at its
                // offset.
                var free = c.DA.Parts.First(p => p.Kind == PartKind.Unallocated);
                Exec(c, [new PartitionOperation
                {
                    Kind = OpKind.Create, DiskNumber = c.A, CreateOffset = free.Offset, CreateSize = 8 * G,
                    NewLetter = Free(c, 0), Label = "SUITE1", FileSystem = "NTFS", Description = "Tạo SUITE1 8 GB",
                }]);
                // Suite1 looks the partition up by label in the reloaded layout, so a create that
                // lost its label fails here with First's exception.
                var p = Suite1(c);
                Require(p.Size == 8 * G, "SUITE1 sai kích thước " + PartFmt.Size(p.Size));
                Require(Fs(p.Letter) == "NTFS", "SUITE1 không phải NTFS (" + Fs(p.Letter) + ")");
            });
            if (okPrep) okPrep = Step("Ghi dữ liệu thử + đặt 1 tệp ở CUỐI ổ (buộc phải dời khi thu nhỏ)", () =>
            {
                var p = Suite1(c);
                // Seed 1 makes the 150 files (20,000 to 1,499,999 bytes each) reproducible; their
                // hashes go into the shared dictionary.
                Write(p.Letter, "data", 150, 20_000, 1_500_000, hashes, 1);
                // A 64 MiB file filled from seed 9; its hash is taken from the in-memory buffer,
                // not re-read from disk.
                var tail = new byte[64 * M];
                new Random(9).NextBytes(tail);
                File.WriteAllBytes(p.Letter + @":\data\tail.bin", tail);
                hashes[@"data\tail.bin"] = Convert.ToHexString(SHA256.HashData(tail));
                // Moving tail.bin to about 90 % of the 8 GiB volume (about 7.2 GiB) puts it beyond
                // even the first 6 GiB split point, so the shrink in the next step must relocate
                // it.
                Require(NativeDisk.PlaceFileAt(p.Letter, @"data\tail.bin", 0.90),
                    "không đặt được tệp ở cuối ổ (FSCTL_MOVE_FILE)");
                L($"   {hashes.Count} tệp, tail.bin nằm ở ~90 % dung lượng");
            });
            if (okPrep) okPrep = Step("Chia SUITE1 3 lần → tối ưu thành 1 lần thu nhỏ + 3 lần tạo (có dời dữ liệu)", () =>
            {
                var ops = new List<PartitionOperation>();
                var vols = new[] { c.DA };
                // Three distinct letters come from the same free-letter list; the layout is not
                // reloaded in between, so skip indices 0, 1 and 2 never repeat.
                var free = new[] { Free(c, 0), Free(c, 1), Free(c, 2) };
                // Each split keeps this much for SUITE1 and gives the rest to a new partition: 6,
                // then 4.5, then 3.5 GiB.
                var blocks = new long[] { 6 * G, 9 * G / 2, 7 * G / 2 };
                for (var i = 0; i < 3; i++)
                {
                    // Simulate applies the queued but unexecuted splits, so each pass sees
                    // SUITE1's projected size. Traced with SUITE1 at offset O (already aligned):
                    // pass 0 sees 8 GiB and makes N1 at O+6 GiB (2 GiB), pass 1 sees 6 GiB and
                    // makes N2 at O+4.5 GiB (1.5 GiB), pass 2 sees 4.5 GiB and makes N3 at O+3.5
                    // GiB (1 GiB). Disk order is then SUITE1, N3, N2, N1.
                    var pl = OperationPlanner.Simulate(vols, ops)[0].Parts.First(p => p.PartitionNumber == Suite1(c).PartitionNumber);
                    var offset = PartFmt.AlignUp(pl.Offset + blocks[i]);
                    ops.Add(new PartitionOperation
                    {
                        Kind = OpKind.Split, DiskNumber = c.A, PartitionNumber = pl.PartitionNumber,
                        OldSize = pl.Size, NewSize = blocks[i], OldLetter = pl.Letter,
                        CreateOffset = offset, CreateSize = PartFmt.AlignDown(pl.Offset + pl.Size - offset),
                        NewLetter = free[i], Label = "N" + (i + 1), FileSystem = "NTFS", Consolidate = true,
                        AllowDeleteShadows = false, Description = "Chia lần " + (i + 1),
                    });
                }
                var lines = new List<string>();
                // Stamping first fills disk id, source offset and old size, so OptimizeSmart here
                // sees the same inputs Exec will give it.
                Stamp(c, ops);
                var optimized = OperationPlanner.OptimizeSmart(c.Lay, ops, lines);
                L($"   tối ưu: {ops.Count} → {optimized.Count} thao tác · {string.Join(" ; ", lines)}");
                // Exactly one Resize or Split after optimization means the three shrinks were
                // merged into a single shrink followed by the creates.
                Require(optimized.Count(o => o.Kind is OpKind.Resize or OpKind.Split) == 1, "tối ưu hàng đợi không gộp được 3 lần thu nhỏ");
                // The unoptimized list is passed on purpose, because Exec runs OptimizeSmart
                // itself.
                Exec(c, ops);
                // A 1 MiB tolerance leaves room for alignment of the final 3.5 GiB size.
                Require(Math.Abs(Suite1(c).Size - 7 * G / 2) <= M, "SUITE1 sau chia = " + PartFmt.Size(Suite1(c).Size));
                for (var i = 1; i <= 3; i++)
                    Require(c.DA.Parts.Any(p => p.Label == "N" + i && Fs(p.Letter) == "NTFS"), "thiếu phân vùng N" + i);
                // Checking every hash, including tail.bin, shows that the data moved out of the
                // shrunk region arrived intact.
                Verify(Suite1(c).Letter, hashes);
            });
            if (okPrep) okPrep = Step("Tạo + định dạng FAT32 34 GB (lớn hơn giới hạn 32 GB của Windows)", () =>
            {
                // The largest gap is the space left after SUITE1's original 8 GiB, about 40 GiB on
                // the 48 GB disk.
                var gap = c.DA.Parts.Where(p => p.Kind == PartKind.Unallocated).OrderByDescending(p => p.Size).First();
                Require(gap.Size >= 34 * G, "không đủ vùng trống cho FAT32 34 GB");
                Exec(c, [new PartitionOperation
                {
                    Kind = OpKind.Create, DiskNumber = c.A, CreateOffset = gap.Offset, CreateSize = 34 * G,
                    NewLetter = Free(c, 0), Label = "Dữ liệu FAT", FileSystem = "FAT32", Description = "Tạo FAT32 34 GB",
                }]);
                // Later steps also find this partition by its exact 34 GiB size, so no other
                // partition on disk A may have that size.
                var p = c.DA.Parts.First(p => p.Size == 34 * G);
                Require(Fs(p.Letter) == "FAT32", "phân vùng 34 GB không phải FAT32 (" + Fs(p.Letter) + ")");
                var d = new Dictionary<string, string>();
                // Seed 2 files go into a local dictionary; only this step checks them.
                Write(p.Letter, "fat", 20, 10_000, 3_000_000, d, 2);
                Verify(p.Letter, d);
            });
            if (okPrep) okPrep = Step("Đặt tên + đổi ký tự ổ", () =>
            {
                // N matches both N1 and NHAN1, so the same helper keeps finding the partition
                // after the rename below.
                var n1 = N(c, 1); var to = Free(c, 0);
                // Both operations go in one Exec call; the letter change still names the old
                // letter, which the rename leaves unchanged.
                Exec(c, [
                    new PartitionOperation { Kind = OpKind.Label, DiskNumber = c.A, PartitionNumber = n1.PartitionNumber, OldLetter = n1.Letter, Label = "NHAN1", Description = "Đặt tên N1" },
                    new PartitionOperation { Kind = OpKind.ChangeLetter, DiskNumber = c.A, PartitionNumber = n1.PartitionNumber, OldLetter = n1.Letter, NewLetter = to, Description = "Đổi ký tự N1" },
                ]);
                var p = N(c, 1);
                Require(p.Letter == to && p.Label == "NHAN1", "N1 = " + p.LetterText + " " + p.Label);
            });
            if (okPrep) okPrep = Step("Ẩn rồi hiện phân vùng (GPT)", () =>
            {
                var n2 = N(c, 2);
                Exec(c, [new PartitionOperation
                {
                    Kind = OpKind.SetHidden, DiskNumber = c.A, PartitionNumber = n2.PartitionNumber,
                    OldLetter = n2.Letter, Value = "1", AuxLetter = 'G', Description = "Ẩn N2",
                }]);
                var p = c.DA.Parts.First(x => x.PartitionNumber == n2.PartitionNumber);
                // After hiding on GPT, the partition must have no drive letter (Letter 0) as well
                // as the hidden flag.
                Require(p.IsHidden && p.Letter == 0, "N2 chưa ẩn (ẩn=" + p.IsHidden + ", ký tự=" + p.LetterText + ")");
                // The letter freed by hiding may come back here, because the free list is re-read
                // from the reloaded layout.
                var free = Free(c, 0);
                Exec(c, [new PartitionOperation
                {
                    Kind = OpKind.SetHidden, DiskNumber = c.A, PartitionNumber = n2.PartitionNumber,
                    NewLetter = free, Value = "0", AuxLetter = 'G', Description = "Hiện N2",
                }]);
                var q = c.DA.Parts.First(x => x.PartitionNumber == n2.PartitionNumber);
                Require(!q.IsHidden && q.Letter != 0, "N2 chưa hiện lại");
            });
            if (okPrep) okPrep = Step("Xóa N2 rồi DỜI N1 (có dữ liệu) sang trái vào chỗ trống", () =>
            {
                var n1 = N(c, 1); var n2 = N(c, 2);
                // The split trace puts N2 at O+4.5 GiB and N1 at O+6 GiB; a left move into N2's
                // space needs that order.
                Require(n2.Offset < n1.Offset, "bố cục không như mong đợi (N2 phải nằm trước N1)");
                var gap = new Dictionary<string, string>();
                // Extra seed 3 files make sure N1 holds data while it moves; despite its name, gap
                // is a hash dictionary.
                Write(n1.Letter, "move", 60, 10_000, 1_000_000, gap, 3);
                // The offset is captured before the delete because N2 disappears from the layout
                // afterwards; N1 must end exactly here.
                var oldOffset = n2.Offset;
                Exec(c, [new PartitionOperation
                {
                    Kind = OpKind.Delete, DiskNumber = c.A, PartitionNumber = n2.PartitionNumber,
                    OldLetter = n2.Letter, Description = "Xóa N2",
                }]);
                // N1 is looked up again because Exec replaced the layout and the old PartInfo may
                // be stale.
                n1 = N(c, 1);
                // CompileResizeMove turns the move (same size, new offset) into a list of
                // operations that goes through the normal Exec path.
                Exec(c, OperationPlanner.CompileResizeMove(c.DA, n1, oldOffset, n1.Size, 0));
                n1 = N(c, 1);
                Require(n1.Offset == oldOffset, "N1 chưa dời tới " + oldOffset + " (đang ở " + n1.Offset + ")");
                Verify(n1.Letter, gap);
            });
            if (okPrep) okPrep = Step("Xóa N3 rồi MỞ RỘNG SUITE1 vào chỗ trống (IOCTL GROW + EXTEND)", () =>
            {
                var n3 = N(c, 3);
                Exec(c, [new PartitionOperation
                {
                    Kind = OpKind.Delete, DiskNumber = c.A, PartitionNumber = n3.PartitionNumber,
                    OldLetter = n3.Letter, Description = "Xóa N3",
                }]);
                var p = Suite1(c);
                // The gap must start within 1 MiB of SUITE1's end to allow for alignment; after N3
                // is deleted, its 1 GiB space directly follows SUITE1.
                var gap = c.DA.Parts.FirstOrDefault(x => x.Kind == PartKind.Unallocated && x.Offset >= p.End && x.Offset <= p.End + M);
                Require(gap != null, "không có vùng trống liền sau SUITE1");
                // The gap is aligned down before adding, so the check after the resize can demand
                // an exact size, e.g. 3.5 GiB + 1 GiB = 4.5 GiB.
                var newSize = p.Size + PartFmt.AlignDown(gap!.Size);
                Exec(c, [new PartitionOperation
                {
                    Kind = OpKind.Resize, DiskNumber = c.A, PartitionNumber = p.PartitionNumber,
                    OldSize = p.Size, NewSize = newSize, OldLetter = p.Letter,
                    Description = "Mở rộng SUITE1",
                }]);
                Require(Suite1(c).Size == newSize, "SUITE1 = " + PartFmt.Size(Suite1(c).Size) + " (mong đợi " + PartFmt.Size(newSize) + ")");
                var drive = new DriveInfo(Suite1(c).Letter + ":");
                // Partition size alone doesn't prove the file system grew; DriveInfo's total must
                // be within 64 MiB of the new partition size.
                Require(drive.TotalSize > newSize - 64 * M, "hệ thống tệp chưa lớn theo phân vùng");
                Verify(Suite1(c).Letter, hashes);
            });
            // These dictionaries and copyAt are filled by later steps and read by steps after
            // them; copyAt stays -1 until the copy step sets it.
            var hN1 = new Dictionary<string, string>();
            var hG1 = new Dictionary<string, string>();
            long copyAt = -1;
            if (okPrep) okPrep = Step("Dời PHẢI N1 1 GB (có dữ liệu)", () =>
            {
                var n1 = N(c, 1);
                // Seed 4 files in hN1 become the reference content of N1 for the copy, wipe and
                // rejection steps.
                Write(n1.Letter, "right", 50, 10_000, 1_500_000, hN1, 4);
                // After the left move, N1 (2 GiB) sits where N2 (1.5 GiB) started, leaving about
                // 1.5 GiB free behind it, which is enough for a 1 GiB right move.
                var gap = c.DA.Parts.FirstOrDefault(x => x.Kind == PartKind.Unallocated && x.Offset >= n1.End && x.Offset <= n1.End + M);
                Require(gap != null && gap.Size >= G, "không có ≥ 1 GB trống ngay sau N1");
                var target = n1.Offset + G;
                Exec(c, OperationPlanner.CompileResizeMove(c.DA, n1, target, n1.Size, 0));
                n1 = N(c, 1);
                Require(n1.Offset == target, "N1 chưa dời tới " + target + " (đang ở " + n1.Offset + ")");
                Verify(n1.Letter, hN1);
            });
            if (okPrep) okPrep = Step("Sao chép phân vùng N1 → vùng trống cuối ổ (cùng ổ)", () =>
            {
                var n1 = N(c, 1);
                // TailGap is the unallocated region with the highest offset, i.e. the free space
                // at the end of disk A.
                var gap1 = TailGap(c);
                Require(gap1.Size >= n1.Size + M, "vùng trống cuối ổ không đủ cho bản sao");
                var to = Free(c, 0);
                Exec(c, [new PartitionOperation
                {
                    // The copy goes to the aligned start of the tail gap on disk A itself; Exec
                    // only checks DestDisk against the two virtual disks when it is non-negative.
                    Kind = OpKind.CopyPartition, DiskNumber = c.A, PartitionNumber = n1.PartitionNumber,
                    OldSize = n1.Size, OldLetter = n1.Letter, CreateOffset = PartFmt.AlignUp(gap1.Offset),
                    NewLetter = to, DestDisk = -1, Label = "COPY1", Description = "Sao chép N1",
                }]);
                // The copy is found by the offset it was asked for, and copyAt remembers it so the
                // wipe step can find COPY1 again without relying on its label.
                var copy = c.DA.Parts.FirstOrDefault(x => x.Offset == PartFmt.AlignUp(gap1.Offset) && x.Kind != PartKind.Unallocated);
                Require(copy != null && copy.Letter != 0, "chưa thấy bản sao có ký tự ổ");
                copyAt = copy!.Offset;
                // Both the copy and the source must still match hN1, so the copy reproduced N1
                // without changing it.
                Verify(copy.Letter, hN1);
                Verify(N(c, 1).Letter, hN1);
            });
            if (okPrep) okPrep = Step("Gộp 2 phân vùng liền kề (dữ liệu bên phải vào thư mục, so SHA-256 cả 2 bên)", () =>
            {
                var gap1 = TailGap(c);
                // Two 1 GiB partitions plus up to 1 MiB of alignment slack on each side need at
                // least 2 GiB + 2 MiB.
                Require(gap1.Size >= 2 * G + 2 * M, "không đủ chỗ tạo 2 phân vùng để gộp");
                var off = PartFmt.AlignUp(gap1.Offset);
                Exec(c, [
                    new PartitionOperation { Kind = OpKind.Create, DiskNumber = c.A, CreateOffset = off, CreateSize = 1 * G, NewLetter = Free(c, 0), Label = "G1", FileSystem = "NTFS", Description = "Tạo G1" },
                    new PartitionOperation { Kind = OpKind.Create, DiskNumber = c.A, CreateOffset = off + G, CreateSize = 1 * G, NewLetter = Free(c, 1), Label = "G2", FileSystem = "NTFS", Description = "Tạo G2" },
                ]);
                var g1 = c.DA.Parts.First(x => x.Label == "G1");
                var g2 = c.DA.Parts.First(x => x.Label == "G2");
                var h1 = new Dictionary<string, string>();
                var h2 = new Dictionary<string, string>();
                Write(g1.Letter, "g1", 30, 5_000, 800_000, h1, 5);
                Write(g2.Letter, "g2", 30, 5_000, 800_000, h2, 6);
                // NewSize covers G1's start to G2's end, and Value names the folder in G1 that
                // receives G2's files, as the checks below expect.
                Exec(c, [new PartitionOperation
                {
                    Kind = OpKind.Merge, DiskNumber = c.A, PartitionNumber = g1.PartitionNumber,
                    OldSize = g1.Size, OldLetter = g1.Letter, NewSize = PartFmt.AlignDown(g2.End - g1.Offset),
                    AuxPartition = g2.PartitionNumber, AuxOffset = g2.Offset, AuxSize = g2.Size, AuxLetter = g2.Letter,
                    Value = "GOP", Description = "Gộp G2 vào G1",
                }]);
                // G1 is re-found by its original offset in the reloaded layout, since the merged
                // partition keeps G1's start.
                g1 = c.DA.Parts.First(x => x.Offset == g1.Offset && x.Kind != PartKind.Unallocated);
                Require(!c.DA.Parts.Any(x => x.Label == "G2"), "G2 vẫn còn sau khi gộp");
                // At least 2 GiB minus 1 MiB shows G1 absorbed G2's space, with alignment slack.
                Require(g1.Size >= 2 * G - M, "G1 chưa lớn ra sau khi gộp (" + PartFmt.Size(g1.Size) + ")");
                Verify(g1.Letter, h1);
                // G2's files must appear under the merge folder with their original relative
                // paths.
                Verify(g1.Letter, h2.ToDictionary(k => @"GOP\" + k.Key, k => k.Value));
                // hG1 combines both halves in their post-merge paths; the cluster-size and
                // file-system conversion steps check G1 against it.
                foreach (var (k, v) in h2) hG1[@"GOP\" + k] = v;
                foreach (var (k, v) in h1) hG1[k] = v;
            });
            if (okPrep) okPrep = Step("Đổi cỡ cluster GIỮ dữ liệu (G1 → 16 KB, chép tạm sang SUITE1)", () =>
            {
                var g = G1(c);
                // SUITE1's letter is passed as the auxiliary volume that holds G1's data while G1
                // is reformatted, per the step title.
                Exec(c, [new PartitionOperation
                {
                    Kind = OpKind.ChangeClusterKeep, DiskNumber = c.A, PartitionNumber = g.PartitionNumber,
                    OldLetter = g.Letter, AuxLetter = Suite1(c).Letter, Label = "G1", ClusterSize = 16 * 1024,
                    Description = "Đổi cluster G1 → 16 KB",
                }]);
                // ClusterBytes reads the cluster size back from the volume rather than trusting
                // the operation.
                Require(ClusterBytes(G1(c).Letter) == 16 * 1024, "cluster G1 = " + ClusterBytes(G1(c).Letter) + " byte (mong đợi 16384)");
                Verify(G1(c).Letter, hG1);
                // Any folder on SUITE1 still matching the temporary-folder pattern means the
                // holding copy was not removed.
                Require(!Directory.EnumerateDirectories(Suite1(c).Letter + @":\", "EVVOVO_TamGiu_*").Any(), "còn thư mục tạm trên SUITE1");
            });
            if (okPrep) okPrep = Step("NTFS → FAT32 GIỮ dữ liệu (G1), rồi FAT32 → NTFS (convert)", () =>
            {
                var g = G1(c);
                Exec(c, [new PartitionOperation
                {
                    // SUITE1 again serves as the auxiliary volume for the data-preserving NTFS to
                    // FAT32 conversion.
                    Kind = OpKind.NtfsToFat32, DiskNumber = c.A, PartitionNumber = g.PartitionNumber,
                    OldLetter = g.Letter, AuxLetter = Suite1(c).Letter, Label = "G1", Description = "G1 NTFS → FAT32",
                }]);
                Require(Fs(G1(c).Letter) == "FAT32", "G1 chưa là FAT32 (" + Fs(G1(c).Letter) + ")");
                Verify(G1(c).Letter, hG1);
                // G1 is looked up again because the conversion reloaded the layout.
                g = G1(c);
                Exec(c, [new PartitionOperation
                {
                    Kind = OpKind.ConvertToNtfs, DiskNumber = c.A, PartitionNumber = g.PartitionNumber,
                    OldLetter = g.Letter, Label = "G1", Description = "G1 FAT32 → NTFS",
                }]);
                Require(Fs(G1(c).Letter) == "NTFS", "G1 chưa về NTFS (" + Fs(G1(c).Letter) + ")");
                Verify(G1(c).Letter, hG1);
            });
            if (okPrep) okPrep = Step("Khôi phục theo ĐƯỜNG DẪN (NTFS): xóa hẳn + qua Thùng rác đã dọn + tệp NÉN", () =>
            {
                var src = Suite1(c).Letter;
                var dst = N(c, 1).Letter;
                var keep = new Dictionary<string, string>();
                var other = new Dictionary<string, string>();
                var bin = new Dictionary<string, string>();
                // The kept files sit in two levels below KeToan (seeds 7 and 8), so recovery must
                // rebuild a nested folder tree.
                Write(src, @"KeToan\2026\Q3", 25, 3_000, 900_000, keep, 7);
                Write(src, @"KeToan\2026", 5, 3_000, 200_000, keep, 8);
                // Khac is a sibling outside KeToan; its files are never deleted and exist only so
                // the path filter can be shown to exclude that folder.
                Write(src, "Khac", 10, 3_000, 200_000, other, 9);
                Write(src, @"KeToan\Rac", 6, 3_000, 300_000, bin, 10);
                var text = new StringBuilder();
                // 40,000 short repeating lines make a highly compressible file for the
                // NTFS-compressed recovery case.
                for (var i = 0; i < 40_000; i++)
                    text.Append("Doanh thu thang ").Append(i % 12 + 1).Append(" - EVVOVO\n");
                var packed = Encoding.UTF8.GetBytes(text.ToString());
                File.WriteAllBytes(src + @":\KeToan\2026\nen.txt", packed);
                // The hash comes from the bytes before compression; a correct recovery must return
                // this uncompressed content.
                keep[@"KeToan\2026\nen.txt"] = Convert.ToHexString(SHA256.HashData(packed));
                // Compression counts as done only if compact.exe exits with 0 and the file really
                // has the Compressed attribute.
                var compressed = DiskPartitionManagerService.Run("compact.exe", "/c /q \"" + src + @":\KeToan\2026\nen.txt""", out _) == 0
                    && (File.GetAttributes(src + @":\KeToan\2026\nen.txt") & FileAttributes.Compressed) != 0;
                Require(compressed, "không nén được tệp thử (compact /c)");
                // Flushing before the deletes pushes the written and compressed data to disk, so
                // the file records the scanner later reads are on the volume.
                FlushVolume(src);
                // The Rac files go through the recycle bin, which is then emptied for this drive
                // only; KeToan\2026 is deleted outright. This covers both deletion routes in the
                // title.
                foreach (var rel in bin.Keys) Recycle(src + @":\" + rel);
                Require(!File.Exists(src + @":\" + bin.Keys.First()), "chưa đưa được tệp vào Thùng rác");
                SHEmptyRecycleBin(0, src + @":\", 7);
                Directory.Delete(src + @":\KeToan\2026", true);
                // A second flush plus pause lets the deletions reach the volume before the raw
                // scan reads it.
                FlushVolume(src);
                using (var dev = new PhysicalDiskDevice(@"\\.\" + src + ":", 512, false))
                using (var vol = NtfsUndelete.Open(dev))
                {
                    // This scan passes false as the last argument, while the whole-partition step
                    // passes true and expects live files too.
                    var found = NtfsUndelete.Scan(vol, null, CancellationToken.None, 25_000, false);
                    // Only entries whose original location lies under KeToan on the source volume
                    // are kept.
                    var under = found.Where(f => RecoveryPath.Under(f, src + @":\KeToan")).ToList();
                    L("   tìm thấy " + found.Count + @" tệp đã xóa · trong \KeToan: " + under.Count +
                      " (nén: " + under.Count(f => f.Compressed) + ", từ Thùng rác: " + under.Count(f => f.Note.Length > 0) + ")");
                    // An entry from Khac here would mean the path filter let in a folder outside
                    // the requested one.
                    Require(!under.Any(f => f.OrigFolder.StartsWith(@"\Khac", StringComparison.OrdinalIgnoreCase)), "lọc đường dẫn lẫn tệp ngoài thư mục");
                    var outDir = dst + @":\cuu_duongdan";
                    var failed = 0;
                    foreach (var file in under)
                    {
                        // Relative keeps the KeToan folder itself in the path, so files land under
                        // cuu_duongdan\KeToan\... as the expected keys below require.
                        var rel = RecoveryPath.Relative(file, src + @":\KeToan");
                        Directory.CreateDirectory(Path.Combine(outDir, rel));
                        // Each file has its own try, so one failed recovery is counted and logged
                        // while the rest continue; any failure fails the step afterwards.
                        try { NtfsUndelete.Recover(vol, file, Path.Combine(outDir, rel, file.Name)); }
                        catch (Exception ex) { failed++; L("     ✖ " + file.Name + ": " + ex.Message); }
                    }
                    Require(failed == 0, failed + " tệp cứu lỗi");
                }
                // Expected content is the kept files plus the emptied recycle-bin files, prefixed
                // with the output folder; Khac files are not expected.
                Verify(dst, keep.Concat(bin).ToDictionary(k => @"cuu_duongdan\" + k.Key, k => k.Value));
                Require(Directory.Exists(dst + @":\cuu_duongdan\KeToan\2026\Q3"), "cây thư mục gốc chưa được dựng lại");
            });
            if (okPrep) okPrep = Step("Cứu TOÀN BỘ phân vùng (cả tệp chưa xóa): NTFS SUITE1 + FAT32 34 GB", () =>
            {
                var dst = N(c, 1).Letter;
                var src = Suite1(c).Letter;
                FlushVolume(src);
                using (var dev = new PhysicalDiskDevice(@"\\.\" + src + ":", 512, false))
                using (var vol = NtfsUndelete.Open(dev))
                {
                    // This scan includes files that were never deleted (last argument true) and
                    // keeps those under data.
                    var all = NtfsUndelete.Scan(vol, null, CancellationToken.None, 3_000_000, true)
                        .Where(f => RecoveryPath.Under(f, @"\data")).ToList();
                    // hashes holds the 150 data files plus tail.bin (151), and the scan must find
                    // exactly that many under data.
                    Require(all.Count == hashes.Count, "cứu cả phân vùng: thấy " + all.Count + "/" + hashes.Count + @" tệp \data");
                    foreach (var file in all)
                    {
                        // Relative with an empty root keeps the full original path, so files land
                        // under cuu_ntfs\data\..., matching the expected keys.
                        var dir = Path.Combine(dst + @":\cuu_ntfs", RecoveryPath.Relative(file, ""));
                        Directory.CreateDirectory(dir);
                        NtfsUndelete.Recover(vol, file, Path.Combine(dir, file.Name));
                    }
                }
                Verify(dst, hashes.ToDictionary(k => @"cuu_ntfs\" + k.Key, k => k.Value));
                var fat = c.DA.Parts.First(p => p.Size == 34 * G).Letter;
                var live = new Dictionary<string, string>();
                var gone = new Dictionary<string, string>();
                // Seed 11 files under song stay on the FAT32 volume; the seed 12 files below are
                // deleted with their folder.
                Write(fat, "song", 15, 5_000, 2_000_000, live, 11);
                var r = new Random(12);
                Directory.CreateDirectory(fat + @":\Tai lieu da xoa");
                // Same pattern as Write, but with spaces in the names, so the FAT scanner has to
                // reassemble long names.
                for (var i = 0; i < 15; i++)
                {
                    var bytes = new byte[r.Next(5_000, 2_000_000)];
                    r.NextBytes(bytes);
                    var rel = @"Tai lieu da xoa\Bao cao thang " + i + ".bin";
                    File.WriteAllBytes(fat + @":\" + rel, bytes);
                    gone[rel] = Convert.ToHexString(SHA256.HashData(bytes));
                }
                // Flush, delete the folder, flush again: the FAT scan reads the raw device, so
                // both the data and the deletion must be on disk.
                FlushVolume(fat);
                Directory.Delete(fat + @":\Tai lieu da xoa", true);
                FlushVolume(fat);
                using (var dev = new PhysicalDiskDevice(@"\\.\" + fat + ":", 512, false))
                {
                    var items = FatUndelete.Scan(dev, null, CancellationToken.None, 3_000_000, true);
                    // The earlier fat folder is also on this volume, so only song and the deleted
                    // folder are counted.
                    var mine = items.Where(f => RecoveryPath.Under(f, @"\song") || RecoveryPath.Under(f, @"\Tai lieu da xoa")).ToList();
                    L("   FAT32: " + items.Count + " mục · " + string.Join(", ",
                        items.GroupBy(f => f.OrigFolder + (f.Deleted ? " (xóa)" : "")).Select(g => g.Key + "=" + g.Count())));
                    // With 15 live and 15 deleted files, exactly 30 entries must be found, 15 of
                    // them not deleted.
                    Require(mine.Count == live.Count + gone.Count, "FAT32: thấy " + mine.Count + "/" + (live.Count + gone.Count) + " tệp");
                    Require(mine.Count(f => !f.Deleted) == live.Count, "FAT32: số tệp chưa xóa sai");
                    // f0.bin must keep its lowercase name; the expected keys below use lowercase
                    // paths, so an uppercased name would fail verification.
                    Require(mine.Any(f => f.OrigFolder == @"\song" && f.Name == "f0.bin"), "FAT32: tên 8.3 chữ thường bị đổi thành chữ HOA");
                    foreach (var file in mine)
                    {
                        var dir = Path.Combine(dst + @":\cuu_fat", RecoveryPath.Relative(file, ""));
                        Directory.CreateDirectory(dir);
                        // FAT entries are recovered with RecoverRaw from the raw device; no NTFS
                        // volume object exists for this partition.
                        NtfsUndelete.RecoverRaw(dev, file, Path.Combine(dir, file.Name));
                    }
                }
                Verify(dst, live.Concat(gone).ToDictionary(k => @"cuu_fat\" + k.Key, k => k.Value));
            });
            if (okPrep) okPrep = Step("Xóa sạch phân vùng (ghi 0) - bản sao COPY1", () =>
            {
                // copyAt, set by the copy step, is the only link back to COPY1.
                var cp = c.DA.Parts.First(x => x.Offset == copyAt && x.Kind != PartKind.Unallocated);
                Exec(c, [new PartitionOperation
                {
                    Kind = OpKind.WipePartition, DiskNumber = c.A, PartitionNumber = cp.PartitionNumber,
                    OldLetter = cp.Letter, Label = "COPY1", FileSystem = "NTFS", Value = WipeMethod.Zero.ToString(),
                    Description = "Xóa sạch COPY1",
                }]);
                var p = c.DA.Parts.First(x => x.Offset == cp.Offset);
                // The whole physical drive is opened, so the probe offsets are absolute disk
                // offsets.
                using (var dev = new PhysicalDiskDevice(@"\\.\PhysicalDrive" + c.A, 512, false))
                {
                    var buf = new byte[1 * M];
                    // Three 1 MiB probes: 64 MiB into the partition, its middle, and 2 MiB before
                    // its end. Each must read back as all zero bytes.
                    foreach (var probe in new[] { cp.Offset + 64 * M, cp.Offset + cp.Size / 2, cp.End - 2 * M })
                    {
                        dev.Read(probe, buf, buf.Length);
                        Require(buf.All(b => b == 0), "còn dữ liệu cũ tại byte " + probe + " sau khi xóa sạch");
                    }
                }
                // The wipe must erase data only; the partition entry itself must remain allocated.
                Require(p.Kind != PartKind.Unallocated, "phân vùng bị mất sau khi xóa sạch (chỉ được xóa dữ liệu)");
                // N1, the copy's source, must be untouched by the wipe.
                Verify(N(c, 1).Letter, hN1);
            });
            if (okPrep) okPrep = Step("TỪ CHỐI khi phân vùng / ký tự ổ đã khác lúc xếp hàng (không ghi gì)", () =>
            {
                var n1 = N(c, 1);
                var g1 = G1(c);
                var lines = new List<string>();
                var bad = new List<PartitionOperation>
                {
                    new PartitionOperation { Kind = OpKind.Label, DiskNumber = c.A, PartitionNumber = n1.PartitionNumber, OldLetter = g1.Letter, Label = "SAI", Description = "Đặt tên sai ổ" },
                };
                Stamp(c, bad);
                // The executor is called directly, skipping Exec's validation and optimization, so
                // the refusal must come from the executor's own checks.
                var ok = DiskPartitionExecutor.Run(bad, s => lines.Add(s), CancellationToken.None);
                Require(!ok, "bộ thực thi KHÔNG từ chối ký tự ổ sai phân vùng");
                bad = [
                    new PartitionOperation { Kind = OpKind.Label, DiskNumber = c.A, PartitionNumber = n1.PartitionNumber, OldLetter = n1.Letter, Label = "SAI", SourceOffset = n1.Offset + M, Description = "Vị trí sai" },
                ];
                Stamp(c, bad);
                ok = DiskPartitionExecutor.Run(bad, s => lines.Add(s), CancellationToken.None);
                Require(!ok, "bộ thực thi KHÔNG từ chối vị trí phân vùng đã đổi");
                // No Exec call ran, so the layout is reloaded here before checking that neither
                // label changed.
                Reload(c);
                Require(N(c, 1).Label == "NHAN1" && G1(c).Label == "G1", "tên ổ đã bị đổi dù thao tác bị từ chối");
                Verify(N(c, 1).Letter, hN1);
            });
            // ══ MBR 2 PHÂN VÙNG ══
            if (okPrep) okPrep = Step("Ổ MBR: tạo 2 phân vùng, Đặt Active, Ẩn / Hiện (mã loại 0x17)", () =>
            {
                var free = c.DB.Parts.First(p => p.Kind == PartKind.Unallocated);
                // MB1 and MB2 are adjacent 1 GiB partitions at the start of disk B's free space.
                Exec(c, [
                    new PartitionOperation { Kind = OpKind.Create, DiskNumber = c.B, CreateOffset = free.Offset, CreateSize = 1 * G, NewLetter = Free(c, 0), Label = "MB1", FileSystem = "NTFS", Description = "Tạo MB1" },
                    new PartitionOperation { Kind = OpKind.Create, DiskNumber = c.B, CreateOffset = free.Offset + 1 * G, CreateSize = 1 * G, NewLetter = Free(c, 1), Label = "MB2", FileSystem = "NTFS", Description = "Tạo MB2" },
                ]);
                var mb2 = c.DB.Parts.First(x => x.Label == "MB2");
                Exec(c, [new PartitionOperation { Kind = OpKind.SetActive, DiskNumber = c.B, PartitionNumber = mb2.PartitionNumber, Value = "1", Description = "Active MB2" }]);
                Require(c.DB.Parts.First(x => x.PartitionNumber == mb2.PartitionNumber).IsActive, "MB2 chưa Active");
                // An Active partition on this non-system virtual disk must still be classified as
                // a data partition.
                Require(c.DB.Parts.First(x => x.PartitionNumber == mb2.PartitionNumber).Kind == PartKind.Data, "phân vùng Active trên ổ phụ bị coi là hệ thống (lỗi v81)");
                var mb1 = c.DB.Parts.First(x => x.Label == "MB1");
                // OldValue passes the current type byte as two hex digits, and AuxLetter is given
                // as for the GPT hide.
                Exec(c, [new PartitionOperation { Kind = OpKind.SetHidden, DiskNumber = c.B, PartitionNumber = mb1.PartitionNumber, OldLetter = mb1.Letter, Value = "1", AuxLetter = 'M', OldValue = mb1.MbrType.ToString("X2"), Description = "Ẩn MB1" }]);
                var h = c.DB.Parts.First(x => x.PartitionNumber == mb1.PartitionNumber);
                // Hiding must set the 0x10 bit in the type byte, e.g. 0x07 | 0x10 = 0x17.
                Require(h.IsHidden && h.MbrType == (mb1.MbrType | 0x10), "MB1 chưa ẩn (mã loại 0x" + h.MbrType.ToString("X2") + ")");
                // Unhiding passes the hidden type byte as OldValue and a new free letter for the
                // partition.
                Exec(c, [new PartitionOperation { Kind = OpKind.SetHidden, DiskNumber = c.B, PartitionNumber = mb1.PartitionNumber, NewLetter = Free(c, 0), Value = "0", AuxLetter = 'M', OldValue = h.MbrType.ToString("X2"), Description = "Hiện MB1" }]);
                Require(!c.DB.Parts.First(x => x.PartitionNumber == mb1.PartitionNumber).IsHidden, "MB1 chưa hiện lại");
            });
            if (okPrep) okPrep = Step("Chạy SONG SONG trên 2 ổ cùng lúc", () =>
            {
                var suite = Suite1(c);
                // The largest free region on B after MB1 and MB2, capped at 1 GiB and aligned
                // down, holds the exFAT partition.
                var freeB = c.DB.Parts.Where(x => x.Kind == PartKind.Unallocated).OrderByDescending(x => x.Size).First();
                var lines = new List<string>();
                // One operation on disk A and one on disk B in the same batch; the collected
                // executor lines must report that they ran in parallel.
                Exec(c, [
                    new PartitionOperation { Kind = OpKind.Label, DiskNumber = c.A, PartitionNumber = suite.PartitionNumber, OldLetter = suite.Letter, Label = "SUITE1", Description = "Đặt tên A" },
                    new PartitionOperation { Kind = OpKind.Create, DiskNumber = c.B, CreateOffset = freeB.Offset, CreateSize = PartFmt.AlignDown(Math.Min(freeB.Size, 1 * G)), NewLetter = Free(c, 0), Label = "MB3", FileSystem = "exFAT", Description = "Tạo MB3 exFAT" },
                ], lines);
                Require(lines.Any(l => l.Contains("Chạy song song")), "không chạy song song (thiếu dòng ⇉)");
                Require(c.DB.Parts.Any(x => x.Label == "MB3"), "chưa tạo MB3 trên ổ B");
            });
            if (okPrep) okPrep = Step("Chuyển MBR → GPT GIỮ dữ liệu rồi GPT → MBR (ổ B)", () =>
            {
                // MB1 is captured before the loop; its offset, not its number or letter,
                // identifies it after each conversion.
                var mb1 = c.DB.Parts.First(x => x.Label == "MB1");
                var v = new Dictionary<string, string>();
                Require(mb1.Letter != 0, "MB1 chưa có ký tự ổ");
                // Flushing after writing seed 13 files makes sure the data is on disk before the
                // partition table is rewritten.
                Write(mb1.Letter, "conv", 20, 5_000, 500_000, v, 13);
                FlushVolume(mb1.Letter);
                foreach (var target in new[] { "GPT", "MBR" })
                {
                    // Plan builds the target layout from the current disk B, and Encode packs it
                    // into the operation's Value for the executor.
                    var lay = LayoutConvert.Plan(c.DB, target);
                    Exec(c, [new PartitionOperation
                    {
                        Kind = OpKind.ConvertKeep, DiskNumber = c.B, FileSystem = target,
                        Value = LayoutConvert.Encode(lay), Description = "Ổ B → " + target,
                    }]);
                    Require(c.DB.Style == target, "ổ B chưa là " + target + " (" + c.DB.Style + ")");
                    // The partition at MB1's old offset must survive the table conversion.
                    var p = c.DB.Parts.First(x => x.Offset == mb1.Offset && x.Kind != PartKind.Unallocated);
                    var ch = p.Letter;
                    // A conversion may leave the partition without a letter; one is assigned so
                    // its files can be read.
                    if (ch == 0)
                    {
                        ch = Free(c, 0);
                        Exec(c, [new PartitionOperation
                        {
                            Kind = OpKind.ChangeLetter, DiskNumber = c.B, PartitionNumber = p.PartitionNumber,
                            NewLetter = ch, Description = "Gán ký tự MB1",
                        }]);
                    }
                    Verify(ch, v);
                }
            });
            if (okPrep) okPrep = Step("Xóa phân vùng (kể cả phân vùng ẩn)", () =>
            {
                var last = c.DB.Parts.First(x => x.Label == "MB2");
                // MB2 is hidden first so the delete batch below also covers a hidden partition.
                Exec(c, [new PartitionOperation
                {
                    Kind = OpKind.SetHidden, DiskNumber = c.B, PartitionNumber = last.PartitionNumber,
                    OldLetter = last.Letter, Value = "1", AuxLetter = 'M', OldValue = last.MbrType.ToString("X2"),
                    Description = "Ẩn MB2",
                }]);
                // One delete per allocated partition on B, all in one Exec call; afterwards the
                // whole disk must be unallocated.
                var ops2 = c.DB.Parts.Where(p => p.Kind != PartKind.Unallocated)
                    .Select(p => new PartitionOperation
                {
                    Kind = OpKind.Delete, DiskNumber = c.B, PartitionNumber = p.PartitionNumber,
                    OldLetter = p.Letter, Description = "Xóa " + p.PartitionNumber,
                }).ToList();
                Exec(c, ops2);
                Require(c.DB.Parts.All(p => p.Kind == PartKind.Unallocated), "ổ B vẫn còn phân vùng");
            });
            // ══ EXFAT ══
            var hExA = new Dictionary<string, string>();
            if (okPrep) okPrep = Step("exFAT: tạo 2 phân vùng, ghi dữ liệu, định dạng lại 1 phân vùng (phân vùng bên cạnh nguyên vẹn)", () =>
            {
                var gap = c.DB.Parts.First(p => p.Kind == PartKind.Unallocated);
                Exec(c, [
                    new PartitionOperation { Kind = OpKind.Create, DiskNumber = c.B, CreateOffset = gap.Offset, CreateSize = 1 * G, NewLetter = Free(c, 0), Label = "EXA", FileSystem = "exFAT", Description = "Tạo EXA 1 GB exFAT" },
                    new PartitionOperation { Kind = OpKind.Create, DiskNumber = c.B, CreateOffset = gap.Offset + 1 * G, CreateSize = 1 * G, NewLetter = Free(c, 1), Label = "EXB", FileSystem = "exFAT", Description = "Tạo EXB 1 GB exFAT" },
                ]);
                var a = c.DB.Parts.First(x => x.Label == "EXA");
                var b = c.DB.Parts.First(x => x.Label == "EXB");
                Require(Fs(a.Letter) == "exFAT" && Fs(b.Letter) == "exFAT", "phân vùng mới không phải exFAT (" + Fs(a.Letter) + " / " + Fs(b.Letter) + ")");
                var hB = new Dictionary<string, string>();
                // Both volumes get the same folder name and file names from different seeds (21
                // and 22), so a mix-up shows as hash mismatches.
                Write(a.Letter, "ex", 40, 10_000, 800_000, hExA, 21);
                Write(b.Letter, "ex", 40, 10_000, 800_000, hB, 22);
                Verify(b.Letter, hB);
                var bNum = b.PartitionNumber;
                Exec(c, [new PartitionOperation
                {
                    Kind = OpKind.Format, DiskNumber = c.B, PartitionNumber = bNum, OldLetter = b.Letter,
                    Label = "EXB2", FileSystem = "exFAT", Description = "Định dạng lại EXB (exFAT)",
                }]);
                // The reformatted partition is found by number, since its label and letter may
                // have changed.
                b = c.DB.Parts.First(x => x.PartitionNumber == bNum && x.Kind != PartKind.Unallocated);
                Require(Fs(b.Letter) == "exFAT", "sau định dạng không còn exFAT (" + Fs(b.Letter) + ")");
                // The old ex folder must be gone, showing a real format rather than a relabel.
                Require(!Directory.Exists(b.Letter + @":\ex"), "định dạng lại mà dữ liệu cũ vẫn còn");
                Verify(c.DB.Parts.First(x => x.Label == "EXA").Letter, hExA);
            });
            // ══ HỦY GIỮA CHỪNG ══
            if (okPrep) okPrep = Step("HỦY giữa chừng: bấm Hủy khi bước 1/2 đang chạy → bước 1 xong trọn, bước 2 không chạy, không hỏng phân vùng", () =>
            {
                // The lowest-offset free region of at least 600 MiB holds two 256 MiB partitions
                // (512 MiB) with room for alignment.
                var gap = c.DB.Parts.Where(p => p.Kind == PartKind.Unallocated && p.Size >= 600 * M).OrderBy(p => p.Offset).First();
                var q = new List<PartitionOperation>
                {
                    new() { Kind = OpKind.Create, DiskNumber = c.B, CreateOffset = gap.Offset, CreateSize = 256 * M, NewLetter = Free(c, 0), Label = "CAN1", FileSystem = "NTFS", Description = "Tạo CAN1 256 MB" },
                    new() { Kind = OpKind.Create, DiskNumber = c.B, CreateOffset = gap.Offset + 256 * M, CreateSize = 256 * M, NewLetter = Free(c, 1), Label = "CAN2", FileSystem = "NTFS", Description = "Tạo CAN2 256 MB" },
                };
                var lines = new List<string>();
                // This helper cancels its own token as soon as the first step reports progress,
                // then returns the executor's result without throwing.
                var ok = ExecCancelDuringFirstStep(c, q, lines);
                Require(!ok, "bộ thực thi không báo dừng khi đã bấm Hủy");
                Require(lines.Any(l => l.Contains("⏹")), "không có dòng báo đã dừng trước bước sau");
                // bước 1 đang chạy lúc Hủy PHẢI xong trọn
                var can1 = c.DB.Parts.FirstOrDefault(x => x.Label == "CAN1");
                Require(can1 != null && Fs(can1.Letter) == "NTFS", "bước 1 (đang chạy lúc Hủy) phải xong trọn: CAN1 thiếu hoặc không phải NTFS");
                Require(!c.DB.Parts.Any(x => x.Label == "CAN2"), "bước 2 vẫn chạy dù đã Hủy");
                // vùng bước 2 còn trống (không tạo dở) và phân vùng cũ còn đó
                var vacant = c.DB.Parts.FirstOrDefault(x => x.Offset == gap.Offset + 256 * M);
                Require(vacant == null || vacant.Kind == PartKind.Unallocated, "vùng của bước 2 không còn trống sau khi Hủy");
                Verify(c.DB.Parts.First(x => x.Label == "EXA").Letter, hExA);
            });
            // This final check runs outside Step; if it fails, the exception reaches the catch
            // below and is recorded as a failed entry.
            if (okPrep) Verify(Suite1(c).Letter, hashes);
        }
        catch (Exception ex)
        {
            // The full exception, including its stack, goes to the log; adding a failed entry
            // keeps Passed false even if every recorded step succeeded.
            L("LỖI NGOÀI DỰ KIẾN: " + ex);
            rep.Steps.Add(new StepResult { Name = "(lỗi ngoài dự kiến)", Ok = false, Detail = ex.Message });
        }
        finally
        {
            // Khi ĐẠT, phần còn lại là gỡ + xoá 2 ổ ảo. Khi KHÔNG ĐẠT (hoặc lỗi ngoài dự
            // kiến trước lúc gắn vào), GIỮ NGUYÊN 2 ô ảo để chẩn đoán, thay vì Detach+Delete.
            if (rep.Passed)
            {
                // Detach runs only when every recorded step passed; in every other case both VHDX
                // files stay attached for inspection.
                TestVhdService.Detach(c.PathA);
                TestVhdService.Detach(c.PathB);
                L("Đã gỡ + xóa 2 ổ ảo.");
            }
            else if (c.A >= 0 || c.B >= 0)
            {
                // Reached when the run failed after at least one disk was created; with both
                // numbers still -1, nothing exists to keep or detach.
                L("GIỮ NGUYÊN 2 ổ ảo để chẩn đoán: " + c.PathA + " · " + c.PathB);
                L(@"Gỡ tay: PowerShell (Admin) → Dismount-DiskImage -ImagePath '<đường dẫn>' rồi " +
                                              "xóa tệp (hoặc chạy lại Tự kiểm tra - ổ ảo cũ không ảnh hưởng).");
            }
            var sb = new StringBuilder();
            // Header line: local time, OS version and total run seconds.
            sb.AppendLine("EVVOVO - TỰ KIỂM TRA CHIA Ổ TRÊN Ổ ẢO · " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " · " + Environment.OSVersion + " · tổng " + sw.Elapsed.TotalSeconds.ToString("0") + " s");
            sb.AppendLine("KẾT QUẢ: " + (rep.Passed ? "ĐẠT " : "KHÔNG ĐẠT ") + rep.Steps.Count(s => s.Ok) + "/" + rep.Steps.Count + " bước");
            foreach (var s in rep.Steps) sb.AppendLine((s.Ok ? "  ✔ " : "  ✖ ") + s.Name + " (" + s.Seconds.ToString("0.0") + " s)" + (s.Detail.Length > 0 ? " - " + s.Detail : ""));
            sb.AppendLine();
            sb.AppendLine("NHẬT KÝ CHI TIẾT");
            // The log is locked because L appends under the same lock from whatever thread the
            // executor reports on.
            lock (log) sb.Append(log);
            rep.Text = sb.ToString();
        }
        return rep;

        // Each line gets an HH:mm:ss prefix; the echo callback runs outside the lock, and anything
        // it throws is caught so a bad caller cannot fail a step.
        void L(string s)
        {
            var line = DateTime.Now.ToString("HH:mm:ss") + "  " + s;
            lock (log) log.AppendLine(line);
            try { echo?.Invoke(line); } catch (Exception _x) { Diag.Silent("PartitionSuite.Catch", _x); }
        }

        // A requested cancellation is recorded as a failed step that never ran, and the false
        // return stops the chain. Any exception from the body, including Require's, becomes a
        // failed step with its message in Detail.
        bool Step(string name, Action body)
        {
            if (ct.IsCancellationRequested) { rep.Steps.Add(new StepResult { Name = name, Ok = false, Detail = "đã dừng" }); return false; }
            L("━━ " + name);
            var s2 = Stopwatch.StartNew();
            var st = new StepResult { Name = name };
            try { body(); st.Ok = true; L("   ✔ ĐẠT (" + s2.Elapsed.TotalSeconds.ToString("0.0") + " s)"); }
            catch (Exception ex) { st.Ok = false; st.Detail = ex.Message; L("   ✖ KHÔNG ĐẠT: " + ex.Message); }
            st.Seconds = s2.Elapsed.TotalSeconds;
            rep.Steps.Add(st);
            return st.Ok;
        }
    }

    // ─────────────────────────────────────────────── P/Invoke

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShFileOp
    {
        public nint hwnd;
        public uint wFunc;
        public string pFrom;
        public string? pTo;
        public ushort fFlags;
        public int fAnyOperationsAborted;
        public nint hNameMappings;
        public string? lpszProgressTitle;
    }
    /// <summary>
    /// Empties the recycle bin for a single drive root; the suite uses it only on SUITE1.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBin(nint hwnd, string? root, uint flags);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperationW(ref ShFileOp op);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, nint sa, uint disp, uint flags, nint tmpl);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool FlushFileBuffers(SafeFileHandle h);
    /// <summary>
    /// Returns sectors per cluster and bytes per sector, from which ClusterBytes computes the
    /// cluster size.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetDiskFreeSpaceW(string root, out uint spc, out uint bps, out uint free, out uint total);

    // ─────────────────────────────────────────────── helpers

    private sealed class Ctx
    {
        /// <summary>
        /// Shared state for one run: the logger, the two disk numbers (-1 until created), the VHDX
        /// paths and the last layout read.
        /// </summary>
        public Action<string> L = _ => { };
        public int A = -1, B = -1;
        public string PathA = "", PathB = "";
        public List<DiskLayout> Lay = [];
        /// <summary>
        /// DA and DB search the current layout on every access; First throws if the disk is
        /// missing, which fails the current step.
        /// </summary>
        public DiskLayout DA => Lay.First(x => x.Number == A);
        public DiskLayout DB => Lay.First(x => x.Number == B);
    }

    /// <summary>
    /// Every check in the suite fails by throwing InvalidOperationException with the reason, which
    /// Step turns into the step's Detail.
    /// </summary>
    private static void Require(bool cond, string why) { if (!cond) throw new InvalidOperationException(why); }

    private static PartInfo Suite1(Ctx c) => c.DA.Parts.First(p => p.Label == "SUITE1");
    /// <summary>
    /// Matches both the split label and the renamed label, e.g. N(c, 1) finds N1 before the rename
    /// step and NHAN1 after it.
    /// </summary>
    private static PartInfo N(Ctx c, int i) => c.DA.Parts.First(x => x.Label == "N" + i || x.Label == "NHAN" + i);
    private static PartInfo G1(Ctx c) => c.DA.Parts.First(x => x.Label == "G1");
    /// <summary>
    /// The unallocated region with the highest offset; First throws if disk A has no free space at
    /// all.
    /// </summary>
    private static PartInfo TailGap(Ctx c) =>
        c.DA.Parts.Where(x => x.Kind == PartKind.Unallocated).OrderByDescending(x => x.Offset).First();

    private static void Recycle(string path)
    {
        // The source list must end with two null characters, hence the extra terminator appended
        // to the single path.
        var op = new ShFileOp { wFunc = 3 /*FO_DELETE*/, pFrom = path + "\0\0", fFlags = 0x0004 | 0x0010 | 0x0040 | 0x0400 };
        var rc = SHFileOperationW(ref op);
        // Any non-zero return from the shell call fails the step, naming the path and the code.
        if (rc != 0) throw new InvalidOperationException("Không đưa được " + path + " vào Thùng rác (mã " + rc + ")");
    }

    private static void FlushVolume(char letter)
    {
        // If the volume can't be opened, the flush is skipped without an error and only the pause
        // happens.
        using (var h = CreateFileW(@"\\.\" + letter + ":", 0xC0000000, 3, 0, 3, 0, 0))
            if (!h.IsInvalid) FlushFileBuffers(h);
        // The half-second pause gives the system time to settle after the flush before the next
        // raw read or delete.
        Thread.Sleep(500);
    }
    private static long ClusterBytes(char letter)
    {
        // Cluster size is sectors per cluster times bytes per sector, e.g. 32 × 512 = 16384; -1 if
        // the call fails.
        return GetDiskFreeSpaceW(letter + @":\", out var spc, out var bps, out _, out _)
            ? (long)spc * bps : -1;
    }
    private static string Fs(char letter)
    {
        // A zero letter or any DriveInfo failure (no such drive, not ready) returns an empty
        // string, so comparisons with a file-system name simply fail.
        try { return letter == '\0' ? "" : new DriveInfo(letter + ":").DriveFormat; } catch (Exception) { return ""; }
    }
    private static void Reload(Ctx c)
    {
        // The 1.5 s wait comes before the read so the layout reflects the changes just made.
        Thread.Sleep(1500);
        c.Lay = DiskPartitionManagerService.ReadLayout();
        // Both virtual disks must still be present; losing either one fails the step instead of
        // letting later lookups run on a partial layout.
        if (!c.Lay.Any(x => x.Number == c.A) || !c.Lay.Any(x => x.Number == c.B))
            throw new InvalidOperationException("Không thấy ổ ảo sau khi đọc lại.");
    }
    private static char Free(Ctx c, int skip)
    {
        // The free-letter list comes from the cached layout, so consecutive calls without a reload
        // return the same list.
        var free = DiskPartitionManagerService.FreeLetters(c.Lay);
        // With skip = 1, at least two free letters are needed; fewer throws.
        if (free.Count <= skip) throw new InvalidOperationException("Hết ký tự ổ trống.");
        return free[skip];
    }
    private static void Stamp(Ctx c, List<PartitionOperation> ops)
    {
        // Adds the disk's unique id to every operation whose disk is in the layout, and the source
        // offset and old size of an existing partition. Positive values already set are left
        // alone, so stamping twice is harmless and deliberately wrong offsets survive.
        foreach (var o in ops)
        {
            var d = c.Lay.FirstOrDefault(x => x.Number == o.DiskNumber);
            if (d == null) continue;
            o.DiskUniqueId = d.UniqueId ?? "";
            var p = d.Parts.FirstOrDefault(x => x.PartitionNumber == o.PartitionNumber && x.Kind != PartKind.Unallocated);
            // Create operations have no partition number and get only the disk id.
            if (p != null && o.PartitionNumber > 0)
            {
                if (o.SourceOffset <= 0) o.SourceOffset = p.Offset;
                if (o.OldSize <= 0) o.OldSize = p.Size;
            }
        }
    }
    /// <summary>
    /// Order: stamp, validate, optimize, check that every optimized operation targets only the two
    /// virtual disks, confirm the disk numbers still belong to the VHDX files, log the plan,
    /// execute, reload. Any check failure throws before anything is executed.
    /// </summary>
    private static void Exec(Ctx c, List<PartitionOperation> ops, List<string>? lines = null)
    {
        // Tem dấu trước khi kiểm tra hợp lệ.
        Stamp(c, ops);
        var err = OperationPlanner.Validate(c.Lay, ops);
        if (err.Count > 0) throw new InvalidOperationException("Thao tác không hợp lệ: " + string.Join("; ", err));
        var opt = OperationPlanner.OptimizeSmart(c.Lay, ops, []);
        foreach (var o in opt)
        {
            if (o.DiskNumber != c.A && o.DiskNumber != c.B)
                throw new InvalidOperationException("Thao tác ngoài ổ ảo (ổ " + o.DiskNumber + ") - DỪNG để bảo vệ ổ thật.");
            if (o.DestDisk >= 0 && o.DestDisk != c.A && o.DestDisk != c.B)
                throw new InvalidOperationException("Ổ đích ngoài ổ ảo - DỪNG.");
        }
        // Disk numbers can change while disks are attached or removed; IsThisVhd ties each number
        // back to its file before any write.
        Require(TestVhdService.IsThisVhd(c.A, c.PathA) && TestVhdService.IsThisVhd(c.B, c.PathB),
            "Số ổ không còn khớp tệp ổ ảo - DỪNG, không ghi gì.");
        c.L("   ▸ " + string.Join(" ; ", opt.Select(o => $"[Ổ {o.DiskNumber}] {o.Description}")));
        var ok = DiskPartitionExecutor.Run(opt, l =>
        {
            c.L("     " + l);
            lines?.Add(l);
        }, CancellationToken.None);
        // The reload comes before the failure check, so after a failed run the context still holds
        // the actual post-failure layout.
        Reload(c);
        if (!ok) throw new InvalidOperationException("Bộ thực thi báo lỗi (xem nhật ký).");
    }

    /// <summary>
    /// Same preparation as Exec, minus the destination-disk check. It cancels its own token the
    /// first time a progress line contains the step 1 marker, so cancellation lands while the first
    /// operation is running. It returns the executor's result instead of throwing.
    /// </summary>
    private static bool ExecCancelDuringFirstStep(Ctx c, List<PartitionOperation> ops, List<string> lines)
    {
        Stamp(c, ops);
        var err = OperationPlanner.Validate(c.Lay, ops);
        if (err.Count > 0) throw new InvalidOperationException("Thao tác không hợp lệ: " + string.Join("; ", err));
        var opt = OperationPlanner.OptimizeSmart(c.Lay, ops, []);
        // If the optimizer merged the queue into one operation, there would be no second step to
        // skip, so the test would prove nothing.
        Require(opt.Count >= 2, "cần ≥ 2 bước để thử Hủy giữa chừng (bộ tối ưu gộp còn " + opt.Count + ")");
        foreach (var o in opt)
            if (o.DiskNumber != c.A && o.DiskNumber != c.B)
                throw new InvalidOperationException("Thao tác ngoài ổ ảo (ổ " + o.DiskNumber + ") - DỪNG để bảo vệ ổ thật.");
        Require(TestVhdService.IsThisVhd(c.A, c.PathA) && TestVhdService.IsThisVhd(c.B, c.PathB),
            "Số ổ không còn khớp tệp ổ ảo - DỪNG, không ghi gì.");
        using var cts = new CancellationTokenSource();
        var ok = DiskPartitionExecutor.Run(opt, l =>
        {
            c.L("     " + l);
            lines.Add(l);
            // The IsCancellationRequested test makes the cancel and its log line happen only once,
            // however many step 1 lines follow.
            if (!cts.IsCancellationRequested && l.Contains("Bước 1/"))
            { cts.Cancel(); c.L("     (tự kiểm tra: đã bấm Hủy lúc bước 1 đang chạy)"); }
        }, cts.Token);
        Reload(c);
        return ok;
    }

    /// <summary>
    /// Writes count files named f0.bin through f{count-1}.bin into dir with sizes from min up to
    /// max - 1 bytes from Random(seed). The same seed always produces the same files. Keys are
    /// relative paths such as data\f0.bin, and an existing key is overwritten.
    /// </summary>
    private static void Write(char letter, string dir, int count, int min, int max, Dictionary<string, string> hashes, int seed)
    {
        var r = new Random(seed);
        Directory.CreateDirectory(letter + @":\" + dir);
        for (var i = 0; i < count; i++)
        {
            var bytes = new byte[r.Next(min, max)];
            r.NextBytes(bytes);
            var rel = dir + @"\f" + i + ".bin";
            File.WriteAllBytes(letter + @":\" + rel, bytes);
            hashes[rel] = Convert.ToHexString(SHA256.HashData(bytes));
        }
    }
    /// <summary>
    /// Checks every entry before throwing: a missing file or a hash mismatch counts as bad, and the
    /// message gives the bad count, the total and the first bad key. An empty dictionary always
    /// passes.
    /// </summary>
    private static void Verify(char letter, Dictionary<string, string> hashes)
    {
        var bad = 0;
        string? firstBad = null;
        foreach (var kv in hashes)
        {
            var path = letter + @":\" + kv.Key;
            if (!File.Exists(path) || Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))) != kv.Value)
            { bad++; firstBad ??= kv.Key; }
        }
        if (bad > 0) throw new InvalidOperationException(bad + "/" + hashes.Count + " tệp KHÔNG khớp SHA-256 (VD " + firstBad + ")");
    }
}
