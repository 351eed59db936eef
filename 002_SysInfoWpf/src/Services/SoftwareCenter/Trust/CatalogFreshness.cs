using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using SysInfoWpf.Services.Licensing;

namespace SysInfoWpf.Services.SoftwareCenter.Trust;

/// <summary>
/// ONE revoked package: a published installer that must never be run again.
/// </summary>
/// <remarks>
/// This list lets one installer be retired WITHOUT advancing the catalog revision.
/// </remarks>
public sealed class FreshnessBlock
{
    public string Package = "";

    /// <summary>"" or "*" = every version. An exact match is also accepted.</summary>
    public string Version = "";
    public string MinVersion = "";
    public string MaxVersion = "";
    public string ReasonVi = "";
    public string ReasonEn = "";

    public bool Matches(string slug, string version)
    {
        if (!string.Equals(slug, Package, StringComparison.Ordinal)) return false;
        // && binds tighter than ||. With no version fields at all, or with Version "*", every
        // version of the package is blocked.
        if (Version.Length == 0 && MinVersion.Length == 0 && MaxVersion.Length == 0
            || Version == "*") return true;

        var v = version ?? "";
        // An exact Version wins, and MinVersion/MaxVersion are then ignored.
        if (Version.Length > 0)
            return string.Equals(v, Version, StringComparison.OrdinalIgnoreCase)
                   || (v.Length > 0 && SoftwareCenterPlanner.CompareVersion(v, Version) == 0);

        // Unknown version: a range block applies to it.
        if (v.Length == 0) return true;
        // Both ends are inclusive, and an empty end leaves that side open.
        return (MinVersion.Length == 0 || SoftwareCenterPlanner.CompareVersion(v, MinVersion) >= 0)
            && (MaxVersion.Length == 0 || SoftwareCenterPlanner.CompareVersion(v, MaxVersion) <= 0);
    }
}

/// <summary>A parsed, signature-verified freshness document.</summary>
public sealed class FreshnessDoc
{
    public long CatalogRevision;
    public long IssuedAt;
    public long ExpiresAt;
    public string CatalogSha256 = "";
    public List<FreshnessBlock> Blocked = new();
}

/// <summary>Freshness decision and, when accepted, the document.</summary>
public sealed class FreshnessResult
{
    public CatalogTrustError Error;
    public string Detail = "";
    public FreshnessDoc Doc;
    public bool Ok => Error == CatalogTrustError.None;
}

/// <summary>
/// The signed freshness layer over the software catalog: a separately signed document
/// that names revoked installers and is floored against its own high-water mark.
/// </summary>
public static class CatalogFreshness
{
    public const string Typ = "catalog_freshness";
    public const int MaxBytes = 256 * 1024;
    public const int MaxBlocked = 500;
    public const long DefaultValiditySec = 10 * 24 * 3600; // 10 days
    /// <summary>
    /// That is 1,209,600 seconds, the longest allowed gap between issued_at and expires_at.
    /// </summary>
    public const long MaxValiditySec = 14 * 24 * 3600;     // 14 days

    public const string KillSwitchInvalid = "BLOCKED_BY_FRESHNESS";

