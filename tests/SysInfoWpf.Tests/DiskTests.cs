using System.Text;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Partition;
using Xunit;

namespace SysInfoWpf.Tests;

// Disk area: partition planning and layout reading, GPT recovery from raw sectors, the apply
// progress, wipe, benchmark rules, duplicate finder.
public class DiskTests
{
    private const long MiB = 1048576;

    /// <summary>An in-memory block device.</summary>
    private sealed class MemDevice(long size) : IBlockDevice
    {
        public readonly byte[] Data = new byte[size];
        public long Length => Data.Length;
        public bool WriteThrough => true;
        public void Read(long o, byte[] b, int n) { if (o < 0 || o + n > Data.Length) throw new IOException("out"); Array.Copy(Data, o, b, 0, n); }
        public void Write(long o, byte[] b, int n) { if (o < 0 || o + n > Data.Length) throw new IOException("out"); Array.Copy(b, 0, Data, o, n); }
        public void Flush() { }
        public void Dispose() { }
    }

    internal static DiskLayout Disk(string style, params PartInfo[] parts)
    {
        var d = new DiskLayout { Number = 1, Size = 100 * 1024 * MiB, Style = style, SectorSize = 512, UniqueId = "id1" };
        d.Parts.AddRange(parts);
        DiskPartitionManagerService.AddGaps(d);
        return d;
    }

    internal static PartInfo Part(int n, long offMiB, long sizeMiB, char letter = 'D') => new()
    {
        DiskNumber = 1, PartitionNumber = n, Offset = offMiB * MiB, Size = sizeMiB * MiB, Letter = letter,
        Kind = PartKind.Data, FileSystem = "NTFS", VolumeSize = sizeMiB * MiB, FreeBytes = sizeMiB * MiB / 2,
    };

    [Fact]
    public void ReadLayout_ParsesWindowsJsonIntoPartsKindsAndFreeGaps()
    {
        const string json = """
        {"d":[{"Number":0,"Size":10737418240,"FriendlyName":"Disk A","PartitionStyle":2,"BusType":17,"LogicalSectorSize":512,"UniqueId":"U0","Guid":"{g}","IsBoot":true,"IsSystem":true,"IsReadOnly":false,"IsOffline":false}],
         "p":[{"DiskNumber":0,"PartitionNumber":1,"Offset":1048576,"Size":104857600,"DriveLetter":0,"MbrType":null,"GptType":"{c12a7328-f81f-11d2-ba4b-00a0c93ec93b}","IsSystem":true,"IsBoot":false},
              {"DiskNumber":0,"PartitionNumber":2,"Offset":105906176,"Size":16777216,"DriveLetter":0,"GptType":"{e3c9e316-0b5c-4db8-817d-f92df00215ae}"},
              {"DiskNumber":0,"PartitionNumber":3,"Offset":122683392,"Size":5368709120,"DriveLetter":67,"GptType":"{ebd0a0a2-b9e5-4433-87c0-68b6b72699c7}","IsBoot":true,"Path":"\\\\?\\Volume{1}\\"}],
         "v":[{"Path":"\\\\?\\Volume{1}\\","FileSystem":"NTFS","FileSystemLabel":"Win","Size":5368709120,"SizeRemaining":1073741824}]}
        """;
        var d = Assert.Single(DiskPartitionManagerService.ParseLayout(json, 'C'));
        Assert.Equal(("GPT", "NVMe"), (d.Style, d.BusType));
        Assert.Equal(new[] { PartKind.Esp, PartKind.Msr, PartKind.Windows, PartKind.Unallocated }, d.Parts.Select(p => p.Kind));
        var win = d.Parts[2];
        Assert.Equal(('C', "NTFS", 4L * 1024 * MiB), (win.Letter, win.FileSystem, win.UsedBytes));
        // The free tail runs from the end of C: to the start of the GPT backup area, 1 MiB aligned.
        Assert.Equal(win.End, d.Parts[3].Offset);
        Assert.Equal(0, d.Parts[3].Size % MiB);
    }

