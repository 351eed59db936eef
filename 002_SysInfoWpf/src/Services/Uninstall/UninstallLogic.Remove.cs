using System.IO;

namespace SysInfoWpf.Services.Uninstall;

internal static partial class UninstallLogic
{
    /// <summary>A value as .reg file text; an expandable value is written as hex(2) UTF-16 bytes
    /// with its terminating zero.</summary>
    public static string RegValueFile(string key, string name, string data, bool expand)
    {
        // Backslashes are doubled before quotes are escaped, so the backslash added for a quote is
        // not doubled again.
        static string Esc(string x) => (x ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
        // An expandable value is written as UTF-16LE bytes plus a terminating zero character: "A"
        // gives "hex(2):41,00,00,00".
        string value = expand
            ? "hex(2):" + string.Join(",", System.Text.Encoding.Unicode.GetBytes(data + "\0").Select(b => b.ToString("x2")))
            : "\"" + Esc(data) + "\"";
        // The header line and the blank line after it are part of the .reg format; lines end in
        // CRLF.
        return "Windows Registry Editor Version 5.00\r\n\r\n[" + key + "]\r\n\"" + Esc(name) + "\"=" + value + "\r\n";
    }

    /// <summary>A program's install folder: the install location when it is safe, else the
    /// uninstaller's directory (its parent when that directory is named 'uninstall') when safe,
    /// else "".</summary>
    public static string GuessInstallDir(string location, string uninstallExe, Func<string, bool> safe)
    {
        // Surrounding quotes are removed, and a location that names an .exe is reduced to its
        // folder.
        location = (location ?? "").Trim().Trim('"');
        if (location.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            location = Path.GetDirectoryName(location) ?? "";
        // Each candidate folder is used only when the safe predicate accepts it.
        if (location.Length > 0 && safe(location)) return location;

        // A bare name or a relative path has no folder to fall back on.
        if (!string.IsNullOrWhiteSpace(uninstallExe) && Path.IsPathFullyQualified(uninstallExe))
        {
            var dir = Path.GetDirectoryName(uninstallExe);
            if (dir is not null && Path.GetFileName(dir).Equals("uninstall", StringComparison.OrdinalIgnoreCase))
                dir = Path.GetDirectoryName(dir);
            if (dir is not null && safe(dir)) return dir;
        }
        // "" means no folder could be chosen.
        return "";
    }

    /// <summary>
    /// The uninstaller executables that MORE THAN ONE entry points at. A directory reached only
    /// through one of these is not a single program's folder.
    /// </summary>
    public static HashSet<string> SharedUninstallers(IEnumerable<string> uninstallCommands)
        => new(uninstallCommands.Select(ExePart)
            .Where(x => x.Length > 0 && Path.IsPathFullyQualified(x))
            .GroupBy(x => x, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1)
            .Select(g => g.Key), StringComparer.OrdinalIgnoreCase);
}
