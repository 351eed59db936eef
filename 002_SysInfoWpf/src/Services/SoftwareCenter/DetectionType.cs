namespace SysInfoWpf.Services.SoftwareCenter;

/// <summary>Detection signal type declared in the catalog; Unknown for unrecognized.</summary>
public enum DetectionType
{
    Unknown,
    Arp,
    MsiUpgradeCode,
    MsiProductCode,
    File,
    FileExists,
    FileVersion,
    Unins,
    Squirrel,
    Appx,
    Registry,
    RegistryValue,
}
