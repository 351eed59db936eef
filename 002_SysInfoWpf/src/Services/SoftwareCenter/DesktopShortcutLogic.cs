using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services.SoftwareCenter
{
    /// <summary>Ties a just-finished install to the .lnk(s) it created: snapshots the Start Menu and
    /// Desktop shortcuts, then picks the new ones that belong to the app by their names.</summary>
    public static class DesktopShortcutLogic
    {
        // Link names to skip: uninstallers, help files, update notes, feedback docs, repair helpers, store websites.
        private static readonly Regex Junk = new Regex(
            @"unins|uninstall|remove|gỡ|help|trợ giúp|readme|read me|manual|guide|website|web site|homepage|"
            + @"license|licence|eula|changelog|change log|release notes|what'?s new|documentation|docs|"
            + @"support|feedback|update|repair|safe mode|debug|console|command prompt|sdk|tutorial",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>Every .lnk in the Start Menu trees plus the Desktop.</summary>
        public static HashSet<string> Snapshot(IEnumerable<string> startMenuDirs,
                                               IEnumerable<string> desktopDirs = null)
        {
            // Paths compare case-insensitively, so the before/after lookups in Pick and DesktopHas
            // ignore case differences.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            void Add(IEnumerable<string> dirs, SearchOption opt)
            {
                foreach (var d in dirs ?? Enumerable.Empty<string>())
                    try
                    {
                        // An unreadable directory is skipped, and links already added from it
                        // before the error stay in the set.
                        if (!string.IsNullOrEmpty(d) && Directory.Exists(d))
                            set.UnionWith(Directory.EnumerateFiles(d, "*.lnk", opt));
                    }
                    catch (Exception x) when (x is IOException || x is UnauthorizedAccessException) { }
            }
            // Start Menu trees are searched recursively, the Desktop only at its top level.
            Add(startMenuDirs, SearchOption.AllDirectories);
            Add(desktopDirs, SearchOption.TopDirectoryOnly);
            return set;
        }

        /// <summary>The .lnk(s) that are this app's: a new Start-Menu link whose filename carries a word of
        /// it; failing that, one or two new links are taken as the installer's; failing that, any link whose
        /// filename carries every word. At most two, shortest filenames first.</summary>
        public static List<string> Pick(ISet<string> before, IEnumerable<string> startMenuNow,
                                        string appName, string altName)
        {
            var tokens = Tokens(appName).Concat(Tokens(altName)).Distinct().ToList();
            // Junk links are dropped before the fresh list is built, so an uninstaller link never
            // counts toward the one-or-two fallback.
            var all = startMenuNow.Where(l => !Junk.IsMatch(Path.GetFileNameWithoutExtension(l))).ToList();
            var fresh = all.Where(l => !before.Contains(l)).ToList();
            var mine = fresh.Where(l =>
            {
                var n = Path.GetFileNameWithoutExtension(l);
                // An app with no usable token matches nothing here.
                return tokens.Count > 0 && tokens.Any(t => HasWord(n, t));
            }).ToList();
            if (mine.Count == 0)
            {
                int freshCount = fresh.Count;
                // One or two new links are taken as the installer's even with no name match. Three
                // or more are too many to attribute.
                if (freshCount > 0 && freshCount <= 2) mine = fresh;
            }
            // This last resort includes links that existed before the snapshot, so a reinstall
            // over existing shortcuts still finds them, but only when every token is present.
            if (mine.Count == 0)
                mine = all.Where(l =>
                    tokens.Count > 0 && tokens.All(t => HasWord(Path.GetFileNameWithoutExtension(l), t))).ToList();
            // Shortest filename first: "Foo.lnk" comes before "Foo Settings.lnk".
            return mine.OrderBy(l => Path.GetFileName(l).Length).Take(2).ToList();
        }

        /// <summary>True when the Desktop holds a .lnk added after the snapshot, or a .lnk with the given
        /// filename.</summary>
        public static bool DesktopHas(ISet<string> before, IEnumerable<string> desktopNow, string lnkName) =>
            desktopNow.Any(d => !before.Contains(d) || string.Equals(Path.GetFileName(d), lnkName,
                StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Single characters and common filler words are dropped, so they never decide a match.
        /// </summary>
        public static IEnumerable<string> Tokens(string s) =>
            Words(s).Where(t => t.Length >= 2 &&
                t != "the" && t != "for" && t != "and" && t != "app" && t != "microsoft" && t != "free").Distinct();

        /// <summary>
        /// "+" counts as part of a word, so "notepad++" stays one token. Null gives no words.
        /// </summary>
        private static IEnumerable<string> Words(string s) =>
            Regex.Split((s ?? "").ToLowerInvariant(), @"[^\p{L}\p{N}+]+").Where(w => w.Length > 0);

        /// <summary>Whole-word match of a token in a name; a token of four or more characters also matches
        /// the start of a word.</summary>
        public static bool HasWord(string name, string token) =>
            Words(name).Any(w => w == token || (token.Length >= 4 && w.StartsWith(token, StringComparison.Ordinal)));
    }

    /// <summary>One Uninstall registry entry, by what detection needs: key name, program name, version,
    /// publisher, system-component flag and hive.</summary>
    public sealed class UninstallEntry
    {
        public string KeyName = "";
        public string DisplayName = "";
        public string DisplayVersion = "";
        public string Publisher = "";
        public bool SystemComponent;
        public string Source = "";   // HKLM / HKCU
    }

    /// <summary>One installed VC++ redistributable, from its VC\Runtimes\{arch} key.</summary>
    public sealed class VcRuntimeEntry
    {
        public CpuArch Arch;
        public bool Installed;
        public string Version = "";
        public string Source = "";
    }

    /// <summary>Everything registry detection reads, gathered once per detection pass and handed to every
    /// version as already-parsed values, so the logic below never touches the registry itself.</summary>
    public sealed class SoftwareInventory
    {
        public List<UninstallEntry> Uninstall = new();
        public List<VcRuntimeEntry> VcRuntimes = new();
        public bool ReadOk;           // the whole sweep succeeded (or was deliberately skipped)
        public bool Partial;          // some, but not all, sources read
        public string ReadError = "";
    }

    /// <summary>Pure registry-version logic over a read-once snapshot: match, compare, classify. No
    /// registry here (and nothing downloaded or executed), so it is unit-testable.</summary>
    public static class SoftwareDetectLogic
    {
        /// <summary>The display name with its version tail removed, for recognising one app between the
        /// catalog and a real Uninstall key.</summary>
        public static string CoreName(string s)
        {
            s = (s ?? "").ToLowerInvariant();
            s = Regex.Replace(s, @"\([^)]*\)|\[[^\]]*\]", " ");   // (build 1234) / [x64]
            // Only dotted numbers are removed, so a bare year such as "2019" stays in the core
            // name and editions by year stay apart.
            s = Regex.Replace(s, @"\b(x64|x86|amd64|arm64|64-bit|32-bit|64bit|32bit|win64|win32|version|v?\d+(\.\d+)+)\b", " ");
            // Removing a version can leave a dangling separator. "foo - 1.2" is "foo -" before
            // this trim and "foo" after it.
            s = Regex.Replace(s, @"\s+", " ").Trim().TrimEnd('-', '–', ':', ',', ' ');
            return s;
        }

        /// <summary>Same program: the cored names are equal or one is a whole-word tail of the other, and
        /// any versions in the two names agree as a dot-separated prefix one way or the other.</summary>
        public static bool SameApp(string catalogName, string registryName)
        {
            string a = CoreName(catalogName);
            string b = CoreName(registryName);
            // Cored names under four characters never match, so a short name cannot claim a longer
            // one as its tail.
            if (a.Length < 4 || b.Length < 4) return false;
            // The tail must start at a space, so "acrobat reader" matches "adobe acrobat reader"
            // but "robat reader" does not.
            if (a != b && !a.EndsWith(" " + b, StringComparison.Ordinal) && !b.EndsWith(" " + a, StringComparison.Ordinal))
                return false;
            var av = NameVersion(catalogName);
            var ri = NameVersion(registryName);
            // The names' versions veto only when both have one. "3.0" and "3.0.20" agree; "3.0"
            // and "3.1" do not.
            return av == null || ri == null || IsPrefix(av, ri) || IsPrefix(ri, av);
        }

        /// <summary>The numeric version in a display name, each part stripped of leading zeros ("01.02"
        /// = 1.2), or null when the name has none.</summary>
        private static string[] NameVersion(string name)
        {
            // Bracketed text is dropped first, so a version inside "(…)" or "[…]" is never read as
            // the name's version.
            var m = NameVersionRe.Match(Regex.Replace(name ?? "", @"\([^)]*\)|\[[^\]]*\]", " "));
            if (!m.Success) return null;
            // Zero-trimmed, so "01.02" and "1.2" compare as equal parts.
            return m.Groups[1].Value.Split('.').Select(p => p.TrimStart('0') is { Length: > 0 } n ? n : "0").ToArray();
        }

        private static bool IsPrefix(string[] shorter, string[] longer)
        {
            // A longer array is never a prefix of a shorter one.
            if (shorter.Length > longer.Length) return false;
            return shorter.Select((p, i) => p == longer[i]).All(x => x);
        }

        private static bool PublisherMatches(string rulePublisher, string registryPublisher)
        {
            var p = Norm(rulePublisher);
            // The check runs one way: the registry publisher must contain the rule's. An empty
            // rule publisher matches any entry.
            return p.Length == 0 || Norm(registryPublisher).IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Orientation-free check: argument order never matters. Empty on either side is
        /// compatible.</summary>
        public static bool PublishersCompatible(string a, string b)
        {
            a = Norm(a); b = Norm(b);
            return a.Length == 0 || b.Length == 0
                || a.IndexOf(b, StringComparison.OrdinalIgnoreCase) >= 0
                || b.IndexOf(a, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>The installed entry for this catalog row: among entries with a compatible publisher,
        /// the exact display name first, then the same program by its version-free core name. Null when
        /// there is no such installation.</summary>
        public static T PickInstalled<T>(IEnumerable<T> all, Func<T, string> name, Func<T, string> publisher,
                                         string displayName, string wantPublisher) where T : class
        {
            if (all == null || string.IsNullOrWhiteSpace(displayName)) return null;
            string want = Norm(displayName);
            // Compatibility runs both ways and an empty side passes, so an entry with no publisher
            // is not excluded.
            var candidates = all.Where(x => x != null && PublishersCompatible(wantPublisher, publisher(x))).ToList();
            // The exact name is tried over all candidates before any core-name match, so a looser
            // match earlier in the list cannot shadow it.
            return candidates.FirstOrDefault(x => string.Equals(Norm(name(x)), want, StringComparison.OrdinalIgnoreCase))
                ?? candidates.FirstOrDefault(x => SameApp(displayName, name(x)));
        }

        /// <summary>Detection is read-only and paid for in registry reads, so this evaluates ONE version
        /// against an inventory read once per pass.</summary>
        public static SoftwareDetectResult Evaluate(SoftwareVersion version, SoftwareInventory inv)
        {
            var r = new SoftwareDetectResult();
            if (version == null) { r.TechLine = "no catalog version"; return r; }
            // On a failed or missing read the state is left at its default, never NotInstalled.
            if (inv == null || !inv.ReadOk)
            {
                r.TechLine = "registry read failed: " + (inv != null ? inv.ReadError : null);
                return r;
            }
            var rule = version.Detect ?? new DetectRule();
            string name = Norm(rule.DisplayName);
            string code = Norm(rule.MsiProductCode);
            // Without a display name or MSI code there is nothing to look up, and the state stays
            // at its default.
            if (name.Length == 0 && code.Length == 0)
            {
                r.TechLine = Norm(rule.WingetId).Length > 0 || Norm(version.WingetId).Length > 0
                    ? "winget id only: not checked (no `winget list`)"
                    : "empty detect rule";
                return r;
            }
            string found = null;
            // TryVc claims VC++ rules. A VC++ rule that misses and has no MSI code ends in the
            // next branch without the ordinary name search, while one with a code falls through to
            // Match.
            if (TryVc(rule, version.Arch, inv, out string vcVer, out string vcHow, out bool vcRule))
            {
                found = vcVer;
                r.MatchedBy = "registry";
                r.TechLine = vcHow;
            }
            else if (vcRule && code.Length == 0)
            {
                // With a partial read the runtime may sit in a source that was not read, so the
                // state is left at its default instead of NotInstalled.
                if (inv.Partial)
                {
                    r.TechLine = vcHow + " (registry read partial)";
                    return r;
                }
                r.State = SoftwareInstallState.NotInstalled;
                r.TechLine = vcHow;
                return r;
            }
            else
            {
                var hit = Match(rule, inv.Uninstall);
                if (hit != null)
                {
                    // An entry with an empty DisplayVersion still counts as found. The empty
                    // string fails to parse, so the row ends as Installed with no version.
                    found = hit.DisplayVersion.Trim();
                    // The match counts as "msi" only when the key name equals the code; a name
                    // match stays "registry" even when a code was set.
                    bool byCode = code.Length > 0
                        && string.Equals(hit.KeyName.Trim(), code, StringComparison.OrdinalIgnoreCase);
                    r.MatchedBy = byCode ? "msi" : "registry";
                    r.TechLine = $"{hit.Source}\\{hit.KeyName} \"{hit.DisplayName}\" {hit.DisplayVersion}";
                    r.PerUser = string.Equals(hit.Source, "HKCU", StringComparison.OrdinalIgnoreCase);   // found in the per-user hive
                    r.MatchedName = hit.DisplayName ?? "";
                }
            }
            if (found == null)
            {
                // Absence proves nothing when some sources went unread, so NotInstalled is only
                // set after a full read.
                if (inv.Partial)
                {
                    r.TechLine = "no match, registry read partial: " + inv.ReadError;
                    return r;
                }
                r.State = SoftwareInstallState.NotInstalled;
                r.TechLine = "no uninstall entry matched";
                return r;
            }
            // The year mapping runs before the compare, so an installed "24.01.45196.0" against
            // catalog "2024.1" reads as 2024.01.45196.0 rather than as far older.
            r.InstalledVersion = YearVersion(found, version.Version);
            var cmp = SoftwareDetectLogic.CompareVersions(r.InstalledVersion, version.Version);
            // A found install whose version cannot be ranked (null) is still Installed. Only a
            // definite order yields UpdateAvailable or NewerThanCatalog.
            r.State = cmp == null ? SoftwareInstallState.Installed
                : cmp == 0 ? SoftwareInstallState.Installed
                : cmp < 0 ? SoftwareInstallState.UpdateAvailable
                : SoftwareInstallState.NewerThanCatalog;
            return r;
        }

        /// <summary>When the catalog pins a year-style version ("2024.x") and the installed value starts
        /// with that year's last two digits ("24.x"), return the year-style value so both compare
        /// alike; otherwise the installed value as it is.</summary>
        public static string YearVersion(string installed, string catalog)
        {
            string d = (installed ?? "").Trim();
            var m = YearHead.Match((catalog ?? "").Trim());
            if (!m.Success) return d;
            string year = m.Groups[1].Value;                       // "2024..." -> "24"
            // The trailing dot keeps "240.1" from matching the year "24".
            if (!d.StartsWith(year + ".", StringComparison.Ordinal)) return d;
            return "20" + d;                                       // "24.01.45196.0" -> "2024.01.45196.0"
        }

        private static readonly Regex YearHead = new Regex(@"^20(\d\d)\.", RegexOptions.CultureInvariant);

        /// <summary>MSI product code first (it pins one install unambiguously), then the newest non-system
        /// entry whose publisher matches and whose name starts with the rule's name, or, when the rule
        /// names a publisher, is the same program.</summary>
        public static UninstallEntry Match(DetectRule rule, IEnumerable<UninstallEntry> entries)
        {
            if (rule == null || entries == null) return null;
            string code = Norm(rule.MsiProductCode);
            string name = Norm(rule.DisplayName);
            string pub = Norm(rule.Publisher);
            var list = entries.Where(e => e != null).ToList();
            if (code.Length > 0)
            {
                // The product-code match skips the SystemComponent and publisher checks that the
                // name search applies.
                var byCode = list.FirstOrDefault(e => string.Equals(Norm(e.KeyName), code, StringComparison.OrdinalIgnoreCase));
                if (byCode != null) return byCode;
            }
            // With no name, once the code misses there is nothing else to match on.
            if (name.Length == 0) return null;
            return list.Where(e => !e.SystemComponent && PublisherMatches(pub, e.Publisher)
                                   && (NameMatches(Norm(e.DisplayName), name)
                                       || ((pub.Length > 0) && SameApp(name, e.DisplayName))))   // never bridge names without a real publisher
                       .OrderByDescending(e => e, Comparer<UninstallEntry>.Create(
                           (a, b) => CompareVersions(a.DisplayVersion, b.DisplayVersion) ?? 0))
                       .FirstOrDefault();
        }

        private static bool NameMatches(string display, string rule)
        {
            if (!display.StartsWith(rule, StringComparison.OrdinalIgnoreCase)) return false;
            if (display.Length == rule.Length) return true;
            return char.IsLetterOrDigit(display[rule.Length]) == false;     // "VLC media player 3.0.20", not "VLCish"
        }

        /// <summary>Numeric dot-version compare. Handles "17.01", "3.131.1", "2023", "10.0.22621.3880";
        /// missing parts count as zero, and the text after the numbers settles a tie. Null when either is
        /// unparseable, or when they differ first in a fourth or later part that one side lacks.</summary>
        public static int? CompareVersions(string a, string b)
        {
            var pa = Parts(a);
            var pb = Parts(b);
            if (pa == null || pb == null) return null;
            for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
            {
                string x = i < pa.Length ? pa[i] : "0";
                string y = i < pb.Length ? pb[i] : "0";
                // Parts are zero-trimmed digit strings, so the longer one is the larger number and
                // equal lengths compare digit by digit. "10" beats "9" with no integer parse, so
                // no part is too long to compare.
                int lc = x.Length != y.Length ? x.Length.CompareTo(y.Length) : string.CompareOrdinal(x, y);
                if (lc != 0)
                {
                    if (i >= 3 && (i >= pa.Length || i >= pb.Length)) return null;
                    return Math.Sign(lc);
                }
            }
            return CompareSuffix(Suffix(a), Suffix(b));
        }

        /// <summary>Split a version string into its numeric parts and whatever follows them: "1.6.2 (3 Jul
        /// 2025)" is version 1.6.2. When the numeric run has fewer than four parts, a numeric build —
        /// (3), (build 3), [3542], build 3 — is lifted out as one more numeric part.</summary>
        private static string[] Split(string v, out string suffix)
        {
            v = (v ?? "").Trim();
            suffix = "";
            var m = LeadingVersion.Match(v);
            if (!m.Success) return null;
            var parts = m.Groups[1].Value.Split('.').Select(TrimZeros).ToList();
            string rest = v.Substring(m.Length);
            if (parts.Count < 4)
            {
                var b = BuildSuffix.Match(rest);
                if (b != null && b.Success)
                {
                    parts.Add(TrimZeros(b.Groups["b"].Value));
                    rest = rest.Substring(b.Length);
                }
            }
            suffix = rest.Trim();
            return parts.ToArray();
        }

        private static string TrimZeros(string p) =>
            p.TrimStart('0') is { Length: > 0 } n ? n : "0";

        private static string Suffix(string v) { Split(v, out var s); return s; }

        private static int CompareSuffix(string x, string y)
        {
            bool px = PreRelease.IsMatch(x), py = PreRelease.IsMatch(y);
            if (px != py) return px ? -1 : 1;            // a final release outranks any pre-release tag
            var ax = TagNum.Match(x);                    // family + number: alpha < beta < rc, alpha2 < alpha10
            var ay = TagNum.Match(y);
            if (!ax.Success || !ay.Success) return 0;    // unrecognised content uncounted: neither side wins
            int lc = string.Compare(ax.Groups[1].Value, ay.Groups[1].Value, StringComparison.OrdinalIgnoreCase);
            // Different tag words rank only between pre-releases. Two suffixes that are not
            // pre-release tags tie whatever their words.
            if (lc != 0) return px ? Math.Sign(lc) : 0;
            string nx = ax.Groups[2].Value.TrimStart('0');
            string ny = ay.Groups[2].Value.TrimStart('0');
            // "rc" against "rc1": the empty number is shorter, so the bare tag ranks lower.
            lc = nx.Length != ny.Length ? nx.Length.CompareTo(ny.Length) : string.CompareOrdinal(nx, ny);
            return Math.Sign(lc);
        }

        // Numeric parts only, from the same split as Suffix, so the two never disagree over where the numbers end.
        private static string[] Parts(string v) { return Split(v, out _); }

        /// <summary>"Microsoft Visual C++ 2015-2022 Redistributable (x64) - 14.x" / "Microsoft Visual C++
        /// v14 Redistributable - x86" → year + arch. A two-year range such as "2015-2022" is one
        /// component.</summary>
        public static bool TryParseVcName(string displayName, out int year, out bool v14Family, out CpuArch arch)
        {
            year = 0; v14Family = false; arch = CpuArch.Unknown;
            var m = VcName.Match(Norm(displayName));
            if (!m.Success) return false;
            if (m.Groups["v14"].Success) { year = 2015; v14Family = true; }
            else
            {
                // The groups capture exactly four digits, so the parse cannot fail.
                year = int.Parse(m.Groups["y1"].Value);
                var y2 = m.Groups["y2"].Success ? int.Parse(m.Groups["y2"].Value) : year;
                // A range reaching 2015 at either end, such as "2013-2015", belongs to the 2015+
                // family.
                v14Family = year >= 2015 || y2 >= 2015;
            }
            string a = m.Groups["a1"].Success ? m.Groups["a1"].Value
                : m.Groups["a2"].Success ? m.Groups["a2"].Value
                : m.Groups["a3"].Value;
            arch = SoftwareCatalogParser.ParseArch(a);
            return true;
        }

        /// <summary>VC++ 2015+ from VC\Runtimes\{arch} (the real machine state) first, then the year's own
        /// Uninstall entry.</summary>
        private static bool TryVc(DetectRule rule, CpuArch catalogArch, SoftwareInventory inv,
                                  out string ver, out string how, out bool isVcRule)
        {
            ver = null; how = "";
            isVcRule = TryParseVcName(rule.DisplayName, out int year, out bool v14, out CpuArch arch);
            if (!isVcRule) return false;
            // A rule name without an arch takes the catalog's arch.
            if (arch == CpuArch.Unknown) arch = catalogArch;
            // Any other arch is treated as not a VC++ rule, so Evaluate falls back to ordinary
            // Uninstall matching.
            if (arch != CpuArch.X64 && arch != CpuArch.X86 && arch != CpuArch.Arm64) { isVcRule = false; return false; }
            if (v14)
            {
                var rt = inv.VcRuntimes.Where(x => x != null && x.Installed && x.Arch == arch)
                             .OrderByDescending(x => x, Comparer<VcRuntimeEntry>.Create(
                                 (a, b) => CompareVersions(a.Version, b.Version) ?? 0))
                             .FirstOrDefault();
                if (rt != null)
                {
                    var p = Parts(rt.Version);
                    // The version is rebuilt from normalised parts: "v14.38.33135.00" gives
                    // "14.38.33135.0". An unparseable version gives "", which still counts as
                    // found.
                    ver = p != null ? String.Join(".", p) : "";
                    how = $"{rt.Source} VC\\Runtimes\\{arch} {rt.Version}";
                    return true;   // claims the rule either way: a present key with an unparseable
                                   // version is "installed but unversioned"
                }
            }
            // In the Uninstall fallback, any 2015+ entry of the arch qualifies for the 2015+
            // family; otherwise only the exact year does.
            var hit = inv.Uninstall.Where(e => e != null && !e.SystemComponent
                         && TryParseVcName(e.DisplayName, out int y, out bool v, out CpuArch a)
                         && VcEntryArch(a) == arch && (v14 ? v : y == year))
                         .OrderByDescending(e => e, Comparer<UninstallEntry>.Create(
                             (a, b) => CompareVersions(a.DisplayVersion, b.DisplayVersion) ?? 0))
                         .FirstOrDefault();
            if (hit != null)
            {
                ver = hit.DisplayVersion.Trim();
                how = $"{hit.Source}\\{hit.KeyName} \"{hit.DisplayName}\" {hit.DisplayVersion}";
                return true;
            }
            how = $"vc++ {(v14 ? "2015-2026" : year.ToString())} {arch}: not found";
            return false;
        }

        /// <summary>An entry name without an arch is x86 by Microsoft convention.</summary>
        public static CpuArch VcEntryArch(CpuArch parsed) =>
            parsed == CpuArch.Unknown ? CpuArch.X86 : parsed;

        // ---------------- Named user-choice detection ------------------------------

        /// <summary>Merge a named user-choice detection over the computed version-number result. A
        /// computed Installed / UpdateAvailable / NewerThanCatalog result stays; otherwise a declared
        /// found result wins. A declared NotInstalled settles only an unknown result, and only when the
        /// version has no display-name or MSI rule at all.</summary>
        public static SoftwareDetectResult MergeDeclared(SoftwareDetectResult v1, SoftwareVersion version,
                                                         System.Func<SoftwareDetectResult> declared)
        {
            if (version?.Detection == null || version.Detection.Count == 0 || declared == null) return v1;
            // A computed found result is kept and the declared detection is never called.
            if (v1 != null && IsFound(v1.State)) return v1;   // this exact install is detected — keep it
            SoftwareDetectResult d;
            // A declared detection that throws leaves the computed result in place.
            try { d = declared(); } catch (System.Exception) { return v1; }
            if (d == null) return v1;
            if (IsFound(d.State))
            {
                if (string.IsNullOrEmpty(d.TechLine)) d.TechLine = (d.MatchedBy + " " + d.InstalledVersion).Trim();
                return d;
            }
            // Named detection says not installed: it overrides only an unknown result, and only when the
            // version had no version-number rule at all; a rule that was tried and not found stays.
            var rule = version.Detect ?? new DetectRule();
            bool versionRulesAbsent = Norm(rule.DisplayName).Length == 0 && Norm(rule.MsiProductCode).Length == 0;
            if ((v1 == null || v1.State == SoftwareInstallState.Unknown) && versionRulesAbsent
                && d.State == SoftwareInstallState.NotInstalled)
                return d;
            // When nothing overrides, the computed result stays; only a missing one falls back to
            // the declared result.
            return v1 ?? d;
        }

        private static bool IsFound(SoftwareInstallState s) =>
            s == SoftwareInstallState.Installed || s == SoftwareInstallState.UpdateAvailable
                                                || s == SoftwareInstallState.NewerThanCatalog;

        /// <summary>
        /// Whitespace runs collapse to one space and the ends are trimmed; null gives "".
        /// </summary>
        private static string Norm(string s) => Spaces.Replace(s ?? "", " ").Trim();

        // Vietnamese or English text by the current UI language.
        private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

        /// <summary>One human sentence for a row's Status column.</summary>
        public static string Describe(SoftwareDetectResult r)
        {
            // A null result reads as unknown.
            string v = r?.InstalledVersion ?? "";
            switch (r?.State ?? SoftwareInstallState.Unknown)
            {
                case SoftwareInstallState.NotInstalled: return L("Chưa cài", "Not installed");
                case SoftwareInstallState.Installed: return v.Length > 0 ? L("Đã cài " + v, "Installed " + v) : L("Đã cài", "Installed");
                case SoftwareInstallState.UpdateAvailable: return L("Đã cài " + v + " - có bản mới hơn", "Installed " + v + " - update available");
                case SoftwareInstallState.NewerThanCatalog: return L("Đã cài " + v + " - mới hơn bản trong danh mục", "Installed " + v + " - newer than catalog");
                default: return L("Không rõ đã cài hay chưa", "Install status unknown");
            }
        }

        /// <summary>
        /// A dotted number counts only when it is not glued to a letter, digit, underscore or dot,
        /// and it needs at least two parts, so "2019" alone is no version.
        /// </summary>
        private static readonly Regex NameVersionRe = new Regex(@"(?<![\w.])v?(\d+(?:\.\d+)+)(?![\w.])",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private static readonly Regex Spaces = new Regex(@"\s+", RegexOptions.CultureInvariant);

        /// <summary>
        /// The version must start the string, with an optional v. "Version 1.2" does not parse, so
        /// CompareVersions returns null for it.
        /// </summary>
        private static readonly Regex LeadingVersion = new Regex(@"^[vV]?(\d+(?:\.\d+)*)", RegexOptions.CultureInvariant);

        private static readonly Regex VcName = new Regex(
            @"^Microsoft Visual C\+\+ (?:(?<y1>20\d\d)(?:-(?<y2>20\d\d))?|(?<v14>v14)) (?:(?<a1>x64|x86|arm64) )?Redistributable"
            + @"(?: \((?<a2>x64|x86|arm64)\)| - (?<a3>x64|x86|arm64)\b)?",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private static readonly Regex PreRelease = new Regex(@"^[-_. ]?(alpha|beta|preview|pre|rc|dev|nightly|canary|insider)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// The whole suffix must be one word plus an optional number. "beta 2 (x64)" does not
        /// match, so such suffixes tie.
        /// </summary>
        private static readonly Regex TagNum = new Regex(@"^[-_. ]?([A-Za-z]+)[-_. ]?(\d*)$", RegexOptions.CultureInvariant);

        private static readonly Regex BuildSuffix = new Regex(
            @"^\s*(?:\(\s*(?:build\s*)?(?<b>\d+)\s*\)|\[\s*(?:build\s*)?(?<b>\d+)\s*\]|build\s*(?<b>\d+)\b)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}
