using System;
using Localization;

namespace SysInfoWpf.Services.Licensing
{
    public static class ShopLicenseKeys
    {
        public const string PublicKeyPem = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEo3sivpeCMlr43V2ipXdZq1lyGO8z\nsFo8gKd+lM04WneeqickrHaOyRP2//GK3N3Kz/t2U2Ufl/6LHjo48hBoCQ==\n-----END PUBLIC KEY-----";

        /// <summary>
        /// Cached on first use, including an empty ring.
        /// </summary>
        private static LicenseKeyRing? _ring;

        /// <summary>
        /// Key id = first 16 hex characters of SHA-256 over the SubjectPublicKeyInfo of the PEM key.
        /// </summary>
        public static string KidFromPem(string pem)
        {
            try
            {
                using var e = System.Security.Cryptography.ECDsa.Create();
                e.ImportFromPem(pem.AsSpan());
                // Sixteen hex characters are the first 8 bytes of the hash, and the same key
                // always yields the same id.
                return ShopHex.Sha256Hex(e.ExportSubjectPublicKeyInfo())[..16];
            }
            catch (Exception) { return StringTable.StringResource1(); }
        }

        /// <summary>
        /// Key ring built once from the embedded public key.
        /// </summary>
        public static LicenseKeyRing Ring => _ring ?? (_ring = RingFor(StringTable.StringResource123()));

        /// <summary>
        /// Key ring for a PEM public key; empty when the key cannot be read.
        /// </summary>
        public static LicenseKeyRing RingFor(string pem)
        {
            var k = KidFromPem(pem);
            // An unreadable PEM yields an empty ring rather than an exception.
            return string.IsNullOrEmpty(k) ? new LicenseKeyRing() : LicenseKeyRing.FromPem(k, pem);
        }
    }
}
