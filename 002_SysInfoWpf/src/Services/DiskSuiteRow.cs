namespace SysInfoWpf.Services;

/// <summary>One row of the SEQ1M/RND4K suite. Speeds in MB/s (1 MB = 1,000,000 bytes).</summary>
public sealed class DiskSuiteRow
{
    public string Name { get; set; } = "";
    public long BlockSize { get; set; }
    public double ReadMBps { get; set; }
    public double WriteMBps { get; set; }
    /// <summary>Requests per second: bytes per second over the block size.</summary>
    public double ReadIops => BlockSize > 0 ? ReadMBps * 1_000_000d / BlockSize : 0;
    public double WriteIops => BlockSize > 0 ? WriteMBps * 1_000_000d / BlockSize : 0;
}
