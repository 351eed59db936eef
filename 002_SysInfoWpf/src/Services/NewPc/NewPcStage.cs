namespace SysInfoWpf.Services.NewPc;

/// <summary>What kind of step a task is; NewPcOrder ranks the run order by it.</summary>
public enum NewPcStage
{
    BitLocker,
    WindowsUpdate,
    Runtime,
    Winget,
    Installer,
    App,
    Office,
    Tweak,
    Battery,
    Fix,
    Review,
}
