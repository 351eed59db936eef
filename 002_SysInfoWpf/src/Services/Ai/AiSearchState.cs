namespace SysInfoWpf.Services.Ai;

/// <summary>State of the AI (semantic) search: off, downloading its model, building its index, ready, or failed.</summary>
public enum AiSearchState
{
    Off,
    Downloading,
    Indexing,
    Ready,
    Error,
}
