namespace SysInfoWpf.Services;

/// <summary>
/// Stored state of the version policy (vp.dat and the registry copy): the last accepted signed
/// document with its sequence number, the first-run time and the latest time seen (a clock turned
/// back cannot go below it).
/// </summary>
public sealed class VpState
{
    /// <summary>Sequence number of the accepted document; a document must carry a higher one to replace it.</summary>
    public long Seq { get; set; }
    /// <summary>The accepted policy document (JSON, as signed) and its signature; empty when none.</summary>
    public string Doc { get; set; } = "";
    public string Sig { get; set; } = "";
    public long FirstRun { get; set; }
    public long HighWater { get; set; }
    /// <summary>Set when loading dropped a document that the current key did not sign (not stored).</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool DroppedForeignKey { get; set; }
}
