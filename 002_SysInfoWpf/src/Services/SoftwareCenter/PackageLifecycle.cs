namespace SysInfoWpf.Services.SoftwareCenter;

/// <summary>Server annotation of a package's lifecycle.</summary>
public enum PackageLifecycle
{
    Active,
    Unknown,
    Deprecated,
    VendorChanged,
    SignerChanged,
}
