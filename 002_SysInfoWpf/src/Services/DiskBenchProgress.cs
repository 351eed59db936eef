namespace SysInfoWpf.Services;

/// <summary>Live progress of a benchmark pass: Phase "Read" or "Write", fraction done and current MB/s.</summary>
public sealed class DiskBenchProgress
{
    public string Phase { get; set; } = "";
    public double Fraction { get; set; }
    public double MBps { get; set; }
}
