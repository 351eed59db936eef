namespace SysInfoWpf.Services;

/// <summary>Windows Update block state as read for the symptom engine; every flag is false when
/// <see cref="ReadOk"/> is false.</summary>
internal sealed class WuLockInfo
{
    public bool ReadOk { get; set; }
    public bool Blocked { get; set; }
    public bool HardPartial { get; set; }
    public bool SoftPaused { get; set; }
    public bool HardBackup { get; set; }
    public bool SoftBackup { get; set; }
    public bool GuardEnabled { get; set; }
    public bool WuauservDisabled { get; set; }
    public bool BitsDisabled { get; set; }
    public bool StoreAllowed { get; set; }
}
