namespace SysInfoWpf.Services.SoftwareCenter;

/// <summary>What the catalog allows the client to do with a package (catalog field action).</summary>
public enum PackageAction
{
    Unknown,
    OfficialPageOnly,
    OfficialDownloadUserDriven,
    ApprovedDirectDownload,
    ApprovedInteractiveInstall,
    ApprovedUnattendedInstall,
    Blocked,
    BundleInstall,
    AppAsset,
    GovernedAsset,
    Excluded,
}
