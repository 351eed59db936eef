using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using Microsoft.VisualBasic.FileIO;
using SysInfoWpf;

namespace SysInfoWpf.Services;

/// <summary>
/// Scans a folder tree for byte-identical files (grouped by size, narrowed by a quick edge-hash, then
/// confirmed full-file SHA-256) and, within each group, keeps the newest file and marks the rest as
/// duplicates to be sent to the Recycle Bin.
///
/// Also scans for "stale large files" — big files that haven't been touched in a while
/// and are therefore candidates for cleanup or archiving.
///
/// Scans run off the UI thread via <c>Task.Run</c>, report progress through
/// <see cref="IProgress{T}"/>, and honor cancellation via <see cref="CancellationToken"/>.
/// </summary>
public static class DuplicateFinderService
{
    /// <summary>
    /// The single blessed deletion path for this feature: every file goes to the Recycle Bin via
    /// VisualBasic <c>FileSystem.DeleteFile</c>. Nothing else in the feature may call
    /// <c>File.Delete</c> or otherwise permanently remove a file.
    /// </summary>
    public static int DeleteFilesToRecycleBin(IEnumerable<string> paths) => DeleteFilesToRecycleBinEx(paths).Deleted;

    /// <summary>
    /// Folders are compared by name at any depth, case-insensitively; the chosen root itself is
    /// exempt.
    /// </summary>
    private static readonly string[] ExcludedFolderNames = new[]
    {
        "$recycle.bin", "system volume information", "windows", "program files", "program files (x86)", "programdata",
        "appdata", "node_modules", ".git", ".vs", "recovery", "perflogs"
    };

    /// <summary>
    /// A file with any of these bits set is left out of both scans.
    /// </summary>
    private const FileAttributes CloudOnlyAttributes =
        FileAttributes.Offline | (FileAttributes)0x00040000 | (FileAttributes)0x00400000;

    /// <summary>
    /// Records what each file looked like at scan time (<c>path → (size, lastWriteTime)</c>) so that
    /// <see cref="DeleteFilesToRecycleBinEx"/> can refuse to delete a file that has changed in the meantime
    /// (a stale review — Thời gian thẩm định cũ). Cleared per file once safely deleted; survives across
    /// multiple delete calls from the same scan; replaced by the next scan's <c>RememberStamp</c> calls.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (long Size, DateTime LastWrite)> ScanStamps =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Entries are keyed case-insensitively by path; a later scan overwrites the entry for the same
    /// path.
    /// </summary>
    private static void RememberStamp(FileEntry e) =>
        ScanStamps[e.Path] = (e.Size, e.LastWrite);

    /// <summary>
    /// Picks the English text when LanguageManager.IsEnglish is set, else the Vietnamese one.
    /// </summary>
    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    /// <summary>
    /// Guarded delete path:
    /// (1) stale-review guard — tệp đã thay đổi (size, mtime) so với lần quét gần nhất thì bỏ qua;
    /// (2) ổ không có Thùng rác → bỏ qua, trừ khi cho phép xóa vĩnh viễn;
    /// (3) xóa từng tệp vào Thùng rác, lỗi của mỗi tệp được bắt và ghi thành cảnh báo.
    /// Trả về (thành công, bỏ qua, cảnh báo).
    /// </summary>
    public static RecycleResult DeleteFilesToRecycleBinEx(IEnumerable<string> paths, bool allowPermanentDelete = false)
    {
        var result = new RecycleResult();
        // A null sequence yields an empty result rather than throwing.
        if (paths == null) return result;
        foreach (var path in paths)
        {
            try
            {
                // Missing or blank paths are passed over silently and count toward neither Deleted
                // nor Skipped.
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) continue;

                // 1) stale-review guard
                var fi = new FileInfo(path);
                // Paths never recorded by a scan bypass this check and go straight to the volume
                // test.
                if (ScanStamps.TryGetValue(path, out var stamp))
                {
                    // Both values must match exactly, so a change to the timestamp alone is enough
                    // to skip the file.
                    if (fi.Length != stamp.Size || fi.LastWriteTime != stamp.LastWrite)
                    {
                        result.Skipped++;
                        result.Warnings.Add(L("Bỏ qua (tệp đã thay đổi sau khi quét): " + path, "Skipped (file changed since the scan): " + path));
                        continue;
                    }
                }

                // 2) no recycle bin on the target volume → nothing safe can be deleted for this file
                if (!HasRecycleBin(path) && !allowPermanentDelete)
                {
                    result.Skipped++;
                    result.Warnings.Add(L("Bỏ qua (ổ không có Thùng rác — sẽ bị xóa vĩnh viễn): " + path, "Skipped (drive has no Recycle Bin — would be deleted permanently): " + path));
                    continue;
                }

                // 3) send to Recycle Bin — DeleteFile's RecycleOption is always SendToRecycleBin here
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(
                    path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                // The stamp is removed only after a successful delete, so a failed attempt keeps
                // it for a retry.
                ScanStamps.TryRemove(path, out _);
                result.Deleted++;
                result.DeletedPaths.Add(path);
            }
            catch (Exception ex)
            {
                // A thrown delete counts as neither Deleted nor Skipped; only this warning records
                // it.
                result.Warnings.Add(L("Không xóa được " + path + ": " + ex.Message, "Could not delete " + path + ": " + ex.Message));
            }
        }
        return result;
    }

