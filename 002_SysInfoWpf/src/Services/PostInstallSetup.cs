using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using SysInfoWpf.Services.SoftwareCenter;

namespace SysInfoWpf.Services
{
    /// <summary>
    /// Xếp dữ liệu đi kèm một gói Catalog vào thư mục chứa exe của gói sau khi cài (winget),
    /// rồi tùy chọn mở chương trình nếu nó chưa chạy.
    /// </summary>
    internal static class PostInstallSetup
    {
        /// <summary>
        /// KeptExisting means nothing was written. That happens when Files is empty or every file
        /// already existed without Overwrite.
        /// </summary>
        public enum Outcome { Applied, KeptExisting, NotFound, Failed }

        /// <summary>
        /// Các gốc winget đặt gói: %LOCALAPPDATA%\Microsoft\WinGet\Packages và WinGet\Packages
        /// dưới Program Files (x64 + x86).
        /// </summary>
        private static IEnumerable<string> PackageRoots()
        {
            var lad = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // GetFolderPath returns an empty string when the folder is unavailable, so that root
            // is skipped.
            if (lad.Length > 0) yield return Path.Combine(lad, "Microsoft", "WinGet", "Packages");
            var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            if (pf.Length > 0) yield return Path.Combine(pf, "WinGet", "Packages");
            var pfx = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            if (pfx.Length > 0) yield return Path.Combine(pfx, "WinGet", "Packages");
        }

        /// <summary>
        /// Search at most 4 levels below the package folder. System files, reparse points and
        /// inaccessible entries are skipped without error.
        /// </summary>
        private static readonly EnumerationOptions Walk = new()
        {
            RecurseSubdirectories = true,
            MaxRecursionDepth = 4,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint,
        };

        /// <summary>Đường dẫn exe trong thư mục gói đã cài mới nhất; rỗng nếu không thấy hoặc thấy nhiều hơn một.</summary>
        public static string FindExe(string wingetId, PostInstallSpec spec)
        {
            if (!SoftwareCatalogParser.IsSafeWingetId(wingetId)) return "";
            // On an x86 OS, ExeX86 is used when it is non-empty; otherwise Exe.
            bool isX86 = RuntimeInformation.OSArchitecture == Architecture.X86;
            string exe = isX86 && spec.ExeX86.Length > 0 ? spec.ExeX86 : spec.Exe;
            // Tên exe lấy từ Catalog: chỉ nhận tên file an toàn, một đoạn đường dẫn.
            if (!PostInstallSpec.SafeFileName(exe)) return "";

            var found = new List<string>();
            foreach (var root in PackageRoots().Where(Directory.Exists))
            {
                // A root that is itself a link is skipped, as well as its matches.
                if (IsLink(root)) continue;
                try
                {
                    // Bỏ qua junction/symlink để không bị dẫn ra ngoài thư mục gói.
                    found.AddRange(Directory.GetDirectories(root, $"{wingetId}_*")
                        .Where(d => !IsLink(d) && IsUnder(root, d)));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    Diag.Silent("PostInstall.Find", ex);
                }
            }
            // Several installed versions can match the id. The newest last-write time wins.
            var dir = found.OrderByDescending(Directory.GetLastWriteTimeUtc).FirstOrDefault();
            if (dir == null) return "";
            try
            {
                // Two hits are enough to tell one from many. Zero or two or more matches give an
                // empty result.
                return Single(Directory.GetFiles(dir, exe, Walk)
                    .Where(f => IsUnder(dir, f) && !IsLink(f)).Take(2).ToList());
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Diag.Silent("PostInstall.Find", ex);
                return "";
            }
        }

        /// <summary>Đường dẫn thuần — tách riêng để test được.</summary>
        internal static bool IsUnder(string root, string path) =>
            Path.GetFullPath(path).StartsWith(
                Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase);

        internal static string Single(IReadOnlyList<string> hits) => hits.Count == 1 ? hits[0] : "";

        public static Outcome Apply(string wingetId, PostInstallSpec spec)
        {
            // This becomes Applied after the first file is actually written.
            var outcome = Outcome.KeptExisting;
            try
            {
                var exePath = FindExe(wingetId, spec);
                if (exePath.Length == 0) return Outcome.NotFound;
                var dir = Path.GetDirectoryName(exePath)!;

                // An unsafe or escaping name returns Failed mid-loop. Files already written stay
                // on disk.
                foreach (var (name, bytes) in spec.Files)
                {
                    // Tên file phải an toàn: file được ghi cạnh exe của gói.
                    if (!PostInstallSpec.SafeFileName(name)) return Outcome.Failed;
                    // Đối chiếu lại dưới dạng đường dẫn tuyệt đối: lớp thứ hai chặn cả việc đã lọt qua bên trên.
                    var target = Path.Combine(dir, name);
                    // The directory is checked again here so nothing is written through a linked
                    // folder.
                    if (!IsUnder(dir, target) || IsLink(dir)) return Outcome.Failed;
                    // File đã có thì chỉ đè khi spec cho phép, và không bao giờ ghi qua liên kết.
                    if (File.Exists(target))
                    {
                        if (!spec.Overwrite) continue;
                        if (IsLink(target)) return Outcome.Failed;
                    }
                    File.WriteAllBytes(target, bytes);
                    outcome = Outcome.Applied;
                }

                // Chỉ mở chương trình khi nó chưa chạy.
                var opened = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exePath));
                // Any process with this file name counts as running, even one started from another
                // path.
                bool running = opened.Length > 0;
                foreach (var p in opened) p.Dispose();
                if (spec.Launch && !running && File.Exists(exePath) && !IsLink(exePath) && !IsLink(dir))
                    ShellLaunch.Open(exePath);
                return outcome;
            }
            catch (Exception ex)
            {
                // Every other exception, including write failures, is logged and reported as
                // Failed.
                Diag.Log("PostInstall", "Warn", "apply " + wingetId, ex);
                return Outcome.Failed;
            }
        }

        private static bool IsLink(string path)
        {
            // Unreadable or missing paths count as links, so they are always rejected rather than
            // followed.
            try { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return true; }
        }
    }
}
