using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace SysInfoWpf.Services.Office;

/// <summary>
/// Office maintenance jobs run from the Tools tab off the UI thread: adding or removing a
/// language pack with Microsoft's Office Deployment Tool, and resetting one app's settings
/// (backed up to .reg first). Each job throws on failure; the caller reports it.
/// </summary>
internal static class ResetHelper
{
    private static readonly TimeSpan LanguageTimeout = TimeSpan.FromMinutes(30);

    public static void InstallLanguagePack(string lang) => RunLanguage(lang, true);

    public static void UninstallLanguagePack(string lang) => RunLanguage(lang, false);

    /// <summary>Resets the settings of the app behind the short key ("word", "excel", "ppt").</summary>
    public static void ClearTab(string key)
    {
        string app = key switch { "word" => "Word", "excel" => "Excel", _ => "PowerPoint" };
        var exist = OfficeToolsLogic.ResetKeys(app).Where(k =>
        {
            using var x = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(k);
            return x != null;
        }).ToList();
        if (exist.Count == 0) return;
        string bk = Path.Combine(AppPaths.Local, "OfficeBackup", app + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        Directory.CreateDirectory(bk);
        // Every key is exported before the first delete, so a failed backup deletes nothing.
        for (int i = 0; i < exist.Count; i++) RegBackup(exist[i], Path.Combine(bk, $"{app}-{i + 1}.reg"));
        foreach (var k in exist) Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(k, false);
    }

    private static void RegBackup(string key, string file)
    {
        var args = OfficeToolsLogic.RegExportArgs(key, file) ?? throw new IOException("key is not allowed for backup: " + key);
        using var p = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "reg.exe"), args)
            { UseShellExecute = false, CreateNoWindow = true })!;
        if (!p.WaitForExit(30000))
            try { p.Kill(); } catch (Exception ex) { Diag.Silent("Office.ResetHelper.RegBackup", ex); }
        if (!p.HasExited || p.ExitCode != 0 || !File.Exists(file))
            throw new IOException("could not back up the registry, nothing was deleted");
    }

    private static void RunLanguage(string lang, bool add)
    {
        var xml = OfficeToolsLogic.LanguageConfigXml(lang, add) ?? throw new ArgumentException("unknown language: " + lang);
        var setup = new OfficeDeployService(new OfficeDetectService())
            .EnsureOdtAsync(Path.Combine(AppPaths.Temp, "OfficeLanguage")).GetAwaiter().GetResult();
        var runDir = Path.GetDirectoryName(setup)!;
        var cfg = Path.Combine(runDir, "language.xml");
        File.WriteAllText(cfg, xml);
        using var p = Process.Start(new ProcessStartInfo(setup, "/configure \"" + cfg + "\"")
            { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = runDir })
            ?? throw new IOException("could not run setup.exe");
        if (!p.WaitForExit((int)LanguageTimeout.TotalMilliseconds))
        {
            try { p.Kill(true); } catch (Exception ex) { Diag.Silent("Office.ResetHelper.language", ex); }
            throw new TimeoutException("Office Deployment Tool timed out");
        }
        if (p.ExitCode != 0) throw new IOException("Office Deployment Tool exit code " + p.ExitCode);
    }
}
