using System;
using System.Text.Json;

namespace SysInfoWpf.Services.NewPc;

/// <summary>A NewPC spec rule: a condition, an action, an ordering hint and a target.</summary>
public sealed class NewPcRule
{
    public NewPcRuleWhen When { get; set; }
    public NewPcRuleAction Action { get; set; }
    /// <summary>
    /// After and Target default to empty strings, never null.
    /// </summary>
    public string After { get; set; } = "";
    public string Target { get; set; } = "";
    /// <summary>The order window's short names for After, Target and Action.</summary>
    public string A { get => After; set => After = value; }
    public string T { get => Target; set => Target = value; }
    public NewPcRuleAction Act { get => Action; set => Action = value; }
    /// <summary>For a Turn rule, the target's on/off value when the rule was added; null for other actions.</summary>
    public bool? Value { get; set; }
    /// <summary>The sort of rule; empty for the if-then rules the order window adds.</summary>
    public string Kind { get; set; } = "";
}

/// <summary>A rule that fired, with the task it fired for.</summary>
public readonly record struct NewPcRuleFired(NewPcRule Rule, NewPcTask Source);
