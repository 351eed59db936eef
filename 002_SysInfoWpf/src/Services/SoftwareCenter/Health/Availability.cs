using SysInfoWpf.Services.Licensing;
using SysInfoWpf.Services.SoftwareCenter.Trust;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services.SoftwareCenter.Health;

/// <summary>
/// availability.json – the Health bot's output. It carries no URLs and no replacement installer
/// values, and every rule below fails closed.
/// </summary>
public static class AvailabilityKeys
{
    /// <summary>P-256 public keys for the Health bot signing key.</summary>
    public static readonly string[] PublicKeyPems = new[]
    {
        "-----BEGIN PUBLIC KEY-----"
        + "\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE4Kwxffld1pD1Ho+UP+i9NJM56Xcj"
        + "\nJX4rPzyETqiYSaoJ3H8VWYfnMVi2/fzNEnEuKyFa1TN2e8MRS12H5BKiHg=="
        + "\n-----END PUBLIC KEY-----",
    };
}

/// <summary>One hidden-now variant entry. Never a URL or an install value.</summary>
public sealed class AvailabilityEntry
{
    /// <summary>
    /// These names are the wire format and must stay in step with EntryFields; any other name makes
    /// Verify reject the whole file.
    /// </summary>
    [JsonPropertyName("winget_id")] public string WingetId { get; set; } = "";
    [JsonPropertyName("slug")] public string Slug { get; set; } = "";
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    [JsonPropertyName("reason")] public string Reason { get; set; } = "";
    [JsonPropertyName("since")] public long Since { get; set; }
    [JsonPropertyName("note")] public string Note { get; set; } = "";
}

public sealed class AvailabilityDoc
{
    /// <summary>
    /// These names must stay in step with TopFields. Sign adds alg and kid to the same object.
    /// </summary>
    [JsonPropertyName("typ")] public string Typ { get; set; } = AvailabilityList.Typ;
    [JsonPropertyName("schema")] public int Schema { get; set; } = AvailabilityList.Schema;
    [JsonPropertyName("catalog_revision")] public long CatalogRevision { get; set; }
    [JsonPropertyName("catalog_sha256")] public string CatalogSha256 { get; set; } = "";
    [JsonPropertyName("sequence")] public long Sequence { get; set; }
    [JsonPropertyName("generated_at")] public long GeneratedAt { get; set; }
    [JsonPropertyName("expires_at")] public long ExpiresAt { get; set; }
    [JsonPropertyName("hidden")] public List<AvailabilityEntry> Hidden { get; set; } = new();

    /// <summary>Unsigned payload – the input to <see cref="AvailabilityList.Sign"/>.</summary>
    public string ToPayloadJson() => JsonSerializer.Serialize(this);
}

/// <summary>What the verifier needs to know beyond the file: which catalog is active and whether the
/// catalog switched availability off.</summary>
public sealed class AvailabilityContext
{
    public long CatalogRevision;
    public string CatalogSha256 = "";      // empty = not yet known → revision match alone decides
    public int PackageCount;
    public bool Disabled;                  // availability_disabled, signed, in catalog.json
    /// <summary>
    /// Compared case-insensitively against the signing kid.
    /// </summary>
    public IReadOnlyCollection<string> RevokedKids = System.Array.Empty<string>();
}

public sealed class AvailabilityResult
{
    public AvailabilityError Error;
    public AvailabilityDoc? Doc;
    /// <summary>
    /// Fail also clears Doc, so a Doc is only present when Ok.
    /// </summary>
    public bool Ok => Error == AvailabilityError.None;
    public string Detail = "";
    public string Kid = "";
}

/// <summary>
/// Sign + verify. Phased: envelope → signature → kid, then payload → freshness → sequence →
/// catalog binding → subset cap. Reusing the catalog's chain functions keeps one envelope implementation.
/// </summary>
public static class AvailabilityList
{
    /// <summary>
    /// Verify requires an exact match of Typ and Schema.
    /// </summary>
    public const string Typ = "software_availability";
    public const int Schema = 1;
    /// <summary>256 KiB cap for the signed envelope.</summary>
    public const int MaxBytes = 256 * 1024;
    /// <summary>
    /// These limits bound both Verify and the truncation in BuildAvailability.
    /// </summary>
    public const int MaxReason = 64;
    public const int MaxNote = 300;
    public const int MaxId = 128;
    /// <summary>
    /// 86400 s; also the default TTL in BuildAvailability.
    /// </summary>
    public const long MaxTtlSec = 24 * 3600;
    /// <summary>
    /// 600 s of tolerance for a generated_at ahead of the client clock.
    /// </summary>
    public const long MaxClockSkewSec = 10 * 60;

