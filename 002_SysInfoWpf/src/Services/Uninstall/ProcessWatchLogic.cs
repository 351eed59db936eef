using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SysInfoWpf.Services.Uninstall
{
    // Process xong sẽ gỡ không nhận ra child process của setup (vd setup ejecta của Insta360)
    // → tưởng setup xong mà thực ra còn đang giải nén, file rỗng. Module này giữ lại tập process phải đợi.
    internal readonly record struct ProcInfo(int Pid, int ParentPid, string Image);

    internal static class ProcessWatchLogic
    {
        // process thường có trên mọi máy — con của chúng (explorer spawn mọi thứ) không đáng đợi để gỡ
        static readonly HashSet<string> NeverWait = new(System.StringComparer.OrdinalIgnoreCase)
        {
            "chrome", "msedge", "firefox", "iexplore", "opera", "brave", "browser", "coccoc", "vivaldi",
            "explorer", "msedgewebview2", "werfault", "searchprotocolhost", "searchfilterhost", "dllhost",
            "backgroundtaskhost", "runtimebroker", "applicationframehost", "textinputhost", "ctfmon", "conhost"
        };

        static string Name(string? image) => Path.GetFileNameWithoutExtension(image ?? "");

        /// <summary>
        /// Adds every descendant of a tracked pid to tracked and returns how many were added.
        /// Passes repeat until nothing changes, so a grandchild listed before its parent still
        /// joins. A pid equal to its own parent is skipped.
        /// </summary>
        public static int Grow(IEnumerable<ProcInfo>? procs, ISet<int> tracked)
        {
            var list = procs?.ToList() ?? new List<ProcInfo>();
            int added = 0;
            bool changed = true;
            while (changed)
            {
                changed = false;
                foreach (var p in list)
                {
                    if (tracked.Contains(p.Pid) || p.Pid == p.ParentPid) continue;
                    if (tracked.Contains(p.ParentPid)) { tracked.Add(p.Pid); added++; changed = true; }
                }
            }
            return added;
        }

        /// <summary>
        /// Checks run in order: a NeverWait name is refused even when tracked, tracked wins over
        /// baseline, and an untracked new process counts only if its image lies in a temp dir.
        /// </summary>
        public static bool Waitable(ProcInfo p, ISet<int> tracked, ISet<int> baseline, IEnumerable<string>? tempDirs)
        {
            // process thuong co san thi khong doi — di sinh cua chung khong dang doi de go
            var nm = Name(p.Image);
            if (nm.Length > 0 && NeverWait.Contains(nm)) return false;
            if (tracked.Contains(p.Pid)) return true;
            if (baseline.Contains(p.Pid)) return false; // co san truoc khi go — khong dang doi
            return !string.IsNullOrEmpty(p.Image) && DeepMatch.InAny(p.Image, tempDirs ?? Enumerable.Empty<string>());
        }

        /// <summary>
        /// Grows tracked first so children spawned since the last check count. This process's own
        /// pid is excluded so it never waits on itself.
        /// </summary>
        public static bool AnyWaitable(IEnumerable<ProcInfo>? procs, ISet<int> tracked, ISet<int> baseline, IEnumerable<string>? tempDirs, int selfPid)
        {
            var list = procs?.ToList() ?? new List<ProcInfo>();
            Grow(list, tracked);
            return list.Any(p => p.Pid != selfPid && Waitable(p, tracked, baseline, tempDirs));
        }
    }
}
