namespace SysInfoWpf.Services.Partition;

/// <summary>
/// Plans the partition queue without touching a disk: applies queued operations to copies of the
/// layouts (<see cref="Simulate"/>), checks that each one can run in its order
/// (<see cref="Validate"/>), tidies the order, compiles resize/move/extend/align requests into
/// operations and splits a queue into steps run in Windows and before Windows starts.
/// A partition created by queue entry i is numbered <see cref="CreatedNumber"/>(i) until it exists:
/// -1000 - i, as the page reads it (a number ≤ -1000 is a partition only the queue holds).
/// </summary>
public static class OperationPlanner
{
    private const long MiB = 1048576;
    /// <summary>Partition numbers from here down name partitions the queue creates (SimNo).</summary>
    public const int SimBase = -1000;

    public static int CreatedNumber(int opIndex) => SimBase - opIndex;

    /// <summary>True for a number that names a partition the queue creates.</summary>
    public static bool IsCreated(int partitionNumber) => partitionNumber <= SimBase;

    /// <summary>Queue index of the operation that creates p; -1 for a partition that exists.</summary>
    public static int OpIndexOf(PartInfo? p) => p != null && p.Simulated && IsCreated(p.PartitionNumber) ? SimBase - p.PartitionNumber : -1;

    /// <summary>New space is aligned to 1 MiB: a create starts on a MiB boundary and its size is
    /// whole MiB; a resize's new size is whole MiB.</summary>
    public static void AlignNew(PartitionOperation op)
    {
        if (op.Kind is OpKind.Create or OpKind.Split || op.CreateSize > 0)
        {
            if (op.CreateOffset > 0) op.CreateOffset = PartFmt.AlignUp(op.CreateOffset);
            if (op.CreateSize > 0) op.CreateSize = PartFmt.AlignDown(op.CreateSize);
        }
        if (op.Kind is OpKind.Resize or OpKind.Split && op.NewSize > 0) op.NewSize = PartFmt.AlignDown(op.NewSize);
    }

    // ── simulation ───────────────────────────────────────────────────────

    /// <summary>The layouts as they will be after the queue (copies; the inputs stay as they are).</summary>
    public static List<DiskLayout> Simulate(IEnumerable<DiskLayout> disks, IEnumerable<PartitionOperation> ops)
    {
        var sim = disks.Select(d => d.Clone()).ToList();
        int i = 0;
        foreach (var op in ops) { Apply(sim, op, i, out _); i++; }
        return sim;
    }

    /// <summary>
    /// Every operation that cannot run where it stands in the queue, one line each (empty list:
    /// the queue can run). Each operation is checked against the layout left by the ones before it.
    /// </summary>
    public static List<string> Validate(IEnumerable<DiskLayout> disks, IList<PartitionOperation> ops)
    {
        var errors = new List<string>();
        var sim = disks.Select(d => d.Clone()).ToList();
        for (int i = 0; i < ops.Count; i++)
        {
            if (!Apply(sim, ops[i], i, out var why))
                errors.Add($"#{i + 1} {ops[i].Description}: {why}");
        }
        return errors;
    }

