namespace SysInfoWpf.Services;

/// <summary>Settings of one <see cref="DiskBenchmarkService"/> run (checked by its Validate).</summary>
public sealed class DiskBenchOptions
{
    /// <summary>Size of the test file in MiB.</summary>
    public int FileSizeMiB { get; set; } = 1024;
    public long FileSizeBytes => (long)FileSizeMiB * 1048576L;
    public DiskBenchMode Mode { get; set; } = DiskBenchMode.All;
    /// <summary>Bytes per request; a multiple of 4096 (unbuffered I/O).</summary>
    public long BlockSize { get; set; } = 1048576;
    /// <summary>Requests kept in flight at once (1 to 64).</summary>
    public int QueueDepth { get; set; } = 8;
    /// <summary>Random offsets (RND rows) instead of a sequential sweep.</summary>
    public bool RandomAccess { get; set; }
    /// <summary>Random passes stop after this many seconds; 0 = one pass over the file.</summary>
    public double DurationSec { get; set; }
    /// <summary>Free space kept on top of the test file.</summary>
    public long FreeSpaceMargin { get; set; } = 256L * 1048576L;
    /// <summary>Name of the test file in the volume root (also what the startup sweep deletes).</summary>
    public string FileName { get; set; } = "SysInfoWpf_DiskBench.tmp";
}
