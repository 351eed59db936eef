namespace SysInfoWpf.Services;

/// <summary>Why a catalog app cannot be installed on this machine; None when it can.</summary>
public enum InstallBlocker
{
    None,
    WrongArch,
    OsTooOld,
    ClientTooOld,
}
