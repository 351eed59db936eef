namespace SysInfoWpf.Services.NewPc;

/// <summary>What an if-then rule does to its target item, or to the whole plan (Stop).</summary>
public enum NewPcRuleAction
{
    RunNext,
    Skip,
    Stop,
    /// <summary>Set the target's on/off to the value recorded with the rule (NewPcRule.Value).</summary>
    Turn,
    /// <summary>The target is needed too.</summary>
    Require,
}
