namespace SysInfoWpf.Services.Partition;

/// <summary>
/// A random-access block device (a physical disk, a volume handle, or a window onto one):
/// byte offsets from 0 to <see cref="Length"/>, reads and writes of <c>n</c> bytes from a buffer.
/// Implemented by PhysicalDiskDevice, VolumeHandleDevice, PartitionView and OffsetDevice.
/// </summary>
public interface IBlockDevice : IDisposable
{
    /// <summary>Size in bytes (long.MaxValue when unknown).</summary>
    long Length { get; }

    /// <summary>True when writes reach the medium without a cache to flush.</summary>
    bool WriteThrough { get; }

    void Read(long offset, byte[] buffer, int count);
    void Write(long offset, byte[] buffer, int count);
    void Flush();
}
