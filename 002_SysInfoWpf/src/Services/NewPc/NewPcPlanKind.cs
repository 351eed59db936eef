namespace SysInfoWpf.Services.NewPc;

/// <summary>Whether a plan installs, applies settings, or both (picks the wording).</summary>
public enum NewPcPlanKind
{
    Install,
    Apply,
    Mixed,
}
