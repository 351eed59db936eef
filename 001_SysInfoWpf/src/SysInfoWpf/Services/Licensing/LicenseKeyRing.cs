/*
 * Stores license verification keys as PEM text, indexed by key id with ordinal (case-sensitive)
 * matching. EnvelopeResult carries the outcome of checking a signed envelope: success, crypto
 * failure, reason, payload and key id.
 */
using System;
using System.Collections.Generic;

namespace SysInfoWpf.Services.Licensing;

public sealed class LicenseKeyRing
{
    private readonly Dictionary<string, string> _pemByKid;

    public LicenseKeyRing() => _pemByKid = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// Entries with a null, empty or whitespace key or value are dropped. Keys are trimmed, so " a
    /// " and "a" become one entry, and the later one wins.
    /// </summary>
    public LicenseKeyRing(IDictionary<string, string>? pemByKid)
    {
        _pemByKid = new Dictionary<string, string>(StringComparer.Ordinal);
        if (pemByKid is null) return;
        foreach (var pair in pemByKid)
            if (!string.IsNullOrWhiteSpace(pair.Key) && !string.IsNullOrWhiteSpace(pair.Value))
                _pemByKid[pair.Key.Trim()] = pair.Value;
    }

    public int Count => _pemByKid.Count;

    public IEnumerable<KeyValuePair<string, string>> All => _pemByKid;

    /// <summary>
    /// A null kid or pem becomes an empty string, which the constructor then drops, so
    /// FromPem(null, pem) yields an empty ring with Count 0.
    /// </summary>
    public static LicenseKeyRing FromPem(string? kid, string? pem) =>
        new(new Dictionary<string, string> { [kid ?? string.Empty] = pem ?? string.Empty });
}

public sealed class EnvelopeResult
{
    public bool Ok;
    public bool CryptoFailed;
    public string Reason = string.Empty;
    public string PayloadJson = string.Empty;
    public string Kid = string.Empty;
}
