/*
 * Works out the folders an installed app occupies from its location, icon and uninstall strings.
 * It then picks the services and scheduled tasks whose executables sit inside those folders.
 * InstallDirs keeps only outermost, non-duplicate folders, so its result can go straight into
 * Related, which filters a DeepSystemView snapshot by image path.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SysInfoWpf.Services.Uninstall
{
    internal static class DeepSnapshotLogic
    {
        public static List<string> InstallDirs(string? location, string? displayIcon, string? uninstall,
            bool sharedUninstaller, System.Func<string, bool> safe)
        {
            var dirs = new List<string>();
            // Normalizes one candidate: strips spaces, quotes and a trailing backslash, turns an
            // .exe path into its folder, and climbs out of an "uninstall" or "uninst" subfolder. A
            // path equal (case-insensitively) to an entry, or one LeftoverRules.Inside places
            // under an entry, is skipped. Entries Inside places under the new path are removed, so
            // adding C:\App after C:\App\bin leaves only C:\App.
            void Try(string? d)
            {
                d = (d ?? "").Trim().Trim('"').TrimEnd('\\');
                if (d.EndsWith(".exe", System.StringComparison.OrdinalIgnoreCase))
                    d = Path.GetDirectoryName(d) ?? "";
                // A bare drive such as C:\ trims to C: (2 characters) and stops here, as does any
                // relative path.
                if (d.Length < 4 || !Path.IsPathFullyQualified(d)) return;
                if (Path.GetFileName(d).Equals("uninstall", System.StringComparison.OrdinalIgnoreCase)
                    || Path.GetFileName(d).Equals("uninst", System.StringComparison.OrdinalIgnoreCase))
                    d = Path.GetDirectoryName(d) ?? "";
                // Checked again because stepping out of an uninstall subfolder can shorten the
                // path, and the caller's safe predicate gets the final say.
                if (d.Length < 4 || !safe.Invoke(d)) return; // chong Program Files (goc) xoa ca bo
                if (dirs.Any(x => string.Equals(x, d, System.StringComparison.OrdinalIgnoreCase) || LeftoverRules.Inside(d, x))) return;
                dirs.RemoveAll(x => LeftoverRules.Inside(x, d));
                dirs.Add(d);
            }
            Try(location);
            var exeFromIcon = UninstallLogic.ExeFromIcon(displayIcon);
            if (exeFromIcon.Length > 0) Try(Path.GetDirectoryName(exeFromIcon));
            // uninst util chung (vd MSI Afterburner+RTSS dung MSIInst): thu muc no tro toi khong phai that cua app nay
            if (!sharedUninstaller && !(uninstall ?? "").Contains("msiexec", System.StringComparison.OrdinalIgnoreCase))
            {
                var exe = UninstallLogic.ExePart(uninstall);
                if (exe.Length > 0 && Path.IsPathFullyQualified(exe)) Try(Path.GetDirectoryName(exe));
            }
            return dirs;
        }

        public static (List<DeepService> services, List<DeepTask> tasks) Related(
            IEnumerable<string> dirs, DeepSystemView sys, string windowsDir)
        {
            // Null dirs count as empty; no dirs or no snapshot gives two empty lists.
            var ds = (dirs ?? Enumerable.Empty<string>()).ToList();
            if (ds.Count == 0 || sys == null)
                return (new List<DeepService>(), new List<DeepTask>());

            // Each image path is resolved with windowsDir before DeepMatch.InAny tests it against
            // every install folder.
            var services = sys.Services.Where(s => DeepMatch.InAny(DeepMatch.ImageOf(s.Image, windowsDir), ds)).ToList();
            var tasks    = sys.Tasks.Where(t => DeepMatch.InAny(DeepMatch.ImageOf(t.Command, windowsDir), ds)).ToList();
            return (services, tasks);
        }
    }
}
