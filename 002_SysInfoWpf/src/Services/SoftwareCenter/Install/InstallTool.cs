namespace SysInfoWpf.Services.SoftwareCenter.Install;

/// <summary>Tool that runs an install command.</summary>
public enum InstallTool
{
    Installer,
    Exe,
    Msiexec,
    Inno,
    Winget,
}
