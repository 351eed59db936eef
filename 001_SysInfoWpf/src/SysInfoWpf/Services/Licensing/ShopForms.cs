/*
 * ShopPolicy holds a shop policy read from a signed envelope: Accept verifies the envelope with a
 * key ring, Parse reads and clamps its fields, and then revision and issue-time floors are
 * enforced. A loaded policy answers a feature's mode, whether an app version is treated as free,
 * and which known network hash the current SSIDs match. ShopGhost takes a batch id from a
 * separately signed ghost envelope, optionally bound to a seal secret, and FileValid checks that
 * id against the policy's revocation list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DeviceSecurity;

namespace SysInfoWpf.Services.Licensing;

public sealed class ShopPolicy
{
    public const string TypeTag = "shop_policy";
    public const string DefaultLockedMessage = "Tính năng này cần bản quyền EVVOVO. Bấm Kích hoạt bản quyền để đăng nhập hoặc mua gói.";
    public const string DefaultOffMessage = "Tính năng này đang tạm ngưng.";

    /// <summary>
    /// Accept compares this against the highest revision seen so far and refuses older policies.
    /// </summary>
    public long Revision;
    public long IssuedAt;
    /// <summary>
    /// These defaults are also what Floor returns, so the fallback policy enforces licensing with
    /// the stock messages and no feature overrides.
    /// </summary>
    public bool Enforce = true;
    public int LeaseDays = 30;
    public bool RenewOnConnect = true;
    /// <summary>
    /// Set only by Floor; ShopGhost.FileValid rejects every ghost batch while the floor policy is
    /// in force.
    /// </summary>
    public bool IsFloor;
    public string LockedMessage = DefaultLockedMessage;
    public string OffMessage = DefaultOffMessage;
    /// <summary>
    /// An empty salt turns SSID matching off entirely in MatchSsid.
    /// </summary>
    public string SsidSalt = "";
    public int SsidIter = 120000;
    public HashSet<string> SsidHashes = new HashSet<string>(StringComparer.Ordinal);
    public Dictionary<string, ShopFeatureMode> Features = new Dictionary<string, ShopFeatureMode>(StringComparer.Ordinal);
    /// <summary>
    /// Holds revoked batch ids exactly as received, compared ordinally and case-sensitively by
    /// FileValid.
    /// </summary>
    public HashSet<string> GhostRevoked = new HashSet<string>(StringComparer.Ordinal);
    public HashSet<string> BetaVersions = new HashSet<string>(StringComparer.Ordinal);
    public List<string> FreeRules = new List<string>();
    /// <summary>
    /// Parse only ever stores a single letter A through Z here.
    /// </summary>
    public char EmergencyLetter = 'A';
    public int EmergencyDays = 15;
    public string EmergencyPassHashB64 = "";
    public string EmergencySalt = "";
    public int EmergencyIter = 120000;
    public string EmergencyHelp = "";

    public static ShopPolicy Floor()
    {
        return new ShopPolicy { IsFloor = true };
    }

    public ShopFeatureMode ModeOf(string featureId)
    {
        // An explicit entry in Features wins; a null id or a feature the policy omits falls back
        // to ShopFeatureCatalog.DefaultOf.
        if (featureId != null && Features.TryGetValue(featureId, out ShopFeatureMode m)) return m;
        return ShopFeatureCatalog.DefaultOf(featureId);
    }

    /// <summary>
    /// Returns null with a reason code on any rejection and leaves reason empty on success;
    /// malformed JSON or any other exception becomes "POLICY_PARSE:" plus the exception message.
    /// </summary>
    public static ShopPolicy Parse(string payloadJson, out string reason)
    {
        reason = "";
        try
        {
            using (JsonDocument doc = JsonDocument.Parse(payloadJson ?? ""))
            {
                JsonElement d = doc.RootElement;
                if (d.ValueKind != JsonValueKind.Object) { reason = "POLICY_SHAPE"; return null; }
                if (!string.Equals(JsonReader.GetText(d, "typ"), TypeTag, StringComparison.Ordinal)) { reason = "POLICY_TYP"; return null; }
                // The -1 default makes a missing or non-numeric "v" fail; revision 0 is accepted.
                long v = JsonReader.GetLong(d, "v", -1);
                if (v < 0) { reason = "POLICY_V"; return null; }
                ShopPolicy p = new ShopPolicy
                {
                    Revision = v,
                    IssuedAt = JsonReader.GetLong(d, "issued_at"),
                    Enforce = JsonReader.GetFlag(d, "enforce", true),
                    LeaseDays = (int)Math.Max(0, Math.Min(36500, JsonReader.GetLong(d, "lease_days", 30)))
                };
                string lockedMessage = JsonReader.GetText(d, "locked_message").Trim();
                string offMessage = JsonReader.GetText(d, "off_message").Trim();
                // Blank or whitespace-only messages keep the built-in defaults.
                if (lockedMessage.Length > 0) p.LockedMessage = lockedMessage;
                if (offMessage.Length > 0) p.OffMessage = offMessage;
                p.RenewOnConnect = JsonReader.GetFlag(d, "renew_on_connect", true);

                if (d.TryGetProperty("ns", out JsonElement ns) && ns.ValueKind == JsonValueKind.Object)
                {
                    // The salt is lowercased and iterations clamped into 1..10000000; a missing
                    // iter gives 120000.
                    p.SsidSalt = JsonReader.GetText(ns, "salt").Trim().ToLowerInvariant();
                    p.SsidIter = (int)Math.Max(1, Math.Min(10000000, JsonReader.GetLong(ns, "iter", 120000)));
                    if (ns.TryGetProperty("h", out JsonElement arr) && arr.ValueKind == JsonValueKind.Array)
                        foreach (JsonElement h in arr.EnumerateArray())
                        {
                            if (h.ValueKind != JsonValueKind.String) continue;
                            string hv = (h.GetString() ?? "").Trim().ToLowerInvariant();
                            // Hashes are lowercased before the ShopHex.IsHex(…, 64) check, and
                            // entries failing it are dropped without error.
                            if (ShopHex.IsHex(hv, 64)) p.SsidHashes.Add(hv);
                        }
                }
                if (d.TryGetProperty("features", out JsonElement feats) && feats.ValueKind == JsonValueKind.Object)
                    foreach (JsonProperty fp in feats.EnumerateObject())
                    {
                        if (fp.Value.ValueKind != JsonValueKind.String) continue;
                        // Non-string values are skipped, the feature's catalog default is passed
                        // to ParseMode as the fallback, and a later duplicate key overwrites an
                        // earlier one.
                        p.Features[fp.Name] = ShopFeatureCatalog.ParseMode(fp.Value.GetString(), ShopFeatureCatalog.DefaultOf(fp.Name));
                    }
                if (d.TryGetProperty("revoked_session", out JsonElement rv) && rv.ValueKind == JsonValueKind.Array)
                    foreach (JsonElement r in rv.EnumerateArray())
                        if (r.ValueKind == JsonValueKind.String && ShopHex.IsHex(r.GetString() ?? "", 16)) p.GhostRevoked.Add(r.GetString());
                if (d.TryGetProperty("beta", out JsonElement bv) && bv.ValueKind == JsonValueKind.Array)
                    foreach (JsonElement b in bv.EnumerateArray())
                        if (b.ValueKind == JsonValueKind.String)
                        {
                            // Beta versions are stored in three-part form, so "v2.1" is stored as
                            // "2.1.0" and later matches an app version of "2.1.0".
                            string bn = NormVersion(b.GetString());
                            if (bn.Length > 0) p.BetaVersions.Add(bn);
                        }
                if (d.TryGetProperty("beta_rules", out JsonElement bru) && bru.ValueKind == JsonValueKind.Array)
                    foreach (JsonElement b in bru.EnumerateArray())
                        if (b.ValueKind == JsonValueKind.String && ShopVersionRule.Clean(b.GetString()).Length > 0)
                            p.FreeRules.Add(ShopVersionRule.Clean(b.GetString()));
                if (d.TryGetProperty("emergency", out JsonElement em) && em.ValueKind == JsonValueKind.Object)
                {
                    string los = JsonReader.GetText(em, "letter").Trim().ToUpperInvariant();
                    // The letter must be exactly one A–Z character after upper-casing; anything
                    // else leaves 'A'. Days are clamped into 1..365.
                    if (los.Length == 1 && los[0] >= 'A' && los[0] <= 'Z') p.EmergencyLetter = los[0];
                    p.EmergencyDays = (int)Math.Max(1, Math.Min(365, JsonReader.GetLong(em, "days", 15)));
                    p.EmergencyPassHashB64 = JsonReader.GetText(em, "pass_hash").Trim();
                    p.EmergencySalt = JsonReader.GetText(em, "salt").Trim().ToLowerInvariant();
                    p.EmergencyIter = (int)Math.Max(1, Math.Min(10000000, JsonReader.GetLong(em, "iter", 120000)));
                    p.EmergencyHelp = JsonReader.GetText(em, "help").Trim();
                }
                return p;
            }
        }
        catch (Exception ex) { reason = "POLICY_PARSE:" + ex.Message; return null; }
    }

    /// <summary>
    /// Steps run in order: signature, parse, revision floor, issue-time floor. A revision equal to
    /// maxSeenV passes, so with maxSeenV 7 revision 7 is accepted and revision 6 fails as
    /// "POLICY_ROLLBACK:6&lt;7"; a minIssued of 0 skips the issue-time check.
    /// </summary>
    public static ShopPolicy Accept(string envelope, LicenseKeyRing ring, long maxSeenV, out string reason, long minIssued = 0)
    {
        EnvelopeResult r = SignedEnvelope.Verify(envelope, ring);
        if (!r.Ok) { reason = r.Reason; return null; }
        ShopPolicy p = Parse(r.PayloadJson, out reason);
        if (p == null) return null;
        if (p.Revision < maxSeenV) { reason = "POLICY_ROLLBACK:" + p.Revision + "<" + maxSeenV; return null; }
        if (minIssued > 0 && p.IssuedAt < minIssued) { reason = "POLICY_MIN_ISSUED"; return null; }
        return p;
    }

    public static string NormVersion(string v)
    {
        if (string.IsNullOrWhiteSpace(v)) return "";
        var m = System.Text.RegularExpressions.Regex.Match(v, @"(\d+)(?:\.(\d+))?(?:\.(\d+))?");
        if (!m.Success) return "";
        int Part(int i) => m.Groups[i].Success ? int.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture) : 0;
        return Part(1) + "." + Part(2) + "." + Part(3);
    }

    /// <summary>
    /// An exact match on the normalized version is tried first, then each free rule is matched
    /// against the raw version; a version with no digits is never free.
    /// </summary>
    public bool IsBetaVersion(string appVersion)
    {
        string n = NormVersion(appVersion);
        if (n.Length == 0) return false;
        if (BetaVersions.Contains(n)) return true;
        foreach (string rule in FreeRules)
            if (ShopVersionRule.Match(rule, appVersion)) return true;
        return false;
    }

    public bool HasFreeVersions { get { return BetaVersions.Count > 0 || FreeRules.Count > 0; } }

    /// <summary>
    /// Returns the first policy hash matched by any current SSID, or "" when there are no hashes,
    /// no salt or no match. Each SSID costs one PBKDF2 run at SsidIter iterations.
    /// </summary>
    public string MatchSsid(IEnumerable<string> currentSsids)
    {
        if (currentSsids == null || SsidHashes.Count == 0 || string.IsNullOrEmpty(SsidSalt)) return "";
        foreach (string raw in currentSsids)
        {
            string h = ShopSsid.Hash(raw, SsidSalt, SsidIter);
            if (h.Length > 0 && SsidHashes.Contains(h)) return h;
        }
        return "";
    }
}

public static class ShopGhost
{
    public const string TypeTag = "shop_ghost";
    public const string FileName = "evvovo_ghost.lic";

    /// <summary>
    /// Returns the 16-hex batch id, or "" for any failure, including envelopes longer than 4096
    /// characters, a wrong typ, a bad batch or a parse exception. When the payload carries a seal,
    /// the caller's secret is required and its SHA-256 hex must equal the lowercased seal.
    /// </summary>
    public static string BatchOf(string envelope, LicenseKeyRing ring, string sealSecret = "")
    {
        if (string.IsNullOrWhiteSpace(envelope) || envelope.Length > 4096) return "";
        EnvelopeResult r = SignedEnvelope.Verify(envelope.Trim(), ring);
        if (!r.Ok) return "";
        try
        {
            using (JsonDocument doc = JsonDocument.Parse(r.PayloadJson))
            {
                JsonElement d = doc.RootElement;
                if (!string.Equals(JsonReader.GetText(d, "typ"), TypeTag, StringComparison.Ordinal)) return "";
                string b = JsonReader.GetText(d, "batch");
                if (!ShopHex.IsHex(b, 16)) return "";

                string seal = JsonReader.GetText(d, "seal");
                if (seal.Length > 0)
                {
                    if (string.IsNullOrEmpty(sealSecret)) return "";
                    string expected = ShopHex.ToHex(SHA256.HashData(Encoding.UTF8.GetBytes(sealSecret)));
                    // FixedTimeEquals compares the bytes in time that does not depend on where
                    // they differ, and returns false when the lengths differ.
                    if (!CryptographicOperations.FixedTimeEquals(
                            Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(seal.ToLowerInvariant()))) return "";
                }
                return b;
            }
        }
        catch (Exception) { return ""; }
    }

    public static bool FileValid(string batch, ShopPolicy pol)
    {
        // Needs a non-empty batch and a real, non-floor policy that has not revoked that batch.
        return !string.IsNullOrEmpty(batch) && pol != null && !pol.IsFloor && !pol.GhostRevoked.Contains(batch);
    }

    /// <summary>
    /// HMAC-SHA256 keyed by the seal secret over ShopPow.Domain followed by the lowercased device
    /// thumbprint, returned as hex; either input empty gives "".
    /// </summary>
    public static string SealProof(string sealSecret, string deviceThumb)
    {
        if (string.IsNullOrEmpty(sealSecret) || string.IsNullOrEmpty(deviceThumb)) return "";
        using (HMACSHA256 hm = new HMACSHA256(Encoding.UTF8.GetBytes(sealSecret)))
            return ShopHex.ToHex(hm.ComputeHash(Encoding.UTF8.GetBytes(ShopPow.Domain + deviceThumb.ToLowerInvariant())));
    }
}
