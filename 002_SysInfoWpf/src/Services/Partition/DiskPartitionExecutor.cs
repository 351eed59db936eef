using System.IO;
using System.Text.Json;

namespace SysInfoWpf.Services.Partition;

/// <summary>
/// Runs the queued partition operations in order, in Windows: table and volume edits through the
/// Storage cmdlets, moves through PartitionMover, wipes through WipeEngine, keep-data MBR↔GPT
/// conversion through LayoutConvert with a journal (a queue over several disks runs one sequence
/// per disk at once, after a "⇉ Chạy song song …" line). It stops at the first failure. Each
/// operation i of n logs "▶ Bước i/n: …" when it starts, "✔ Bước i/n: …" when done and
/// "✖ Lỗi Bước i/n: …" when it fails (ApplyProgress and the partition suite follow these). <see cref="Status"/> is read by the progress
/// dialog while it runs.
/// </summary>
public static class DiskPartitionExecutor
{
    /// <summary>Append the timing of the pre-apply checks to the apply log.</summary>
    public static bool PerfLog = true;

    /// <summary>What the run is doing now (copied out under a lock).</summary>
    public sealed class Snapshot
    {
        public int Op, OpCount, OpsDone;
        public string OpTitle = "", Phase = "";
        public DateTime OpStart = DateTime.Now, PhaseStart = DateTime.Now;
        public bool Determinate;
        public double Fraction;
        public long Read, Written, Verified, Total, Chunks, ChunkTotal;
        /// <summary>Whole run, 0..1: finished operations plus the fraction of the current one.</summary>
        public double Overall => OpCount <= 0 ? 0 : Math.Clamp((OpsDone + (Determinate ? Fraction : 0)) / OpCount, 0, 1);
        public Snapshot Copy() => (Snapshot)MemberwiseClone();
    }

    private static readonly object _gate = new();
    private static Snapshot _s = new();

    public static Snapshot Status { get { lock (_gate) return _s.Copy(); } }

    /// <summary>Starts a new phase of the current operation (no percentage until ReportMove).</summary>
    public static void Phase(string text)
    {
        lock (_gate) { _s.Phase = text; _s.PhaseStart = DateTime.Now; _s.Determinate = false; _s.Fraction = 0; }
    }

    /// <summary>Byte counters of a running block move.</summary>
    public static void ReportMove(MoveJournal j)
    {
        lock (_gate)
        {
            _s.Determinate = j.Length > 0;
            _s.Read = j.BytesRead; _s.Written = j.BytesWritten; _s.Verified = j.BytesVerified;
            _s.Total = j.Length; _s.Chunks = j.ChunksDone;
            _s.ChunkTotal = j.ChunkSize > 0 ? (j.Length + j.ChunkSize - 1) / j.ChunkSize : 0;
            _s.Fraction = j.Length > 0 ? Math.Clamp((double)j.BytesWritten / j.Length, 0, 1) : 0;
        }
    }

    private static void Progress(double f)
    {
        lock (_gate) { _s.Determinate = true; _s.Fraction = Math.Clamp(f, 0, 1); }
    }

    /// <summary>Runs the queue; true when every operation succeeded. A cancel stops before the
    /// next operation (the running one finishes) and logs "⏹ …". On a stop, the steps not done
    /// are renumbered to stand as a queue of their own (<see cref="Settle"/>). A queue over two
    /// or more disks, none reaching across disks, runs one sequence per disk at the same time
    /// (<see cref="RunParallel"/>). <paramref name="created"/> takes the partitions the run
    /// created: CreatedNumber(i) → the number Windows gave them.</summary>
    public static bool Run(IList<PartitionOperation> ops, Action<string> log, CancellationToken ct = default, Dictionary<int, int>? created = null)
    {
        lock (_gate) _s = new Snapshot { OpCount = ops.Count };
        created ??= new Dictionary<int, int>();
        // Partitions an earlier step moved: not re-checked against their queued offset, which may
        // predate the move (the offset itself stays: a later move reads its source from it).
        var moved = new HashSet<(int, int)>();
        List<DiskLayout>? lay = null;
        int DiskOf(char letter)
        {
            try { lay ??= DiskPartitionManagerService.ReadLayout(); }
            catch (Exception ex) { Diag.Silent("DiskPartitionExecutor.Catch", ex); return -1; }
            return lay.FirstOrDefault(d => d.Parts.Any(p => p.Letter != 0 && char.ToUpperInvariant(p.Letter) == char.ToUpperInvariant(letter)))?.Number ?? -1;
        }
        var disks = ParallelDisks(ops, DiskOf);
        if (disks.Count > 1)
            return RunParallel(ops, disks, log, ct, created, moved);
        for (int i = 0; i < ops.Count; i++)
        {
            if (ct.IsCancellationRequested) { log($"⏹ Đã dừng trước Bước {i + 1}/{ops.Count} (đã bấm Hủy) - các bước sau không chạy"); Settle(ops, k => k < i, created); return false; }
            if (!Step(ops, i, log, ct, created, moved)) { Settle(ops, k => k < i, created); return false; }
        }
        return true;
    }

    /// <summary>The disks of a queue that may run at once, one sequence each (none: it runs in
    /// order): two or more, when no step reaches across disks: a copy to another disk, or a
    /// keep-data reformat whose temp drive (AuxLetter, on the disk <paramref name="diskOf"/> names)
    /// holds its only copy on another disk of the queue, where a step could run between the
    /// format and the copy back.</summary>
    public static List<int> ParallelDisks(IList<PartitionOperation> ops, Func<char, int> diskOf)
    {
        var disks = ops.Select(o => o.DiskNumber).Distinct().ToList();
        if (disks.Count < 2 || ops.Any(o => o.DestDisk >= 0 && o.DestDisk != o.DiskNumber)) return new();
        foreach (var o in ops.Where(o => o.Kind is OpKind.ReformatKeepData or OpKind.ChangeClusterKeep or OpKind.ConvertFat or OpKind.NtfsToFat32 && o.AuxLetter != 0))
            if (diskOf(o.AuxLetter) is int d && d != o.DiskNumber && disks.Contains(d)) return new();
        return disks;
    }

    /// <summary>One sequence per disk, all at once, after a "⇉" line. Each keeps its steps' order
    /// and global numbers; a cancel, or a failure on another disk, stops it before its next step.</summary>
    private static bool RunParallel(IList<PartitionOperation> ops, List<int> disks, Action<string> log, CancellationToken ct,
        Dictionary<int, int> created, HashSet<(int, int)> moved)
    {
        var logGate = new object();
        void Log(string s) { lock (logGate) log(s); }
        Log($"⇉ Chạy song song trên {disks.Count} ổ: " + string.Join(", ", disks.Select(d => "Ổ " + d)));
        var done = new bool[ops.Count];
        int failed = 0;
        var seqs = disks.Select(d => Task.Run(() =>
        {
            for (int i = 0; i < ops.Count; i++)
            {
                if (ops[i].DiskNumber != d) continue;
                string tag = $"Bước {i + 1}/{ops.Count}";
                if (ct.IsCancellationRequested) { Log($"⏹ Đã dừng trước {tag} (đã bấm Hủy) - các bước sau trên ổ {d} không chạy"); return; }
                if (Volatile.Read(ref failed) != 0) { Log($"⏹ Đã dừng trước {tag} (ổ khác lỗi) - các bước sau trên ổ {d} không chạy"); return; }
                if (!Step(ops, i, Log, ct, created, moved)) { Interlocked.Exchange(ref failed, 1); return; }
                done[i] = true;
            }
        })).ToArray();
        Task.WaitAll(seqs);
        if (done.All(x => x)) return true;
        Settle(ops, k => done[k], created);
        return false;
    }

