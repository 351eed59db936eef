using SysInfoWpf.Services;
using SysInfoWpf.Services.Partition;
using Xunit;
using static SysInfoWpf.Tests.DiskTests;

namespace SysInfoWpf.Tests;

// Partition manager: the planner and executor rules the partition tab, its dialogs and
// --partition-suite rest on (split, active, logical, queued numbering, re-check, log lines).
public class PartitionJobsTests
{
    private const long MiB = 1048576, GiB = 1024 * MiB;
    /// <summary>Disk numbers no machine has: an executor step here can never reach a real disk.</summary>
    private const int NoDisk = 90001, NoDisk2 = 90002;

    /// <summary>A split as ResizeDialog queues it: keep <paramref name="keep"/>, the rest becomes a new partition.</summary>
    private static PartitionOperation Split(PartInfo p, long keep, char letter) => new()
    {
        Kind = OpKind.Split, DiskNumber = 1, PartitionNumber = p.PartitionNumber, OldSize = p.Size, NewSize = keep,
        OldLetter = p.Letter, SourceOffset = p.Offset, CreateOffset = p.Offset + keep, CreateSize = p.End - p.Offset - keep,
        NewLetter = letter, Label = "N" + letter, FileSystem = "NTFS", Description = "split " + letter,
    };

    [Fact]
    public void Split_SimulatesTheKeptPartAndTheNewPartition()
    {
        // Part 2 starts at 1 MiB and spans 8 GiB. Keeping 6 GiB leaves a new 2 GiB partition at 1
        // MiB + 6 GiB, with label "N" plus its letter.
        var disk = Disk("GPT", Part(2, 1, 8192));
        var sim = OperationPlanner.Simulate(new[] { disk }, new[] { Split(disk.Parts[0], 6 * GiB, 'E') })[0];
        Assert.Equal(6 * GiB, sim.Parts.Single(p => p.PartitionNumber == 2).Size);
        var made = sim.Parts.Single(p => p.PartitionNumber == OperationPlanner.CreatedNumber(0));
        Assert.Equal((MiB + 6 * GiB, 2 * GiB, 'E', "NE"), (made.Offset, made.Size, made.Letter, made.Label));
    }

    [Fact]
    public void Splits_OfOnePartitionFoldIntoOneShrinkAndTheCreates()
    {
        // As the suite's split step: 8 → 6 → 4.5 → 3.5 GiB, each split queued on the simulated layout.
        var disk = Disk("GPT", Part(2, 1, 8192));
        var ops = new List<PartitionOperation>();
        // Each split is built from the layout simulated so far. The new partitions are 2, 1.5 and
        // 1 GiB, and partition 2 ends at 3.5 GiB.
        foreach (var (keep, letter) in new[] { (6 * GiB, 'E'), (9 * GiB / 2, 'F'), (7 * GiB / 2, 'G') })
            ops.Add(Split(OperationPlanner.Simulate(new[] { disk }, ops)[0].Parts.Single(p => p.PartitionNumber == 2), keep, letter));
        var notes = new List<string>();
        var opt = OperationPlanner.OptimizeSmart(new[] { disk }, ops, notes);
        // The three shrinks of one partition fold into a single Resize from 8 to 3.5 GiB, followed
        // by the three creates. Notes gets one line for the fold.
        Assert.Equal(new[] { OpKind.Resize, OpKind.Create, OpKind.Create, OpKind.Create }, opt.Select(o => o.Kind));
        Assert.Equal((8 * GiB, 7 * GiB / 2), (opt[0].OldSize, opt[0].NewSize));
        Assert.Empty(OperationPlanner.Validate(new[] { disk }, opt));
        Assert.Single(notes);
    }

