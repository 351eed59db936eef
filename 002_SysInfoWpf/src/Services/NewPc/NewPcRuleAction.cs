namespace SysInfoWpf.Services.NewPc;

/// <summary>What an if-then rule does to its target item, or to the whole plan (Stop).</summary>
public enum NewPcRuleAction
{
    RunNext,
    Skip,
    Stop,
}
