#nullable enable
using System;

namespace SysInfoWpf.Services.SoftwareCenter.Install;

/// <summary>
/// The verbose-log switch each installer family already supports — appended to a command line that does not
/// carry it. QA98 never writes a log; the installer does, to a scratch path QA98 watches.
/// </summary>
public static class InstallerLogArgs
{
    /// <param name="logPath">An absolute, <i>unquoted</i> path. Empty means "no verbose log available" and
    /// yields nothing.</param>
    public static string[] For(InstallerType type, SoftwareInstallEngine.ExeKind kind, string logPath)
    {
        // An empty path returns an empty array, never null.
        if (string.IsNullOrEmpty(logPath)) return Array.Empty<string>();

        // msiexec and Burn take the path as the following argument; Inno wants it joined to the
        // switch in a single token.
        if (type == InstallerType.Msi) return new[] { "/l*v", logPath };

        // Other installer types get no switch, and an exe kind outside Inno and Burn gets none
        // either.
        if (type is not (InstallerType.ExeInteractive or InstallerType.WebInstaller)) return Array.Empty<string>();

        return kind switch
        {
            SoftwareInstallEngine.ExeKind.Inno => new[] { $"/LOG={logPath}" },
            SoftwareInstallEngine.ExeKind.Burn => new[] { "/log", logPath },
            _ => Array.Empty<string>(),
        };
    }

    /// <summary>
    /// Did this install go through msiexec (directly, or via a chain)? Decides whether the standing
    /// Windows Installer marker counts as busy.
    /// </summary>
    public static bool UsesMsi(InstallerType type, SoftwareInstallEngine.ExeKind kind)
        => type == InstallerType.Msi || kind is SoftwareInstallEngine.ExeKind.Burn;
}