    [Fact]
    public void SetActive_ValueZeroUnsetsAndOneMovesTheFlag()
    {
        var disk = Disk("MBR", Part(1, 1, 100), Part(2, 101, 100, 'E'));
        disk.Parts.First(p => p.PartitionNumber == 1).IsActive = true;
        PartitionOperation Active(int n, string v) => new() { Kind = OpKind.SetActive, DiskNumber = 1, PartitionNumber = n, Value = v, Description = "active" };
        // Value "0" clears the active flag. Value "1" on partition 2 moves it, so at most one
        // partition stays active.
        var unset = OperationPlanner.Simulate(new[] { disk }, new[] { Active(1, "0") })[0];
        Assert.DoesNotContain(unset.Parts, p => p.IsActive);
        var moved = OperationPlanner.Simulate(new[] { disk }, new[] { Active(2, "1") })[0];
        Assert.Equal(2, moved.Parts.Single(p => p.IsActive).PartitionNumber);
    }

    [Fact]
    public void SetMbrKind_ReadsTheLogicalOrPrimaryValueTheMenuQueues()
    {
        var disk = Disk("MBR", Part(1, 1, 100), Part(2, 200, 100, 'E'));
        var op = new PartitionOperation { Kind = OpKind.SetMbrKind, DiskNumber = 1, PartitionNumber = 2, Value = "L", Description = "logical" };
        Assert.Empty(OperationPlanner.Validate(new[] { disk }, new[] { op }));
        Assert.True(OperationPlanner.Simulate(new[] { disk }, new[] { op })[0].Parts.Single(p => p.PartitionNumber == 2).IsLogical);
        op.Value = "P";   // already primary: refused
        // Value "L" makes the partition logical. Asking for "P" on a primary partition gives one
        // validation error.
        Assert.Single(OperationPlanner.Validate(new[] { disk }, new[] { op }));
    }

    [Fact]
    public void QueuedPartitions_AreNumberedFromMinus1000AsThePageRemovesThem()
    {
        var disk = Disk("GPT", Part(1, 1, 1024));
        var ops = new[]
        {
            new PartitionOperation { Kind = OpKind.Label, DiskNumber = 1, PartitionNumber = 1, Label = "A", Description = "label" },
            new PartitionOperation { Kind = OpKind.Create, DiskNumber = 1, CreateOffset = 2 * GiB, CreateSize = GiB, Description = "new" },
        };
        var made = OperationPlanner.Simulate(new[] { disk }, ops)[0].Parts.Single(p => p.Simulated && p.Offset == 2 * GiB);
        // DoDelete takes a number ≤ -1000 as "only in the queue" and removes entry -1000 - number.
        Assert.True(made.PartitionNumber <= -1000);
        // CreatedNumber(i) equals -1000 - i, so -1000 - number gives back the index of the queued
        // create. Here the create is op 1, so the number is -1001.
        Assert.Equal(1, -1000 - made.PartitionNumber);
        Assert.Equal(1, OperationPlanner.OpIndexOf(made));
    }

    [Fact]
    public void Executor_RefusesAPartitionThatMovedOrChangedLetterSinceQueued()
    {
        var op = new PartitionOperation { Kind = OpKind.Label, DiskNumber = 1, PartitionNumber = 3, OldLetter = 'E', SourceOffset = 100 * MiB };
        // The tuple is (offset, size, letter). Letters compare without case, so 'e' against 'E' is
        // unchanged and gives "".
        Assert.Equal("", DiskPartitionExecutor.Changed(op, (100 * MiB, GiB, 'e')));
        Assert.NotEqual("", DiskPartitionExecutor.Changed(op, (101 * MiB, GiB, 'E')));
        Assert.NotEqual("", DiskPartitionExecutor.Changed(op, (100 * MiB, GiB, 'G')));
        // A partition that can no longer be found reads as all zeros, and that also counts as
        // changed.
        Assert.NotEqual("", DiskPartitionExecutor.Changed(op, (0, 0, '\0')));
    }