    /// <summary>
    /// Deleted plus Skipped can be fewer than the input count, because missing paths and failures
    /// are in neither.
    /// </summary>
    public sealed class RecycleResult
    {
        public int Deleted { get; set; }
        public int Skipped { get; set; }
        public List<string> Warnings { get; } = new();
        public List<string> DeletedPaths { get; } = new();
    }

    /// <summary>Ổ chứa path cố định (không phải mạng/CD/RAM) thì coi là có Thùng rác.</summary>
    internal static bool HasRecycleBin(string path)
    {
        try
        {
            // UNC paths count as having no Recycle Bin, so they are skipped unless permanent
            // delete is allowed.
            if (path.StartsWith(@"\\", StringComparison.Ordinal)) return false;
            // GetFullPath resolves a relative path against the current directory before the root
            // is taken.
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            if (string.IsNullOrEmpty(root)) return false;
            // Only fixed drives qualify; every other drive type returns false, as does any
            // exception.
            return new DriveInfo(root).DriveType == DriveType.Fixed;
        }
        catch { return false; }
    }

    /// <summary>True if this directory's name matches one of the well-known system/dev folders we never look inside.</summary>
    private static bool ShouldSkipDirectory(string dirPath, string rootPath)
    {
        // Never skip the root the user picked, even if its own name happens to match a blacklist entry.
        if (string.Equals(dirPath, rootPath, StringComparison.OrdinalIgnoreCase)) return false;
        // Trailing separators are trimmed so "C:\a\node_modules\" still yields the folder name; a
        // drive root yields empty and is never skipped.
        var name = Path.GetFileName(dirPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        if (string.IsNullOrEmpty(name)) return false;
        foreach (var excluded in ExcludedFolderNames)
            if (string.Equals(name, excluded, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>Enumerates files under <paramref name="root"/> that are at least <paramref name="minBytes"/>, skipping system and cloud-only files, symlinks/junctions, and well-known system/dev folders. Never throws on inaccessible paths.</summary>
    private static void CollectFiles(string root, long minBytes, CancellationToken ct, List<FileEntry> output, Action? onFile)
    {
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) return;
        // An explicit stack instead of recursion keeps deep trees from growing the call stack;
        // traversal is depth-first.
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            string current = pending.Pop();
            if (ShouldSkipDirectory(current, root)) continue;

            IEnumerable<string>? files = null;
            IEnumerable<string>? subDirs = null;
            // If the files cannot be listed, the whole folder is dropped, including its
            // subfolders; a failed subfolder listing still keeps the files.
            try { files = Directory.EnumerateFiles(current); } catch { continue; }
            try { subDirs = Directory.EnumerateDirectories(current); } catch { }

            if (files != null)
            {
                foreach (var filePath in files)
                {
                    try
                    {
                        var fi = new FileInfo(filePath);
                        // Skip system/reparse-point entries entirely.
                        var attrs = fi.Attributes;
                        if ((attrs & (FileAttributes.System | FileAttributes.ReparsePoint)) != 0) continue;
                        // Skip cloud-only placeholders — hashing them would trigger a download.
                        if ((attrs & CloudOnlyAttributes) != 0) continue;
                        // Files below minBytes are dropped here, so every later grouping only sees
                        // files at or above it.
                        if (fi.Length < minBytes) continue;
                        output.Add(new FileEntry { Path = filePath, Size = fi.Length, LastWrite = fi.LastWriteTime });
                    }
                    catch { }

                    // This runs for every file visited, including skipped or unreadable ones, so
                    // the progress count is files examined, not candidates.
                    onFile?.Invoke();
                }
            }

            if (subDirs != null)
            {
                foreach (var subDir in subDirs)
                {
                    try
                    {
                        // Excluded names are filtered before pushing, so those folders are never
                        // listed.
                        if (ShouldSkipDirectory(subDir, root)) continue;
                        var di = new DirectoryInfo(subDir);
                        // Never recurse into a reparse point (symlink/junction) — avoids cycles and
                        // wasted work scanning data that lives outside the user-chosen folder.
                        if ((di.Attributes & (FileAttributes.ReparsePoint | FileAttributes.System)) != 0) continue;
                        pending.Push(subDir);
                    }
                    catch { }
                }
            }
        }
    }

    /// <summary>Fast first-pass fingerprint: SHA-256 of the first and last 16 KB. Used to cheaply rule out most size-collision false positives before paying for a full-file hash.</summary>
    private static string ComputeQuickEdgeHash(string path, long length)
    {
        // Reads the first 16 KB and, when the file exceeds 32 KB, the last 16 KB into the second
        // half. The only caller passes sizes above 64 KB, so both halves hold file data there.
        const int window = 16 * 1024;
        var buffer = new byte[window * 2];
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 16 * 1024))
        {
            // ReadExactly throws on a file shorter than 16 KB; the caller treats that as
            // unreadable and drops the file.
            fs.ReadExactly(buffer, 0, window);
            int count = window;

            if (length > window * 2)
            {
                fs.Seek(length - window, SeekOrigin.Begin);
                fs.ReadExactly(buffer, window, window);
            }

            using var sha = SHA256.Create();
            // count + window is always 32 KB, the whole buffer.
            var hash = sha.ComputeHash(buffer, 0, count + window);
            // The result is uppercase hex without dashes, 64 characters.
            return BitConverter.ToString(hash).Replace("-", "");
        }
    }

