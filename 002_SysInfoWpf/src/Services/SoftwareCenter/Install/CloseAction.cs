namespace SysInfoWpf.Services.SoftwareCenter.Install;

/// <summary>What the install hub does when the user closes it.</summary>
public enum CloseAction
{
    CloseNow,
    StayOpen,
    Hide,
    StopAndClose,
}