    [Fact]
    public void Executor_LogsStepsAsTheSuiteWaitsForThem_RequeuesWhatDidNotRun_AndStopsOnCancel()
    {
        var lines = new List<string>();
        // Step 1 has nothing to do and passes; step 2, a create, fails here; step 3 edits what step 2 creates.
        var ops = new List<PartitionOperation>
        {
            new() { Kind = OpKind.ChangeLetter, DiskNumber = NoDisk, PartitionNumber = 2, Description = "a" },
            new() { Kind = OpKind.Create, DiskNumber = NoDisk, CreateOffset = GiB, CreateSize = GiB, Description = "b" },
            new() { Kind = OpKind.Label, DiskNumber = NoDisk, PartitionNumber = OperationPlanner.CreatedNumber(1), Label = "N", Description = "c" },
        };
        // Run returns false when any step fails. Each step logs "▶" when it starts and "✔" when it
        // succeeds; the failing step's "✖" line comes last.
        Assert.False(DiskPartitionExecutor.Run(ops, lines.Add));
        Assert.Equal(new[] { "▶ Bước 1/3: a", "✔ Bước 1/3: a", "▶ Bước 2/3: b" }, lines.Take(3));
        Assert.StartsWith("✖ Lỗi Bước 2/3:", lines[^1]);
        var ap = new ApplyProgress(3);
        lines.ForEach(ap.Feed);
        // ApplyProgress rebuilds each step's state from the log lines alone. NotDone keeps only
        // steps that did not finish.
        var kept = ap.NotDone(ops);
        Assert.Equal(ops.Skip(1), kept);   // after Apply only what did not finish is queued again,
        // The label named CreatedNumber(1) in the old queue. In the kept queue the create is at
        // index 0, so the label must name CreatedNumber(0).
        Assert.Equal(OperationPlanner.CreatedNumber(0), kept[1].PartitionNumber);   // naming the create at its place there
        lines.Clear();
        using var cts = new CancellationTokenSource();
        cts.Cancel();
        // With the token already cancelled, nothing runs and a single "⏹" line is logged. Its step
        // numbers count the kept queue, so they read 1/2.
        Assert.False(DiskPartitionExecutor.Run(kept, lines.Add, cts.Token));
        Assert.StartsWith("⏹", Assert.Single(lines));
        Assert.Contains("Bước 1/2", lines[0]);
    }

    [Fact]
    public void LeftEdgeDrag_OfNtfsWithExperimentalOnIsOneMetadataResize()
    {
        // This flag is process-wide and must be turned off before the last assert, which checks
        // the behaviour without it.
        PartitionFeatures.SetForTest(true);
        var disk = Disk("GPT", Part(2, 2048, 4096, 'E'));
        var p = disk.Parts.Single(x => x.PartitionNumber == 2);
        // Partition 2 covers 2 GiB to 6 GiB. Pulling its start to 1 GiB gives 5 GiB as one
        // LeftGrow Resize. Moving the start to 3 GiB gives a 3 GiB NtfsLeftShrink.
        var grow = Assert.Single(OperationPlanner.CompileResizeMove(disk, p, 1024 * MiB, p.End - 1024 * MiB, 0));
        Assert.Equal((OpKind.Resize, true, false, 5 * GiB, 4 * GiB, 2 * GiB), (grow.Kind, grow.LeftGrow, grow.NtfsLeftShrink, grow.NewSize, grow.OldSize, grow.SourceOffset));
        var shrink = Assert.Single(OperationPlanner.CompileResizeMove(disk, p, 3 * GiB, p.End - 3 * GiB, 0));
        Assert.Equal((true, false, 3 * GiB), (shrink.NtfsLeftShrink, shrink.LeftGrow, shrink.NewSize));
        Assert.Equal(GiB, OperationPlanner.Simulate(new[] { disk }, new[] { grow })[0].Parts.Single(x => x.PartitionNumber == 2).Offset);
        Assert.Equal(3 * GiB, OperationPlanner.Simulate(new[] { disk }, new[] { shrink })[0].Parts.Single(x => x.PartitionNumber == 2).Offset);
        // Run in Windows on the locked volume, never scheduled for boot; a volume whose move must wait
        // for the restart grows as today (the move at boot, then the grow); without the switch, a move.
        Assert.False(OperationPlanner.PlanBoot(new[] { disk }, new List<PartitionOperation> { shrink }, _ => "locked", _ => true, 0).Any);
        var plan = OperationPlanner.PlanBoot(new[] { disk }, new List<PartitionOperation> { grow }, o => o.Kind == OpKind.Move ? "locked" : "", _ => true, 0);
        // When only the move is locked, the boot phase moves the partition to 1 GiB and the post
        // phase grows it to 5 GiB.
        Assert.Equal((OpKind.Move, GiB, OpKind.Resize, 5 * GiB), (Assert.Single(plan.Boot).Kind, plan.Boot[0].CreateOffset, Assert.Single(plan.Post).Kind, plan.Post[0].NewSize));
        PartitionFeatures.SetForTest(false);
        // With the experimental switch off, the same drag compiles to ops that include a Move.
        Assert.Contains(OperationPlanner.CompileResizeMove(disk, p, 1024 * MiB, p.End - 1024 * MiB, 0), o => o.Kind == OpKind.Move);
    }

