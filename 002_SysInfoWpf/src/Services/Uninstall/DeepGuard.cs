/*
 * Decides whether each leftover found by the deep scan may be offered for deletion, and refuses
 * anything that does not pass. Allowed dispatches on the item's kind to a folder, file,
 * registry-key, registry-value, service, task or firewall check. Folder and file checks first run
 * Forbidden against the system locations in DeepEnv, then require the path to lie under one of
 * env.AllowedRoots. Registry checks split the key into segments with Segs and accept only a few
 * exact key shapes under HKLM64, HKLM32 or HKCU. FolderSharedWith and KeySharedWith separately
 * name another installed program that shares a path or key, returning "" when there is none.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using SysInfoWpf.Services.SoftwareCenter;

namespace SysInfoWpf.Services.Uninstall
{
    // “איך מוחקים בלי לעשות טעויות”: כלל אחד מרכזי לכל סוג פריט, מול כל השורשים שמותר להיות לו.
    // ברירת המחדל כאן היא סירוב. פריט שנכנס מחקר אבל לא עובר את הכלל, פשוט לא מוצג.
    internal static class DeepGuard
    {
        /// <summary>
        /// Null becomes "", then surrounding whitespace, quotes and trailing backslashes are
        /// removed, so a value such as "C:\App\" (with quotes) becomes C:\App, and C:\ becomes C:.
        /// </summary>
        private static string T(string p) => (p ?? "").Trim().Trim('"').TrimEnd('\\');
        /// <summary>
        /// An empty or null side never compares equal, so a DeepEnv directory that is not set can
        /// never match a path.
        /// </summary>
        private static bool Same(string a, string b) =>
            !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b) &&
            string.Equals(T(a), T(b), StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// True when p equals dir or lies beneath it; an empty dir yields false.
        /// </summary>
        private static bool InOrSame(string p, string dir) => !string.IsNullOrEmpty(dir) && (Same(p, dir) || LeftoverRules.Inside(T(p), T(dir)));

        // האם זו תיקיה שאסור לגעת בה, ולא משנה מי ביקש
        public static bool Forbidden(string path, DeepEnv env)
        {
            // True means the path must never be deleted; it is checked before any root or name
            // rule.
            string p = T(path);
            // Rejects relative paths and very short ones such as "C:" (what C:\ becomes after T).
            if (p.Length < 4 || !Path.IsPathFullyQualified(p)) return true;        // נתיב קצר או יחסי
            // Catches roots that survive the length test, such as a UNC share root \\server\share,
            // whose GetPathRoot is the path itself.
            if (Same(p, Path.GetPathRoot(p))) return true;                         // שורש כונן
            if (InOrSame(p, env.WindowsDir)) return true;
            // The Common Files folders themselves are protected, and so is everything in or under
            // their Microsoft Shared subfolder; their other subfolders pass this step.
            foreach (string d in new[] { env.CommonFiles, env.CommonFilesX86 })
                if (!string.IsNullOrEmpty(d) && (Same(p, d) ||
                    InOrSame(p, Path.Combine(d, "Microsoft Shared")) || InOrSame(p, Path.Combine(d, "microsoft shared")))) return true;
            // Protects this program's own folder, its contents and every folder above it, so
            // deleting a parent can't remove the running program.
            if (!string.IsNullOrEmpty(env.SelfDir) && (InOrSame(p, env.SelfDir) || LeftoverRules.Inside(T(env.SelfDir), p))) return true;
            // The profile itself and its parent (for example C:\Users) are refused, but folders
            // inside the profile are not refused here.
            if (!string.IsNullOrEmpty(env.UserProfile))
            {
                // הפרופיל עצמו ותיקיית האב שלו
                if (Same(p, env.UserProfile) || Same(p, Path.GetDirectoryName(T(env.UserProfile)))) return true;
            }
            // A root itself is refused, while its contents are not: C:\Program Files is forbidden,
            // C:\Program Files\Foo passes this line.
            if (env.AllowedRoots.Concat(new[] { env.ProgramFiles, env.ProgramFilesX86, env.ProgramData,
                    env.AppData, env.LocalAppData, env.StartMenu, env.CommonStartMenu })
                .Any(r => Same(p, r))) return true;                                // השורשים עצמם
            // תיקיה שמכילה את הפרופיל או את אחד השורשים
            if (!string.IsNullOrEmpty(env.UserProfile) && LeftoverRules.Inside(T(env.UserProfile), p)) return true;
            // Refuses a folder that encloses an allowed root; for example, if AppData\Roaming is a
            // root, the AppData folder that holds it is forbidden.
            if (env.AllowedRoots.Any(r => LeftoverRules.Inside(T(r), p))) return true;
            // Passing here only means not forbidden; callers still demand an enclosing allowed
            // root.
            return false;
        }
        // האם מותר למחוק תיקיה: חייבת להיות מתחת לאחד השורשים, לא לגעת בשמות שלא-שלנו.
        // installDir: התיקיה של התוכנה עצמה, מותר גם כשהיא ישירות תחת השורש.
        public static bool FolderAllowed(string path, DeepEnv env, bool installDir = false)
        {
            // Runs Forbidden again on the normalized path, so Allowed callers need no separate
            // check.
            string p = T(path);
            if (Forbidden(p, env)) return false;
            // The longest matching root wins, so when roots nest, the nearest enclosing one
            // decides the rules below.
            string root = env.AllowedRoots
                .Where(r => LeftoverRules.Inside(p, T(r)))
                .OrderByDescending(r => r.Length).FirstOrDefault();
            // A path under no allowed root is refused.
            if (root == null) return false;
            string leaf = Path.GetFileName(p);
            // A path with no last segment, or one with invalid file-name characters, is refused.
            if (leaf.Length == 0 || leaf.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return false;

            // direct means the parent is the root: with root C:\Program Files, C:\Program
            // Files\Foo is direct and C:\Program Files\Foo\Bar is not. Under the Packages root
            // only direct children are allowed, with an underscore and without a Microsoft.Windows
            // prefix; that branch returns before DenyLeaf, so DenyLeaf does not apply there.
            bool direct = string.Equals(Path.GetDirectoryName(p)?.TrimEnd('\\'), T(root), StringComparison.OrdinalIgnoreCase);
            // Packages: רק תיקיה של חבילה (שם_מזהה) ולא משהו של Microsoft
            if (Same(root, env.Packages))
                return direct && leaf.Contains('_') && !leaf.StartsWith("Microsoft.Windows", StringComparison.OrdinalIgnoreCase);

            // תיקיות מערכת ותיקיות משותפות: לא נוגעים.
            if (DenyLeaf.Contains(leaf)) return false;

            // תיקיה *ישירה* תחת השורש עם שם חסום או של Microsoft/Windows: לא נוגעים.
            if (direct && !installDir)
            {
                // LeftoverRules.Blocked and the Microsoft/Windows prefix rule apply only to direct
                // children that are not the install dir; DenyLeaf above applies at any depth.
                if (LeftoverRules.Blocked.Contains(leaf)) return false;
                if (leaf.StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase) ||
                    leaf.StartsWith("Windows", StringComparison.OrdinalIgnoreCase)) return false;
            }
            // Deeper folders pass once they avoid the forbidden list and DenyLeaf.
            return true;
        }
        /// <summary>
        /// Unlike FolderAllowed, any enclosing root is enough here; the root is not used for
        /// further rules.
        /// </summary>
        public static bool FileAllowed(string path, DeepEnv env)
        {
            string p = T(path);
            if (Forbidden(p, env)) return false;
            if (!env.AllowedRoots.Any(r => LeftoverRules.Inside(p, T(r)))) return false;
            // The extension is lowercased, so ".LNK" matches below; a file with no extension gets
            // "".
            string ext = Path.GetExtension(p).ToLowerInvariant();
            // Inside a shortcut root (Start Menu) only .lnk and .url files are allowed; an
            // extensionless file there is refused.
            if (env.ShortcutRoots.Any(r => LeftoverRules.Inside(p, T(r))) && ext is not (".lnk" or ".url")) return false;  // בתפריט התחלה רק קיצורים
            // Driver files are refused as files at any location; drivers go through the
            // Service/Driver kinds instead.
            if (ext == ".sys") return false;                                       // drivers הם Service
            return true;
        }
        /// <summary>
        /// Folder names refused at any depth under every root except Packages, compared
        /// case-insensitively.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> DenyLeaf =
            new(StringComparer.OrdinalIgnoreCase)
            {
                "WindowsApps", "ModifiableWindowsApps", "Windows Defender", "Windows Defender Advanced Threat Protection",
                "Windows Security", "Windows NT", "Windows Mail", "Windows Media Player", "Windows Photo Viewer",
                "Windows Sidebar", "WindowsPowerShell", "Internet Explorer", "Common Files", "dotnet", "MSBuild",
                "Reference Assemblies", "Microsoft Shared", "Package Cache", "Packages", "Programs", "Microsoft",
                "Windows", "Temp", "Uninstall Information", "Application Data", "Start Menu", "Desktop", "Documents",
                "Downloads", "Pictures", "Music", "Videos", "OneDrive", "Default", "Public", "All Users",
                "SystemApps", "Crashpad", "D3DSCache", "History", "INetCache", "PackageManagement", "Comms",
                "ConnectedDevicesPlatform", "Publishers",
            };
        // ---- שירותים ---------------------------------------------------------
        // שירותים שליבת המערכת ולא מוצעים למחיקה אף פעם (גם אם נמצאו בחיפוש)
        private static readonly System.Collections.Generic.HashSet<string> ProtectedServices =
            new(StringComparer.OrdinalIgnoreCase)
            {
                "WinDefend", "WdNisSvc", "WdNisDrv", "WdFilter", "WdBoot", "Sense", "SecurityHealthService",
                "wscsvc", "mpssvc", "BFE", "EventLog", "RpcSs", "RpcEptMapper", "DcomLaunch", "LSM", "Schedule",
                "Winmgmt", "TrustedInstaller", "msiserver", "wuauserv", "BITS", "CryptSvc", "Dhcp", "Dnscache",
                "nsi", "Tcpip", "AFD", "Netlogon", "SamSs", "PlugPlay", "Power", "ProfSvc", "Themes", "AudioSrv",
                "AudioEndpointBuilder", "W32Time", "WSearch", "Spooler", "LanmanServer", "LanmanWorkstation",
                "VaultSvc", "KeyIso", "gpsvc", "UserManager", "CoreMessagingRegistrar", "StateRepository",
                "AppXSvc", "ClipSVC", "wlidsvc",
            };

        /// <summary>שם שירות תקין, בלי לוכסנים, ולא שירות מערכת מוגן.</summary>
        public static bool ServiceAllowed(string name) =>
            !string.IsNullOrWhiteSpace(name) && name.IndexOfAny(new char[] { '\\', '/' }) < 0
                && !ProtectedServices.Contains(name.Trim());

        /// <summary>משימה מתוזמנת: לא של Microsoft ובלי "..".</summary>
        public static bool TaskAllowed(string name)
        {
            // Refuses names of one character or less, anything in the Microsoft task folder with
            // or without a leading backslash, and any "..": \Microsoft\Windows\Defrag is refused,
            // \Vendor\Updater passes.
            string n = (name ?? "").Trim();
            return n.Length > 1 && !n.StartsWith("\\Microsoft\\", StringComparison.OrdinalIgnoreCase)
                && !n.StartsWith("Microsoft\\", StringComparison.OrdinalIgnoreCase) && !n.Contains("..");
        }

        // ---- Registry --------------------------------------------------------
        /// <summary>{GUID} בלבד.</summary>
        private static readonly System.Text.RegularExpressions.Regex GuidKey = new(
            @"^\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\}$",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        // מחלקות משותפות תחת Classes שאסור למחוק.
        private static readonly System.Collections.Generic.HashSet<string> ProtectedClasses =
            new(StringComparer.OrdinalIgnoreCase)
            {
                "*", "CLSID", "Interface", "TypeLib", "AppID", "Directory", "Folder", "Drive", "AllFilesystemObjects",
                "exefile", "lnkfile", "batfile", "cmdfile", "comfile", "dllfile", "txtfile", "htmlfile", "http",
                "https", "ftp", "mailto", "Unknown", "SystemFileAssociations", "Applications", "Installer",
                "Local Settings", "MIME", "PROTOCOLS", "Wow6432Node", "WOW6432Node", "regedit", "Msi.Package",
                "Msi.Patch", "inffile", "jsfile", "vbsfile", "Paint.Picture", "giffile", "jpegfile", "pngfile",
                "InternetShortcut", "ShellEx", "DesktopBackground", "Network", "Printers", "CompressedFolder",
                "SearchFolder", "Microsoft.PowerShellScript.1",
            };

        /// <summary>
        /// Forward slashes become backslashes and empty segments are dropped, so SOFTWARE\Vendor\
        /// and /SOFTWARE//Vendor both give [SOFTWARE, Vendor]; null gives an empty array.
        /// </summary>
        private static string[] Segs(string path) => (path ?? "").Replace('/', '\\').Trim('\\')
            .Split('\\', StringSplitOptions.RemoveEmptyEntries);
        private static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Dots and plus signs are swapped for x only for the LeftoverRules.OkName test, so a
        /// dotted ProgID like Vendor.Doc.1 is not refused for its dots; extensions, protected shell
        /// classes and Microsoft., Windows. and ms- names are refused.
        /// </summary>
        private static bool ProgIdOk(string id) =>
            LeftoverRules.OkName(id.Replace(".", "x").Replace("+", "x")) && !id.StartsWith(".")
            && !ProtectedClasses.Contains(id) && !id.StartsWith("Microsoft.", StringComparison.OrdinalIgnoreCase)
            && !id.StartsWith("Windows.", StringComparison.OrdinalIgnoreCase) && !id.StartsWith("ms-", StringComparison.OrdinalIgnoreCase);

        /// <summary>מפתח שמותר למחוק.</summary>
        public static bool RegKeyAllowed(string root, string path, System.Collections.Generic.ICollection<string> ownServices = null)
        {
            // The 32-bit view is chosen by the HKLM32 label, which is why the next line refuses
            // any path that names WOW6432Node itself.
            if (root is not ("HKLM64" or "HKLM32" or "HKCU")) return false;
            string[] s = Segs(path);
            // At least two segments are needed, and "." or ".." segments are refused.
            if (s.Length < 2 || s.Any(x => Eq(x, "WOW6432Node") || x is "." or "..")) return false;
            // Under SYSTEM only HKLM keys of exactly SYSTEM\CurrentControlSet\Services\<name>
            // qualify, and only for a permitted service listed in ownServices; with ownServices
            // null the answer is always false.
            if (Eq(s[0], "SYSTEM"))
                return root != "HKCU" && s.Length == 4 && Eq(s[1], "CurrentControlSet") && Eq(s[2], "Services")
                    && ServiceAllowed(s[3]) && ownServices != null && ownServices.Any(o => Eq(o, s[3]));
            if (!Eq(s[0], "SOFTWARE")) return false;
            // Under SOFTWARE\Microsoft nothing qualifies except the two six-segment shapes below.
            if (Eq(s[1], "Microsoft"))
            {
                if (s.Length == 6 && Eq(s[2], "Windows") && Eq(s[3], "CurrentVersion"))
                {
                    // A six-segment Uninstall subkey qualifies whenever its name is not blank.
                    if (Eq(s[4], "Uninstall")) return s[5].Trim().Length > 0;
                    // For App Paths\foo.exe the name must end in .exe and be longer than 4, so a
                    // key named just ".exe" is refused.
                    if (Eq(s[4], "App Paths")) return s[5].EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && s[5].Length > 4;
                }
                return false;
            }
            if (Eq(s[1], "Classes"))
            {
                // Only an exact {GUID} directly under CLSID qualifies, never CLSID itself.
                if (s.Length == 4 && Eq(s[2], "CLSID")) return GuidKey.IsMatch(s[3]);
                if (s.Length == 4 && Eq(s[2], "Applications")) return s[3].EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && s[3].Length > 4;
                // A context-menu handler such as
                // SOFTWARE\Classes\*\shellex\ContextMenuHandlers\Foo (6 segments) is tested before
                // the ProgID rule, so it qualifies even though "*" is a protected class.
                if (s.Length >= 6 && Eq(s[s.Length - 2], "ContextMenuHandlers") && Eq(s[s.Length - 3], "shellex"))
                    return s[s.Length - 1].Trim().Length > 0;
                // Otherwise only a top-level ProgID key (SOFTWARE\Classes\<id>) can qualify.
                return s.Length == 3 && ProgIdOk(s[2]);
            }
            // A blocked name refuses SOFTWARE\<name> but not its deeper subkey, which the lines
            // below still test.
            if (LeftoverRules.Blocked.Contains(s[1]) && s.Length == 2) return false;
            if (Eq(s[1], "Policies") || Eq(s[1], "Classes") || Eq(s[1], "Clients")
                || Eq(s[1], "RegisteredApplications") || Eq(s[1], "Wow6432Node")) return false;
            // Only SOFTWARE\Vendor or SOFTWARE\Vendor\Product qualify here; deeper keys are
            // refused.
            if (s.Length > 3) return false;
            // Each segment after SOFTWARE needs at least 2 non-blank characters and no invalid
            // file-name characters.
            return s.Skip(1).All(x => x.Trim().Length >= 2 && x.IndexOfAny(Path.GetInvalidFileNameChars()) < 0);
        }

        /// <summary>ערך שמותר למחוק: Run/RunOnce, OpenWithProgids/OpenWithList של סיומת.</summary>
        public static bool RegValueAllowed(string root, string path, string value)
        {
            // An empty value name (the key's default value) and MRUList are never deleted.
            if (root is not ("HKLM64" or "HKLM32" or "HKCU") || string.IsNullOrEmpty(value)
                || Eq(value, "MRUList")) return false;
            string[] s = Segs(path);
            // Run and RunOnce values under SOFTWARE\Microsoft\Windows\CurrentVersion qualify in
            // all three roots.
            if (s.Length == 5 && Eq(s[0], "SOFTWARE") && Eq(s[1], "Microsoft") && Eq(s[2], "Windows") && Eq(s[3], "CurrentVersion")
                && (Eq(s[4], "Run") || Eq(s[4], "RunOnce"))) return true;
            // Per-extension OpenWithProgids/OpenWithList entries in Explorer's FileExts, exactly 8
            // segments with a dotted extension segment.
            if (s.Length == 8 && Eq(s[0], "SOFTWARE") && Eq(s[1], "Microsoft") && Eq(s[2], "Windows") && Eq(s[3], "CurrentVersion")
                && Eq(s[4], "Explorer") && Eq(s[5], "FileExts") && s[6].StartsWith(".")
                && (Eq(s[7], "OpenWithProgids") || Eq(s[7], "OpenWithList")))
                return true;
            // SOFTWARE\Classes\.ext\OpenWithProgids values qualify as well.
            if (s.Length == 4 && Eq(s[0], "SOFTWARE") && Eq(s[1], "Classes") && s[2].StartsWith(".") && Eq(s[3], "OpenWithProgids"))
                return true;
            return false;
        }

        public static bool Allowed(DeepItem it, DeepEnv env,
            System.Collections.Generic.ICollection<string> ownServices = null)
        {
            // A null item is refused.
            if (it == null) return false;
            // A folder item gets the install-dir exemption only when Why is InstallDir. Services
            // and drivers must have a permitted name and a target outside the Windows dir unless
            // Why is MissingTarget. Firewall rules need a name and a target outside the Windows
            // dir. Unknown kinds fall to false.
            return it.Kind switch
            {
                DeepKind.Folder => FolderAllowed(it.Path, env, it.Why == DeepWhy.InstallDir),
                DeepKind.Shortcut or DeepKind.File => FileAllowed(it.Path, env),
                DeepKind.Registry => RegKeyAllowed(it.Root, it.Path, ownServices),
                DeepKind.Startup or DeepKind.RegValue => RegValueAllowed(it.Root, it.Path, it.Value),
                DeepKind.Service or DeepKind.Driver =>
                    ServiceAllowed(it.Name) && (it.Why == DeepWhy.MissingTarget || !InOrSame(it.Target, env.WindowsDir)),
                DeepKind.Task => TaskAllowed(it.Name),
                DeepKind.Firewall => !string.IsNullOrWhiteSpace(it.Name) && !string.IsNullOrWhiteSpace(it.Target) && !InOrSame(it.Target, env.WindowsDir),
                _ => false,
            };
        }

        /// <summary>האם הנתיב שייך גם לתוכנה אחרת. מחזיר את שמה של התוכנה ההיא, או ריק.</summary>
        public static string FolderSharedWith(string path, System.Collections.Generic.IEnumerable<OtherApp> others)
        {
            // Returns the first other program with any path equal to p, inside it, or enclosing
            // it; null lists are treated as empty.
            string p = T(path);
            foreach (var o in others ?? Enumerable.Empty<OtherApp>())
                foreach (string raw in o.Paths ?? Array.Empty<string>())
                {
                    // Entries shorter than 4 characters after T are skipped, so an entry like C:\
                    // (C: after T) is not compared.
                    string t = T(raw); if (t.Length < 4) continue;
                    if (Same(p, t) || LeftoverRules.Inside(t, p) || LeftoverRules.Inside(p, t)) return o.Name;
                }
            return "";
        }

        /// <summary>מפתח תחת Software שהשם שלו (או של היוצר) שייך לתוכנה אחרת. מחזיר את שמה, או ריק.</summary>
        public static string KeySharedWith(string path, System.Collections.Generic.IEnumerable<OtherApp> others)
        {
            // Only SOFTWARE keys outside Microsoft and Classes are compared; everything else
            // returns "".
            string[] s = Segs(path);
            if (s.Length < 2 || !Eq(s[0], "SOFTWARE") || Eq(s[1], "Microsoft") || Eq(s[1], "Classes")) return "";
            foreach (var o in others ?? Enumerable.Empty<OtherApp>())
            {
                // The other program's publisher and name are cleaned the same way as the scanned
                // names, so Acme Corp. is compared as Acme.
                string pub = DeepMatch.Norm(DeepMatch.CleanPublisher(o.Publisher));
                string name = DeepMatch.Norm(DeepMatch.Clean(o.Name));
                // A two-segment key matches a publisher or product name of at least 3 normalized
                // characters; a three-segment key is compared by its product segment only.
                if (s.Length == 2 && pub.Length >= 3 && DeepMatch.Norm(s[1]) == pub) return o.Name;
                if (s.Length == 2 && name.Length >= 3 && DeepMatch.Norm(s[1]) == name) return o.Name;
                if (s.Length == 3 && name.Length >= 3 && DeepMatch.Norm(s[2]) == name) return o.Name;
            }
            return "";
        }
    }
}
