namespace SysInfoWpf.Services.SoftwareCenter.Install;

/// <summary>What to do with an unfinished job found at start.</summary>
public enum RecoveryAction
{
    None,
    Resume,
    VerifyFirst,
}
