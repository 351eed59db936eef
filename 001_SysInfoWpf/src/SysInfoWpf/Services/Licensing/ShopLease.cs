/*
 * Reads a signed device lease and decides whether it still applies to this machine. Validate
 * verifies the envelope, parses the payload, then checks the device thumbprint, hardware, expiry
 * against the supplied effective time and an optional minimum app version, returning null with a
 * reason code at the first failure. The remaining members interpret expiry fields for account
 * checks and display.
 */
using System;
using System.Text.Json;
using DeviceSecurity;

namespace SysInfoWpf.Services.Licensing;

public sealed class ShopLease
{
    public const string TypeTag = "shop_lease";

    public string LeaseId = "";
    public string DeviceThumb = "";
    public ShopHwSet Hardware = new ShopHwSet();
    public long IssuedAt;
    public long ExpiresAt;
    public long ServerTime;
    /// <summary>
    /// -1 means the payload carried no plan expiry; DisplayExpiresAt then shows ExpiresAt.
    /// </summary>
    public long PlanExpiresAt = -1;
    public string Plan = "";
    public string Src = "";
    public string VMin = "";
    /// <summary>
    /// ExpiresAt 0 means the lease never expires; Parse rejects negative values.
    /// </summary>
    public bool Perpetual { get { return ExpiresAt == 0; } }

    public bool AccountLapsed(long now)
    {
        // Lapsed means an account-sourced, non-perpetual lease whose expiry is at or before now.
        return Src == ShopLeaseSrc.Account && !Perpetual && !(ExpiresAt > now);
    }

    /// <summary>
    /// True when either the lease or the plan has expiry 0.
    /// </summary>
    public bool PlanPerpetual { get { return ExpiresAt == 0 || PlanExpiresAt == 0; } }

    public long DisplayExpiresAt
    {
        get { return PlanExpiresAt < 0 ? ExpiresAt : PlanExpiresAt; }
    }

    public static ShopLease Parse(string payloadJson, out string reason)
    {
        reason = "";
        try
        {
            using (JsonDocument doc = JsonDocument.Parse(payloadJson ?? ""))
            {
                JsonElement d = doc.RootElement;
                // Shape and exception failures reuse the POLICY_SHAPE and POLICY_PARSE codes
                // rather than lease-specific ones.
                if (d.ValueKind != JsonValueKind.Object) { reason = "POLICY_SHAPE"; return null; }
                if (!string.Equals(JsonReader.GetText(d, "typ"), TypeTag, StringComparison.Ordinal)) { reason = "LEASE_TYP"; return null; }
                // expires_at must be present; a present but unreadable value becomes -1 and is
                // rejected below as LEASE_BAD_EXP.
                if (!d.TryGetProperty("expires_at", out _)) { reason = "LEASE_NO_EXP"; return null; }
                ShopLease l = new ShopLease
                {
                    LeaseId = JsonReader.GetText(d, "lease_id"),
                    DeviceThumb = JsonReader.GetText(d, "device_thumb").Trim().ToLowerInvariant(),
                    IssuedAt = JsonReader.GetLong(d, "issued_at"),
                    ExpiresAt = JsonReader.GetLong(d, "expires_at", -1),
                    ServerTime = JsonReader.GetLong(d, "server_time"),
                    PlanExpiresAt = d.TryGetProperty("plan_expires_at", out _) ? JsonReader.GetLong(d, "plan_expires_at", -1) : -1,
                    Plan = JsonReader.GetText(d, "plan"),
                    Src = JsonReader.GetText(d, "src"),
                    VMin = JsonReader.GetText(d, "vmin").Trim()
                };
                if (l.ExpiresAt < 0) { reason = "LEASE_BAD_EXP"; return null; }
                // Without "hw" the lease keeps an empty hardware set, which ShopHw.Matches treats
                // as matching any machine.
                if (d.TryGetProperty("hw", out JsonElement hw)) l.Hardware = ShopHwSet.FromJson(hw);
                return l;
            }
        }
        catch (Exception ex) { reason = "POLICY_PARSE:" + ex.Message; return null; }
    }


    public static ShopLease Validate(string envelope, LicenseKeyRing ring, string deviceThumb, ShopHwSet currentHw,
                                     long effectiveNow, out string reason, string appVersion = null)
    {
        EnvelopeResult r = SignedEnvelope.Verify(envelope, ring);
        if (!r.Ok) { reason = r.Reason; return null; }
        ShopLease l = Parse(r.PayloadJson, out reason);
        if (l == null) return null;
        // The caller's thumbprint is trimmed and compared case-insensitively; an empty thumbprint
        // always fails.
        if (string.IsNullOrEmpty(deviceThumb) || !string.Equals(l.DeviceThumb, deviceThumb.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            reason = "LEASE_THUMB_MISMATCH";
            return null;
        }
        if (!ShopHw.Matches(l.Hardware, currentHw)) { reason = "LEASE_HW_MISMATCH"; return null; }
        // Expiry is inclusive: with expires_at 1000 and effectiveNow 1000 the lease is already
        // expired; 0 skips the check.
        if (l.ExpiresAt != 0 && l.ExpiresAt <= effectiveNow) { reason = "LEASE_EXPIRED"; return null; }

        // The minimum-version check runs only when both the lease and the caller supply a version,
        // and both are normalized to three parts first.
        if (l.VMin.Length > 0 && !string.IsNullOrEmpty(appVersion)
            && !GhostOfflineCore.VersionAllowed(ShopPolicy.NormVersion(l.VMin), ShopPolicy.NormVersion(appVersion)))
        {
            reason = "LEASE_VMIN:" + l.VMin;
            return null;
        }

        reason = "";
        return l;
    }
}
