namespace SysInfoWpf.Services.Partition;

/// <summary>
/// A device that can open extra read-only handles on itself, so a scan can read on several threads.
/// </summary>
public interface IParallelReadable
{
    /// <summary>A new read-only handle on the same device, or null when none can be opened.</summary>
    IBlockDevice? CloneReadOnly();
}
