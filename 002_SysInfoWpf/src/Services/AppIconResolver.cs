using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SysInfoWpf.Services;

/// <summary>Icons of installed programs: from an icon path ("file.exe,-101"), from the uninstall
/// entry's DisplayIcon / InstallLocation / UninstallString, or from a packaged app's manifest logo.
/// Any failure gives null.</summary>
public static class AppIconResolver
{
    /// <summary>Icon of a file given as "path" or "path,index" (quotes allowed).</summary>
    public static ImageSource? FromIconPath(string? iconPath)
    {
        var (path, index) = Split(iconPath);
        if (path.Length == 0 || !File.Exists(path)) return null;
        try
        {
            if (path.EndsWith(".ico", StringComparison.OrdinalIgnoreCase)
                || path.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                return Frozen(BitmapFrame.Create(new Uri(path), BitmapCreateOptions.None, BitmapCacheOption.OnLoad));
            IntPtr[] large = new IntPtr[1];
            if (ExtractIconEx(path, index, large, null, 1) == 0 || large[0] == IntPtr.Zero) return null;
            try
            {
                return Frozen(Imaging.CreateBitmapSourceFromHIcon(large[0], Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions()));
            }
            finally { DestroyIcon(large[0]); }
        }
        catch (Exception ex) { Diag.Silent("AppIconResolver.Path", ex); return null; }
    }

    /// <summary>Icon of a Win32 uninstall entry: DisplayIcon first, then the main exe in
    /// InstallLocation, then the uninstaller.</summary>
    public static ImageSource? FromWin32(string? displayIcon, string? location, string? uninstall)
    {
        var icon = FromIconPath(displayIcon);
        if (icon != null) return icon;
        try
        {
            var dir = (location ?? "").Trim().Trim('"');
            if (dir.Length > 0 && Directory.Exists(dir))
            {
                var exe = Directory.EnumerateFiles(dir, "*.exe")
                    .Where(f => !Path.GetFileName(f).StartsWith("unins", StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(f => new FileInfo(f).Length).FirstOrDefault();
                if (exe != null && (icon = FromIconPath(exe)) != null) return icon;
            }
        }
        catch (Exception ex) { Diag.Silent("AppIconResolver.Dir", ex); }
        var un = (uninstall ?? "").Trim();
        var m = Regex.Match(un, "^\"([^\"]+)\"|^(\\S+\\.exe)", RegexOptions.IgnoreCase);
        if (m.Success && !un.Contains("msiexec", StringComparison.OrdinalIgnoreCase))
            return FromIconPath(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
        return null;
    }

    /// <summary>Logo of a packaged app from AppxManifest.xml in its install folder (largest scale file found).</summary>
    public static ImageSource? FromAppx(string? installDir)
    {
        try
        {
            var manifest = Path.Combine(installDir ?? "", "AppxManifest.xml");
            if (!File.Exists(manifest)) return null;
            var logo = Regex.Match(File.ReadAllText(manifest), @"<(?:\w+:)?Logo>([^<]+)</", RegexOptions.IgnoreCase);
            if (!logo.Success) return null;
            var rel = logo.Groups[1].Value.Trim().Replace('/', '\\');
            var full = Path.Combine(installDir!, rel);
            var dir = Path.GetDirectoryName(full)!;
            var stem = Path.GetFileNameWithoutExtension(full);
            var file = File.Exists(full) ? full : Directory.Exists(dir)
                ? Directory.EnumerateFiles(dir, stem + ".*.png").OrderByDescending(f => new FileInfo(f).Length).FirstOrDefault()
                : null;
            return file == null ? null : Frozen(BitmapFrame.Create(new Uri(file), BitmapCreateOptions.None, BitmapCacheOption.OnLoad));
        }
        catch (Exception ex) { Diag.Silent("AppIconResolver.Appx", ex); return null; }
    }

    private static (string path, int index) Split(string? iconPath)
    {
        var s = Environment.ExpandEnvironmentVariables((iconPath ?? "").Trim());
        int index = 0;
        var m = Regex.Match(s, @"^(.*?),\s*(-?\d+)$");
        if (m.Success) { s = m.Groups[1].Value; int.TryParse(m.Groups[2].Value, out index); }
        return (s.Trim().Trim('"'), index);
    }

    private static ImageSource Frozen(BitmapSource b) { if (b.CanFreeze) b.Freeze(); return b; }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern uint ExtractIconEx(string file, int index, IntPtr[]? large, IntPtr[]? small, uint count);
    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr icon);
}
