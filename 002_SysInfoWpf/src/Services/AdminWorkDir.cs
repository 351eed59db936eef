using System.IO;
using System.Security.AccessControl;

namespace SysInfoWpf.Services;

/// <summary>Working directories for elevated tasks under the common data folder, writable only by
/// administrators.</summary>
internal static class AdminWorkDir
{
    public static string Under(string name) => Path.Combine(AppPaths.Common, name);

    /// <summary>Creates the directory. When elevated, missing parts get an admin-only ACL, reparse points are
    /// refused, untrusted parts under the common folder get that ACL, and the whole chain must then be
    /// trusted.</summary>
    public static bool Ensure(string dir)
    {
        try
        {
            // Resolves relative paths and ".." before the chain is built.
            var resolved = Path.GetFullPath(dir);
            if (!ElevationService.IsElevated)
            {
                Directory.CreateDirectory(resolved);
                return true;
            }
            // The trailing separator keeps a sibling such as "...Common2" from matching. The
            // common folder itself never matches, so its own ACL is never replaced.
            var common = Path.GetFullPath(AppPaths.Common).TrimEnd('\\') + '\\';
            var chain = new List<string>();
            // Ordered from the root down, so each parent exists before its child is created.
            for (string? p = resolved; p is not null; p = Path.GetDirectoryName(p)) chain.Add(p);
            chain.Reverse();
            foreach (var p in chain)
            {
                var di = new DirectoryInfo(p);
                if (!di.Exists)
                {
                    UpdateService.AdminOnlySecurity().CreateDirectory(p);
                    continue;
                }
                // A reparse point anywhere in the chain fails the whole call.
                if ((di.Attributes & FileAttributes.ReparsePoint) != 0)
                    return false;
                // Only folders under the common data folder get their ACL replaced.
                if (p.StartsWith(common, StringComparison.OrdinalIgnoreCase) &&
                    !UpdateService.IsTrustedContainer(p, true))
                {
                    di.SetAccessControl(UpdateService.AdminOnlySecurity());
                }
            }
            // Every level must pass, including those above the common folder that were never
            // changed.
            return TrustedChain(resolved);
        }
        catch (Exception ex) { Diag.Silent("AdminWorkDir.Ensure", ex); return false; }
    }

    public static bool TrustedChain(string dir)
    {
        try
        {
            for (string? p = Path.GetFullPath(dir); p is not null;
                 p = Path.GetDirectoryName(p))
            {
                if (!UpdateService.IsTrustedContainer(p, false)) return false;
            }
            return true;
        }
        catch (Exception ex) { Diag.Silent("AdminWorkDir.Chain", ex); return false; }
    }

    /// <summary>A brand-new directory. An existing path is never reused; when elevated the new directory gets an
    /// admin-only ACL and must come out trusted.</summary>
    public static bool CreateFresh(string dir)
    {
        try
        {
            // Any existing file or directory at the path is refused, never adopted.
            if (Directory.Exists(dir) || File.Exists(dir)) return false;
            if (!ElevationService.IsElevated)
            {
                Directory.CreateDirectory(dir);
                return true;
            }
            UpdateService.AdminOnlySecurity().CreateDirectory(dir);
            return UpdateService.IsTrustedContainer(dir, false);
        }
        catch (Exception ex) { Diag.Silent("AdminWorkDir.Fresh", ex); return false; }
    }
}
