namespace SysInfoWpf.Services.SoftwareCenter;

/// <summary>Installer type of a catalog version (catalog field type).</summary>
public enum InstallerType
{
    Unknown,
    Msi,
    ExeInteractive,
    ZipPortable,
    Winget,
    MsStore,
    WebInstaller,
    Exe,
    Msix,
    InnoSetup,
}
