using Microsoft.Win32;

namespace SysInfoWpf.Services;

/// <summary>One program's entry under an Uninstall registry key, as <see cref="UninstallEngine.ListAll"/>
/// reads it: the values the uninstall page shows and runs, and where the key lives.</summary>
public sealed class UninstallEntry
{
    /// <summary>DisplayName.</summary>
    public string Name = "";
    public string Publisher = "";
    /// <summary>DisplayVersion.</summary>
    public string Version = "";
    /// <summary>InstallLocation.</summary>
    public string Location = "";
    /// <summary>The subkey name under ...\Uninstall (a product GUID for MSI).</summary>
    public string KeyName = "";
    /// <summary>UninstallString.</summary>
    public string Uninstall = "";
    /// <summary>QuietUninstallString.</summary>
    public string Quiet = "";
    public string DisplayIcon = "";
    /// <summary>InstallDate as stored (YYYYMMDD).</summary>
    public string InstallDate = "";
    public string ParentKey = "";
    public string ReleaseType = "";
    public string ModifyPath = "";
    /// <summary>EstimatedSize, in KB.</summary>
    public int SizeKb;
    public int SystemComponent;
    public bool NoRemove;
    /// <summary>WindowsInstaller = 1.</summary>
    public bool WindowsInstaller;
    /// <summary>When the key was last written; null when unknown.</summary>
    public DateTime? KeyWritten;
    public RegistryHive Hive = RegistryHive.LocalMachine;
    public RegistryView View = RegistryView.Registry64;

    /// <summary>The key's path below its hive.</summary>
    public string KeyPath => @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + KeyName;

    public override string ToString() => Name;
}
