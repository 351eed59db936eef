namespace SysInfoWpf.Services.SoftwareCenter;

/// <summary>State of one item in the software install queue.</summary>
public enum QueueState
{
    Pending,
    Running,
    Done,
    Warning,
    Failed,
    Cancelled,
}
