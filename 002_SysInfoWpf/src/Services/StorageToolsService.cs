/*
 * Measures disk usage, finds folders whose names start with "Zalo", and previews and deletes
 * temporary and cache files on Windows. ScanSpaceTree runs several worker threads that pop
 * directories from a shared stack and list each one with GetFileInformationByHandleEx, falling
 * back to .NET enumeration when that fails. The workers attach results under one lock and send
 * throttled snapshots made by CloneTreeForUiFocused, and FinalizeTree recomputes every total at
 * the end. Temp cleaning has two steps: PreviewTempByMode collects eligible paths into a
 * TempPreview, then DeletePreviewedTemp re-checks each path against allowed roots, its real handle
 * path and its age before deleting it through that handle. Long operations run inside
 * EnterBackgroundMode, and a static set filled by FindZalo is read later by IsReceivedFiles.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using SysInfoWpf;

namespace SysInfoWpf.Services
{
    public static class StorageToolsService
    {
        /// <summary>
        /// Priority values passed to SetThreadPriority by BackgroundScope: the first puts the
        /// calling thread into background processing mode and the second takes it out again.
        /// </summary>
        private const int ThreadModeBackgroundBegin = 0x00010000;
        private const int ThreadModeBackgroundEnd = 0x00020000;

        /// <summary>
        /// Info classes for GetFileInformationByHandleEx used by TryListDirectoryWithIds. The
        /// Restart variants start the listing at the first entry, and the plain variants continue
        /// from where the previous call on the same handle stopped. The Extd pair is tried first
        /// and the Both pair is the fallback.
        /// </summary>
        private const int FileIdExtdDirectoryInfoClass = 19;
        private const int FileIdExtdDirectoryRestartInfoClass = 20;
        private const int FileIdBothDirectoryInfoClass = 10;
        private const int FileIdBothDirectoryRestartInfoClass = 11;
        /// <summary>
        /// Win32 codes compared with Marshal.GetLastWin32Error. No-more-files ends a listing
        /// normally. Invalid-parameter, not-supported and invalid-function mean an info class was
        /// rejected and trigger a fallback. Access denied becomes an UnauthorizedAccessException.
        /// </summary>
        private const int ErrorNoMoreFiles = 18;
        private const int ErrorInvalidParameter = 87;
        private const int ErrorNotSupported = 50;
        private const int ErrorInvalidFunction = 1;
        private const int ErrorAccessDenied = 5;

        /// <summary>
        /// Per-thread listing buffer of 64 KB, created on first use in each thread and reused by
        /// later TryListDirectoryWithIds calls on that thread. Because it is ThreadStatic,
        /// concurrent scan workers never write into the same bytes.
        /// </summary>
        [ThreadStatic]
        private static byte[] _dirBuffer;

        /// <summary>
        /// Enters background mode in the constructor and leaves it in Dispose. The mode applies to
        /// the calling thread, so the scope has to be created and disposed on the same thread, as
        /// the using blocks in this class do.
        /// </summary>
        private sealed class BackgroundScope : IDisposable
        {
            private readonly IntPtr _thread;
            private bool _active;

            public BackgroundScope()
            {
                try
                {
                    // GetCurrentThread returns a pseudo-handle that always means the calling
                    // thread, so there is no handle to close later.
                    _thread = GetCurrentThread();
                    // _active records whether entering background mode succeeded. If
                    // SetThreadPriority returns false, Dispose later does nothing.
                    _active = SetThreadPriority(_thread, ThreadModeBackgroundBegin);
                }
                catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException || ex is InvalidOperationException)
                {
                    _active = false;
                }
            }

            public void Dispose()
            {
                // Clearing _active before the call makes a second Dispose a no-op, so background
                // mode is ended at most once.
                if (!_active) return;
                _active = false;
                try { SetThreadPriority(_thread, ThreadModeBackgroundEnd); }
                catch { /* best effort */ }
            }
        }
        /// <summary>
        /// One row of a size table, produced by Measure, MeasureWithChildren, Analyze, FindZalo and
        /// ToFolderUsageList. RelativePercent is measured against the largest row and SharePercent
        /// against the sum of all rows.
        /// </summary>
        public sealed class FolderUsage
        {
            public string Name { get; set; }
            public string Path { get; set; }
            public long Bytes { get; set; }
            public long Files { get; set; }
            public bool Incomplete { get; set; }
            public string Kind { get; set; }
            public double RelativePercent { get; set; }
            public double SharePercent { get; set; }
            public string ShareText
            {
                get
                {
                    // Shares of 10% or more show no decimals, shares from 0.1% to below 10% show
                    // one, and smaller shares use the fixed text. For example, 12.6 gives "13%"
                    // and 0.46 gives "0.5%", with the decimal separator taken from the current
                    // culture.
                    return SharePercent >= 10d ? SharePercent.ToString("0", CultureInfo.CurrentCulture) + "%"
                        : SharePercent >= 0.1d ? SharePercent.ToString("0.#", CultureInfo.CurrentCulture) + "%" : "<0,1%";
                }
            }
            /// <summary>
            /// Rows of kind "File" (single files) or "Files" (the loose-files row from Analyze) get
            /// the "dmi" icon key. Folders and every other kind get "disk".
            /// </summary>
            public string IconKey => Kind == "File" || Kind == "Files" ? "dmi" : "disk";
            public string Size { get { return FormatBytes(Bytes); } }
        }

        /// <summary>
        /// Result of a temp scan, consumed later by DeletePreviewedTemp. EligibleFiles holds full
        /// paths and Bytes the sum of their on-disk sizes. Mode is the age rule given to
        /// IsOldEnough, and Root is the %TEMP% path at scan time, which the delete step compares
        /// with the current one.
        /// </summary>
        public sealed class TempPreview
        {
            public int Mode { get; set; }
            public List<string> EligibleFiles { get; } = new List<string>();
            public long Bytes { get; set; }
            public bool Incomplete { get; set; }
            public string Root { get; set; }
            public List<TempCategoryItem> Categories { get; } = new List<TempCategoryItem>();
            public TimeSpan Duration { get; set; }
            /// <summary>
            /// Stays MaxValue until PreviewTempByMode sets it to the scan start.
            /// DeleteVerifiedTempFile skips any file whose last write is later than this instant.
            /// </summary>
            public DateTime ScannedAtUtc { get; set; } = DateTime.MaxValue;
            public long SkippedByAgeFiles { get; set; }
            public long SkippedByAgeBytes { get; set; }
            public long SkippedByOptionFiles { get; set; }
            public long SkippedByOptionBytes { get; set; }
            public List<string> SkippedBrowsers { get; } = new List<string>();
            public string LargestFile { get; set; }
            public long LargestBytes { get; set; }
            /// <summary>
            /// Stays MaxValue when no file qualified, so a caller must treat MaxValue as "no
            /// eligible files".
            /// </summary>
            public DateTime OldestWriteUtc { get; set; } = DateTime.MaxValue;
        }

        [Flags]
        public enum TempScanGroup
        {
            None = 0,
            TempFiles = 1,
            Browser = 2,
            Graphics = 4,
            WindowsCache = 8,
            CrashReports = 16,
            WindowsUpdate = 32,
            AppCache = 64,
            WindowsLogs = 128,
            /// <summary>
            /// Default leaves out AppCache (64) and WindowsLogs (128), so it equals 63.
            /// </summary>
            Default = TempFiles | Browser | Graphics | WindowsCache | CrashReports | WindowsUpdate // logs/app caches are opt-in
        }

        public sealed class TempScanOptions
        {
            /// <summary>
            /// A target is scanned only when its group bit is set here. PreviewTempByMode tests
            /// this with (Groups &amp; target.Group) != 0.
            /// </summary>
            public TempScanGroup Groups { get; set; } = TempScanGroup.Default;
            /// <summary>
            /// A value of 0 turns off the size filter, and a SkipAccessedWithinHours of 0 turns off
            /// the recent-access filter.
            /// </summary>
            public long MinBytes { get; set; }
            public int SkipAccessedWithinHours { get; set; }
            public bool SkipInstallers { get; set; }
            public bool SkipLogs { get; set; }
            public bool SkipRunningBrowsers { get; set; }
            public List<string> ExcludeTerms { get; set; } = new List<string>();
        }

        /// <summary>
        /// Both sets are matched against Path.GetExtension, which includes the leading dot,
        /// ignoring case, so "SETUP.EXE" matches ".exe".
        /// </summary>
        private static readonly HashSet<string> InstallerExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { ".exe", ".msi", ".msix", ".msixbundle", ".appx", ".appxbundle", ".zip", ".7z", ".rar", ".iso", ".cab" };
        private static readonly HashSet<string> LogExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { ".log", ".etl", ".evtx", ".dmp", ".mdmp", ".hdmp", ".wer" };

        /// <summary>
        /// Returned scope is meant for a using block around long work on the current thread.
        /// </summary>
        public static IDisposable EnterBackgroundMode() => new BackgroundScope();

        public static bool TempOptionSkips(string fullPath, long bytes, DateTime lastAccessUtc, DateTime nowUtc, TempScanOptions o)
        {
            // Checks run in this order: size, recent access, installer extension, log extension,
            // exclude terms. The first match returns true. Null options skip nothing.
            if (o == null) return false;
            // Example: MinBytes = 1048576 and a 4096-byte file gives true. With
            // SkipAccessedWithinHours = 24, a file last accessed 3 hours before nowUtc is newer
            // than the 24-hour cutoff and is also skipped.
            if (o.MinBytes > 0 && bytes < o.MinBytes) return true;
            if (o.SkipAccessedWithinHours > 0 && lastAccessUtc > nowUtc.AddHours(-o.SkipAccessedWithinHours)) return true;
            string ext = Path.GetExtension(fullPath ?? "");
            if (o.SkipInstallers && InstallerExtensions.Contains(ext)) return true;
            if (o.SkipLogs && LogExtensions.Contains(ext)) return true;
            // Blank terms are ignored and the others are trimmed, then matched anywhere in the
            // full path, ignoring case. The term " cache " therefore excludes "...\Code
            // Cache\data_1".
            if (o.ExcludeTerms != null && o.ExcludeTerms.Any(t => !string.IsNullOrWhiteSpace(t) &&
                (fullPath ?? "").IndexOf(t.Trim(), StringComparison.OrdinalIgnoreCase) >= 0)) return true;
            return false;
        }

        /// <summary>Gộp danh mục trùng tên (vd “Chrome (Cache)” lặp qua nhiều profile) để hiển thị gọn.</summary>
        public static List<TempCategoryGroup> GroupTempCategories(IEnumerable<TempCategoryItem> items)
        {
            // Keys use ordinal, case-sensitive comparison, so "Cache" and "cache" stay separate. A
            // null Category is grouped and shown as an empty string.
            var map = new Dictionary<string, TempCategoryGroup>(StringComparer.Ordinal);
            foreach (var c in items ?? Enumerable.Empty<TempCategoryItem>())
            {
                if (!map.TryGetValue(c.Category ?? "", out var g)) map[c.Category ?? ""] = g = new TempCategoryGroup { Category = c.Category ?? "" };
                // File and byte counts are summed, and each item's Path is appended as is,
                // duplicates included.
                g.Files += c.FileCount; g.Bytes += c.Bytes; g.Paths.Add(c.Path);
            }
            // Largest groups come first, and equal sizes are ordered by name.
            return map.Values.OrderByDescending(g => g.Bytes).ThenBy(g => g.Category, StringComparer.Ordinal).ToList();
        }

        /// <summary>Phân loại lý do bỏ qua khi xóa tệp tạm.</summary>
        public static TempSkipReason ClassifyDeleteError(Exception ex)
        {
            // File-system exceptions that mean the item no longer exists map to Gone, and
            // permission exceptions map to AccessDenied. Other exception types fall through to
            // Other.
            if (ex is FileNotFoundException || ex is DirectoryNotFoundException) return TempSkipReason.Gone;
            if (ex is UnauthorizedAccessException) return TempSkipReason.AccessDenied;
            if (ex is IOException ioEx)
            {
                // An IOException built from a Win32 error carries that code in the low 16 bits of
                // HResult. For example, 0x80070020 gives 32, which is classified as InUse.
                int code = ioEx.HResult & 0xFFFF;
                if (code == 32 || code == 33) return TempSkipReason.InUse; // sharing violation / lock violation
                if (code == 2 || code == 3) return TempSkipReason.Gone;
                if (code == 5) return TempSkipReason.AccessDenied;
            }
            return TempSkipReason.Other;
        }

        /// <summary>
        /// One entry per scanned target that had eligible files. Category is the target label and
        /// Path its root directory, which FilterCategories uses to assign files back to categories.
        /// </summary>
        public sealed class TempCategoryItem { public string Category { get; set; } public string Path { get; set; } public int FileCount { get; set; } public long Bytes { get; set; } public string SizeText { get { return FormatBytes(Bytes); } } }

        public sealed class TempCategoryGroup
        {
            public string Category { get; set; }
            public long Files { get; set; }
            public long Bytes { get; set; }
            public List<string> Paths { get; } = new List<string>();
            public string SizeText => FormatBytes(Bytes);
        }

        /// <summary>
        /// Outcome of DeletePreviewedTemp. Deleted and Bytes count what was removed, and Skips
        /// counts skipped files per reason. Skipped is summed again on every read.
        /// </summary>
        public sealed class TempCleanResult
        {
            public int Deleted { get; set; }
            public int Skipped => Skips.Values.Sum();
            public long Bytes { get; set; }
            public Dictionary<TempSkipReason, int> Skips { get; } = new Dictionary<TempSkipReason, int>();

            internal void Skip(TempSkipReason r)
            {
                // The first skip for a reason stores 1 and each later one adds 1.
                Skips[r] = Skips.TryGetValue(r, out var c) ? c + 1 : 1;
            }
        }

        /// <summary>
        /// Gone, AccessDenied and InUse come from Win32 or exception codes. ChangedSinceScan,
        /// LinkChanged and OutsideScope are set by the checks in DeletePreviewedTemp and
        /// DeleteVerifiedTempFile.
        /// </summary>
        public enum TempSkipReason { InUse, AccessDenied, Gone, ChangedSinceScan, LinkChanged, OutsideScope, Other }

        /// <summary>
        /// Node of the space tree. Directory nodes hold children and file nodes are leaves. A
        /// grouped node stands for the files in a folder beyond its 400 largest and reuses the
        /// folder's FullPath. Parent links let ScanDirectory add sizes to every ancestor.
        /// </summary>
        public sealed class SpaceNode
        {
            public string Name { get; set; }
            public string FullPath { get; set; }
            public bool IsDirectory { get; set; }
            public bool IsFreeSpace { get; set; }
            public bool IsGroupedSmallFiles { get; set; }
            public long Bytes { get; set; }
            public long FileCount { get; set; }
            public long FolderCount { get; set; }
            public bool Incomplete { get; set; }
            public string Extension { get; set; }
            public DateTime LastWriteUtc { get; set; }
            public string SizeText { get { return FormatBytes(Bytes); } }
            public SpaceNode Parent { get; set; }
            public List<SpaceNode> Children { get; set; } = new List<SpaceNode>();
        }

        /// <summary>
        /// Progress data handed to onLiveSnapshot. IsFinished is true only on the final call after
        /// a complete scan.
        /// </summary>
        public sealed class ScanStats
        {
            public long ScannedFiles { get; set; }
            public long ScannedFolders { get; set; }
            public long ScannedBytes { get; set; }
            public string CurrentFolder { get; set; }
            public double ElapsedSeconds { get; set; }
            public bool IsFinished { get; set; }
            public long HardLinkDuplicates { get; set; }
            public long HardLinkDuplicateBytes { get; set; }
        }

        /// <summary>
        /// Thrown by ScanSpaceTreeCore when cancellation is seen. PartialTree is the real root
        /// node, already passed through FinalizeTree with its Incomplete flag set, so callers can
        /// still show what was scanned.
        /// </summary>
        public sealed class SpaceScanCanceledException : OperationCanceledException
        {
            public SpaceNode PartialTree { get; }

            public SpaceScanCanceledException(SpaceNode partial, CancellationToken token) : base("Đã dừng quét.", token)
            {
                PartialTree = partial;
            }
        }

        public static string FormatBytes(long value)
        {
            // Negative input is clamped to 0, so it prints "0 B".
            double number = Math.Max(0, value);
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            int i = 0;
            // Divides by 1024 until the value is below 1024 or the unit is TB. For example, 1536
            // becomes 1.5 with unit KB, and 5 TB or more stays in TB.
            while (number >= 1024 && i < units.Length - 1) { number /= 1024; i++; }
            // Bytes are printed with no decimals and larger units with up to two, for example "5
            // B" or "1.5 KB".
            return number.ToString(i == 0 ? "0" : "0.##", CultureInfo.CurrentCulture) + " " + units[i];
        }

        private static bool IsLink(string path)
        {
            // Any failure to read attributes counts as a link, so Measure, ScanSpaceTree and the
            // temp scan refuse the path instead of walking into it.
            try { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }
            catch { return true; }
        }

        /// <summary>Cùng ngữ nghĩa <see cref="IsLink"/> nhưng tái dùng <see cref="FileAttributes"/> đã có — tránh gọi stat lần 2 trên mỗi mục.</summary>
        private static bool IsLinkAttr(FileAttributes attr) => (attr & FileAttributes.ReparsePoint) != 0;

        /// <summary>Tệp ngoại tuyến / chỉ tải về khi truy cập (OneDrive) — không tính vào dung lượng.</summary>
        internal static bool IsOfflineOrRecall(FileAttributes attr) =>
            (attr & FileAttributes.Offline) != 0 || (attr & (FileAttributes)4194304) != 0;

        /// <summary>Kích thước tệp thật sự chiếm trên đĩa (NTFS nén/sparse) — thứ Explorer hiển thị trong "Kích thước trên đĩa".</summary>
        public static long SizeOnDisk(FileInfo fi)
        {
            // A null FileInfo counts as 0 bytes.
            if (fi == null) return 0;
            try
            {
                // Reading Attributes or Length can throw if the file vanished or is locked. The
                // catch then tries Length alone and finally returns 0.
                var attr = fi.Attributes;
                return (attr & FileAttributes.ReparsePoint) != 0
                    ? Math.Max(0, fi.Length) // điểm nối: không follow, tránh đếm đôi
                    : SizeOnDisk(fi.FullName, attr, fi.Length);
            }
            catch (Exception)
            {
                try { return Math.Max(0, fi.Length); } catch (Exception) { return 0; }
            }
        }

        /// <summary>Dung lượng trên đĩa của tệp đã biết attr+length — chỉ sparse/nén/reparse mới hỏi <c>GetCompressedFileSizeW</c>.</summary>
        public static long SizeOnDisk(string fullPath, FileAttributes attr, long length)
        {
            // Negative lengths are clamped to 0 before they are used as the fallback result.
            length = Math.Max(0, length);
            // Chỉ sparse / reparse / nén mới cần GetCompressedFileSizeW — tệp thường trả đúng Length (rẻ hơn P/Invoke trên hàng vạn tệp).
            if (!NeedsCompressedSize(attr) || string.IsNullOrEmpty(fullPath)) return length;
            try
            {
                // GetCompressedFileSizeW returns the low 32 bits and writes the high 32 bits to
                // the out parameter. For example, high = 1 and low = 4096 give 4294971392 bytes.
                uint low = GetCompressedFileSizeW(ToExtendedPath(fullPath), out uint high);
                // uint.MaxValue is also a valid low word for a large file, so it counts as failure
                // only when the last Win32 error is non-zero.
                if (low == uint.MaxValue && Marshal.GetLastWin32Error() != 0) return length;
                long disk = ((long)high << 32) | low;
                // A combined value that comes out negative is not trusted, and the logical length
                // is returned instead.
                return disk >= 0 ? disk : length;
            }
            catch (Exception)
            {
                return length;
            }
        }

        /// <summary>
        /// True when the file is sparse, a reparse point or compressed; only these files can differ
        /// from their logical length on disk.
        /// </summary>
        public static bool NeedsCompressedSize(FileAttributes attr) =>
            (attr & (FileAttributes.SparseFile | FileAttributes.ReparsePoint | FileAttributes.Compressed)) != 0;

        /// <summary>
        /// Tests the name-surrogate bit of a reparse tag. ScanDirectory skips reparse files that
        /// carry it, so link-like files are not counted as data.
        /// </summary>
        public static bool IsNameSurrogateTag(uint tag) => (tag & 0x20000000) != 0;

        /// <summary>
        /// Adds the long-path prefix so paths longer than MAX_PATH work with the W functions.
        /// "C:\x" becomes "\\?\C:\x" and "\\srv\share\a" becomes "\\?\UNC\srv\share\a". Paths that
        /// already start with "\\?\" or "\\.\" are returned unchanged.
        /// </summary>
        private static string ToExtendedPath(string path)
        {
            if (string.IsNullOrEmpty(path) || path.StartsWith(@"\\?\", StringComparison.Ordinal) || path.StartsWith(@"\\.\", StringComparison.Ordinal)) return path;
            if (path.StartsWith(@"\\", StringComparison.Ordinal)) return @"\\?\UNC\" + path.Substring(2);
            return @"\\?\" + path;
        }

        /// <summary>
        /// One entry from the native directory listing. IdLow and IdHigh are the two halves of the
        /// file ID. Entries parsed from the Both fallback only fill IdLow, so their IdHigh stays 0.
        /// </summary>
        public struct DirEntry
        {
            public string Name;
            public FileAttributes Attributes;
            public long Length;
            public DateTime LastWriteUtc;
            public bool IsDirectory => (Attributes & FileAttributes.Directory) != 0;
            public long IdLow, IdHigh;
            public uint ReparseTag;
        }

        /// <summary>Tập ID tệp NTFS 128-bit, chia shard với khóa riêng cho từng shard.</summary>
        public sealed class FileIdSet
        {
            /// <summary>
            /// Sixty-four shards, each guarded by locking its own HashSet, so scan workers adding
            /// IDs at the same time seldom wait on each other.
            /// </summary>
            private readonly HashSet<(long L, long H)>[] _shards = new HashSet<(long, long)>[64];
            public FileIdSet() { for (int i = 0; i < _shards.Length; i++) _shards[i] = new HashSet<(long, long)>(); }
            /// <summary>
            /// Returns true the first time an ID is seen and false for every later sighting.
            /// ScanDirectory treats false as a hard-link duplicate.
            /// </summary>
            public bool TryAdd(long low, long high)
            {
                // An all-zero ID is always accepted, so entries without an ID are never counted as
                // duplicates.
                if (low == 0 && high == 0) return true; // chưa có ID → không chống trùng
                // The shard is chosen by (low XOR high*31) as an unsigned value modulo 64. For
                // example, low = 130 and high = 0 pick shard 2. The unchecked block lets the
                // multiply and the cast wrap instead of throwing.
                var shard = _shards[unchecked((int)(((ulong)(low ^ (high * 31))) % (ulong)_shards.Length))];
                lock (shard) return shard.Add((low, high));
            }
        }

        /// <summary>
        /// Lists one directory and appends every entry except "." and ".." to into. Returns true
        /// once the listing is exhausted, and false only when neither info-class pair is accepted
        /// on the first call. Other failures throw UnauthorizedAccessException or IOException.
        /// Cancellation is checked between batches.
        /// </summary>
        public static bool TryListDirectoryWithIds(string dirPath, List<DirEntry> into, CancellationToken cancellation)
        {
            // FlagBackupSemantics is needed for CreateFileW to open a directory. ShareAll lets
            // other processes keep reading, writing and deleting inside it while it is being
            // listed.
            using (var handle = CreateFileW(ToExtendedPath(dirPath), 1, ShareAll, IntPtr.Zero, OpenExisting, FlagBackupSemantics, IntPtr.Zero))
            {
                if (handle.IsInvalid)
                {
                    int err = Marshal.GetLastWin32Error();
                    if (err == ErrorAccessDenied) throw new UnauthorizedAccessException("Không có quyền đọc: " + dirPath);
                    throw new IOException("Không mở được thư mục (mã " + err + "): " + dirPath);
                }

                byte[] buf = _dirBuffer ?? (_dirBuffer = new byte[65536]);
                // first selects the Restart class for the opening call. restart switches from the
                // Extd pair to the Both pair after the Extd class is rejected.
                bool first = true;
                bool restart = false;
                while (true)
                {
                    cancellation.ThrowIfCancellationRequested();
                    int infoClass;
                    if (restart) infoClass = first ? FileIdBothDirectoryRestartInfoClass : FileIdBothDirectoryInfoClass;
                    else infoClass = first ? FileIdExtdDirectoryRestartInfoClass : FileIdExtdDirectoryInfoClass;

                    // Each successful call fills buf with as many records as fit. The next call on
                    // the same handle with the plain class continues after them.
                    if (!GetFileInformationByHandleEx(handle, infoClass, buf, buf.Length))
                    {
                        int err = Marshal.GetLastWin32Error();
                        // No-more-files is the normal end of the listing, and also what a
                        // directory with no further entries returns.
                        if (err == ErrorNoMoreFiles) return true;
                        // Rejection is judged only on the first call. The code switches once to
                        // the Both classes, and if those are rejected too it returns false so the
                        // caller can use .NET enumeration.
                        if (first && (err == ErrorInvalidParameter || err == ErrorNotSupported || err == ErrorInvalidFunction))
                        {
                            if (restart) return false;
                            restart = true;
                            continue;
                        }
                        if (err == ErrorAccessDenied) throw new UnauthorizedAccessException("Không có quyền đọc: " + dirPath);
                        throw new IOException("Lỗi đọc thư mục (mã " + err + "): " + dirPath);
                    }
                    // From now on the plain class is used, so the listing continues instead of
                    // starting over.
                    first = false;
                    if (restart) ParseFileIdBothDirInfo(buf, into);
                    else ParseFileIdExtdDirInfo(buf, into);
                }
            }
        }

        /// <summary>
        /// Walks the chained records in buf. Each record starts with the byte offset to the next
        /// one, and a value of 0 ends the chain. The name length is read at offset 60 and the
        /// UTF-16 name at 88. A record whose name would run past the buffer is skipped while the
        /// chain is still followed.
        /// </summary>
        public static void ParseFileIdExtdDirInfo(byte[] buf, List<DirEntry> into)
        {
            int offset = 0;
            // offset >= 0 also stops the loop if adding next ever overflows to a negative value.
            while (offset >= 0 && offset + 88 <= buf.Length)
            {
                int next = BitConverter.ToInt32(buf, offset);
                int nameLen = BitConverter.ToInt32(buf, offset + 60);
                if (nameLen > 0 && offset + 88 + nameLen <= buf.Length)
                {
                    string name = Encoding.Unicode.GetString(buf, offset + 88, nameLen);
                    if (name != "." && name != "..")
                    {
                        long filetimeWrite = BitConverter.ToInt64(buf, offset + 24);
                        DateTime lw;
                        // A FILETIME of 0, or one outside DateTime's range, becomes
                        // DateTime.MinValue so one bad timestamp does not abort the listing.
                        try { lw = filetimeWrite > 0 ? DateTime.FromFileTimeUtc(filetimeWrite) : DateTime.MinValue; }
                        catch (ArgumentOutOfRangeException) { lw = DateTime.MinValue; }
                        into.Add(new DirEntry
                        {
                            Name = name,
                            Attributes = (FileAttributes)BitConverter.ToInt32(buf, offset + 56),
                            Length = BitConverter.ToInt64(buf, offset + 40),
                            LastWriteUtc = lw,
                            ReparseTag = BitConverter.ToUInt32(buf, offset + 68),
                            IdLow = BitConverter.ToInt64(buf, offset + 72),
                            IdHigh = BitConverter.ToInt64(buf, offset + 80)
                        });
                    }
                }
                // A non-positive next offset marks the last record in this batch.
                if (next <= 0) break;
                offset += next;
            }
        }

        /// <summary>
        /// Same walk for the Both layout. Here the name starts at 104, and the file ID is a single
        /// 64-bit value at 96, so IdHigh is left at 0.
        /// </summary>
        public static void ParseFileIdBothDirInfo(byte[] buf, List<DirEntry> into)
        {
            int offset = 0;
            while (offset >= 0 && offset + 104 <= buf.Length)
            {
                int next = BitConverter.ToInt32(buf, offset);
                int nameLen = BitConverter.ToInt32(buf, offset + 60);
                if (nameLen > 0 && offset + 104 + nameLen <= buf.Length)
                {
                    string name = Encoding.Unicode.GetString(buf, offset + 104, nameLen);
                    if (name != "." && name != "..")
                    {
                        long filetimeWrite = BitConverter.ToInt64(buf, offset + 24);
                        DateTime lw;
                        try { lw = filetimeWrite > 0 ? DateTime.FromFileTimeUtc(filetimeWrite) : DateTime.MinValue; }
                        catch (ArgumentOutOfRangeException) { lw = DateTime.MinValue; }
                        var attr = (FileAttributes)BitConverter.ToInt32(buf, offset + 56);
                        // An ID of -1 is stored as 0, and FileIdSet.TryAdd always accepts a zero
                        // ID.
                        long rawId = BitConverter.ToInt64(buf, offset + 96);
                        into.Add(new DirEntry
                        {
                            Name = name,
                            Attributes = attr,
                            Length = BitConverter.ToInt64(buf, offset + 40),
                            LastWriteUtc = lw,
                            ReparseTag = (attr & FileAttributes.ReparsePoint) != 0 ? BitConverter.ToUInt32(buf, offset + 64) : 0,
                            IdLow = rawId == -1 ? 0 : rawId
                        });
                    }
                }
                if (next <= 0) break;
                offset += next;
            }
        }

        /// <summary>
        /// Resolves the volume root of path and reads its flags. Any failure returns true, so
        /// hard-link duplicate detection stays on when support is unknown.
        /// </summary>
        private static bool VolumeSupportsHardLinks(string path)
        {
            try
            {
                var volumePath = new StringBuilder(1024);
                if (!GetVolumePathNameW(path, volumePath, volumePath.Capacity)) return true;
                var fsName = new StringBuilder(261);
                var volLabel = new StringBuilder(261);
                if (!GetVolumeInformationW(volumePath.ToString(), volLabel, volLabel.Capacity, out _, out _,
                    out uint flags, fsName, fsName.Capacity)) return true;
                return (flags & 0x00400000) != 0; // FILE_SUPPORTS_HARD_LINKS
            }
            catch (Exception) { return true; }
        }

        /// <summary>
        /// Depth-first walk of folder that counts files and logical bytes. It never follows reparse
        /// points and skips offline or recall-on-access files. Incomplete is set when the folder is
        /// missing or a link, when the maxEntries cap is hit, or on any access error or overflow.
        /// </summary>
        public static FolderUsage Measure(string folder, CancellationToken cancellation, int maxEntries = 500000)
        {
            // For a drive root, "C:\" trims to "C:", and Path.GetFileName of that is empty, so the
            // next line uses the full path as the name.
            var result = new FolderUsage { Name = Path.GetFileName(folder.TrimEnd('\\')), Path = folder };
            if (string.IsNullOrEmpty(result.Name)) result.Name = folder;
            if (!Directory.Exists(folder) || IsLink(folder)) { result.Incomplete = true; return result; }

            var stack = new Stack<string>();
            stack.Push(folder);
            int scanned = 0;
            while (stack.Count > 0)
            {
                cancellation.ThrowIfCancellationRequested();
                string dir = stack.Pop();
                try
                {
                    var di = new DirectoryInfo(dir);
                    // Một lần stat FS: thuộc tính đi kèm sẵn trong dữ liệu liệt kê.
                    foreach (var fsi in di.EnumerateFileSystemInfos())
                    {
                        cancellation.ThrowIfCancellationRequested();
                        // The cap counts files and folders together. Hitting it returns the
                        // partial totals at once with Incomplete set.
                        if (++scanned > maxEntries) { result.Incomplete = true; return result; }
                        // Every 1024th entry yields the thread, so long walks leave CPU time to
                        // other work.
                        if ((scanned & 1023) == 0) Thread.Yield();
                        try
                        {
                            var attr = fsi.Attributes;
                            if ((attr & FileAttributes.ReparsePoint) != 0) continue; // NO follow / NO recurse
                            if ((attr & FileAttributes.Directory) != 0) { stack.Push(fsi.FullName); continue; }
                            if (!(fsi is FileInfo fi)) continue;
                            // Tệp ngoại tuyến / chỉ tải về khi truy cập (OneDrive) — không cộng dồn
                            const int FileAttributeRecallOnOpen = 0x00400000;
                            if ((attr & FileAttributes.Offline) != 0 || (attr & (FileAttributes)FileAttributeRecallOnOpen) != 0) continue;
                            // checked turns an overflow into OverflowException, which the catch
                            // below turns into an Incomplete flag instead of a wrapped total.
                            result.Bytes = checked(result.Bytes + fi.Length);
                            result.Files++;
                        }
                        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is OverflowException)
                        {
                            result.Incomplete = true;
                        }
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    result.Incomplete = true;
                }
            }
            return result;
        }

        public static SpaceNode ScanSpaceTree(
            string rootPath,
            CancellationToken cancellation,
            IProgress<string> progress = null,
            Action<SpaceNode, ScanStats> onLiveSnapshot = null,
            int maxTotalEntries = 10000000,
            Func<string> focusPath = null)
        {
            // The root is made absolute, so every FullPath in the tree is absolute and can be
            // compared with a focus path in CloneTreeForUiFocused.
            string full = Path.GetFullPath(rootPath);
            if (!Directory.Exists(full)) throw new DirectoryNotFoundException(full);
            if (IsLink(full)) throw new IOException("Không quét qua junction hoặc liên kết thư mục.");

            // Background mode covers the calling thread while it waits for the workers. The
            // workers lower their own priority separately in Worker.
            using (EnterBackgroundMode())
                return ScanSpaceTreeCore(full, cancellation, progress, onLiveSnapshot, maxTotalEntries, focusPath);
        }

        /// <summary>Số tệp bị bỏ qua vì là hard-link trùng trong lần quét gần nhất; 0 nghĩa là
        /// không phát hiện hoặc ổ đĩa không hỗ trợ hard-link.</summary>
        public static long LastScanHardLinkDuplicates { get; private set; }
        /// <summary>
        /// Bytes of the files skipped as hard-link duplicates, counted by logical length. Both
        /// Last* properties are written only after a scan finishes without cancellation or failure.
        /// </summary>
        public static long LastScanHardLinkDuplicateBytes { get; private set; }

        /// <summary>
        /// Half the logical processors, kept between 2 and 6. For example, 1 or 2 CPUs give 2
        /// workers, 8 give 4, and 16 give 6.
        /// </summary>
        private static int ScanWorkers() => Math.Max(2, Math.Min(6, Environment.ProcessorCount / 2));

        private static SpaceNode ScanSpaceTreeCore(
            string full,
            CancellationToken cancellation,
            IProgress<string> progress,
            Action<SpaceNode, ScanStats> onLiveSnapshot,
            int maxTotalEntries,
            Func<string> focusPath)
        {
            string rootName = Path.GetFileName(full.TrimEnd('\\'));
            if (string.IsNullOrEmpty(rootName)) rootName = full;

            // The root gets the current time as LastWriteUtc. Other directories take theirs from
            // the listing.
            var rootNode = new SpaceNode { Name = rootName, FullPath = full, IsDirectory = true, LastWriteUtc = DateTime.UtcNow };
            var sw = Stopwatch.StartNew();
            long lastReportMs = 0;
            // Running totals updated with Interlocked by every worker and read by ReportLive.
            // FinalizeTree later recomputes the tree totals from the nodes themselves.
            long totalFiles = 0, totalFolders = 0, totalBytes = 0;
            int visited = 0;
            // Counts directories that are queued or being scanned. It starts at 1 for the root,
            // and workers stop when it reaches 0.
            int pending = 1;
            int reporting = 0;
            // Set once the shared visited counter passes maxTotalEntries, so the final tree root
            // is marked Incomplete.
            bool truncated = false;
            string lastDir = full;
            // Guards every Children list and the Bytes and FileCount of tree nodes, both while
            // workers attach results and while ReportLive clones a snapshot.
            object treeLock = new object();
            // LIFO stack shared by all workers, so recently found subfolders are scanned first and
            // the walk stays roughly depth-first.
            var queue = new ConcurrentStack<(SpaceNode Node, string Path)>();
            queue.Push((rootNode, full));
            // Holds the first unexpected exception. Workers stop as soon as it is set, and the
            // scan then throws an IOException wrapping it.
            Exception failure = null;

            // A null set turns off hard-link detection on volumes that report no hard-link
            // support.
            var seenIds = VolumeSupportsHardLinks(full) ? new FileIdSet() : null;
            // 1 means native listing is tried. It is switched to 0 for every worker when the root
            // directory cannot be listed natively.
            int nativeListing = 1;
            long dupLinks = 0, dupLinkBytes = 0;

            // Scans one directory. It builds child-folder and file nodes in local lists without
            // the lock, attaches them and adds file sizes to every ancestor under treeLock, then
            // pushes the child folders for any worker to take.
            void ScanDirectory(SpaceNode current, string dirPath)
            {
                var childDirs = new List<(SpaceNode Node, string Path)>();
                var fileList = new List<SpaceNode>();

                bool used = false;
                if (Volatile.Read(ref nativeListing) == 1)
                {
                    var entries = new List<DirEntry>();
                    try
                    {
                        used = TryListDirectoryWithIds(dirPath, entries, cancellation);
                        // Only a rejection on the root turns native listing off for the whole
                        // scan. A rejection on another directory falls back to enumeration for
                        // that directory alone.
                        if (!used && current == rootNode) Interlocked.Exchange(ref nativeListing, 0);
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        current.Incomplete = true;
                        used = true; // coi như đã thử, không fallback sang enumeration (sẽ có cùng kết quả)
                        entries.Clear();
                    }
                    if (used)
                    {
                        // A drive root such as "C:\" already ends with a separator, so no second
                        // backslash is added.
                        string dirWithSep = dirPath.EndsWith("\\", StringComparison.Ordinal) ? dirPath : dirPath + "\\";
                        foreach (var entry in entries)
                        {
                            // visited is shared by all threads. Once the cap is passed, every
                            // worker breaks out of its current directory and marks it Incomplete.
                            if (Interlocked.Increment(ref visited) > maxTotalEntries) { truncated = true; current.Incomplete = true; break; }
                            var attr = entry.Attributes;
                            string entryFull = dirWithSep + entry.Name;
                            if (entry.IsDirectory)
                            {
                                // Directory reparse points, such as junctions and directory
                                // symlinks, are skipped and not counted, so the scan never leaves
                                // the tree or loops.
                                if (IsLinkAttr(attr)) continue;
                                Interlocked.Increment(ref totalFolders);
                                // The child node is linked to its parent now. Its sizes arrive
                                // later, when some worker scans it.
                                childDirs.Add((new SpaceNode { Name = entry.Name, FullPath = entryFull, IsDirectory = true, Parent = current, LastWriteUtc = entry.LastWriteUtc }, entryFull));
                                continue;
                            }
                            // Reparse files with a name-surrogate tag are skipped. Other reparse
                            // files are counted, with their size taken from SizeOnDisk.
                            if ((attr & FileAttributes.ReparsePoint) != 0 && IsNameSurrogateTag(entry.ReparseTag)) continue;
                            if (IsOfflineOrRecall(attr)) continue;
                            // The second and later sightings of the same file ID are skipped.
                            // Their count and logical length go into the duplicate counters
                            // instead of the totals.
                            if (seenIds != null && !seenIds.TryAdd(entry.IdLow, entry.IdHigh))
                            {
                                Interlocked.Increment(ref dupLinks);
                                Interlocked.Add(ref dupLinkBytes, Math.Max(0, entry.Length));
                                continue;
                            }
                            // Only sparse, compressed or reparse files cost an extra native call;
                            // every other file uses the length from the listing.
                            long bytes = SizeOnDisk(entryFull, attr, entry.Length);
                            Interlocked.Increment(ref totalFiles);
                            Interlocked.Add(ref totalBytes, bytes);
                            fileList.Add(new SpaceNode
                            {
                                Name = entry.Name,
                                FullPath = entryFull,
                                IsDirectory = false,
                                Bytes = bytes,
                                FileCount = 1,
                                Extension = (Path.GetExtension(entry.Name) ?? "").ToLowerInvariant(),
                                Parent = current,
                                LastWriteUtc = entry.LastWriteUtc
                            });
                        }
                    }
                }

                // Fallback enumeration through DirectoryInfo. It has no file IDs, so no hard-link
                // check is made here.
                if (!used)
                {
                    try
                    {
                        var di = new DirectoryInfo(dirPath);
                        foreach (var fsi in di.EnumerateFileSystemInfos())
                        {
                            // Cancellation is checked for each entry here, while the native path
                            // checks it between buffer batches.
                            cancellation.ThrowIfCancellationRequested();
                            if (Interlocked.Increment(ref visited) > maxTotalEntries) { truncated = true; current.Incomplete = true; break; }
                            try
                            {
                                var attr = fsi.Attributes;
                                if (IsLinkAttr(attr)) continue;
                                if ((attr & FileAttributes.Directory) != 0 && fsi is DirectoryInfo childDir)
                                {
                                    Interlocked.Increment(ref totalFolders);
                                    childDirs.Add((new SpaceNode
                                    {
                                        Name = childDir.Name,
                                        FullPath = childDir.FullName,
                                        IsDirectory = true,
                                        Parent = current,
                                        LastWriteUtc = SafeLastWriteUtc(childDir)
                                    }, childDir.FullName));
                                    continue;
                                }
                                if (!(fsi is FileInfo fi)) continue;
                                if (IsOfflineOrRecall(attr)) continue;
                                long bytes = SizeOnDisk(fi);
                                Interlocked.Increment(ref totalFiles);
                                Interlocked.Add(ref totalBytes, bytes);
                                fileList.Add(new SpaceNode
                                {
                                    Name = fi.Name,
                                    FullPath = fi.FullName,
                                    IsDirectory = false,
                                    Bytes = bytes,
                                    FileCount = 1,
                                    Extension = (fi.Extension ?? "").ToLowerInvariant(),
                                    Parent = current,
                                    LastWriteUtc = SafeLastWriteUtc(fi)
                                });
                            }
                            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                            {
                                // Locked / removed between enumeration and stat — skip.
                            }
                        }
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        current.Incomplete = true;
                    }
                }

                // Sorting largest first means the 400 files kept as individual nodes are the
                // biggest ones.
                fileList.Sort((a, b) => b.Bytes.CompareTo(a.Bytes));
                lock (treeLock)
                {
                    long fileBytes = 0;
                    long fileCount = 0;
                    // Child folders are attached with zero bytes. Their sizes are added to this
                    // node later, when the children are scanned.
                    foreach (var child in childDirs) current.Children.Add(child.Node);

                    const int maxIndividualFiles = 400;
                    // Example: a folder with 1000 files gets its 400 largest as nodes plus one
                    // grouped node holding the other 600 and their total bytes.
                    int keep = Math.Min(fileList.Count, maxIndividualFiles);
                    for (int i = 0; i < keep; i++)
                    {
                        current.Children.Add(fileList[i]);
                        fileBytes += fileList[i].Bytes;
                        fileCount++;
                    }
                    if (fileList.Count > keep)
                    {
                        long otherBytes = 0;
                        for (int i = keep; i < fileList.Count; i++) otherBytes += fileList[i].Bytes;
                        long otherCount = fileList.Count - keep;
                        current.Children.Add(new SpaceNode
                        {
                            Name = $"({otherCount:N0} tệp nhỏ khác)",
                            FullPath = current.FullPath,
                            IsDirectory = false,
                            IsGroupedSmallFiles = true,
                            Bytes = otherBytes,
                            FileCount = otherCount,
                            Extension = ".other",
                            Parent = current
                        });
                        fileBytes += otherBytes;
                        fileCount += otherCount;
                    }

                    // File bytes and counts are added to this node and every ancestor up to the
                    // root, so live snapshots show growing totals before FinalizeTree runs.
                    for (var walk = current; walk != null; walk = walk.Parent)
                    {
                        walk.Bytes += fileBytes;
                        walk.FileCount += fileCount;
                    }
                }

                // Push theo thứ tự ngược; ConcurrentStack giữ thứ tự LIFO,
                // bất kỳ worker nào cũng có thể lấy được thư mục con — duyệt song song tự nhiên.
                for (int i = childDirs.Count - 1; i >= 0; i--)
                {
                    // pending is raised for each child before it is pushed, and before Worker's
                    // finally lowers it for this directory. So the counter cannot reach 0 while
                    // children are still waiting.
                    Interlocked.Increment(ref pending);
                    queue.Push((childDirs[i].Node, childDirs[i].Path));
                }
                // Written without a lock and read by ReportLive only for progress text.
                lastDir = dirPath;
            }

            void ReportLive()
            {
                // Throttled to one report every 900 ms. For example, a report at 1000 ms blocks
                // another until 1900 ms, so a call at 1500 ms returns and one at 2000 ms reports.
                long nowMs = sw.ElapsedMilliseconds;
                long lastNow = Interlocked.Read(ref lastReportMs);
                if (nowMs - lastNow < 900) return;
                // The compare-exchange lets only one thread build a report at a time. The others
                // return at once instead of waiting.
                if (Interlocked.CompareExchange(ref reporting, 1, 0) != 0) return;
                try
                {
                    // The timestamp is updated first, so workers calling meanwhile see the
                    // throttle and return.
                    Interlocked.Exchange(ref lastReportMs, nowMs);
                    string current = lastDir;
                    progress?.Report($"Đang quét: {Interlocked.Read(ref totalFiles):N0} tệp • {Interlocked.Read(ref totalFolders):N0} thư mục • {FormatBytes(Interlocked.Read(ref totalBytes))} ({Path.GetFileName(current)})");
                    if (onLiveSnapshot != null)
                    {
                        string focus = null;
                        // Exceptions from the focus callback are ignored. A null focus means no
                        // path is expanded beyond the normal depth.
                        try { focus = focusPath?.Invoke(); } catch { /* ignore */ }
                        SpaceNode snapshot;
                        // The clone is made under treeLock, so workers cannot change Children
                        // while it is copied. The snapshot is a separate set of nodes that the
                        // callback can keep using while the scan goes on.
                        lock (treeLock)
                        {
                            // Snapshots expand 3 levels from the root and 4 below the focused
                            // folder, with at most 28 children per node, and stop adding extra
                            // nodes once about 60000 have been cloned.
                            snapshot = CloneTreeForUiFocused(rootNode, focus, 3, 4, 28, nodeBudget: 60000);
                        }
                        onLiveSnapshot(snapshot, new ScanStats
                        {
                            ScannedFiles = Interlocked.Read(ref totalFiles),
                            ScannedFolders = Interlocked.Read(ref totalFolders),
                            ScannedBytes = Interlocked.Read(ref totalBytes),
                            CurrentFolder = current,
                            ElapsedSeconds = sw.Elapsed.TotalSeconds,
                            IsFinished = false,
                            HardLinkDuplicates = Interlocked.Read(ref dupLinks),
                            HardLinkDuplicateBytes = Interlocked.Read(ref dupLinkBytes)
                        });
                    }
                }
                finally
                {
                    Interlocked.Exchange(ref reporting, 0);
                }
            }

            void Worker()
            {
                // Worker threads lower their own priority, and failure to do so is ignored.
                try { Thread.CurrentThread.Priority = ThreadPriority.BelowNormal; } catch { /* ignore */ }
                var spin = new SpinWait();
                // Each worker runs until no directory is queued or in progress, or until one
                // worker records a failure.
                while (Volatile.Read(ref pending) > 0 && failure == null)
                {
                    if (cancellation.IsCancellationRequested) return;
                    // An empty stack while pending > 0 means other workers are still scanning and
                    // may push more folders. The worker spins briefly, then sleeps 1 ms after
                    // about 30 spins so it does not burn CPU.
                    if (!queue.TryPop(out var task))
                    {
                        spin.SpinOnce();
                        if (spin.Count > 30) { Thread.Sleep(1); spin.Reset(); }
                        continue;
                    }
                    spin.Reset();
                    // The finally lowers pending even when the scan of this directory throws, so
                    // the other workers can still finish.
                    try { ScanDirectory(task.Node, task.Path); }
                    catch (OperationCanceledException) { break; }
                    catch (Exception ex) { failure = ex; break; }
                    finally { Interlocked.Decrement(ref pending); }
                    // ReportLive is called after each directory; the throttle inside decides
                    // whether a report is actually sent.
                    ReportLive();
                }
            }

            int workers = ScanWorkers();
            var threads = new List<Thread>();
            for (int i = 0; i < workers; i++)
            {
                // Background threads do not keep the process alive. The Join loop below waits for
                // all of them before results are read.
                var t = new Thread(Worker) { IsBackground = true, Name = "EVVOVO.SpaceScan." + i };
                threads.Add(t); t.Start();
            }
            foreach (var t in threads) t.Join();

            // On cancellation, the partial tree is finalized and marked Incomplete before it
            // travels with the exception.
            if (cancellation.IsCancellationRequested)
            {
                FinalizeTree(rootNode, markIncomplete: true);
                throw new SpaceScanCanceledException(rootNode, cancellation);
            }
            if (failure != null) throw new IOException("Quét dung lượng lỗi: " + failure.Message, failure);

            // The final callback receives the real rootNode, not a clone, with totals recomputed
            // by FinalizeTree.
            FinalizeTree(rootNode, markIncomplete: truncated);
            onLiveSnapshot?.Invoke(rootNode, new ScanStats
            {
                ScannedFiles = rootNode.FileCount,
                ScannedFolders = rootNode.FolderCount,
                ScannedBytes = rootNode.Bytes,
                CurrentFolder = full,
                ElapsedSeconds = sw.Elapsed.TotalSeconds,
                IsFinished = true,
                HardLinkDuplicates = Interlocked.Read(ref dupLinks),
                HardLinkDuplicateBytes = Interlocked.Read(ref dupLinkBytes)
            });
            LastScanHardLinkDuplicates = Interlocked.Read(ref dupLinks);
            LastScanHardLinkDuplicateBytes = Interlocked.Read(ref dupLinkBytes);
            return rootNode;
        }

        /// <summary>
        /// Recomputes every directory's totals from its children. Directories are collected in
        /// preorder and processed in reverse, so each child folder is done before its parent.
        /// </summary>
        private static void FinalizeTree(SpaceNode root, bool markIncomplete)
        {
            var all = new List<SpaceNode>();
            var stack = new Stack<SpaceNode>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                var n = stack.Pop();
                all.Add(n);
                // Only directory children are pushed; file and grouped nodes already carry their
                // own totals.
                foreach (var c in n.Children) if (c.IsDirectory) stack.Push(c);
            }
            for (int i = all.Count - 1; i >= 0; i--)
            {
                var n = all[i];
                long b = 0;
                long fc = 0;
                long subFolders = 0;
                foreach (var c in n.Children)
                {
                    b += c.Bytes;
                    // A grouped node contributes its FileCount and a plain file contributes 1.
                    // Example: a root holding a 5-byte file and folder A, where A holds folder B
                    // and two 10-byte files, gives A 20 bytes, 2 files and 1 folder, and the root
                    // 25 bytes, 3 files and 2 folders.
                    fc += c.IsDirectory ? c.FileCount : (c.IsGroupedSmallFiles ? c.FileCount : 1);
                    if (c.IsDirectory) subFolders += 1 + c.FolderCount;
                }
                n.Bytes = b;
                n.FileCount = fc;
                n.FolderCount = subFolders;
                // Children are re-sorted largest first now that folder sizes are final.
                n.Children.Sort((a, c) => c.Bytes.CompareTo(a.Bytes));
            }
            // Only the root gets the scan-wide flag. Incomplete flags set on single directories
            // during the scan stay as they are.
            if (markIncomplete) root.Incomplete = true;
        }

        private static DateTime SafeLastWriteUtc(FileSystemInfo fsi)
        {
            // Any failure to read the time gives DateTime.MinValue instead of aborting the node.
            try { return fsi.LastWriteTimeUtc; }
            catch { return DateTime.MinValue; }
        }

        /// <summary>
        /// Bản sao gọn của cây cho giao diện: mở sâu hơn dọc theo đường dẫn đang xem, giới hạn tổng số nút.
        /// </summary>
        public static SpaceNode CloneTreeForUiFocused(
            SpaceNode root,
            string focusPath,
            int rootDepth = 3,
            int focusDepth = 4,
            int maxChildren = 28,
            int nodeBudget = 60000)
        {
            // A local budget is passed by ref, so the recursive calls share one count.
            int budget = nodeBudget;
            return CloneFocused(root, null, rootDepth, focusPath, focusDepth, maxChildren, ref budget);
        }

        private static bool IsSameOrAncestorPath(string ancestor, string path)
        {
            // Empty or null arguments never match.
            if (string.IsNullOrEmpty(ancestor) || string.IsNullOrEmpty(path)) return false;
            if (!path.StartsWith(ancestor, StringComparison.OrdinalIgnoreCase)) return false;
            // The prefix must end at a separator. "C:\a" is an ancestor of "C:\a\b" and of itself,
            // but not of "C:\ab". A root such as "C:\" matches anything under it because it
            // already ends in a backslash.
            return path.Length == ancestor.Length
                || ancestor.EndsWith("\\", StringComparison.Ordinal)
                || path[ancestor.Length] == '\\';
        }

        private static SpaceNode CloneFocused(
            SpaceNode src,
            SpaceNode parentClone,
            int depthLeft,
            string focusPath,
            int focusDepth,
            int maxChildren,
            ref int budget)
        {
            // A depth of 0 copies only this node; children are added below.
            var clone = CloneTreeForUi(src, 0, parentClone, maxChildren);
            // One unit of budget per cloned node. It can go negative, because nodes on the focus
            // path are cloned regardless of budget.
            budget--;
            bool onPath = src.IsDirectory && IsSameOrAncestorPath(src.FullPath, focusPath);
            bool atFocus = onPath && string.Equals(src.FullPath, focusPath, StringComparison.OrdinalIgnoreCase);
            if (atFocus)
            {
                // At the focused folder, at least focusDepth levels and up to 300 children are
                // shown, so the folder being viewed is listed in full detail.
                depthLeft = Math.Max(depthLeft, focusDepth);
                maxChildren = Math.Max(maxChildren, 300);
            }
            // Expansion stops when no depth is left and the node is off the focus path, or when
            // the node has no children.
            if ((depthLeft <= 0 && !onPath) || src.Children == null || src.Children.Count == 0)
                return clone;

            // Zero-byte children are dropped, and only the largest maxChildren are kept.
            var ordered = src.Children
                .Where(c => c.Bytes > 0)
                .OrderByDescending(c => c.Bytes)
                .Take(maxChildren)
                .ToList();

            if (onPath)
            {
                // The child leading toward the focus is always added, even when it is outside the
                // top maxChildren or has zero bytes, so the focus path stays reachable.
                var pathChild = src.Children.FirstOrDefault(c =>
                    c.IsDirectory && IsSameOrAncestorPath(c.FullPath, focusPath));
                if (pathChild != null && !ordered.Contains(pathChild))
                    ordered.Add(pathChild);
            }

            foreach (var child in ordered)
            {
                // Children on the focus path are cloned even when depth or budget is used up.
                // Other children need depthLeft > 0 and budget left.
                if (child.IsDirectory && IsSameOrAncestorPath(child.FullPath, focusPath))
                    clone.Children.Add(CloneFocused(child, clone, depthLeft - 1, focusPath, focusDepth, maxChildren, ref budget));
                else if (depthLeft > 0 && budget > 0)
                    clone.Children.Add(CloneFocused(child, clone, depthLeft - 1, focusPath, focusDepth, maxChildren, ref budget));
            }
            return clone;
        }

        public static SpaceNode CloneTreeForUi(SpaceNode src, int maxDepth, SpaceNode parentClone = null, int maxChildren = 48)
        {
            // A null source gives null.
            if (src == null) return null;
            var clone = new SpaceNode
            {
                Name = src.Name,
                FullPath = src.FullPath,
                IsDirectory = src.IsDirectory,
                IsFreeSpace = src.IsFreeSpace,
                IsGroupedSmallFiles = src.IsGroupedSmallFiles,
                Bytes = src.Bytes,
                FileCount = src.FileCount,
                FolderCount = src.FolderCount,
                Incomplete = src.Incomplete,
                Extension = src.Extension,
                LastWriteUtc = src.LastWriteUtc,
                Parent = parentClone
            };
            // Children are copied recursively, largest first, up to maxDepth levels. Zero-byte
            // children are left out, and maxDepth 0 copies only the node.
            if (maxDepth > 0 && src.Children != null)
            {
                foreach (var child in src.Children
                    .Where(c => c.Bytes > 0)
                    .OrderByDescending(c => c.Bytes)
                    .Take(maxChildren))
                {
                    clone.Children.Add(CloneTreeForUi(child, maxDepth - 1, clone, maxChildren));
                }
            }
            return clone;
        }

        /// <summary>Bảng dung lượng — chỉ các thành phần trực tiếp của nút.</summary>
        public static List<FolderUsage> ToFolderUsageList(SpaceNode node)
        {
            // Only the node's direct children become rows. Free-space entries and zero-byte
            // children are left out.
            var list = new List<FolderUsage>();
            if (node == null || node.Children == null) return list;
            foreach (var child in node.Children.Where(c => !c.IsFreeSpace && c.Bytes > 0))
            {
                list.Add(new FolderUsage
                {
                    Name = child.Name,
                    Path = child.FullPath,
                    Bytes = child.Bytes,
                    Files = child.IsDirectory ? child.FileCount : (child.IsGroupedSmallFiles ? child.FileCount : 1),
                    Incomplete = child.Incomplete,
                    Kind = child.IsDirectory ? "Folder" : "File"
                });
            }
            // Example: rows of 300 and 100 bytes get RelativePercent 100 and 33.3, and
            // SharePercent 75 and 25. An empty list leaves both at 0.
            long max = list.Count == 0 ? 0 : list.Max(x => x.Bytes);
            long sum = list.Sum(x => x.Bytes);
            foreach (var r in list)
            {
                r.RelativePercent = max > 0 ? 100d * r.Bytes / max : 0;
                r.SharePercent = sum > 0 ? 100d * r.Bytes / sum : 0;
            }
            return list.OrderByDescending(x => x.Bytes).ToList();
        }

        public static List<FolderUsage> Analyze(string root, CancellationToken cancellation, IProgress<string> progress = null)
        {
            // Validates the root like ScanSpaceTree, then measures each subfolder separately on
            // the calling thread in background mode.
            string full = Path.GetFullPath(root);
            if (!Directory.Exists(full)) throw new DirectoryNotFoundException(full);
            if (IsLink(full)) throw new IOException("Không quét qua junction hoặc liên kết thư mục.");

            var list = new List<FolderUsage>();
            using (EnterBackgroundMode())
            {
            // At most 250 subfolders are taken. ToArray finishes the enumeration before any
            // measuring starts.
            foreach (string sub in Directory.EnumerateDirectories(full).Take(250).ToArray())
            {
                cancellation.ThrowIfCancellationRequested();
                progress?.Report("Đang kiểm tra: " + Path.GetFileName(sub));
                // Each subfolder is capped at 120000 entries, so one huge folder cannot stall the
                // whole analysis.
                list.Add(Measure(sub, cancellation, 120000));
            }

            long filesBytes = 0, filesCount = 0;
            bool filesIncomplete = false;
            try
            {
                // At most 50000 files directly in the folder are counted, by logical length.
                // Reparse files are skipped.
                foreach (string file in Directory.EnumerateFiles(full).Take(50000))
                {
                    cancellation.ThrowIfCancellationRequested();
                    if (IsLink(file)) continue;
                    try { filesBytes += new FileInfo(file).Length; filesCount++; }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { filesIncomplete = true; }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { filesIncomplete = true; }
            // The loose-files row is added only when at least one file was counted.
            if (filesCount > 0)
                list.Add(new FolderUsage { Name = "(Tệp trực tiếp trong thư mục)", Path = full, Bytes = filesBytes, Files = filesCount, Incomplete = filesIncomplete, Kind = "Files" });

            try
            {
                // Skip(250) yields an element only if a 251st subfolder exists. One zero-byte
                // placeholder row marked Incomplete is then added.
                foreach (var skipped in Directory.EnumerateDirectories(full).Skip(250))
                {
                    list.Add(new FolderUsage { Name = "(Còn thư mục chưa quét — chọn thư mục nhỏ hơn)", Path = full, Incomplete = true });
                    break;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }

            // Percentages work as in ToFolderUsageList, so the placeholder row ends up at 0.
            long max = list.Count == 0 ? 0 : list.Max(x => x.Bytes);
            long sum = list.Sum(x => x.Bytes);
            foreach (var r in list)
            {
                r.RelativePercent = max > 0 ? 100d * r.Bytes / max : 0;
                r.SharePercent = sum > 0 ? 100d * r.Bytes / sum : 0;
            }
            return list.OrderByDescending(x => x.Bytes).ToList();
            }
        }

        private static string[] ZaloLocations()
        {
            // Builds candidate paths from the user's special folders plus fixed names on every
            // ready fixed drive. Whether they exist is checked later, by FindZalo.
            string user = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            var candidates = new List<string>
            {
                Path.Combine(docs, "Zalo Received Files"),
                Path.Combine(user, "Documents", "Zalo Received Files"),
                Path.Combine(user, "Downloads", "Zalo Received Files"),
                Path.Combine(user, "Desktop", "Zalo Received Files"),
                Path.Combine(user, "Zalo Received Files"),
                Path.Combine(user, "OneDrive", "Documents", "Zalo Received Files"),
                Path.Combine(user, "OneDrive", "Desktop", "Zalo Received Files"),
                Path.Combine(docs, "ZaloPC"),
                Path.Combine(user, "ZaloPC"),
                Path.Combine(roaming, "ZaloPC"),
                Path.Combine(local, "ZaloPC"),
                Path.Combine(local, "ZaloData"),
                Path.Combine(roaming, "ZaloData"),
                Path.Combine(local, "Programs", "Zalo"),
                Path.Combine(roaming, "Zalo"),
                Path.Combine(local, "Zalo")
            };

            try
            {
                foreach (var drive in DriveInfo.GetDrives())
                {
                    // Removable, network and not-ready drives are ignored.
                    if (drive.DriveType != DriveType.Fixed || !drive.IsReady) continue;
                    string root = drive.RootDirectory.FullName;
                    candidates.Add(Path.Combine(root, "Zalo Received Files"));
                    candidates.Add(Path.Combine(root, "Zalo", "Zalo Received Files"));
                    candidates.Add(Path.Combine(root, "Documents", "Zalo Received Files"));
                    candidates.Add(Path.Combine(root, "ZaloPC"));
                    candidates.Add(Path.Combine(root, "ZaloData"));
                    candidates.Add(Path.Combine(root, "Zalo"));
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }

            // Only rooted, non-blank paths are kept, and duplicates that differ only in case are
            // removed.
            return candidates
                .Where(p => !string.IsNullOrWhiteSpace(p) && Path.IsPathRooted(p))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        private static bool LooksLikeZalo(string name)
        {
            // Accepts names that start with "Zalo" (ignoring case) and are at most 40 characters
            // long, such as "ZaloPC" or "Zalo Received Files".
            return !string.IsNullOrEmpty(name)
                && name.StartsWith("Zalo", StringComparison.OrdinalIgnoreCase)
                && name.Length <= 40;
        }

        /// <summary>Gợi ý nhanh vị trí cài Zalo: tiến trình đang chạy và khóa gỡ cài đặt trong registry.</summary>
        private static IEnumerable<string> ZaloInstallHints()
        {
            // Collects candidate folders from running processes and from uninstall registry
            // entries. Every failure is ignored, and the hints are not checked for existence here.
            var hints = new List<string>();
            try
            {
                foreach (var proc in Process.GetProcesses())
                {
                    try
                    {
                        if (!proc.ProcessName.StartsWith("Zalo", StringComparison.OrdinalIgnoreCase)) continue;
                        // MainModule can throw for protected or other-bitness processes; the catch
                        // below skips that process.
                        string exePath = proc.MainModule?.FileName;
                        if (string.IsNullOrEmpty(exePath)) continue;
                        // Walk UP the exe's directories to the nearest "Zalo..." ancestor.
                        for (string dir = Path.GetDirectoryName(exePath); !string.IsNullOrEmpty(dir); dir = Path.GetDirectoryName(dir))
                        {
                            string leaf = Path.GetFileName(dir.TrimEnd('\\'));
                            // Walks up from the executable's folder to the nearest "Zalo..."
                            // ancestor that does not start with "Zalo-". For an exe in
                            // "D:\Apps\Zalo\Zalo-24", "Zalo-24" is rejected and "D:\Apps\Zalo"
                            // becomes the hint.
                            if (LooksLikeZalo(leaf) && !leaf.StartsWith("Zalo-", StringComparison.OrdinalIgnoreCase))
                            { hints.Add(dir); break; }
                        }
                    }
                    catch { /* access denied etc. */ }
                    finally { proc.Dispose(); }
                }
            }
            catch { /* process enumeration failure */ }

            try
            {
                // Both the per-user and the per-machine uninstall lists are read. A missing key is
                // skipped.
                foreach (var hive in new RegistryKey[] { Registry.CurrentUser, Registry.LocalMachine })
                {
                    using (var uninstall = hive.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"))
                    {
                        if (uninstall == null) continue;
                        foreach (var subName in uninstall.GetSubKeyNames())
                        {
                            try
                            {
                                using (var key = uninstall.OpenSubKey(subName))
                                {
                                    string display = key?.GetValue("DisplayName") as string;
                                    // Entries whose DisplayName contains "Zalo" (ignoring case)
                                    // are used. Their InstallLocation has surrounding quotes
                                    // removed, and an empty location is ignored.
                                    if (display == null || display.IndexOf("Zalo", StringComparison.OrdinalIgnoreCase) < 0)
                                        continue;
                                    string location = key.GetValue("InstallLocation") as string ?? "";
                                    if (location.Length > 0) hints.Add(location.Trim('"'));
                                }
                            }
                            catch { /* unreadable key */ }
                        }
                    }
                }
            }
            catch { /* registry access blocked */ }

            return hints;
        }

        /// <summary>
        /// Folders named "Zalo Received Files" recorded by FindZalo and read by IsReceivedFiles.
        /// Both access it under _zaloFoundLock, because the set is static and shared across calls.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> _zaloReceivedFound = new System.Collections.Generic.HashSet<string>(
            System.StringComparer.OrdinalIgnoreCase);
        private static readonly object _zaloFoundLock = new object();

        /// <summary>
        /// Quét sâu mọi ổ cố định tìm thư mục có tên bắt đầu "Zalo" (Zalo PC có thể được cài sang ổ khác ổ C).
        /// Không đi vào bên trong thư mục Zalo tìm thấy; giới hạn độ sâu và số thư mục trên mỗi ổ.
        /// </summary>
        private static List<string> DeepFindZaloDirs(CancellationToken cancellation, Action<int, string> report)
        {
            // Breadth-first search of each ready fixed drive for folders named "Zalo...". Matches
            // are recorded but not entered, and each drive's walk is limited by a folder cap, a
            // depth limit and a skip list.
            var found = new List<string>();
            var drives = new List<string>();
            try
            {
                foreach (var d in System.IO.DriveInfo.GetDrives())
                    if (d.DriveType == DriveType.Fixed && d.IsReady) drives.Add(d.RootDirectory.FullName);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }

            for (int di = 0; di < drives.Count; di++)
            {
                string root = drives[di];
                // Giới hạn số thư mục duyệt trên mỗi ổ — thư mục Zalo thường nằm ở vài cấp đầu;
                // cap cứng tránh quét ổ khổng lồ (NAS / backup) gây treo lâu.
                int visitedPerDrive = 0;
                var queue = new Queue<(string Dir, int Depth)>();
                queue.Enqueue((root, 0));
                while (queue.Count > 0)
                {
                    cancellation.ThrowIfCancellationRequested();
                    var entry = queue.Dequeue();
                    string dir = entry.Dir;
                    int depth = entry.Depth;
                    try
                    {
                        var di2 = new DirectoryInfo(dir);
                        foreach (var child in di2.EnumerateDirectories())
                        {
                            cancellation.ThrowIfCancellationRequested();
                            // Each drive allows at most 250000 folders. Reaching the cap empties
                            // the queue, ending this drive's walk and moving to the next.
                            if (++visitedPerDrive > 250000) { queue.Clear(); break; }
                            if ((visitedPerDrive & 1023) == 0)
                            {
                                Thread.Yield();
                                // The deep scan fills progress 0–60. Example: with 2 drives, the
                                // second drive (di = 1) at 125000 folders gives (1 + 0.5) * 60 / 2
                                // = 45.
                                double drivePct = Math.Min(1.0, visitedPerDrive / 250000.0);
                                int p = (int)(((di + drivePct) * 60.0) / drives.Count);
                                report?.Invoke(p, $"Quét sâu ổ {root.TrimEnd('\\')} · {visitedPerDrive:N0} thư mục đã duyệt");
                            }
                            try
                            {
                                // Links are skipped, so the walk never follows a junction to
                                // another place.
                                if (IsLinkAttr(child.Attributes)) continue;
                                if (LooksLikeZalo(child.Name))
                                {
                                    found.Add(child.FullName);
                                    continue; // don't descend into a Zalo root; we want its size as one unit
                                }
                                // The drive root is depth 0 and only folders up to depth 5 are
                                // queued. Folders at depth 6 are still tested by name but not
                                // entered.
                                if (depth + 1 >= 6) continue;
                                // Names in the skip list are not entered at any depth, while a
                                // name match above still wins.
                                if (_zaloSkipDirs.Contains(child.Name)) continue;
                                // BFS (queue, không đệ quy).
                                queue.Enqueue((child.FullName, depth + 1));
                            }
                            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { /* inaccessible */ }
                        }
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { /* inaccessible */ }
                }
            }
            return found;
        }

        /// <summary>
        /// Matched by folder name only, ignoring case, wherever the folder appears.
        /// </summary>
        private static readonly HashSet<string> _zaloSkipDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Windows", "$Recycle.Bin", "System Volume Information", "Recovery", "$WinREAgent",
            "WindowsApps", "node_modules", ".git", "Config.Msi", "MSOCache",
            "PerfLogs", "$SysReset", "Documents and Settings"
        };

        /// <summary>Like Measure but records direct child folders, so top-level Zalo data folders are visible.</summary>
        private static FolderUsage MeasureWithChildren(string folder, CancellationToken cancellation, List<FolderUsage> children)
        {
            // Totals the folder itself. Each subfolder is measured with Measure (capped at 300000
            // entries), renamed "parent › child", added to the totals and appended to children.
            var result = new FolderUsage { Name = System.IO.Path.GetFileName(folder.TrimEnd('\\')), Path = folder };
            if (string.IsNullOrEmpty(result.Name)) result.Name = folder;

            try
            {
                var di = new DirectoryInfo(folder);
                foreach (var fsi in di.EnumerateFileSystemInfos())
                {
                    cancellation.ThrowIfCancellationRequested();
                    try
                    {
                        var attr = fsi.Attributes;
                        // Links inside the folder are ignored, as in Measure.
                        if (IsLinkAttr(attr)) continue;
                        if ((attr & FileAttributes.Directory) != 0)
                        {
                            var sub = Measure(fsi.FullName, cancellation, 300000);
                            sub.Name = result.Name + " › " + fsi.Name;
                            sub.Kind = "Thư mục con (không tự xóa)";
                            result.Bytes += sub.Bytes; result.Files += sub.Files; if (sub.Incomplete) result.Incomplete = true;
                            children?.Add(sub);
                        }
                        else if (fsi is FileInfo fi)
                        {
                            // Offline and recall-on-access files are left out, as in Measure.
                            if ((attr & (FileAttributes.Offline | (FileAttributes)4194304)) != 0) continue;
                            result.Bytes += fi.Length; result.Files++;
                        }
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    { result.Incomplete = true; }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            { result.Incomplete = true; }
            return result;
        }

        public static List<FolderUsage> FindZalo(CancellationToken cancellation, IProgress<string> progress = null, Action<int, string> report = null)
        {
            // Sends each step to both the percent callback and the text progress.
            void Report(int pct, string text)
            {
                report?.Invoke(pct, text);
                progress?.Report(text);
            }

            using (EnterBackgroundMode())
            {
            // Progress runs 2 at the start, 0–60 during the deep drive scan, 60–98 while measuring
            // and 100 at the end.
            Report(2, "");

            // (1) Thử các vị trí quen thuộc và gợi ý cài đặt trước.
            var candidates = new List<string>(ZaloLocations());
            candidates.AddRange(ZaloInstallHints());

            // (2) DEEP SCAN — Zalo install dir can be on ANY drive (e.g. D:\Zalo, E:\Program Files\Zalo).
            //     Our hardcoded list is only a heuristic, so we scan every fixed drive for Zalo-named dirs.
            var deepFound = DeepFindZaloDirs(cancellation, Report);
            candidates.AddRange(deepFound);

            // (3) Thu hẹp còn full path tồn tại thật.
            var existing = new List<string>();
            foreach (var c in candidates
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x =>
                {
                    // Malformed paths make GetFullPath throw and are dropped. The trailing
                    // backslash is trimmed so duplicates compare equal.
                    try { return Path.GetFullPath(x).TrimEnd('\\'); } catch { return null; }
                })
                .Where(x => x != null)
                .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!Directory.Exists(c) || IsLink(c)) continue;
                // After trimming, "D:" equals its own trimmed root, so drive roots are never
                // measured as sources.
                if (Path.GetPathRoot(c)?.TrimEnd('\\') == c) continue; // never a drive root
                existing.Add(c);
            }

            // (4) Bỏ thư mục nằm trong một thư mục nguồn khác (tránh đếm đôi), trừ "Zalo Received Files".
            bool Keep(string p)
            {
                // A candidate inside another existing candidate is dropped to avoid counting
                // twice, except folders named "Zalo Received Files". With D:\Zalo,
                // D:\Zalo\ZaloData and D:\Zalo\Zalo Received Files, the second is dropped and the
                // third kept.
                return !existing.Any(o => !string.Equals(o, p, StringComparison.OrdinalIgnoreCase)
                    && p.StartsWith(o + @"\", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(Path.GetFileName(p), "Zalo Received Files", StringComparison.OrdinalIgnoreCase));
            }
            var sources = existing.Where(Keep).ToList();

            // (5) Đo từng thư mục nguồn; các thư mục con lớn (≥ 30 MB) được liệt kê thêm bên dưới.
            var rows = new List<(FolderUsage src, List<FolderUsage> kids)>();
            for (int i = 0; i < sources.Count; i++)
            {
                cancellation.ThrowIfCancellationRequested();
                string src = sources[i];
                // The measuring phase fills 60–98. With 4 sources, the second one (i = 1) reports
                // 60 + 38 * 1 / 4 = 69.
                Report(60 + (int)(38d * i / Math.Max(1, sources.Count)), "Đang tính dung lượng: " + src);
                bool receiveRoot = string.Equals(Path.GetFileName(src), "Zalo Received Files", StringComparison.OrdinalIgnoreCase);
                var kids = new List<FolderUsage>();
                // "Zalo Received Files" folders are measured as one unit. Other sources also list
                // their subfolders.
                var row = receiveRoot
                    ? Measure(src, cancellation, 500000)
                    : MeasureWithChildren(src, cancellation, kids);
                row.Kind = receiveRoot ? "Tệp đã nhận (có thể chọn dọn)" : "Dữ liệu ứng dụng (không tự xóa)";
                // Up to 4 subfolders of at least 30 MB (31457280 bytes) are kept under each
                // source, largest first.
                rows.Add((row, kids.Where(k => k.Bytes >= 30L * 1024 * 1024).OrderByDescending(k => k.Bytes).Take(4).ToList()));
                if (receiveRoot) lock (_zaloFoundLock) _zaloReceivedFound.Add(src);
            }

            // Percentages are relative to the largest source, so child rows always stay at or
            // below their source's bar.
            long runningMax = rows.Count == 0 ? 0 : rows.Max(g => g.src.Bytes);
            var list = new List<FolderUsage>();
            // Sources are listed largest first, each followed directly by its child rows.
            foreach (var r in rows.OrderByDescending(g => g.src.Bytes))
            {
                r.src.RelativePercent = runningMax > 0 ? 100d * r.src.Bytes / runningMax : 0;
                list.Add(r.src);
                foreach (var k in r.kids) { k.RelativePercent = runningMax > 0 ? 100d * k.Bytes / runningMax : 0; list.Add(k); }
            }

            Report(100, "");
            return list;
            }
        }

        public static long SumTopLevel(IEnumerable<FolderUsage> rows)
        {
            // Child rows ("Thư mục con...") are dropped first, and then any row whose path lies
            // under another remaining row. Example: rows for C:\Z (100 bytes) and C:\Z\Zalo
            // Received Files (40 bytes) sum to 100, not 140.
            var top = rows.Where(r => r.Kind == null || !r.Kind.StartsWith("Thư mục con", StringComparison.Ordinal)).ToList();
            return top.Where(r => !(!string.IsNullOrEmpty(r.Path) && top.Any(o => !ReferenceEquals(o, r) && !string.IsNullOrEmpty(o.Path)
                && r.Path.StartsWith(o.Path.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)))).Sum(r => r.Bytes);
        }

        /// <summary>True when the given path is a Zalo "Zalo Received Files" folder the scanner found or a well-known one.</summary>
        public static bool IsReceivedFiles(string path)
        {
            // The folder must be named exactly "Zalo Received Files" (ignoring case). It then
            // counts if a FindZalo run recorded it, or if it equals one of the fixed candidate
            // locations.
            if (string.IsNullOrWhiteSpace(path)) return false;
            try
            {
                string full = Path.GetFullPath(path).TrimEnd('\\');
                if (!string.Equals(Path.GetFileName(full), "Zalo Received Files", StringComparison.OrdinalIgnoreCase))
                    return false;
                lock (_zaloFoundLock)
                    if (_zaloReceivedFound.Contains(full)) return true;
                // fallback: well-known Zalo structure matched exactly
                return ZaloLocations().Where(p => string.Equals(Path.GetFileName(p), "Zalo Received Files",
                    StringComparison.OrdinalIgnoreCase)).Any(p =>
                    string.Equals(Path.GetFullPath(p).TrimEnd('\\'), full, StringComparison.OrdinalIgnoreCase));
            }
            catch { return false; }
        }

        private static bool IsOldEnough(int mode, DateTime lastWriteUtc, DateTime lastAccessUtc, DateTime nowUtc)
        {
            // Mode 2 requires a last write more than 7 days ago and a last access more than 1 day
            // ago. Mode 4 is the same with 30 days for the write.
            if (mode == 2) return lastWriteUtc < nowUtc.AddDays(-7) && lastAccessUtc < nowUtc.AddDays(-1);
            if (mode == 4) return lastWriteUtc < nowUtc.AddDays(-30) && lastAccessUtc < nowUtc.AddDays(-1);
            if (mode == 3) return lastWriteUtc < nowUtc.AddDays(-1);
            // Mode 0 requires a last write more than 1 hour ago. Every mode value other than 0, 2,
            // 3 and 4 accepts all files.
            return mode != 0 || lastWriteUtc < nowUtc.AddHours(-1);
        }

        public static TempPreview PreviewTemp(CancellationToken cancellation, Action<int, string> report = null)
        {
            // Scans with mode 0 and default options.
            return PreviewTempByMode(cancellation, 0, report);
        }

        private static bool ProcessRunning(string name)
        {
            // Each Process object is disposed. Any failure counts as not running.
            try { var ps = Process.GetProcessesByName(name); foreach (var p in ps) p.Dispose(); return ps.Length > 0; } catch (Exception) { return false; }
        }
        /// <summary>
        /// The brand is matched against target labels with Contains. The process name is what
        /// ProcessRunning looks for.
        /// </summary>
        private static readonly (string Brand, string ProcName)[] BrowserProcesses =
            { ("Chrome", "chrome"), ("Edge", "msedge"), ("Brave", "brave"), ("Cốc Cốc", "browser"), ("Firefox", "firefox") };

        public static TempPreview PreviewTempByMode(CancellationToken cancellation, int mode = 0, Action<int, string> report = null, TempScanOptions options = null)
        {
            // Null options mean the defaults: default groups and no extra filters.
            var opt = options ?? new TempScanOptions();
            var sw = Stopwatch.StartNew();
            string root = Path.GetFullPath(Path.GetTempPath());
            var result = new TempPreview { Root = root, Mode = mode, ScannedAtUtc = DateTime.UtcNow };
            // A missing or linked temp folder gives an empty preview whose ScannedAtUtc is already
            // set.
            if (!Directory.Exists(root) || IsLink(root)) return result;

            using (EnterBackgroundMode())
            {
                DateTime nowUtc = DateTime.UtcNow;
                // Folders under AppPaths.Temp are never descended into, so that folder's files are
                // never listed.
                string appTemp = AppPaths.Temp;
                var targets = new List<(string Label, string Dir, TempScanGroup Group)> { ("Tệp tạm người dùng (%TEMP%)", root, TempScanGroup.TempFiles) };

                string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (!string.IsNullOrEmpty(localApp))
                {
                    string crash = Path.Combine(localApp, "CrashDumps");
                    if (Directory.Exists(crash)) targets.Add(("Bản ghi lỗi ứng dụng (CrashDumps)", crash, TempScanGroup.CrashReports));
                    string shader = Path.Combine(localApp, "D3DSCache");
                    if (Directory.Exists(shader)) targets.Add(("Bộ nhớ đệm đồ họa (DirectX Shader Cache)", shader, TempScanGroup.Graphics));
                    string wer = Path.Combine(localApp, @"Microsoft\Windows\WER");
                    if (Directory.Exists(wer)) targets.Add(("Báo cáo lỗi Windows (WER)", wer, TempScanGroup.CrashReports));
                }

                string winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                if (!string.IsNullOrEmpty(winDir))
                {
                    string sysTemp = Path.Combine(winDir, "Temp");
                    if (Directory.Exists(sysTemp)) targets.Add(("Tệp tạm hệ thống (Windows\\Temp)", sysTemp, TempScanGroup.TempFiles));
                }

                // Các mục bổ sung: bộ nhớ đệm trình duyệt/đồ họa/Windows.
                foreach (var t in ExtraCleanTargets()) if (Directory.Exists(t.Dir) && !targets.Exists(x => string.Equals(x.Label, t.Label, StringComparison.Ordinal) && string.Equals(x.Dir, t.Dir, StringComparison.OrdinalIgnoreCase))) targets.Add(t);

                // Group filtering happens after all targets are gathered. The defaults, for
                // example, drop WindowsLogs and AppCache targets.
                targets = targets.Where(t => (opt.Groups & t.Group) != 0).ToList();
                if (opt.SkipRunningBrowsers)
                    foreach (var (brand, procName) in BrowserProcesses)
                        if (ProcessRunning(procName) && targets.RemoveAll(t => t.Group == TempScanGroup.Browser && t.Label.Contains(brand, StringComparison.Ordinal)) > 0)
                            result.SkippedBrowsers.Add(brand);

                // visited counts entries across all targets together, with one cap of 400000.
                int visited = 0;
                int processed = 0;
                foreach (var target in targets)
                {
                    // Progress is the share of targets already started, with the target label as
                    // text.
                    report?.Invoke((int)(100.0 * processed / Math.Max(1, targets.Count)), "Đang quét: " + target.Label);
                    processed++;
                    if (!Directory.Exists(target.Dir) || IsLink(target.Dir)) continue;

                    int categoryFiles = 0;
                    long categoryBytes = 0;
                    var stack = new Stack<string>();
                    stack.Push(target.Dir);
                    while (stack.Count > 0 && visited <= 400000)
                    {
                        cancellation.ThrowIfCancellationRequested();
                        string dir = stack.Pop();
                        DirectoryInfo di;
                        try { di = new DirectoryInfo(dir); }
                        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                        {
                            result.Incomplete = true;
                            continue;
                        }
                        try
                        {
                            foreach (var fsi in di.EnumerateFileSystemInfos())
                            {
                                cancellation.ThrowIfCancellationRequested();
                                if (++visited > 400000) { result.Incomplete = true; break; }
                                if ((visited & 1023) == 0)
                                {
                                    Thread.Yield();
                                    // Within a target, progress grows with visited / 120000,
                                    // capped at 0.95 so it never reaches the next target's start.
                                    // Example: 4 targets, the third target (processed = 3) and
                                    // 60000 visited give (2 + 0.5) / 4 = 62%.
                                    double catPct = Math.Min(0.95, visited / 120000.0);
                                    report?.Invoke(
                                        (int)(100.0 * (processed - 1 + catPct) / Math.Max(1, targets.Count)),
                                        "Đang quét: " + target.Label + " · " + visited.ToString("N0") + " mục");
                                }
                                try
                                {
                                    var attr = fsi.Attributes;
                                    // A linked folder marks the preview Incomplete because it is
                                    // not followed. A linked file is skipped without that flag.
                                    if (IsLinkAttr(attr))
                                    {
                                        if ((attr & FileAttributes.Directory) != 0)
                                            result.Incomplete = true; // junction not followed — scan marked incomplete
                                        continue;
                                    }
                                    if ((attr & FileAttributes.Directory) != 0)
                                    {
                                        if (!IsUnderDir(fsi.FullName, appTemp)) stack.Push(fsi.FullName);
                                        continue;
                                    }
                                    if (!(fsi is FileInfo fi)) continue;
                                    if ((attr & FileAttributes.Offline) != 0 || (attr & (FileAttributes)4194304) != 0) continue;
                                    // The name filters of ExtraFileAllowed are applied before any
                                    // size or age work.
                                    if (!ExtraFileAllowed(fi.FullName)) continue;
                                    long cleanup = SizeOnDisk(fi);
                                    // The age rule is checked before the options, so each skipped
                                    // file lands in exactly one pair of skip counters.
                                    if (!IsOldEnough(mode, fi.LastWriteTimeUtc, fi.LastAccessTimeUtc, nowUtc))
                                    {
                                        result.SkippedByAgeFiles++;
                                        result.SkippedByAgeBytes += cleanup;
                                        continue;
                                    }
                                    if (TempOptionSkips(fi.FullName, cleanup, fi.LastAccessTimeUtc, nowUtc, opt))
                                    {
                                        result.SkippedByOptionFiles++;
                                        result.SkippedByOptionBytes += cleanup;
                                        continue;
                                    }
                                    // Largest-file and oldest-write tracking only consider files
                                    // that passed every filter.
                                    if (cleanup > result.LargestBytes) { result.LargestBytes = cleanup; result.LargestFile = fi.FullName; }
                                    if (fi.LastWriteTimeUtc < result.OldestWriteUtc) result.OldestWriteUtc = fi.LastWriteTimeUtc;
                                    result.EligibleFiles.Add(fi.FullName);
                                    result.Bytes += cleanup;
                                    categoryFiles++;
                                    categoryBytes += cleanup;
                                }
                                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                                {
                                    result.Incomplete = true;
                                }
                            }
                        }
                        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                        {
                            result.Incomplete = true;
                        }
                    }
                    // A category is recorded only when the target produced at least one eligible
                    // file.
                    if (categoryFiles > 0)
                        result.Categories.Add(new TempCategoryItem { Category = target.Label, Path = target.Dir, FileCount = categoryFiles, Bytes = categoryBytes });
                }

                report?.Invoke(100, "Hoàn tất quét");
                result.Duration = sw.Elapsed;
                return result;
            }
        }
        /// <summary>
        /// Lọc Xem trước theo các danh mục (Path = thư mục gốc) người dùng giữ lại.
        /// Mỗi tệp xếp vào danh mục *sâu nhất* chứa nó.
        /// </summary>
        public static TempPreview FilterCategories(TempPreview p, IEnumerable<string> keepCategoryPaths)
        {
            // Builds a new preview holding only the files and categories whose root path is in
            // keepCategoryPaths, matched ignoring case.
            if (p == null) throw new ArgumentNullException(nameof(p));
            var keep = new HashSet<string>(keepCategoryPaths ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            var result = new TempPreview { Root = p.Root, Mode = p.Mode, ScannedAtUtc = p.ScannedAtUtc, Incomplete = p.Incomplete };

            // Longest paths first, so a file matches the deepest category. With categories C:\T
            // and C:\T\Sub, the file C:\T\Sub\a goes to C:\T\Sub.
            var cats = p.Categories.OrderByDescending(c => (c.Path ?? "").Length).ToList();
            foreach (var file in p.EligibleFiles)
            {
                var cat = cats.FirstOrDefault(c => IsUnderDir(file, c.Path));
                // A file under no category is dropped.
                if (cat != null && keep.Contains(cat.Path)) result.EligibleFiles.Add(file);
            }
            // Bytes is rebuilt from the kept categories' totals. Skip counters, largest file,
            // oldest write and Duration are not copied.
            foreach (var c in p.Categories.Where(c => keep.Contains(c.Path)))
            {
                result.Categories.Add(c);
                result.Bytes += c.Bytes;
            }
            return result;
        }

        public static bool IsUnderDir(string path, string dir)
        {
            // Both paths are normalized and given one trailing backslash, so "C:\Temp\x" is under
            // "C:\Temp", "C:\Temp2\x" is not, and a path equal to dir counts as under it.
            // Normalization failures give false.
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(dir)) return false;
            try
            {
                string fp = Path.GetFullPath(path).TrimEnd('\\') + "\\";
                string fd = Path.GetFullPath(dir).TrimEnd('\\') + "\\";
                return fp.StartsWith(fd, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>Các thư mục rác bổ sung: INetCache, thumbcache, shader cache, bộ nhớ đệm trình duyệt và ứng dụng Electron,
        /// gói Windows Update, Minidump, Delivery Optimization, nhật ký CBS/DISM, WER của ProgramData.</summary>
        static IEnumerable<(string Label, string Dir, TempScanGroup Group)> ExtraCleanTargets()
        {
            // Lazy iterator: paths are computed, and browser profiles listed, each time it is
            // enumerated. Callers check that each folder exists.
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

            if (!string.IsNullOrEmpty(local))
            {
                yield return ("Bộ nhớ đệm Internet (INetCache)", Path.Combine(local, @"Microsoft\Windows\INetCache"), TempScanGroup.WindowsCache);
                yield return ("Ảnh thu nhỏ Explorer (thumbcache)", Path.Combine(local, @"Microsoft\Windows\Explorer"), TempScanGroup.WindowsCache);
                foreach (var (brand, rel) in new[] { ("NVIDIA", @"NVIDIA\DXCache"), ("NVIDIA", @"NVIDIA\GLCache"), ("AMD", @"AMD\DxCache"), ("AMD", @"AMD\GLCache") })
                    yield return ("Bộ nhớ đệm shader " + brand, Path.Combine(local, rel), TempScanGroup.Graphics);
                // The parent of Local is AppData, which makes "LocalLow" a sibling of Local.
                string localLow = Path.GetDirectoryName(local.TrimEnd('\\'));
                if (!string.IsNullOrEmpty(localLow)) yield return ("Bộ nhớ đệm shader Intel", Path.Combine(localLow, @"LocalLow\Intel\ShaderCache"), TempScanGroup.Graphics);
                // Trình duyệt Chromium: Cache / Code Cache / GPUCache của các profile
                foreach (var (brand, rel) in new[] { ("Chrome", @"Google\Chrome\User Data"), ("Edge", @"Microsoft\Edge\User Data"), ("Brave", @"BraveSoftware\Brave-Browser\User Data"), ("Cốc Cốc", @"CocCoc\Browser\User Data") })
                {
                    string ud = Path.Combine(local, rel);
                    if (!Directory.Exists(ud)) continue;
                    IEnumerable<string> profs;
                    // Only "Default" and "Profile N" folders count as profiles. A listing failure
                    // skips that browser.
                    try { profs = Directory.EnumerateDirectories(ud).Where(d => { string n = Path.GetFileName(d); return n == "Default" || n.StartsWith("Profile ", StringComparison.Ordinal); }).ToList(); }
                    catch { continue; }
                    foreach (var prof in profs)
                        foreach (var sub in new[] { "Cache", "Code Cache", "GPUCache" })
                            yield return ("Bộ nhớ đệm " + brand + " (" + sub + ")", Path.Combine(prof, sub), TempScanGroup.Browser);
                }
                // Firefox
                foreach (var prof in FirefoxProfiles(Path.Combine(local, @"Mozilla\Firefox\Profiles")))
                    yield return ("Bộ nhớ đệm Firefox (cache2)", Path.Combine(prof, "cache2"), TempScanGroup.Browser);
            }
            if (!string.IsNullOrEmpty(roaming))
            {
                // Electron apps — Discord / VS Code / Slack
                foreach (var (brand, rel) in new[] { ("Discord", "discord"), ("VS Code", "Code"), ("Slack", "Slack") })
                    foreach (var sub in new[] { "Cache", "Code Cache", "GPUCache" })
                        yield return ("Bộ nhớ đệm " + brand + " (" + sub + ")", Path.Combine(roaming, rel, sub), TempScanGroup.AppCache);
            }
            if (!string.IsNullOrEmpty(winDir))
            {
                yield return ("Gói cập nhật Windows đã tải (sẽ tự tải lại nếu cần)", Path.Combine(winDir, @"SoftwareDistribution\Download"), TempScanGroup.WindowsUpdate);
                yield return ("Bản ghi sự cố hệ thống (Minidump)", Path.Combine(winDir, "Minidump"), TempScanGroup.CrashReports);
                yield return ("Bộ nhớ đệm Delivery Optimization", Path.Combine(winDir, @"ServiceProfiles\NetworkService\AppData\Local\Microsoft\Windows\DeliveryOptimization\Cache"), TempScanGroup.WindowsUpdate);
                yield return ("Nhật ký Windows (Logs\\CBS)", Path.Combine(winDir, @"Logs\CBS"), TempScanGroup.WindowsLogs);
                yield return ("Nhật ký Windows (Logs\\DISM)", Path.Combine(winDir, @"Logs\DISM"), TempScanGroup.WindowsLogs);
            }
            if (!string.IsNullOrEmpty(common))
                yield return ("Báo cáo lỗi Windows (ProgramData\\WER)", Path.Combine(common, @"Microsoft\Windows\WER"), TempScanGroup.CrashReports);
        }

        /// <summary>Các thư mục con trong thư mục Profiles của Firefox.</summary>
        static List<string> FirefoxProfiles(string root)
        {
            // A missing folder or a listing failure gives an empty list.
            try { return Directory.Exists(root) ? Directory.EnumerateDirectories(root).ToList() : new List<string>(); } catch { return new List<string>(); }
        }

        /// <summary>Lọc thêm theo thư mục: trong Explorer chỉ thumbcache_*.db, trong Windows\Logs chỉ .log/.cab.</summary>
        static bool ExtraFileAllowed(string fullPath)
        {
            try
            {
                // Under Explorer only thumbcache_*.db files pass. Under any "\Windows\Logs\" path
                // only .log and .cab pass. Everything else passes, and exceptions give false.
                if (fullPath.IndexOf(@"\Microsoft\Windows\Explorer\", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    string nm = Path.GetFileName(fullPath);
                    return nm.StartsWith("thumbcache_", StringComparison.OrdinalIgnoreCase) && nm.EndsWith(".db", StringComparison.OrdinalIgnoreCase);
                }
                if (fullPath.IndexOf(@"\Windows\Logs\", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    string ext = Path.GetExtension(fullPath);
                    return ext.Equals(".log", StringComparison.OrdinalIgnoreCase) || ext.Equals(".cab", StringComparison.OrdinalIgnoreCase);
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>Các thư mục gốc được phép dọn (chuẩn hóa, có dấu \ cuối).</summary>
        static List<string> AllowedCleanRoots()
        {
            // Every root is normalized with one trailing backslash, so a prefix test cannot match
            // a sibling such as "Temp2". All ExtraCleanTargets folders are included whatever the
            // scan groups were.
            var roots = new List<string> { Path.GetFullPath(Path.GetTempPath()).TrimEnd('\\') + "\\" };
            string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (!string.IsNullOrEmpty(localApp))
            {
                foreach (var rel in new[] { "CrashDumps", "D3DSCache", @"Microsoft\Windows\WER", @"Microsoft\Windows\INetCache", @"Microsoft\Windows\Explorer" })
                {
                    try { roots.Add(Path.GetFullPath(Path.Combine(localApp, rel)).TrimEnd('\\') + "\\"); } catch { /* ignore */ }
                }
            }
            string winPath = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (!string.IsNullOrEmpty(winPath))
            {
                try { roots.Add(Path.GetFullPath(Path.Combine(winPath, "Temp")).TrimEnd('\\') + "\\"); } catch { /* ignore */ }
            }
            foreach (var t in ExtraCleanTargets())
            {
                string dir = t.Dir;
                try
                {
                    var folder = Path.GetFullPath(dir).TrimEnd('\\') + "\\";
                    if (!roots.Contains(folder, StringComparer.OrdinalIgnoreCase)) roots.Add(folder);
                }
                catch { /* ignore */ }
            }
            return roots;
        }

        /// <summary>Xóa temp đã quét: kiểm tra gốc reparse-point + GetFinalPathNameByHandle.</summary>
        public static TempCleanResult DeletePreviewedTemp(TempPreview preview, CancellationToken cancellation, Action<int, string> report = null)
        {
            if (preview == null) throw new ArgumentNullException(nameof(preview));
            // A preview scanned against a different %TEMP% is refused before anything is deleted.
            string root = Path.GetFullPath(Path.GetTempPath()).TrimEnd('\\') + "\\";
            if (!string.Equals(Path.GetFullPath(preview.Root).TrimEnd('\\') + "\\", root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Thư mục Temp đã thay đổi. Hãy quét lại.");

            using (EnterBackgroundMode())
            {
            // Roots are computed once per call and checked again for every file, instead of
            // trusting the preview's categories.
            var allowedRoots = AllowedCleanRoots();
            // Không bao giờ chạm tới thư mục tạm riêng của ứng dụng.
            string appTemp = AppPaths.Temp;
            // Maps each allowed root to its resolved real path, so each root is opened once per
            // run.
            var rootCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            DateTime nowUtc = DateTime.UtcNow;
            var result = new TempCleanResult();
            int processed = 0;
            foreach (string full in preview.EligibleFiles)
            {
                cancellation.ThrowIfCancellationRequested();
                // Every 64th file the thread sleeps 2 ms and reports. For example, 640 of 1000
                // files reports 64%.
                if (((++processed) & 63) == 0)
                {
                    Thread.Sleep(2);
                    report?.Invoke(100 * processed / Math.Max(1, preview.EligibleFiles.Count), $"Đã xử lý {processed:N0} / {preview.EligibleFiles.Count:N0} tệp");
                }
                try
                {
                    string fp = Path.GetFullPath(full);
                    // The first allowed root that prefixes the path is its scope.
                    string scope = allowedRoots.FirstOrDefault(r => fp.StartsWith(r, StringComparison.OrdinalIgnoreCase));
                    // Files outside every allowed root, or refused by the name filters, count as
                    // OutsideScope.
                    if (scope == null || !ExtraFileAllowed(fp))
                    {
                        result.Skip(TempSkipReason.OutsideScope);
                        continue;
                    }
                    // Files under the folder from AppPaths.Temp are never deleted.
                    if (IsUnderDir(fp, appTemp)) { result.Skip(TempSkipReason.OutsideScope); continue; }
                    if (!rootCache.TryGetValue(scope, out string realScope))
                        rootCache[scope] = realScope = ResolveCleanRoot(scope);
                    // A root that is now a link, or no longer a directory, resolves to null, and
                    // its files count as LinkChanged.
                    if (realScope == null) { result.Skip(TempSkipReason.LinkChanged); continue; }
                    // The expected real path joins the resolved root with the rest of the path.
                    // Scope "C:\Temp\" resolved to "\\?\C:\Temp" and file "C:\Temp\a\b.tmp" give
                    // "\\?\C:\Temp\a\b.tmp".
                    string expectedFinal = realScope + "\\" + fp.Substring(scope.Length);
                    // A non-null reason means the file was skipped. Null means it was deleted and
                    // deletedLength holds its size.
                    if (DeleteVerifiedTempFile(fp, expectedFinal, preview.ScannedAtUtc, preview.Mode, nowUtc,
                            out long deletedLength) is TempSkipReason skip) { result.Skip(skip); continue; }
                    result.Bytes += deletedLength;
                    result.Deleted++;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // Exceptions from path handling or opening are sorted into skip reasons
                    // instead of ending the run.
                    result.Skip(ClassifyDeleteError(ex));
                }
            }
            return result;
            }
        }

        /// <summary>Đường dẫn thật của handle đã mở (lấy từ hệ thống tệp, không dựa vào kết quả liệt kê cũ).</summary>
        static string FinalPath(SafeFileHandle h)
        {
            // GetFinalPathNameByHandleW returns the needed size when the buffer is too small, so a
            // single retry with a larger buffer suffices. A result of 0 means failure, and the
            // method returns null.
            var sb = new StringBuilder(512);
            uint length = GetFinalPathNameByHandleW(h, sb, (uint)sb.Capacity, 0);
            if (length >= sb.Capacity) { sb.Capacity = (int)length + 1; length = GetFinalPathNameByHandleW(h, sb, (uint)sb.Capacity, 0); }
            return length != 0 && length < sb.Capacity ? sb.ToString(0, (int)length).TrimEnd('\\') : null;
        }

        /// <summary>Đường dẫn thật (dạng \\?\) của thư mục gốc — null nếu nó là liên kết hoặc không còn là thư mục.</summary>
        static string ResolveCleanRoot(string root)
        {
            try
            {
                // FlagOpenReparsePoint opens a linked root itself instead of its target, so the
                // attribute check below can refuse it.
                using (var h = CreateFileW(ToExtendedPath(root.TrimEnd('\\')), FileReadAttributes, ShareAll, IntPtr.Zero, OpenExisting,
                    FlagBackupSemantics | FlagOpenReparsePoint, IntPtr.Zero))
                {
                    if (h.IsInvalid) return null;
                    var basic = new byte[40];
                    if (!GetFileInformationByHandleEx(h, FileBasicInfoClass, basic, basic.Length)) return null;
                    // The attributes sit at offset 32 of the basic-info buffer, after four 8-byte
                    // timestamps.
                    var attr = (FileAttributes)BitConverter.ToUInt32(basic, 32);
                    if ((attr & FileAttributes.ReparsePoint) != 0 || (attr & FileAttributes.Directory) == 0) return null;
                    return FinalPath(h);
                }
            }
            catch { return null; }
        }

        public static TempSkipReason ClassifyWin32DeleteError(int code)
        {
            // Not-found codes map to Gone, access denied to AccessDenied, and sharing or lock
            // violations to InUse. Codes 1920 and 4390 map to LinkChanged, and all others to
            // Other.
            switch (code)
            {
                case 2: case 3: return TempSkipReason.Gone;
                case 5: return TempSkipReason.AccessDenied;
                case 32: case 33: return TempSkipReason.InUse;
                case 1920: case 4390: return TempSkipReason.LinkChanged;
                default: return TempSkipReason.Other;
            }
        }

        /// <summary>
        /// Both paths must be non-empty. Trailing backslashes are ignored and case does not matter.
        /// </summary>
        public static bool TempFinalPathMatches(string finalPath, string expectedFinalPath) =>
            !string.IsNullOrEmpty(finalPath) && !string.IsNullOrEmpty(expectedFinalPath) &&
            string.Equals(finalPath.TrimEnd('\\'), expectedFinalPath.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Mở tệp (không follow liên kết), kiểm tra không phải thư mục/liên kết, đường dẫn thật khớp và chưa thay đổi kể từ lần quét,
        /// rồi xóa qua disposition-ex (POSIX semantics), fallback sang disposition thường.
        /// </summary>
        static TempSkipReason? DeleteVerifiedTempFile(string path, string expectedFinal, DateTime scannedAtUtc, int mode, DateTime nowUtc, out long length)
        {
            length = 0;
            // DELETE access allows deletion through this handle, and read-attributes allows the
            // info queries. ShareAll keeps other users of the file unaffected while it is checked.
            const uint access = DeleteAccess | FileReadAttributes;
            // FlagOpenReparsePoint opens a link itself instead of its target, so a file replaced
            // by a link since the scan is caught below.
            using (var h = CreateFileW(ToExtendedPath(path), access, ShareAll, IntPtr.Zero, OpenExisting,
                FlagOpenReparsePoint, IntPtr.Zero))
            {
                if (h.IsInvalid) return ClassifyWin32DeleteError(Marshal.GetLastWin32Error());
                var basic = new byte[40];
                var standard = new byte[24];
                // Both info queries must succeed. Their failure code becomes the skip reason.
                if (!GetFileInformationByHandleEx(h, FileBasicInfoClass, basic, basic.Length)
                    || !GetFileInformationByHandleEx(h, FileStandardInfoClass, standard, standard.Length))
                    return ClassifyWin32DeleteError(Marshal.GetLastWin32Error());
                var attr = (FileAttributes)BitConverter.ToUInt32(basic, 32);
                if ((attr & FileAttributes.Directory) != 0 || (attr & FileAttributes.ReparsePoint) != 0)
                    return TempSkipReason.LinkChanged;
                // The handle's real path must equal the expected one. A path redirected through a
                // changed folder link is refused.
                if (!TempFinalPathMatches(FinalPath(h), ToExtendedPath(expectedFinal)))
                    return TempSkipReason.LinkChanged;
                // Last write is at offset 16 and last access at 8. A file written after the scan,
                // or no longer old enough under the preview's mode, is skipped as
                // ChangedSinceScan.
                DateTime lw = DateTime.FromFileTimeUtc(BitConverter.ToInt64(basic, 16));
                DateTime la = DateTime.FromFileTimeUtc(BitConverter.ToInt64(basic, 8));
                if (lw > scannedAtUtc || !IsOldEnough(mode, lw, la, nowUtc))
                    return TempSkipReason.ChangedSinceScan;
                // POSIX delete first; fallback to legacy disposition for kernels without it.
                length = SizeOnDisk(path, attr, BitConverter.ToInt64(standard, 8));
                // Only the rejected-class codes fall through to the plain disposition. Any other
                // failure is returned as a skip reason.
                if (!SetFileInformationByHandle(h, FileDispositionInfoExClass, new byte[] { 3, 0, 0, 0 }, 4)) // DELETE | POSIX_SEMANTICS
                {
                    int exCode = Marshal.GetLastWin32Error();
                    if (exCode != ErrorInvalidParameter && exCode != ErrorNotSupported && exCode != ErrorInvalidFunction)
                        return ClassifyWin32DeleteError(exCode);
                    // The plain disposition marks the file for deletion. Windows removes it when
                    // this handle is closed at the end of the using block.
                    if (!SetFileInformationByHandle(h, FileDispositionInfoClass, new byte[] { 1 }, 1))
                        return ClassifyWin32DeleteError(Marshal.GetLastWin32Error());
                }
            }
            // Null signals success to DeletePreviewedTemp.
            return null;
        }

        // ---- P/Invoke ----
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern uint GetCompressedFileSizeW(string lpFileName, out uint lpFileSizeHigh);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr sa, uint disposition, uint flags, IntPtr template);
        /// <summary>
        /// Fills the buffer with the structure selected by infoClass: directory listings, basic
        /// info or standard info in this class.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetFileInformationByHandleEx(SafeFileHandle h, int infoClass, [Out] byte[] buffer, int size);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool GetVolumePathNameW(string fileName, StringBuilder volumePath, int len);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool GetVolumeInformationW(string root, StringBuilder label, int labelLen, out uint serial, out uint maxComp, out uint flags, StringBuilder fs, int fsLen);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern uint GetFinalPathNameByHandleW(SafeFileHandle h, StringBuilder path, uint len, uint flags);
        /// <summary>
        /// Used with the disposition classes to mark an open file for deletion.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetFileInformationByHandle(SafeFileHandle h, int infoClass, byte[] buffer, int size);
        [DllImport("kernel32.dll", EntryPoint = "GetCurrentThread")]
        static extern IntPtr GetCurrentThread();
        [DllImport("kernel32.dll", EntryPoint = "SetThreadPriority", SetLastError = true)]
        static extern bool SetThreadPriority(IntPtr hThread, int nPriority);

        /// <summary>
        /// DELETE and FILE_READ_ATTRIBUTES access rights for CreateFileW. ShareAll combines read,
        /// write and delete sharing (1 | 2 | 4).
        /// </summary>
        const uint DeleteAccess = 65536;
        const uint FileReadAttributes = 128;
        const uint ShareAll = 7;
        const uint OpenExisting = 3;
        /// <summary>
        /// Flags for CreateFileW: open a reparse point itself without following it, and allow a
        /// directory to be opened.
        /// </summary>
        const uint FlagOpenReparsePoint = 0x00200000;
        const uint FlagBackupSemantics = 0x02000000;
        /// <summary>
        /// Info classes for GetFileInformationByHandleEx and SetFileInformationByHandle: basic and
        /// standard info are read, and the two disposition classes are used for deletion.
        /// </summary>
        const int FileBasicInfoClass = 0;
        const int FileStandardInfoClass = 1;
        const int FileDispositionInfoClass = 4;
        const int FileDispositionInfoExClass = 21;
    }
}