    /// <summary>Applies one operation to the simulated layouts; false with the reason when it cannot run.</summary>
    private static bool Apply(List<DiskLayout> sim, PartitionOperation op, int index, out string why)
    {
        why = "";
        var d = sim.FirstOrDefault(x => x.Number == op.DiskNumber);
        if (d == null) { why = "không có ổ " + op.DiskNumber; return false; }
        if (d.Unsupported.Length > 0 && op.Kind is not (OpKind.DynamicToBasic or OpKind.InitDisk or OpKind.InitGpt or OpKind.InitMbr))
        { why = d.Unsupported; return false; }
        if (d.IsReadOnly) { why = "ổ chỉ đọc"; return false; }

        if (op.IsDiskOp || op.Kind is OpKind.InitGpt or OpKind.InitMbr)
            return ApplyDisk(sim, d, op, out why);

        if (op.Kind == OpKind.Create) return CreateNew(d, op, index, out why);

        var part = d.Parts.FirstOrDefault(p => p.PartitionNumber == op.PartitionNumber && p.Kind != PartKind.Unallocated);
        if (part == null) { why = "không còn phân vùng " + op.PartitionNumber; return false; }

        switch (op.Kind)
        {
            case OpKind.Delete:
                part.Kind = PartKind.Unallocated; part.PartitionNumber = 0; part.Letter = '\0'; part.Label = ""; part.FileSystem = "";
                part.Simulated = true;
                MergeGaps(d);
                return true;
            case OpKind.Format:
            case OpKind.ReformatKeepData:
            case OpKind.ConvertFat:
            case OpKind.ConvertToNtfs:
            case OpKind.NtfsToFat32:
            case OpKind.ChangeClusterKeep:
                if (part.IsProtected && op.Kind == OpKind.Format) { why = "phân vùng hệ thống được bảo vệ"; return false; }
                if (op.Kind == OpKind.ConvertToNtfs) part.FileSystem = "NTFS";
                else if (op.Kind is OpKind.ConvertFat or OpKind.NtfsToFat32) part.FileSystem = "FAT32";
                else if (op.FileSystem.Length > 0) part.FileSystem = op.FileSystem;
                if (op.Kind == OpKind.Format) { part.Label = op.Label; part.FreeBytes = part.Size; }
                part.Simulated = true;
                return true;
            case OpKind.Label: part.Label = op.Label; part.Simulated = true; return true;
            case OpKind.ChangeLetter:
                if (op.NewLetter != 0 && sim.SelectMany(x => x.Parts).Any(p => p != part && p.Letter == op.NewLetter))
                { why = "ký tự " + op.NewLetter + ": đang được dùng"; return false; }
                part.Letter = op.NewLetter; part.Simulated = true; return true;
            case OpKind.SetHidden: part.IsHidden = op.Value != "0" && !op.Value.Equals("false", StringComparison.OrdinalIgnoreCase); part.Simulated = true; return true;
            case OpKind.SetActive:
                if (d.Style != "MBR") { why = "chỉ ổ MBR có phân vùng Active"; return false; }
                // Value "0" unsets the flag (DoActive); setting it clears it on the others.
                if (op.Value == "0") { part.IsActive = false; part.Simulated = true; return true; }
                foreach (var p in d.Parts) p.IsActive = false;
                part.IsActive = true; part.Simulated = true; return true;
            case OpKind.ChangeType:
                if (d.Style == "MBR" && int.TryParse(op.Value, System.Globalization.NumberStyles.HexNumber, null, out int t)) part.MbrType = t;
                else part.GptType = op.Value;
                part.Simulated = true; return true;
            case OpKind.SetMbrKind:
                if (d.Style != "MBR") { why = "chỉ ổ MBR"; return false; }
                var kw = MbrKindWhy(d, part, op.Value == "L");
                if (kw.Length > 0) { why = kw; return false; }
                part.IsLogical = op.Value == "L"; part.Simulated = true; return true;
            case OpKind.CopyPartition:
            {
                var dest = sim.FirstOrDefault(x => x.Number == (op.DestDisk >= 0 ? op.DestDisk : op.DiskNumber));
                var gap = dest?.Parts.FirstOrDefault(g => g.Kind == PartKind.Unallocated && g.Offset <= op.CreateOffset && op.CreateOffset + part.Size <= g.End);
                if (dest == null || gap == null) { why = "vùng đích không còn trống đủ"; return false; }
                var copy = part.Clone();
                copy.DiskNumber = dest.Number; copy.PartitionNumber = CreatedNumber(index); copy.Offset = op.CreateOffset;
                copy.Letter = op.NewLetter; copy.IsBoot = copy.IsSystem = copy.IsActive = false; copy.Simulated = true;
                if (copy.Kind == PartKind.Windows) copy.Kind = PartKind.Data;
                Carve(dest, gap, op.CreateOffset, part.Size, copy);
                return true;
            }
            case OpKind.ChangeSerial: case OpKind.WipePartition: case OpKind.ExtendPastRecovery:
                part.Simulated = true; return true;
            case OpKind.Resize:
                return Resize(d, part, op, out why);
            case OpKind.Split:
                // The kept part shrinks, then the new partition takes the space freed.
                return Resize(d, part, op, out why) && CreateNew(d, op, index, out why);
            case OpKind.Move:
                return Move(d, part, op.CreateOffset, out why);
            case OpKind.Merge:
            {
                var other = d.Parts.FirstOrDefault(p => p.PartitionNumber == op.AuxPartition && p.Kind != PartKind.Unallocated);
                if (other == null) { why = "không còn phân vùng " + op.AuxPartition; return false; }
                var (a, b) = part.Offset < other.Offset ? (part, other) : (other, part);
                if (d.Parts.Any(p => p != a && p != b && p.Kind != PartKind.Unallocated && p.Offset >= a.End && p.End <= b.Offset))
                { why = "hai phân vùng không liền kề"; return false; }
                long end = b.End;
                d.Parts.Remove(other);
                part.Offset = a.Offset; part.Size = end - a.Offset; part.Simulated = true;
                MergeGaps(d);
                return true;
            }
            default:
                part.Simulated = true; return true;
        }
    }

    /// <summary>Carves the partition op creates (Create, or a Split's new part) out of the free
    /// gap holding [CreateOffset, CreateOffset + CreateSize), numbered CreatedNumber(index).</summary>
    private static bool CreateNew(DiskLayout d, PartitionOperation op, int index, out string why)
    {
        why = "";
        long off = op.CreateOffset, size = op.CreateSize;
        if (size < MiB) { why = "kích thước quá nhỏ"; return false; }
        var gap = d.Parts.FirstOrDefault(p => p.Kind == PartKind.Unallocated && p.Offset <= off && off + size <= p.End);
        if (gap == null) { why = "vùng chọn không còn trống"; return false; }
        if (d.Style == "MBR")
        {
            bool logical = gap.IsLogical || op.MbrKind == 2;
            if (!logical && op.MbrKind != 2 && d.MbrSlotsUsed >= 4 && !d.InExtended(off, size))
            { why = "ổ MBR đã đủ 4 phân vùng chính"; return false; }
        }
        if (d.Style == "RAW") { why = "ổ chưa khởi tạo"; return false; }
        Carve(d, gap, off, size, new PartInfo
        {
            DiskNumber = d.Number, PartitionNumber = CreatedNumber(index), Offset = off, Size = size,
            Letter = op.NewLetter, Label = op.Label, FileSystem = op.FileSystem, Kind = PartKind.Data,
            Simulated = true, VolumeSize = size, FreeBytes = size, IsLogical = gap.IsLogical || op.MbrKind == 2,
            MbrType = 7, GptType = d.Style == "GPT" ? "{" + LayoutEntry.BasicData + "}" : "",
        });
        return true;
    }

