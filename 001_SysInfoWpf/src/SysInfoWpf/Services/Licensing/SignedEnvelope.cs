/*
 * Verifies ES256-signed envelopes made of a base64 payload and a base64 signature joined by a dot,
 * and produces such envelopes for tests. Verify decodes both parts, checks their sizes, then tries
 * each PEM key in the ring until one accepts the signature over the raw payload bytes. The first
 * key that verifies decides the outcome: the payload must be a JSON object whose "alg" and "kid"
 * strings match the expected algorithm and that key's name. Failures come back as an
 * EnvelopeResult with a short reason code rather than as exceptions.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SysInfoWpf.Services.Licensing;

/// <summary>
/// <c>base64(payload) + "." + base64(IEEE-P1363 signature)</c>, signed with
/// ES256 (ECDSA P-256 over SHA-256). The raw payload bytes are what get signed and verified —
/// the signature is checked against the decoded bytes, never against a re-serialization of the
/// parsed object. Verification tries every key in the ring and honours the envelope's <c>kid</c>.
/// </summary>
public static class SignedEnvelope
{
    /// <summary>The only algorithm this client accepts, regardless of what the payload claims.</summary>
    public const string ExpectedAlg = "ES256";

    public static EnvelopeResult Verify(string envelope, LicenseKeyRing keyring)
    {
        // Shared failure result; each early exit sets only its Reason, and the loop's end also
        // sets CryptoFailed.
        var fail = new EnvelopeResult { Ok = false };
        try
        {
            if (string.IsNullOrWhiteSpace(envelope)) { fail.Reason = "empty-envelope"; return fail; }
            if (keyring == null || keyring.Count == 0) { fail.Reason = "no-keys"; return fail; }

            // Splitting at the last dot means a dot inside the payload part fails base64 decoding
            // rather than shifting the split. A dot at index 0 means an empty payload, and a dot
            // at the end means an empty signature.
            int dot = envelope.LastIndexOf('.');
            if (dot <= 0 || dot == envelope.Length - 1) { fail.Reason = "malformed"; return fail; }

            string payloadB64 = envelope.Substring(0, dot);
            string sigB64 = envelope.Substring(dot + 1);

            byte[] payloadBytes, sig;
            try { payloadBytes = Convert.FromBase64String(payloadB64); sig = Convert.FromBase64String(sigB64); }
            catch (FormatException) { fail.Reason = "malformed-base64"; return fail; }

            // IEEE P1363 format for P-256 is two 32-byte integers, so any other length cannot be a
            // valid signature.
            if (sig.Length != 64) { fail.Reason = "bad-signature-length"; return fail; }
            if (payloadBytes.Length == 0 || payloadBytes.Length > 65536) { fail.Reason = "bad-payload-length"; return fail; }

            bool anyCryptoFailure = false;
            // Each entry's Key is compared to the payload's kid, and its Value is parsed as PEM.
            foreach (var kv in keyring.All)
            {
                bool verified;
                try
                {
                    using var ecdsa = ECDsa.Create();
                    ecdsa.ImportFromPem(kv.Value.AsSpan());
                    verified = ecdsa.VerifyData(payloadBytes, sig, HashAlgorithmName.SHA256,
                        DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
                }
                catch (CryptographicException) { anyCryptoFailure = true; continue; }
                catch (Exception) { continue; }

                // A mismatch here is not an error, because a different key in the ring may have
                // signed the envelope.
                if (!verified) continue;

                // Signature checks out. Now pin the non-crypto invariants.
                string payloadJson;
                try { payloadJson = Encoding.UTF8.GetString(payloadBytes); }
                catch (Exception) { fail.Reason = "utf8-decode"; return fail; }

                // A missing or non-string "kid" or "alg" stays empty, so it fails the ordinal
                // checks below.
                string kid = "";
                string alg = "";
                try
                {
                    using var doc = JsonDocument.Parse(payloadJson);
                    if (doc.RootElement.ValueKind != JsonValueKind.Object)
                    { fail.Reason = "payload-not-object"; return fail; }

                    if (doc.RootElement.TryGetProperty("kid", out var kidEl) && kidEl.ValueKind == JsonValueKind.String)
                        kid = kidEl.GetString() ?? "";
                    if (doc.RootElement.TryGetProperty("alg", out var algEl) && algEl.ValueKind == JsonValueKind.String)
                        alg = algEl.GetString() ?? "";
                }
                catch (JsonException) { fail.Reason = "payload-json"; return fail; }

                if (!string.Equals(alg, ExpectedAlg, StringComparison.Ordinal))
                { fail.Reason = "alg-mismatch"; return fail; }
                // This returns at once without trying other keys. For example, a payload signed by
                // key "k2" that claims kid "k1" fails with kid-mismatch.
                if (!string.Equals(kid, kv.Key, StringComparison.Ordinal))
                { fail.Reason = "kid-mismatch"; return fail; }

                return new EnvelopeResult { Ok = true, PayloadJson = payloadJson, Kid = kid };
            }

            fail.CryptoFailed = anyCryptoFailure;
            // "crypto-error" wins whenever any key threw, even if the other keys simply did not
            // match.
            fail.Reason = anyCryptoFailure ? "crypto-error" : "signature-invalid";
            return fail;
        }
        catch (Exception ex)
        {
            fail.Reason = "exception: " + ex.Message;
            return fail;
        }
    }

    /// <summary>TEST/TOOLING ONLY — produces an envelope for tests and keygen scripts.</summary>
    public static string SignForTest(string payloadJson, ECDsa signer)
    {
        if (signer == null) throw new ArgumentNullException(nameof(signer));
        // A null payload signs zero bytes, and Verify rejects that envelope with
        // bad-payload-length.
        byte[] payload = Encoding.UTF8.GetBytes(payloadJson ?? "");
        byte[] sig = signer.SignData(payload, HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return Convert.ToBase64String(payload) + "." + Convert.ToBase64String(sig);
    }
}
