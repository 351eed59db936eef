namespace SysInfoWpf.Services.NewPc;

/// <summary>Groups of the new-PC plan view, in run order.</summary>
public enum NewPcPlanGroup
{
    DiskUpdate,
    Libraries,
    Apps,
    Windows,
}
