namespace SysInfoWpf.Services.SoftwareCenter.Install;

/// <summary>Where an app is installed from.</summary>
public enum InstallSourceKind
{
    None,
    Direct,
    Winget,
    Store,
}
