namespace SysInfoWpf.Services.NewPc;

/// <summary>When an if-then rule fires: after its item succeeds, fails, or finishes either way.</summary>
public enum NewPcRuleWhen
{
    Finished,
    Success,
    Failed,
}
