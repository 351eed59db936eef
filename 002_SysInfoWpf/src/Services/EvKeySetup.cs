using System.IO;
using Microsoft.Win32;
using SysInfoWpf.Services.SoftwareCenter;

namespace SysInfoWpf.Services;

/// <summary>
/// Setup of the bundled EVKey input method after its portable zip is extracted: picks the exe for the
/// machine, writes the catalog's default settings beside it, adds a Start menu shortcut and an
/// "Apps &amp; features" entry whose uninstall command is this program run with
/// <c>--evkey-uninstall</c> (App handles that flag with <see cref="Uninstall"/>).
/// </summary>
public static class EvKeySetup
{
    public const string UninstallArg = "--evkey-uninstall";
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\EVKey";

    /// <summary>Outcome shown by the install hub; <see cref="Dir"/> is the folder of the exe.</summary>
    public sealed record Result(bool Ok, string Dir, string Vi, string En);

    /// <summary>What the setup touches on the machine, so the steps can be followed without Windows.</summary>
    public sealed class Env
    {
        public string SelfExe = "";
        public string ShortcutDir = "";
        public Func<string, string, bool> CreateShortcut = (_, _) => false;
        public Func<string, string?> ReadEntry = _ => null;
        public Action<IReadOnlyDictionary<string, string>> WriteEntry = _ => { };
        public Action DeleteEntry = () => { };
        public Action<string> StopProcesses = _ => { };
        public Action<string> Launch = _ => { };
    }