    [Fact]
    public void LeftGrowSplitForBoot_KeepsALaterStepNamingTheQueuesNewPartition()
    {
        var disk = Disk("GPT", Part(2, 2048, 4096, 'E'));
        var ops = new List<PartitionOperation>
        {
            new() { Kind = OpKind.Resize, LeftGrow = true, DiskNumber = 1, PartitionNumber = 2, SourceOffset = 2 * GiB, OldSize = 4 * GiB, NewSize = 5 * GiB, Description = "g" },
            new() { Kind = OpKind.Create, DiskNumber = 1, CreateOffset = 10 * GiB, CreateSize = GiB, FileSystem = "NTFS", Description = "c" },
            new() { Kind = OpKind.Label, DiskNumber = 1, PartitionNumber = OperationPlanner.CreatedNumber(1), Label = "N", Description = "l" },
        };
        // The left grow is split into a boot Move and a post Resize, giving 4 ops. The create
        // shifts to index 2, so the label must be renamed to keep naming it; the simulation proves
        // this by finding "N" at 10 GiB.
        var plan = OperationPlanner.PlanBoot(new[] { disk }, ops, o => o.Kind == OpKind.Move ? "locked" : "", _ => true, 0);
        Assert.Equal(4, plan.All.Count);
        Assert.Empty(OperationPlanner.Validate(new[] { disk }, plan.All));
        Assert.Equal(10 * GiB, OperationPlanner.Simulate(new[] { disk }, plan.All)[0].Parts.Single(p => p.Label == "N").Offset);
    }

    [Fact]
    public void CopyDisk_LaysASmallerTargetOutWithWindowsShrunkAndRecoveryLast()
    {
        PartInfo Sys(int n, long off, long size, PartKind k) => new() { DiskNumber = 1, PartitionNumber = n, Offset = off * MiB, Size = size * MiB, Kind = k };
        var win = Part(4, 717, 60 * 1024, 'C');
        // The Windows partition is 60 GiB with 40 GiB free, so 20 GiB is in use.
        win.Kind = PartKind.Windows; win.VolumeSize = win.Size; win.FreeBytes = win.Size - 20 * GiB;
        var src = Disk("GPT", Sys(1, 1, 100, PartKind.Esp), Sys(2, 101, 16, PartKind.Msr), Sys(3, 117, 600, PartKind.Recovery), win, Part(5, 62 * 1024, 30 * 1024, 'D'));
        // The source layout is ESP, MSR, Recovery, Windows, then D. The copy drops D, puts
        // Recovery after Windows, and fits everything on a 40 GiB target.
        var layout = OperationPlanner.CopyLayout(src, true, 40 * GiB, out var why);
        Assert.Equal("", why);
        Assert.Equal(new[] { PartKind.Esp, PartKind.Msr, PartKind.Windows, PartKind.Recovery }, layout.Select(x => x.src.Kind));
        Assert.Equal((MiB, 100 * MiB), (layout[0].off, layout[0].size));
        // Windows is shrunk below its source size but not under used space plus 10 %, which is 22
        // GiB.
        Assert.InRange(layout[2].size, 22 * GiB, win.Size - 1);
        Assert.Equal(40 * GiB - MiB, layout[3].off + layout[3].size);   // the GPT backup keeps its last MiB
        // A 16 GiB target cannot hold 22 GiB, so the layout is empty and why explains the reason.
        Assert.Empty(OperationPlanner.CopyLayout(src, true, 16 * GiB, out why));   // under used space + 10 %
        Assert.NotEqual("", why);
    }