    private static bool ApplyDisk(List<DiskLayout> sim, DiskLayout d, PartitionOperation op, out string why)
    {
        why = "";
        switch (op.Kind)
        {
            case OpKind.DeleteAll:
            case OpKind.WipeDisk:
                d.Parts.Clear(); d.ExtOffset = d.ExtSize = 0;
                if (d.Style != "RAW" || op.Kind == OpKind.DeleteAll) DiskPartitionManagerService.AddGaps(d);
                return true;
            case OpKind.InitDisk: case OpKind.InitGpt: case OpKind.InitMbr: case OpKind.ConvertStyle:
            {
                if (op.Kind != OpKind.InitDisk && op.Kind != OpKind.InitGpt && op.Kind != OpKind.InitMbr && d.Parts.Any(p => p.Kind != PartKind.Unallocated))
                { why = "ổ còn phân vùng - hãy xóa hết trước khi chuyển kiểu"; return false; }
                var style = op.Kind == OpKind.InitGpt ? "GPT" : op.Kind == OpKind.InitMbr ? "MBR" : op.FileSystem is "GPT" or "MBR" ? op.FileSystem : "GPT";
                if (style == "MBR" && d.Size > 2199023255552L) { why = "ổ lớn hơn 2 TB phải dùng GPT"; return false; }
                d.Style = style; d.Parts.Clear(); d.ExtOffset = d.ExtSize = 0; d.Unsupported = "";
                DiskPartitionManagerService.AddGaps(d);
                return true;
            }
            case OpKind.ConvertKeep:
            case OpKind.Mbr2Gpt:
                if (d.Style == "MBR" && op.Kind == OpKind.Mbr2Gpt) d.Style = "GPT";
                else if (op.Kind == OpKind.ConvertKeep) d.Style = d.Style == "GPT" ? "MBR" : "GPT";
                foreach (var p in d.Parts) { p.IsLogical = false; p.Simulated = true; }
                d.ExtOffset = d.ExtSize = 0;
                return true;
            case OpKind.DynamicToBasic:
                d.Unsupported = ""; return true;
            case OpKind.CopyDisk:
            {
                var dest = sim.FirstOrDefault(x => x.Number == op.DestDisk);
                if (dest == null) { why = "không có ổ đích " + op.DestDisk; return false; }
                if (dest.Number == d.Number) { why = "ổ đích trùng ổ nguồn"; return false; }
                if (dest.IsBoot || dest.IsSystem) { why = "ổ đích là ổ đang chạy Windows"; return false; }
                var layout = CopyLayout(d, op.Value.Split('|')[0] == "os", dest.Size, out why);
                if (why.Length > 0) return false;
                dest.Style = d.Style; dest.ExtOffset = dest.ExtSize = 0;
                dest.Parts = layout.Select(x => { var c = x.src.Clone(); c.DiskNumber = dest.Number; c.Offset = x.off; c.Size = x.size; c.Letter = '\0'; c.Simulated = true; c.IsBoot = c.IsSystem = false; c.IsLogical = false; return c; }).ToList();
                DiskPartitionManagerService.AddGaps(dest);
                return true;
            }
            default:
                return true;   // RebuildBoot and other whole-disk steps keep the layout.
        }
    }

    /// <summary>
    /// Where a disk copy puts each partition on a target of <paramref name="destSize"/> bytes:
    /// from 1 MiB on, one after the other on 1 MiB boundaries, in the source's order with Recovery
    /// last ("os": without data partitions). Partitions keep their size unless the target is too
    /// small: then the Windows partition, then the largest NTFS data partitions, shrink towards
    /// the space their used data needs (RequiredCopySpace). Empty with <paramref name="why"/> when
    /// even that does not fit.
    /// </summary>
    public static List<(PartInfo src, long off, long size)> CopyLayout(DiskLayout src, bool osOnly, long destSize, out string why)
    {
        why = "";
        var parts = src.Parts.Where(p => p.Kind != PartKind.Unallocated && p.PartitionNumber > 0 && (!osOnly || p.Kind != PartKind.Data))
            .OrderBy(p => p.Kind == PartKind.Recovery ? 1 : 0).ThenBy(p => p.Offset).ToList();
        if (src.Style == "MBR" && parts.Count > 4) { why = "bản sao MBR chỉ có 4 phân vùng chính"; return new(); }
        var size = parts.ToDictionary(p => p, p => p.Size);
        long room = PartFmt.AlignDown(destSize - (src.Style == "GPT" ? MiB : 0)) - MiB;
        long deficit = parts.Sum(p => PartFmt.AlignUp(size[p])) - room;
        foreach (var p in parts.Where(p => p.FileSystem == "NTFS" && p.Kind is PartKind.Windows or PartKind.Data)
                     .OrderBy(p => p.Kind == PartKind.Windows ? 0 : 1).ThenByDescending(p => p.Size))
        {
            if (deficit <= 0) break;
            long cut = Math.Min(deficit, PartFmt.AlignDown(p.Size - DiskPartitionWindowsOptimizationService.RequiredCopySpace(p)));
            if (cut <= 0) continue;
            size[p] = PartFmt.AlignDown(p.Size - cut);
            deficit = parts.Sum(x => PartFmt.AlignUp(size[x])) - room;
        }
        if (deficit > 0)
        { why = $"ổ đích nhỏ hơn dữ liệu cần chép (thiếu {PartFmt.Size(deficit)})"; return new(); }
        var list = new List<(PartInfo, long, long)>();
        long off = MiB;
        foreach (var p in parts) { list.Add((p, off, size[p])); off += PartFmt.AlignUp(size[p]); }
        return list;
    }

    private static void Carve(DiskLayout d, PartInfo gap, long off, long size, PartInfo np)
    {
        d.Parts.Remove(gap);
        if (off - gap.Offset >= MiB) d.Parts.Add(new PartInfo { DiskNumber = d.Number, Offset = gap.Offset, Size = off - gap.Offset, Kind = PartKind.Unallocated, IsLogical = gap.IsLogical, Simulated = true });
        if (gap.End - (off + size) >= MiB) d.Parts.Add(new PartInfo { DiskNumber = d.Number, Offset = off + size, Size = gap.End - off - size, Kind = PartKind.Unallocated, IsLogical = gap.IsLogical, Simulated = true });
        d.Parts.Add(np);
        d.Parts.Sort((a, b) => a.Offset.CompareTo(b.Offset));
    }

    /// <summary>Joins neighbouring free gaps (of the same primary/logical kind).</summary>
    private static void MergeGaps(DiskLayout d)
    {
        d.Parts.Sort((a, b) => a.Offset.CompareTo(b.Offset));
        for (int i = d.Parts.Count - 2; i >= 0; i--)
        {
            var a = d.Parts[i]; var b = d.Parts[i + 1];
            if (a.Kind == PartKind.Unallocated && b.Kind == PartKind.Unallocated && a.IsLogical == b.IsLogical && b.Offset - a.End < MiB)
            { a.Size = b.End - a.Offset; d.Parts.RemoveAt(i + 1); }
        }
    }

