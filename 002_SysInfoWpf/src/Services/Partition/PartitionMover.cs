/*
 * Moves a partition to a new offset on the same disk and edits file-system metadata through a redo
 * log. Each move keeps a JSON journal in Dir so that an interrupted run can be resumed or rolled
 * back. Move saves a new journal and hands it to Resume. Resume checks the disk identity, hides
 * the partition by swapping its type bytes, copies blocks through BlockMoveEngine, rewrites the
 * table entry and confirms the new offset with Windows. RunFsEdit plans, hides, moves data and
 * commits the redo log, then FinishFsEdit replays the metadata and restores the type. Scan,
 * Pending and Blocked report any leftover journals and markers.
 */
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;

namespace SysInfoWpf.Services.Partition;

/// <summary>
/// Dời một phân vùng Windows tới vị trí mới trên cùng một ổ, có nhật ký tiến trình để chạy tiếp
/// hoặc hoàn tác sau khi bị gián đoạn; sửa metadata hệ thống tệp theo nhật ký redo.
/// </summary>
public static class PartitionMover
{
    /// <summary>Thư mục chứa nhật ký các lần dời.</summary>
    public static string Dir => Path.Combine(AppPaths.Common, "PartitionMoves");
    /// <summary>Nhật ký các lần dời còn dở và đọc được (mảng rỗng nếu không có).</summary>
    public static string[] Pending() => Scan().Where(x => x.err == null).Select(x => x.path).ToArray();

    /// <summary>
    /// Mọi nhật ký lần dời chưa xong, kể cả tệp hỏng/đọc lỗi (kèm thông báo lỗi) - không xóa gì.
    /// </summary>
    public static List<(string path, string? err)> Scan()
    {
        // Each entry pairs a path with an error text. A null error marks a readable journal that
        // is not finished.
        var list = new List<(string, string?)>();
        // The same scan runs over this class's folder and over NativeBootService.Dir. Only the
        // first folder gets the SecureDir check.
        foreach (var d in new[] { Dir, NativeBootService.Dir })
        {
            try
            {
                // A missing folder counts as empty, not as an error.
                if (!Directory.Exists(d)) continue;
                if (d == Dir && FsEditLog.SecureDir() == null)
                {// không tin thư mục: ĐỪNG dọn/đọc - giữ để kỹ thuật viên
                    // The entry's path is the folder itself rather than a journal file. None of
                    // its files are opened.
                    list.Add((d, UnsafeDirMsg())); continue;
                }
                // Any State other than "done" counts as pending, including rollback states.
                foreach (var f in Directory.GetFiles(d, "move_*.json"))
                    try { if (MoveJournal.Load(f).State != "done") list.Add((f, null)); }
                    catch (Exception e) { list.Add((f, e.Message)); }// hỏng/đọc lỗi ⇒ GIỮ + báo
                // n[..^4] strips ".new", so "move_7.json.new" is flagged only when "move_7.json"
                // does not exist.
                foreach (var n in Directory.GetFiles(d, "move_*.json.new"))// không bao giờ dọn im
                    if (!File.Exists(n[..^4])) list.Add((n, "Nhật ký ghi dở (chỉ có tệp .new)."));
            }
            catch (Exception e) { list.Add((d, "Không đọc được thư mục nhật ký: " + e.Message)); }
        }
        return list;
    }

    /// <summary>
    /// True only when a boot run is scheduled and nothing has started yet: no copy, no finished
    /// chunk, no chunk in progress, not hidden, and NativeBootService still reports a schedule.
    /// Resume refuses journals in this state.
    /// </summary>
    public static bool IsWaitingForBoot(MoveJournal j) =>
        j.BootScheduled && !j.CopyDone && j.ChunksDone == 0 && j.IntentChunk < 0 && !j.Hidden && NativeBootService.IsScheduled;

    /// <summary>Hoàn tất lần dời đã chạy lúc khởi động: xác minh vị trí phân vùng rồi đánh dấu xong.</summary>
    public static void FinishBoot(string path, Action<string> log, long finalLength = -1, bool laterMove = false)
    {
        // Called after the boot-time move. It checks the live partition against the journal and
        // then marks the journal done.
        var j = MoveJournal.Load(path);
        // A journal that is already done returns quietly, so repeated calls do nothing.
        if (j.State == "done") return;
        if (!j.TableUpdated) throw new InvalidOperationException("Lần dời lúc khởi động chưa cập nhật bảng phân vùng - dùng Chạy tiếp.");
        var live = DiskPartitionManagerService.CurrentPartition(j.DiskNumber, j.PartitionNumber);
        // Expected length comes from the first positive value among finalLength, NewLength and
        // Length. For example, finalLength -1, NewLength 0 and Length 10 GiB give 10 GiB.
        var expLen = finalLength > 0 ? finalLength : (j.NewLength > 0 ? j.NewLength : j.Length);
        // Lần dời sau trong cùng một lô: vị trí/kích thước hiện tại không cần khớp - chấp nhận.
        bool offsetOk = laterMove || live.off == j.NewOffset;
        // The allowed length difference is 1L << 20 = 1,048,576 bytes. A laterMove skips both the
        // offset check and the length check.
        bool lenOk = laterMove || Math.Abs(live.len - expLen) <= (1L << 20);
        if (!offsetOk || !lenOk)
            throw new InvalidOperationException($"Windows báo phân vùng tại {live.off} ({live.len} B), mong đợi {j.NewOffset} ({expLen} B).");
        // The journal is saved as done before the snapshot is deleted. A failed delete is only
        // logged and does not undo the done state.
        j.State = "done";
        j.Save(path);
        try { File.Delete(SnapshotPath(path)); } catch (Exception ex) { Diag.Silent("WinDiskDevice.Catch", ex); }
        // Integer division by 1048576 reports whole MiB.
        log($"  ✓ Xác minh sau khởi động: phân vùng {j.PartitionNumber} bắt đầu tại {j.NewOffset / 1048576} MB");
    }

