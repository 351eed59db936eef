namespace SysInfoWpf.Services.Power;

/// <summary>Check after the reboot that followed turning on S3 sleep: nothing to do, it works, or undo it.</summary>
public enum S3Verdict
{
    None,
    Ok,
    Undo,
}
