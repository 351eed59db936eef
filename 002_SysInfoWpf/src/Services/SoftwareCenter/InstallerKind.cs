namespace SysInfoWpf.Services.SoftwareCenter;

/// <summary>Installer technology of the downloaded file (catalog field installer_kind); None = not declared.</summary>
public enum InstallerKind
{
    None,
    Unknown,
    Msi,
    Inno,
    Nsis,
    InstallShieldBasicMsi,
    InstallShieldScript,
    Burn,
    Squirrel,
    ClickOnce,
    PortableZip,
    WingetOnly,
    Dup,
}
