/*
 * Schedules partition moves and NTFS shrinks to run before Windows mounts volumes, then gathers
 * their results on the next start. Schedule validates every queued step against the live disk
 * layout. It then writes the native helper, the per-move journals, the ASCII job file and the JSON
 * files for the boot steps and the follow-up queue, and only then adds the helper to BootExecute.
 * After the restart, TakeOutcome reads the result file, finishes each step's journal or partition
 * table inside Windows, and returns the queue to resume. Cancel and TakeInterrupted remove the
 * registry entries, pending files and saved Fast Startup state that Schedule leaves behind.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace SysInfoWpf.Services.Partition;

/// <summary>
/// Boot-time partition operations: a native executable registered in BootExecute
/// runs before Windows opens the volumes, copies the affected regions itself and
/// then writes the new partition geometry into the disk's partition table.
///
/// The job travels as an ASCII file, and Fast Startup is suspended while a run is
/// pending so the next restart is a full boot.
/// </summary>
public static class NativeBootService
{
    /// <summary>
    /// Command-line switch placed in the RunOnce entry, so the app starts again in resume mode
    /// after the restart.
    /// </summary>
    public const string ResumeArg = "--boot-resume";
    /// <summary>
    /// Used both as the helper's file name and as the prefix that identifies its entry among the
    /// BootExecute strings; the prefix match ignores case and leading spaces.
    /// </summary>
    public const string NativeName = "qa98native";
    private const string SmKey = @"SYSTEM\CurrentControlSet\Control\Session Manager";
    private const string RunOnceKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce";
    /// <summary>
    /// Value name under RunOnce; Schedule sets it, and Cancel and TakeInterrupted delete it.
    /// </summary>
    private const string RunOnceName = "QA98BootResume";
    /// <summary>
    /// Holds HiberbootEnabled, which DisableFastStartup sets to zero and RestoreFastStartup writes
    /// back.
    /// </summary>
    private const string PowerKey = @"SYSTEM\CurrentControlSet\Control\Session Manager\Power";

    // ---- P/Invoke: restart through ExitWindowsEx; needs SE_SHUTDOWN_NAME first ----
    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern bool ExitWindowsEx(uint flags, uint reason);

    /// <summary>
    /// Sequential layout with Pack = 4 puts the 64-bit LUID at offset 4, directly after Count,
    /// instead of padding it to offset 8. That gives the packed single-entry TOKEN_PRIVILEGES shape
    /// that AdjustTokenPrivileges expects.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 4)]
    private struct TokenPrivileges
    {
        public uint Count;
        public long Luid;      // LUID {LowPart, HighPart}
        public uint Attributes; // SE_PRIVILEGE_ENABLED = 2
    }

    [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint process, uint access, out nint token);

    [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool LookupPrivilegeValueW(string? system, string name, out long luid);

    [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(nint token, bool disableAll, ref TokenPrivileges state, int len, nint prev, nint retLen);

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint h);

    /// <summary>
    /// IncludeFields makes public fields serialize as well as properties. The same options
    /// serialize the queue and boot-step files in Schedule and deserialize them in TakeOutcome, so
    /// both sides stay in step.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Jopt =
        new() { IncludeFields = true, WriteIndented = true };

    /// <summary>Working folder of the boot run: move journals, queue, result and run log.</summary>
    public static string Dir => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "QA98Boot");
    /// <summary>
    /// The helper is copied into the system directory by InstallNative and removed again on cancel
    /// or completion.
    /// </summary>
    public static string NativePath => System.IO.Path.Combine(Environment.SystemDirectory, NativeName + ".exe");
    // The job lives in System32, beside the native helper.
    private static string JobPath => System.IO.Path.Combine(Environment.SystemDirectory, "qa98job.dat");
    /// <summary>
    /// Older job location. It is still checked by IsScheduled and TakeInterrupted and deleted on
    /// every schedule, cancel and cleanup.
    /// </summary>
    private static string LegacyJobPath => System.IO.Path.Combine(Dir, "job.txt");

    /// <summary>True if the job file's header is the RUNNING marker the helper
    /// stamps while it works.</summary>
    private static bool JobRunning(string p)
    {
        // Any read failure, including a file locked by another process, is reported as not
        // running.
        try { return System.IO.File.Exists(p) && System.IO.File.ReadAllText(p).StartsWith("RUNNING", StringComparison.Ordinal); }
        catch (Exception) { return false; }
    }

    /// <summary>True if the job file is still a pending job.</summary>
    private static bool JobPending(string p)
    {
        // The QA98JOB header separates a job that has not started from one the helper has stamped
        // RUNNING. A read failure counts as not pending.
        try { return System.IO.File.Exists(p) && System.IO.File.ReadAllText(p).StartsWith("QA98JOB", StringComparison.Ordinal); }
        catch (Exception) { return false; }
    }
    /// <summary>
    /// Results written back for the run; TakeOutcome treats its presence as the signal that a boot
    /// run finished.
    /// </summary>
    private static string ResultPath => System.IO.Path.Combine(Dir, "result.txt");
    /// <summary>
    /// Follow-up operations that run inside Windows after the boot steps succeed.
    /// </summary>
    private static string QueuePath => System.IO.Path.Combine(Dir, "queue.json");
    /// <summary>
    /// The boot steps themselves, kept so each result id can be matched back to its
    /// PartitionOperation.
    /// </summary>
    private static string BootOpsPath => System.IO.Path.Combine(Dir, "bootops.json");
    /// <summary>
    /// Original HiberbootEnabled value; it exists only while Fast Startup is suspended.
    /// </summary>
    private static string HiberbootPath => System.IO.Path.Combine(Dir, "hiberboot.txt");

    /// <summary>Why an operation has to run at boot, or "" if it can run inside Windows.</summary>
    public static string NeedsBootReason(PartitionOperation op)
    {
        // Shrink branch. An unset Kind is treated like Resize, and it applies only when the size
        // really decreases and the volume has a drive letter.
        if ((op.Kind == OpKind.Resize || op.Kind == default(OpKind))
            && op.NewSize > 0 && op.NewSize < op.OldSize && op.OldLetter != '\0')
        {
            // If no used data lies past the new size, Windows can shrink the volume by itself.
            if (NativeDisk.UsedBeyond(op.OldLetter, op.NewSize) == 0)
                return "";
            // blocked is tested against true and false separately below. Any other state falls
            // through to the system-drive and pagefile checks.
            var (blocked, file) = NativeDisk.HardBlockerBeyond(op.OldLetter, op.NewSize, 5000);
            char systemLetter = DiskPartitionManagerService.SystemLetter();
            bool isSystem = systemLetter != '\0' && char.ToUpperInvariant(op.OldLetter) == char.ToUpperInvariant(systemLetter);
            // The blocker scan found nothing immovable past the cut, so the shrink runs inside
            // Windows.
            if (blocked == false)
                return "";
            // An immovable file whose name begins with "$" is still allowed inside Windows when
            // every other condition holds: the volume is not the system drive, it is NTFS, it has
            // no pagefile, and LockProbe reports no lock.
            if (blocked == true && !isSystem && file.TrimStart('\\').StartsWith("$", StringComparison.Ordinal)
                && IsNtfs(op.OldLetter) && !PagefileOn(op.OldLetter) && LockProbe.Test(op.OldLetter).Length == 0)
                return "";
            if (blocked == true)
            {
                // The system drive gets its own wording. Both messages name the file that blocks
                // the cut.
                return isSystem
                    ? "ổ Windows " + op.OldLetter + ": " + file + " nằm ở vùng bị cắt - không dời được khi Windows đang chạy"
                    : "ổ " + op.OldLetter + ": " + file + " nằm ở vùng bị cắt - không dời được khi Windows đang chạy";
            }
            // Reached only when blocked is neither true nor false. On the system drive this
            // uncertainty alone sends the shrink to boot time.
            if (isSystem)
                return "ổ Windows " + op.OldLetter + ": chưa xác định được tệp ở vùng bị cắt - thu nhỏ trước khi Windows khởi động";
            // On other drives, an undetermined scan needs boot time only if a pagefile is active
            // on the volume.
            if (PagefileOn(op.OldLetter))
                return "ổ " + op.OldLetter + ": có tệp hoán trang (pagefile) nằm ở vùng bị cắt";
            return "";
        }

        // Move branch. Only moves that copy data on a lettered volume can need boot time, and
        // metadata-only moves never do.
        if (op.Kind != OpKind.Move || op.MetadataOnly || op.OldLetter == '\0')
            return "";
        if (PagefileOn(op.OldLetter))
            return "ổ " + op.OldLetter + ": đang chứa tệp hoán trang (pagefile)";
        // A non-empty LockProbe string means the volume cannot be taken exclusively inside
        // Windows, and that string becomes the reason.
        string lockReason = LockProbe.Test(op.OldLetter);
        if (lockReason.Length != 0)
            return "ổ " + op.OldLetter + ": " + lockReason;
        return "";
    }

    /// <summary>
    /// Any Move counts as hard, whether or not it is metadata-only.
    /// </summary>
    public static bool IsHard(PartitionOperation op) => op.Kind == OpKind.Move;

    private static bool IsNtfs(char letter)
    {
        // Returns false when the drive is missing or not ready, because the DriveInfo exception is
        // caught.
        try { return string.Equals(new DriveInfo(letter + ":\\").DriveFormat, "NTFS", StringComparison.OrdinalIgnoreCase); }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Walks the layout buffer with a stride of 144 bytes per index, reading an Int32 at 48 + i *
    /// 144 + 24 (for i = 2 that is byte 360). It returns the first index whose value equals number
    /// and whose length is non-zero, or -1 if none does.
    /// </summary>
    private static int IndexOfNumber(byte[] lay, int number)
    {
        for (int i = 0; i < LayoutPatcher.Count(lay); i++)
        {
            if (BitConverter.ToInt32(lay, 48 + i * 144 + 24) == number && LayoutPatcher.Length(lay, i) > 0)
                return i;
        }
        return -1;
    }

    public static bool PagefileOn(char letter) => NativeDisk.PagefileOn(letter);

    /// <summary>
    /// True only when BootExecute lists the helper and a job file still carries the pending header.
    /// A job already stamped RUNNING, or a registry error, yields false.
    /// </summary>
    public static bool IsScheduled
    {
        get
        {
            try
            {
                using (RegistryKey? key = Registry.LocalMachine.OpenSubKey(SmKey))
                {
                    string[] entries = key?.GetValue("BootExecute") as string[] ?? Array.Empty<string>();
                    if (!entries.Any(x => x.TrimStart().StartsWith(NativeName, StringComparison.OrdinalIgnoreCase)))
                        return false;
                }
                return JobPending(JobPath) || JobPending(LegacyJobPath);
            }
            catch (Exception) { return false; }
        }
    }

    /// <summary>
    /// Every step is checked before anything is written: any exception from the per-step loop
    /// leaves no job, journal or registry change behind. bootOps run at boot in list order, and
    /// after is stored for TakeOutcome to return.
    /// </summary>
    public static void Schedule(IList<PartitionOperation> bootOps, IList<PartitionOperation> after, Action<string> log)
    {
        if (bootOps.Count == 0)
            throw new ArgumentException("Không có bước nào cần khởi động lại.");
        // A move left unfinished by PartitionMover must be resumed or undone first, because its
        // journal and this schedule would both claim the disk.
        if (PartitionMover.Blocked())
            throw new InvalidOperationException("Đang có lần dời phân vùng dở dang - hãy Chạy tiếp / Hoàn tác trước.");
        Directory.CreateDirectory(Dir);

        // Journals of moves already finished are removed so only live ones remain beside the new
        // job.
        foreach (string file in Directory.GetFiles(Dir, "move_*"))
        {
            MoveJournal? old = TryLoad(file);
            if (old != null && old.State == "done")
                SafeDelete(file);
        }

        var items = new List<BootJob.Item>();
        var journals = new List<(MoveJournal journal, string path)>();
        var shadowLetters = new List<char>();
        var seenDisks = new HashSet<int>();
        // Geometry each partition will have after the earlier planned steps, keyed by disk and
        // partition number. A second step on the same partition is checked against this geometry
        // rather than the current table.
        var planned = new Dictionary<(int disk, int part), (long off, long len)>();

        foreach (PartitionOperation op in bootOps)
        {
            // The stored disk number is re-resolved from the disk's unique id before any I/O, and
            // written back into op so the saved boot-step file carries the resolved number.
            op.DiskNumber = DiskPartitionManagerService.ResolveDisk(op.DiskNumber, op.DiskUniqueId, log);
            var snap = DiskPartitionManagerService.DiskSnapshot(op.DiskNumber);
            // Throws if the disk found no longer matches the recorded identity, so nothing is
            // scheduled against a different disk.
            DiskIdentity.Require(op.DiskUniqueId, DiskPartitionManagerService.IdSameScheme(op.DiskNumber, op.DiskUniqueId, snap.Item1), op.DiskNumber);

            byte[] layout;
            using (var dev = new PhysicalDiskDevice(op.DiskNumber, snap.Item2, snap.Item3))
                layout = dev.GetLayout();
            // The first Int32 of the layout buffer selects the partition style, and that choice
            // drives the hide type used for moves.
            bool isGpt = BitConverter.ToInt32(layout, 0) == 1;
            // HashSet.Add returns true only the first time a disk is seen. The geometry and NTFS
            // checks below therefore run only for the first step on each disk, while the live
            // layout still describes that step.
            bool firstOnDisk = seenDisks.Add(op.DiskNumber);
            DiskFingerprint fp = DiskFingerprint.Parse(DiskPartitionManagerService.IdSameScheme(op.DiskNumber, op.DiskUniqueId, snap.Item1));
            // The job file is ASCII. The disk label (model plus serial when valid) is cut to 60
            // characters and the description to 95.
            string label = BootJob.Ascii((fp.Model.Length > 0 ? fp.Model : "Disk " + op.DiskNumber)
                + (DiskFingerprint.ValidSerial(DiskFingerprint.NormSerial(fp.Serial)) ? " / " + DiskFingerprint.NormSerial(fp.Serial) : ""), 60);
            string desc = BootJob.Ascii(op.Description, 95);
            var key = (op.DiskNumber, op.PartitionNumber);

            long offset, length;
            int index;
            // An earlier step already moved or shrank this partition, so its planned offset and
            // length are used. The table index is found by partition number because the offset in
            // the live table is now out of date.
            if (planned.TryGetValue(key, out var prev))
            {
                offset = prev.off;
                length = prev.len;
                index = IndexOfNumber(layout, op.PartitionNumber);
            }
            else
            {
                // Snapshot tuples are read as offset (Item1), length (Item2) and partition number
                // (Item3). The default tuple has length 0, so a missing partition is caught on the
                // next line.
                var part = snap.Item4.FirstOrDefault(x => x.Item3 == op.PartitionNumber);
                if (part.Item2 <= 0)
                    throw new InvalidOperationException("Không còn phân vùng " + op.PartitionNumber + ". Chưa lên lịch gì.");
                // The start offset must match exactly when it was recorded. The size may drift by
                // at most 1 MiB: a recorded 100 GiB partition now 512 KiB larger passes, while a 2
                // MiB difference aborts.
                if (op.SourceOffset > 0 && part.Item1 != op.SourceOffset)
                    throw new InvalidOperationException("Vị trí phân vùng " + op.PartitionNumber + " đã khác lúc xếp hàng. Chưa lên lịch gì.");
                if (op.OldSize > 0 && Math.Abs(part.Item2 - op.OldSize) > 1024L * 1024)
                    throw new InvalidOperationException("Kích thước phân vùng " + op.PartitionNumber + " đã khác lúc xếp hàng. Chưa lên lịch gì.");
                offset = part.Item1;
                length = part.Item2;
                index = LayoutPatcher.FindByOffset(layout, offset, length);
            }
            if (index < 0)
                throw new InvalidOperationException("Không thấy phân vùng " + op.PartitionNumber + " trong bảng phân vùng. Chưa lên lịch gì.");

            // Data-moving step: the helper copies the partition from OldOff to NewOff in chunks,
            // keeping the length unchanged.
            if (op.Kind == OpKind.Move && !op.MetadataOnly)
            {
                if (firstOnDisk)
                {
                    // A non-empty string from CheckNewGeometry is an error text; it aborts the
                    // whole schedule with nothing written.
                    string err = LayoutPatcher.CheckNewGeometry(layout, index, op.CreateOffset, length, snap.Item2);
                    if (err.Length > 0)
                        throw new InvalidOperationException(err + " Chưa lên lịch gì.");
                }
                // The chunk size comes from the move distance and the sector size, floored at 512.
                // Bitmap and Hide are set for moves, and the original and hide type bytes are
                // stored so the table entry can be restored.
                var item = new BootJob.Item
                {
                    Id = op.Id, Kind = "move", Label = label, Desc = desc,
                    Disk = op.DiskNumber, Part = op.PartitionNumber, Sector = snap.Item3, DiskSize = snap.Item2,
                    OldOff = offset, Len = length, NewOff = op.CreateOffset, NewLen = length,
                    Chunk = BlockMoveEngine.ChunkFor(op.CreateOffset - offset, Math.Max(512, snap.Item3)),
                    DiskId = LayoutPatcher.DiskIdBytes(layout), OrigType = LayoutPatcher.GetTypeBytes(layout, index),
                    HideType = BootJob.HideType(isGpt), Bitmap = true, Hide = true
                };
                items.Add(item);
                // The journal mirrors the job item with BootScheduled set. Cancel and TakeOutcome
                // delete it only while its progress fields show no chunk copied, no intent
                // recorded, not hidden and copy not done.
                var journal = new MoveJournal
                {
                    Id = op.Id, DiskId = op.DiskUniqueId, DiskNumber = op.DiskNumber, PartitionNumber = op.PartitionNumber,
                    OldOffset = item.OldOff, NewOffset = item.NewOff, Length = item.Len, ChunkSize = (int)item.Chunk,
                    BootScheduled = true, OrigTypeHex = BootJob.Hex(item.OrigType), HideTypeHex = BootJob.Hex(item.HideType)
                };
                journals.Add((journal, System.IO.Path.Combine(Dir, "move_" + op.Id + ".json")));
                // Later steps on this partition start from the moved offset with the same length.
                planned[key] = (item.NewOff, item.NewLen);
                // Offsets are logged in whole MiB by integer division, so 1,048,576 shows as 1 MB
                // and 1,572,864 also shows as 1 MB.
                log("  ✓ Lên lịch: dời phân vùng " + op.PartitionNumber + " (ổ " + op.DiskNumber + ") "
                    + item.OldOff / (1024L * 1024) + " MB → " + item.NewOff / (1024L * 1024) + " MB - chạy lúc khởi động lại");
            }
            else if (op.Kind == OpKind.Resize && op.NewSize > 0 && op.NewSize < op.OldSize)
            {
                // The new size is aligned down first. It must stay at least 64 MiB and strictly
                // below the current or planned length, so a shrink that follows an earlier shrink
                // must be smaller still.
                long newLen = PartFmt.AlignDown(op.NewSize);
                if (newLen < 64L * 1024 * 1024 || newLen >= length)
                    throw new InvalidOperationException("Kích thước mới không hợp lệ cho \"" + op.Description + "\". Chưa lên lịch gì.");
                // Boot-time shrinking is limited to NTFS. As with the geometry check, this test
                // runs only for the first step on the disk.
                if (firstOnDisk && op.OldLetter != '\0' && !IsNtfs(op.OldLetter))
                    throw new InvalidOperationException("Ổ " + op.OldLetter + ": không phải NTFS - chế độ khởi động lại chỉ thu nhỏ NTFS. Chưa lên lịch gì.");
                // Shadow copies are removed only where the step explicitly allows it, and each
                // letter at most once.
                if (op.AllowDeleteShadows && op.OldLetter != '\0')
                    shadowLetters.Add(op.OldLetter);
                // A shrink keeps the start offset and needs no chunked copy, bitmap or hiding, so
                // Chunk is 0 and HideType is all zeros.
                items.Add(new BootJob.Item
                {
                    Id = op.Id, Kind = "shrink", Label = label, Desc = desc,
                    Disk = op.DiskNumber, Part = op.PartitionNumber, Sector = snap.Item3, DiskSize = snap.Item2,
                    OldOff = offset, Len = length, NewOff = offset, NewLen = newLen, Chunk = 0,
                    DiskId = LayoutPatcher.DiskIdBytes(layout), OrigType = LayoutPatcher.GetTypeBytes(layout, index),
                    HideType = new byte[16], Bitmap = false, Hide = false
                });
                planned[key] = (offset, newLen);
                log("  ✓ Lên lịch: thu nhỏ "
                    + (op.OldLetter == '\0' ? "phân vùng " + op.PartitionNumber + " " : op.OldLetter + ": ")
                    + "(ổ " + op.DiskNumber + ") " + PartFmt.Size(length) + " → " + PartFmt.Size(newLen) + " - chạy lúc khởi động lại");
            }
            else
            {
                // Any other kind, such as a metadata-only move or a grow, aborts the whole
                // schedule before anything is written.
                throw new InvalidOperationException("Bước \"" + op.Description + "\" không chạy được lúc khởi động. Chưa lên lịch gì.");
            }
        }

        // Runs after every step has been validated but before the files are written. A non-zero
        // exit code is only logged and does not stop the schedule.
        foreach (char letter in shadowLetters.Distinct())
        {
            int code = DiskPartitionManagerService.Run("vssadmin.exe", "delete shadows /for=" + letter + ": /all /quiet", out string output);
            log(code != 0
                ? "  ⚠ vssadmin không xóa được bản sao bóng ổ " + letter + ": (mã " + code + ") " + (output ?? "").Trim()
                : "  ✓ Đã xóa bản sao bóng / điểm khôi phục cũ của ổ " + letter + ": (đã cho phép)");
        }

        // Write order matters. The helper and journals come first, and the job is written
        // atomically after the legacy file is removed. The old result file is deleted so
        // TakeOutcome cannot pick up a stale run. BootExecute is set last, so the helper is never
        // registered without all its files present.
        try
        {
            InstallNative();
            foreach (var (journal, path) in journals)
            {
                SafeDelete(path + ".log");
                journal.Save(path);
            }
            SafeDelete(LegacyJobPath);
            WriteAtomic(JobPath, Encoding.ASCII.GetBytes(BootJob.Format(items)));
            SafeDelete(ResultPath);
            WriteAtomic(QueuePath, Encoding.UTF8.GetBytes(JsonSerializer.Serialize(after.ToList(), Jopt)));
            WriteAtomic(BootOpsPath, Encoding.UTF8.GetBytes(JsonSerializer.Serialize(bootOps.ToList(), Jopt)));
            DisableFastStartup(log);
            SetBootExecute(true);
        }
        catch (Exception)
        {
            // Any failure rolls back whatever was already written through Cancel. A failure inside
            // Cancel is only recorded, so the original exception is the one rethrown.
            try { Cancel(); }
            catch (Exception ex) { Diag.Silent("NativeBootService.Catch", ex); }
            throw;
        }

        // The RunOnce entry is optional. Failure is logged but does not undo the schedule, because
        // the boot run still happens and results are read whenever the app next starts.
        try
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RunOnceKey))
                key.SetValue(RunOnceName, "\"" + Environment.ProcessPath + "\" " + ResumeArg, RegistryValueKind.String);
        }
        catch (Exception ex)
        {
            log("  ⚠ Không đặt được tự mở app sau khởi động (" + ex.Message + ") - hãy tự mở QA98 sau khi Windows vào.");
        }

        PartitionLog.Line("BOOT: đã lên lịch " + items.Count + " bước lúc khởi động ("
            + string.Join(", ", items.Select(x => x.Kind)) + "); " + after.Count + " thao tác chạy tiếp sau đó");
        log("  ✓ Đã đăng ký chạy lúc khởi động (BootExecute, như MiniTool). Khởi động lại máy để thực hiện.");
    }

    /// <summary>
    /// The original value is saved only if no saved copy exists yet, so scheduling again while
    /// suspended cannot replace the saved original with 0. Nothing happens when Fast Startup is
    /// already off or the value is missing.
    /// </summary>
    private static void DisableFastStartup(Action<string> log)
    {
        try
        {
            using (RegistryKey? key = Registry.LocalMachine.OpenSubKey(PowerKey, true))
            {
                if (key?.GetValue("HiberbootEnabled") is int value && value != 0)
                {
                    if (!File.Exists(HiberbootPath))
                        File.WriteAllText(HiberbootPath, value.ToString());
                    key.SetValue("HiberbootEnabled", 0, RegistryValueKind.DWord);
                    log("  ✓ Tạm tắt Fast Startup (khởi động nhanh) cho tới khi xong - để lần khởi động lại là khởi động ĐẦY ĐỦ");
                }
            }
        }
        catch (Exception ex)
        {
            // Failure is only logged, with advice to restart instead of shutting down.
            log("  ⚠ Không tạm tắt được Fast Startup (" + ex.Message + ") - hãy dùng Restart (không dùng Shut down) để chạy thao tác.");
        }
    }

    /// <summary>
    /// Does nothing without a saved value. The saved file is deleted even when its text does not
    /// parse or the Power key is missing, so the restore is attempted once.
    /// </summary>
    public static void RestoreFastStartup()
    {
        try
        {
            if (!File.Exists(HiberbootPath))
                return;
            if (int.TryParse(File.ReadAllText(HiberbootPath).Trim(), out int value))
            {
                using (RegistryKey? key = Registry.LocalMachine.OpenSubKey(PowerKey, true))
                    key?.SetValue("HiberbootEnabled", value, RegistryValueKind.DWord);
            }
            File.Delete(HiberbootPath);
        }
        catch (Exception ex)
        {
            PartitionLog.Line("⚠ Trả Fast Startup lỗi: " + ex.Message);
        }
    }

    /// <summary>
    /// Removes the BootExecute entry first, outside any try. If the Session Manager key cannot be
    /// opened, SetBootExecute throws and the remaining cleanup does not run.
    /// </summary>
    public static void Cancel()
    {
        SetBootExecute(false);
        try
        {
            using (RegistryKey? key = Registry.LocalMachine.OpenSubKey(RunOnceKey, true))
                key?.DeleteValue(RunOnceName, false);
        }
        catch (Exception ex) { Diag.Silent("NativeBootService.Catch", ex); }
        SafeDelete(JobPath);
        SafeDelete(LegacyJobPath);
        SafeDelete(QueuePath);
        SafeDelete(BootOpsPath);
        RestoreFastStartup();
        foreach (string file in SafeFiles("move_*.json"))
        {
            MoveJournal? journal = TryLoad(file);
            // Only journals whose move never started are deleted, together with their .log and
            // .bak files. Any journal showing progress is kept so the move can still be resumed or
            // undone.
            if (journal != null && journal.BootScheduled && journal.ChunksDone == 0 && journal.IntentChunk < 0 && !journal.Hidden && !journal.CopyDone)
            {
                SafeDelete(file);
                SafeDelete(file + ".log");
                SafeDelete(file + ".bak");
            }
        }
        // The helper executable is removed unconditionally here, unlike the Blocked check in
        // TakeOutcome and TakeInterrupted.
        SafeDelete(NativePath);
        PartitionLog.Line("BOOT: đã hủy lịch chạy lúc khởi động");
    }

    /// <summary>
    /// Returns null when no result file exists, which includes every start after the one that
    /// consumed the result. Otherwise it builds one line per step, finishes journals and tables,
    /// copies the run log and clears all pending state.
    /// </summary>
    public static Outcome? TakeOutcome(Action<string> log)
    {
        if (!File.Exists(ResultPath))
            return null;
        var o = new Outcome();
        string text = "";
        try { text = File.ReadAllText(ResultPath); }
        catch (Exception ex) { Diag.Silent("NativeBootService.Catch", ex); }
        // A failed read leaves text empty, and that empty text is what gets parsed.
        o.Results = BootJob.ParseResult(text);
        var sb = new StringBuilder();

        var bootOps = new List<PartitionOperation>();
        try
        {
            if (File.Exists(BootOpsPath))
                bootOps = JsonSerializer.Deserialize<List<PartitionOperation>>(File.ReadAllText(BootOpsPath), Jopt) ?? bootOps;
        }
        catch (Exception ex) { Diag.Silent("NativeBootService.Catch", ex); }
        o.BootOps = bootOps;

        // The loop walks a copy because entries of o.Results are replaced by index inside it.
        // Setting a List element changes its version, which would break an enumerator over the
        // list itself.
        foreach (var r in o.Results.ToList())
        {
            PartitionOperation? op = bootOps.FirstOrDefault(x => x.Id == r.id);
            // The result id "boot" with no matching step reports that the helper stopped before
            // changing the disk.
            if (op == null && r.id == "boot")
            {
                sb.AppendLine("✖ Chương trình màn hình đen dừng an toàn, CHƯA thay đổi gì trên ổ: " + r.msg);
                continue;
            }
            // For shrinks, a failed result leaves the size unchanged. The message FSONLY leads to
            // FinishShrinkTable completing the partition length from Windows, and any other
            // successful message needs no further work.
            if (op != null && op.Kind == OpKind.Resize)
            {
                string what = "Thu nhỏ " + (op.OldLetter == '\0' ? "phân vùng " + op.PartitionNumber : op.OldLetter + ":")
                    + " lúc khởi động → " + PartFmt.Size(PartFmt.AlignDown(op.NewSize));
                if (!r.ok)
                {
                    sb.AppendLine("✖ " + what + ": " + r.msg + " - kích thước GIỮ NGUYÊN, dữ liệu không đổi.");
                }
                else if (r.msg == "FSONLY")
                {
                    try
                    {
                        FinishShrinkTable(op, log);
                        sb.AppendLine("✓ " + what + ": xong (độ dài phân vùng hoàn tất trong Windows)");
                    }
                    catch (Exception ex)
                    {
                        sb.AppendLine("✖ " + what + ": hệ thống tệp đã thu nhỏ nhưng chưa sửa được bảng phân vùng (" + ex.Message + ") - dữ liệu an toàn.");
                        // IndexOf finds the first tuple equal to r, and that entry is turned into
                        // a failure carrying the exception text, so AllOk becomes false.
                        o.Results[o.Results.IndexOf(r)] = (false, r.id, ex.Message);
                    }
                }
                else
                {
                    sb.AppendLine("✓ " + what + ": xong");
                }
                continue;
            }

            // Move results are settled through the journal named after the step id.
            string journalPath = System.IO.Path.Combine(Dir, "move_" + r.id + ".json");
            sb.AppendLine((r.ok ? "✓ " : "✖ ") + "Dời lúc khởi động (" + r.id + "): " + (r.ok ? "xong" : r.msg));
            if (!r.ok)
                continue;
            // Collects the steps after this move that target the same disk and partition and also
            // succeeded, so the journal can be finished in their light.
            int idx = bootOps.FindIndex(x => x.Id == r.id);
            List<PartitionOperation> later = idx < 0
                ? new List<PartitionOperation>()
                : bootOps.Skip(idx + 1).Where(x => x.DiskNumber == bootOps[idx].DiskNumber
                        && x.PartitionNumber == bootOps[idx].PartitionNumber
                        && o.Results.Any(rr => rr.id == x.Id && rr.ok)).ToList();
            // Size of the last successful later shrink, aligned down, or -1 when there is none.
            // With two later shrinks to 80 GiB and then 60 GiB, 60 GiB is passed.
            long shrinkTo = later.Where(x => x.Kind == OpKind.Resize && x.NewSize > 0)
                .Select(x => PartFmt.AlignDown(x.NewSize)).DefaultIfEmpty(-1L).Last();
            try
            {
                // The last argument tells FinishBoot whether a later successful move also touched
                // this partition.
                PartitionMover.FinishBoot(journalPath, log, shrinkTo, later.Any(x => x.Kind == OpKind.Move));
            }
            catch (Exception ex)
            {
                sb.AppendLine("  ⚠ Hoàn tất nhật ký lỗi: " + ex.Message);
                o.Results[o.Results.IndexOf(r)] = (false, r.id, ex.Message);
            }
        }

        // Steps with no result never ran. Their untouched journals are deleted with the same test
        // Cancel uses.
        foreach (PartitionOperation skipped in bootOps.Where(b => !o.Results.Any(r => r.id == b.Id)))
        {
            sb.AppendLine("– Chưa chạy (bước trước lỗi): " + skipped.Description);
            string path = System.IO.Path.Combine(Dir, "move_" + skipped.Id + ".json");
            MoveJournal? journal = TryLoad(path);
            if (journal != null && journal.ChunksDone == 0 && journal.IntentChunk < 0 && !journal.Hidden && !journal.CopyDone)
            {
                SafeDelete(path);
                SafeDelete(path + ".log");
                SafeDelete(path + ".bak");
            }
            // A failure entry is added only while every result so far is ok. After the first
            // addition All(ok) is false, so at most one such entry is appended; with no results at
            // all, AllOk is already false.
            if (o.Results.Count > 0 && o.Results.All(r => r.ok))
                o.Results.Add((false, skipped.Id, "chưa chạy"));
        }

        try
        {
            // Only the last 40 lines of the helper's run log are copied into the partition log.
            string runLog = System.IO.Path.Combine(Dir, "run.log");
            if (File.Exists(runLog))
            {
                foreach (string line in File.ReadAllLines(runLog).TakeLast(40))
                    PartitionLog.Line("BOOT| " + line);
            }
        }
        catch (Exception ex) { Diag.Silent("NativeBootService.Catch", ex); }

        // The follow-up queue is returned only when every boot step succeeded. Its disk numbers
        // are re-resolved from unique ids, because they were recorded before the restart; a
        // resolve failure leaves that entry's numbers as stored.
        if (o.AllOk && File.Exists(QueuePath))
        {
            try
            {
                o.Remaining = JsonSerializer.Deserialize<List<PartitionOperation>>(File.ReadAllText(QueuePath), Jopt) ?? new List<PartitionOperation>();
            }
            catch (Exception ex) { Diag.Silent("NativeBootService.Catch", ex); }
            foreach (PartitionOperation rest in o.Remaining)
            {
                try
                {
                    rest.DiskNumber = DiskPartitionManagerService.ResolveDisk(rest.DiskNumber, rest.DiskUniqueId, log);
                    if (rest.DestDisk >= 0 && rest.DestDiskId.Length > 0)
                        rest.DestDisk = DiskPartitionManagerService.ResolveDisk(rest.DestDisk, rest.DestDiskId, log);
                }
                catch (Exception ex) { Diag.Silent("NativeBootService.Catch", ex); }
            }
        }

        try
        {
            // Archiving the result under a timestamped name, overwriting any file of the same
            // name, is what makes a later call return null instead of repeating the outcome.
            File.Move(ResultPath, System.IO.Path.Combine(Dir, "result_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt"), true);
        }
        catch (Exception ex) { Diag.Silent("NativeBootService.Catch", ex); }
        SafeDelete(QueuePath);
        SafeDelete(JobPath);
        SafeDelete(LegacyJobPath);
        SafeDelete(BootOpsPath);
        RestoreFastStartup();
        SetBootExecute(false);
        // The helper stays installed while PartitionMover reports an unfinished move.
        if (!PartitionMover.Blocked())
            SafeDelete(NativePath);
        o.Text = sb.ToString().TrimEnd();
        PartitionLog.Line("BOOT: kết quả - " + o.Text.Replace("\n", " | "));
        return o;
    }

    /// <summary>
    /// Returns a notice only when no result file exists, a job file still carries a pending or
    /// RUNNING header, and BootExecute no longer lists the helper. It then clears the job, queue,
    /// RunOnce entry and Fast Startup state. Every other case, including an error, returns null.
    /// </summary>
    public static string? TakeInterrupted()
    {
        try
        {
            bool running = JobRunning(JobPath) || JobRunning(LegacyJobPath);
            if (File.Exists(ResultPath) || (!running && !JobPending(JobPath) && !JobPending(LegacyJobPath)))
                return null;
            using (RegistryKey? key = Registry.LocalMachine.OpenSubKey(SmKey))
            {
                string[] entries = key?.GetValue("BootExecute") as string[] ?? Array.Empty<string>();
                if (entries.Any(x => x.TrimStart().StartsWith(NativeName, StringComparison.OrdinalIgnoreCase)))
                    return null;
            }
            SafeDelete(JobPath);
            SafeDelete(LegacyJobPath);
            SafeDelete(QueuePath);
            SafeDelete(BootOpsPath);
            try
            {
                using (RegistryKey? key = Registry.LocalMachine.OpenSubKey(RunOnceKey, true))
                    key?.DeleteValue(RunOnceName, false);
            }
            catch (Exception ex) { Diag.Silent("NativeBootService.Catch", ex); }
            RestoreFastStartup();
            if (!PartitionMover.Blocked())
                SafeDelete(NativePath);
            PartitionLog.Line("BOOT: lần chạy lúc khởi động bị gián đoạn - đã dọn lịch");
            // User-facing notice listing what remains for shrinks and for moves after the
            // interruption.
            return "Lần chạy thao tác phân vùng trước khi Windows khởi động đã bị GIÁN ĐOẠN (mất điện / tắt máy giữa chừng). Windows vẫn khởi động bình thường.\n"
                + "• Thu nhỏ ổ: NTFS tự phục hồi - kích thước giữ nguyên nếu chưa xong, dữ liệu không mất.\n"
                + "• Dời phân vùng: nếu đã bắt đầu, banner đỏ \"Chạy tiếp / Hoàn tác\" xuất hiện phía trên.\n"
                + "Hãy kiểm tra bố cục rồi xếp lại thao tác nếu cần.";
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// The helper ships as an embedded resource. It must be at least 1024 bytes and begin with the
    /// "MZ" executable signature before it is written.
    /// </summary>
    private static void InstallNative()
    {
        byte[] data;
        using (Stream? stream = typeof(NativeBootService).Assembly.GetManifestResourceStream("SysInfoWpf.Data.qa98native.exe"))
        {
            if (stream == null)
                throw new InvalidOperationException("Bản build thiếu qa98native.exe (Data\\qa98native.exe). Chưa lên lịch gì.");
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            data = ms.ToArray();
        }
        if (data.Length < 1024 || data[0] != 'M' || data[1] != 'Z')
            throw new InvalidOperationException("qa98native.exe nhúng kèm không hợp lệ.");
        WriteAtomic(NativePath, data);
        // The copy is read back and compared byte for byte, so a redirected or partial write
        // aborts the schedule.
        if (!File.ReadAllBytes(NativePath).AsSpan().SequenceEqual(data))
            throw new IOException("Chép qa98native.exe vào System32 không khớp. Chưa lên lịch gì.");
    }

    /// <summary>
    /// The list is rewritten only when WithNative returns something different, so an add when
    /// already present or a remove when absent leaves the registry alone.
    /// </summary>
    private static void SetBootExecute(bool add)
    {
        using (RegistryKey? key = Registry.LocalMachine.OpenSubKey(SmKey, true))
        {
            if (key == null)
                throw new InvalidOperationException("Không mở được khóa Session Manager.");
            // A missing or non-multi-string value is treated as the default autochk entry, so
            // adding the helper keeps the disk check line.
            string[] current = key.GetValue("BootExecute") as string[] ?? new[] { "autocheck autochk *" };
            string[] next = BootJob.WithNative(current, add);
            if (!current.AsSpan().SequenceEqual(next))
                key.SetValue("BootExecute", next, RegistryValueKind.MultiString);
        }
    }

    /// <summary>
    /// Data goes to a .new file opened with write-through and is flushed to disk before a rename
    /// replaces the target. A crash mid-write leaves the .new file behind instead of a truncated
    /// target.
    /// </summary>
    private static void WriteAtomic(string path, byte[] data)
    {
        string tmp = path + ".new";
        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            fs.Write(data, 0, data.Length);
            fs.Flush(true);
        }
        File.Move(tmp, path, true);
    }

    /// <summary>
    /// Unreadable or malformed journals come back as null and are never deleted by the callers.
    /// </summary>
    private static MoveJournal? TryLoad(string p)
    {
        try { return MoveJournal.Load(p); }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Returns an empty list when the working folder is missing or cannot be listed.
    /// </summary>
    private static IEnumerable<string> SafeFiles(string pattern)
    {
        try { return Directory.Exists(Dir) ? Directory.GetFiles(Dir, pattern) : Array.Empty<string>(); }
        catch (Exception) { return Array.Empty<string>(); }
    }

    /// <summary>
    /// Deletion errors are reported to Diag and never thrown, so cleanup sequences continue past
    /// locked files.
    /// </summary>
    private static void SafeDelete(string p)
    {
        try
        {
            if (File.Exists(p))
                File.Delete(p);
        }
        catch (Exception ex) { Diag.Silent("NativeBootService.Catch", ex); }
    }

    /// <summary>
    /// If the privilege cannot be enabled or ExitWindowsEx fails, it falls back to shutdown.exe for
    /// an immediate restart with a message in the current language.
    /// </summary>
    public static void Reboot()
    {
        // EWX_REBOOT | EWX_FORCEIFHUNG; reason: planned, operating system, reconfigure
        if (OperatingSystem.IsWindows() && EnableShutdownPrivilege() && ExitWindowsEx(0x12u, 0x80020004u))
            return;
        Process.Start(new ProcessStartInfo("shutdown.exe", "/r /t 0 /d p:2:4 /c \""
            + (LanguageManager.IsEnglish ? "QA98: restarting to run partition operations" : "QA98: khởi động lại để thực hiện thao tác phân vùng") + "\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true
        });
    }

    /// <summary>
    /// Returns false on any failure, which sends Reboot to the shutdown.exe fallback.
    /// </summary>
    private static bool EnableShutdownPrivilege()
    {
        try
        {
            // TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY
            if (!OpenProcessToken(Process.GetCurrentProcess().Handle, 0x28u, out nint token))
                return false;
            try
            {
                if (!LookupPrivilegeValueW(null, "SeShutdownPrivilege", out long luid))
                    return false;
                // One privilege entry; Attributes 2 enables it.
                var state = new TokenPrivileges { Count = 1, Luid = luid, Attributes = 2 };
                // AdjustTokenPrivileges can succeed without granting the privilege, reporting
                // ERROR_NOT_ALL_ASSIGNED through the last error. The zero check therefore confirms
                // the privilege is really enabled.
                return AdjustTokenPrivileges(token, false, ref state, System.Runtime.InteropServices.Marshal.SizeOf<TokenPrivileges>(), nint.Zero, nint.Zero)
                    && System.Runtime.InteropServices.Marshal.GetLastWin32Error() == 0;
            }
            finally
            {
                // The token is closed on every path after a successful open, including the early
                // false return.
                CloseHandle(token);
            }
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Brings the partition entry down to the size the helper already gave the file system. It
    /// first checks the boot sector, so the table is never cut below the file system. If the length
    /// is already within 1 MiB of the target, nothing is done.
    /// </summary>
    private static void FinishShrinkTable(PartitionOperation op, Action<string> log)
    {
        long newLen = PartFmt.AlignDown(op.NewSize);
        int disk = DiskPartitionManagerService.ResolveDisk(op.DiskNumber, op.DiskUniqueId, log);
        var snap = DiskPartitionManagerService.DiskSnapshot(disk);
        DiskIdentity.Require(op.DiskUniqueId, DiskPartitionManagerService.IdSameScheme(disk, op.DiskUniqueId, snap.Item1), disk);
        var part = snap.Item4.FirstOrDefault(x => x.Item3 == op.PartitionNumber);
        if (part.Item2 <= 0)
            throw new InvalidOperationException("không thấy phân vùng " + op.PartitionNumber);
        if (Math.Abs(part.Item2 - newLen) <= 1024L * 1024)
            return;

        using (var dev = new PhysicalDiskDevice(disk, snap.Item2, snap.Item3))
        {
            int sectorSize = Math.Max(512, snap.Item3);
            byte[] boot = new byte[sectorSize];
            // Reads the partition's first sector, at least 512 bytes, to get the file system's own
            // size.
            dev.Read(part.Item1, boot, sectorSize);
            BootFsKind kind = BootGeometry.Detect(boot);
            if (kind != BootFsKind.Ntfs && kind != BootFsKind.Fat32)
                throw new InvalidOperationException("không nhận dạng được boot sector NTFS / FAT32 để xác minh cỡ hệ thống tệp - không cắt bảng phân vùng. Chưa thay đổi gì.");
            long fsBytes = BootGeometry.FsBytes(boot, kind);
            if (fsBytes <= 0)
                throw new InvalidOperationException("tổng sector trong boot sector " + kind + " không hợp lệ - không cắt bảng phân vùng. Chưa thay đổi gì.");
            // The cut goes ahead only when the file system fits. For example, a 60 GiB NTFS volume
            // with a 50 GiB target aborts here.
            if (fsBytes > newLen)
                throw new InvalidOperationException("hệ thống tệp " + kind + " (" + PartFmt.Size(fsBytes) + ") vẫn lớn hơn độ dài mới (" + PartFmt.Size(newLen) + ") - cắt sẽ mất dữ liệu. Chưa thay đổi gì.");
        }

        try
        {
            using (var dev = new PhysicalDiskDevice(disk, snap.Item2, snap.Item3))
            {
                // GrowPartition receives a negative delta (a 60 GiB partition cut to 50 GiB passes
                // -10 GiB). Success counts only when the re-read length lands within 1 MiB of the
                // target.
                if (dev.GrowPartition(op.PartitionNumber, newLen - part.Item2)
                    && Math.Abs(DiskPartitionManagerService.CurrentPartition(disk, op.PartitionNumber).Item2 - newLen) <= 1024L * 1024)
                    return;
                // Second attempt: patch the length in the layout buffer, found by the original
                // offset and length, and write the whole layout back.
                byte[] layout = dev.GetLayout();
                int index = LayoutPatcher.FindByOffset(layout, part.Item1, part.Item2);
                if (index < 0)
                    throw new InvalidOperationException("không thấy mục phân vùng");
                LayoutPatcher.SetLength(layout, index, newLen);
                dev.SetLayout(layout);
            }
            if (Math.Abs(DiskPartitionManagerService.CurrentPartition(disk, op.PartitionNumber).Item2 - newLen) <= 1024L * 1024)
                return;
        }
        catch (Exception ex)
        {
            // Failures of both IOCTL paths are only logged and fall through to ResizeTo. Errors
            // from the boot-sector checks above are not caught here and propagate to TakeOutcome.
            log("  ⓘ Sửa độ dài bằng IOCTL chưa được (" + ex.Message + ") → Resize-Partition");
        }
        DiskPartitionManagerService.ResizeTo(disk, op.PartitionNumber, newLen, op.OldLetter, log);
    }

    /// <summary>
    /// Result of one boot run as returned by TakeOutcome.
    /// </summary>
    public sealed class Outcome
    {
        /// <summary>
        /// One entry per result id: success flag, step id and the helper's message or a later
        /// failure text.
        /// </summary>
        public List<(bool ok, string id, string msg)> Results = new();
        /// <summary>
        /// Follow-up queue; filled only when AllOk holds.
        /// </summary>
        public List<PartitionOperation> Remaining = new();
        public List<PartitionOperation> BootOps = new();
        /// <summary>
        /// An empty result list is never all ok.
        /// </summary>
        public bool AllOk => Results.Count > 0 && Results.All(r => r.ok);
        /// <summary>
        /// The per-step summary lines, one per line.
        /// </summary>
        public string Text = "";
    }
}
