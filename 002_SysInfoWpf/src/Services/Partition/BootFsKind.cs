namespace SysInfoWpf.Services.Partition;

/// <summary>File system recognised from a boot sector (BootGeometry.Detect).</summary>
public enum BootFsKind
{
    None,
    Unknown,
    Ntfs,
    Fat32,
    ExFat,
}
