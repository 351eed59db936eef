namespace SysInfoWpf.Services.Phien5;

/// <summary>Why a catalog app cannot be installed on this machine; None when it can.</summary>
public enum InstallBlocker
{
    None,
    WrongArch,
    OsTooOld,
    ClientTooOld,
}
