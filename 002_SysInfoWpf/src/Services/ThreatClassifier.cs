using System.Collections.Generic;

namespace SysInfoWpf.Services;

/// <summary>
/// Everything the classifier needs for one connection.
/// </summary>
public sealed class ThreatInput
{
    public string Program = "", ExePath = "", Ip = "", Domain = "", Org = "";
    public int Port;
    public string Publisher = "", Country = "";
    public bool Unsigned, WindowsFile, NewProgram, SigKnown;
    public bool Inbound;
    public int LocalPort;
    public int FanOut;
    public NetScanDetector.Alert Scan;
    public bool BadIp;
}

/// <summary>The threat level + the findings that drove it (tooltip text). Ordered working set,
/// not a <see cref="HashSet{T}"/>: the tooltip lists them in classification order.</summary>
public sealed class ThreatResult
{
    public ThreatLevel Level;
    public readonly List<string> Reasons = new();
    public string Tag = "";
    /// <summary>
    /// Every finding is appended to Reasons. Level only rises, and Tag comes from the first finding
    /// at the highest level seen; a later equal-level hit keeps the earlier tag.
    /// </summary>
    private void Add(ThreatLevel l, string tag, string why) { Reasons.Add(why); if (l > Level || (Tag.Length == 0 && l == Level)) { Level = l > Level ? l : Level; Tag = tag; } }
    internal void Hit(ThreatLevel l, string tag, string why) => Add(l, tag, why);
}
