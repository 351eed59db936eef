namespace SysInfoWpf.Services.Partition;

/// <summary>State of one queued operation while the executor runs (ApplyProgress.States).</summary>
public enum OpRunState
{
    Pending,
    Running,
    Done,
    Failed,
    NotRun,
}