    /// <summary>Server side: envelope {"payload":…,"alg","kid"} with a detached ES256 signature.</summary>
    public static string Sign(string payloadJson, string privatePem)
    {
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(privatePem);
        // Verify demands alg ES256, so any other curve or size is refused before signing.
        if (ecdsa.KeySize != 256) throw new System.ArgumentException("availability key must be ECDSA P-256");
        // Same kid format as ShopLicenseKeys.KidFromPem – one format for every key in the product.
        var kid = ShopLicenseKeys.KidFromPem(ecdsa.ExportSubjectPublicKeyInfoPem());

        // Splice alg/kid into the payload object; ToPayloadJson() stays the single source of payload bytes.
        var obj = JsonNode.Parse(payloadJson)!.AsObject();
        obj["alg"] = "ES256";
        obj["kid"] = kid;
        // These exact bytes, with alg and kid inside, are what gets signed and base64'd into the
        // envelope. Their SHA-256 also gives the 16-hex-char etag. Verify checks the inner alg and
        // kid, so they must be part of the signed bytes.
        var canonical = Encoding.UTF8.GetBytes(obj.ToJsonString());
        // Fixed-size r||s (64 bytes for P-256), not DER.
        var signature = ecdsa.SignData(canonical, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

        // Read header around the envelope.
        return new JsonObject
        {
            ["ok"] = true,
            ["alg"] = "ES256",
            ["kid"] = kid,
            ["revision"] = obj["catalog_revision"]?.DeepClone(),
            ["etag"] = SignedBlob.Sha256Hex(canonical)[..16],
            ["envelope"] = Convert.ToBase64String(canonical) + "." + Convert.ToBase64String(signature),
        }.ToJsonString();
    }

    /// <summary>The pure verifier. Fail-closed: any doubt → hide nothing.</summary>
    public static AvailabilityResult Verify(string text, IReadOnlyCollection<string> pinnedPems,
                                            AvailabilityContext ctx, long nowUnix, long minSequence)
    {
        var r = new AvailabilityResult();
        // With no pinned key nothing is hidden at all.
        if (pinnedPems == null || pinnedPems.Count == 0) return Fail(r, AvailabilityError.Off, "no availability key pinned");
        if (ctx == null) return Fail(r, AvailabilityError.CatalogMismatch, "no catalog");
        // availability_disabled comes from the signed catalog: the kill switch when a Health bot misclassifies.
        if (ctx.Disabled) return Fail(r, AvailabilityError.AdminDisabled, "availability_disabled in signed catalog");
        // Allows room for base64 growth and the read header; the exact byte cap is enforced by
        // SignedBlob.Verify.
        if (string.IsNullOrWhiteSpace(text) || text.Length > MaxBytes * 2) return Fail(r, AvailabilityError.BadEnvelope, "size");

        var trimmed = text.Trim();
        var hintKid = "";
        // A leading "{" means the read header written by Sign; otherwise the text is treated as
        // the bare envelope.
        if (trimmed.StartsWith("{", StringComparison.Ordinal))
        {
            // Optional read header: the envelope is the value of "envelope".
            try
            {
                using var wrapper = JsonDocument.Parse(trimmed);
                var we = wrapper.RootElement;
                if (we.ValueKind != JsonValueKind.Object) return Fail(r, AvailabilityError.BadEnvelope, "wrapper");
                trimmed = Str(wrapper.RootElement, "envelope");
                // The header kid is unsigned and only chooses between UnknownKid and BadSignature,
                // never trust.
                hintKid = Str(wrapper.RootElement, "kid");
            }
            catch (JsonException) { return Fail(r, AvailabilityError.BadEnvelope, "wrapper json"); }
        }
        if (trimmed.Length == 0) return Fail(r, AvailabilityError.BadEnvelope, "no envelope");

        var ring = CatalogRootChain.RingOf(pinnedPems);
        var err = SignedBlob.Verify(trimmed, ring, MaxBytes, out var payload, out var kid);
        if (err == SignedBlob.Error.BadEnvelope) return Fail(r, AvailabilityError.BadEnvelope, "envelope format / size");
        if (err != SignedBlob.Error.None)
        {
            // Distinguish "my pinned set is behind" from a genuine bad signature.
            if (hintKid.Length > 0 && !ring.All.Any(kv => kv.Key == hintKid))
                return Fail(r, AvailabilityError.UnknownKid, "kid " + hintKid);
            return Fail(r, AvailabilityError.BadSignature, "signature");
        }
        r.Kid = kid;
        // Revocation is checked against the kid proven by the signature, not the header hint.
        if (ctx.RevokedKids != null && ctx.RevokedKids.Contains(kid, System.StringComparer.OrdinalIgnoreCase))
            return Fail(r, AvailabilityError.RevokedKid, "kid " + kid + " revoked by catalog");

        // ---- payload checks ----
        AvailabilityDoc doc = new();
        try
        {
            // The throwing decoder turns invalid UTF-8 into DecoderFallbackException, caught below
            // as BadPayload.
            using var jdoc = JsonDocument.Parse(new UTF8Encoding(false, true).GetString(payload),
                new JsonDocumentOptions { MaxDepth = 8 });
            var root = jdoc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return Fail(r, AvailabilityError.BadPayload, "not object");
            // One unknown top-level field rejects the whole file.
            foreach (var p in root.EnumerateObject()) if (!TopFields.Contains(p.Name))
                return Fail(r, AvailabilityError.ForbiddenField, "field '" + p.Name + "'");

            // The payload's own kid must equal the signing kid, binding the content to that key.
            if (Str(root, "typ") != Typ || Str(root, "alg") != "ES256" || Str(root, "kid") != kid
                || Num(root, "schema") != Schema)
                return Fail(r, AvailabilityError.BadPayload, "typ / alg / kid / schema");
            // Num yields 0 for missing, non-integer or out-of-range values, so such fields fail
            // the check below.
            doc.CatalogRevision = Num(root, "catalog_revision");
            // Lowercased first because HexRe accepts only lowercase.
            doc.CatalogSha256 = Str(root, "catalog_sha256").ToLowerInvariant();
            doc.Sequence = Num(root, "sequence");
            doc.GeneratedAt = Num(root, "generated_at");
            doc.ExpiresAt = Num(root, "expires_at");
            // catalog_sha256 is optional; when empty, only the revision binds the file.
            if (doc.CatalogRevision <= 0 || doc.Sequence <= 0 || doc.GeneratedAt <= 0
                || doc.ExpiresAt <= doc.GeneratedAt
                || (doc.CatalogSha256.Length > 0 && !HexRe.IsMatch(doc.CatalogSha256)))
                return Fail(r, AvailabilityError.BadPayload, "fields");

            if (!root.TryGetProperty("hidden", out var hidden) || hidden.ValueKind != JsonValueKind.Array)
                return Fail(r, AvailabilityError.BadPayload, "hidden");
            // The first bad entry rejects the whole list; there is no partial use.
            foreach (var item in hidden.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) return Fail(r, AvailabilityError.BadPayload, "entry");
                foreach (var p in item.EnumerateObject())
                {
                    if (!EntryFields.Contains(p.Name))
                        return Fail(r, AvailabilityError.ForbiddenField, "entry field '" + p.Name + "'");
                    // Any URL-shaped string anywhere in an entry is a forbidden field, not a note to be rendered.
                    if (p.Value.ValueKind == JsonValueKind.String
                        && (p.Value.GetString() ?? "").Contains("://", System.StringComparison.Ordinal))
                        return Fail(r, AvailabilityError.ForbiddenField, "url in '" + p.Name + "'");
                }
                var e = new AvailabilityEntry
                {
                    WingetId = Str(item, "winget_id"), Slug = Str(item, "slug"), Version = Str(item, "version"),
                    Sha256 = Str(item, "sha256").ToLowerInvariant(), Reason = Str(item, "reason"),
                    Since = Num(item, "since"), Note = Str(item, "note"),
                };
                // Each entry needs a winget id or a slug, plus a version. Lengths are measured
                // after Str trims.
                if ((e.WingetId.Length == 0 && e.Slug.Length == 0) || e.WingetId.Length > MaxId || e.Slug.Length > MaxId
                    || e.Version.Length == 0 || e.Version.Length > MaxId
                    || (e.Sha256.Length > 0 && !HexRe.IsMatch(e.Sha256))
                    || e.Reason.Length > MaxReason || e.Note.Length > MaxNote)
                    return Fail(r, AvailabilityError.BadPayload, "entry key / length");
                doc.Hidden.Add(e);
            }
        }
        catch (System.Exception ex) when (ex is JsonException or System.Text.DecoderFallbackException or System.InvalidOperationException)
        {
            return Fail(r, AvailabilityError.BadPayload, "payload json");
        }

        // Example: generated_at 1000 with expires_at 87401 gives a TTL of 86401 s and fails.
        if (doc.ExpiresAt - doc.GeneratedAt > MaxTtlSec) return Fail(r, AvailabilityError.TtlTooLong, "ttl > 24h");
        if (doc.GeneratedAt > nowUnix + MaxClockSkewSec) return Fail(r, AvailabilityError.NotYetValid, "generated_at in the future");
        // At expires_at itself the file already counts as expired.
        if (nowUnix >= doc.ExpiresAt) return Fail(r, AvailabilityError.Expired, "expired");
        // A sequence equal to minSequence passes, so the same file can be verified again.
        if (doc.Sequence < minSequence) return Fail(r, AvailabilityError.Replay, $"sequence {doc.Sequence} < {minSequence}");
        // A hash in the file must equal the context's. An empty context hash therefore fails any
        // file that carries one.
        if (doc.CatalogRevision != ctx.CatalogRevision
            || (doc.CatalogSha256.Length > 0 && !string.Equals(doc.CatalogSha256, ctx.CatalogSha256 ?? "", System.StringComparison.OrdinalIgnoreCase)))
            return Fail(r, AvailabilityError.CatalogMismatch, $"catalog revision {doc.CatalogRevision} vs {ctx.CatalogRevision} / sha256");
        // Example: 40 packages allow 10 entries and 11 fail; with PackageCount 0 any entry fails.
        if (doc.Hidden.Count > ctx.PackageCount * 0.25)      // the 25 %-of-catalog subset backstop
            return Fail(r, AvailabilityError.TooMany, $"{doc.Hidden.Count} hidden > {0.25:P0} of {ctx.PackageCount}");

        r.Doc = doc;
        return r;
    }

