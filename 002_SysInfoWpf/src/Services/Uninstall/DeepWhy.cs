namespace SysInfoWpf.Services.Uninstall;

/// <summary>Why the deep scan took an item as a leftover (worded by <see cref="DeepText.Why"/>).</summary>
internal enum DeepWhy
{
    InstallDir,
    PointsInto,
    ExactName,
    UnderPublisher,
    AllWords,
    OneWord,
    PublisherFolder,
    OwnUninstallKey,
    OrphanUninstallKey,
    StorePackageData,
    MissingTarget,
}
