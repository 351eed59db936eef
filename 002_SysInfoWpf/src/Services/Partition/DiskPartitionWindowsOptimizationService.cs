namespace SysInfoWpf.Services.Partition;

/// <summary>Sizing for copying a disk or moving Windows to another disk.</summary>
public static class DiskPartitionWindowsOptimizationService
{
    private const long MiB = 1048576;

    /// <summary>
    /// Space a partition needs on the target: a file-system volume whose used bytes are known
    /// needs its used space plus 10 % (at least 256 MiB), rounded up to 1 MiB and never more than
    /// its size; system partitions and volumes of unknown use need their full size.
    /// </summary>
    public static long RequiredCopySpace(PartInfo p)
    {
        if (p.Kind == PartKind.Unallocated) return 0;
        if (p.IsProtected || p.UsedBytes < 0 || p.FileSystem.Length == 0) return p.Size;
        long need = p.UsedBytes + Math.Max(256 * MiB, p.UsedBytes / 10);
        return Math.Min(p.Size, (need + MiB - 1) / MiB * MiB);
    }
}
