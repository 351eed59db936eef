namespace SysInfoWpf.Services;

/// <summary>One cell of the RAM slot board (RamSlotMath.Layout): a module, an empty slot, or the soldered-memory block.</summary>
public sealed class RamSlotCell
{
    public string Locator { get; init; } = "";
    public string Capacity { get; init; } = "";
    public string Detail { get; init; } = "";
    /// <summary>Channel letter shown on the cell ("A"); "" when the locator names none.</summary>
    public string Channel { get; init; } = "";
    /// <summary>Key the channel mode is judged by (the channel letter).</summary>
    public string ChannelKey { get; init; } = "";
    public bool Occupied { get; init; }
    public bool Onboard { get; init; }
    /// <summary>How many onboard entries the block stands for.</summary>
    public int OnboardCount { get; init; }
    /// <summary>Index of the module in the list given to Layout; -1 for an empty slot.</summary>
    public int ModuleIndex { get; init; } = -1;
}