    /// <summary>Full-file SHA-256, streamed from a sequential scan (not all loaded into memory at once).</summary>
    private static string ComputeFileHash(string path)
    {
        using var sha = SHA256.Create();
        // FileShare.ReadWrite lets files that are open in other programs still be hashed.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 128 * 1024, FileOptions.SequentialScan);
        var hash = sha.ComputeHash(fs);
        return BitConverter.ToString(hash).Replace("-", "");
    }

    public static async Task<List<DuplicateFileGroup>> ScanDuplicatesAsync(
        string rootPath, long minBytes, CancellationToken ct, IProgress<DuplicateScanProgress>? progress)
    {
        // The token passed here only stops a task that has not started; once running, cancellation
        // comes from ThrowIfCancellationRequested as OperationCanceledException.
        return await Task.Run(() =>
        {
            var allFiles = new List<FileEntry>();

            // Stage 1: collect candidate files (size >= minBytes, no symlinks/system/cloud-only, no well-known system/dev trees).
            long scanned = 0;
            CollectFiles(rootPath, minBytes, ct, allFiles, onFile: () =>
            {
                scanned++;
                // Reports once per 200 files examined.
                if (scanned % 200 == 0)
                {
                    progress?.Report(new DuplicateScanProgress
                    {
                        CurrentStatus = $"Đang thu thập danh sách tệp... ({scanned:N0} tệp)",
                        FilesScanned = scanned,
                        GroupsFound = 0,
                        PotentialWasteBytes = 0
                    });
                }
            });

            var duplicateGroups = new List<DuplicateFileGroup>();

            // Only sizes shared by at least two files can hold duplicates; unique sizes are never
            // hashed.
            var sizeGroups = allFiles.GroupBy(x => x.Size).Where(g => g.Count() > 1).ToList();
            int processedSizeCluster = 0;

            foreach (var sizeGroup in sizeGroups)
            {
                ct.ThrowIfCancellationRequested();
                processedSizeCluster++;

                // Stage 2 (optimization): a 32 KB edge-hash narrows big groups down before paying for a full-file hash.
                // Small files are cheap enough to fully hash directly.
                IEnumerable<IEnumerable<FileEntry>> subGroupsOfPotentialDuplicates;
                const long smallFileThreshold = 64 * 1024;
                // Example: a 40 KB group goes straight to full hashing; a 100 KB group is first
                // split by edge hash.
                if (sizeGroup.Key > smallFileThreshold)
                {
                    var quickHashed = new List<(string QuickHash, FileEntry Entry)>();
                    foreach (var f in sizeGroup)
                    {
                        ct.ThrowIfCancellationRequested();
                        string quickHash;
                        try
                        {
                            quickHash = ComputeQuickEdgeHash(f.Path, sizeGroup.Key);
                        }
                        catch
                        {
                            // Unreadable files drop out of the group silently and are neither
                            // reported nor marked.
                            continue;
                        }
                        quickHashed.Add((quickHash, f));
                    }

                    subGroupsOfPotentialDuplicates = quickHashed
                        .GroupBy(x => x.QuickHash, StringComparer.OrdinalIgnoreCase)
                        .Where(g => g.Count() > 1)
                        .Select(g => g.Select(x => x.Entry));
                }
                else
                {
                    // Files up to 64 KB are hashed in full as a single candidate group.
                    subGroupsOfPotentialDuplicates = new[] { (IEnumerable<FileEntry>)sizeGroup };
                }

                // Stage 3: full SHA-256 confirmation on whatever survived the quick-edge-hash stage.
                foreach (var candidateGroup in subGroupsOfPotentialDuplicates)
                {
                    var fullHashMap = new Dictionary<string, List<FileEntry>>(StringComparer.OrdinalIgnoreCase);
                    foreach (var f in candidateGroup)
                    {
                        ct.ThrowIfCancellationRequested();
                        string fullHash;
                        try
                        {
                            fullHash = ComputeFileHash(f.Path);
                        }
                        catch
                        {
                            continue;
                        }
                        if (!fullHashMap.TryGetValue(fullHash, out var bucket))
                        {
                            bucket = new List<FileEntry>();
                            fullHashMap[fullHash] = bucket;
                        }
                        bucket.Add(f);
                    }

                    foreach (var kvp in fullHashMap)
                    {
                        // A hash held by only one file is not a duplicate.
                        if (kvp.Value.Count < 2) continue;

                        // Record what each file looked like at scan time so DeleteFilesToRecycleBinEx
                        // can refuse the delete if the user leaves the page open long enough for a
                        // file to change (size/mtime guard).
                        foreach (var f in kvp.Value) RememberStamp(f);

                        // Master-slave: keep the newest file (by LastWrite), send the rest to the recycle bin.
                        var ordered = kvp.Value.OrderByDescending(x => x.LastWrite).ToList();
                        // The first entry, newest by LastWrite, is kept. OrderByDescending is
                        // stable, so on equal times the first-collected file wins.
                        var items = ordered.Select((x, idx) => new DuplicateFileItem
                        {
                            FullPath = x.Path,
                            LastModified = x.LastWrite,
                            IsOriginal = idx == 0,
                            IsMarkedForDeletion = idx > 0
                        }).ToList();

                        duplicateGroups.Add(new DuplicateFileGroup
                        {
                            Hash = kvp.Key,
                            FileSize = sizeGroup.Key,
                            Files = items
                        });
                    }
                }

                // Reports every tenth size cluster; the last partial batch is covered by the final
                // report.
                if (processedSizeCluster % 10 == 0)
                {
                    progress?.Report(new DuplicateScanProgress
                    {
                        CurrentStatus = $"Đang đối chiếu SHA-256 ({processedSizeCluster}/{sizeGroups.Count} cụm kích thước)...",
                        FilesScanned = scanned,
                        GroupsFound = duplicateGroups.Count,
                        PotentialWasteBytes = duplicateGroups.Sum(g => g.WastedBytes)
                    });
                }
            }

            // Sort groups by wasted space, biggest first, then assign friendly ids.
            duplicateGroups = duplicateGroups.OrderByDescending(g => g.WastedBytes).ToList();
            // Ids start at 1 and follow the wasted-bytes order.
            for (int i = 0; i < duplicateGroups.Count; i++) duplicateGroups[i].GroupId = i + 1;

            progress?.Report(new DuplicateScanProgress
            {
                CurrentStatus = duplicateGroups.Count > 0
                    ? $"Quét xong: phát hiện {duplicateGroups.Count} nhóm trùng lặp (đã tự động đánh dấu giữ lại 1 bản mới nhất mỗi nhóm), có thể giải phóng {StorageToolsService.FormatBytes(duplicateGroups.Sum(g => g.WastedBytes))}."
                    : $"Quét xong {scanned:N0} tệp: không phát hiện tệp trùng lặp nào.",
                FilesScanned = scanned,
                GroupsFound = duplicateGroups.Count,
                PotentialWasteBytes = duplicateGroups.Sum(g => g.WastedBytes)
            });

            return duplicateGroups;
        }, ct);
    }