    [Fact]
    public void Planner_SimulatesCreateInFreeSpaceAndRejectsOverlap()
    {
        var disk = Disk("GPT", Part(1, 1, 1024));
        var create = new PartitionOperation { Kind = OpKind.Create, DiskNumber = 1, CreateOffset = 2048 * MiB, CreateSize = 4096 * MiB, NewLetter = 'E', Description = "E" };
        var sim = OperationPlanner.Simulate(new[] { disk }, new[] { create })[0];
        var made = sim.Parts.Single(p => p.PartitionNumber == OperationPlanner.CreatedNumber(0));
        Assert.Equal((2048 * MiB, 'E', 0), (made.Offset, made.Letter, OperationPlanner.OpIndexOf(made)));
        Assert.Equal(2, sim.Parts.Count(p => p.Kind == PartKind.Unallocated));   // free space before and after the new one
        Assert.Empty(OperationPlanner.Validate(new[] { disk }, new[] { create }));
        var overlap = new PartitionOperation { Kind = OpKind.Create, DiskNumber = 1, CreateOffset = 512 * MiB, CreateSize = 1024 * MiB, Description = "X" };
        Assert.Single(OperationPlanner.Validate(new[] { disk }, new[] { overlap }));
        Assert.Single(disk.Parts, p => p.Kind == PartKind.Data);   // inputs are not changed
    }

    [Fact]
    public void Planner_RepairOrderPutsDeleteBeforeCreateAndRenumbersCreatedPartitions()
    {
        var disk = Disk("GPT", Part(1, 1, 1024), Part(2, 1025, 1024, 'F'));
        var create = new PartitionOperation { Kind = OpKind.Create, DiskNumber = 1, CreateOffset = 1025 * MiB, CreateSize = 512 * MiB, Description = "new" };
        var label = new PartitionOperation { Kind = OpKind.Label, DiskNumber = 1, PartitionNumber = OperationPlanner.CreatedNumber(0), Label = "N", Description = "label new" };
        var delete = new PartitionOperation { Kind = OpKind.Delete, DiskNumber = 1, PartitionNumber = 2, Description = "del F" };
        var ops = new List<PartitionOperation> { create, label, delete };
        Assert.NotEmpty(OperationPlanner.Validate(new[] { disk }, ops));
        var notes = new List<string>();
        var fixedOps = OperationPlanner.RepairOrder(new[] { disk }, ops, notes);
        Assert.Equal(new[] { OpKind.Delete, OpKind.Create, OpKind.Label }, fixedOps.Select(o => o.Kind));
        Assert.Equal(OperationPlanner.CreatedNumber(1), fixedOps[2].PartitionNumber);
        Assert.Empty(OperationPlanner.Validate(new[] { disk }, fixedOps));
        Assert.Single(notes);
    }

    [Fact]
    public void Planner_MbrRulesAndExtendPlan()
    {
        var mbr = Disk("MBR", Part(1, 1, 100), Part(2, 101, 100), Part(3, 201, 100), Part(4, 301, 100));
        Assert.NotEqual("", OperationPlanner.MbrPlace(mbr, 500 * MiB, 100 * MiB, null, out _, out _, out _));
        // Growing into free space on the right is one resize; with no room it borrows from the neighbour.
        var gpt = Disk("GPT", Part(1, 1, 1024), Part(2, 2048, 4096, 'F'));
        var p1 = gpt.Parts.First(p => p.PartitionNumber == 1);
        var small = OperationPlanner.PlanExtend(gpt, p1, 512 * MiB);
        Assert.True(small.Feasible);
        Assert.Equal(OpKind.Resize, Assert.Single(small.Ops).Kind);
        var big = OperationPlanner.PlanExtend(gpt, p1, 2048 * MiB);
        Assert.True(big.Feasible, big.Reason);
        Assert.Equal(new[] { OpKind.Resize, OpKind.Move, OpKind.Resize }, big.Ops.Select(o => o.Kind));
        Assert.Empty(OperationPlanner.Validate(new[] { gpt }, big.Ops));
        Assert.False(OperationPlanner.PlanExtend(gpt, p1, 4096 * MiB).Feasible);   // F has only 2 GiB free
    }

