/*
 * Finds what an uninstalled program left behind: folders, registry keys and values, services,
 * drivers, scheduled tasks, firewall rules, autostart entries, shortcuts, shell registrations,
 * data folders and Store package data. All file and registry access goes through IDeepFs and
 * IDeepReg, and services, tasks and firewall rules come from a DeepSystemView. Scan first
 * normalizes the target folders and lists the other installed programs through OtherApps, so
 * folders those programs also use drop out of the "removed" set. It then collects candidates
 * through a local Add that keeps the first item per Key, and passes them to Finish for guards,
 * coverage pruning, default checkbox state and sorting. ForcedTarget builds a target from a path
 * the user picked, and NotIn strips items already on an official removal list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SysInfoWpf.Services.Uninstall;

internal static class DeepScanner
{
    /// <summary>
    /// Root labels handed to IDeepReg. Every per-root loop walks all three in this order, while
    /// step 4d queries "HKCU" by name.
    /// </summary>
    private static readonly string[] Roots = { "HKLM64", "HKLM32", "HKCU" };
    /// <summary>
    /// Value lists under each root that step 3e inspects for autostart commands.
    /// </summary>
    private static readonly string[] RunKeys =
    {
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce",
    };
    /// <summary>
    /// Subkeys of SOFTWARE\Classes whose shellex\ContextMenuHandlers are walked in 4c. "*" is
    /// concatenated into the key path as a literal subkey name, not used as a wildcard.
    /// </summary>
    private static readonly string[] ShellexClasses =
        { "*", "Directory", @"Directory\Background", "Folder", "AllFilesystemObjects", "Drive", "lnkfile" };

    public const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    public const string AppPathsKey  = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths";
    public const string FileExtsKey  = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\FileExts";

    /// <summary>
    /// Lists every Uninstall entry under all roots except the target's own key, entries with a
    /// blank DisplayName, and entries whose every path lies inside removedDirs and is gone from
    /// disk. The result decides which folders and keys count as shared, and whether a publisher
    /// folder may go.
    /// </summary>
    public static List<OtherApp> OtherApps(
        DeepTarget t, IDeepFs fs, IDeepReg reg,
        IEnumerable<string> removedDirs, DeepEnv env)
    {
        var apps = new List<OtherApp>();
        foreach (var root in Roots)
        {
            foreach (var kn in reg.SubKeys(root, UninstallKey))
            {
                // Own-key match ignores case. An empty KeyRoot skips that key name under every
                // root; for example, KeyName "Foo" with KeyRoot "" is skipped in HKLM64, HKLM32
                // and HKCU alike.
                if (string.Equals(kn, t.KeyName, StringComparison.OrdinalIgnoreCase) &&
                    (t.KeyRoot.Length == 0 || t.KeyRoot == root))
                    continue;

                var kp = UninstallKey + @"\" + kn;
                var dn = reg.Str(root, kp, "DisplayName") ?? "";
                if (dn.Trim().Length == 0) continue;

                var paths = EntryPaths(reg, root, kp, env);
                // Requiring Count > 0 matters because All on an empty list is true. Without it, an
                // entry with no usable path would be dropped as part of the same program instead
                // of being kept as another app.
                if (paths.Count > 0 && paths.All(p =>
                        DeepMatch.InAny(p, removedDirs) && !fs.FileExists(p) && !fs.DirExists(p)))
                    continue; // belongs to the same program

                apps.Add(new OtherApp(dn, reg.Str(root, kp, "Publisher") ?? "", paths));
            }
        }
        return apps;
    }

    /// <summary>
    /// Collects up to three fully qualified paths, in this order: InstallLocation, the executable
    /// of UninstallString, and the executable of DisplayIcon. Length &gt; 3 rejects bare drive
    /// roots such as "C:\". The two executable paths are also dropped when they lie under the
    /// Windows directory, a test InstallLocation does not get.
    /// </summary>
    private static List<string> EntryPaths(IDeepReg reg, string root, string kp, DeepEnv env)
    {
        var res = new List<string>();
        // The value is trimmed, then unquoted, then stripped of a trailing backslash:
        // "\"C:\App\\\"" becomes "C:\App\" and then "C:\App".
        var il = (reg.Str(root, kp, "InstallLocation") ?? "").Trim().Trim('"');
        if (il.Length > 3 && Path.IsPathFullyQualified(il))
            res.Add(il.TrimEnd('\\'));
        var us = UninstallLogic.ExePart(reg.Str(root, kp, "UninstallString") ?? "");
        if (us.Length > 3 && Path.IsPathFullyQualified(us) && !DeepMatch.InAny(us, new[] { env.WindowsDir }))
            res.Add(us);
        var di = UninstallLogic.ExePart(UninstallLogic.ExeFromIcon(reg.Str(root, kp, "DisplayIcon")) ?? "");
        if (di.Length > 3 && Path.IsPathFullyQualified(di) && !DeepMatch.InAny(di, new[] { env.WindowsDir }))
            res.Add(di);
        return res;
    }

    /// <summary>
    /// A null view is replaced by an empty one, so services, tasks and firewall rules then yield
    /// nothing. dirs, others and removed must be built before any path check, because every
    /// PointsInto match tests against removed.
    /// </summary>
    public static List<DeepItem> Scan(
        DeepTarget t, LeftoverLevel level, DeepEnv env,
        IDeepFs fs, IDeepReg reg, DeepSystemView? sys)
    {
        sys ??= new DeepSystemView();

        var items = new List<DeepItem>();
        // Keys compare case-insensitively and the first Add wins, so an item found by an earlier
        // step keeps its Why and Sure even when a later step finds it again.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Blank entries are discarded. The rest are unquoted and stripped of a trailing backslash,
        // passed through DeepGuard.FolderAllowed, and deduplicated ignoring case.
        var dirs = (t.Dirs ?? new List<string>())
            .Where(d => !string.IsNullOrWhiteSpace(d))
            .Select(d => d.Trim().Trim('"').TrimEnd('\\'))
            .Where(d => DeepGuard.FolderAllowed(d, env, true))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var others = OtherApps(t, fs, reg, dirs, env);
        // removed keeps only the folders no other app shares. Step 1 still lists every dir, and
        // Finish later unchecks the shared ones.
        var removed = dirs.Where(d => DeepGuard.FolderSharedWith(d, others).Length == 0).ToList();

        var names = DeepMatch.Names(t.Name, t.Publisher, dirs, t.MainExe);
        // Every name-based branch below depends on byName. It stays false at level None or when
        // the derived names are not distinctive.
        bool byName = level != LeftoverLevel.None && names.Distinctive;
        // Only the file name is kept: "C:\App\app.exe" gives "app.exe". It is compared against App
        // Paths subkeys, Applications subkeys and OpenWithList data.
        var mainExeName = string.IsNullOrEmpty(t.MainExe) ? "" : Path.GetFileName(t.MainExe);

        void Add(DeepItem? it)
        {
            // A null item, or one whose Key is already in seen, is ignored.
            if (it == null || !seen.Add(it.Key)) return;
            items.Add(it);
        }
        DeepItem Folder(string p, DeepWhy why, bool sure) =>
            new() { Kind = DeepKind.Folder, Path = p.TrimEnd('\\'), Why = why, Sure = sure };

        // === 1) Folders ============================================================
        foreach (var d in dirs)
            if (fs.DirExists(d)) Add(Folder(d, DeepWhy.InstallDir, sure: true));

        // === 2) Registry: own Uninstall key ========================================
        if (t.KeyName.Length > 0)
            foreach (var root in t.KeyRoot.Length > 0
                         ? new[] { t.KeyRoot }
                         : Roots)
            {
                // With KeyRoot empty, each root that still has the key gives its own item.
                if (!reg.Exists(root, UninstallKey + @"\" + t.KeyName)) continue;
                Add(new DeepItem
                {
                    Kind = DeepKind.Registry,
                    Root = root,
                    Path = UninstallKey + @"\" + t.KeyName,
                    Why  = DeepWhy.OwnUninstallKey,
                    Sure = true,
                });
            }

        // === 3) Services / drivers / scheduled tasks ===================================
        bool PointsIntoRemoved(string cmdOrPath)
        {
            // Resolves the command or path to an image through DeepMatch.ImageOf. An empty image,
            // or an empty removed list, never matches.
            var image = DeepMatch.ImageOf(cmdOrPath, env.WindowsDir);
            return image.Length > 0 && DeepMatch.InAny(image, removed);
        }

        // 3a) Services WE created — PointsInto inside target folders:
        //     covers services under any name, sc.exe create included.
        foreach (var s in sys.Services)
        {
            // Matching by image path rather than by name catches services of this program
            // registered under any name.
            if (!PointsIntoRemoved(s.Image)) continue;
            Add(new DeepItem
            {
                Kind   = s.Driver ? DeepKind.Driver : DeepKind.Service,
                Name   = s.Name,
                Target = DeepMatch.ImageOf(s.Image, env.WindowsDir),
                Why    = DeepWhy.PointsInto,
                Sure   = true,
            });
        }

        // 3b) Known services of the target: still registered, image missing
        foreach (var s in t.Services ?? new List<DeepService>())
        {
            var exe = DeepMatch.ImageOf(s.Image, env.WindowsDir);
            // A known target service is reported only if it is still registered under the same
            // name, its image resolves, the file is gone, and the image is not under the Windows
            // directory.
            if (sys.Services.Any(x => string.Equals(x.Name, s.Name, StringComparison.OrdinalIgnoreCase))
                && exe.Length > 0 && !fs.FileExists(exe) && !DeepMatch.InAny(exe, new[] { env.WindowsDir }))
                Add(new DeepItem
                {
                    Kind   = s.Driver ? DeepKind.Driver : DeepKind.Service,
                    Name   = s.Name,
                    Target = exe,
                    Why    = DeepWhy.MissingTarget,
                    Sure   = true,
                });
        }

        // 3c) Scheduled tasks
        foreach (var tk in sys.Tasks)
        {
            var exe = DeepMatch.ImageOf(tk.Command, env.WindowsDir);
            // A path match takes precedence; name matching is tried only when the task's
            // executable is missing.
            if (PointsIntoRemoved(tk.Command))
                Add(new DeepItem { Kind = DeepKind.Task, Name = tk.Name, Target = exe, Why = DeepWhy.PointsInto, Sure = true });
            else if (byName && exe.Length > 0 && !fs.FileExists(exe))
            {
                // Only the last segment of the task path is classified: "\Vendor\App Update" gives
                // "App Update". Exact is sure, AllWords is always unsure, and OneWord is used only
                // at Advanced and is also unsure.
                var h = DeepMatch.Classify(Path.GetFileName(tk.Name.TrimEnd('\\')), names);
                if (h == NameHit.Exact)
                    Add(new DeepItem { Kind = DeepKind.Task, Name = tk.Name, Target = exe, Why = DeepWhy.MissingTarget, Sure = true });
                else if (h == NameHit.AllWords || (h == NameHit.OneWord && level == LeftoverLevel.Advanced))
                    Add(new DeepItem { Kind = DeepKind.Task, Name = tk.Name, Target = exe, Why = h == NameHit.AllWords ? DeepWhy.AllWords : DeepWhy.OneWord });
            }
        }

        // 3d) Firewall rules
        foreach (var r in sys.Firewall)
            if (!string.IsNullOrWhiteSpace(r.App) && PointsIntoRemoved(System.Environment.ExpandEnvironmentVariables(r.App)))
                Add(new DeepItem
                {
                    Kind = DeepKind.Firewall, Name = r.Name, Target = r.App, Why = DeepWhy.PointsInto, Sure = true,
                });

        // 3e) Autostart: own Run/RunOnce values
        foreach (var root in Roots)
            foreach (var key in RunKeys)
                foreach (var val in reg.Values(root, key))
                {
                    // An empty value name, the key's default value, is skipped.
                    if (val.Length == 0) continue;
                    var data = reg.Str(root, key, val) ?? "";
                    var target = DeepMatch.ImageOf(data, env.WindowsDir);
                    // A command inside removed is sure. Otherwise the value name must match the
                    // product exactly and the target file must be gone.
                    if (PointsIntoRemoved(data))
                        Add(new DeepItem
                        {
                            Kind = DeepKind.Startup, Root = root, Path = key, Value = val, Target = target,
                            Why = DeepWhy.PointsInto, Sure = true,
                        });
                    else if (byName && target.Length > 0 && !fs.FileExists(target) && DeepMatch.Classify(val, names) == NameHit.Exact)
                        Add(new DeepItem
                        {
                            Kind = DeepKind.Startup, Root = root, Path = key, Value = val, Target = target,
                            Why = DeepWhy.MissingTarget, Sure = true,
                        });
                }

        // 3f) Shortcuts — .lnk in start menu pointing inside the target folders (MSI leftovers)
        foreach (var transferDir in env.ShortcutRoots)
            foreach (var lnk in fs.Files(transferDir, deep: true))
            {
                // Lowercasing the extension lets ".LNK" match as well.
                if (Path.GetExtension(lnk).ToLowerInvariant() != ".lnk") continue;
                // An unresolvable shortcut becomes "" and fails both branches below.
                var target = fs.ShortcutTarget(lnk) ?? "";
                if (target.Length > 0 && DeepMatch.InAny(target, removed))
                    Add(new DeepItem { Kind = DeepKind.Shortcut, Path = lnk, Target = target, Why = DeepWhy.PointsInto, Sure = true });
                else if (byName && target.Length > 0 && !fs.FileExists(target) && !fs.DirExists(target))
                {
                    // Shortcut names allow only Exact or AllWords, with no OneWord even at
                    // Advanced.
                    var h = DeepMatch.Classify(Path.GetFileNameWithoutExtension(lnk), names);
                    if (h == NameHit.Exact)
                        Add(new DeepItem { Kind = DeepKind.Shortcut, Path = lnk, Target = target, Why = DeepWhy.MissingTarget, Sure = true });
                    else if (h == NameHit.AllWords)
                        Add(new DeepItem { Kind = DeepKind.Shortcut, Path = lnk, Target = target, Why = DeepWhy.AllWords });
                }
            }

        // 3g) App Paths — only own paths (PointsInto), not missing stray ones (false positives)
        foreach (var root in Roots)
            foreach (var kn in reg.SubKeys(root, AppPathsKey))
            {
                var kp = AppPathsKey + @"\" + kn;
                // The empty value name reads the key's default value, which holds the registered
                // executable.
                var defVal = reg.Str(root, kp, "") ?? "";
                var pathVal = reg.Str(root, kp, "Path") ?? "";
                // Trailing semicolons are trimmed before the folder test: "C:\App;" becomes
                // "C:\App".
                bool owned = (PointsIntoRemoved(defVal))
                             || (pathVal.Length > 0 && DeepMatch.InAny(pathVal.TrimEnd(';'), removed));
                // This branch is gated neither by byName nor by level. The subkey name must equal
                // the main exe's file name and its default path must no longer exist.
                bool missingMain = mainExeName.Length > 0
                                   && string.Equals(kn, mainExeName, StringComparison.OrdinalIgnoreCase)
                                   && defVal.Length > 0
                                   && !fs.FileExists(DeepMatch.ImageOf(defVal, env.WindowsDir));
                if (owned || missingMain)
                    Add(new DeepItem
                    {
                        Kind = DeepKind.Registry, Root = root, Path = kp,
                        Target = DeepMatch.ImageOf(defVal, env.WindowsDir),
                        Why = owned ? DeepWhy.PointsInto : DeepWhy.MissingTarget, Sure = true,
                    });
            }

        // === 4) Extras ===============================================================
        if (level != LeftoverLevel.None && removed.Count > 0)
        {
            // 4a) Orphaned Uninstall entries: all their paths lie inside removed folders and are gone
            foreach (var root in Roots)
                foreach (var kn in reg.SubKeys(root, UninstallKey))
                {
                    var kp = UninstallKey + @"\" + kn;
                    // The own key name is skipped under every root, whatever KeyRoot says.
                    if (string.Equals(kn, t.KeyName, StringComparison.OrdinalIgnoreCase)) continue;
                    var paths = EntryPaths(reg, root, kp, env);
                    // This uses the same all-inside-and-gone test as OtherApps, but against
                    // removed. Target shows the first of the entry's paths.
                    if (paths.Count > 0 && paths.All(p => DeepMatch.InAny(p, removed) && !fs.FileExists(p) && !fs.DirExists(p)))
                        Add(new DeepItem
                        {
                            Kind = DeepKind.Registry, Root = root, Path = kp,
                            Target = paths[0], Why = DeepWhy.OrphanUninstallKey, Sure = true,
                        });
                }

            // 4b) CLSID / HKCR Applications / shell\open\command → into target folders
            var ownedClsids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // CLSIDs and ProgIDs collected in 4b feed 4c and 4d, so 4b must run first.
            var ownedProgids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var root in Roots)
            {
                const string classes = @"SOFTWARE\Classes";
                foreach (var kn in reg.SubKeys(root, classes + @"\CLSID"))
                {
                    var kp = classes + @"\CLSID\" + kn;
                    var cmd = reg.Str(root, kp + @"\InprocServer32", "")
                              ?? reg.Str(root, kp + @"\LocalServer32", "")
                              ?? "";
                    if (cmd.Length == 0) cmd = reg.Str(root, kp + @"\LocalServer32", "") ?? "";
                    if (cmd.Length > 0 && PointsIntoRemoved(cmd))
                    {
                        ownedClsids.Add(kn);
                        Add(new DeepItem { Kind = DeepKind.Registry, Root = root, Path = kp, Target = DeepMatch.ImageOf(cmd, env.WindowsDir), Why = DeepWhy.PointsInto, Sure = true });
                    }
                }
                foreach (var kn in reg.SubKeys(root, classes))
                {
                    // Extension keys, "*" and CLSID are skipped here; CLSID is handled in the loop
                    // above.
                    if (kn.StartsWith(".") || kn == "*" ||
                        string.Equals(kn, "CLSID", StringComparison.OrdinalIgnoreCase)) continue;
                    var cmd = reg.Str(root, classes + @"\" + kn + @"\shell\open\command", "") ?? "";
                    if (cmd.Length == 0 || !PointsIntoRemoved(cmd)) continue;
                    // Applications is skipped after the command test so it never enters
                    // ownedProgids; its subkeys get their own loop below.
                    if (string.Equals(kn, "Applications", StringComparison.OrdinalIgnoreCase)) continue;
                    ownedProgids.Add(kn);
                    Add(new DeepItem { Kind = DeepKind.Registry, Root = root, Path = classes + @"\" + kn, Target = DeepMatch.ImageOf(cmd, env.WindowsDir), Why = DeepWhy.PointsInto, Sure = true });
                }
                foreach (var kn in reg.SubKeys(root, classes + @"\Applications"))
                {
                    var cmd = reg.Str(root, classes + @"\Applications\" + kn + @"\shell\open\command", "") ?? "";
                    // A subkey qualifies if its command points into removed, or if its name equals
                    // the main exe and the command's image is gone. Both cases are tagged
                    // PointsInto.
                    if ((cmd.Length > 0 && PointsIntoRemoved(cmd)) ||
                        (mainExeName.Length > 0 && string.Equals(kn, mainExeName, StringComparison.OrdinalIgnoreCase) && cmd.Length > 0 && !fs.FileExists(DeepMatch.ImageOf(cmd, env.WindowsDir))))
                        Add(new DeepItem { Kind = DeepKind.Registry, Root = root, Path = classes + @"\Applications\" + kn, Target = DeepMatch.ImageOf(cmd, env.WindowsDir), Why = DeepWhy.PointsInto, Sure = true });
                }
            }

            // 4c) shellex\ContextMenuHandlers: only references to owned CLSIDs or to the exact product name
            foreach (var root in Roots)
                foreach (var kind in ShellexClasses)
                {
                    var kp = @"SOFTWARE\Classes\" + kind + @"\shellex\ContextMenuHandlers";
                    foreach (var kn in reg.SubKeys(root, kp))
                    {
                        var kpHandler = kp + @"\" + kn;
                        var clsid = (reg.Str(root, kpHandler, "") ?? "").Trim();
                        // The CLSID comes from the handler's default value when it starts with
                        // "{", otherwise from the subkey name if that is in brace form. A subkey
                        // "{1234-...}" with an empty default therefore yields the subkey name.
                        var wantClsid = clsid.StartsWith("{") ? clsid : (kn.StartsWith("{") ? kn : "");
                        // The owned set holds CLSIDs from all roots and compares ignoring case, so
                        // a CLSID owned under one root matches handlers under any root.
                        if (wantClsid.Length > 0 && ownedClsids.Contains(wantClsid))
                        {
                            Add(new DeepItem { Kind = DeepKind.Registry, Root = root, Path = kpHandler, Target = wantClsid, Why = DeepWhy.PointsInto, Sure = true });
                            continue;
                        }
                        // An exact-name handler qualifies only if it has no CLSID or its CLSID key
                        // no longer exists under the same root. It is left unsure.
                        if (byName && DeepMatch.Classify(kn, names) == NameHit.Exact &&
                            (wantClsid.Length == 0 || !reg.Exists(root, @"SOFTWARE\Classes\CLSID\" + wantClsid)))
                            Add(new DeepItem { Kind = DeepKind.Registry, Root = root, Path = kpHandler, Target = wantClsid, Why = DeepWhy.ExactName });
                    }
                }

            // 4d) Open-with associations (OpenWithProgids / OpenWithList) → dead reference
            foreach (var ext in reg.SubKeys("HKCU", FileExtsKey))
            {
                // Only the per-user FileExts tree is read. Its OpenWithProgids value names are
                // matched against owned ProgIDs.
                var kp = FileExtsKey + @"\" + ext + @"\OpenWithProgids";
                foreach (var val in reg.Values("HKCU", kp))
                    if (ownedProgids.Contains(val))
                        Add(new DeepItem { Kind = DeepKind.RegValue, Root = "HKCU", Path = kp, Value = val, Why = DeepWhy.PointsInto, Sure = true });

                // OpenWithList: values naming the own exe
                var kpList = FileExtsKey + @"\" + ext + @"\OpenWithList";
                // OpenWithList is matched on value data, not on the value name, compared ignoring
                // case with the main exe's file name.
                if (mainExeName.Length > 0)
                    foreach (var val in reg.Values("HKCU", kpList))
                        if (string.Equals(reg.Str("HKCU", kpList, val), mainExeName, StringComparison.OrdinalIgnoreCase))
                            Add(new DeepItem { Kind = DeepKind.RegValue, Root = "HKCU", Path = kpList, Value = val, Target = mainExeName, Why = DeepWhy.PointsInto, Sure = true });
            }
            // Enumerating every extension under each root is skipped when no ProgID was claimed.
            if (ownedProgids.Count > 0)
                foreach (var root in Roots)
                    foreach (var ext in reg.SubKeys(root, @"SOFTWARE\Classes").Where(x => x.StartsWith(".")))
                    {
                        var kp = @"SOFTWARE\Classes\" + ext + @"\OpenWithProgids";
                        foreach (var val in reg.Values(root, kp))
                            if (ownedProgids.Contains(val))
                                Add(new DeepItem
                                {
                                    Kind = DeepKind.RegValue, Root = root, Path = kp, Value = val,
                                    Why = DeepWhy.PointsInto, Sure = true,
                                });
                    }
        }

        // === 5) Folders / files / publisher structure in common data folders ============
        if (byName)
            foreach (var parent in env.FolderRoots)
            {
                // Loose files are scanned only in the folder root equal to env.Temp.
                var inTemp = string.Equals(parent, env.Temp, StringComparison.OrdinalIgnoreCase);
                foreach (var d in fs.Dirs(parent))
                {
                    // Exact is sure, AllWords is unsure, and OneWord is used only at Advanced. A
                    // Publisher hit searches one level inside instead of listing the folder
                    // itself.
                    var h = DeepMatch.Classify(Path.GetFileName(d), names);
                    if (h == NameHit.Exact)
                        Add(Folder(d, DeepWhy.ExactName, sure: true));
                    else if (h == NameHit.AllWords)
                        Add(Folder(d, DeepWhy.AllWords, sure: false));
                    else if (h == NameHit.OneWord && level == LeftoverLevel.Advanced)
                        Add(Folder(d, DeepWhy.OneWord, sure: false));
                    else if (h == NameHit.Publisher)
                    {
                        // Publisher folder (Program Files\Company): only specific names inside
                        // (version folders, product of the same company) — NEVER delete other
                        // products' folders under the publisher.
                        foreach (var c in fs.Dirs(d))
                        {
                            // Inside a publisher folder, Exact children are sure and AllWords or
                            // Advanced-only OneWord children are unsure.
                            var ch = DeepMatch.Classify(Path.GetFileName(c), names);
                            if (ch == NameHit.Exact)
                                Add(Folder(c, DeepWhy.UnderPublisher, sure: true));
                            else if (ch == NameHit.AllWords || (ch == NameHit.OneWord && level == LeftoverLevel.Advanced))
                                Add(Folder(c, ch == NameHit.AllWords ? DeepWhy.AllWords : DeepWhy.OneWord, sure: false));
                        }
                        // Empty leftover (versions already deleted) + Advanced: publisher folder itself — only if no other product lives inside
                        if (level == LeftoverLevel.Advanced
                            && !others.Any(o => DeepMatch.Norm(DeepMatch.CleanPublisher(o.Publisher)) == DeepMatch.Norm(names.Publisher)))
                            Add(Folder(d, DeepWhy.PublisherFolder, sure: false));
                    }
                }

                // Loose files (temp): exact product name or all of its words only
                if (inTemp)
                    foreach (var f in fs.Files(parent, deep: false))
                    {
                        // The extension is removed before classifying: "AppSetup.log" is
                        // classified as "AppSetup". Only an Exact match is sure.
                        var h = DeepMatch.Classify(Path.GetFileNameWithoutExtension(f), names);
                        if (h == NameHit.Exact || h == NameHit.AllWords)
                            Add(new DeepItem { Kind = DeepKind.File, Path = f, Why = h == NameHit.Exact ? DeepWhy.ExactName : DeepWhy.AllWords, Sure = h == NameHit.Exact });
                    }
            }

        // === 6) Registry ==========================================================================
        if (byName)
            foreach (var root in Roots)
            {
                foreach (var kn in reg.SubKeys(root, @"SOFTWARE"))
                {
                    // A blocked name goes on only when it equals the publisher name, ignoring
                    // case. Unless Classify returns Exact, AllWords or OneWord at Advanced, it
                    // then takes the publisher branch below.
                    if (LeftoverRules.Blocked.Contains(kn) &&
                        !string.Equals(kn, names.Publisher, StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Microsoft and Classes are never scanned by name here.
                    if (string.Equals(kn, "Microsoft", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(kn, "Classes", StringComparison.OrdinalIgnoreCase))
                        continue;

                    var h = DeepMatch.Classify(kn, names);
                    var kp = @"SOFTWARE\" + kn;
                    // Builds a registry item under the root of the current loop.
                    DeepItem Key(string path, DeepWhy why, bool sure) =>
                        new() { Kind = DeepKind.Registry, Root = root, Path = path, Why = why, Sure = sure };

                    if (h == NameHit.Exact)
                        Add(Key(kp, DeepWhy.ExactName, true));
                    else if (h == NameHit.AllWords)
                        Add(Key(kp, DeepWhy.AllWords, false));
                    else if (h == NameHit.OneWord && level == LeftoverLevel.Advanced)
                        Add(Key(kp, DeepWhy.OneWord, false));
                    else if (h == NameHit.Publisher || LeftoverRules.Blocked.Contains(kn))
                    {
                        // Publisher key (or blacklisted like ODBC/WOW6432Node):
                        // only its product keys with an exact or all-words name.
                        foreach (var c in reg.SubKeys(root, kp))
                        {
                            // Child keys allow only Exact, which is sure, or AllWords, which is
                            // unsure.
                            var ch = DeepMatch.Classify(c, names);
                            if (ch == NameHit.Exact)
                                Add(Key(kp + @"\" + c, DeepWhy.UnderPublisher, true));
                            else if (ch == NameHit.AllWords)
                                Add(Key(kp + @"\" + c, DeepWhy.AllWords, false));
                        }
                        // The publisher key itself is added only at Advanced and only for a real
                        // Publisher hit, and it is unsure.
                        if (h == NameHit.Publisher && level == LeftoverLevel.Advanced)
                            Add(Key(kp, DeepWhy.PublisherFolder, false));
                    }
                }
            }

        // === 7) Microsoft Store / packaged apps (data folders only) ==
        if (!string.IsNullOrWhiteSpace(t.StoreFamily) && env.Packages.Length > 0)
        {
            // The family name is trimmed and joined to the Packages folder. The result is added
            // only if it exists, and it is sure.
            var pkg = Path.Combine(env.Packages, t.StoreFamily.Trim());
            if (fs.DirExists(pkg)) Add(Folder(pkg, DeepWhy.StorePackageData, sure: true));
        }

        return Finish(items, env, others, removed);
    }

    // === Post-processing: guards + scoring + sorting ==============================

    private static List<DeepItem> Finish(List<DeepItem> items, DeepEnv env, List<OtherApp> others, List<string> removed)
    {
        // Names of the service and driver items found here. They are handed to DeepGuard.Allowed
        // with each item.
        var own = new HashSet<string>(
            items.Where(i => i.Kind is DeepKind.Service or DeepKind.Driver).Select(i => i.Name),
            StringComparer.OrdinalIgnoreCase);

        // 1) Guards — NOT ONE undeletable/external item passes through
        var res = items.Where(i => DeepGuard.Allowed(i, env, own)).ToList();

        // 2) Covered by a folder being deleted → leftover file/shortcut inside it
        var folders = res.Where(i => i.Kind == DeepKind.Folder && i.Sure).Select(i => i.Path).ToList();
        // Items of other kinds always stay. A folder, shortcut or file is dropped when it lies
        // inside a sure folder that passed the guards, since deleting that folder takes it too.
        res = res.Where(i => (i.Kind is DeepKind.Folder or DeepKind.Shortcut or DeepKind.File)
                             is false || !folders.Any(f => LeftoverRules.Inside(i.Path, f))).ToList();

        // 3) Guard / checkbox default / labels
        foreach (var i in res)
        {
            if (i.Kind == DeepKind.Folder)
            {
                i.SharedWith = DeepGuard.FolderSharedWith(i.Path, others);
                var cat = LeftoverRules.Classify(i.Path);
                // A Personal classification is not applied to Store package data folders.
                i.Personal = cat == LeftoverCategory.Personal && i.Why != DeepWhy.StorePackageData;
            }
            else if (i.Kind == DeepKind.Registry
                     && i.Why is not DeepWhy.PointsInto and not DeepWhy.OwnUninstallKey
                        and not DeepWhy.OrphanUninstallKey)
            {
                // Only registry items found by name get a shared-key check. References, the own
                // key and orphan keys keep whatever SharedWith they already hold.
                i.SharedWith = DeepGuard.KeySharedWith(i.Path, others);
            }

            // Checkbox = very sure verdict: a missing-target reference OR an exact product name;
            // anything that needs judgment → unchecked by default, user decides
            if (i.SharedWith.Length > 0) i.Sure = false;
            // Sharing first clears Sure. An item ends up checked only when it is sure, not
            // personal and not shared.
            i.Checked = i.Sure && !i.Personal && i.SharedWith.Length == 0;
        }

        // Sorts by the Kind enum order, then by Display ignoring case.
        return res.OrderBy(i => i.Kind).ThenBy(i => i.Display, StringComparer.OrdinalIgnoreCase).ToList();
    }

    // === Verification: take into account what remains after official removal ===========

    /// <summary>
    /// Builds a forced target from a file or folder the user picked.
    /// </summary>
    public static DeepTarget ForcedTarget(string pickedPath, bool isFile, string? productName, string? company, DeepEnv env)
    {
        var p = (pickedPath ?? "").Trim().Trim('"').TrimEnd('\\');
        // A picked file stands for its parent directory. A picked folder is used as is.
        var folder = isFile ? Path.GetDirectoryName(p) ?? "" : p;
        // Picking a file inside a folder like `logs` returns the real product folder one level higher
        if (isFile && LeftoverRules.Blocked.Contains(Path.GetFileName(folder)))
            folder = Path.GetDirectoryName(folder) ?? folder;

        // With no product name given, the last segment of the folder is used: "C:\Tools\App" gives
        // "App".
        var name = !string.IsNullOrWhiteSpace(productName) ? productName.Trim() : Path.GetFileName(folder);
        // If FolderAllowed rejects the folder, Dirs is empty and Scan can match by name only.
        return new DeepTarget
        {
            Name      = name,
            Publisher = company ?? "",
            MainExe   = isFile ? p : "",
            // The folder the user picked and chose product details for: every leftover belongs to this program
            Forced    = true,
            Dirs      = DeepGuard.FolderAllowed(folder, env, true) ? new List<string> { folder } : new(),
        };
    }

    /// <param name="deep">Deep leftover list</param>
    /// <param name="existing">Items in the official removal list (kind + already-deleted path)</param>
    public static List<DeepItem> NotIn(IEnumerable<DeepItem> deep,
                                       IEnumerable<(DeepKind kind, string path)>? existing)
    {
        // A null list counts as empty. Folder paths and keys are compared without a trailing
        // backslash.
        var ex = (existing ?? Enumerable.Empty<(DeepKind, string)>()).ToList();
        var exFolders = ex.Where(e => e.kind == DeepKind.Folder).Select(e => e.path.TrimEnd('\\')).ToList();
        var exKeys = new HashSet<string>(
            ex.Select(e => e.kind + "|" + e.path.TrimEnd('\\')), StringComparer.OrdinalIgnoreCase);

        return deep.Where(d =>
        {
            // Registry items are keyed as Root|Path, services, drivers and tasks by Name, and
            // everything else by Path. Existing entries must use the same form to match.
            var path = d.Kind == DeepKind.Registry ? d.Root + "|" + d.Path
                     : d.Kind is DeepKind.Service or DeepKind.Driver ? d.Name  // Driver↔Service same item
                     : d.Kind == DeepKind.Task ? d.Name : d.Path;
            // A deep Driver is looked up as a Service: a Driver "FooSvc" is removed by an existing
            // (Service, "FooSvc").
            var kind = d.Kind == DeepKind.Driver ? DeepKind.Service : d.Kind;
            if (exKeys.Contains(kind + "|" + path.TrimEnd('\\'))) return false;

            // Folder deeper deletion: already covered if the same or a parent folder is in the list
            if (d.Kind is DeepKind.Folder or DeepKind.Shortcut or DeepKind.File
                && exFolders.Any(f => string.Equals(f, d.Path.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
                                      || LeftoverRules.Inside(d.Path, f)))
                return false;

            // Kept only when no exact key and no existing folder covers the item.
            return true;
        }).ToList();
    }
}
