namespace SysInfoWpf.Services.Partition;

/// <summary>What a region of a disk layout is. Os and System name the Windows partition too.</summary>
public enum PartKind
{
    Unallocated,
    Data,
    Windows,
    Esp,
    Msr,
    Recovery,
    OtherSystem,
    Os = Windows,
    System = Windows,
}
