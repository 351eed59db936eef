using System.IO;

namespace SysInfoWpf.Services;

/// <summary>
/// Backups that only administrators may write (registry exports of the printer repair, the deep
/// uninstaller's undo folders): one folder per area under AppPaths.Common\UndoBackup, inside the
/// admin-only folder that <see cref="SecureDirs"/> guards. A backup is restored only when it lies in
/// its area's folder and no link (reparse point) leads out of it.
/// </summary>
public static class AdminBackupStore
{
    /// <summary>Same name as UninstallUndoStore.AdminRootName.</summary>
    public const string RootName = "UndoBackup";

    /// <summary>Creates when needed and returns AppPaths.Common\UndoBackup\<paramref name="area"/>;
    /// throws when the folder can't be made trusted (not elevated, a link, others may write).</summary>
    public static string Ensure(string area)
    {
        if (!IsValidArea(area)) throw new ArgumentException("invalid backup area", nameof(area));
        string root = SecureDirs.Ensure(RootName)
            ?? throw new UnauthorizedAccessException("the admin backup folder is not trusted");
        var di = new DirectoryInfo(Path.Combine(root, area));
        // The new folder inherits the admin-only rules of its parent.
        if (!di.Exists) di.Create();
        di.Refresh();
        if ((di.Attributes & FileAttributes.ReparsePoint) != 0)
            throw new UnauthorizedAccessException("the backup folder is a link");
        return di.FullName;
    }

    /// <summary>True when <paramref name="dir"/> is a direct child of the area's folder and not a link.</summary>
    public static bool IsTrustedChild(string area, string dir)
    {
        try
        {
            string? areaDir = AreaDir(area);
            if (areaDir == null || string.IsNullOrWhiteSpace(dir)) return false;
            string full = Path.GetFullPath(dir).TrimEnd('\\', '/');
            if (!string.Equals(Path.GetDirectoryName(full), areaDir, StringComparison.OrdinalIgnoreCase)) return false;
            var di = new DirectoryInfo(full);
            return di.Exists && NoLinks(di, areaDir);
        }
        catch (Exception ex) { Diag.Silent("AdminBackupStore.IsTrustedChild", ex); return false; }
    }

    /// <summary>True when <paramref name="file"/> lies inside the area's folder (at any depth) and
    /// neither it nor a folder between it and the area's folder is a link.</summary>
    public static bool IsTrustedFile(string area, string file)
    {
        try
        {
            string? areaDir = AreaDir(area);
            if (areaDir == null || string.IsNullOrWhiteSpace(file)) return false;
            string full = Path.GetFullPath(file);
            if (!full.StartsWith(areaDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return false;
            var fi = new FileInfo(full);
            if (!fi.Exists || (fi.Attributes & FileAttributes.ReparsePoint) != 0) return false;
            return fi.Directory != null && NoLinks(fi.Directory, areaDir);
        }
        catch (Exception ex) { Diag.Silent("AdminBackupStore.IsTrustedFile", ex); return false; }
    }

    private static bool IsValidArea(string area) =>
        !string.IsNullOrWhiteSpace(area) && area.Trim() == area && !area.Contains("..", StringComparison.Ordinal)
        && area.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && area.IndexOfAny(new[] { '\\', '/' }) < 0;

    private static string? AreaDir(string area) =>
        IsValidArea(area) ? Path.GetFullPath(Path.Combine(AppPaths.Common, RootName, area)).TrimEnd('\\', '/') : null;

    /// <summary>Walks from <paramref name="dir"/> up to and including the area's folder: no link on the way.</summary>
    private static bool NoLinks(DirectoryInfo dir, string areaDir)
    {
        for (DirectoryInfo? d = dir; d != null; d = d.Parent)
        {
            if ((d.Attributes & FileAttributes.ReparsePoint) != 0) return false;
            if (string.Equals(d.FullName.TrimEnd('\\', '/'), areaDir, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }
}
