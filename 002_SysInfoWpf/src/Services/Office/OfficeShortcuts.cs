using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SysInfoWpf.Services.Office
{
    public sealed class OfficeShortcut
    {
        public string Name = "";
        public string ExePath = "";
        public string LinkFileName => Name + ".lnk";
    }

    /// <summary>The pure core of "fix lost desktop shortcuts" — apps only. Enumerates
    /// candidate executable paths and decides which ones should be there and are missing. No COM,
    /// no registry: every decision takes injected probes, so tests run in any sandbox.</summary>
    public static class OfficeShortcutLogic
    {
        /// <summary>
        /// Order here sets the order of Pick's result. Name is used verbatim as the desktop link
        /// name, so "Word" becomes "Word.lnk".
        /// </summary>
        public static readonly IReadOnlyList<(string Name, string Exe)> Apps = new[]
        {
            ("Word", "WINWORD.EXE"),
            ("Excel", "EXCEL.EXE"),
            ("PowerPoint", "POWERPNT.EXE"),
            ("Outlook", "OUTLOOK.EXE"),
            ("OneNote", "ONENOTE.EXE"),
            ("Access", "MSACCESS.EXE"),
            ("Publisher", "MSPUB.EXE"),
        };

        /// <summary>Click-to-Run and MSI install folders under every Program Files root.</summary>
        public static IEnumerable<string> CandidateDirs(IEnumerable<string> programFilesRoots)
        {
            // Blank roots are dropped, and roots differing only in case are visited once. Each
            // remaining root yields four folders: Office16 before Office15, and within each
            // version the "root" layout before the plain one.
            foreach (var pf in programFilesRoots.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                foreach (var ver in new[] { "Office16", "Office15" })
                {
                    yield return Path.Combine(pf, "Microsoft Office", "root", ver);
                    yield return Path.Combine(pf, "Microsoft Office", ver);
                }
            }
        }

        /// <summary>The apps whose executable exists, in a candidate folder or, failing that, at the
        /// registered App Paths location when it lies inside a Microsoft Office folder.</summary>
        public static List<OfficeShortcut> Pick(IEnumerable<string> candidateDirs, Func<string, bool> fileExists, Func<string, string> appPath = null)
        {
            var dirs = candidateDirs.ToList();
            var result = new List<OfficeShortcut>();
            foreach (var (name, exe) in Apps)
            {
                // The first existing candidate wins, so the folder order from CandidateDirs
                // decides precedence when several installs exist. fileExists is called per
                // candidate until one matches.
                var path = dirs.Select(d => Path.Combine(d, exe)).FirstOrDefault(fileExists);
                if (path == null && appPath != null)
                {
                    var registered = appPath(exe);
                    if (!string.IsNullOrWhiteSpace(registered))
                    {
                        // Registered App Paths values can carry surrounding spaces or quotes. Both
                        // are stripped before the path is tested.
                        registered = registered.Trim().Trim('"');
                        // Only a registered path inside a "Microsoft Office" folder (any case)
                        // that also exists is accepted. Other registered locations are ignored.
                        if (registered.IndexOf(@"\Microsoft Office\", StringComparison.OrdinalIgnoreCase) >= 0 && fileExists(registered))
                            path = registered;
                    }
                }
                if (path != null)
                    result.Add(new OfficeShortcut { Name = name, ExePath = path });
            }
            return result;
        }

        /// <summary>The wanted shortcuts that have no link on the desktop.</summary>
        public static List<OfficeShortcut> Missing(IEnumerable<OfficeShortcut> wanted, string desktopDir, Func<string, bool> fileExists)
            => wanted.Where(s => !fileExists(Path.Combine(desktopDir, s.LinkFileName))).ToList();
    }

    /// <summary>The app-managed start page toggle. Office shows its start page unless it
    /// finds an <c>Options</c> key with <c>DisableBootToOfficeStart = 1</c> — HKCU for the current
    /// user, or the machine-wide Group Policy copy under <c>HKLM\Software\Policies</c>. The app only
    /// ever writes the HKCU copy and only when no policy already governs: a policy value counts
    /// as someone else's choice and wins. Pure decisions over the values passed in, so the rule
    /// is tested in any sandbox without touching the registry.</summary>
    public static class OfficeStartScreenLogic
    {
        /// <summary>Word, Excel and PowerPoint — Outlook has no start page.</summary>
        public static readonly string[] Apps = { "Word", "Excel", "PowerPoint" };

        /// <summary>Where the current user's start-page flag lives.</summary>
        public static string UserKey(string app) => $@"Software\Microsoft\Office\16.0\{app}\Options";

        /// <summary>Where a group policy governs it — machine-wide, outside user profiles.</summary>
        public static string PolicyKey(string app) => $@"Software\Policies\Microsoft\Office\16.0\{app}\Options";

        /// <summary>One app's effective state. <see cref="User"/> / <see cref="Policy"/> are the raw
        /// <c>DisableBootToOfficeStart</c> dwords; null means the key or value is absent.</summary>
        public readonly record struct AppValue(string App, int? User, int? Policy)
        {
            /// <summary>
            /// Any policy value counts as managed, including 0.
            /// </summary>
            public bool Managed => Policy != null;
            /// <summary>
            /// A policy value fully overrides the user value: User=1 with Policy=0 is not skipped.
            /// Only exactly 1 means skipped; 0, 2 or absent all mean the start page is shown.
            /// </summary>
            public bool Skipped => (Policy ?? User) == 1;
        }

        public enum Overall
        {
            /// <summary>Office shows its start page in every app.</summary>
            Shown,
            /// <summary>One choice for all apps: skipped.</summary>
            Skipped,
            /// <summary>Apps disagree.</summary>
            Mixed,
        }

        /// <summary>The state shown on the toggle for all apps together.</summary>
        public static Overall Combine(IReadOnlyList<AppValue> values)
        {
            // An empty list gives skipped == 0 and so reports Shown.
            var skipped = values.Count(v => v.Skipped);
            if (skipped == 0)
                return Overall.Shown;
            // Reached only with at least one skipped app. For example, 3 values with 3 skipped
            // gives Skipped, and 2 of 3 gives Mixed.
            return skipped == values.Count ? Overall.Skipped : Overall.Mixed;
        }

        /// <summary>The apps whose HKCU value must change to reach <paramref name="skip"/>; apps under
        /// a policy are left alone.</summary>
        public static IEnumerable<string> ToWrite(IReadOnlyList<AppValue> values, bool skip)
            => values.Where(v => !v.Managed && v.Skipped != skip).Select(v => v.App);
    }
}
