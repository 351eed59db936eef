namespace SysInfoWpf.Services.SoftwareCenter;

/// <summary>What the software center can offer for a package on this machine
/// (<see cref="SoftwareCenterPlanner"/>). <see cref="Ok"/> is the same value as <see cref="Installable"/>.</summary>
public enum Availability
{
    Installable,
    Ok = Installable,
    Hidden,
    Module,
    OfficialPageOnly,
    NeedsClientUpdate,
    WrongArch,
    NoValidVersion,
    SourceUnavailable,
}
