using System;
using System.Collections.Generic;
using SysInfoWpf.Models;

namespace SysInfoWpf.Services;

/// <summary>Per-scan mutable state shared between snapshot, disk, and LHM read phases.</summary>
public sealed class DiskInfoContext
{
    /// <summary>Raw MSStorageDriver_* rows keyed by WMI instance name.</summary>
    public Dictionary<string, byte[]> AtaData { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Threshold blocks, keyed by the same instance names as AtaData.
    /// </summary>
    public Dictionary<string, byte[]> AtaThresholds { get; } = new(StringComparer.OrdinalIgnoreCase);
    public StorageSmart[] Lhm { get; set; } = Array.Empty<StorageSmart>();
    /// <summary>
    /// LHM devices already matched to a disk in this scan; this set must start empty each scan.
    /// </summary>
    public HashSet<StorageSmart> LhmUsed { get; } = new();
    /// <summary>
    /// Disk count for the scan. MatchLhm matches by position only when this is 1.
    /// </summary>
    public int DiskCount { get; set; }
}
