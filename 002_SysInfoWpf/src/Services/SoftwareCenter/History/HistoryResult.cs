namespace SysInfoWpf.Services.SoftwareCenter.History;

/// <summary>Result class of a finished install job on the history page.</summary>
public enum HistoryResult
{
    Succeeded,
    Failed,
    Cancelled,
    Interrupted,
}