    /// <summary>Fetch-or-cache fallback logic: a freshly fetched file is used when it verifies; otherwise
    /// the cached one is used when it verifies.</summary>
    public static (AvailabilityResult? Use, bool UsedFresh, AvailabilityResult? Fresh) Pick(
        string? fetched, string? cached, IReadOnlyCollection<string> pinnedPems, AvailabilityContext ctx,
        long nowUnix, long minSequence)
    {
        AvailabilityResult? fresh = null;
        if (!string.IsNullOrWhiteSpace(fetched))
        {
            // A verified fresh file always wins over the cache.
            var f = Verify(fetched, pinnedPems, ctx, nowUnix, minSequence);
            if (f.Ok) return (f, true, null);
            fresh = f;          // kept for the diagnostics export ("why is my file ignored")
        }
        // Identical text would only repeat the same failure.
        if (!string.IsNullOrWhiteSpace(cached) && cached != fetched)
        {
            var c = Verify(cached, pinnedPems, ctx, nowUnix, minSequence);
            if (c.Ok) return (c, false, fresh);
        }
        // A null Use means nothing is hidden.
        return (null, false, fresh);
    }

    /// <summary>Variant key match: winget_id/slug + version + sha256 (sha only when the entry has one).</summary>
    public static bool Matches(AvailabilityEntry e, string wingetId, string slug, string version, string sha256)
    {
        // Either the winget id or the slug may match, case-insensitively; empty entry fields never
        // match.
        var idOk = (e.WingetId.Length > 0 && string.Equals(e.WingetId, wingetId ?? "", System.StringComparison.OrdinalIgnoreCase))
                   || (e.Slug.Length > 0 && string.Equals(e.Slug, slug ?? "", System.StringComparison.OrdinalIgnoreCase));
        if (!idOk || !string.Equals(e.Version, version ?? "", System.StringComparison.OrdinalIgnoreCase)) return false;
        // An entry without sha256 hides every build of that version.
        return e.Sha256.Length == 0 || string.Equals(e.Sha256, sha256 ?? "", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>First matching entry for a variant, or null.</summary>
    public static AvailabilityEntry? Find(AvailabilityDoc? doc, (string id, string slug, string version, string sha256) k)
    {
        if (doc == null) return null;
        return doc.Hidden.FirstOrDefault(e => Matches(e, k.id, k.slug, k.version, k.sha256));
    }

    /// <summary>Apps of a catalog that availability.json hides, preserving catalog order.
    /// key(app) → (winget_id, slug, version, sha256) of the installed variant.</summary>
    public static List<T> Hidden<T>(IEnumerable<T> apps, AvailabilityDoc? doc, System.Func<T, (string, string, string, string)> key)
    {
        var list = new List<T>();
        if (doc == null || doc.Hidden.Count == 0 || apps == null) return list;
        // Apps keep their catalog order.
        foreach (var a in apps) if (Find(doc, key(a)) != null) list.Add(a);
        return list;
    }

    private static AvailabilityResult Fail(AvailabilityResult r, AvailabilityError e, string d)
    { r.Error = e; r.Detail = d; r.Doc = null; return r; }

    private static readonly HashSet<string> TopFields = new(StringComparer.Ordinal)
        { "typ", "alg", "kid", "schema", "catalog_revision", "catalog_sha256", "sequence",
          "generated_at", "expires_at", "hidden" };
    private static readonly HashSet<string> EntryFields = new(StringComparer.Ordinal)
        { "winget_id", "slug", "version", "sha256", "reason", "since", "note" };
    /// <summary>
    /// Exactly 64 lowercase hex chars, the length of a SHA-256 hex digest.
    /// </summary>
    private static readonly Regex HexRe = new("^[0-9a-f]{64}$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Trimmed; a missing or non-string value gives "".
    /// </summary>
    private static string Str(JsonElement e, string n)
        => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "").Trim() : "";
    private static long Num(JsonElement e, string n)
        => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var x) ? x : 0;
}
