using System.IO;
using System.Diagnostics;
using Microsoft.Win32;
using SysInfoWpf.Services.Uninstall;

namespace SysInfoWpf.Services;

// The four standard startup sources (HKCU / HKLM ...\Run, with HKLM's 32-bit view, and both
// Startup folders) as StartupAppItem rows, switched on and off through Explorer\StartupApproved
// the way Task Manager does it: the original command is never touched.
public static class StartupAppsService
{
    private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    private const string RunKey32 = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>Task Manager's StartupApproved value: 12 bytes, first 02 = on; 03 and the
    /// FILETIME of the change = off.</summary>
    internal static byte[] ApprovedData(bool enabled, DateTime utcNow)
    {
        var d = new byte[12];
        d[0] = enabled ? (byte)2 : (byte)3;
        if (!enabled) BitConverter.GetBytes(utcNow.ToFileTimeUtc()).CopyTo(d, 4);
        return d;
    }

    public static List<StartupAppItem> Read()
    {
        var list = new List<StartupAppItem>();
        ReadRun(list, RegistryHive.CurrentUser, RunKey, StartupRestoreLogic.ApprovedRunKey, StartupSource.RegistryUser);
        ReadRun(list, RegistryHive.LocalMachine, RunKey, StartupRestoreLogic.ApprovedRunKey, StartupSource.RegistryMachine);
        ReadRun(list, RegistryHive.LocalMachine, RunKey32, StartupRestoreLogic.ApprovedRun32Key, StartupSource.RegistryMachine);
        using var fs = new RealDeepFs();
        ReadFolder(list, RegistryHive.CurrentUser, Environment.GetFolderPath(Environment.SpecialFolder.Startup), StartupSource.StartupFolderUser, fs.ShortcutTarget);
        ReadFolder(list, RegistryHive.LocalMachine, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), StartupSource.StartupFolderMachine, fs.ShortcutTarget);
        return list.OrderBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Writes the item's StartupApproved value; returns the item's new state.</summary>
    public static bool SetEnabled(StartupAppItem item, bool enabled)
    {
        var hive = item.Source is StartupSource.RegistryUser or StartupSource.StartupFolderUser ? RegistryHive.CurrentUser : RegistryHive.LocalMachine;
        using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
        using var key = root.CreateSubKey(item.ApprovedKeyPath!, true);
        key.SetValue(item.ApprovedValueName!, ApprovedData(enabled, DateTime.UtcNow), RegistryValueKind.Binary);
        item.IsEnabled = !StartupRestoreLogic.IsDisabledData(key.GetValue(item.ApprovedValueName!) as byte[]);
        return item.IsEnabled;
    }

    private static void ReadRun(List<StartupAppItem> list, RegistryHive hive, string path, string approvedKey, StartupSource source)
    {
        try
        {
            using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            using var key = root.OpenSubKey(path);
            if (key == null) return;
            foreach (var name in key.GetValueNames())
            {
                if (name.Length == 0) continue;
                var cmd = key.GetValue(name, "")?.ToString() ?? "";
                list.Add(Item(root, name, cmd, UninstallLogic.ExePart(cmd), approvedKey, name, source, path));
            }
        }
        catch (Exception ex) { Diag.Silent("StartupApps.Run", ex); }
    }

    private static void ReadFolder(List<StartupAppItem> list, RegistryHive hive, string folder, StartupSource source, Func<string, string> shortcutTarget)
    {
        try
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;
            using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            foreach (var file in Directory.GetFiles(folder))
            {
                if (Path.GetFileName(file).Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                list.Add(FolderItem(root, file, source, shortcutTarget));
            }
        }
        catch (Exception ex) { Diag.Silent("StartupApps.Folder", ex); }
    }

    /// <summary>One file of a Startup folder; a shortcut's publisher and impact are read from its
    /// target (the shortcut itself when the target can't be read).</summary>
    internal static StartupAppItem FolderItem(RegistryKey? root, string file, StartupSource source, Func<string, string> shortcutTarget)
    {
        var target = Path.GetExtension(file).Equals(".lnk", StringComparison.OrdinalIgnoreCase) ? shortcutTarget(file) : "";
        var it = Item(root, Path.GetFileNameWithoutExtension(file), file, target.Length > 0 ? target : file, StartupRestoreLogic.ApprovedFolderKey, Path.GetFileName(file), source, null);
        it.FilePath = file;
        return it;
    }

    private static StartupAppItem Item(RegistryKey? root, string name, string cmd, string exe, string approvedKey, string approvedName, StartupSource source, string? regPath)
    {
        byte[]? approved = null;
        try { using var ak = root?.OpenSubKey(approvedKey); approved = ak?.GetValue(approvedName) as byte[]; }
        catch (Exception ex) { Diag.Silent("StartupApps.Approved", ex); }
        var it = new StartupAppItem
        {
            Name = name, Command = cmd, ExePath = exe, Source = source, IsEnabled = !StartupRestoreLogic.IsDisabledData(approved),
            ApprovedKeyPath = approvedKey, ApprovedValueName = approvedName, RegistryPath = regPath, ValueName = regPath == null ? null : name,
            ExistsOnDisk = File.Exists(exe), Impact = StartupImpact.Medium,
        };
        if (it.ExistsOnDisk)
            try
            {
                it.Publisher = FileVersionInfo.GetVersionInfo(exe).CompanyName ?? "";
                // Impact here is an estimate from the program's size, not Task Manager's measure.
                var size = new FileInfo(exe).Length;
                it.Impact = size >= 20_000_000 ? StartupImpact.High : size < 2_000_000 ? StartupImpact.Low : StartupImpact.Medium;
            }
            catch (Exception ex) { Diag.Silent("StartupApps.File", ex); }
        return it;
    }
}
