using System;
using System.Collections.Generic;

namespace SysInfoWpf.Services.SoftwareCenter.Health;

/// <summary>The monitoring view of link health: the variants hidden as broken.</summary>
public sealed class HealthList
{
    public DateTime GeneratedUtc { get; set; }
    public long CatalogRevision { get; set; }
    public List<HealthEntry> Hidden { get; set; } = new();
}

/// <summary>One hidden variant in <see cref="HealthList"/>.</summary>
public sealed class HealthEntry
{
    public string WingetId { get; set; } = "";
    public string Slug { get; set; } = "";
    public string Version { get; set; } = "";
    public string Reason { get; set; } = "";
    public DateTime SinceUtc { get; set; }
    public int Fails { get; set; }
    public string? Note { get; set; } = "";
}