    [Fact]
    public void Executor_RunsAQueueOverTwoDisksAsOneSequencePerDisk_AndRequeuesWhatDidNotRun()
    {
        var lines = new List<string>();
        // Letter steps with nothing to do pass here; disk 1 holds steps 1 and 3, disk 2 step 2.
        var ops = new List<PartitionOperation>
        {
            new() { Kind = OpKind.ChangeLetter, DiskNumber = NoDisk, PartitionNumber = 2, Description = "a" },
            new() { Kind = OpKind.ChangeLetter, DiskNumber = NoDisk2, PartitionNumber = 1, Description = "b" },
            new() { Kind = OpKind.ChangeLetter, DiskNumber = NoDisk, PartitionNumber = 3, Description = "c" },
        };
        // Ops are grouped by disk and each disk's steps run in queue order. The first log line
        // lists the disks in their order.
        Assert.True(DiskPartitionExecutor.Run(ops, lines.Add));
        Assert.Equal($"⇉ Chạy song song trên 2 ổ: Ổ {NoDisk}, Ổ {NoDisk2}", lines[0]);
        Assert.True(lines.IndexOf("✔ Bước 1/3: a") < lines.IndexOf("▶ Bước 3/3: c"));
        var ap = new ApplyProgress(3);
        lines.ForEach(ap.Feed);
        Assert.All(ap.States, s => Assert.Equal(OpRunState.Done, s));
        // Disk 2's create fails here: its later step stays queued, naming the create at its place there.
        ops[1] = new() { Kind = OpKind.Create, DiskNumber = NoDisk2, CreateOffset = GiB, CreateSize = GiB, Description = "b" };
        ops[2] = new() { Kind = OpKind.Label, DiskNumber = NoDisk2, PartitionNumber = OperationPlanner.CreatedNumber(1), Label = "N", Description = "c" };
        lines.Clear();
        Assert.False(DiskPartitionExecutor.Run(ops, lines.Add));
        ap = new ApplyProgress(3);
        lines.ForEach(ap.Feed);
        var kept = ap.NotDone(ops);
        // Only disk 2 failed. Its create and the label after it end the kept queue, and disk 1's
        // finished steps are dropped.
        Assert.Equal(ops.Skip(1), kept.Skip(kept.Count - 2));
        // The label must still name the create by its index in the kept queue.
        Assert.Equal(OperationPlanner.CreatedNumber(kept.IndexOf(ops[1])), ops[2].PartitionNumber);
    }

    [Fact]
    public void Executor_RunsInOrderWhenAKeepDataStepsTempDriveIsOnAnotherDiskOfTheQueue()
    {
        var ops = new List<PartitionOperation>
        {
            new() { Kind = OpKind.ConvertFat, DiskNumber = NoDisk, PartitionNumber = 2, OldLetter = 'D', AuxLetter = 'E', Description = "a" },
            new() { Kind = OpKind.Format, DiskNumber = NoDisk2, PartitionNumber = 1, Description = "b" },
        };
        // The ConvertFat step borrows drive E. When E is on another disk in the queue, disks are
        // not run in parallel and the queue runs in order.
        Assert.Empty(DiskPartitionExecutor.ParallelDisks(ops, l => l == 'E' ? NoDisk2 : NoDisk));
        // A temp drive on a disk the queue leaves alone keeps the disks at once.
        Assert.Equal(new[] { NoDisk, NoDisk2 }, DiskPartitionExecutor.ParallelDisks(ops, l => l == 'E' ? 7 : NoDisk));
    }

