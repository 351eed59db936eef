namespace SysInfoWpf;

/// <summary>One instance row of a PDH counter array: instance name, its status and its value.</summary>
public struct PdhItem
{
    public string Name;
    public uint Status;
    /// <summary>The value read as PDH_FMT_LARGE.</summary>
    public long Large;
    /// <summary>The value read as PDH_FMT_DOUBLE.</summary>
    public double Double;
}