    [Fact]
    public void GptRecovery_ReadsBackupWhenPrimaryHeaderIsDamaged()
    {
        var dev = new MemDevice(2 * MiB);
        long last = dev.Length / 512 - 1;
        var type = new Guid("ebd0a0a2-b9e5-4433-87c0-68b6b72699c7");
        var entries = new byte[128 * 128];
        type.ToByteArray().CopyTo(entries, 0);
        Guid.NewGuid().ToByteArray().CopyTo(entries, 16);
        BitConverter.GetBytes(2048L).CopyTo(entries, 32);
        BitConverter.GetBytes(3071L).CopyTo(entries, 40);
        Encoding.Unicode.GetBytes("Data").CopyTo(entries, 56);
        void Header(long lba, long entLba)
        {
            var h = new byte[512];
            Encoding.ASCII.GetBytes("EFI PART").CopyTo(h, 0);
            BitConverter.GetBytes(92).CopyTo(h, 12);
            BitConverter.GetBytes(entLba).CopyTo(h, 72);
            BitConverter.GetBytes(128).CopyTo(h, 80);
            BitConverter.GetBytes(128).CopyTo(h, 84);
            BitConverter.GetBytes(GptRecovery.Crc32(entries, entries.Length)).CopyTo(h, 88);
            BitConverter.GetBytes(GptRecovery.Crc32(h, 92)).CopyTo(h, 16);
            dev.Write(lba * 512, h, 512);
            dev.Write(entLba * 512, entries, entries.Length);
        }
        Header(1, 2);
        Header(last, last - 32);
        dev.Data[512 + 20] ^= 0xFF;   // damage the primary header
        var info = GptRecovery.Read(dev, 512);
        Assert.Equal((false, true), (info.PrimaryValid, info.BackupValid));
        var e = Assert.Single(info.Best);
        Assert.Equal((2048L * 512, 1024L * 512, "Data", "Basic data"), (e.Offset(512), e.Size(512), e.Name, e.TypeText));
        Assert.Single(GptRecovery.Missing(info, 512, Array.Empty<(long, long)>()));
        Assert.Empty(GptRecovery.Missing(info, 512, new[] { (2048L * 512 + 4096, 1L) }));   // under 1 MiB apart counts as present
    }

    [Fact]
    public void ApplyProgress_FollowsExecutorLinesAndMarksTheRestNotRunAfterAFailure()
    {
        var ap = new ApplyProgress(3);
        ap.Feed("▶ Bước 1/3: a");
        Assert.Equal(OpRunState.Running, ap.States[0]);
        ap.Feed("✔ Bước 1/3: a");
        ap.Feed("▶ Bước 2/3: b");
        ap.Feed("✖ Lỗi Bước 2/3: disk gone");
        Assert.Equal(new[] { OpRunState.Done, OpRunState.Failed, OpRunState.NotRun }, ap.States);
        ap.Feed("✔ Bước 9/3: out of range");   // ignored
        Assert.Contains("1/3", ap.Summary(false));
    }

    [Fact]
    public void Wipe_WritesEveryPassAndRefusesARangePastTheDevice()
    {
        var dev = new MemDevice(3 * MiB);
        Array.Fill(dev.Data, (byte)0x5A);
        var seen = new List<double>();
        WipeEngine.Run(dev, MiB, MiB, WipeMethod.ZeroOne, seen.Add, CancellationToken.None);
        Assert.All(dev.Data.Skip((int)MiB).Take((int)MiB), b => Assert.Equal(0xFF, b));
        Assert.Equal(0x5A, dev.Data[0]);
        Assert.Equal(0x5A, dev.Data[2 * MiB]);
        Assert.Equal(1.0, seen[^1]);
        Assert.Throws<InvalidOperationException>(() => WipeEngine.Run(dev, 2 * MiB, 2 * MiB, WipeMethod.Zero, null, CancellationToken.None));
    }