    /// <summary>Runs step i of the queue between its "▶" and "✔"/"✖ Lỗi" lines; true when done.</summary>
    private static bool Step(IList<PartitionOperation> ops, int i, Action<string> log, CancellationToken ct,
        Dictionary<int, int> created, HashSet<(int, int)> moved)
    {
        var op = ops[i];
        string tag = $"Bước {i + 1}/{ops.Count}";
        lock (_gate) { _s.Op = i + 1; _s.OpTitle = op.Description; _s.OpStart = DateTime.Now; _s.Phase = ""; _s.Determinate = false; }
        log($"▶ {tag}: {op.Description}");
        try
        {
            var run = op.Clone();
            bool recheck;
            lock (created)
            {
                if (OperationPlanner.IsCreated(run.PartitionNumber))
                {
                    if (!created.TryGetValue(run.PartitionNumber, out int real))
                        throw new InvalidOperationException("Phân vùng do hàng đợi tạo chưa có.");
                    run.PartitionNumber = real;
                }
                if (OperationPlanner.IsCreated(run.AuxPartition) && created.TryGetValue(run.AuxPartition, out int aux)) run.AuxPartition = aux;
                recheck = !moved.Contains((run.DiskNumber, run.PartitionNumber));
            }
            int pn = RunOne(run, log, ct, recheck);
            lock (created)
            {
                if (op.Kind is OpKind.Create or OpKind.CopyPartition or OpKind.Split && pn > 0) created[OperationPlanner.CreatedNumber(i)] = pn;
                if (op.Kind == OpKind.Move || op.ShrinksLeft || op.LeftGrow) moved.Add((run.DiskNumber, run.PartitionNumber));
            }
            lock (_gate) _s.OpsDone++;
            log($"✔ {tag}: {op.Description}");
            return true;
        }
        catch (Exception ex)
        {
            Diag.Log("Partition", "Warn", "Thao tác lỗi: " + op.Description + " · " + Diag.Reason(ex), ex);
            log($"✖ Lỗi {tag}: {Diag.UserReason(ex)}");
            return false;
        }
    }

    /// <summary>After a stop, the steps not done (what stays queued, in order) name a partition
    /// the run created by its number now, and one still to be created by CreatedNumber of its
    /// step's place among them (as OperationPlanner.Keep numbers them, here in place).</summary>
    private static void Settle(IList<PartitionOperation> ops, Func<int, bool> done, Dictionary<int, int> created)
    {
        var left = Enumerable.Range(0, ops.Count).Where(k => !done(k)).Select(k => ops[k]).ToList();
        var kept = OperationPlanner.Keep(ops, left, created);
        for (int j = 0; j < left.Count; j++) (left[j].PartitionNumber, left[j].AuxPartition) = (kept[j].PartitionNumber, kept[j].AuxPartition);
    }

    /// <summary>
    /// Why the partition an operation was queued for is not the one at its number now ("" when it
    /// is): gone, at another offset than <see cref="PartitionOperation.SourceOffset"/>, or holding
    /// another letter than <see cref="PartitionOperation.OldLetter"/>. Operations without a queued
    /// offset (new partitions, whole-disk steps) are not compared.
    /// </summary>
    public static string Changed(PartitionOperation op, (long off, long len, char letter) now)
    {
        if (op.PartitionNumber <= 0 || op.SourceOffset <= 0) return "";
        if (now.len <= 0) return $"Phân vùng {op.PartitionNumber} không còn trên ổ {op.DiskNumber}";
        if (now.off != op.SourceOffset)
            return $"Phân vùng {op.PartitionNumber} giờ nằm ở {now.off / 1048576} MB, không phải {op.SourceOffset / 1048576} MB như lúc xếp hàng";
        if (op.OldLetter != 0 && now.letter != 0 && char.ToUpperInvariant(now.letter) != char.ToUpperInvariant(op.OldLetter))
            return $"Phân vùng {op.PartitionNumber} giờ là ổ {now.letter}:, không phải {op.OldLetter}: như lúc xếp hàng";
        return "";
    }

    private static void Ps(string script, Action<string> log, int timeoutMs = -1)
    {
        var r = DiskPartitionManagerService.RunPs(script, timeoutMs);
        if (r.Code != 0) throw new InvalidOperationException(r.Error.Length > 0 ? r.Error : "Windows báo lỗi (mã " + r.Code + ")");
        if (r.Output.Length > 0) log("  " + r.Output);
    }

    private static void Tool(string exe, string args, Action<string> log, string? input = null)
    {
        int code = DiskPartitionManagerService.Run(exe, args, out string output, input);
        if (output.Length > 0) log("  " + output);
        if (code != 0) throw new InvalidOperationException(exe + " báo lỗi (mã " + code + ")");
    }

    private static string Part(PartitionOperation op) => $"-DiskNumber {op.DiskNumber} -PartitionNumber {op.PartitionNumber}";
    private static string Q(string s) => "'" + (s ?? "").Replace("'", "''") + "'";

