namespace SysInfoWpf.Services;

/// <summary>Outcome of reading a history file (BloatHistoryStore.Read): no file, read fine, or unreadable/corrupt.</summary>
public enum HistoryReadState
{
    Missing,
    Ok,
    Error,
}
