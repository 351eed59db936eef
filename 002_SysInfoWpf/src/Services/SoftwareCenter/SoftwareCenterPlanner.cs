/*
 * Decides what the Software Center may offer for each catalog package on this machine. Evaluate
 * settles blocked and module packages first. It then picks the newest valid version the machine
 * can run and detects installed state. Finally the package action, source health and the
 * installer's CanInstall answer narrow the result to one Availability.
 */
using System.Linq;

namespace SysInfoWpf.Services.SoftwareCenter
{
    public static class SoftwareCenterPlanner
    {
        /// <summary>
        /// Only these three actions allow a download or install without sending the user to the
        /// official page.
        /// </summary>
        public static bool IsAutoAction(PackageAction a) =>
            a == PackageAction.ApprovedDirectDownload
            || a == PackageAction.ApprovedInteractiveInstall
            || a == PackageAction.ApprovedUnattendedInstall;

        // Every safe Winget package id reachable by automatic install (approved auto action, package not in
        // a hidden module).
        public static System.Collections.Generic.HashSet<string> ApprovedWingetIds(SoftwareCatalog catalog)
        {
            // The set ignores letter case, so ids that differ only in case are kept once; a null
            // catalog or package list yields an empty set.
            var ids = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var p in catalog?.Packages ?? new System.Collections.Generic.List<SoftwarePackage>())
            {
                // Packages placed in a module are excluded, and within approved packages any
                // version marked Invalid or with an id failing the parser's safety check is
                // skipped.
                if (IsAutoAction(p.Action) && p.Module.Length == 0)
                    foreach (var v in p.Versions)
                        if (v.Type == InstallerType.Winget && v.Invalid.Length == 0 && SoftwareCatalogParser.IsSafeWingetId(v.WingetId))
                            ids.Add(v.WingetId);
            }
            return ids;
        }

        /// <summary>
        /// Lower is better: 0 is an exact match, 1 is neutral, 2 is x86 on x64 or x64 on Arm64, and
        /// 3 is x86 on Arm64. A value of -1 means the build cannot run here, and Pick drops it.
        /// </summary>
        public static int ArchRank(CpuArch pkg, CpuArch machine)
        {
            if (pkg == machine) return 0;
            if (pkg == CpuArch.Neutral) return 1;
            if (machine == CpuArch.X64 && pkg == CpuArch.X86) return 2;
            if (machine == CpuArch.Arm64 && pkg == CpuArch.X64) return 2;
            if (machine == CpuArch.Arm64 && pkg == CpuArch.X86) return 3;
            return -1;
        }

        public static int CompareVersion(string a, string b)
        {
            // Parts split on . - _ space and +, keeping only leading digits; a part without
            // leading digits, or too big for a long, counts as 0, so "1.2rc3" becomes [1, 2].
            long[] P(string s) => (s ?? "").Split(new[] { '.', '-', '_', ' ', '+' }, System.StringSplitOptions.RemoveEmptyEntries)
                .Select(x => long.TryParse(new string(System.Linq.Enumerable.TakeWhile(x, char.IsDigit).ToArray()), out var n) ? n : 0L).ToArray();
            var pa = P(a); var pb = P(b);
            // Missing parts count as 0, so "2.0" equals "2"; "1.10" against "1.9" compares 10 with
            // 9 and returns 1.
            for (var i = 0; i < System.Math.Max(pa.Length, pb.Length); i++)
            {
                var x = i < pa.Length ? pa[i] : 0L; var y = i < pb.Length ? pb[i] : 0L;
                if (x != y) return x > y ? 1 : -1;
            }
            return 0;
        }

        /// <summary>
        /// The highest version wins and ties go to the better ArchRank; the result is null when no
        /// valid runnable version exists.
        /// </summary>
        public static SoftwareVersion Pick(SoftwarePackage p, CpuArch machine) =>
            p.Versions.Where(v => v.Invalid.Length == 0 && ArchRank(v.Arch, machine) >= 0)
                      .OrderByDescending(v => v, System.Collections.Generic.Comparer<SoftwareVersion>.Create((l, r) => CompareVersion(l.Version, r.Version)))
                      .ThenBy(v => ArchRank(v.Arch, machine))
                      .FirstOrDefault();

        /// <summary>
        /// Winget and Store versions always count as live; other installer types need the primary
        /// source or any fallback not marked Broken.
        /// </summary>
        public static bool HasLiveSource(SoftwareVersion v) =>
            v.Type == InstallerType.Winget || v.Type == InstallerType.MsStore
            || v.Status != SourceStatus.Broken || v.Fallbacks.Any(f => f.Status != SourceStatus.Broken);

        public static PackageView Evaluate(SoftwarePackage p, CpuArch machine, ISoftwareDetector detector, ISoftwareInstaller installer)
        {
            var v = new PackageView { Package = p };
            // Blocked and module packages return before picking or detection, so no catalog
            // version or detect result is filled in for them.
            if (p.Action == PackageAction.Blocked) { v.Availability = Availability.Hidden; return v; }
            if (p.Module.Length > 0) { v.Availability = Availability.Module; return v; }

            var ch = Pick(p, machine);
            v.CatalogVersion = ch?.Version ?? "";
            // Detection runs even when install will be refused, so installed state can still show;
            // a detector exception is kept as the tech line instead of failing evaluation.
            try { v.Detect = detector?.Detect(p, ch ?? p.Versions.FirstOrDefault()) ?? new SoftwareDetectResult(); }
            catch (System.Exception ex) { v.Detect = new SoftwareDetectResult { TechLine = ex.Message }; }

            if (!IsAutoAction(p.Action))
            { v.Availability = (p.Action == PackageAction.Unknown) ? Availability.NeedsClientUpdate : Availability.OfficialPageOnly; return v; }
            // A valid version that Pick still rejected can only have failed ArchRank, hence
            // WrongArch.
            if (ch == null)
            { v.Availability = p.Versions.Any(x => x.Invalid.Length == 0) ? Availability.WrongArch
                : p.Versions.Any(x => x.Invalid == "NEEDS_CLIENT_UPDATE") ? Availability.NeedsClientUpdate : Availability.NoValidVersion; return v; }
            if (!HasLiveSource(ch))
            { v.Availability = Availability.SourceUnavailable; return v; }

            SoftwareInstallError err;
            // A missing installer reads as NeedsClientUpdate; an exception becomes Unknown, which
            // the mapping below shows as NoValidVersion.
            try { err = installer != null ? installer.CanInstall(p, ch) : SoftwareInstallError.NeedsClientUpdate; }
            catch (System.Exception) { err = SoftwareInstallError.Unknown; }
            v.InstallerSays = err;
            v.Availability = err == SoftwareInstallError.None ? Availability.Installable
                : err == SoftwareInstallError.NotAllowedByAction ? Availability.OfficialPageOnly
                : err == SoftwareInstallError.NeedsClientUpdate ? Availability.NeedsClientUpdate
                : err == SoftwareInstallError.WrongArchitecture ? Availability.WrongArch
                : err == SoftwareInstallError.SourceUnavailable ? Availability.SourceUnavailable
                : Availability.NoValidVersion;
            // Chosen is set only when installable; Status in SoftwareCenterText reads
            // Chosen.Version for its update text and relies on this.
            if (v.Availability == Availability.Installable) v.Chosen = ch;
            return v;
        }
    }
}
