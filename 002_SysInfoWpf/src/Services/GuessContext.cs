namespace SysInfoWpf.Services;

/// <summary>What kind of estimated value a guess notice describes (GuessNotice picks its texts by it).</summary>
public enum GuessContext
{
    Generic,
    Panel,
    Disk,
    Ram,
    Gpu,
    /// <summary>A value the program approximated on this machine.</summary>
    Estimate,
}
