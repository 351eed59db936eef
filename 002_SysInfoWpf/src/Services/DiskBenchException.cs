namespace SysInfoWpf.Services;

/// <summary>A benchmark failure whose message is shown to the user as is.</summary>
public sealed class DiskBenchException : Exception
{
    public DiskBenchException(string message) : base(message) { }
    public DiskBenchException(string message, Exception inner) : base(message, inner) { }
}
