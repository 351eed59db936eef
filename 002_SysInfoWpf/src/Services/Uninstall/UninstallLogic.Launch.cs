using System.IO;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services.Uninstall;

internal static partial class UninstallLogic
{
    /// <summary>True when the row has an MSI product code and its uninstall command runs msiexec.</summary>
    public static bool IsMsi(string msiGuid, string uninstall)
        => !string.IsNullOrEmpty(msiGuid)
            && (uninstall ?? "").IndexOf("msiexec", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>The silent MSI removal: msiexec /x with /qn /norestart.</summary>
    public static (string Exe, string Args) MsiSilent(string msiGuid, string systemDir)
        => (Path.Combine(systemDir ?? "", "msiexec.exe"), "/x " + msiGuid + " /qn /norestart");

    /// <summary>An Inno Setup uninstaller (unins*.exe) gets Inno's own silent switches, not NSIS's /S.</summary>
    public static bool IsInnoFile(string exe) => Regex.IsMatch(Path.GetFileName(exe ?? ""), @"^unins\d+\.exe$", RegexOptions.IgnoreCase);

    /// <summary>An Inno Setup registry key ends in '_is1'.</summary>
    public static bool IsInnoKey(string keyName) => (keyName ?? "").EndsWith("_is1", StringComparison.OrdinalIgnoreCase);

    /// <summary>Same executable path, whatever its case.</summary>
    private static bool SameFile(string a, string b)
        => !string.IsNullOrEmpty(a) && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>Inno's silent switches, replacing any the arguments already carry.</summary>
    public static string InnoSilentArgs(string args)
        => (Regex.Replace(InnoFlags.Replace(args ?? "", ""), @"\s+", " ").Trim()
            + " /VERYSILENT /SUPPRESSMSGBOXES /NORESTART").Trim();

    /// <summary>The launch-time "Silent" badge. A machine-wide MSI only runs silently when
    /// elevated; a per-user one does not need it.</summary>
    public static bool ShowSilent(bool knownSilent, bool msi, bool machineWide, bool elevated)
        => knownSilent && (!msi || !machineWide || elevated);

    /// <summary>The interactive command for a row, or null when it cannot be launched.</summary>
    public static (string Exe, string Args)? InteractiveFor(string msiGuid, string uninstall, string exe, string args,
        Func<string, bool> valid, string systemDir)
    {
        // The machine's own uninstaller comes before the MSI branch.
        if (EvKeySetup.IsOwnUninstall(exe, args, systemDir))
            return (exe, args ?? "");

        // No /qn here, so msiexec runs with its own interface.
        if (IsMsi(msiGuid, uninstall))
            return (Path.Combine(systemDir, "msiexec.exe"), "/x " + msiGuid);

        // Launchable when the path passes valid or is a bare command name; otherwise null.
        return string.IsNullOrWhiteSpace(exe) || (!valid(exe) && !IsBareCommand(exe)) ? null : (exe, args ?? "");
    }

    /// <summary>The distinct app names an undo would cover, at most <paramref name="max"/> shown.</summary>
    public static string UndoAppList(IEnumerable<string> apps, int max = 8)
    {
        // Null input is treated as empty. Blank names are dropped, the rest trimmed, and
        // case-insensitive duplicates collapse to their first spelling.
        var shown = (apps ?? Enumerable.Empty<string>()).Where(n => !string.IsNullOrWhiteSpace(n))
            .Select(n => n.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Ten names with max 8 show eight names followed by "… (+2)".
        return string.Join(", ", shown.Take(max)) + (shown.Count > max ? $"… (+{shown.Count - max})" : "");
    }

    /// <summary>
    /// Only a key name that is exactly one braced GUID qualifies. It gives "MsiExec.exe /X{…}",
    /// with no space; otherwise the stored command, or "" for null, is returned.
    /// </summary>
    public static string MsiFallback(string uninstall, bool windowsInstaller, string keyName)
    {
        // A Windows Installer entry without an uninstall command gets /X with the key's own GUID.
        return (string.IsNullOrWhiteSpace(uninstall) && windowsInstaller
                && Regex.IsMatch(keyName ?? "", @"^\{[0-9A-Fa-f\-]{36}\}$"))
            ? "MsiExec.exe /X" + keyName
            : uninstall ?? "";
    }

    /// <summary>
    /// Rejects any character invalid in a file name, path separators included, so "msiexec.exe"
    /// passes and "C:\x.exe" does not.
    /// </summary>
    public static bool IsBareCommand(string exe)
        => !string.IsNullOrWhiteSpace(exe) && exe.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;

    /// <summary>The process name to wait for after the uninstaller exits: only a fully qualified
    /// executable outside the Windows directory. '' when the wait cannot discriminate.</summary>
    public static string WaitName(string exe, string windowsDir)
    {
        return !string.IsNullOrWhiteSpace(exe) && Path.IsPathFullyQualified(exe) && !LeftoverRules.Inside(exe, windowsDir)
            ? Path.GetFileNameWithoutExtension(exe)
            : "";
    }

    /// <summary>What running the uninstaller did - not the exit code alone. A program that is gone
    /// is Gone; a non-MSI one still there tries the next step; an MSI exit 1605 is an orphan and
    /// 1618 means another install is busy.</summary>
    public static RunOutcome AfterRun(bool msi, int exitCode, bool stillThere)
        => !stillThere ? RunOutcome.Gone
            : !msi ? RunOutcome.TryNext
            : exitCode switch
            {
                1605 => RunOutcome.Orphan,
                1618 => RunOutcome.Busy,
                _    => RunOutcome.TryNext,    // everything else - including 1602
            };
}