    /// <summary>Free bytes right after p (up to the next partition) and right before it.</summary>
    private static (long before, long after) Free(DiskLayout d, PartInfo p)
    {
        int i = d.Parts.IndexOf(p);
        long before = i > 0 && d.Parts[i - 1].Kind == PartKind.Unallocated && d.Parts[i - 1].IsLogical == p.IsLogical ? d.Parts[i - 1].Size : 0;
        long after = i >= 0 && i + 1 < d.Parts.Count && d.Parts[i + 1].Kind == PartKind.Unallocated && d.Parts[i + 1].IsLogical == p.IsLogical ? d.Parts[i + 1].Size : 0;
        return (before, after);
    }

    private static bool Resize(DiskLayout d, PartInfo p, PartitionOperation op, out string why)
    {
        why = "";
        long newSize = op.NewSize;
        if (newSize < MiB) { why = "kích thước mới quá nhỏ"; return false; }
        var (before, after) = Free(d, p);
        if (op.ShrinksLeft)
        {
            if (newSize > p.Size) { why = "thu nhỏ từ trái không được lớn hơn"; return false; }
            long end = p.End;
            p.Offset = PartFmt.AlignUp(end - newSize); p.Size = end - p.Offset;
        }
        else if (op.LeftGrow)
        {
            if (newSize - p.Size > before) { why = "không đủ vùng trống bên trái"; return false; }
            long end = p.End; p.Offset = end - newSize; p.Size = newSize;
        }
        else
        {
            if (newSize - p.Size > after) { why = "không đủ vùng trống bên phải"; return false; }
            p.Size = newSize;
        }
        p.Simulated = true;
        RebuildGapsAround(d);
        return true;
    }

    private static bool Move(DiskLayout d, PartInfo p, long newOffset, out string why)
    {
        why = "";
        if (newOffset <= 0 || newOffset % MiB != 0 && newOffset % d.SectorSize != 0) { why = "vị trí mới không hợp lệ"; return false; }
        var (before, after) = Free(d, p);
        if (newOffset < p.Offset - before || newOffset + p.Size > p.End + after) { why = "vị trí mới chồng lên phân vùng khác"; return false; }
        if (!Movable(d, p)) { why = "phân vùng Recovery trên ổ MBR không dời được"; return false; }
        p.Offset = newOffset; p.Simulated = true;
        RebuildGapsAround(d);
        return true;
    }

    /// <summary>Recomputes the free gaps of a disk from its partitions.</summary>
    private static void RebuildGapsAround(DiskLayout d)
    {
        d.Parts.RemoveAll(x => x.Kind == PartKind.Unallocated);
        DiskPartitionManagerService.AddGaps(d);
        foreach (var g in d.Parts.Where(x => x.Kind == PartKind.Unallocated)) g.Simulated = true;
    }

    // ── order ────────────────────────────────────────────────────────────

    /// <summary>
    /// When the queue cannot run in the order given but can with the operations that free space
    /// (delete, shrink, move) placed before those that take it (create, grow), that order is
    /// returned and noted; else the queue as it is.
    /// </summary>
    public static List<PartitionOperation> RepairOrder(IEnumerable<DiskLayout> disks, List<PartitionOperation> ops, List<string> notes)
    {
        var list = disks.ToList();
        if (Validate(list, ops).Count == 0) return ops;
        static int Rank(PartitionOperation o) =>
            o.Kind == OpKind.Delete || o.Kind == OpKind.Resize && o.NewSize > 0 && o.NewSize < o.OldSize ? 0
            : o.Kind == OpKind.Move ? 1 : 2;
        var reordered = Renumber(ops, ops.Select((o, i) => (o, i)).OrderBy(x => x.o.IsDiskOp ? -1 : Rank(x.o)).ThenBy(x => x.i).Select(x => x.o.Clone()).ToList());
        if (Validate(list, reordered).Count > 0) return ops;
        notes.Add(PartitionText.T("Đổi thứ tự: giải phóng dung lượng (xóa / thu nhỏ / dời) trước khi tạo / mở rộng"));
        return reordered;
    }

