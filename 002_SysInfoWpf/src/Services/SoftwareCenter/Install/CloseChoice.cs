namespace SysInfoWpf.Services.SoftwareCenter.Install;

/// <summary>The user's answer to the close prompt while installs run.</summary>
public enum CloseChoice
{
    Cancel,
    RunInBackground,
    StopAllAndClose,
}
