using System;
using System.IO;
using System.Linq;

namespace SysInfoWpf.Services;

/// <summary>Finds winget.exe: the per-user app execution alias, then the newest App Installer
/// package folder, then PATH. Empty when winget is not installed.</summary>
public static class WingetLocator
{
    public static string Find()
    {
        try
        {
            var alias = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Microsoft", "WindowsApps", "winget.exe");
            if (File.Exists(alias)) return alias;

            var apps = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WindowsApps");
            if (Directory.Exists(apps))
            {
                var pkg = Directory.EnumerateDirectories(apps, "Microsoft.DesktopAppInstaller_*__8wekyb3d8bbwe")
                    .Select(d => Path.Combine(d, "winget.exe")).Where(File.Exists)
                    .OrderByDescending(f => File.GetLastWriteTimeUtc(f)).FirstOrDefault();
                if (pkg != null) return pkg;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Diag.Silent("WingetLocator", ex); }

        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
        {
            try
            {
                var f = Path.Combine(dir.Trim().Trim('"'), "winget.exe");
                if (dir.Trim().Length > 0 && File.Exists(f)) return f;
            }
            catch (ArgumentException) { }
        }
        return "";
    }
}
