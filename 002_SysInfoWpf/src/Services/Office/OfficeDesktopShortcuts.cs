using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace SysInfoWpf.Services.Office;

/// <summary>
/// Creates desktop shortcuts for the installed Office apps that have none (after an install).
/// OfficeShortcutLogic decides which apps exist and which links are missing; the links are written
/// with WScript.Shell.
/// </summary>
public static class OfficeDesktopShortcuts
{
    public sealed record Result(IReadOnlyList<string> Created, IReadOnlyList<string> AlreadyThere);

    public static Result Create()
    {
        // ProgramW6432 names the 64-bit Program Files even from a 32-bit process. An unset
        // variable gives an empty root.
        var roots = new[]
        {
            Environment.GetEnvironmentVariable("ProgramW6432") ?? "",
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        };
        var apps = OfficeShortcutLogic.Pick(OfficeShortcutLogic.CandidateDirs(roots), File.Exists, AppPath);
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        var missing = OfficeShortcutLogic.Missing(apps, desktop, File.Exists);
        var created = new List<string>();
        foreach (var s in missing)
        {
            // Each shortcut is tried on its own. A failure is logged, the app is left out of
            // Created, and the remaining links are still made.
            try { CreateLink(Path.Combine(desktop, s.LinkFileName), s.ExePath); created.Add(s.Name); }
            catch (Exception ex) { Diag.Silent("Office.DesktopShortcut." + s.Name, ex); }
        }
        // Apps that are not in the missing list already have a desktop link.
        var already = apps.Where(a => !missing.Contains(a)).Select(a => a.Name).ToList();
        return new Result(created, already);
    }

    /// <summary>Registered App Paths location of an executable, or "".</summary>
    private static string AppPath(string exe)
    {
        try
        {
            // An absent key or a missing default value gives "". Registry errors are logged and
            // also give "".
            using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + exe);
            return k?.GetValue(null) as string ?? "";
        }
        catch (Exception ex) { Diag.Silent("Office.AppPath", ex); return ""; }
    }

    private static void CreateLink(string lnk, string target)
    {
        var type = Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("WScript.Shell not available");
        dynamic shell = Activator.CreateInstance(type)!;
        try
        {
            dynamic sc = shell.CreateShortcut(lnk);
            sc.TargetPath = target;
            sc.WorkingDirectory = Path.GetDirectoryName(target);
            // ",0" takes the first icon inside the executable.
            sc.IconLocation = target + ",0";
            sc.Save();
            // The COM objects are released explicitly so they are not held until finalization.
            Marshal.FinalReleaseComObject(sc);
        }
        finally { Marshal.FinalReleaseComObject(shell); }
    }
}
