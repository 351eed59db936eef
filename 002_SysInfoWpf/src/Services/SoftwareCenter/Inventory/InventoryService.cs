using System;
using SysInfoWpf.Services.SoftwareCenter.Install;

namespace SysInfoWpf.Services.SoftwareCenter.Inventory;

/// <summary>
/// Shell-scoped read cache: reopens and repeated checks share one snapshot
/// instead of re-enumerating the machine.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class InventoryService
{
    /// <summary>
    /// Repeated calls within 60 s share one snapshot.
    /// </summary>
    public static readonly TimeSpan DefaultTtl = TimeSpan.FromSeconds(60);

    /// <summary>
    /// A read with ReadOk false goes back to its caller but is not stored, so the next Get reads
    /// again.
    /// </summary>
    private static readonly SnapshotCache<SoftwareInventory> Cache = new(
        SoftwareInventoryReader.Read,
        DefaultTtl,
        keep: static inv => inv.ReadOk);

    public static SoftwareInventory Get() => Cache.Get();

    public static void Invalidate() => Cache.Invalidate();
}
