/*
 * Lists the Visual C++ runtime packages a machine needs as child items, one for each runtime line
 * and architecture, each with a winget id. The list comes from the CPU architecture and, on Arm64,
 * from a catalogue check. InstalledVersion finds the highest installed version of a child in a
 * software inventory, and Classify compares that version with an approved one to get a state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SysInfoWpf.Services.SoftwareCenter;

namespace SysInfoWpf.Services.NewPc
{
    public sealed record VcChild(
        string Line, int Year, string LabelVi, string LabelEn,
        CpuArch Arch, string WingetId, int Order)
    {
        /// <summary>
        /// Lines before 2015 are legacy; the single v14 line with year 2015 covers every later
        /// runtime.
        /// </summary>
        public bool Legacy => Year < 2015;
        public string ArchName => Arch switch
        {
            CpuArch.X64 => "x64",
            CpuArch.Arm64 => "arm64",
            _ => "x86",
        };
        /// <summary>
        /// Example: the 2010 line on x86 gives "vc:2010:x86".
        /// </summary>
        public string TaskId => "vc:" + Line + ":" + ArchName;
    }

    public static class VcRedistPlan
    {
        /// <summary>
        /// The order of these rows sets the Order values of the children, so v14 always comes
        /// first.
        /// </summary>
        private static readonly (string Line, int Year, string Vi, string En, string IdPart)[] Lines =
        {
            Def("v14",  2015, "v14 mới nhất (2015–2026)", "Latest v14 (2015–2026)", "2015+"),
            Def("2005", 2005, "2005 SP1",        "2005 SP1",        "2005"),
            Def("2008", 2008, "2008 SP1",        "2008 SP1",        "2008"),
            Def("2010", 2010, "2010 SP1",        "2010 SP1",        "2010"),
            Def("2012", 2012, "2012 Update 4",   "2012 Update 4",   "2012"),
            Def("2013", 2013, "2013",            "2013",            "2013"),
        };

        private static (string, int, string, string, string) Def(string line, int year, string vi, string en, string idPart)
            => (line, year, vi, en, idPart);

        /// <summary>
        /// Example: ("2013", X64) gives "Microsoft.VCRedist.2013.x64". Any arch other than X64 or
        /// Arm64 maps to x86.
        /// </summary>
        public static string WingetId(string idPart, CpuArch arch)
            => "Microsoft.VCRedist." + idPart + "." + arch switch
            {
                CpuArch.X64 => "x64",
                CpuArch.Arm64 => "arm64",
                _ => "x86",
            };

        /// Cây con theo arch máy + catalogue winget.
        public static IReadOnlyList<VcChild> ChildrenFor(
            CpuArch os, Func<string, bool>? inCatalog = null)
        {
            // With no catalogue callback, every non-Arm64 winget id counts as absent.
            inCatalog ??= _ => false;
            var list = new List<VcChild>();
            // The counter runs across all lines, so Order is unique and follows line order and
            // then architecture order.
            int order = 0;
            foreach (var l in Lines)
            {
                // On an X64 host each of the six lines gives x86 and x64, so 12 children. On Arm64
                // without a catalogue, v14 gives only arm64 and each legacy line gives x86 and
                // x64, so 11 children. An unknown arch gives none.
                IEnumerable<CpuArch> archs = os switch
                {
                    CpuArch.X86 => new[] { CpuArch.X86 },
                    CpuArch.X64 => new[] { CpuArch.X86, CpuArch.X64 },
                    CpuArch.Arm64 when l.Year >= 2015 =>
                        new[] { CpuArch.Arm64, CpuArch.X64, CpuArch.X86 }
                            .Where(a => a == CpuArch.Arm64
                                || inCatalog(WingetId(l.IdPart, a))),
                    CpuArch.Arm64 => new[] { CpuArch.X86, CpuArch.X64 },
                    _ => Array.Empty<CpuArch>(),
                };
                foreach (var a in archs)
                    list.Add(new VcChild(l.Line, l.Year, l.Vi, l.En, a,
                        WingetId(l.IdPart, a), order++));
            }
            return list;
        }

        public static string? InstalledVersion(VcChild c, SoftwareInventory inv)
        {
            if (c == null || inv == null) return null;
            // Non-legacy children look first at the VcRuntimes list, with a leading "v" stripped,
            // and use the highest matching version there.
            if (!c.Legacy)
            {
                var reg = inv.VcRuntimes
                    .Where(x => x != null && x.Installed && x.Arch == c.Arch
                        && x.Version.Length > 0)
                    .Select(x => x.Version.TrimStart('v', 'V'))
                    .OrderByDescending(v => v, VersionOrder)
                    .FirstOrDefault();
                if (reg != null) return reg;
            }
            // Uninstall entries are the fallback. A legacy child needs a non-2015 name with the
            // same year. A non-legacy child takes any entry parsed as the 2015+ runtime. Null is
            // returned when nothing matches.
            return inv.Uninstall
                .Where(e => e != null && !e.SystemComponent)
                .Where(e =>
                {
                    if (!SoftwareDetectLogic.TryParseVcName(e.DisplayName,
                            out int yr, out bool rt2015, out var arch)) return false;
                    if (SoftwareDetectLogic.VcEntryArch(arch) != c.Arch) return false;
                    return c.Legacy ? (!rt2015 && yr == c.Year) : rt2015;
                })
                .Select(e => e.DisplayVersion.Trim())
                .Where(v => v.Length > 0)
                .OrderByDescending(v => v, VersionOrder)
                .FirstOrDefault();
        }

        public static NewPcState Classify(string? installed, string? approved)
        {
            if (string.IsNullOrEmpty(installed)) return NewPcState.Pending;
            if (string.IsNullOrEmpty(approved)) return NewPcState.Present;
            var rel = SoftwareDetectLogic.CompareVersions(installed, approved);
            // An installed version that CompareVersions finds lower than the approved one becomes
            // UpdateAvailable. If the two can't be compared, it stays Present.
            return (rel.HasValue && rel.Value < 0) ? NewPcState.UpdateAvailable : NewPcState.Present;
        }

        /// <summary>
        /// Versions that can't be compared count as equal, and the stable OrderByDescending keeps
        /// them in their input order.
        /// </summary>
        private static readonly System.Collections.Generic.Comparer<string> VersionOrder
            = System.Collections.Generic.Comparer<string>.Create(
                (a, b) => SoftwareDetectLogic.CompareVersions(a, b) ?? 0);
    }
}