    [Fact]
    public void BootModeStop_KeepsAQueueThatValidatesAndNamesTheSamePartitions()
    {
        var disk = Disk("GPT", Part(2, 1, 8192));
        disk.Number = NoDisk;
        disk.Parts.ForEach(p => p.DiskNumber = NoDisk);
        // Pre: a step with nothing to do, a create (fails here); boot: a shrink; post: a create, a label of it and one of the pre create.
        var all = new List<PartitionOperation>
        {
            new() { Kind = OpKind.ChangeLetter, DiskNumber = NoDisk, PartitionNumber = 2, Description = "a" },
            new() { Kind = OpKind.Create, DiskNumber = NoDisk, CreateOffset = 10 * GiB, CreateSize = GiB, FileSystem = "NTFS", Description = "b" },
            new() { Kind = OpKind.Resize, DiskNumber = NoDisk, PartitionNumber = 2, OldSize = 8 * GiB, NewSize = 4 * GiB, SourceOffset = MiB, Description = "c" },
            new() { Kind = OpKind.Create, DiskNumber = NoDisk, CreateOffset = 20 * GiB, CreateSize = GiB, FileSystem = "NTFS", Description = "d" },
            new() { Kind = OpKind.Label, DiskNumber = NoDisk, PartitionNumber = OperationPlanner.CreatedNumber(3), Label = "N", Description = "e" },
            new() { Kind = OpKind.Label, DiskNumber = NoDisk, PartitionNumber = OperationPlanner.CreatedNumber(1), Label = "M", Description = "f" },
        };
        // Only "c" reports locked, so only the shrink goes to boot. Steps before it are pre (a, b)
        // and steps after it are post (d, e, f).
        var plan = OperationPlanner.PlanBoot(new[] { disk }, all, o => o.Description == "c" ? "locked" : "", _ => false, 0);
        Assert.Equal((2, 1, 3), (plan.Pre.Count, plan.Boot.Count, plan.Post.Count));
        (long, string)[] Labels(DiskLayout d, IEnumerable<PartitionOperation> q) =>
            OperationPlanner.Simulate(new[] { d }, q)[0].Parts.Where(p => p.Label.Length > 0).Select(p => (p.Offset, p.Label)).OrderBy(x => x).ToArray();
        // The target fingerprint comes from simulating the whole queue. Every kept queue below
        // must reproduce it.
        var before = Labels(disk, all);
        // A pre step fails: its run gets copies (as the page gives it), the rest is kept.
        var lines = new List<string>();
        var created = new Dictionary<int, int>();
        // Run is handed copies of the pre steps. The dictionary passed in lets Keep rename later
        // steps that name a create Windows already made.
        Assert.False(DiskPartitionExecutor.Run(plan.Pre.Select(o => o.Clone()).ToList(), lines.Add, default, created));
        var ap = new ApplyProgress(plan.Pre.Count);
        lines.ForEach(ap.Feed);
        // Keep renumbers the kept steps against the full original queue. Label "f" still points at
        // the create that failed to run.
        var kept = OperationPlanner.Keep(all, ap.NotDone(plan.Pre).Concat(plan.Boot).Concat(plan.Post), created);
        Assert.Empty(OperationPlanner.Validate(new[] { disk }, kept));
        Assert.Equal(before, Labels(disk, kept));
        // The pre steps ran (Windows numbered the create 3), the schedule fails: boot and post are kept, and post is saved for after the restart.
        var made = Part(3, 10 * 1024, 1024);
        made.DiskNumber = NoDisk;
        var ran = Disk("GPT", disk.Parts[0], made);
        ran.Number = NoDisk;
        // Windows gave the pre create partition number 3. Keep must rewrite label "f" to partition
        // 3, both for boot plus post and for post alone.
        created[OperationPlanner.CreatedNumber(1)] = 3;
        foreach (var q in new[] { plan.Boot.Concat(plan.Post), plan.Post })
        {
            kept = OperationPlanner.Keep(all, q, created);
            Assert.Empty(OperationPlanner.Validate(new[] { ran }, kept));
            Assert.Equal(before, Labels(ran, kept));
        }
    }
}
