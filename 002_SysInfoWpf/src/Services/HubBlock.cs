namespace SysInfoWpf.Services;

/// <summary>Why a catalog card can't be installed (<see cref="HubListLogic.Block"/>).</summary>
internal enum HubBlock
{
    None,
    Expired,
    NeedsWinget,
    OfficialOnly,
}