    /// <summary>
    /// Folds steps that the queue makes pointless: several label, letter or resize edits of one
    /// partition keep only the last (a resize keeps the first's old size), and a partition the
    /// queue creates and later deletes is neither created nor deleted. Each fold is noted. The
    /// result is used only when it still validates.
    /// </summary>
    public static List<PartitionOperation> OptimizeSmart(IEnumerable<DiskLayout> disks, List<PartitionOperation> ops, List<string> notes)
    {
        var list = disks.ToList();
        var outOps = ops.Select(o => o.Clone()).ToList();
        var localNotes = new List<string>();
        // Create … Delete of the same new partition.
        for (int i = 0; i < outOps.Count; i++)
        {
            if (outOps[i].Kind != OpKind.Create) continue;
            int no = CreatedNumber(ops.IndexOf(ops.First(o => o.Id == outOps[i].Id)));
            int del = outOps.FindIndex(i + 1, o => o.Kind == OpKind.Delete && o.DiskNumber == outOps[i].DiskNumber && o.PartitionNumber == no);
            if (del < 0) continue;
            if (outOps.Skip(i + 1).Take(del - i - 1).Any(o => o.PartitionNumber == no || o.AuxPartition == no)) continue;
            localNotes.Add(PartitionText.T("Bỏ cặp tạo rồi xóa cùng một phân vùng mới") + ": " + outOps[i].Description);
            outOps.RemoveAt(del); outOps.RemoveAt(i); i--;
        }
        // Splits of one partition in a row: one shrink to the last kept size, then each new
        // partition created (they keep the splits' ids, so references to them follow).
        for (int i = 0; i < outOps.Count; i++)
        {
            var first = outOps[i];
            if (first.Kind != OpKind.Split) continue;
            int j = i + 1;
            while (j < outOps.Count && outOps[j].Kind == OpKind.Split && outOps[j].DiskNumber == first.DiskNumber && outOps[j].PartitionNumber == first.PartitionNumber) j++;
            if (j - i < 2) continue;
            var run = outOps.GetRange(i, j - i);
            var shrink = run[^1].Clone();
            shrink.Id = Guid.NewGuid().ToString("N")[..8];
            shrink.Kind = OpKind.Resize; shrink.OldSize = first.OldSize; shrink.SourceOffset = first.SourceOffset;
            shrink.CreateOffset = shrink.CreateSize = 0; shrink.NewLetter = '\0'; shrink.Label = "";
            shrink.Description = $"Thu nhỏ {(first.OldLetter != 0 ? first.OldLetter + ":" : "#" + first.PartitionNumber)} {PartFmt.Size(first.OldSize)} → {PartFmt.Size(shrink.NewSize)}";
            var creates = run.Select(o =>
            {
                var c = o.Clone();
                c.Kind = OpKind.Create; c.PartitionNumber = 0; c.OldLetter = '\0'; c.SourceOffset = c.OldSize = c.NewSize = 0;
                return c;
            }).ToList();
            outOps.RemoveRange(i, run.Count);
            outOps.Insert(i, shrink);
            outOps.InsertRange(i + 1, creates);
            localNotes.Add(PartitionText.T("Gộp các lần chia cùng phân vùng thành 1 lần thu nhỏ") + $": {run.Count} → 1 + {creates.Count}");
            i += creates.Count;
        }
        // Repeated edits of one partition: keep the last.
        foreach (var kind in new[] { OpKind.Label, OpKind.ChangeLetter, OpKind.Resize })
        {
            for (int i = outOps.Count - 1; i > 0; i--)
            {
                var last = outOps[i];
                if (last.Kind != kind || last.PartitionNumber <= 0) continue;
                int prev = outOps.FindLastIndex(i - 1, o => o.Kind == kind && o.DiskNumber == last.DiskNumber && o.PartitionNumber == last.PartitionNumber);
                if (prev < 0) continue;
                // Only when nothing in between touches the same disk.
                if (outOps.Skip(prev + 1).Take(i - prev - 1).Any(o => o.DiskNumber == last.DiskNumber)) continue;
                if (kind == OpKind.Resize) { if (last.ShrinksLeft || outOps[prev].ShrinksLeft || last.LeftGrow || outOps[prev].LeftGrow) continue; last.OldSize = outOps[prev].OldSize; }
                localNotes.Add(PartitionText.T("Gộp thao tác lặp lại trên cùng phân vùng") + ": " + last.Description);
                outOps.RemoveAt(prev); i--;
            }
        }
        outOps = Renumber(ops, outOps);
        if (localNotes.Count == 0 || Validate(list, outOps).Count > 0) return ops;
        notes.AddRange(localNotes);
        return outOps;
    }

    /// <summary>
    /// The steps kept when part of <paramref name="all"/> ran (a boot-mode stop, the queue saved
    /// for after the restart), as a queue of their own: copies naming a partition a finished step
    /// created by the number Windows gave it (<paramref name="created"/>), one still to be created
    /// by its step's place among them.
    /// </summary>
    public static List<PartitionOperation> Keep(IList<PartitionOperation> all, IEnumerable<PartitionOperation> kept, IReadOnlyDictionary<int, int> created)
    {
        var after = kept.Select(o => o.Clone()).ToList();
        foreach (var o in after)
        {
            if (created.TryGetValue(o.PartitionNumber, out int n)) o.PartitionNumber = n;
            if (created.TryGetValue(o.AuxPartition, out int a)) o.AuxPartition = a;
        }
        return Renumber(all, after);
    }

    /// <summary>
    /// After reordering or dropping steps, references to partitions the queue creates
    /// (CreatedNumber of the creating step's index) are pointed at that step's new index.
    /// </summary>
    private static List<PartitionOperation> Renumber(IList<PartitionOperation> before, List<PartitionOperation> after)
    {
        var map = new Dictionary<int, int>();
        for (int i = 0; i < before.Count; i++)
        {
            int j = after.FindIndex(o => o.Id == before[i].Id);
            if (j >= 0) map[CreatedNumber(i)] = CreatedNumber(j);
        }
        foreach (var o in after)
        {
            if (IsCreated(o.PartitionNumber) && map.TryGetValue(o.PartitionNumber, out var n)) o.PartitionNumber = n;
            if (IsCreated(o.AuxPartition) && map.TryGetValue(o.AuxPartition, out var a)) o.AuxPartition = a;
        }
        return after;
    }

    // ── compiling requests ───────────────────────────────────────────────

    /// <summary>
    /// Operations that bring p to [newOffset, newOffset + newSize): shrink first (so a move copies
    /// less), then move, then grow. Throws when the target overlaps another partition or is
    /// smaller than <paramref name="minSize"/>.
    /// </summary>
    public static List<PartitionOperation> CompileResizeMove(DiskLayout disk, PartInfo p, long newOffset, long newSize, long minSize)
    {
        newOffset = PartFmt.AlignUp(newOffset); newSize = PartFmt.AlignDown(newSize);
        if (newSize <= 0) throw new InvalidOperationException(PartitionText.T("Kích thước mới không hợp lệ."));
        if (minSize > 0 && newSize < minSize) throw new InvalidOperationException(PartitionText.T("Nhỏ hơn mức tối thiểu Windows cho phép.") + " (" + PartFmt.Size(minSize) + ")");
        var (before, after) = Free(disk, p);
        if (newOffset < p.Offset - before || newOffset + newSize > p.End + after)
            throw new InvalidOperationException(PartitionText.T("Vị trí / kích thước mới chồng lên phân vùng khác."));
        var ops = new List<PartitionOperation>();
        string name = p.LetterText.Length > 0 ? p.LetterText : "#" + p.PartitionNumber;
        PartitionOperation Base(OpKind k) => new()
        {
            Kind = k, DiskNumber = p.DiskNumber, PartitionNumber = p.PartitionNumber, DiskUniqueId = disk.UniqueId,
            OldLetter = p.Letter, SourceOffset = p.Offset, OldSize = p.Size,
        };
        // Experimental: only the left edge of an NTFS volume moves (its end stays): one resize
        // that rewrites the file system's metadata instead of moving the whole partition.
        if (PartitionFeatures.Experimental && p.FileSystem == "NTFS" && newOffset != p.Offset && Math.Abs(newOffset + newSize - p.End) < MiB)
        {
            var e = Base(OpKind.Resize);
            e.NewSize = p.End - newOffset;
            if (newOffset < p.Offset) e.LeftGrow = true; else e.NtfsLeftShrink = true;
            e.Description = $"{(e.LeftGrow ? "Mở rộng" : "Thu nhỏ")} {name} từ trái {PartFmt.Size(p.Size)} → {PartFmt.Size(e.NewSize)} (chỉ sửa metadata NTFS)";
            return new List<PartitionOperation> { e };
        }
        long size = p.Size, off = p.Offset;
        if (newSize < size)
        {
            var r = Base(OpKind.Resize); r.NewSize = newSize;
            r.Description = $"Thu nhỏ {name} {PartFmt.Size(size)} → {PartFmt.Size(newSize)}";
            ops.Add(r); size = newSize;
        }
        if (newOffset != off)
        {
            if (!Movable(disk, p)) throw new InvalidOperationException(PartitionText.T("Phân vùng này không dời được."));
            var m = Base(OpKind.Move); m.CreateOffset = newOffset; m.OldSize = size;
            m.Description = $"Dời {name} {off / MiB} MB → {newOffset / MiB} MB";
            ops.Add(m);
        }
        if (newSize > size)
        {
            var g = Base(OpKind.Resize); g.SourceOffset = newOffset; g.OldSize = size; g.NewSize = newSize;
            g.Description = $"Mở rộng {name} {PartFmt.Size(size)} → {PartFmt.Size(newSize)}";
            ops.Add(g);
        }
        return ops;
    }

