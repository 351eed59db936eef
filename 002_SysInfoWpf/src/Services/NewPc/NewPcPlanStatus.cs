namespace SysInfoWpf.Services.NewPc;

/// <summary>Status of one line of the new-PC plan view.</summary>
public enum NewPcPlanStatus
{
    NotInstalled,
    Waiting,
    Downloading,
    Installing,
    Done,
    Present,
    Failed,
    Skipped,
    NeedsAction,
}
