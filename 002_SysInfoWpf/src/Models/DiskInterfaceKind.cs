namespace SysInfoWpf.Models;

/// <summary>Interface of a physical disk as DiskInfoService.DetectKind classifies it.</summary>
public enum DiskInterfaceKind
{
    Other,
    SATA,
    NVMe,
}
