namespace SysInfoWpf.Services;

/// <summary>One physical core from GetLogicalProcessorInformationEx: SMT flag, efficiency class and its logical-processor mask.</summary>
public sealed record CoreInfo(bool Smt, int EfficiencyClass, ulong Mask, int Group)
{
    public int Threads => System.Numerics.BitOperations.PopCount(Mask);
}
