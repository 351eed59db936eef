/*
 * Checks a signed catalog envelope and returns either a parsed catalog or a typed error. Verify
 * and CachedRevision both run VerifyCore, which checks the signature against the key ring, decodes
 * the payload as strict UTF-8 JSON, and matches alg and kid. It then checks the structure when any
 * marker field is present, parses the catalog, and applies the schema, time-window and revision
 * gates in that order. Every failure goes through Fail, which nulls Catalog, so a failed result
 * never carries a catalog.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using SysInfoWpf.Services.Licensing;
using SysInfoWpf.Services.SoftwareCenter.Trust;

namespace SysInfoWpf.Services.SoftwareCenter
{
    /// <summary>
    /// Ok depends only on Error. PayloadSha256 and Warnings are not cleared by Fail, so they can
    /// survive a failure that happens after the signature step.
    /// </summary>
    public sealed class CatalogTrustResult {
        public CatalogTrustError Error;
        public bool Ok => Error == CatalogTrustError.None;
        public SoftwareCatalog Catalog;
        public string Detail = "";
        public List<string> Warnings = new List<string>();
        /// <summary>SHA-256 (hex) of the signed catalog payload — the
        /// catalog-identity anchor the freshness document binds to
        /// (freshness.json "catalog_sha256").</summary>
        public string PayloadSha256 = "";
    }

    public static class SoftwareCatalogTrust {
        /// <summary>
        /// Payload size cap handed to SignedBlob.Verify: 4 × 1024 × 1024 = 4,194,304 bytes.
        /// </summary>
        public const int MaxPayloadBytes = 4 * 1024 * 1024;
        /// <summary>
        /// 600 seconds, so issued_at may run up to ten minutes ahead of nowUnix.
        /// </summary>
        public const long MaxClockSkewSec = 10 * 60;
        /// <summary>
        /// 31 days = 2,678,400 seconds, the largest allowed gap between expires_at and issued_at.
        /// </summary>
        public const long MaxValiditySec = 31L * 24 * 3600;

        /// <summary>
        /// A minRevision of 0 effectively disables the rollback gate, because any revision below 1
        /// already fails the time-field check.
        /// </summary>
        public static CatalogTrustResult Verify(string envelope, LicenseKeyRing ring, long nowUnix, long minRevision)
        {
            return VerifyCore(envelope, ring, nowUnix, minRevision, false);
        }

        /// <summary>CachedRevision – resolve an EXPIRED catalog's
        /// revision through the exact path the ordinary Verify uses, so the
        /// durable floor can never key off a field nobody verified. Not
        /// a bypass: the one thing it skips is the expiry gate, whose consequence
        /// "catalog expired" is preserved by the caller. Do not add a second,
        /// lenient verifier here.</summary>
        internal static long CachedRevision(string envelope, LicenseKeyRing ring, long nowUnix)
        {
            // Returns 0 when any gate other than expiry fails, because Fail leaves Catalog null.
            return VerifyCore(envelope, ring, nowUnix, 0, true).Catalog?.Revision ?? 0;
        }

        private static CatalogTrustResult VerifyCore(string envelope, LicenseKeyRing ring,
            long nowUnix, long minRevision, bool allowExpired)
        {
            var r = new CatalogTrustResult();
            byte[] pb;
            string kid;
            // kid receives the id of the key that verified the signature, and is compared with the
            // payload's own kid below.
            switch (SignedBlob.Verify(envelope, ring, MaxPayloadBytes, out pb, out kid))
            {
                case SignedBlob.Error.NoKey: return Fail(r, CatalogTrustError.NoKey, "no pinned catalog key");
                case SignedBlob.Error.BadEnvelope: return Fail(r, CatalogTrustError.BadEnvelope, "envelope format / size");
                // A fault while checking the signature is reported as a
                // fault, NOT as a forged catalog — so callers can raise an
                // observable failure instead of silently falling back to the
                // stale cache as if the signature had been checked.
                case SignedBlob.Error.CryptoFailed: return Fail(r, CatalogTrustError.CryptoFailed, "signature");
                case SignedBlob.Error.None: break;
                default: return Fail(r, CatalogTrustError.BadSignature, "signature");
            }
            // Hashed from the verified bytes before decoding, which is why the hash is set even if
            // the payload is later rejected.
            r.PayloadSha256 = SignedBlob.Sha256Hex(pb);

            string json;
            // throwOnInvalidBytes is true, so malformed byte sequences fail instead of turning
            // into replacement characters.
            try { json = new UTF8Encoding(false, true).GetString(pb); }
            catch (DecoderFallbackException) { return Fail(r, CatalogTrustError.BadPayload, "utf-8"); }

            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                    return Fail(r, CatalogTrustError.BadPayload, "not object");

                string alg = root.TryGetProperty("alg", out var a) && a.ValueKind == JsonValueKind.String
                             ? a.GetString() : "";
                string pkid = root.TryGetProperty("kid", out var idEl) && idEl.ValueKind == JsonValueKind.String
                             ? idEl.GetString() : "";
                // A payload signed by one ring key but naming a different kid is rejected.
                if (alg != "ES256") return Fail(r, CatalogTrustError.BadPayload, "alg");
                if (pkid != kid) return Fail(r, CatalogTrustError.BadPayload, "kid");

                // The strict shape check applies only when typ, schema_version or catalog is
                // present; a payload with none of them goes straight to the parser.
                if (root.TryGetProperty("schema_version", out _) ||
                    root.TryGetProperty("typ", out _) ||
                    root.TryGetProperty("catalog", out _))
                {
                    // Once any marker is present, all of these are required: typ exactly
                    // "software_catalog", schema_version of any kind, and a catalog object with
                    // categories and packages arrays.
                    if (!root.TryGetProperty("typ", out var t) || t.ValueKind != JsonValueKind.String ||
                        t.GetString() != "software_catalog" ||
                        !root.TryGetProperty("schema_version", out _) ||
                        !root.TryGetProperty("catalog", out var cat) ||
                        cat.ValueKind != JsonValueKind.Object ||
                        !cat.TryGetProperty("categories", out var cats) ||
                        cats.ValueKind != JsonValueKind.Array ||
                        !cat.TryGetProperty("packages", out var pkgs) ||
                        pkgs.ValueKind != JsonValueKind.Array)
                        return Fail(r, CatalogTrustError.BadPayload, "catalog type / structure");
                }
                // A JsonException thrown by the parser is also mapped to BadPayload.
                r.Catalog = SoftwareCatalogParser.Parse(json, r.Warnings);
            }
            catch (JsonException) { return Fail(r, CatalogTrustError.BadPayload, "json"); }

            var c = r.Catalog;
            // Only schemas 1 and 2 are accepted.
            if (c.Schema < 1 || c.Schema > 2)
                return Fail(r, CatalogTrustError.UnsupportedSchema, "schema " + c.Schema);
            // Example: issued_at 1000 with expires_at 1000 fails, because the validity window must
            // be positive.
            if (c.Revision <= 0 || c.IssuedAt <= 0 || c.ExpiresAt <= c.IssuedAt)
                return Fail(r, CatalogTrustError.BadPayload, "revision / time fields");
            // Example: issued_at of now+601 fails, while now+600 passes.
            if (c.IssuedAt > nowUnix + MaxClockSkewSec)
                return Fail(r, CatalogTrustError.NotYetValid, "issued_at in the future");
            if (c.ExpiresAt - c.IssuedAt > MaxValiditySec)
                return Fail(r, CatalogTrustError.ValidityTooLong, "validity too long");
            // Expiry is inclusive: at nowUnix == ExpiresAt the catalog is already expired.
            // allowExpired skips only this gate.
            if (!allowExpired && nowUnix >= c.ExpiresAt)
                return Fail(r, CatalogTrustError.Expired, "expired");
            // An equal revision passes; only a strictly lower one counts as rollback.
            if (c.Revision < minRevision)
                return Fail(r, CatalogTrustError.Rollback, $"revision {c.Revision} < {minRevision}");
            return r;
        }

        private static CatalogTrustResult Fail(CatalogTrustResult r, CatalogTrustError e, string d)
        {
            r.Error = e;
            r.Detail = d;
            r.Catalog = null;
            return r;
        }
    }
}