    public static Env RealEnv() => new()
    {
        SelfExe = Environment.ProcessPath ?? "",
        ShortcutDir = Environment.GetFolderPath(Environment.SpecialFolder.Programs),
        CreateShortcut = CreateShortcutReal,
        ReadEntry = name =>
        {
            using var k = Registry.CurrentUser.OpenSubKey(UninstallKey);
            return k?.GetValue(name) as string;
        },
        WriteEntry = values =>
        {
            using var k = Registry.CurrentUser.CreateSubKey(UninstallKey);
            foreach (var (name, value) in values) k.SetValue(name, value);
            k.SetValue("NoModify", 1, RegistryValueKind.DWord);
            k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        },
        DeleteEntry = () => Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false),
        StopProcesses = exe =>
        {
            foreach (var p in System.Diagnostics.Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)))
                using (p) { try { p.Kill(); p.WaitForExit(3000); } catch (Exception ex) { Diag.Silent("EvKeySetup.Stop", ex); } }
        },
        Launch = exe => ShellLaunch.Open(exe),
    };

    public static Result Install(string installedPath, CpuArch arch, PostInstallSpec? spec, string? version, Env env)
    {
        try
        {
            string exe = FindExe(installedPath, arch, spec);
            if (exe.Length == 0)
                return new(false, installedPath, "Không tìm thấy EVKey trong gói đã tải.", "EVKey was not found in the downloaded package.");
            string dir = Path.GetDirectoryName(exe)!;
            if (spec != null)
                foreach (var (name, bytes) in spec.Files)
                {
                    string file = Path.Combine(dir, name);
                    if (PostInstallSpec.SafeFileName(name) && (spec.Overwrite || !File.Exists(file))) File.WriteAllBytes(file, bytes);
                }
            env.CreateShortcut(Path.Combine(env.ShortcutDir, "EVKey.lnk"), exe);
            env.WriteEntry(new Dictionary<string, string>
            {
                ["DisplayName"] = "EVKey",
                ["DisplayVersion"] = version ?? "",
                ["DisplayIcon"] = exe,
                ["InstallLocation"] = dir,
                ["UninstallString"] = $"\"{env.SelfExe}\" {UninstallArg}",
                ["QuietUninstallString"] = $"\"{env.SelfExe}\" {UninstallArg}",
            });
            if (spec?.Launch == true) env.Launch(exe);
            return new(true, dir, "Đã cài EVKey vào " + dir, "EVKey installed to " + dir);
        }
        catch (Exception ex)
        {
            Diag.Silent("EvKeySetup.Install", ex);
            return new(false, installedPath, "Cài EVKey lỗi: " + Diag.Reason(ex), "EVKey setup failed: " + Diag.Reason(ex));
        }
    }

    /// <summary>Removes what <see cref="Install"/> made: stops EVKey, deletes its folder, shortcut and entry.</summary>
    public static bool Uninstall(Env env)
    {
        try
        {
            string dir = env.ReadEntry("InstallLocation") ?? "";
            string exe = env.ReadEntry("DisplayIcon") ?? "";
            if (exe.Length > 0) env.StopProcesses(exe);
            if (dir.Length > 0 && Directory.Exists(dir)) Directory.Delete(dir, true);
            string lnk = Path.Combine(env.ShortcutDir, "EVKey.lnk");
            if (File.Exists(lnk)) File.Delete(lnk);
            env.DeleteEntry();
            return true;
        }
        catch (Exception ex) { Diag.Silent("EvKeySetup.Uninstall", ex); return false; }
    }

    /// <summary>True when exe + args is EVKey's own entry: this program run with <see cref="UninstallArg"/>.
    /// A bare program name is looked up in <paramref name="systemDir"/> the way Windows would start it.</summary>
    public static bool IsOwnUninstall(string? exe, string? args, string systemDir)
    {
        if (string.IsNullOrWhiteSpace(exe) || args == null) return false;
        if (!args.Split(' ', StringSplitOptions.RemoveEmptyEntries).Contains(UninstallArg, StringComparer.OrdinalIgnoreCase)) return false;
        string self = Environment.ProcessPath ?? "";
        string path = exe.Trim().Trim('"');
        if (!Path.IsPathRooted(path)) path = Path.Combine(systemDir ?? "", path);
        return self.Length > 0 && string.Equals(Path.GetFullPath(path), Path.GetFullPath(self), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The same check on a whole command line ("exe" args, or exe args).</summary>
    public static bool IsOwnUninstall(string? command, string systemDir)
    {
        string c = (command ?? "").Trim();
        if (c.Length == 0) return false;
        int end = c.StartsWith('"') ? c.IndexOf('"', 1) : c.IndexOf(' ');
        if (end < 0) return false;
        string exe = c.StartsWith('"') ? c.Substring(1, end - 1) : c.Substring(0, end);
        return IsOwnUninstall(exe, c.Substring(end + 1), systemDir);
    }

    /// <summary>Creates a .lnk through the Windows shell (WScript.Shell); false when that fails.</summary>
    public static bool CreateShortcutReal(string shortcutPath, string targetPath)
    {
        try
        {
            var type = Type.GetTypeFromProgID("WScript.Shell");
            if (type == null) return false;
            dynamic shell = Activator.CreateInstance(type)!;
            dynamic lnk = shell.CreateShortcut(shortcutPath);
            lnk.TargetPath = targetPath;
            lnk.WorkingDirectory = Path.GetDirectoryName(targetPath) ?? "";
            lnk.Save();
            return true;
        }
        catch (Exception ex) { Diag.Silent("EvKeySetup.Shortcut", ex); return false; }
    }

    /// <summary>EVKey64.exe on 64-bit Windows, EVKey32.exe on 32-bit (or the catalog's names), searched
    /// below the extracted folder.</summary>
    private static string FindExe(string root, CpuArch arch, PostInstallSpec? spec)
    {
        if (!Directory.Exists(root)) return "";
        string name = arch == CpuArch.X86
            ? (spec?.ExeX86 is { Length: > 0 } x ? x : "EVKey32.exe")
            : (spec?.Exe is { Length: > 0 } e ? e : "EVKey64.exe");
        return Directory.EnumerateFiles(root, name, SearchOption.AllDirectories).FirstOrDefault() ?? "";
    }
}