    [Fact]
    public void FileSystemProbe_RecognisesBootSectorSignatures()
    {
        var b = new byte[4096];
        Encoding.ASCII.GetBytes("NTFS    ").CopyTo(b, 3);
        Assert.Equal("NTFS", PartitionLabels.Probe(b));
        Encoding.ASCII.GetBytes("-FVE-FS-").CopyTo(b, 3);
        Assert.Equal("BitLocker", PartitionLabels.Probe(b));
        Assert.Equal("", PartitionLabels.Probe(new byte[4096]));
    }

    [Fact]
    public void DiskIdentity_RefusesAnotherDiskButAcceptsTheSameOne()
    {
        DiskIdentity.Require("SER-1", "SER-1", 2);
        DiskIdentity.Require("", "anything", 2);   // queued before ids were known
        Assert.Throws<InvalidOperationException>(() => DiskIdentity.Require("SER-1", "", 2));
        Assert.False(DiskIdentity.Same("A", null));
    }

    [Fact]
    public void KeepDataReformat_IsRunByTheExecutorAndRefusesTheVolumeAsItsOwnTempDrive()
    {
        var lines = new List<string>();
        var op = new PartitionOperation { Kind = OpKind.ConvertFat, DiskNumber = 90001, PartitionNumber = 2, OldLetter = 'D', AuxLetter = 'd', Description = "D: NTFS → FAT32" };
        Assert.False(DiskPartitionExecutor.Run(new List<PartitionOperation> { op }, lines.Add));
        Assert.Equal(new[] { "▶ Bước 1/1: D: NTFS → FAT32", "✖ Lỗi Bước 1/1: Cần ký tự ổ của phân vùng và một ổ tạm khác nó." }, lines);
    }

    [Fact]
    public void Fat32Format_WritesAVolumeTheProbeRecognisesInsideItsPartition()
    {
        // The executor formats FAT32 above 32 GB with this (Windows refuses); same layout at any size.
        var dev = new MemDevice(72 * MiB);
        Array.Fill(dev.Data, (byte)0x5A);
        var plan = Fat32Format.Format(dev, MiB, 64 * MiB, 512, "Dữ liệu", 0x1234ABCD);
        Assert.InRange(plan.Clusters, Fat32Format.MinClusters, Fat32Format.MaxClusters);
        Assert.Equal("FAT32", PartitionLabels.Probe(dev.Data.Skip((int)MiB).Take(4096).ToArray()));
        Assert.Equal((0x55, 0xAA), (dev.Data[MiB + 510], dev.Data[MiB + 511]));
        Assert.Equal(0x5A, dev.Data[MiB - 1]);
        Assert.Equal(0x5A, dev.Data[65 * MiB]);
        Assert.Equal("DU LIEU", Fat32Format.Label("Dữ liệu"));
    }

    [Fact]
    public void Fat32Resize_GrowsThroughTheRedoJournalAndKeepsAFile()
    {
        // A FAT32 volume at 1 MiB with one file whose cluster the larger FAT covers: grown 64 → 72 MiB.
        var dev = new MemDevice(80 * MiB);
        var f = Fat32Format.Format(dev, MiB, 64 * MiB, 512, "X", 1, 512);
        long heap = MiB + f.DataStartSector * 512;
        var e = new byte[32];
        Encoding.ASCII.GetBytes("A       BIN").CopyTo(e, 0);
        (e[11], e[26]) = (0x20, 5);
        BitConverter.GetBytes(512).CopyTo(e, 28);
        dev.Write(heap + 32, e, 32);   // root directory (cluster 2), after the label entry
        BitConverter.GetBytes(0x0FFFFFFF).CopyTo(dev.Data, MiB + f.ReservedSectors * 512L + 5 * 4);
        BitConverter.GetBytes(0x0FFFFFFF).CopyTo(dev.Data, MiB + (f.ReservedSectors + f.FatSectors) * 512L + 5 * 4);
        Array.Fill(dev.Data, (byte)0x7E, (int)(heap + 3 * 512), 512);
        var dir = Path.Combine(Path.GetTempPath(), "fat32edit_" + Guid.NewGuid().ToString("N"));
        try
        {
            // As RunFsEdit: plan into the journal, copy the moved clusters, commit, replay.
            var path = Path.Combine(dir, "t.redo");
            using (var w = new FsEditLog { Id = "t", Kind = "fat32", Sector = 512 }.BeginWrite(path))
            {
                DiskPartitionExecutor.Fat32Edit(72 * MiB, MiB, _ => { })(new PartitionView(dev, MiB, 72 * MiB), w)();
                w.Commit(path);
            }
            FsEditLog.Open(path)!.Replay(dev, null, path);
        }
        finally { Directory.Delete(dir, true); }
        var g = Fat32Resizer.ReadGeo(new PartitionView(dev, MiB, 72 * MiB));
        Assert.Equal(72 * MiB, g.Tot * 512);
        var root = new byte[512];
        dev.Read(MiB + g.Heap * 512 + (g.Root - 2) * 512, root, 512);
        long c = BitConverter.ToUInt16(root, 32 + 20) << 16 | BitConverter.ToUInt16(root, 32 + 26);
        Assert.NotEqual(5, c);
        Assert.All(dev.Data.Skip((int)(MiB + g.Heap * 512 + (c - 2) * 512)).Take(512), b => Assert.Equal(0x7E, b));
    }

