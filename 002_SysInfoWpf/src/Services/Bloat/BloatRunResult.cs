namespace SysInfoWpf.Services.Bloat;

/// <summary>What a removal run did to one item (<see cref="BloatScopePlan.Summary"/>).</summary>
public enum BloatRunResult
{
    Applied,
    Skipped,
    Failed,
}