    /// <summary>A plan to grow a partition: Feasible with its steps and operations, or the Reason it is not.</summary>
    public sealed class ExtendPlan
    {
        public bool Feasible;
        public string Reason = "";
        public string Summary = "";
        public List<string> Steps = new();
        public List<PartitionOperation> Ops = new();
    }

    /// <summary>
    /// Grows p by <paramref name="extra"/> bytes: from the free space right after it when enough;
    /// else by shrinking the data partition to its right (keeping its used space), moving that
    /// partition right, then growing p.
    /// </summary>
    public static ExtendPlan PlanExtend(DiskLayout disk, PartInfo p, long extra)
    {
        var plan = new ExtendPlan();
        extra = PartFmt.AlignUp(Math.Max(0, extra));
        if (extra <= 0) { plan.Reason = PartitionText.T("Không có gì để mở rộng."); return plan; }
        var (_, after) = Free(disk, p);
        string name = p.LetterText.Length > 0 ? p.LetterText : "#" + p.PartitionNumber;
        if (after >= extra)
        {
            plan.Ops = CompileResizeMove(disk, p, p.Offset, p.Size + extra, 0);
            plan.Steps.Add($"Mở rộng {name} thêm {PartFmt.Size(extra)} từ vùng trống bên phải");
        }
        else
        {
            int i = disk.Parts.IndexOf(p);
            var next = disk.Parts.Skip(i + 1).FirstOrDefault(x => x.Kind != PartKind.Unallocated);
            if (next == null || next.Kind != PartKind.Data && next.Kind != PartKind.Windows)
            { plan.Reason = PartitionText.T("Bên phải không có đủ vùng trống hay phân vùng dữ liệu để lấy thêm."); return plan; }
            long need = extra - after;
            long used = next.UsedBytes >= 0 ? next.UsedBytes : next.Size;
            long nextNew = PartFmt.AlignDown(next.Size - need);
            if (nextNew < used + 64 * MiB)
            { plan.Reason = PartitionText.T("Phân vùng bên phải không đủ dung lượng trống để nhường."); return plan; }
            var work = disk.Clone();
            var wNext = work.Parts.First(x => x.PartitionNumber == next.PartitionNumber && x.Kind != PartKind.Unallocated);
            var shrink = CompileResizeMove(work, wNext, wNext.Offset, nextNew, 0);
            foreach (var o in shrink) Apply(new List<DiskLayout> { work }, o, -1, out _);
            wNext = work.Parts.First(x => x.PartitionNumber == next.PartitionNumber && x.Kind != PartKind.Unallocated);
            var move = CompileResizeMove(work, wNext, wNext.Offset + need, wNext.Size, 0);
            foreach (var o in move) Apply(new List<DiskLayout> { work }, o, -1, out _);
            var wp = work.Parts.First(x => x.PartitionNumber == p.PartitionNumber && x.Kind != PartKind.Unallocated);
            var grow = CompileResizeMove(work, wp, wp.Offset, wp.Size + extra, 0);
            plan.Ops.AddRange(shrink); plan.Ops.AddRange(move); plan.Ops.AddRange(grow);
            string nn = next.LetterText.Length > 0 ? next.LetterText : "#" + next.PartitionNumber;
            plan.Steps.Add($"Thu nhỏ {nn} bớt {PartFmt.Size(need)}");
            plan.Steps.Add($"Dời {nn} sang phải {PartFmt.Size(need)}");
            plan.Steps.Add($"Mở rộng {name} thêm {PartFmt.Size(extra)}");
        }
        plan.Feasible = true;
        plan.Summary = $"{name}: {PartFmt.Size(p.Size)} → {PartFmt.Size(p.Size + extra)} ({plan.Ops.Count} thao tác)";
        return plan;
    }

    /// <summary>A Recovery partition on an MBR disk stays where it is (Windows RE finds it by position); free space does not move.</summary>
    public static bool Movable(DiskLayout? disk, PartInfo p) =>
        p.Kind != PartKind.Unallocated && !(p.Kind == PartKind.Recovery && disk?.Style == "MBR");

    /// <summary>Why a new MBR partition cannot go to [off, off + len): "" when it can. kind 0 =
    /// Windows' choice, 1 = primary, 2 = logical.</summary>
    public static string MbrPlace(DiskLayout disk, long off, long len, PartInfo? skip, out bool logical, out bool newContainer, out long containerOffset)
        => MbrPlace(disk, off, len, skip, out logical, out newContainer, out containerOffset, out _, 0);

