namespace SysInfoWpf.Services;

/// <summary>Whether a symptom repair may run, or why not.</summary>
public enum RepairGate
{
    Ok,
    NothingToDo,
    NotAdmin,
    ServiceMissing,
    WuServiceDisabled,
    WuPausedByEvvovo,
    WuLockedByEvvovo,
    WuLockUnknown,
    StorePolicyBlocked,
    StoreMissing,
    StoreUnknown,
}
