using System;

namespace SysInfoWpf.Services.SoftwareCenter.Health;

/// <summary>Saved link-health state of one catalog variant (one installer of one version), keyed by
/// <see cref="Key"/>; updated by <see cref="LinkHealthLogic.Step"/>.</summary>
public sealed class VariantState
{
    public string Key { get; set; } = "";
    public string WingetId { get; set; } = "";
    public string Slug { get; set; } = "";
    public string Version { get; set; } = "";
    public string? Sha256 { get; set; } = "";

    /// <summary>Fingerprint of the sources last fully hashed, and when.</summary>
    public string Fingerprint { get; set; } = "";
    public DateTime? HashedUtc { get; set; }

    public bool Hidden { get; set; }
    public int ConsecutiveFails { get; set; }
    public int ConsecutiveOks { get; set; }
    public DateTime? FirstFailUtc { get; set; }
    public DateTime? LastFailUtc { get; set; }
    public DateTime? LastOkUtc { get; set; }
    public string LastReason { get; set; } = "";
    public string? LastNote { get; set; } = "";
}
