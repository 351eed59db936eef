/*
 * Plain data holders for probing installer variants: a target with URL, fallbacks and expected
 * hash; a result with outcome, reason, note and fingerprint; a winget installer entry; a
 * discovered candidate; and an exception naming a host whose address is blocked.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;

namespace SysInfoWpf.Services.SoftwareCenter.Health;

/// <summary>
/// One installer variant to probe.
/// </summary>
public sealed class ProbeTarget
{
    public string Key = "", WingetId = "", Slug = "", Version = "", Url = "", Sha256 = "", ManifestId = "";
    public InstallerType Type;
    public long SizeBytes;
    public CpuArch Arch;
    public System.Collections.Generic.List<string> Fallbacks = new();
    public bool Featured;
    /// <summary>
    /// Derived from Type on every read, so it cannot drift from Type.
    /// </summary>
    public bool IsWinget => Type == InstallerType.Winget;
}

public sealed class WingetInstaller
{
    public string Url = "", Sha256 = "", Arch = "";
}

public sealed class ProbeResult
{
    public ProbeOutcome Outcome;
    public bool Skipped;
    public bool Hashed;
    public string Reason = "";
    public string Note = "";
    /// <summary>
    /// LinkHealthLogic.NeedsFullHash never skips the full hash when given an empty fingerprint.
    /// </summary>
    public string Fingerprint = "";
    public System.Collections.Generic.List<string> Tried = new();
}

public sealed class Discovery
{
    public string CandidateVersion = "", CandidateUrl = "", CandidateSha256 = "";
    public string ManifestUrl = "", ManifestRef = "";
    public string Kind = "", Note = "";
}

public sealed class BlockedAddressException : Exception
{
    public BlockedAddressException(string host) : base("blocked address for host " + host) { }
}