    /// <summary>
    /// "move_x.json" becomes "move_x.bitmap", stored beside the journal.
    /// </summary>
    static string SnapshotPath(string journalPath) => Path.ChangeExtension(journalPath, ".bitmap");
    /// <summary>
    /// An empty HideTypeHex always gives false, so a journal that never hid the partition is never
    /// treated as hidden.
    /// </summary>
    static bool IsHiddenNow(byte[] lay, int k, MoveJournal j) => k >= 0 && j.HideTypeHex.Length > 0 && BootJob.Hex(LayoutPatcher.GetTypeBytes(lay, k)) == j.HideTypeHex;

    /// <summary>true ⇒ ĐỪNG xóa nhật ký/snapshot: kỹ thuật viên cần.</summary>
    public static bool Blocked()
        => Scan().Count > 0 || FsEditLog.Pending().Count > 0 || FsEditLog.OrphanHideMarkers().Count > 0;

    /// <summary>
    /// Message text follows the current UI language.
    /// </summary>
    static string UnsafeDirMsg() => LanguageManager.IsEnglish
        ? $"The journal folder {Dir} could not be locked to Administrators (Administrator rights required)."
        : $"Không khoá được quyền thư mục nhật ký {Dir} (cần quyền Administrator).";

    /// <summary>
    /// Order matters. The geometry is validated before the partition is hidden, the hide marker is
    /// written before the layout changes, and the log is committed before FinishFsEdit writes
    /// metadata. A viewBase below zero means the view starts at OldOffset.
    /// </summary>
    public static void RunFsEdit(FsEditLog fl, PhysicalDiskDevice dev, long viewLength,
        Func<IBlockDevice, FsEditLog.Writer, Action> prepare, Action<string> log,
        long viewBase = -1)
    {
        if (FsEditLog.SecureDir() == null) throw new FsEditRefused(UnsafeDirMsg());
        var lay = dev.GetLayout();
        // The partition is located by its old offset and length because the table has not been
        // touched yet.
        int k = LayoutPatcher.FindByOffset(lay, fl.OldOffset, fl.OldLength);
        if (k < 0) throw new FsEditRefused("Không thấy phân vùng trong bảng phân vùng.");
        string why = LayoutPatcher.CheckNewGeometry(lay, k, fl.NewOffset, fl.NewLength, fl.DiskSize);// trước khi ẨN
        if (why.Length > 0) throw new FsEditRefused(why);
        // The original type is recorded before any change so that both the failure handler and
        // FinishFsEdit can restore it.
        fl.OrigTypeHex = BootJob.Hex(LayoutPatcher.GetTypeBytes(lay, k));
        // The first four bytes of the layout, read as Int32 and equal to 1, select the GPT variant
        // of the hide type.
        fl.HideTypeHex = BootJob.Hex(BootJob.HideType(BitConverter.ToInt32(lay, 0) == 1));
        var view = new PartitionView(dev, viewBase >= 0 ? viewBase : fl.OldOffset, viewLength);
        // These two flags drive the catch filter below. Restoring happens only in the window
        // between hiding and committing.
        bool hidden = false, committed = false;
        // Trước khi chốt nhật ký (Commit), lỗi ở bất kỳ pha nào ⇒ trả lại mã loại gốc.
        try
        {
            // The writer is scoped to the try block, so it is disposed before the restore handler
            // runs.
            using var writer = fl.BeginWrite();
            Action replay;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            DiskPartitionExecutor.Phase("Lập kế hoạch sửa hệ thống tệp (chỉ đọc)");
            // prepare only plans and returns the replay action. Its InvalidOperationException or
            // InvalidDataException becomes FsEditRefused. Other exception types pass through
            // unchanged. In either case nothing has been hidden yet.
            try { replay = prepare(view, writer); }
            catch (Exception ex) when (ex is InvalidOperationException || ex is InvalidDataException) { throw new FsEditRefused(ex.Message, ex); }
            log($"  ⏱ Lập kế hoạch: {sw.ElapsedMilliseconds} ms · nhật ký redo {fl.Entries} mục ({PartFmt.Size(fl.Bytes)})");
            // The marker goes to disk before the type change, so a crash after SetLayout leaves a
            // marker that RecoverOrphanHides can use to unhide the partition.
            fl.WriteHideMarker();
            LayoutPatcher.SetTypeBytes(lay, k, BootJob.FromHex(fl.HideTypeHex));
            dev.SetLayout(lay);
            hidden = true;
            log("  ✓ Đã ẨN phân vùng trong lúc sửa (mất điện: Windows không gắn ổ đang sửa dở)");
            sw.Restart();
            DiskPartitionExecutor.Phase("Chuyển dữ liệu vào chỗ trống (đọc lại xác minh)");
            replay();
            log($"  ⏱ Chuyển dữ liệu: {sw.ElapsedMilliseconds / 1000.0:0.0} s");
            // Once committed, the catch filter no longer matches. A later failure in FinishFsEdit
            // leaves the partition hidden and the log pending for ResumeFsEdit.
            writer.Commit(fl.FilePath);// CHỐT nhật ký
            committed = true;
        }
        catch when (hidden && !committed)// trả ổ về mã loại gốc rồi ném lại lỗi gốc
        {
            try
            {
                var a = dev.GetLayout();
                int kk = LayoutPatcher.FindByOffset(a, fl.OldOffset, fl.OldLength);
                if (kk >= 0) { LayoutPatcher.SetTypeBytes(a, kk, BootJob.FromHex(fl.OrigTypeHex)); dev.SetLayout(a); }// trả mã loại gốc
                // If restoring the layout throws, this delete is skipped and the marker stays for
                // RecoverOrphanHides. Errors here are swallowed so that the original exception is
                // the one rethrown.
                File.Delete(FsEditLog.HidePath(fl.Id));
            }
            catch (Exception ex) { Diag.Silent("WinDiskDevice.Catch", ex); }
            throw;
        }
        // Runs only after a successful commit. A committed log on disk is what ResumeFsEdit later
        // finishes.
        FinishFsEdit(fl, dev, log);
    }

