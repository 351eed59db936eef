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
}

/// <summary>A rule that fired, with the task it fired for.</summary>
public readonly record struct NewPcRuleFired(NewPcRule Rule, NewPcTask Source);