    /// <summary>Runs one operation; returns the partition number it created (Create), else 0.</summary>
    private static int RunOne(PartitionOperation op, Action<string> log, CancellationToken ct, bool recheck = true)
    {
        op.DiskNumber = DiskPartitionManagerService.ResolveDisk(op.DiskNumber, op.DiskUniqueId, log);
        if (recheck && op.PartitionNumber > 0 && op.SourceOffset > 0)
        {
            var changed = Changed(op, DiskPartitionManagerService.CurrentPartition(op.DiskNumber, op.PartitionNumber));
            if (changed.Length > 0) throw new InvalidOperationException(changed + " - từ chối, không ghi gì.");
        }
        switch (op.Kind)
        {
            case OpKind.Create:
            {
                Phase("Tạo phân vùng");
                Ps($"New-Partition -DiskNumber {op.DiskNumber} -Offset {op.CreateOffset} -Size {op.CreateSize}" +
                   (op.NewLetter != 0 ? " -DriveLetter " + op.NewLetter : "") + " | Out-Null", log);
                int pn = DiskPartitionManagerService.PartitionAt(op.DiskNumber, op.CreateOffset);
                if (pn == 0) throw new InvalidOperationException("Windows không thấy phân vùng vừa tạo.");
                // A logical partition asked for on MBR: the entry moves into the extended chain.
                if (op.MbrKind == 2)
                {
                    var k = op.Clone(); k.Kind = OpKind.SetMbrKind; k.PartitionNumber = pn; k.Value = "L";
                    RunOne(k, log, ct);
                    pn = DiskPartitionManagerService.PartitionAt(op.DiskNumber, op.CreateOffset);
                }
                if (!string.IsNullOrEmpty(op.FileSystem) && op.FileSystem != "RAW")
                {
                    Phase("Định dạng " + op.FileSystem);
                    FormatPart(op.DiskNumber, pn, op.FileSystem, op.Label, op.ClusterSize, false, log);
                }
                return pn;
            }
            case OpKind.Delete:
                Phase("Xóa phân vùng");
                Ps($"Remove-Partition {Part(op)} -Confirm:$false", log);
                return 0;
            case OpKind.Format:
                Phase(op.FullFormat ? "Định dạng đầy đủ (ghi toàn bộ)" : "Định dạng nhanh");
                FormatPart(op.DiskNumber, op.PartitionNumber, op.FileSystem, op.Label, op.ClusterSize, op.FullFormat, log);
                return 0;
            case OpKind.Label:
                Ps($"Get-Partition {Part(op)} | Get-Volume | Set-Volume -NewFileSystemLabel {Q(op.Label)}", log);
                return 0;
            case OpKind.ChangeLetter:
                if (op.OldLetter != 0)
                    Ps($"Remove-PartitionAccessPath {Part(op)} -AccessPath '{op.OldLetter}:\\'", log);
                if (op.NewLetter != 0)
                    DiskPartitionManagerService.AssignLetter(op.DiskNumber, op.PartitionNumber, op.NewLetter, log);
                return 0;
            case OpKind.SetHidden:
            {
                bool hide = op.Value != "0" && !op.Value.Equals("false", StringComparison.OrdinalIgnoreCase);
                var lay = DiskPartitionManagerService.ReadLayout().First(x => x.Number == op.DiskNumber);
                if (lay.Style == "MBR")
                {
                    var p = lay.Parts.First(x => x.PartitionNumber == op.PartitionNumber);
                    int t = DiskPartitionManagerService.HiddenMbrType(p.MbrType, hide);
                    if (t < 0) throw new InvalidOperationException("Loại phân vùng này không ẩn được.");
                    Ps($"Set-Partition {Part(op)} -MbrType {t}", log);
                }
                else Ps($"Set-Partition {Part(op)} -IsHidden ${(hide ? "true" : "false")}", log);
                return 0;
            }
            case OpKind.SetActive:
                Ps($"Set-Partition {Part(op)} -IsActive ${(op.Value == "0" ? "false" : "true")}", log);
                return 0;
            case OpKind.ChangeType:
                Ps(op.Value.StartsWith("{") ? $"Set-Partition {Part(op)} -GptType {Q(op.Value)}" : $"Set-Partition {Part(op)} -MbrType 0x{op.Value}", log);
                return 0;
            case OpKind.ChangeSerial:
            {
                var why = VolumeSerial.Apply(op.OldLetter, op.FileSystem, VolumeSerial.Parse(op.Value));
                if (why.Length > 0) throw new InvalidOperationException(why);
                return 0;
            }
            case OpKind.ConvertToNtfs:
                Phase("Chuyển FAT → NTFS (convert.exe, giữ dữ liệu)");
                // convert.exe asks for the current volume label on its standard input.
                Tool("convert.exe", $"{op.OldLetter}: /FS:NTFS /X", log, op.Label);
                return 0;
            case OpKind.Split:
            {
                // Shrink, then create and format the new partition in the space freed.
                Phase("Thu nhỏ (Windows dời dữ liệu nếu cần)");
                DiskPartitionManagerService.ResizeTo(op.DiskNumber, op.PartitionNumber, op.NewSize, op.OldLetter, log);
                var c = op.Clone();
                c.Kind = OpKind.Create; c.PartitionNumber = 0; c.SourceOffset = 0; c.OldLetter = '\0';
                return RunOne(c, log, ct);
            }
            case OpKind.Resize:
            case OpKind.ExtendPastRecovery:
                if (op.NtfsLeftShrink || op.LeftGrow)
                {
                    if (FsEditLeft(op, log)) return 0;
                    foreach (var step in op.LeftGrow ? OperationPlanner.ExpandLeftGrow(op) : OperationPlanner.ExpandLeftShrink(op)) RunOne(step, log, ct);
                    return 0;
                }
                if (op.ShrinksLeft && op.MetadataOnly)
                {
                    var (size, sector) = DiskPartitionManagerService.DiskInfo(op.DiskNumber);
                    var m = op.Clone(); m.CreateOffset = op.SourceOffset + op.OldSize - op.NewSize;
                    PartitionMover.MoveMetadataOnly(m, op.OldLetter != 0 ? @"\\.\" + op.OldLetter + ":" : "", size, sector, log);
                    return 0;
                }
                Phase(op.NewSize < op.OldSize ? "Thu nhỏ (Windows dời dữ liệu nếu cần)" : "Mở rộng");
                if (PartitionFeatures.Experimental && Fat32Resize(op, log)) return 0;
                DiskPartitionManagerService.ResizeTo(op.DiskNumber, op.PartitionNumber, op.NewSize, op.OldLetter, log);
                return 0;
            case OpKind.Move:
            {
                var (size, sector) = DiskPartitionManagerService.DiskInfo(op.DiskNumber);
                string lockPath = op.OldLetter != 0 ? @"\\.\" + op.OldLetter + ":" : "";
                if (op.MetadataOnly) PartitionMover.MoveMetadataOnly(op, lockPath, size, sector, log);
                else PartitionMover.Move(op, lockPath, size, sector, log);
                return 0;
            }
            case OpKind.Merge:
            {
                // The second partition's files go into a folder of the first, then its space joins the first.
                // The source root goes unquoted (a quoted "E:\" would escape its closing quote).
                var lay = DiskPartitionManagerService.ReadLayout().First(x => x.Number == op.DiskNumber);
                var a = lay.Parts.First(x => x.PartitionNumber == op.PartitionNumber);
                var b = lay.Parts.First(x => x.PartitionNumber == op.AuxPartition);
                if (a.Letter == 0 || b.Letter == 0) throw new InvalidOperationException("Cả hai phân vùng cần có ký tự ổ để gộp.");
                if (b.Offset < a.Offset) throw new InvalidOperationException("Phân vùng giữ lại phải nằm trước phân vùng được gộp vào.");
                string folder = $"{a.Letter}:\\{(op.Value.Length > 0 ? op.Value : "Merged_" + b.Letter)}";
                Phase("Chép tệp " + b.Letter + ": → " + folder);
                int rc = DiskPartitionManagerService.Run("robocopy.exe", $"{b.Letter}:\\ \"{folder}\" /E /COPY:DAT /R:1 /W:1 /XD \"System Volume Information\" \"$RECYCLE.BIN\" /NP", out var outp);
                if (rc >= 8) throw new InvalidOperationException("Chép tệp lỗi (robocopy mã " + rc + "): " + outp);
                Phase("Xóa phân vùng đã chép, mở rộng phân vùng giữ lại");
                Ps($"Remove-Partition -DiskNumber {op.DiskNumber} -PartitionNumber {op.AuxPartition} -Confirm:$false", log);
                DiskPartitionManagerService.ResizeTo(op.DiskNumber, op.PartitionNumber, b.End - a.Offset, a.Letter, log);
                return 0;
            }
            case OpKind.WipePartition:
            {
                var lay = DiskPartitionManagerService.ReadLayout().First(x => x.Number == op.DiskNumber);
                var p = lay.Parts.First(x => x.PartitionNumber == op.PartitionNumber);
                // Windows refuses raw writes into a mounted volume: the volume stays locked and
                // dismounted for the whole wipe, then its letter goes (it holds no file system now).
                using (LockVolume(p))
                    Wipe(op, lay.Size, lay.SectorSize, p.Offset, p.Size, ct);
                if (p.Letter != 0) Ps($"Remove-PartitionAccessPath {Part(op)} -AccessPath '{p.Letter}:\\'", log);
                return 0;
            }
            case OpKind.DeleteAll:
                Ps($"Clear-Disk -Number {op.DiskNumber} -RemoveData -RemoveOEM -Confirm:$false", log);
                return 0;
            case OpKind.WipeDisk:
            {
                var (size, sector) = DiskPartitionManagerService.DiskInfo(op.DiskNumber);
                Ps($"Clear-Disk -Number {op.DiskNumber} -RemoveData -RemoveOEM -Confirm:$false -ErrorAction SilentlyContinue", log);
                Wipe(op, size, sector, 0, size / sector * sector, ct);
                return 0;
            }
            case OpKind.InitDisk:
            case OpKind.InitGpt:
            case OpKind.InitMbr:
            case OpKind.ConvertStyle:
            {
                var style = op.Kind == OpKind.InitGpt ? "GPT" : op.Kind == OpKind.InitMbr ? "MBR" : op.FileSystem is "MBR" ? "MBR" : "GPT";
                var lay = DiskPartitionManagerService.ReadLayout().First(x => x.Number == op.DiskNumber);
                if (lay.Style == "RAW") Ps($"Initialize-Disk -Number {op.DiskNumber} -PartitionStyle {style}", log);
                else Ps($"Set-Disk -Number {op.DiskNumber} -PartitionStyle {style}", log);
                return 0;
            }
            case OpKind.Mbr2Gpt:
                Phase("Chuyển ổ Windows MBR → GPT (mbr2gpt)");
                Tool("mbr2gpt.exe", $"/validate /disk:{op.DiskNumber} /allowFullOS", log);
                Tool("mbr2gpt.exe", $"/convert /disk:{op.DiskNumber} /allowFullOS", log);
                return 0;
            case OpKind.RebuildBoot:
            {
                char sys = op.OldLetter != 0 ? op.OldLetter : DiskPartitionManagerService.SystemLetter();
                Tool("bcdboot.exe", $"{sys}:\\Windows /f ALL", log);
                return 0;
            }
            case OpKind.DynamicToBasic:
            {
                var script = Path.Combine(Path.GetTempPath(), "dyn2basic_" + op.Id + ".txt");
                File.WriteAllText(script, $"select disk {op.DiskNumber}\r\nconvert basic noerr\r\n");
                try { Tool("diskpart.exe", $"/s \"{script}\"", log); }
                finally { try { File.Delete(script); } catch (Exception ex) { Diag.Silent("DiskPartitionExecutor.Catch", ex); } }
                return 0;
            }
            case OpKind.ConvertKeep:
                ConvertJournal.Run(op, log);
                return 0;
            case OpKind.SetMbrKind:
            {
                var (size, sector) = DiskPartitionManagerService.DiskInfo(op.DiskNumber);
                var cur = DiskPartitionManagerService.CurrentPartition(op.DiskNumber, op.PartitionNumber);
                using var dev = new PhysicalDiskDevice(op.DiskNumber, size, sector);
                var nl = MbrChain.SetKind(dev.GetLayout(), cur.off, cur.len, op.Value == "L", size, sector, out var why);
                if (nl == null || why.Length > 0) throw new InvalidOperationException(why.Length > 0 ? why : "Không đổi được kiểu phân vùng.");
                dev.SetLayout(nl);
                return 0;
            }
            case OpKind.CopyPartition:
                return CopyPartition(op, log, ct);
            case OpKind.ReformatKeepData:
            case OpKind.ChangeClusterKeep:
            case OpKind.ConvertFat:
            case OpKind.NtfsToFat32:
                ReformatKeepData(op, op.Kind is OpKind.ConvertFat or OpKind.NtfsToFat32, log, ct);
                return 0;
            case OpKind.CopyDisk:
                CopyDisk(op, log, ct);
                return 0;
            default:
                throw new NotSupportedException("Thao tác này chưa được hỗ trợ: " + op.Kind);
        }
    }

    /// <summary>
    /// Grows (LeftGrow) or shrinks (NtfsLeftShrink) an NTFS volume on its left edge by rewriting
    /// its metadata: the volume is locked and dismounted, an FsEditLog is built and
    /// PartitionMover.RunFsEdit runs NtfsLeftShrink.PrepareExtendLeft (or Prepare, then CopyMoved
    /// for the clusters in the cut part), so an interrupted edit resumes from the redo journal.
    /// False when the volume cannot be locked or the edit is refused before anything is written
    /// (the caller then takes the move path).
    /// </summary>
    private static bool FsEditLeft(PartitionOperation op, Action<string> log)
    {
        if (op.OldLetter == 0) return false;
        QuickVolumeLock vlock;
        try { vlock = QuickVolumeLock.Acquire(op.OldLetter.ToString(), dismount: true); }
        catch (Exception ex)
        {
            log($"  ⓘ Không khóa được ổ {op.OldLetter}: ({Diag.UserReason(ex)}) - dùng đường dời cả phân vùng");
            return false;
        }
        using (vlock)
        {
            var (size, sector) = DiskPartitionManagerService.DiskInfo(op.DiskNumber);
            long end = op.SourceOffset + op.OldSize, newOff = end - op.NewSize, delta = Math.Abs(newOff - op.SourceOffset);
            var fl = new FsEditLog
            {
                Id = op.Id, Kind = "ntfs", DiskId = op.DiskUniqueId, DiskNumber = op.DiskNumber, PartitionNumber = op.PartitionNumber,
                Sector = Math.Max(512, sector), OldOffset = op.SourceOffset, OldLength = op.OldSize, NewOffset = newOff, NewLength = op.NewSize, DiskSize = size,
            };
            using var dev = new PhysicalDiskDevice(op.DiskNumber, size, Math.Max(512, sector));
            try
            {
                if (op.LeftGrow)
                    PartitionMover.RunFsEdit(fl, dev, op.NewSize, (view, w) =>
                    {
                        log("  " + NtfsLeftShrink.PrepareExtendLeft(view, delta, newOff, true, w, newOff).Summary);
                        return () => { };
                    }, log, newOff);
                else
                    PartitionMover.RunFsEdit(fl, dev, op.OldSize, (view, w) =>
                    {
                        var plan = NtfsLeftShrink.Prepare(view, delta, newOff, true, w, op.SourceOffset);
                        log("  " + plan.Summary);
                        return () => NtfsLeftShrink.CopyMoved(view, plan, Progress);
                    }, log);
            }
            catch (PartitionMover.FsEditRefused ex)
            {
                log($"  ⓘ {ex.Message} - dùng đường dời cả phân vùng");
                return false;
            }
        }
        return true;
    }

    /// <summary>A lock (dismounted) on p's volume: by its letter, else by its volume path when it
    /// holds a file system; null when it has neither.</summary>
    private static QuickVolumeLock? LockVolume(PartInfo p) =>
        p.Letter != 0 ? QuickVolumeLock.Acquire(p.Letter.ToString(), dismount: true)
        : p.FileSystem is not ("" or "RAW") && p.VolumePath.Length > 0 ? QuickVolumeLock.Acquire(p.VolumePath, dismount: true) : null;

    /// <summary>
    /// With the Experimental switch on, a FAT32 volume (which Windows' Resize-Partition refuses)
    /// gets its new size at its right edge by rewriting its metadata: the volume is locked and
    /// dismounted, an FsEditLog of kind "fat32" is built and PartitionMover.RunFsEdit runs
    /// <see cref="Fat32Edit"/>, so an interrupted edit resumes from the redo journal. False when
    /// the volume is not FAT32 (the caller resizes through Windows).
    /// </summary>
    private static bool Fat32Resize(PartitionOperation op, Action<string> log)
    {
        var p = DiskPartitionManagerService.ReadLayout().First(x => x.Number == op.DiskNumber).Parts.First(x => x.PartitionNumber == op.PartitionNumber);
        if (p.FileSystem != "FAT32") return false;
        var (size, sector) = DiskPartitionManagerService.DiskInfo(op.DiskNumber);
        var fl = new FsEditLog
        {
            Id = op.Id, Kind = "fat32", DiskId = op.DiskUniqueId, DiskNumber = op.DiskNumber, PartitionNumber = op.PartitionNumber,
            Sector = Math.Max(512, sector), OldOffset = p.Offset, OldLength = p.Size, NewOffset = p.Offset, NewLength = op.NewSize, DiskSize = size,
        };
        using (LockVolume(p))
        using (var dev = new PhysicalDiskDevice(op.DiskNumber, size, fl.Sector))
            PartitionMover.RunFsEdit(fl, dev, Math.Max(p.Size, op.NewSize), Fat32Edit(op.NewSize, p.Offset, log), log);
        return true;
    }

    /// <summary>The FAT32 resize as RunFsEdit runs it on the volume at <paramref name="partOffset"/>:
    /// Fat32Resizer.Prepare plans it (read only) and its metadata writes go into the redo journal
    /// at their disk offsets; the step returned copies the moved clusters (read back) before the
    /// journal is committed and replayed.</summary>
    public static Func<IBlockDevice, FsEditLog.Writer, Action> Fat32Edit(long newSize, long partOffset, Action<string> log) => (view, w) =>
    {
        var plan = Fat32Resizer.Prepare(view, newSize);
        foreach (var (off, data) in plan.Writes) w.Add(partOffset + off, data);
        log("  " + plan.Summary);
        return () => Fat32Resizer.CopyMoved(view, plan, Progress);
    };

    /// <summary>
    /// Copies a partition into free space (same or another disk): a new entry of the same size,
    /// filled by CopyVolume (used clusters, read back and compared; a volume in use is read from
    /// a shadow copy), then the letter.
    /// </summary>
    private static int CopyPartition(PartitionOperation op, Action<string> log, CancellationToken ct)
    {
        var part = DiskPartitionManagerService.ReadLayout().FirstOrDefault(x => x.Number == op.DiskNumber)?.Parts
            .FirstOrDefault(x => x.PartitionNumber == op.PartitionNumber && x.Kind != PartKind.Unallocated)
            ?? throw new InvalidOperationException("Không còn phân vùng nguồn.");
        int destDisk = op.DestDisk >= 0 ? DiskPartitionManagerService.ResolveDisk(op.DestDisk, op.DestDiskId, log) : op.DiskNumber;
        var (free, why) = DiskPartitionManagerService.RegionFree(destDisk, op.CreateOffset, part.Size);
        if (!free) throw new InvalidOperationException("Vùng đích không trống: " + why);
        Phase("Tạo mục phân vùng đích");
        Ps($"New-Partition -DiskNumber {destDisk} -Offset {op.CreateOffset} -Size {part.Size} | Out-Null", log);
        int pn = DiskPartitionManagerService.PartitionAt(destDisk, op.CreateOffset);
        if (pn == 0) throw new InvalidOperationException("Windows không thấy phân vùng đích vừa tạo.");
        CopyVolume(op.DiskNumber, part, destDisk, pn, op.CreateOffset, part.Size, log, ct);
        if (op.NewLetter != 0) DiskPartitionManagerService.AssignLetter(destDisk, pn, op.NewLetter, log);
        return pn;
    }

    /// <summary>
    /// Copies a disk onto another (Value "all"), or only the partitions Windows needs ("os": all but
    /// data partitions): the target is cleared and given the source's table style, then laid out
    /// as OperationPlanner.CopyLayout says (from 1 MiB on, Recovery last, Windows shrunk to fit a
    /// smaller target). Each partition is copied with CopyVolume (used clusters only, a volume in
    /// use read from a shadow copy) and given the source's type; then bcdboot writes the boot
    /// files for the copied Windows into the copied EFI (or active) partition.
    /// </summary>
    private static void CopyDisk(PartitionOperation op, Action<string> log, CancellationToken ct)
    {
        bool osOnly = op.Value.Split('|')[0] == "os";
        var src = DiskPartitionManagerService.ReadLayout().First(x => x.Number == op.DiskNumber);
        int dest = DiskPartitionManagerService.ResolveDisk(op.DestDisk, op.DestDiskId, log);
        if (dest == src.Number) throw new InvalidOperationException("Ổ đích trùng ổ nguồn.");
        var (destSize, _) = DiskPartitionManagerService.DiskInfo(dest);
        var layout = OperationPlanner.CopyLayout(src, osOnly, destSize, out var why);
        if (why.Length > 0) throw new InvalidOperationException(why + " (" + PartFmt.Size(destSize) + ").");
        Phase("Xóa ổ đích " + dest + ", tạo bảng " + src.Style);
        Ps($"Clear-Disk -Number {dest} -RemoveData -RemoveOEM -Confirm:$false -ErrorAction SilentlyContinue", log);
        Ps($"Initialize-Disk -Number {dest} -PartitionStyle {src.Style}", log);
        // Windows may add its own reserved partition to a new GPT disk; the copies go where the layout says instead.
        Ps($"Get-Partition -DiskNumber {dest} -ErrorAction SilentlyContinue | Remove-Partition -Confirm:$false -ErrorAction SilentlyContinue", log);
        var made = new List<(PartInfo p, int pn)>();
        foreach (var (p, off, size) in layout)
        {
            ct.ThrowIfCancellationRequested();
            log("  → " + p.Title + " · " + PartFmt.Size(size) + (size < p.Size ? " (thu nhỏ từ " + PartFmt.Size(p.Size) + ")" : ""));
            Ps($"New-Partition -DiskNumber {dest} -Offset {off} -Size {size} | Out-Null", log);
            int pn = DiskPartitionManagerService.PartitionAt(dest, off);
            if (pn == 0) throw new InvalidOperationException("Windows không thấy phân vùng đích vừa tạo.");
            CopyVolume(src.Number, p, dest, pn, off, size, log, ct);
            if (src.Style == "GPT" && p.GptType.StartsWith("{")) Ps($"Set-Partition -DiskNumber {dest} -PartitionNumber {pn} -GptType {Q(p.GptType)}", log);
            else if (src.Style == "MBR" && p.MbrType > 0) Ps($"Set-Partition -DiskNumber {dest} -PartitionNumber {pn} -MbrType {p.MbrType}" + (p.IsActive ? "; Set-Partition -DiskNumber " + dest + " -PartitionNumber " + pn + " -IsActive $true" : ""), log);
            made.Add((p, pn));
        }
        MakeBootable(dest, src.Style, made, log);
    }

    /// <summary>Runs bcdboot for the copied Windows with the copied EFI partition (GPT) or the
    /// active partition (MBR) as its system partition, each under a letter for the time it takes.</summary>
    private static void MakeBootable(int dest, string style, List<(PartInfo p, int pn)> made, Action<string> log)
    {
        var win = made.FirstOrDefault(x => x.p.Kind == PartKind.Windows);
        var sys = made.FirstOrDefault(x => style == "GPT" ? x.p.Kind == PartKind.Esp : x.p.IsActive);
        if (win.p == null || sys.p == null) { log("  ⓘ Không có phân vùng Windows / khởi động trong bản sao - không chạy bcdboot"); return; }
        Phase("Ghi tệp khởi động (bcdboot)");
        var free = DiskPartitionManagerService.FreeLetters(DiskPartitionManagerService.ReadLayout());
        if (free.Count < 2) throw new InvalidOperationException("Hết ký tự ổ trống để chạy bcdboot.");
        char w = free[0], s = sys.pn == win.pn ? free[0] : free[1];
        Ps($"Add-PartitionAccessPath -DiskNumber {dest} -PartitionNumber {win.pn} -AccessPath '{w}:\\'", log);
        if (s != w) Ps($"Add-PartitionAccessPath -DiskNumber {dest} -PartitionNumber {sys.pn} -AccessPath '{s}:\\'", log);
        try { Tool("bcdboot.exe", $"{w}:\\Windows /s {s}: /f {(style == "GPT" ? "UEFI" : "BIOS")}", log); }
        finally
        {
            if (s != w)
                try { Ps($"Remove-PartitionAccessPath -DiskNumber {dest} -PartitionNumber {sys.pn} -AccessPath '{s}:\\'", log); }
                catch (Exception ex) { Diag.Silent("DiskPartitionExecutor.MakeBootable", ex); }
        }
        log($"  ✓ Đã ghi tệp khởi động cho {w}:\\Windows vào phân vùng {sys.pn}");
    }

    /// <summary>
    /// Copies the volume of partition p into [destOff, destOff + destLen) of disk destDisk, each
    /// piece read back and compared: only the clusters NTFS marks used (NtfsRawBitmap and
    /// BlockMoveEngine.RangesFromBitmap), else every byte. The source is the locked volume, or a
    /// shadow copy of it when it cannot be locked (the running Windows). A target smaller than
    /// the volume gets the NTFS shrunk to it (NtfsLeftShrink.PrepareRight, with the clusters past
    /// its end read from the source). The boot sector's hidden-sectors field is set for the new place.
    /// </summary>
    private static void CopyVolume(int srcDisk, PartInfo p, int destDisk, int destPn, long destOff, long destLen, Action<string> log, CancellationToken ct)
    {
        var (_, sSec) = DiskPartitionManagerService.DiskInfo(srcDisk);
        var (ds, dSec) = DiskPartitionManagerService.DiskInfo(destDisk);
        using var source = SourceVolume.Open(srcDisk, p, Math.Max(512, sSec), log);
        using var ddev = new PhysicalDiskDevice(destDisk, ds, Math.Max(512, dSec));
        var dview = new PartitionView(ddev, destOff, destLen);
        Func<long, int, List<(int Off, int Len)>>? used = null;
        if (p.FileSystem == "NTFS")
            try
            {
                var bm = NtfsRawBitmap.Read(source.Dev);
                used = BlockMoveEngine.RangesFromBitmap(bm.Bitmap!, bm.Clusters, bm.ClusterSize);
                log("  ✓ Chỉ chép cluster đang dùng: " + PartFmt.Size(bm.UsedClusters * bm.ClusterSize) + " / " + PartFmt.Size(p.Size));
            }
            catch (Exception ex) { log("  ⓘ Không đọc được bitmap NTFS (" + ex.Message + ") - chép toàn bộ"); }
        Phase("Chép dữ liệu (đọc lại xác minh)");
        const int chunk = 4 * 1024 * 1024;
        var buf = new byte[chunk]; var back = new byte[chunk];
        long len = Math.Min(p.Size, destLen);
        for (long o = 0; o < len; o += chunk)
        {
            ct.ThrowIfCancellationRequested();
            int n = (int)Math.Min(chunk, len - o);
            foreach (var (ro, rl) in used?.Invoke(o, n) ?? new List<(int Off, int Len)> { (0, n) })
            {
                source.Dev.Read(o + ro, buf, rl);
                dview.Write(o + ro, buf, rl);
                dview.Read(o + ro, back, rl);
                if (!buf.AsSpan(0, rl).SequenceEqual(back.AsSpan(0, rl)))
                    throw new IOException($"Đọc lại không khớp tại byte {o + ro} của bản sao - ổ đích có lỗi ghi.");
                lock (_gate) { _s.Read += rl; _s.Written += rl; _s.Verified += rl; }
            }
            lock (_gate) { _s.Determinate = true; _s.Total = len; _s.Fraction = (double)(o + n) / len; }
        }
        ddev.Flush();
        if (destLen < p.Size) ShrinkCopy(source.Dev, ddev, destDisk, destPn, destOff, destLen, Math.Max(512, dSec), log);
        try { log("  ✓ " + BootGeometry.PatchHiddenAt(ddev, destOff, destLen, Math.Max(512, dSec))); }
        catch (Exception ex) { log("  ⚠ Không đồng bộ được HiddenSectors: " + ex.Message); }
    }

    /// <summary>Shrinks the copied NTFS to destLen: clusters in use past the new end are copied in
    /// from the source, then the metadata is rewritten through a redo journal.</summary>
    private static void ShrinkCopy(IBlockDevice source, PhysicalDiskDevice ddev, int destDisk, int destPn, long destOff, long destLen, int sector, Action<string> log)
    {
        Phase("Thu nhỏ NTFS của bản sao cho vừa phân vùng đích");
        if (FsEditLog.SecureDir() == null) throw new UnauthorizedAccessException("Không khoá được thư mục nhật ký " + FsEditLog.Dir + ".");
        var fl = new FsEditLog
        {
            Id = Guid.NewGuid().ToString("N")[..12], Kind = "ntfs", DiskId = DiskPartitionManagerService.DiskIdFor(destDisk, null), DiskNumber = destDisk, PartitionNumber = destPn, Sector = sector,
            OldOffset = destOff, OldLength = destLen, NewOffset = destOff, NewLength = destLen, DiskSize = ddev.Length,
        };
        var whole = new CopiedVolume(new PartitionView(ddev, destOff, destLen), source, destLen);
        using (var w = fl.BeginWrite())
        {
            var plan = NtfsLeftShrink.PrepareRight(whole, destLen, true, w, destOff);
            log("  " + plan.Summary);
            NtfsLeftShrink.CopyMoved(whole, plan, Progress);
            w.Commit(fl.FilePath);
        }
        var opened = FsEditLog.Open(fl.FilePath) ?? throw new InvalidDataException("Nhật ký redo hỏng: " + fl.FilePath);
        opened.Replay(ddev);
        opened.MarkDone();
    }

    /// <summary>The copied volume as the source was: bytes before <c>cut</c> from the copy (which
    /// takes the writes), the rest from the source.</summary>
    private sealed class CopiedVolume(IBlockDevice copy, IBlockDevice source, long cut) : IBlockDevice
    {
        public long Length => source.Length;
        public bool WriteThrough => true;
        public void Read(long o, byte[] b, int n)
        {
            if (o + n <= cut) { copy.Read(o, b, n); return; }
            if (o >= cut) { source.Read(o, b, n); return; }
            int head = (int)(cut - o);
            var tail = new byte[n - head];
            copy.Read(o, b, head);
            source.Read(cut, tail, tail.Length);
            Array.Copy(tail, 0, b, head, tail.Length);
        }
        public void Write(long o, byte[] b, int n) => copy.Write(o, b, n);
        public void Flush() => copy.Flush();
        public void Dispose() { }
    }

    /// <summary>A partition's volume opened for reading: locked and read from the disk (an unlocked
    /// BitLocker volume through the locked volume's own handle, which reads it decrypted), or, when
    /// it cannot be locked, read from a shadow copy (Win32_ShadowCopy) removed again afterwards.</summary>
    private sealed class SourceVolume : IDisposable
    {
        public IBlockDevice Dev = null!;
        private Action? _close;

        public static SourceVolume Open(int disk, PartInfo p, int sector, Action<string> log)
        {
            QuickVolumeLock? lk = null;
            bool bitLocker = false;
            if (p.Letter != 0)
            {
                bitLocker = DiskPartitionSafetyGuard.BitLocker(p.Letter).MaybeEncrypted;
                try { lk = QuickVolumeLock.Acquire(p.Letter.ToString(), dismount: true); }
                catch (Exception ex)
                {
                    var (device, id) = CreateShadow(p.Letter);
                    try
                    {
                        log($"  ⓘ Ổ {p.Letter}: đang dùng ({Diag.UserReason(ex)}) - đọc từ bản chụp VSS {device}");
                        return new SourceVolume { Dev = new SubRangeDevice(new PhysicalDiskDevice(device, sector, false), 0, p.Size, true), _close = () => DeleteShadow(id) };
                    }
                    catch { DeleteShadow(id); throw; }   // the snapshot cannot be read: it goes again
                }
            }
            try
            {
                var dev = lk != null && bitLocker ? new SubRangeDevice(new VolumeHandleDevice(lk.Handle), 0, p.Size, true)
                    : new SubRangeDevice(new PhysicalDiskDevice(@"\\.\PhysicalDrive" + disk, sector, false), p.Offset, p.Size, true);
                return new SourceVolume { Dev = dev, _close = () => lk?.Dispose() };
            }
            catch { lk?.Dispose(); throw; }   // the raw disk cannot be opened: the volume is unlocked again
        }

        public void Dispose() { Dev.Dispose(); _close?.Invoke(); }

        /// <summary>Win32_ShadowCopy.Create for the volume; (snapshot device path, shadow id).</summary>
        // VSS creates one shadow copy at a time: disks running at once wait for each other.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        private static (string device, string id) CreateShadow(char letter)
        {
            using var cls = new System.Management.ManagementClass(@"root\cimv2", "Win32_ShadowCopy", null);
            using var inp = cls.GetMethodParameters("Create");
            inp["Volume"] = char.ToUpperInvariant(letter) + @":\";
            inp["Context"] = "ClientAccessible";
            using var outp = cls.InvokeMethod("Create", inp, null);
            uint rc = Convert.ToUInt32(outp["ReturnValue"]);
            if (rc != 0) throw new InvalidOperationException($"Không tạo được bản chụp VSS của ổ {letter}: (mã {rc}).");
            string id = (string)outp["ShadowID"];
            try
            {
                using var q = new System.Management.ManagementObjectSearcher(@"root\cimv2", $"SELECT DeviceObject FROM Win32_ShadowCopy WHERE ID='{id}'");
                foreach (System.Management.ManagementObject o in q.Get())
                    using (o) return ((string)o["DeviceObject"], id);
                throw new InvalidOperationException("Không thấy bản chụp VSS vừa tạo.");
            }
            catch { DeleteShadow(id); throw; }
        }

        private static void DeleteShadow(string id)
        {
            try
            {
                using var q = new System.Management.ManagementObjectSearcher(@"root\cimv2", $"SELECT * FROM Win32_ShadowCopy WHERE ID='{id}'");
                foreach (System.Management.ManagementObject o in q.Get()) using (o) o.Delete();
            }
            catch (Exception ex) { Diag.Silent("DiskPartitionExecutor.DeleteShadow", ex); }
        }
    }

    /// <summary>
    /// Keep-data reformat (new cluster size, or NTFS → FAT32): every file is copied into
    /// EVVOVO_TamGiu_&lt;id&gt; on the temporary drive (op.AuxLetter) and checked by SHA-256, the
    /// volume is quick formatted, the files are copied back and checked again, then the temporary
    /// copy is removed. FAT32 is refused up front when a file is larger than 4 GB.
    /// </summary>
    private static void ReformatKeepData(PartitionOperation op, bool toFat32, Action<string> log, CancellationToken ct)
    {
        char vol = char.ToUpperInvariant(op.OldLetter), tmp = char.ToUpperInvariant(op.AuxLetter);
        if (vol == 0 || tmp == 0 || vol == tmp) throw new InvalidOperationException("Cần ký tự ổ của phân vùng và một ổ tạm khác nó.");
        string root = vol + @":\", hold = tmp + @":\EVVOVO_TamGiu_" + op.Id;
        var big = toFat32 ? KeepDataFiles(root).FirstOrDefault(f => new FileInfo(f).Length > uint.MaxValue) : null;
        if (big != null) throw new InvalidOperationException("FAT32 không chứa được tệp lớn hơn 4 GB: " + big);
        string fs = toFat32 ? "FAT32" : new DriveInfo(root).DriveFormat;
        Phase("Chép toàn bộ ra ổ tạm " + tmp + ":");
        Robocopy(root, hold, log);
        log($"  ✓ Đã chép và xác minh SHA-256 {VerifyCopy(root, hold, ct)} tệp trên {tmp}:");
        Phase("Định dạng nhanh " + fs + (op.ClusterSize > 0 ? " · cluster " + op.ClusterSize / 1024 + " KB" : ""));
        // Only the volume just copied may be formatted: a renumbered partition stops the run here.
        if (char.ToUpperInvariant(DiskPartitionManagerService.CurrentPartition(op.DiskNumber, op.PartitionNumber).letter) != vol)
            throw new InvalidOperationException($"Phân vùng {op.PartitionNumber} không còn là ổ {vol}: — dừng trước khi định dạng.");
        FormatPart(op.DiskNumber, op.PartitionNumber, fs, toFat32 ? Fat32Format.Label(op.Label) : op.Label, op.ClusterSize, false, log);
        Phase("Chép trả về " + vol + ":");
        Robocopy(hold, root, log);
        log($"  ✓ Đã chép trả và xác minh SHA-256 {VerifyCopy(hold, root, ct)} tệp");
        Phase("Xóa bản tạm trên " + tmp + ":");
        foreach (var f in Directory.EnumerateFiles(hold, "*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0 }))
            File.SetAttributes(f, FileAttributes.Normal);
        Directory.Delete(hold, true);
    }

    /// <summary>
    /// Formats a partition with Windows' Format-Volume, except FAT32 above 32 GB, which Windows
    /// refuses: that gets the program's own FAT32 layout (Fat32Format, a quick format) with the
    /// volume locked and dismounted meanwhile.
    /// </summary>
    private static void FormatPart(int disk, int pn, string fs, string label, int cluster, bool full, Action<string> log)
    {
        if (fs == "FAT32" && DiskPartitionManagerService.CurrentPartition(disk, pn) is var (off, len, letter) && len > 32L << 30)
        {
            var (size, sector) = DiskPartitionManagerService.DiskInfo(disk);
            using (letter != 0 ? QuickVolumeLock.Acquire(letter.ToString(), dismount: true) : null)
            using (var dev = new PhysicalDiskDevice(disk, size, sector))
                log("  ✓ " + Fat32Format.Format(dev, off, len, Math.Max(512, sector), label, Fat32Format.NewSerial(), cluster, Progress).Summary);
            return;
        }
        Ps($"Get-Partition -DiskNumber {disk} -PartitionNumber {pn} | Format-Volume -FileSystem {fs} -NewFileSystemLabel {Q(label)}" +
           (cluster > 0 ? " -AllocationUnitSize " + cluster : "") + (full ? " -Full" : "") + " -Confirm:$false -Force | Out-Null", log);
    }

    /// <summary>Files of a volume, without its System Volume Information and Recycle Bin, and without reparse points.</summary>
    private static IEnumerable<string> KeepDataFiles(string dir)
    {
        var skip = new[] { "System Volume Information", "$RECYCLE.BIN" };
        return Directory.EnumerateFiles(dir, "*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint })
            .Where(f => !skip.Any(s => Path.GetRelativePath(dir, f).StartsWith(s + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>Copies a folder tree with robocopy (paths here hold no spaces, so they go unquoted: a quoted "X:\" would escape its quote).</summary>
    private static void Robocopy(string from, string to, Action<string> log)
    {
        int rc = DiskPartitionManagerService.Run("robocopy.exe", $"{from} {to} /E /COPY:DAT /DCOPY:T /XJ /R:1 /W:1 /XD \"System Volume Information\" \"$RECYCLE.BIN\" /NP /NFL /NDL", out var outp);
        if (rc >= 8) throw new InvalidOperationException("Chép tệp lỗi (robocopy mã " + rc + "): " + outp);
    }

    /// <summary>Compares every file under <paramref name="from"/> with its copy under <paramref name="to"/> by SHA-256; returns the count.</summary>
    private static int VerifyCopy(string from, string to, CancellationToken ct)
    {
        int n = 0;
        foreach (var f in KeepDataFiles(from))
        {
            ct.ThrowIfCancellationRequested();
            var copy = Path.Combine(to, Path.GetRelativePath(from, f));
            if (!File.Exists(copy)) throw new IOException("Thiếu tệp sau khi chép: " + copy);
            using (var a = File.OpenRead(f)) using (var b = File.OpenRead(copy))
                if (!System.Security.Cryptography.SHA256.HashData(a).AsSpan().SequenceEqual(System.Security.Cryptography.SHA256.HashData(b)))
                    throw new IOException("Bản chép khác bản gốc (SHA-256): " + copy);
            n++;
        }
        return n;
    }

    private static void Wipe(PartitionOperation op, long diskSize, int sector, long offset, long length, CancellationToken ct)
    {
        var method = Enum.TryParse<WipeMethod>(op.Value, out var m) ? m : WipeMethod.Zero;
        Phase("Xóa sạch: " + WipeEngine.Name(method));
        using var dev = new PhysicalDiskDevice(op.DiskNumber, diskSize, Math.Max(512, sector));
        WipeEngine.Run(dev, offset, length, method, Progress, ct);
    }

    /// <summary>
    /// Keep-data MBR↔GPT conversion of a data disk. The plan (entries at their current offsets) is
    /// saved before the table is replaced, so an interrupted conversion can be finished from it:
    /// the data never moves, only the table is written anew.
    /// </summary>
    public static class ConvertJournal
    {
        public sealed class Entry
        {
            public int Disk { get; set; }
            public string DiskId { get; set; } = "";
            public string To { get; set; } = "";
            public string When { get; set; } = "";
            public string Plan { get; set; } = "";
        }

        public static string FilePath => Path.Combine(AppPaths.Common, "PartitionMoves", "convert_journal.json");

        /// <summary>The interrupted conversion, or null.</summary>
        public static Entry? Pending()
        {
            try { return File.Exists(FilePath) ? JsonSerializer.Deserialize<Entry>(File.ReadAllText(FilePath)) : null; }
            catch (Exception ex) { Diag.Silent("ConvertJournal.Pending", ex); return null; }
        }

        // One journal file: disks running at once convert one after the other.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        internal static void Run(PartitionOperation op, Action<string> log)
        {
            var lay = DiskPartitionManagerService.ReadLayout().First(x => x.Number == op.DiskNumber);
            string to = lay.Style == "GPT" ? "MBR" : "GPT";
            var check = to == "MBR" ? LayoutConvert.CheckToMbr(lay) : LayoutConvert.CheckToGpt(lay);
            if (check.Length > 0) throw new InvalidOperationException(check);
            var plan = LayoutConvert.Plan(lay, to);
            var e = new Entry { Disk = lay.Number, DiskId = lay.UniqueId, To = to, When = DateTime.Now.ToString("yyyy-MM-dd HH:mm"), Plan = LayoutConvert.Encode(plan) };
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(e));
            log($"  Nhật ký chuyển đổi: {plan.Count} phân vùng giữ nguyên vị trí → {to}");
            Write(e, log);
        }

        /// <summary>Writes the journal's table again and clears the journal; returns what was done.</summary>
        public static string Resume(Action<string> log)
        {
            var e = Pending() ?? throw new InvalidOperationException("Không có lần chuyển đổi nào dở dang.");
            e.Disk = DiskPartitionManagerService.ResolveDisk(e.Disk, e.DiskId, log);
            Write(e, log);
            return $"ổ {e.Disk} → {e.To}";
        }

        private static void Write(Entry e, Action<string> log)
        {
            var plan = LayoutConvert.Decode(e.Plan);
            var (size, sector) = DiskPartitionManagerService.DiskInfo(e.Disk);
            using (var dev = new PhysicalDiskDevice(e.Disk, size, sector))
            {
                Phase("Ghi bảng phân vùng " + e.To);
                dev.CreateDisk(e.To);
                var fresh = dev.GetLayout();
                var table = e.To == "GPT"
                    ? LayoutConvert.BuildGpt(fresh, plan)
                    : LayoutConvert.BuildMbr(BitConverter.ToUInt32(fresh, 8), plan, sector, size);
                dev.SetLayout(table);
            }
            File.Delete(FilePath);
            log($"  ✓ Đã ghi bảng {e.To} với {plan.Count} phân vùng");
        }
    }
}