    // Pha sau khi chốt: ghi metadata theo nhật ký redo, cập nhật bảng phân vùng, hiện lại ổ.
    static void FinishFsEdit(FsEditLog fl, PhysicalDiskDevice dev, Action<string> log)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // The log must pass the trust check before it is opened, even though this process just
        // wrote it.
        if (!FsEditLog.IsTrusted(fl.FilePath)) throw new InvalidDataException(UntrustedMsg(fl.FilePath));
        var opened = FsEditLog.Open(fl.FilePath) ?? throw new InvalidDataException("Nhật ký redo hỏng: " + fl.FilePath);
        var cur = dev.GetLayout();
        int kDone = LayoutPatcher.FindByOffset(cur, fl.NewOffset, fl.NewLength);
        // This detects a finished earlier run: the entry is at the new geometry and carries the
        // original type. The geometry-changed condition is required, because when new equals old
        // an untouched table would match the same test.
        if (kDone >= 0 && fl.OrigTypeHex.Length > 0 && BootJob.Hex(LayoutPatcher.GetTypeBytes(cur, kDone)) == fl.OrigTypeHex
            && (fl.NewOffset != fl.OldOffset || fl.NewLength != fl.OldLength))
        {// bảng đã ở vị trí mới và ổ đã hiện: lần trước đã xong
            opened.MarkDone();
            log("  ✓ Lần sửa trước đã hoàn tất (bảng phân vùng ở vị trí mới, ổ đã hiện) - không ghi lại metadata");
            return;
        }
        DiskPartitionExecutor.Phase("Ghi metadata hệ thống tệp theo nhật ký redo");
        // Replay writes every logged metadata entry to the device, before the table is changed.
        opened.Replay(dev);
        log($"  ⏱ Ghi metadata: {opened.Entries} mục, {PartFmt.Size(opened.Bytes)} · {sw.ElapsedMilliseconds} ms (đọc lại khớp)");
        DiskPartitionExecutor.Phase("Cập nhật bảng phân vùng");
        var lay = dev.GetLayout();
        int k = LayoutPatcher.FindByOffset(lay, fl.OldOffset, fl.OldLength);
        // Looking up by old geometry and then by new geometry lets a rerun continue after the
        // table was already moved.
        if (k < 0) k = LayoutPatcher.FindByOffset(lay, fl.NewOffset, fl.NewLength);// mục ở vị trí cũ, hoặc đã ở vị trí mới
        if (k < 0) throw new InvalidOperationException("Không thấy phân vùng trong bảng (vị trí cũ lẫn mới) - gửi nhật ký cho kỹ thuật viên. Metadata đã ghi xong.");
        // Start and length are rewritten only when they differ, so an entry already at the new
        // geometry skips the geometry check.
        if (LayoutPatcher.Start(lay, k) != fl.NewOffset || LayoutPatcher.Length(lay, k) != fl.NewLength)
        {
            string why = LayoutPatcher.CheckNewGeometry(lay, k, fl.NewOffset, fl.NewLength, fl.DiskSize);
            if (why.Length > 0) throw new InvalidOperationException(why);
            LayoutPatcher.SetStart(lay, k, fl.NewOffset);
            LayoutPatcher.SetLength(lay, k, fl.NewLength);
        }
        // The original type is written in the same layout update as the new geometry, which
        // unhides the partition.
        if (fl.OrigTypeHex.Length > 0) LayoutPatcher.SetTypeBytes(lay, k, BootJob.FromHex(fl.OrigTypeHex));
        dev.SetLayout(lay);
        if (LayoutPatcher.FindByOffset(dev.GetLayout(), fl.NewOffset, fl.NewLength) < 0)
            throw new InvalidOperationException("Đọc lại bảng: chưa thấy phân vùng ở vị trí mới.");
        // MarkDone comes last. Any failure above leaves the log pending so it can be resumed.
        opened.MarkDone();
        log($"  ✓ Bảng phân vùng: {fl.NewOffset / 1048576} MB, {PartFmt.Size(fl.NewLength)} · đã hiện lại ổ");
    }

    static string UntrustedMsg(string path) => LanguageManager.IsEnglish
        ? $"The redo journal {path} was not written by EVVOVO on this machine (missing / wrong MAC) - not replayed."
        : $"Nhật ký redo {path} không do EVVOVO trên máy này ghi (thiếu / sai MAC) - không chạy lại.";

    /// <summary>Chạy tiếp nhật ký redo còn dở.</summary>
    public static void ResumeFsEdit(string path, Action<string> log)
    {
        // The trust check runs before the file is parsed.
        if (!FsEditLog.IsTrusted(path)) throw new InvalidDataException(UntrustedMsg(path));
        var fl = FsEditLog.Open(path)
            ?? throw new InvalidDataException("Nhật ký redo HỎNG: " + path + " - KHÔNG xóa tệp; gửi cho kỹ thuật viên.");
        // The stored disk number is re-resolved from DiskId, and the identity must match before
        // the device is opened for writing.
        fl.DiskNumber = DiskPartitionManagerService.ResolveDisk(fl.DiskNumber, fl.DiskId, log);
        DiskIdentity.Require(fl.DiskId, DiskPartitionManagerService.DiskIdFor(fl.DiskNumber, fl.DiskId), fl.DiskNumber);
        using var dev = new PhysicalDiskDevice(fl.DiskNumber, fl.DiskSize, fl.Sector);
        FinishFsEdit(fl, dev, log);
    }

    /// <summary>true ⇒ lần sửa dừng đúng lúc chốt nhật ký (còn tệp .new đọc được) - không tự hiện lại ổ.</summary>
    public static bool NeedsTechnician(FsEditLog? fl) => fl != null && File.Exists(fl.FilePath + ".new") && FsEditLog.Open(fl.FilePath + ".new") != null;

    /// <summary>Hiện lại các phân vùng còn bị ẩn do lần sửa hệ thống tệp dừng trước khi ghi metadata; trả về số phân vùng đã hiện lại.</summary>
    public static int RecoverOrphanHides(Action<string> log)
    {
        int n = 0;
        foreach (var mk in FsEditLog.OrphanHideMarkers())
        {
            // Markers left at the commit point are skipped and logged, and their files are kept.
            if (NeedsTechnician(mk))
            {
                log($"⛔ Phân vùng {mk.PartitionNumber} (ổ {mk.DiskNumber}): lần sửa hệ thống tệp trước dừng ĐÚNG lúc chốt nhật ký (còn {Path.GetFileName(mk.FilePath)}.new) - KHÔNG tự hiện lại ổ. Giữ nguyên các tệp trong {FsEditLog.Dir} và gửi cho kỹ thuật viên.");
                continue;
            }
            try
            {
                mk.DiskNumber = DiskPartitionManagerService.ResolveDisk(mk.DiskNumber, mk.DiskId, log);
                DiskIdentity.Require(mk.DiskId, DiskPartitionManagerService.DiskIdFor(mk.DiskNumber, mk.DiskId), mk.DiskNumber);
                using var dev = new PhysicalDiskDevice(mk.DiskNumber, mk.DiskSize, mk.Sector);
                var lay = dev.GetLayout();
                int k = LayoutPatcher.FindByOffset(lay, mk.OldOffset, mk.OldLength);
                // The type is restored only when the entry at the old geometry still carries the
                // hide type. An entry whose type already changed is left untouched.
                if (k >= 0 && BootJob.Hex(LayoutPatcher.GetTypeBytes(lay, k)) == mk.HideTypeHex)
                {
                    LayoutPatcher.SetTypeBytes(lay, k, BootJob.FromHex(mk.OrigTypeHex));
                    dev.SetLayout(lay);
                }
                // The marker is deleted and counted even when no layout change was needed. Both
                // steps are skipped if anything above throws, so the marker stays for a later
                // attempt.
                File.Delete(FsEditLog.HidePath(mk.Id));
                n++;
                log($"✓ Đã hiện lại phân vùng {mk.PartitionNumber} (lần sửa trước dừng trước khi ghi metadata - dữ liệu nguyên vẹn)");
            }
            catch (Exception ex) { log($"⚠ Chưa hiện lại được phân vùng {mk.PartitionNumber}: " + ex.Message); }
        }
        return n;
    }

    /// <summary>Dời phân vùng KHÔNG có hệ thống tệp: chỉ sửa bảng phân vùng, không chép dữ liệu.</summary>
    public static void MoveMetadataOnly(PartitionOperation op, string lockPath, long diskSize, int sector, Action<string> log)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        long oldOff = op.SourceOffset, oldLen = op.OldSize, newOff = op.CreateOffset,
             newLen = op.NewSize > 0 ? op.NewSize : op.OldSize;// đổi kích thước TRONG lần dời
        QuickVolumeLock? quick = null;
        try
        {
            DiskPartitionExecutor.Phase("Khóa ổ + kiểm tra vùng không có hệ thống tệp");
            // The lock is taken only when a lock path is given. It is released in finally even on
            // failure.
            if (!string.IsNullOrEmpty(lockPath)) quick = QuickVolumeLock.Acquire(lockPath, true, 4, 60);
            using var dev = new PhysicalDiskDevice(op.DiskNumber, diskSize, sector);
            // A non-empty signature means the region holds a file system, so this table-only path
            // is refused before anything is written.
            string sig = BootGeometry.BlankSignature(dev, oldOff, oldLen, sector);
            if (sig.Length > 0) throw new NotBlankException($"Phân vùng có chữ ký hệ thống tệp ({sig}) - không dùng đường chỉ sửa bảng phân vùng.");
            DiskPartitionExecutor.Phase("Cập nhật bảng phân vùng (chỉ metadata)");
            var lay = dev.GetLayout();
            int k = LayoutPatcher.FindByOffset(lay, oldOff, oldLen);
            if (k < 0) throw new InvalidOperationException($"Không tìm thấy phân vùng tại {oldOff} ({oldLen} B) trong bảng phân vùng. Chưa thay đổi gì.");
            var typeRaw = LayoutPatcher.GetTypeBytes(lay, k);
            bool gpt = BitConverter.ToInt32(lay, 0) == 1;
            // The GPT type is formatted as a braced GUID string and the MBR type as the first type
            // byte. Each path leaves the other value empty or zero for the Windows-data check.
            string gptType = gpt ? "{" + new Guid(typeRaw).ToString("D") + "}" : "";
            int mbrType = gpt ? 0 : typeRaw[0];
            // chỉ nhận loại dữ liệu Windows (loại khác có thể chứa dữ liệu Linux / RAID)
            if (!OperationPlanner.IsWindowsDataType(gptType, mbrType))
                throw new NotBlankException($"Mã loại phân vùng ({(gpt ? new Guid(typeRaw).ToString("D") : "MBR 0x" + typeRaw[0].ToString("X2"))}) không phải loại dữ liệu Windows - có thể chứa dữ liệu Linux / RAID, không dùng đường chỉ sửa bảng phân vùng.");
            string why = LayoutPatcher.CheckNewGeometry(lay, k, newOff, newLen, diskSize);
            // Every refusal up to this point happens before SetLayout, which is why the messages
            // say nothing has changed.
            if (why.Length > 0) throw new InvalidOperationException(why + " Chưa thay đổi gì.");
            LayoutPatcher.SetStart(lay, k, newOff);
            // Length is written only when it differs, so a pure move keeps the existing size
            // field.
            if (newLen != oldLen) LayoutPatcher.SetLength(lay, k, newLen);
            dev.SetLayout(lay);
            // The table is re-read to confirm that the entry now sits at the new geometry.
            if (LayoutPatcher.FindByOffset(dev.GetLayout(), newOff, newLen) < 0)
                throw new InvalidOperationException($"Đọc lại bảng phân vùng: chưa thấy phân vùng tại vị trí mới {newOff} - kiểm tra bằng Disk Management.");
        }
        finally
        {
            quick?.Dispose();
        }
        // Logged only on success, after the lock is released.
        log($"  ✓ CHỈ METADATA: phân vùng {op.PartitionNumber} {oldOff / 1048576} MB → {newOff / 1048576} MB, {PartFmt.Size(oldLen)} → {PartFmt.Size(newLen)} (không chép sector dữ liệu nào)  ⏱ {sw.ElapsedMilliseconds} ms");
    }

    /// <summary>Trả bảng phân vùng về đúng vị trí + kích thước cũ.</summary>
    public static void RestoreGeometry(int disk, long diskSize, int sector,
        long curOff, long curLen, long oldOff, long oldLen)
    {
        using var dev = new PhysicalDiskDevice(disk, diskSize, sector);
        var lay = dev.GetLayout();
        // The entry is looked up at its current geometry first.
        int k = LayoutPatcher.FindByOffset(lay, curOff, curLen);
        if (k < 0)
        {
            // If only the old geometry is present, the table is already restored and the call
            // returns without writing. Type bytes are never changed here.
            if (LayoutPatcher.FindByOffset(lay, oldOff, oldLen) >= 0) return;
            throw new InvalidOperationException("Không tìm thấy phân vùng để trả vị trí cũ.");
        }
        string why = LayoutPatcher.CheckNewGeometry(lay, k, oldOff, oldLen, diskSize);
        if (why.Length > 0) throw new InvalidOperationException(why);
        LayoutPatcher.SetStart(lay, k, oldOff);
        if (oldLen != curLen) LayoutPatcher.SetLength(lay, k, oldLen);
        dev.SetLayout(lay);
    }

    public static void Move(PartitionOperation op, string lockPath, long diskSize, int sector, Action<string> log,
                            bool allowSkip = true, bool identityVerified = false)
    {
        // An insecure journal folder stops the move before any journal is written.
        if (FsEditLog.SecureDir() == null) throw new UnauthorizedAccessException(UnsafeDirMsg());
        var j = new MoveJournal
        {
            Id = op.Id,
            DiskId = op.DiskUniqueId,
            DiskNumber = op.DiskNumber,
            PartitionNumber = op.PartitionNumber,
            OldOffset = op.SourceOffset,
            NewOffset = op.CreateOffset,
            Length = op.OldSize,
            ChunkSize = BlockMoveEngine.ChunkFor(op.CreateOffset - op.SourceOffset, Math.Max(512, sector))
        };
        // The name matches Scan's "move_*.json" pattern, so an interrupted move shows up as
        // pending.
        string path = Path.Combine(Dir, "move_" + j.Id + ".json");
        // The journal is saved before any disk work, so even an early interruption leaves
        // something to resume or roll back.
        j.Save(path);
        Resume(path, lockPath, diskSize, sector, log, allowSkip, identityVerified);
    }

    /// <summary>
    /// Hoàn tác lần dời chưa cập nhật bảng phân vùng: chép dữ liệu về vị trí cũ, trả mã loại gốc.
    /// Bảng đã cập nhật vị trí mới ⇒ không hoàn tác.
    /// </summary>
    public static void RollbackMove(string path, string? lockPath, long diskSize, int sector, Action<string> log)
    {
        var j = MoveJournal.Load(path);
        int resolved = DiskPartitionManagerService.ResolveDisk(j.DiskNumber, j.DiskId, log);
        // A changed disk number is saved right away so that later runs open the right disk.
        if (resolved != j.DiskNumber) { j.DiskNumber = resolved; j.Save(path); }
        DiskIdentity.Require(j.DiskId, DiskPartitionManagerService.DiskIdFor(j.DiskNumber, j.DiskId), j.DiskNumber);
        // Once the table points to the new location, data can only go forward through Resume.
        if (j.TableUpdated) throw new InvalidOperationException("Bảng phân vùng đã cập nhật vị trí mới - không hoàn tác; hãy Chạy tiếp để hoàn tất.");
        VolumeLock? exLock = null;
        try
        {
            // No exclusive lock is taken when the journal records the partition as hidden.
            if (!string.IsNullOrEmpty(lockPath) && !j.Hidden) exLock = new VolumeLock(lockPath);
            using var dev = new PhysicalDiskDevice(j.DiskNumber, diskSize, sector);
            // Rollback saves the journal through the callback as it copies blocks back.
            BlockMoveEngine.Rollback(dev, j, m => m.Save(path), _ => { });
            // A failed HiddenSectors patch is logged and does not stop the rollback.
            try { log("  ✓ " + BootGeometry.PatchHiddenAt(dev, j.OldOffset, j.Length, sector)); }
            catch (Exception ex) { log($"  ⚠ Không đồng bộ được HiddenSectors ở vị trí cũ ({ex.Message}) - không ảnh hưởng dữ liệu; chkdsk có thể tự sửa."); }
            // Trả mã loại gốc nếu phân vùng còn đang ẩn
            var lay = dev.GetLayout();
            // The entry is searched at the old offset with the original length, where a
            // not-yet-updated table still holds it.
            int kk = LayoutPatcher.FindByOffset(lay, j.OldOffset, j.Length);
            if (IsHiddenNow(lay, kk, j) && j.OrigTypeHex.Length > 0)
            {
                LayoutPatcher.SetTypeBytes(lay, kk, BootJob.FromHex(j.OrigTypeHex));
                dev.SetLayout(lay);
                log("  ✓ Đã trả mã loại phân vùng gốc (hiện lại ổ)");
            }
        }
        finally { exLock?.Dispose(); }
        // The journal is reloaded so that "done" is written on top of the state Rollback
        // persisted, not over an older in-memory copy.
        j = MoveJournal.Load(path);// đọc lại bản đã lưu
        j.State = "done";
        j.Save(path);
        // The per-move ".log" progress file beside the journal is deleted. A failed delete is only
        // logged.
        try { File.Delete(path + ".log"); } catch (Exception ex) { Diag.Silent("WinDiskDevice.Catch", ex); }
        log("  ✓ Đã trả dữ liệu về vị trí cũ và xác minh từng khối - phân vùng dùng lại bình thường");
    }

    /// <summary>
    /// This overload allows skipping unused clusters and verifies the disk identity.
    /// </summary>
    public static void Resume(string path, string? lockPath, long diskSize, int sector, Action<string> log)
        => Resume(path, lockPath, diskSize, sector, log, true);

    public static void Resume(string path, string? lockPath, long diskSize, int sector, Action<string> log,
                              bool allowSkip, bool identityVerified = false)
    {
        var j = MoveJournal.Load(path);
        // Boot-scheduled and rolling-back journals are refused before any disk is opened.
        if (IsWaitingForBoot(j)) throw new InvalidOperationException("Lần dời này đã được lên lịch chạy lúc khởi động lại - hãy khởi động lại máy, hoặc Hủy lịch rồi xếp hàng lại.");
        if (j.State == "rolling-back" || j.State == "rolled-back")
            throw new InvalidOperationException("Lần dời này đang/đã được HOÀN TÁC - KHÔNG thể chạy tiếp. Hãy bấm Hoàn tác để hoàn tất trả dữ liệu về vị trí cũ.");
        // Move passes identityVerified through. When false, the disk is re-resolved by DiskId and
        // its identity required, and a changed number is saved.
        if (!identityVerified)
        {
            int resolved0 = DiskPartitionManagerService.ResolveDisk(j.DiskNumber, j.DiskId, log);
            if (resolved0 != j.DiskNumber) { j.DiskNumber = resolved0; j.Save(path); }
            DiskIdentity.Require(j.DiskId, DiskPartitionManagerService.DiskIdFor(j.DiskNumber, j.DiskId), j.DiskNumber);
        }

        VolumeLock? volLock = null;
        try
        {
            using var dev = new PhysicalDiskDevice(j.DiskNumber, diskSize, sector);
            var lay = dev.GetLayout();
            int k = LayoutPatcher.FindByOffset(lay, j.OldOffset, j.Length);
            // Whether the partition is hidden is read from the live table, not from the journal
            // flag.
            bool mineHidden = IsHiddenNow(lay, k, j);

            // When the copy is already done, the run goes straight to the table update.
            if (!j.CopyDone)
            {
                if (k < 0) throw new InvalidOperationException("Không thấy phân vùng nguồn ở vị trí cũ trong bảng phân vùng - KHÔNG chạy tiếp. Gửi nhật ký cho kỹ thuật viên.");
                // Vùng đích phải vẫn trống trước khi ghi tiếp
                string why = LayoutPatcher.CheckNewGeometry(lay, k, j.NewOffset, j.NewLength > 0 ? j.NewLength : j.Length, diskSize);
                if (why.Length > 0) throw new MoveTargetBusyException($"Vùng đích của lần dời không còn trống ({why}) - KHÔNG chạy tiếp để tránh đè dữ liệu. Hãy bấm Hoàn tác (dữ liệu nguồn vẫn nguyên vẹn nếu chưa chép khối nào đè lên).");

                DiskPartitionExecutor.Phase("Khóa ổ + đọc bản đồ cluster");
                var sw = System.Diagnostics.Stopwatch.StartNew();
                (byte[] bitmap, long clusters, int clustSize)? snap = null;
                string bmNote;

                if (mineHidden)
                {
                    // A hidden partition takes no lock. Skipping unused clusters then depends on
                    // the saved snapshot, and a missing or invalid snapshot means a full copy.
                    snap = allowSkip && j.BitmapSnapshot ? BootJob.ReadSnapshot(SnapshotPath(path)) : null;
                    bmNote = "phân vùng đang ẩn (Windows không gắn) → không cần khóa; " + (snap != null
                        ? "dùng ảnh bitmap đã lưu lúc bắt đầu (tổng FNV khớp) → chỉ chép cluster đang dùng"
                        : "không có ảnh bitmap hợp lệ → chép toàn bộ vùng");
                }
                else
                {
                    if (!string.IsNullOrEmpty(lockPath))
                        volLock = new VolumeLock(lockPath, allowSkip && j.ChunksDone == 0 && j.IntentChunk < 0 && lockPath.Length == 1, j.DiskNumber, j.OldOffset, j.Length);
                    // A definite extent mismatch on a fresh run aborts before anything changes. A
                    // null ExtentMatches does not trigger this.
                    if (volLock != null && volLock.ExtentMatches == false && j.ChunksDone == 0 && j.IntentChunk < 0 && !j.Hidden)
                        throw new InvalidOperationException($"Ổ \"{lockPath}\" không phải phân vùng đang dời ({volLock.ExtentNote}) - KHÔNG dời. Hãy Đọc lại rồi xếp hàng lại. Chưa thay đổi gì.");
                    if (volLock != null && volLock.ExtentNote.Length > 0)
                        log("  ⓘ Đối chiếu volume khóa: " + volLock.ExtentNote);
                    snap = volLock?.Bitmap;
                    bmNote = volLock?.BitmapNote ?? "không khóa ổ (không có ký tự) → chép toàn bộ vùng";
                    // Không có bitmap từ Windows: thử đọc thô bảng cấp phát FAT/exFAT và đối chiếu với dung lượng Windows báo
                    if (snap == null && volLock != null && volLock.ExtentMatches == true && allowSkip && j.ChunksDone == 0 && lockPath!.Length == 1)
                    {
                        try
                        {
                            var fatMap = FatClusterMap.Read(new OffsetDevice(dev, j.OldOffset, j.Length));
                            // Slack is the larger of 64 MiB and 1% of UsedBefore. With UsedBefore
                            // 20 GiB the slack is about 205 MiB, so the map must report at least
                            // about 19.8 GiB in use. With 2 GiB the slack is 64 MiB.
                            long slack = Math.Max(64 << 20, volLock.UsedBefore / 100);
                            // An unknown usage (below zero), or a map that reports noticeably less
                            // than Windows, is rejected and the whole region is copied.
                            if (volLock.UsedBefore < 0 || fatMap.UsedDataBytes + slack < volLock.UsedBefore)
                                bmNote += $" | {fatMap.Kind}: bản đồ báo dùng {PartFmt.Size(fatMap.UsedDataBytes)} - KHÔNG ĐẠT đối chiếu với Windows ({PartFmt.Size(volLock.UsedBefore)}) → chép toàn bộ vùng";
                            else
                            {
                                snap = (fatMap.Bitmap, fatMap.Clusters, fatMap.ClusterSize);
                                bmNote += $" | {fatMap.Kind}: đang dùng {PartFmt.Size(fatMap.UsedDataBytes)} (Windows báo {PartFmt.Size(volLock.UsedBefore)}, đọc thô bảng cấp phát - ĐẠT) → chỉ chép cluster đang dùng";
                            }
                        }
                        catch (Exception ex) { bmNote += " | không đọc được bản đồ FAT/exFAT (" + ex.Message + ")"; }
                    }
                    // Snapshot saving and hiding happen only on a fresh, visible, located
                    // partition. Resumed runs keep what was recorded earlier.
                    if (!mineHidden && k >= 0 && j.ChunksDone == 0 && j.IntentChunk < 0)
                    {
                        if (snap != null)// lưu ảnh bitmap để lần chạy tiếp (khi ổ đang ẩn) vẫn chỉ chép cluster đang dùng
                        {
                            // The "B 1" progress entry and the BitmapSnapshot flag record that a
                            // snapshot exists. If saving fails, a resumed run copies everything.
                            try { BootJob.WriteSnapshot(SnapshotPath(path), snap.Value.bitmap, snap.Value.clusters, snap.Value.clustSize); MoveJournal.AppendProgress(path, "B 1"); j.BitmapSnapshot = true; }
                            catch (Exception ex) { log($"  ⚠ Không lưu được ảnh bitmap ({ex.Message}) - nếu gián đoạn, chạy tiếp sẽ chép toàn bộ"); }
                        }
                        j.OrigTypeHex = BootJob.Hex(LayoutPatcher.GetTypeBytes(lay, k));
                        j.HideTypeHex = BootJob.Hex(BootJob.HideType(BitConverter.ToInt32(lay, 0) == 1));
                        j.Save(path);// lưu mã loại TRƯỚC khi ẩn
                        LayoutPatcher.SetTypeBytes(lay, k, BootJob.FromHex(j.HideTypeHex));
                        dev.SetLayout(lay);
                        // The "H 1" progress entry records the hide right after the layout write.
                        MoveJournal.AppendProgress(path, "H 1");
                        j.Hidden = true;
                        log("  ✓ Đã ẨN phân vùng trong lúc dời (mất điện giữa chừng: Windows không gắn ổ đang dời dở; mã loại gốc trả lại khi xong)");
                    }
                }
                log($"  ⏱ Khóa ổ + bản đồ cluster: {sw.ElapsedMilliseconds} ms · {bmNote}");

                log($"  … Dời {PartFmt.Size(j.Length)} từ {j.OldOffset / 1048576} MB tới {j.NewOffset / 1048576} MB (khối {j.ChunkSize / 1024} KB, đã xong {j.ChunksDone}/{j.ChunkCount})");
                // last holds the most recently logged 5% step.
                int last = -1;
                // Both stay null without a bitmap, which makes BlockMoveEngine copy the full
                // region.
                Func<long, int, bool>? used = null;
                Func<long, int, List<(int start, int n)>>? ranges = null;
                if (snap != null)
                {
                    used = BlockMoveEngine.FromBitmap(snap.Value.bitmap, snap.Value.clusters, snap.Value.clustSize);
                    ranges = BlockMoveEngine.RangesFromBitmap(snap.Value.bitmap, snap.Value.clusters, snap.Value.clustSize);
                    log("  ⓘ Chỉ chép CLUSTER đang dùng (bỏ khối trống + phần trống trong khối)");
                }
                var sw2 = System.Diagnostics.Stopwatch.StartNew();
                DiskPartitionExecutor.Phase("Dời dữ liệu (chép khối + đọc lại xác minh)");
                using var moveDev = new PhysicalDiskDevice(j.DiskNumber, diskSize, sector);
                using var mlog = MoveJournal.OpenProgress(path);
                // Progress f runs from 0 to 1 and is logged once per 5% step. For example, f =
                // 0.37 gives pct 37 and step 7, logged once on entering 35–39%.
                BlockMoveEngine.Run(dev, j, m => m.Save(path), f =>
                {
                    DiskPartitionExecutor.ReportMove(j);
                    int pct = (int)(f * 100);
                    if (pct / 5 != last) { last = pct / 5; log($"    {pct} %  · {j.StatsText()}"); }
                }, -1, used, mlog.Append, moveDev, ranges);
                log($"  ⏱ Dời dữ liệu: {sw2.Elapsed.TotalSeconds:0.0} s · {j.StatsText()}");
                log("  ✓ Đã chép + đọc lại khớp toàn bộ dữ liệu");
            }

            var sw3 = System.Diagnostics.Stopwatch.StartNew();
            DiskPartitionExecutor.Phase("Cập nhật bảng phân vùng");
            // Skipped when an earlier run already updated the table.
            if (!j.TableUpdated)
            {
                long len = j.NewLength > 0 ? j.NewLength : j.Length;
                // HiddenSectors is patched at the new offset unless the move is metadata only. A
                // failure here is not fatal.
                if (!j.MetadataOnly)
                    try { log("  ✓ " + BootGeometry.PatchHiddenAt(dev, j.NewOffset, len, sector)); }
                    catch (Exception ex) { log($"  ⚠ Không đồng bộ được HiddenSectors ({ex.Message}) - không ảnh hưởng dữ liệu; chkdsk có thể tự sửa."); }
                lay = dev.GetLayout();
                int kOld = LayoutPatcher.FindByOffset(lay, j.OldOffset, j.Length);
                int kNew = LayoutPatcher.FindByOffset(lay, j.NewOffset, len);
                // Old entry gone and new entry present means an earlier run moved the table but
                // stopped before saving the journal. Only the type is restored.
                if (kOld < 0 && kNew >= 0)
                {// bảng đã cập nhật ở lần chạy trước (dừng trước khi lưu nhật ký)
                    if (IsHiddenNow(lay, kNew, j) && j.OrigTypeHex.Length > 0) { LayoutPatcher.SetTypeBytes(lay, kNew, BootJob.FromHex(j.OrigTypeHex)); dev.SetLayout(lay); }
                    j.TableUpdated = true;
                }
                else
                {
                    // With neither entry found, the data is already at the new place but the table
                    // cannot be fixed here.
                    if (kOld < 0) throw new InvalidOperationException($"Không tìm thấy mục phân vùng cần sửa trong bảng (vị trí {j.OldOffset}). Dữ liệu đã nằm ở vị trí mới - gửi nhật ký cho kỹ thuật viên.");
                    string why = LayoutPatcher.CheckNewGeometry(lay, kOld, j.NewOffset, len, diskSize);
                    if (why.Length > 0) throw new InvalidOperationException(why + " Bảng phân vùng CHƯA đổi.");
                    LayoutPatcher.SetStart(lay, kOld, j.NewOffset);
                    if (len != j.Length) LayoutPatcher.SetLength(lay, kOld, len);
                    // Unhiding happens in the same SetLayout call as the geometry change.
                    if (IsHiddenNow(lay, kOld, j) && j.OrigTypeHex.Length > 0) LayoutPatcher.SetTypeBytes(lay, kOld, BootJob.FromHex(j.OrigTypeHex));
                    dev.SetLayout(lay);
                    j.TableUpdated = true;
                }
                j.State = "table-updated";
                // "table-updated" is saved before verification, so RollbackMove refuses from this
                // point on.
                j.Save(path);
                log($"  ✓ Đã cập nhật vị trí phân vùng trong bảng phân vùng (GPT chính + dự phòng do Windows ghi)  ⏱ {sw3.ElapsedMilliseconds} ms");
            }
        }
        finally { volLock?.Dispose(); }
        var sw4 = System.Diagnostics.Stopwatch.StartNew();
        DiskPartitionExecutor.Phase("Xác minh vị trí phân vùng sau khi dời");
        var live = DiskPartitionManagerService.CurrentPartition(j.DiskNumber, j.PartitionNumber);
        // If the live offset differs, the partition is searched by its new offset, because Windows
        // may have renumbered it.
        if (live.off != j.NewOffset)
            try
            {// Windows có thể đã đánh số lại phân vùng: tìm theo vị trí mới
                var found = DiskPartitionManagerService.DiskSnapshot(j.DiskNumber).parts.FirstOrDefault(x => x.off == j.NewOffset && x.len > 0);
                // FirstOrDefault returns a default tuple with len 0 when nothing matches, which
                // counts as not found.
                if (found.len > 0)
                {
                    if (found.number != j.PartitionNumber)
                        log($"  ⓘ Windows đã đánh số lại phân vùng: {j.PartitionNumber} → {found.number}");
                    j.PartitionNumber = found.number;
                    // The drive letter from the earlier query is kept.
                    live = (found.off, found.len, live.letter);
                }
            }
            catch (Exception ex) { Diag.Silent("WinDiskDevice.VerifyByOffset", ex); }
        log($"  ⏱ Xác minh vị trí sau khi dời: {sw4.ElapsedMilliseconds} ms");
        // The journal stays "table-updated" on failure, so Resume can verify again.
        if (live.off != j.NewOffset) throw new InvalidOperationException($"Sau khi dời, Windows báo vị trí {live.off} (mong đợi {j.NewOffset}).");
        j.State = "done";
        j.Save(path);
        // The bitmap snapshot is deleted only after the journal is saved as done.
        try { File.Delete(SnapshotPath(path)); } catch (Exception ex) { Diag.Silent("WinDiskDevice.Catch", ex); }
        log($"  ✓ Xác minh: phân vùng {j.PartitionNumber} bắt đầu tại {j.NewOffset / 1048576} MB");
    }

    /// <summary>
    /// In RunFsEdit, each FsEditRefused is raised before the partition type is changed.
    /// </summary>
    public sealed class FsEditRefused : Exception { public FsEditRefused(string m, Exception? inner = null) : base(m, inner) { } }
    /// <summary>
    /// MoveMetadataOnly raises this before any layout write.
    /// </summary>
    public sealed class NotBlankException : InvalidOperationException { public NotBlankException(string m) : base(m) { } }
    // Vùng ĐÍCH không còn trống lúc chạy tiếp; dữ liệu nguồn vẫn nguyên ⇒ nhắc người dùng Hoàn tác.
    public sealed class MoveTargetBusyException : InvalidOperationException { public MoveTargetBusyException(string m) : base(m) { } }
}
