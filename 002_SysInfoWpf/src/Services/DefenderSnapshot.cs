namespace SysInfoWpf.Services;

/// <summary>What DefenderService read from the PC: Defender's policy and local values, service
/// start types, IFEO debuggers, files, exclusions, Get-MpComputerStatus and the installed
/// antivirus products. DefenderLogic decides everything from it. A null field = not readable.</summary>
public sealed class DefenderSnapshot
{
    /// <summary>Policy values under HKLM\SOFTWARE\Policies\Microsoft, keyed "Windows Defender\...\Name".</summary>
    public Dictionary<string, long>? PolicyValues { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Values under HKLM\SOFTWARE\Microsoft\Windows Defender, keyed "Sub\Name".</summary>
    public Dictionary<string, long>? LocalValues { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Service name → Start value; null when the service key is gone.</summary>
    public Dictionary<string, int?>? ServiceStart { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>(exe, key, Debugger) for each IFEO entry of a Defender exe.</summary>
    public List<(string Exe, string Key, string Debugger)>? IfeoDebuggers { get; set; } = [];
    /// <summary>(scope, value) of each policy exclusion (Paths / Processes / Extensions).</summary>
    public List<(string Scope, string Value)>? PolicyExclusions { get; set; } = [];
    public List<string> ExclusionPaths { get; set; } = [];
    public List<string> ExclusionProcesses { get; set; } = [];
    public bool? MsMpEngExists { get; set; }
    public bool? PlatformDirExists { get; set; }
    public List<string>? PlatformVersions { get; set; } = [];
    public bool? SecHealthUiInstalled { get; set; }
    public bool DomainJoined { get; set; }
    public bool MdmEnrolled { get; set; }
    public DefenderMpStatus? Mp { get; set; }
    public List<DefenderAvProduct> AvProducts { get; set; } = [];
}
