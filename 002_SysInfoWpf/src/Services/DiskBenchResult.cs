namespace SysInfoWpf.Services;

/// <summary>Outcome of <see cref="DiskBenchmarkService.RunAsync(string, DiskBenchOptions?, IProgress{string}?, IProgress{DiskBenchProgress}?, CancellationToken)"/>. Speeds in MB/s (1 MB = 1,000,000 bytes).</summary>
public sealed class DiskBenchResult
{
    public double ReadMBps { get; set; }
    public double WriteMBps { get; set; }
    public bool ReadMeasured { get; set; }
    public bool WriteMeasured { get; set; }
    public DiskBenchMode Mode { get; set; }
    public long FileSizeBytes { get; set; }
    public long BlockSize { get; set; }
    public int QueueDepth { get; set; }
    public string Volume { get; set; } = "";
}