    /// <param name="minRevision">The kill switch is its OWN signed document with its own
    /// issued_at, so it floors against its OWN high-water mark.</param>
    public static FreshnessResult Verify(string envelope, LicenseKeyRing ring, long nowUnix,
        long minRevision, long minIssuedAt)
    {
        var r = new FreshnessResult();

        // The signature is checked before any payload field is read.
        var err = SignedBlob.Verify(envelope, ring, MaxBytes, out var payload, out var keyId);
        if (err != SignedBlob.Error.None)
            return Fail(r, err switch
            {
                SignedBlob.Error.NoKey => CatalogTrustError.NoKey,
                SignedBlob.Error.BadEnvelope => CatalogTrustError.BadEnvelope,
                SignedBlob.Error.CryptoFailed => CatalogTrustError.CryptoFailed,
                _ => CatalogTrustError.BadSignature
            }, $"freshness {err}");

        var doc = SignedBlob.ParsePayload(payload, keyId, Typ, out var detail);
        using (doc)
        {
            if (doc == null) return Fail(r, CatalogTrustError.BadPayload, $"freshness {detail}");

            var root = doc.RootElement;
            r.Doc = new FreshnessDoc
            {
                CatalogRevision = SignedBlob.Num(root, "catalog_revision"),
                IssuedAt = SignedBlob.Num(root, "issued_at"),
                ExpiresAt = SignedBlob.Num(root, "expires_at"),
                CatalogSha256 = SignedBlob.Str(root, "catalog_sha256").ToLowerInvariant()
            };

            // The hash is lowercased before the hex check, so uppercase input is accepted.
            if (r.Doc.CatalogRevision <= 0 || r.Doc.IssuedAt <= 0 ||
                r.Doc.ExpiresAt <= r.Doc.IssuedAt || !HexRe.IsMatch(r.Doc.CatalogSha256))
                return Fail(r, CatalogTrustError.BadPayload, "freshness fields");

            if (r.Doc.ExpiresAt - r.Doc.IssuedAt > MaxValiditySec)
                return Fail(r, CatalogTrustError.ValidityTooLong, "freshness validity too long");

            // Allows 600 seconds of clock skew.
            if (r.Doc.IssuedAt > nowUnix + 10 * 60)
                return Fail(r, CatalogTrustError.NotYetValid, "freshness issued_at in the future");

            // A document without "blocked" is valid and blocks nothing.
            if (root.TryGetProperty("blocked", out var blocked))
            {
                if (blocked.ValueKind != JsonValueKind.Array || blocked.GetArrayLength() > MaxBlocked)
                    return Fail(r, CatalogTrustError.BadPayload, "blocked");
                foreach (var e in blocked.EnumerateArray())
                {
                    var b = new FreshnessBlock
                    {
                        Package = SignedBlob.Str(e, "package"),
                        Version = SignedBlob.Str(e, "version"),
                        MinVersion = SignedBlob.Str(e, "min_version"),
                        MaxVersion = SignedBlob.Str(e, "max_version"),
                        ReasonVi = SignedBlob.Str(e, "reason_vi"),
                        ReasonEn = SignedBlob.Str(e, "reason_en")
                    };
                    // One malformed slug rejects the whole document, not just the entry.
                    if (!SlugRe.IsMatch(b.Package)) return Fail(r, CatalogTrustError.BadPayload, "blocked package");
                    r.Doc.Blocked.Add(b);
                }
            }

            // Floors. A document that has been accepted once can never be withdrawn by date.
            if (r.Doc.CatalogRevision < minRevision)
                return Fail(r, CatalogTrustError.Rollback,
                    $"freshness revision {r.Doc.CatalogRevision} < {minRevision}");
            // Equal values pass, so the same document verifies again after it has been accepted.
            if (r.Doc.IssuedAt < minIssuedAt)
                return Fail(r, CatalogTrustError.Rollback,
                    $"freshness issued_at {r.Doc.IssuedAt} < {minIssuedAt}");
        }

        return r;
    }

    /// <summary>
    /// Marks every version named by a standing block <see cref="KillSwitchInvalid"/>. Returns
    /// how many were marked, for diagnostics.
    /// </summary>
    public static int ApplyBlocked(SoftwareCatalog c, IReadOnlyCollection<FreshnessBlock> blocks)
    {
        var n = 0;
        // A null catalog or an empty list marks nothing.
        if (c == null || blocks == null || blocks.Count == 0) return 0;
        foreach (var p in c.Packages)
            foreach (var v in p.Versions)
                if (blocks.Any(b => b.Matches(p.Slug, v.Version)))
                { v.Invalid = KillSwitchInvalid; n++; }
        return n;
    }

    /// <summary>
    /// Freezes installs on every package; automatic actions fall back to the official page only.
    /// </summary>
    public static void FreezeInstalls(SoftwareCatalog c)
    {
        if (c == null) return;
        foreach (var p in c.Packages)
        {
            p.InstallFrozen = true;
            // Packages whose action is not automatic keep their action.
            if (SoftwareCenterPlanner.IsAutoAction(p.Action))
                p.Action = PackageAction.OfficialPageOnly;
        }
    }

    private static FreshnessResult Fail(FreshnessResult r, CatalogTrustError e, string d)
    { r.Error = e; r.Detail = d; r.Doc = null; return r; }

    /// <summary>
    /// 1 to 64 characters, starting with a lowercase letter or digit. This is why Matches can
    /// compare slugs case-sensitively.
    /// </summary>
    private static readonly Regex SlugRe = new("^[a-z0-9][a-z0-9._-]{0,63}$", RegexOptions.CultureInvariant);
    private static readonly Regex HexRe = new("^[0-9a-f]{64}$", RegexOptions.CultureInvariant);
}
