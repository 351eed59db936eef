using System.Collections.Generic;

namespace SysInfoWpf.Services;

/// <summary>What <see cref="SymptomEngine.Execute"/> did: whether it ran, its log, the diagnosis
/// afterwards and whether that diagnosis is clean.</summary>
internal sealed class RepairReport
{
    public bool Ran { get; set; }
    public bool Verified { get; set; }
    public bool RebootNeeded { get; set; }
    public RepairPlan? After { get; set; }
    public List<string> Log { get; } = new();
}
