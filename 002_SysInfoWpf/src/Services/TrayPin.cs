using System;
using Microsoft.Win32;

namespace SysInfoWpf.Services;

/// <summary>
/// Manages Windows' own "always show" promotion flag for this program's tray icons in the
/// per-user notification area settings store
/// (HKCU\Control Panel\NotifyIconSettings\&lt;n>\IsPromoted).
/// </summary>
internal static class TrayPin
{
    private const string RootKey = @"Control Panel\NotifyIconSettings";

    /// <summary>Whether the per-user notification area settings store exists and can be opened.</summary>
    public static bool Supported
    {
        get
        {
            // OpenSubKey returns null for a missing key, and an access or security exception is
            // also reported as unsupported rather than thrown.
            try { using var _ = Registry.CurrentUser.OpenSubKey(RootKey); return _ != null; }
            catch (Exception) { return false; }
        }
    }

    /// <summary>
    /// The store can record paths that start with a known-folder token instead of a drive path.
    /// Each token is paired with the local folder it is replaced by.
    /// </summary>
    static readonly (string Token, Environment.SpecialFolder Folder)[] KnownFolders =
    {
        ("{6D809377-6AF0-444B-8957-A3773F02200E}", Environment.SpecialFolder.ProgramFiles),
        ("{7C5A40EF-A0FB-4BFC-874A-C0F2E0B9FA8E}", Environment.SpecialFolder.ProgramFilesX86),
        ("{F38BF404-1D43-42F2-9305-67DE0B28FC23}", Environment.SpecialFolder.Windows),
        ("{1AC14E77-02E7-4E5D-B744-2EB1AE5198B7}", Environment.SpecialFolder.System),
    };
    static string Expand(string p)
    {
        // A null or empty path gives "", which never equals the non-empty process path.
        if (string.IsNullOrEmpty(p)) return "";
        // Known-folder tokens, as the store records them.
        foreach (var (tok, folder) in KnownFolders)
            if (p.StartsWith(tok, StringComparison.OrdinalIgnoreCase))
                return Environment.GetFolderPath(folder) + p[tok.Length..];
        return p;
    }

    /// <summary>Promote our OWN tray icons so the system tray doesn't bury them behind
    /// its "show more" chevron: sets IsPromoted=1 for this executable's entries.
    /// Entry paths are matched either exactly or by filename + immediate parent folder,
    /// since the recorded path can point to another copy of the same executable.
    /// Without <paramref name="force"/>, entries that already carry a promotion value are
    /// left alone. Returns how many promotions (changes) it made.</summary>
    public static int PromoteOwnIcons(bool force)
    {
        int changed = 0;
        try
        {
            var me = Environment.ProcessPath ?? "";
            if (me.Length == 0) return 0;
            var meName = System.IO.Path.GetFileName(me);
            // Only the immediate parent folder's name is kept, e.g. "C:\Tools\Mon\mon.exe" gives
            // "Mon".
            var meDir  = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(me) ?? "");
            // Opened writable because entries are updated below. It is null when the store is
            // absent.
            using var root = Registry.CurrentUser.OpenSubKey(RootKey, writable: true);
            if (root == null) return 0;
            foreach (var name in root.GetSubKeyNames())
            {
                // Each entry has its own try, so one unreadable or locked entry doesn't stop the
                // rest.
                try
                {
                    using var k = root.OpenSubKey(name, writable: true);
                    if (k == null) continue;
                    var exe = Expand(k.GetValue("ExecutablePath") as string);
                    // Only this executable's own entries: exact path, or same file name
                    // inside a folder of the same name.
                    if (!(string.Equals(exe, me,     StringComparison.OrdinalIgnoreCase)
                          || (string.Equals(System.IO.Path.GetFileName(exe), meName, StringComparison.OrdinalIgnoreCase)
                              && string.Equals(System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(exe) ?? ""), meDir, StringComparison.OrdinalIgnoreCase))))
                        continue;
                    var cur = k.GetValue("IsPromoted");
                    // An existing value is kept unless forced; an entry already promoted is skipped.
                    if (!force && cur != null) continue;
                    if (cur is int i && i == 1) continue;
                    // Written as DWord so a later read returns an int and the check above skips
                    // it.
                    k.SetValue("IsPromoted", 1, RegistryValueKind.DWord);
                    changed++;
                }
                catch (Exception ex) { Diag.Silent("SystemTrayService.Catch", ex); }
            }
        }
        catch (Exception ex) { Diag.Silent("TrayPin.Promote", ex); }
        // Changes made before an outer failure are still counted.
        return changed;
    }
}
