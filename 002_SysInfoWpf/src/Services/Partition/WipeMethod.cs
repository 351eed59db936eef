namespace SysInfoWpf.Services.Partition;

/// <summary>How <see cref="WipeEngine"/> overwrites a region; see WipeEngine.Passes for the pass patterns.</summary>
public enum WipeMethod
{
    Zero,
    One,
    ZeroOne,
    Dod3,
    Dod7,
    ZeroFill = Zero,
}
