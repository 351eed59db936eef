using System;
using System.Collections.Generic;
using System.Linq;

namespace SysInfoWpf.Services.Uninstall;

/// <summary>The machine's well-known folders (<see cref="DeepSystem.Env"/>); the deep scan and its
/// guard judge every path against them. Empty entries are left out of the root lists.</summary>
internal sealed class DeepEnv
{
    public string WindowsDir { get; init; } = "";
    public string ProgramFiles { get; init; } = "";
    public string ProgramFilesX86 { get; init; } = "";
    public string ProgramData { get; init; } = "";
    public string AppData { get; init; } = "";
    public string LocalAppData { get; init; } = "";
    public string LocalLow { get; init; } = "";
    public string StartMenu { get; init; } = "";
    public string CommonStartMenu { get; init; } = "";
    public string Desktop { get; init; } = "";
    public string CommonDesktop { get; init; } = "";
    public string Temp { get; init; } = "";
    public string UserProfile { get; init; } = "";
    /// <summary>This program's own folder: never touched.</summary>
    public string SelfDir { get; init; } = "";
    public string CommonFiles { get; init; } = "";
    public string CommonFilesX86 { get; init; } = "";

    /// <summary>The Store apps' data folder (LocalAppData\Packages).</summary>
    public string Packages => LocalAppData.Length > 0 ? System.IO.Path.Combine(LocalAppData, "Packages") : "";

    private static IEnumerable<string> Some(params string[] dirs)
        => dirs.Where(d => !string.IsNullOrWhiteSpace(d)).Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>Folders under which a leftover folder or file may be removed.</summary>
    public IEnumerable<string> AllowedRoots => Some(ProgramFiles, ProgramFilesX86, ProgramData, AppData, LocalAppData,
        LocalLow, Packages, StartMenu, CommonStartMenu, Desktop, CommonDesktop, Temp, CommonFiles, CommonFilesX86);

    /// <summary>Folders that hold shortcuts: only .lnk / .url files are removed under them.</summary>
    public IEnumerable<string> ShortcutRoots => Some(StartMenu, CommonStartMenu, Desktop, CommonDesktop);

    /// <summary>Folders whose subfolders are matched against the program's names.</summary>
    public IEnumerable<string> FolderRoots => Some(ProgramFiles, ProgramFilesX86, ProgramData, AppData, LocalAppData,
        LocalLow, Temp, CommonFiles, CommonFilesX86, Programs(StartMenu), Programs(CommonStartMenu));

    private static string Programs(string startMenu) => startMenu.Length > 0 ? System.IO.Path.Combine(startMenu, "Programs") : "";
}
