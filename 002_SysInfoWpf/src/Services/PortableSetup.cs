using System.IO;
using SysInfoWpf.Services.SoftwareCenter;

namespace SysInfoWpf.Services;

/// <summary>
/// Setup of a portable app after the install engine has extracted its zip: finds the app's exe,
/// writes the catalog's default settings files beside it and adds a Start menu shortcut, so the app
/// can be found like an installed one.
/// </summary>
public static class PortableSetup
{
    public sealed record Result(bool Ok, string Dir, string Vi, string En);

    public sealed class Env
    {
        public string ShortcutDir = "";
        public Func<string, string, bool> CreateShortcut = (_, _) => false;
        public Action<string> Launch = _ => { };
    }

    public static Env RealEnv(Func<string, string, bool> createShortcut) => new()
    {
        ShortcutDir = Environment.GetFolderPath(Environment.SpecialFolder.Programs),
        CreateShortcut = createShortcut,
        Launch = exe => ShellLaunch.Open(exe),
    };

    public static Result Install(string installedPath, SoftwarePackage package, CpuArch arch, Env env, SoftwareVersion? version)
    {
        string name = package?.NameEn is { Length: > 0 } n ? n : package?.Slug ?? "";
        try
        {
            var spec = package?.PostInstall;
            string exe = FindExe(installedPath, arch, spec);
            if (exe.Length == 0)
                // Nothing to point a shortcut at: the files stay where the engine put them.
                return new(true, installedPath, "Đã giải nén " + name + " vào " + installedPath, name + " extracted to " + installedPath);
            string dir = Path.GetDirectoryName(exe)!;
            if (spec != null)
                foreach (var (file, bytes) in spec.Files)
                {
                    string path = Path.Combine(dir, file);
                    if (PostInstallSpec.SafeFileName(file) && (spec.Overwrite || !File.Exists(path))) File.WriteAllBytes(path, bytes);
                }
            string lnkName = string.Concat(name.Where(c => Array.IndexOf(Path.GetInvalidFileNameChars(), c) < 0)).Trim();
            if (lnkName.Length > 0) env.CreateShortcut(Path.Combine(env.ShortcutDir, lnkName + ".lnk"), exe);
            if (spec?.Launch == true) env.Launch(exe);
            return new(true, dir, "Đã cài " + name + " vào " + dir, name + " installed to " + dir);
        }
        catch (Exception ex)
        {
            Diag.Silent("PortableSetup.Install", ex);
            return new(false, installedPath, "Cài " + name + " lỗi: " + Diag.Reason(ex), name + " setup failed: " + Diag.Reason(ex));
        }
    }

    /// <summary>The catalog's exe name (its x86 name on 32-bit Windows) below the folder; without one,
    /// the only .exe there, else nothing.</summary>
    private static string FindExe(string root, CpuArch arch, PostInstallSpec? spec)
    {
        if (!Directory.Exists(root)) return "";
        string want = arch == CpuArch.X86 && spec?.ExeX86.Length > 0 ? spec.ExeX86 : spec?.Exe ?? "";
        if (want.Length > 0)
            return PostInstallSpec.SafeFileName(want)
                ? Directory.EnumerateFiles(root, want, SearchOption.AllDirectories).FirstOrDefault() ?? ""
                : "";
        var all = Directory.EnumerateFiles(root, "*.exe", SearchOption.AllDirectories).Take(2).ToList();
        return all.Count == 1 ? all[0] : "";
    }
}