    /// <summary>
    /// As above, with the offset of the EBR a logical partition needs (one sector before it) and
    /// the kind asked for. A logical partition lies in the extended container, or in a new one
    /// when no container exists and a primary slot is free for it.
    /// </summary>
    public static string MbrPlace(DiskLayout disk, long off, long len, PartInfo? skip, out bool logical, out bool newContainer, out long containerOffset, out long ebr, int kind)
    {
        logical = false; newContainer = false; containerOffset = 0; ebr = 0;
        if (disk.Style != "MBR") return "";
        int primaries = disk.Parts.Count(p => p.Kind != PartKind.Unallocated && !p.IsLogical && p != skip);
        int slots = primaries + (disk.HasExtended ? 1 : 0);
        if (off + len > 2199023255552L) return PartitionText.T("MBR chỉ đánh địa chỉ 2 TB đầu ổ.");
        bool inExt = disk.InExtended(off, len);
        if (kind == 1 || (kind == 0 && !inExt && slots < 4))
        {
            if (inExt) return PartitionText.T("Vùng này nằm trong Extended - chỉ tạo được ổ logic.");
            if (slots >= 4) return PartitionText.T("Ổ MBR đã đủ 4 mục chính.");
            return "";
        }
        logical = true;
        int sector = Math.Max(512, disk.SectorSize);
        ebr = off - sector;
        if (inExt)
        {
            if (ebr < disk.ExtOffset) return PartitionText.T("Không đủ chỗ cho EBR trước ổ logic.");
            containerOffset = disk.ExtOffset;
            return "";
        }
        if (disk.HasExtended) return PartitionText.T("Ổ logic phải nằm trong vùng Extended hiện có.");
        if (slots >= 4) return PartitionText.T("Ổ MBR đã đủ 4 mục chính - không tạo được vùng Extended.");
        newContainer = true;
        containerOffset = PartFmt.AlignDown(Math.Max(MiB, off - MiB));
        ebr = containerOffset;
        return "";
    }

    /// <summary>Why p cannot become logical (<paramref name="logical"/>) or primary; "" when it can.</summary>
    public static string MbrKindWhy(DiskLayout disk, PartInfo p, bool logical)
    {
        if (disk.Style != "MBR") return PartitionText.T("Chỉ ổ MBR có phân vùng chính / logic.");
        if (logical)
        {
            if (p.IsLogical) return PartitionText.T("Đã là ổ logic.");
            if (p.IsActive || p.IsBoot || p.IsSystem || p.Kind == PartKind.Windows) return PartitionText.T("Phân vùng khởi động phải là phân vùng chính.");
            if (disk.HasExtended)
            {
                bool touches = Math.Abs(p.End - disk.ExtOffset) < MiB || Math.Abs(p.Offset - (disk.ExtOffset + disk.ExtSize)) < MiB;
                if (!touches) return PartitionText.T("Chỉ đổi được phân vùng nằm sát vùng Extended.");
            }
            var (before, _) = Free(disk, p);
            if (before < Math.Max(512, disk.SectorSize) && !(disk.HasExtended && p.Offset >= disk.ExtOffset))
                return PartitionText.T("Không có chỗ trống trước phân vùng cho EBR.");
            return "";
        }
        if (!p.IsLogical) return PartitionText.T("Đã là phân vùng chính.");
        var logicals = disk.Parts.Where(x => x.IsLogical && x.Kind != PartKind.Unallocated).OrderBy(x => x.Offset).ToList();
        if (logicals.Count > 1 && p != logicals[0] && p != logicals[^1]) return PartitionText.T("Chỉ đổi được ổ logic đầu hoặc cuối vùng Extended.");
        int primaries = disk.Parts.Count(x => x.Kind != PartKind.Unallocated && !x.IsLogical);
        if (primaries + (logicals.Count > 1 ? 1 : 0) >= 4) return PartitionText.T("Ổ MBR đã đủ 4 mục chính.");
        return "";
    }

    /// <summary>A move of p to the next 1 MiB boundary (free space after it permitting), or why not.</summary>
    public static (PartitionOperation? op, string why) CompileAlign(DiskLayout? disk, PartInfo p)
    {
        if (disk == null) return (null, PartitionText.T("Không có ổ."));
        if (p.Offset % MiB == 0) return (null, PartitionText.T("Phân vùng đã căn 1 MB - không cần căn lại."));
        if (!Movable(disk, p) || p.IsProtected) return (null, PartitionText.T("Phân vùng hệ thống này không dời được."));
        long target = PartFmt.AlignUp(p.Offset);
        var (_, after) = Free(disk, p);
        if (target + p.Size > p.End + after) return (null, PartitionText.T("Không đủ vùng trống phía sau để căn 1 MB."));
        var op = new PartitionOperation
        {
            Kind = OpKind.Move, DiskNumber = p.DiskNumber, PartitionNumber = p.PartitionNumber, DiskUniqueId = disk.UniqueId,
            OldLetter = p.Letter, SourceOffset = p.Offset, OldSize = p.Size, CreateOffset = target,
            Description = $"Căn 1 MB {(p.LetterText.Length > 0 ? p.LetterText : "#" + p.PartitionNumber)} ({p.Offset / 1024} KB → {target / MiB} MB)",
        };
        return (op, "");
    }

    /// <summary>
    /// A shrink from the left of a volume that is locked or holds a pagefile, as two steps
    /// Windows and the boot runner can do: shrink from the right to the new size, then move the
    /// partition to where the left edge was meant to go.
    /// </summary>
    public static List<PartitionOperation> ExpandLeftShrink(PartitionOperation op)
    {
        long newOffset = PartFmt.AlignUp(op.SourceOffset + op.OldSize - op.NewSize);
        var shrink = op.Clone();
        shrink.Id = Guid.NewGuid().ToString("N")[..8];
        shrink.Kind = OpKind.Resize; shrink.NtfsLeftShrink = false; shrink.MetadataOnly = false;
        shrink.Description = op.Description + " (1/2: " + PartitionText.T("thu nhỏ") + ")";
        var move = op.Clone();
        move.Id = Guid.NewGuid().ToString("N")[..8];
        move.Kind = OpKind.Move; move.NtfsLeftShrink = false; move.MetadataOnly = false;
        move.CreateOffset = newOffset; move.OldSize = op.NewSize; move.NewSize = 0;
        move.Description = op.Description + " (2/2: " + PartitionText.T("dời") + ")";
        return new List<PartitionOperation> { shrink, move };
    }