    [Fact]
    public void PagefileMove_LeavesNoPagingFileOnTheVolumeAndKnowsWhenItHasLeft()
    {
        // The automatic "?:" entry is on the system drive; other volumes' entries stay.
        Assert.Equal(new[] { "E:\\pagefile.sys 0 0" }, PagefileReboot.Without(new[] { "?:\\pagefile.sys" }, 'C', 'E', 'C'));
        Assert.Equal(new[] { "D:\\pagefile.sys 512 1024" }, PagefileReboot.Without(new[] { "c:\\pagefile.sys 0 0", "D:\\pagefile.sys 512 1024" }, 'C', 'E', 'C'));
        Assert.Equal(new[] { "?:\\pagefile.sys" }, PagefileReboot.Without(new[] { "?:\\pagefile.sys" }, 'D', 'E', 'C'));
        // ExistingPageFiles holds NT paths of the files this boot opened.
        Assert.True(PagefileReboot.UsesVolume(new[] { "\\??\\C:\\pagefile.sys" }, 'c'));
        Assert.False(PagefileReboot.UsesVolume(new[] { "\\??\\E:\\pagefile.sys" }, 'C'));
    }

    [Fact]
    public async Task DuplicateFinder_GroupsFilesWithTheSameContent()
    {
        var dir = Directory.CreateTempSubdirectory("dup").FullName;
        try
        {
            var data = new byte[64 * 1024];
            new Random(1).NextBytes(data);
            File.WriteAllBytes(Path.Combine(dir, "a.bin"), data);
            File.WriteAllBytes(Path.Combine(dir, "b.bin"), data);
            data[^1] ^= 1;
            File.WriteAllBytes(Path.Combine(dir, "c.bin"), data);   // same size, other content
            var groups = await DuplicateFinderService.ScanDuplicatesAsync(dir, 1024, CancellationToken.None, null);
            var g = Assert.Single(groups);
            Assert.Equal(new[] { "a.bin", "b.bin" }, g.Files.Select(f => f.FileName).OrderBy(x => x));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public async Task Benchmark_RefusesBadOptionsAndAVolumeWithoutALetterBeforeTouchingTheDisk()
    {
        await Assert.ThrowsAsync<DiskBenchException>(() => DiskBenchmarkService.RunAsync("D:", new DiskBenchOptions { BlockSize = 1000 }));
        await Assert.ThrowsAsync<DiskBenchException>(() => DiskBenchmarkService.RunAsync("D:", new DiskBenchOptions { QueueDepth = 65 }));
        await Assert.ThrowsAsync<DiskBenchException>(() => DiskBenchmarkService.RunAsync("D:", new DiskBenchOptions { FileSizeMiB = 1, BlockSize = 3 * 4096 }));
        await Assert.ThrowsAsync<DiskBenchException>(() => DiskBenchmarkService.RunAsync(@"\\server\share"));
    }

    [Fact]
    public void ConvertKeep_WritesEveryPartitionWhereItWasAndRefusesWhatTheNewStyleCannotHold()
    {
        var mbr = Disk("MBR", Part(1, 1, 1024), Part(2, 1025, 2048, 'E'));
        Assert.Equal("", LayoutConvert.CheckToGpt(mbr));
        // The plan is queued encoded; the executor decodes it and builds the new table from it.
        var plan = LayoutConvert.Decode(LayoutConvert.Encode(LayoutConvert.Plan(mbr, "GPT")));
        var table = LayoutConvert.BuildGpt(new byte[LayoutConvert.Header], plan);
        Assert.Equal(new[] { (MiB, 1024 * MiB), (1025 * MiB, 2048 * MiB) }, LayoutConvert.Entries(table));
        Assert.NotEqual("", LayoutConvert.CheckToGpt(Disk("MBR", Part(1, 0, 1024))));   // no room for the primary GPT
        // GPT → MBR drops the MSR; five back-to-back partitions leave no room for the EBRs.
        var msr = Part(1, 1, 16); msr.Kind = PartKind.Msr;
        var gpt = Disk("GPT", msr, Part(2, 17, 1024));
        Assert.Equal("", LayoutConvert.CheckToMbr(gpt));
        Assert.Equal(17 * MiB, Assert.Single(LayoutConvert.Plan(gpt, "MBR")).Offset);
        Assert.NotEqual("", LayoutConvert.CheckToMbr(Disk("GPT", Part(1, 1, 10), Part(2, 11, 10), Part(3, 21, 10), Part(4, 31, 10), Part(5, 41, 10))));
    }

    [Fact]
    public void TableCheck_PassesAGoodGptAndFlagsOverlapsAndARawDisk()
    {
        const long total = 4096;
        var mbr = new byte[512];
        (mbr[450], mbr[510], mbr[511]) = (0xEE, 0x55, 0xAA);   // protective MBR
        var entries = new byte[128 * 128];
        void Entry(int i, long first, long last)
        {
            LayoutEntry.BasicData.ToByteArray().CopyTo(entries, i * 128);
            BitConverter.GetBytes(first).CopyTo(entries, i * 128 + 32);
            BitConverter.GetBytes(last).CopyTo(entries, i * 128 + 40);
        }
        var diskId = Guid.NewGuid();
        byte[] Header(long cur, long alt)
        {
            var h = new byte[512];
            Encoding.ASCII.GetBytes("EFI PART").CopyTo(h, 0);
            BitConverter.GetBytes(92).CopyTo(h, 12);
            foreach (var (at, v) in new[] { (24, cur), (32, alt), (40, 34L), (48, total - 34), (72, cur == 1 ? 2 : total - 33) })
                BitConverter.GetBytes(v).CopyTo(h, at);
            diskId.ToByteArray().CopyTo(h, 56);
            BitConverter.GetBytes(128).CopyTo(h, 80);
            BitConverter.GetBytes(128).CopyTo(h, 84);
            BitConverter.GetBytes(PartitionTableDiagnostics.Crc32(entries, 0, entries.Length)).CopyTo(h, 88);
            BitConverter.GetBytes(PartitionTableDiagnostics.Crc32(h, 0, 92)).CopyTo(h, 16);
            return h;
        }
        List<TableFinding> Check() => PartitionTableDiagnostics.Analyze(mbr, Header(1, total - 1), entries, Header(total - 1, 1), 512, total);
        Entry(0, 2048, 3071);
        Assert.DoesNotContain(Check(), f => f.Error);
        Entry(1, 3071, 3500);   // starts on the first one's last sector
        Assert.Equal("LBA 3071 ≥ 3071", Assert.Single(Check(), f => f.Error).Evidence);
        Assert.True(Assert.Single(PartitionTableDiagnostics.Analyze(new byte[512], new byte[512], null!, new byte[512], 512, total)).Error);
    }

    [Fact]
    public void MoveJournal_ResumesFromTheBackupPlusTheProgressLogAndRefusesWhenBothCopiesAreBroken()
    {
        var dir = Directory.CreateTempSubdirectory("mv").FullName;
        try
        {
            string path = Path.Combine(dir, "move.json");
            var j = new MoveJournal { Id = "m1", DiskNumber = 1, PartitionNumber = 2, OldOffset = MiB, NewOffset = 2 * MiB, Length = 100 * MiB, ChunkSize = 32 * (int)MiB, BootScheduled = true };
            j.Save(path);
            j.State = "copying";
            j.Save(path);   // the first save is kept as .bak
            foreach (var line in new[] { "I 2", "D 3", "I 3", "D" })   // the last line was torn by the power cut
                MoveJournal.AppendProgress(path, line);
            File.WriteAllText(path, "{\"Id\":");   // the main copy is damaged
            var back = MoveJournal.Load(path);
            Assert.Equal(("planned", 4L, 3L, 3L), (back.State, back.ChunkCount, back.ChunksDone, back.IntentChunk));
            File.WriteAllText(path + ".bak", "{}");
            Assert.Throws<InvalidDataException>(() => MoveJournal.Load(path));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void MoveJournal_SkipsAnUnterminatedLastLineInsteadOfReadingItsCutNumber()
    {
        var dir = Directory.CreateTempSubdirectory("mv").FullName;
        try
        {
            string path = Path.Combine(dir, "move.json");
            new MoveJournal { Id = "m2", OldOffset = MiB, NewOffset = 32 * MiB, Length = 20 * MiB, ChunkSize = (int)MiB }.Save(path);
            foreach (var line in new[] { "I 12", "D 13" })
                MoveJournal.AppendProgress(path, line);
            File.AppendAllText(path + ".log", "I 1");   // "I 13" cut off by the power loss
            var back = MoveJournal.Load(path);
            Assert.Equal((13L, -1L), (back.ChunksDone, back.IntentChunk));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void FatUndelete_FindsADeletedFileAndReportsItOverwrittenOnceItsClusterIsReused()
    {
        var dev = new MemDevice(64 * MiB);
        var plan = Fat32Format.Format(dev, 0, dev.Length, 512, "X", 1);
        long root = plan.DataStartSector * 512, fat = plan.ReservedSectors * 512L;
        long slot = root;
        while (dev.Data[slot] != 0) slot += 32;
        var e = new byte[32];
        Encoding.ASCII.GetBytes("XPHOTO  JPG").CopyTo(e, 0);
        (e[0], e[11], e[26]) = (0xE5, 0x20, 5);   // deleted, archive, first cluster 5
        BitConverter.GetBytes(500).CopyTo(e, 28);
        dev.Write(slot, e, 32);
        var f = Assert.Single(FatUndelete.Scan(dev, _ => { }, CancellationToken.None));
        Assert.Equal(("_PHOTO.JPG", 500L, root + 3 * plan.ClusterBytes, -1.0), (f.Name, f.Size, f.RawOffset, f.Overwritten));
        BitConverter.GetBytes(0x0FFFFFFF).CopyTo(dev.Data, fat + 5 * 4);   // cluster 5 now belongs to another file
        Assert.Equal(1.0, Assert.Single(FatUndelete.Scan(dev, _ => { }, CancellationToken.None)).Overwritten);
    }

    [Fact]
    public void SpaceTable_ListsTheLargestFirstWithItsShareAndLeavesOutFreeSpace()
    {
        // ScanSpaceTree lists folders through kernel32, so the tree it returns is built here.
        var root = new StorageToolsService.SpaceNode { Name = "D:", IsDirectory = true };
        root.Children.Add(new() { Name = "small.bin", Bytes = 2000, FileCount = 1 });
        root.Children.Add(new() { Name = "big", IsDirectory = true, Bytes = 6000, FileCount = 2 });
        root.Children.Add(new() { Name = "free", IsFreeSpace = true, Bytes = 90000 });
        root.Children.Add(new() { Name = "empty", IsDirectory = true });
        var rows = StorageToolsService.ToFolderUsageList(root);
        Assert.Equal(new[] { ("big", "Folder", 6000L, 2L, 75.0), ("small.bin", "File", 2000L, 1L, 25.0) },
            rows.Select(r => (r.Name, r.Kind, r.Bytes, r.Files, r.SharePercent)));
    }
}
