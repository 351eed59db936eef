namespace SysInfoWpf.Services.BrowserExt;

/// <summary>The per-browser state chip of an extension row (<see cref="ExtRowLogic.Chip"/>).
/// Installed and WaitingEnable name the same chips as Have and Waiting.</summary>
public enum ExtChipKind
{
    Have,
    Waiting,
    Missing,

    Installed = Have,
    WaitingEnable = Waiting,
}
