/*
 * Verifies a chain of signed root-key envelopes, starting from the keys pinned in the executable,
 * and returns the catalog signing keys named by the last accepted record. Each envelope must
 * verify against the ring built from the previous record's root keys, and the first one against
 * the pinned keys. Each must also parse with this typ, threshold 1 and non-empty key lists, have a
 * version exactly one above its predecessor, and have an issued_at no earlier than the previous
 * one. Every failure goes through Fail, which clears Root and leaves an empty CatalogRing, so
 * callers check Ok before using any keys.
 */
using System.Security.Cryptography;
using SysInfoWpf.Services.Licensing;

namespace SysInfoWpf.Services.SoftwareCenter.Trust;

/// <summary>Noi dung mot ban ghi khoa goc catalog.</summary>
public sealed class RootDoc
{
    public int Version;
    public long IssuedAt;
    public int Threshold;
    public List<string> RootKeyPems = new();
    public List<string> CatalogKeyPems = new();
}

/// <summary>Ket qua xac minh chuoi khoa goc. Loi → HARD-STOP, CatalogRing rong.</summary>
public sealed class RootChainResult
{
    /// <summary>
    /// Error is set only by Fail, so Ok is false exactly when resolution stopped early.
    /// </summary>
    public bool Ok => Error.Length == 0;
    public string Error = "";
    public RootDoc Root;
    public LicenseKeyRing CatalogRing = new();
}

/// <summary>
/// Chuoi ban ghi khoa goc catalog, moi ban ghi ky bang khoa goc cua ban truoc.
/// </summary>
public static class CatalogRootChain
{
    public const string Typ = "evvovo_root";
    public const int MaxRootBytes = 64 * 1024;
    public const int MaxKeys = 8;

    /// <summary>
    /// chain: cac envelope khoa goc theo thu tu version, moi cai ky bang khoa goc cua ban
    /// truoc (ban dau tien bang khoa pin). pinned: khoa goc trong exe. Chi nhan threshold=1.
    /// </summary>
    public static RootChainResult Resolve(
        IReadOnlyCollection<string> pinnedRootPems,
        IEnumerable<string> chain,
        int minVersion = 0)
    {
        var r = new RootChainResult();
        var ring = RingOf(pinnedRootPems);
        if (ring.Count == 0) return Fail(r, "no pinned root key");
        RootDoc prev = null;
        var n = 0;
        // A null chain is treated as empty and ends in "empty root chain".
        foreach (var env in chain ?? [])
        {
            // Signatures are checked against the current ring, with envelopes capped at 64 KiB.
            var err = SignedBlob.Verify(env, ring, MaxRootBytes, out var canon, out var kid);
            if (err != SignedBlob.Error.None) return Fail(r, $"root[{n}] {err}");
            using var doc = SignedBlob.ParsePayload(canon, kid, Typ, out var why);
            if (doc is null) return Fail(r, $"root[{n}] {why}");
            var node = Parse(doc.RootElement, out why);
            if (node is null) return Fail(r, $"root[{n}] {why}");
            // The first record only needs version ≥ 1, and each later one must be exactly previous
            // + 1; versions 1,2,3 pass, while 1,3 fails at root[1].
            if (prev is null ? node.Version < 1 : node.Version != prev.Version + 1)
                return Fail(r, $"root[{n}] version {node.Version}");
            if (prev is not null && node.IssuedAt < prev.IssuedAt)
                return Fail(r, $"root[{n}] issued_at older");
            // Once a record is accepted, only its root keys can sign the next one, and the pinned
            // keys no longer apply.
            ring = RingOf(node.RootKeyPems);
            prev = node;
            n++;
        }
        if (prev is null) return Fail(r, "empty root chain");
        // minVersion is checked only against the last record, which rejects chains that stop at an
        // older root.
        if (prev.Version < minVersion) return Fail(r, $"root version {prev.Version} < {minVersion}");
        r.Root = prev;
        r.CatalogRing = RingOf(prev.CatalogKeyPems);
        // RingOf can drop PEMs, so this ring may be empty even though Parse required catalog keys.
        if (r.CatalogRing.Count == 0) return Fail(r, "no catalog key");
        return r;
    }

    private static RootDoc Parse(System.Text.Json.JsonElement r, out string why)
    {
        why = "";
        var node = new RootDoc
        {
            Version = (int)Math.Min(int.MaxValue, SignedBlob.Num(r, "version")),
            IssuedAt = SignedBlob.Num(r, "issued_at"),
            Threshold = (int)Math.Min(int.MaxValue, SignedBlob.Num(r, "threshold")),
            RootKeyPems = Pems(r, "root_keys"),
            CatalogKeyPems = Pems(r, "catalog_keys"),
        };
        // The checks run in order and only the first failing reason is reported.
        if (node.Threshold != 1) why = "threshold " + node.Threshold;
        else if (node.IssuedAt <= 0) why = "issued_at";
        else if (node.RootKeyPems is null || node.RootKeyPems.Count == 0) why = "root_keys";
        else if (node.CatalogKeyPems is null || node.CatalogKeyPems.Count == 0) why = "catalog_keys";
        return why.Length == 0 ? node : null;
    }

    private static List<string> Pems(System.Text.Json.JsonElement r, string name)
    {
        // Returns null for a missing field, a non-array value or more than 8 entries. A single
        // entry that is not a P-256 public PEM also rejects the whole list.
        if (!r.TryGetProperty(name, out var a) || a.ValueKind != System.Text.Json.JsonValueKind.Array ||
            a.GetArrayLength() > MaxKeys) return null;
        var list = new List<string>();
        foreach (var e in a.EnumerateArray())
        {
            var pem = e.ValueKind == System.Text.Json.JsonValueKind.String ? e.GetString() ?? "" : "";
            if (!SignedBlob.IsP256PublicPem(pem)) return null;
            list.Add(pem);
        }
        return list;
    }

    /// <summary>X.509 SPKI PEM → ring theo kid.</summary>
    public static LicenseKeyRing RingOf(IEnumerable<string> pems)
    {
        // Keys are indexed by kid, and a later PEM with the same kid replaces the earlier one;
        // PEMs with an empty kid or containing "PRIVATE KEY" are dropped.
        var dict = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pem in pems ?? [])
        {
            var kid = ShopLicenseKeys.KidFromPem(pem);
            // bo qua PEM chua khoa bi mat
            if (kid.Length > 0 && !pem.Contains("PRIVATE KEY", StringComparison.Ordinal)) dict[kid] = pem;
        }
        return new LicenseKeyRing(dict);
    }

    private static RootChainResult Fail(RootChainResult r, string why)
    {
        r.Error = why;
        // Clears any partial state so that a failed result never exposes keys.
        r.Root = null;
        r.CatalogRing = new LicenseKeyRing();
        return r;
    }
}
