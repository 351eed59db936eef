namespace SysInfoWpf.Services.NewPc;

/// <summary>One step of a test run: its id, whether it succeeded, and whether it is the step made to fail.</summary>
public sealed record NewPcSimOutcome(string Id, bool Done, bool Target);
