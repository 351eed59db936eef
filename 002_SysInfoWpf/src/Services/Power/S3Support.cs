namespace SysInfoWpf.Services.Power;

/// <summary>S3 (classic) sleep on this machine: works natively, unavailable, unlockable on a Modern Standby machine whose firmware has S3, no S3 in the firmware, or unknown.</summary>
public enum S3Support
{
    Unknown,
    Native,
    NoSleep,
    Unlockable,
    NoFirmware,
}
