using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services.Uninstall
{
    /// <summary>
    /// Quy tắc thuần cho dò vết còn sót — KHÔNG đụng đĩa/registry/admin; test được bằng input giả lập.
    /// Đây chỉ trả lời câu hỏi "thư mục này có đáng xoá không".
    /// </summary>
    internal static class LeftoverRules
    {
        /// <summary>Tên generic bị loại khỏi manh mối.</summary>
        public static readonly HashSet<string> Blocked = new HashSet<string>(
            new[] { "Microsoft", "Windows", "Classes", "Policies", "Wow6432Node", "Clients",
                    "RegisteredApplications", "Common Files", "Programs", "Packages", "Temp",
                    "Intel", "AMD", "NVIDIA", "NVIDIA Corporation", "Realtek", "Google", "Mozilla",
                    "Apple", "Adobe", "Oracle", "Package Cache", "Installer", "Microsoft Office",
                    "Windows NT", "Users", "Public", "Default", "System", "System32", "SysWOW64",
                    "Program Files", "Program Files (x86)", "ProgramData", "AppData", "Local",
                    "Roaming", "LocalLow", "Start Menu", "Startup", "Desktop", "Documents",
                    "Downloads", "x64", "x86", "bin", "Run", "RunOnce", "Services", "CurrentVersion",
                    "Uninstall", "Software" }, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Tên lá trông như cache/crash/log/temp ⇒ Cache.
        /// Vết app thường là <c>%LOCALAPPDATA%\App\Cache</c>, không phải đúng tên vendor.
        /// </summary>
        private static readonly Regex CacheName = new Regex(
            @"cache|crash|^(logs?|temp|tmp)$|\blogs?\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>Tên thư mục con mang dữ liệu cá nhân.</summary>
        private static readonly HashSet<string> PersonalMarkers = new HashSet<string>(
            new[] { "User Data", "Profiles", "tdata", "ZaloData", "Local Storage", "IndexedDB",
                    "Session Storage", "Saved Games", "Saved", "Saves", "SaveGames", "SaveData", "Save" },
            StringComparer.OrdinalIgnoreCase);

        /// <summary><paramref name="path"/> nằm hẳn DƯỚI <paramref name="dir"/> (không tính chính nó).</summary>
        public static bool Inside(string path, string dir)
        {
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(dir)) return false;
            string prefix = dir.TrimEnd('\\') + "\\";
            // The added backslash stops "C:\AppX" from counting as inside "C:\App". The length
            // test excludes the folder itself, including "C:\App\". Comparison is textual; ".."
            // and forward slashes are not normalised.
            return path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && path.Length > prefix.Length;
        }

        /// <summary>
        /// Thư mục cụ thể có đáng nghi không. Chặn đường quá ngắn / <paramref name="windowsDir"/> và mọi thứ dưới nó /
        /// profile gốc; tên phải đủ manh mối; phải nằm DƯỚI ít nhất một root.
        /// </summary>
        public static bool IsSafeFolder(string full, IEnumerable<string> roots, string windowsDir, string profile)
        {
            if (string.IsNullOrWhiteSpace(full)) return false;
            // Trimming the trailing separator lets GetFileName return the leaf instead of an empty
            // string.
            full = full.TrimEnd('\\');
            // Rejects drive roots and very short paths. "D:\Apps" (7 chars) fails; "C:\Users" (8)
            // passes here and is stopped by the blocked-name check.
            if (full.Length < 8) return false;                                          // C:\X...
            if (!string.IsNullOrEmpty(windowsDir))
            {
                if (string.Equals(full, windowsDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
                    || Inside(full, windowsDir)) return false;                          // C:\Windows + sub
            }
            if (!string.IsNullOrEmpty(profile) && string.Equals(full, profile.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                return false;                                                            // C:\Users\x thuần
            if (!OkName(System.IO.Path.GetFileName(full))) return false;                // <3 ký tự / generic
            // The path must be strictly below a root; a root itself or an empty roots list gives
            // false.
            return roots.Any(r => Inside(full, r));
        }

        /// <summary>Tên đủ làm manh mối: ≥3 ký tự, không generic, hợp lệ làm tên thư mục.</summary>
        public static bool OkName(string n) => !string.IsNullOrWhiteSpace(n)
                                              && n.Trim().Length >= 3
                                              && !Blocked.Contains(n.Trim())
                                              && n.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) < 0;

        /// <summary>Vết chắc chắn khi có manh mối thật và không chỉ khớp tiền tố tên.</summary>
        public static bool IsSure(bool installDir, bool uninstallKey, bool underPublisher, bool inProgramFiles, bool prefixMatch, bool shortcut)
            => !prefixMatch && (installDir || uninstallKey || underPublisher || inProgramFiles || shortcut);

        /// <summary>Tick CHỈ khi manh mối thật. Personal KHÔNG pre-tick.</summary>
        public static bool PreTick(bool sure, LeftoverCategory category)
            => sure && category != LeftoverCategory.Personal;

        /// <summary>Phạm vi <c>-force</c>: tên qua <see cref="OkName"/> và có ≥4 ký tự.</summary>
        public static bool ForceNameOk(string cleanName) => OkName(cleanName) && cleanName.Trim().Length >= 4;

        /// <summary>
        /// Phân loại vết theo đường dẫn: lá là cache ⇒ Cache; có marker cá nhân dưới anchor hoặc trong con ⇒ Personal;
        /// dưới Documents/Saved Games/LocalLow/Roaming ⇒ Personal; còn lại ⇒ Program.
        /// </summary>
        public static LeftoverCategory Classify(string path, IEnumerable<string> childNames = null)
        {
            if (string.IsNullOrWhiteSpace(path)) return LeftoverCategory.Program;
            string[] segs = path.Replace('/', '\\').TrimEnd('\\')
                                .Split('\\', StringSplitOptions.RemoveEmptyEntries);
            if (segs.Length == 0) return LeftoverCategory.Program;
            string leaf = segs[segs.Length - 1];
            // Checked before personal markers, so "...\User Data\Cache" counts as Cache. "cache"
            // and "crash" match anywhere in the name. "log", "logs", "temp" and "tmp" match as the
            // whole name, and "log"/"logs" also as a separate word, e.g. "App Logs".
            if (CacheName.IsMatch(leaf)) return LeftoverCategory.Cache;                 // tên chính nó là cache
            int persAnchor = Seq(segs, "AppData", "Roaming");
            int progAnchor = Seq(segs, "AppData", "Local", "Programs");
            int localAnchor = Seq(segs, "AppData", "Local");
            int lowAnchor = Seq(segs, "AppData", "LocalLow");
            int userAnchor = Math.Max(Seq(segs, "Documents"), Seq(segs, "Saved Games"));
            // rootAnchor is -1 when no anchor matched; the marker scan then starts at segment 1,
            // skipping only the drive. Otherwise only segments after the deepest anchor are
            // checked for markers.
            int rootAnchor = System.Linq.Enumerable.Max(new[] { persAnchor, progAnchor, localAnchor, lowAnchor, userAnchor });
            // marker cá nhân dưới anchor
            if (System.Linq.Enumerable.Any(System.Linq.Enumerable.Skip(segs, Math.Max(rootAnchor, 1)),
                o => PersonalMarkers.Contains(o))) return LeftoverCategory.Personal;
            // marker cá nhân trong thư mục con
            if (childNames != null && childNames.Any(c => c != null && PersonalMarkers.Contains(c.Trim())))
                return LeftoverCategory.Personal;
            // The anchor index must be below segs.Length, so at least one segment must follow the
            // anchor; "C:\Users\x\Documents" itself stays Program. LocalLow wins over
            // Local\Programs, and plain AppData\Local falls through to Program unless a marker was
            // found.
            if (userAnchor > 0 && userAnchor < segs.Length) return LeftoverCategory.Personal;     // dưới Documents/Saved Games
            if (lowAnchor > 0 && lowAnchor < segs.Length) return LeftoverCategory.Personal;       // dưới AppData/LocalLow
            if (progAnchor > 0 && progAnchor < segs.Length) return LeftoverCategory.Program;      // dưới AppData\Local\Programs
            if (persAnchor > 0 && persAnchor < segs.Length) return LeftoverCategory.Personal;     // dưới AppData/Roaming
            return LeftoverCategory.Program;
        }

        /// <summary>Vị trí ngay sau lần khớp đầu tiên của dãy <paramref name="seq"/> trong <paramref name="segs"/>; -1 nếu không có.</summary>
        private static int Seq(string[] segs, params string[] seq)
        {
            // Returns the index after the first match. For C:\Users\x\AppData\Roaming\App,
            // Seq("AppData","Roaming") is 5, and 5 < 6 segments means the path lies below Roaming.
            for (int i = 0; i + seq.Length <= segs.Length; i++)
                if (seq.Select((s, k) => string.Equals(segs[i + k], s, StringComparison.OrdinalIgnoreCase)).All(b => b))
                    return i + seq.Length;
            return -1;
        }
    }

    /// <summary>Tiến trình/dịch vụ/task/autorun liên quan cần dừng trước khi xoá.</summary>
    internal sealed record RelatedTarget(RelatedKind Kind, string Name, string Path, int Pid = 0);

    /// <summary>Chọn các mục liên quan có exe nằm DƯỚI thư mục cài.</summary>
    internal static class RelatedTargets
    {
        /// <summary>
        /// Chỉ khi <paramref name="installDir"/> an toàn; bỏ exe dưới <paramref name="windowsDir"/>
        /// và chính <paramref name="selfExe"/>.
        /// </summary>
        public static List<RelatedTarget> Pick(string installDir, bool installDirSafe, string windowsDir, string selfExe,
                                               IEnumerable<(int pid, string name, string path)> processes,
                                               IEnumerable<(string name, string cmd)> services,
                                               IEnumerable<(string name, string cmd)> tasks,
                                               IEnumerable<(string name, string cmd)> startup)
        {
            var refs = new List<RelatedTarget>();
            // An unsafe or blank install dir yields an empty list, never null.
            if (!installDirSafe || string.IsNullOrWhiteSpace(installDir)) return refs;
            string selfDir = string.IsNullOrEmpty(selfExe) ? "" : (Path.GetDirectoryName(selfExe) ?? "");
            bool Ours(string cmd)
            {
                string exe = UninstallLogic.ExePart(cmd);
                // Commands with an empty exe part are skipped. The exe must lie strictly below
                // installDir, compared as text.
                if (exe.Length == 0 || !LeftoverRules.Inside(exe, installDir)) return false;
                if (!string.IsNullOrEmpty(windowsDir) && LeftoverRules.Inside(exe, windowsDir)) return false;
                // Our own exe and anything in its folder are never returned, so the running
                // program is not stopped.
                if (!string.IsNullOrEmpty(selfExe))
                    if (string.Equals(exe, selfExe, StringComparison.OrdinalIgnoreCase) || LeftoverRules.Inside(exe, selfDir)) return false;
                // If this program runs from the install folder or below it, every candidate is
                // rejected and the list comes back empty.
                if (selfDir.Length > 0
                    && (string.Equals(selfDir.TrimEnd('\\'), installDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
                        || LeftoverRules.Inside(selfDir, installDir))) return false;   // app này chạy từ chính thư mục cài
                return true;
            }
            foreach (var p in processes)          if (Ours(p.path))  refs.Add(new RelatedTarget(RelatedKind.Process, p.name, p.path, p.pid));
            // Services, tasks and autoruns record the exe part taken from the command; processes
            // keep their path as given.
            foreach (var s in services)           if (Ours(s.cmd))   refs.Add(new RelatedTarget(RelatedKind.Service, s.name, UninstallLogic.ExePart(s.cmd)));
            foreach (var t in tasks)              if (Ours(t.cmd))   refs.Add(new RelatedTarget(RelatedKind.Task, t.name, UninstallLogic.ExePart(t.cmd)));
            foreach (var r in startup)            if (Ours(r.cmd))   refs.Add(new RelatedTarget(RelatedKind.Startup, r.name, UninstallLogic.ExePart(r.cmd)));
            return refs;
        }
    }

    /// <summary>Một bản backup registry tạo trước khi gỡ.</summary>
    internal sealed class UndoEntry
    {
        public string Dir { get; set; } = "";
        public System.DateTime WhenUtc { get; set; }
        public string App { get; set; } = "";
    }

    /// <summary>Danh sách backup để hoàn tác, lưu thành JSON.</summary>
    internal static class UninstallUndoStore
    {
        public const int MaxEntries = 20;
        public static readonly System.TimeSpan MaxAge = System.TimeSpan.FromDays(30);
        public const string AdminRootName = "UndoBackup";
        /// <summary>
        /// Gate serialises read-prune-write across threads of this process only; other processes
        /// are not covered.
        /// </summary>
        private static readonly object Gate = new object();

        public static string DefaultPath => System.IO.Path.Combine(AppPaths.Local, "uninstall_undo.json");

        /// <summary>Lọc/dọn (tách để test được): loại mục hỏng, <b>dedup theo thư mục</b>
        /// (hai lần gỡ cùng tên ⇒ cùng thư mục ⇒ giữ bản mới), loại quá hạn, giữ tối đa
        /// <see cref="MaxEntries"/> bản mới nhất. Trả thêm danh sách bị bỏ để caller xoá thư mục.</summary>
        public static System.Collections.Generic.List<UndoEntry> Prune(System.Collections.Generic.IEnumerable<UndoEntry> all,
                                                                      System.DateTime nowUtc,
                                                                      System.Func<string, bool> dirExists,
                                                                      out System.Collections.Generic.List<UndoEntry> dropped)
        {
            // Blank or missing directories and older duplicates of a directory are discarded here
            // and never reach dropped. A duplicate shares its directory with the kept entry, so
            // deleting it would remove the live backup.
            var unique = (all ?? Enumerable.Empty<UndoEntry>())
                .Where(e => e != null && !string.IsNullOrWhiteSpace(e.Dir) && dirExists(e.Dir))
                .GroupBy(e => e.Dir, System.StringComparer.OrdinalIgnoreCase)
                .Select(g => g.OrderByDescending(e => e.WhenUtc).First())
                .OrderByDescending(e => e.WhenUtc)
                .ToList();
            // Age is checked before the cap. With 25 fresh entries the 5 oldest go. An entry
            // exactly 30 days old is kept, and one dated after nowUtc always passes the age test.
            var kept = unique.Where(e => nowUtc - e.WhenUtc <= MaxAge).Take(MaxEntries).ToList();
            // Except compares references, which works because kept holds the same instances as
            // unique.
            dropped = unique.Except(kept).ToList();
            return kept;
        }

        public static System.Collections.Generic.List<UndoEntry> List(string path = null, System.DateTime? nowUtc = null)
        {
            path ??= DefaultPath;
            lock (Gate)
            {
                var all = Read(path);
                var kept = Prune(all, nowUtc ?? System.DateTime.UtcNow, System.IO.Directory.Exists, out var dropped);
                foreach (var d in dropped) DeleteBackupDir(path, d.Dir);
                // The file is rewritten only when pruning removed entries, dropped duplicates
                // included.
                if (kept.Count != all.Count) Write(path, kept);
                return kept;
            }
        }

        public static void Add(string backupDir, string appName, string path = null, System.DateTime? nowUtc = null)
        {
            // A backup directory that no longer exists is ignored; Prune would discard it anyway.
            if (string.IsNullOrWhiteSpace(backupDir) || !System.IO.Directory.Exists(backupDir)) return;
            path ??= DefaultPath;
            lock (Gate)
            {
                var all = Read(path);
                all.Add(new UndoEntry { Dir = backupDir, App = appName ?? "", WhenUtc = nowUtc ?? System.DateTime.UtcNow });
                var kept = Prune(all, nowUtc ?? System.DateTime.UtcNow, System.IO.Directory.Exists, out var dropped);
                foreach (var d in dropped) DeleteBackupDir(path, d.Dir);
                // Add always rewrites the file. A new backup for an existing directory replaces
                // the older entry.
                Write(path, kept);
            }
        }

        public static void Remove(string backupDir, string path = null)
        {
            path ??= DefaultPath;
            lock (Gate)
            {
                var all = Read(path);
                // Only the record goes; the backup directory itself stays on disk.
                if (all.RemoveAll(e => string.Equals(e?.Dir, backupDir, System.StringComparison.OrdinalIgnoreCase)) > 0)
                    Write(path, all);
            }
        }

        private static System.Collections.Generic.List<UndoEntry> Read(string path)
        {
            try
            {
                if (!System.IO.File.Exists(path)) return new System.Collections.Generic.List<UndoEntry>();
                return System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.List<UndoEntry>>(
                           System.IO.File.ReadAllText(path)) ?? new System.Collections.Generic.List<UndoEntry>();
            }
            catch (System.Exception ex)
            {
                // A missing, empty or corrupt file reads as an empty list, so the next Add
                // replaces it with only the new entry.
                Diag.Silent("UninstallUndoStore.read", ex);
                return new System.Collections.Generic.List<UndoEntry>();
            }
        }

        private static void Write(string path, System.Collections.Generic.List<UndoEntry> items)
        {
            // tmp ĐỘC NHẤT mỗi lần ghi — đường cố định thì hai lần ghi chồng nhau sẽ đè/xoá file tạm của nhau.
            string tmp = path + "." + System.Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
                System.IO.File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(items,
                    new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
                // The full content is written to the temp file before the move. A failure before
                // the move leaves the previous file in place.
                System.IO.File.Move(tmp, path, overwrite: true);
            }
            catch (System.Exception ex)
            {
                Diag.Silent("UninstallUndoStore.write", ex);
                // Best-effort cleanup of the temp file; a second failure is ignored because the
                // first is already logged.
                try { System.IO.File.Delete(tmp); } catch { }
            }
        }

        /// <summary>Xóa thư mục backup — CHỈ khi nằm ngay trong vùng do MÌNH sinh (RegBackup cạnh file lưu
        /// hoặc <see cref="AdminRootName"/>\Uninstall), KHÔNG reparse point.</summary>
        private static void DeleteBackupDir(string storePath, string dir)
        {
            try
            {
                string root = System.IO.Path.GetFullPath(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(storePath)!, "RegBackup"));
                string admin = System.IO.Path.GetFullPath(System.IO.Path.Combine(AppPaths.Common, AdminRootName, "Uninstall"));
                string full = System.IO.Path.GetFullPath(dir);
                string parent = System.IO.Path.GetDirectoryName(full)!;
                // Only direct children of the two roots qualify. GetFullPath resolves ".." first,
                // so "RegBackup\..\x" has a parent outside root and is left alone; "RegBackup\a\b"
                // is refused as well.
                if (!string.Equals(parent, root, System.StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(parent, admin, System.StringComparison.OrdinalIgnoreCase)) return;
                var di = new System.IO.DirectoryInfo(full);
                // A junction or symlink standing in for the backup folder is never deleted.
                if ((di.Attributes & System.IO.FileAttributes.ReparsePoint) != 0) return;
                System.IO.Directory.Delete(full, true);
            }
            catch (System.Exception ex) { Diag.Silent("UninstallUndoStore.delete", ex); }
        }
    }
}
