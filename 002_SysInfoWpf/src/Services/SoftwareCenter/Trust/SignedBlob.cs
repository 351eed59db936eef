/*
 * Checks an envelope of two Base64 parts joined by a dot (payload, then a 64-byte ECDSA signature
 * over SHA-256) against the keys of a ring, and reports the kid that verified it. ParsePayload
 * then decodes those bytes as strict UTF-8 JSON and requires alg, kid and typ to agree. The caller
 * must dispose the JsonDocument it returns. Str and Num read fields with empty or zero defaults.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SysInfoWpf.Services.Licensing;

namespace SysInfoWpf.Services.SoftwareCenter.Trust;

public static class SignedBlob
{
    public enum Error { None, NoKey, BadEnvelope, BadSignature, CryptoFailed }

    public static Error Verify(string envelope, LicenseKeyRing ring, int maxPayloadBytes, out byte[] payload, out string kid)
    {
        payload = null;
        kid = null;
        if (ring == null || ring.Count == 0) return Error.NoKey;
        envelope = (envelope ?? "").Trim();
        // Bounds the text before decoding, since Base64 is about 4/3 of the byte count. A limit of
        // 65536 bytes allows 87481 characters.
        if (envelope.Length > maxPayloadBytes * 4L / 3 + 100) return Error.BadEnvelope;
        var dot = envelope.LastIndexOf('.');
        // Base64 contains no dots, so the last dot splits the two parts. A missing dot or an empty
        // part on either side is refused.
        if (dot <= 0 || dot == envelope.Length - 1) return Error.BadEnvelope;
        byte[] data, sig;
        try { data = Convert.FromBase64String(envelope[..dot]); sig = Convert.FromBase64String(envelope[(dot + 1)..]); }
        catch (FormatException) { return Error.BadEnvelope; }
        // 64 bytes are the two 32-byte halves of the IEEE P1363 form used below.
        if (sig.Length != 64 || data.Length == 0 || data.Length > maxPayloadBytes) return Error.BadEnvelope;
        var crypto = false;
        // Each entry's Value is imported as PEM, and the first that verifies supplies its Key as
        // the kid.
        foreach (var key in ring.All)
        {
            try
            {
                using var ec = ECDsa.Create();
                ec.ImportFromPem(key.Value);
                if (ec.VerifyData(data, sig, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                { payload = data; kid = key.Key; return Error.None; }
            }
            catch (CryptographicException) { crypto = true; }
            catch (ArgumentException) { crypto = true; }
        }
        // CryptoFailed means some key threw and none verified, which tells it apart from a
        // signature that no key accepts.
        return crypto ? Error.CryptoFailed : Error.BadSignature;
    }

    /// <summary>Decodes a verified payload and checks that its alg, kid and typ agree with what was verified.</summary>
    public static JsonDocument ParsePayload(byte[] payload, string verifiedKid, string expectedTyp, out string why)
    {
        why = "";
        string text;
        // Strict UTF-8: a payload that does not decode is rejected rather than
        // read with U+FFFD substitutes.
        try { text = new UTF8Encoding(false, true).GetString(payload); }
        catch (DecoderFallbackException) { why = "utf-8"; return null; }
        JsonDocument doc;
        try { doc = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = 32 }); }
        catch (JsonException) { why = "json"; return null; }
        var root = doc.RootElement;
        // Str turns an absent or non-string value into "", so a missing kid cannot match a
        // non-empty verified kid. A null expectedTyp skips the typ check.
        if (root.ValueKind != JsonValueKind.Object || Str(root, "alg") != "ES256" || Str(root, "kid") != verifiedKid
            || (expectedTyp != null && Str(root, "typ") != expectedTyp))
        { why = "alg / kid / typ"; doc.Dispose(); return null; }
        return doc;
    }

    /// <summary>Lowercase SHA-256 of exact bytes.</summary>
    public static string Sha256Hex(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
    internal static string Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? (v.GetString() ?? "").Trim() : "";
    /// <summary>
    /// Also gives 0 when the value is absent, not a number or beyond Int64, so callers cannot tell
    /// these from a real 0.
    /// </summary>
    internal static long Num(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
           && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : 0;

    /// <summary>True for a public (never private) P-256 key in PEM whose kid can be derived.</summary>
    public static bool IsP256PublicPem(string pem)
    {
        // Any text naming a private key is refused before import.
        if (string.IsNullOrWhiteSpace(pem) || pem.Contains("PRIVATE KEY", StringComparison.Ordinal)) return false;
        try
        {
            using var ec = ECDsa.Create();
            ec.ImportFromPem(pem);
            return ec.KeySize == 256 && ShopLicenseKeys.KidFromPem(pem).Length > 0;
        }
        catch (Exception) { return false; }
    }
}