    /// <summary>
    /// Scans for "stale large files": files at least <paramref name="minBytes"/> that haven't been
    /// written (LastWriteTime) in at least <paramref name="minDays"/> days — candidates for removal or
    /// archiving. Same exclusions as <see cref="ScanDuplicatesAsync"/>: system/cloud-only/reparse
    /// entries, symlinks/junctions, and well-known system/dev folders.
    /// </summary>
    public static async Task<List<StaleLargeFileItem>> ScanStaleLargeFilesAsync(
        string rootPath, long minBytes, int minDays, CancellationToken ct, IProgress<string>? progress)
    {
        return await Task.Run(() =>
        {
            var allFiles = new List<FileEntry>();
            long scanned = 0;
            CollectFiles(rootPath, minBytes, ct, allFiles, onFile: () =>
            {
                scanned++;
                if (scanned % 400 == 0)
                    progress?.Report($"Đang quét... ({scanned:N0} tệp đã kiểm tra)");
            });

            // Example: minDays 30 puts the cutoff 30 days before now; minDays 0 admits every file
            // written before this moment.
            var cutoff = DateTime.Now.AddDays(-minDays);
            var now = DateTime.Now;

            // Only files that pass the age test get stamps, matching the items returned.
            foreach (var f in allFiles)
                if (f.LastWrite <= cutoff)
                    RememberStamp(f);

            // Results are biggest first; DaysInactive truncates to whole days and clamps future
            // timestamps to 0.
            var items = allFiles
                .Where(x => x.LastWrite <= cutoff)
                .OrderByDescending(x => x.Size)
                .Select(x => new StaleLargeFileItem
                {
                    FullPath = x.Path,
                    FileName = Path.GetFileName(x.Path),
                    DirectoryPath = Path.GetDirectoryName(x.Path),
                    SizeBytes = x.Size,
                    LastModified = x.LastWrite,
                    DaysInactive = Math.Max(0, (int)(now - x.LastWrite).TotalDays),
                    IsSelected = false
                })
                .ToList();

            progress?.Report(items.Count > 0
                ? $"Quét xong: tìm thấy {items.Count} tệp lớn bỏ quên, tổng dung lượng {StorageToolsService.FormatBytes(items.Sum(x => x.SizeBytes))}."
                : $"Quét xong {scanned:N0} tệp: không có tệp lớn lâu không dùng nào.");

            return items;
        }, ct);
    }

    /// <summary>Minimal per-file record gathered during the directory walk, before grouping/hashing.</summary>
    private sealed class FileEntry
    {
        public string Path = "";
        public long Size;
        public DateTime LastWrite;
    }
}
