namespace SysInfoWpf.Services.SoftwareCenter.Install;

/// <summary>Installer family, for exit-code meaning.</summary>
public enum InstallerFamily
{
    Other,
    Msi,
    Inno,
    Nsis,
    InstallShield,
    Burn,
    Winget,
    Dup,
}
