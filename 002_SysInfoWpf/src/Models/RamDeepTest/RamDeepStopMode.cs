namespace SysInfoWpf.Models.RamDeepTest;

/// <summary>When a preset stops: after its budget, or at the first error found.</summary>
public enum RamDeepStopMode
{
    RunToBudget,
    StopOnFirstError,
}