    /// <summary>
    /// A grow to the left of a volume that cannot be locked, as the steps Windows can do: move the
    /// partition to the new start, then grow it on the right to the new size.
    /// </summary>
    public static List<PartitionOperation> ExpandLeftGrow(PartitionOperation op)
    {
        long newOffset = op.SourceOffset + op.OldSize - op.NewSize;
        var move = op.Clone();
        move.Id = Guid.NewGuid().ToString("N")[..8];
        move.Kind = OpKind.Move; move.LeftGrow = false; move.CreateOffset = newOffset; move.NewSize = 0;
        move.Description = op.Description + " (1/2: " + PartitionText.T("dời") + ")";
        var grow = op.Clone();
        grow.Id = Guid.NewGuid().ToString("N")[..8];
        grow.LeftGrow = false; grow.SourceOffset = newOffset;
        grow.Description = op.Description + " (2/2: " + PartitionText.T("mở rộng") + ")";
        return new List<PartitionOperation> { move, grow };
    }

    /// <summary>Steps split by where they run: Pre in Windows before the restart, Boot before
    /// Windows starts, Post in Windows afterwards. Why holds the reason by op id.</summary>
    public sealed class BootPlan
    {
        public List<PartitionOperation> Pre = new();
        public List<PartitionOperation> Boot = new();
        public List<PartitionOperation> Post = new();
        public Dictionary<string, string> Why = new();
        public string Error = "";
        /// <summary>A boot step moves data (takes long; power must not fail).</summary>
        public bool Hard;
        public bool Any => Boot.Count > 0;
        public List<PartitionOperation> All => Pre.Concat(Boot).Concat(Post).ToList();
    }

    /// <summary>
    /// The first operation that must run before Windows starts opens the boot part: what comes
    /// before it runs first in Windows; it and the following shrinks and moves run at boot; the
    /// rest after the restart. A later step that again needs the boot runner is an Error (one
    /// restart per apply).
    /// </summary>
    public static BootPlan PlanBoot(IEnumerable<DiskLayout> disks, IList<PartitionOperation> ops,
        Func<PartitionOperation, string> needsBoot, Func<PartitionOperation, bool> isHard, int bootDisk)
    {
        var plan = new BootPlan();
        var unsplit = ops.ToList();
        int first = -1;
        for (int i = 0; i < ops.Count; i++)
        {
            // A left grow of a volume whose move needs the boot runner (in use, pagefile) keeps
            // today's path: the move at boot, then the grow (as the view splits a left shrink).
            var split = ops[i].LeftGrow ? ExpandLeftGrow(ops[i]) : null;
            if (split != null && needsBoot(split[0]).Length > 0) { ops.RemoveAt(i); ops.Insert(i, split[1]); ops.Insert(i, split[0]); }
            // A left-edge metadata edit runs in Windows on the locked volume (or falls back to
            // the executor's own move steps), never at boot.
            var why = ops[i].LeftGrow || ops[i].NtfsLeftShrink ? "" : needsBoot(ops[i]);
            if (why.Length == 0) continue;
            plan.Why[ops[i].Id] = why;
            if (first < 0) first = i;
        }
        // A split lengthens the queue: steps naming a partition it creates follow their step.
        if (ops.Count > unsplit.Count) { var re = Renumber(unsplit, ops.Select(o => o.Clone()).ToList()); for (int j = 0; j < re.Count; j++) ops[j] = re[j]; }
        if (first < 0) return plan;   // nothing needs the boot runner: the queue runs as it is
        plan.Pre.AddRange(ops.Take(first));
        int k = first;
        for (; k < ops.Count; k++)
        {
            var o = ops[k];
            bool bootable = o.Kind == OpKind.Move && !o.MetadataOnly || o.Kind == OpKind.Resize && o.NewSize > 0 && o.NewSize < o.OldSize;
            if (!bootable) break;
            plan.Boot.Add(o);
        }
        plan.Post.AddRange(ops.Skip(k));
        var late = plan.Post.FirstOrDefault(o => plan.Why.ContainsKey(o.Id));
        if (late != null)
            plan.Error = PartitionText.T("Thao tác cần chạy trước khi Windows khởi động nằm sau một thao tác chỉ chạy được trong Windows") + ": " + late.Description;
        plan.Hard = plan.Boot.Any(isHard);
        return plan;
    }

    /// <summary>
    /// Why a partition cannot take [offset, offset + length) on a disk of diskSize bytes next to
    /// the other entries <paramref name="seen"/> (offset, length, number): "" when it can.
    /// </summary>
    public static string CheckDestination(IEnumerable<(long s, long l, int n)> seen, long diskSize, long offset, long length, int pn)
    {
        if (offset <= 0 || length <= 0) return PartitionText.T("Vị trí / kích thước không hợp lệ.");
        if (diskSize > 0 && offset + length > diskSize) return PartitionText.T("Vượt quá cuối ổ.");
        foreach (var (s, l, n) in seen)
            if (n != pn && l > 0 && offset < s + l && s < offset + length)
                return PartitionText.T("Chồng lên phân vùng khác.") + $" ({s / MiB} MB, {PartFmt.Size(l)})";
        return "";
    }

    /// <summary>Windows basic data (GPT) or a FAT/NTFS/exFAT MBR type, hidden twins included.</summary>
    public static bool IsWindowsDataType(string gptType, int mbrType)
    {
        if (!string.IsNullOrEmpty(gptType))
            return string.Equals(gptType.Trim('{', '}'), LayoutEntry.BasicData.ToString(), StringComparison.OrdinalIgnoreCase);
        return (mbrType & ~0x10) is 0x01 or 0x04 or 0x06 or 0x07 or 0x0B or 0x0C or 0x0E;
    }
}
