namespace SysInfoWpf.Services.Partition;

/// <summary>Outcome of one safety gate before applying partition operations.</summary>
public enum GateLevel
{
    Ok,
    Info,
    Warn,
    Block,
}
