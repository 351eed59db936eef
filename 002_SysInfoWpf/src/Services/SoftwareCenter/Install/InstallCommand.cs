#nullable enable
using System;
using System.Collections.Generic;

namespace SysInfoWpf.Services.SoftwareCenter.Install;

/// <summary>
/// The command the install will run.
/// </summary>
public sealed class InstallCommand
{
    public InstallTool Tool;
    /// <summary>
    /// Both paths and Args start empty rather than null.
    /// </summary>
    public string FilePath = "", WorkingDir = "";
    public List<string> Args = new();
    /// <summary>Runs once the process has started, with its pid.</summary>
    public Action<int>? Started;
}
