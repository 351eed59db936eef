using System.Security.Cryptography;
using SysInfoWpf.Services.Licensing;
using SysInfoWpf.Services.SoftwareCenter.Trust;

namespace SysInfoWpf.Services.SoftwareCenter
{
    /// <summary>
    /// Public key(s) that verify the SIGNED software catalog. Deliberately a
    /// SEPARATE key from the license one — a catalog signature
    /// must not be replayable as a license, and vice versa.
    ///
    /// PUB1 / PUB2 ROLES ARE FIXED BY THE SHIPPED EXE: PUB1 stays at slot 0,
    /// PUB2 (the rotation successor) at slot 1.
    ///
    /// While CatalogRootKeys.Provisioned is false the ring is built straight
    /// from these keys; otherwise it comes from the pinned root chain.
    /// </summary>
    public static class SoftwareCatalogKeys
    {
        /// <summary>
        /// Every call rebuilds the ring. The caller gets one of three things: a ring of the shipped
        /// keys, the chain's catalog ring, or an empty ring that no envelope can verify against.
        /// </summary>
        public static LicenseKeyRing Ring()
        {
            if (!CatalogRootKeys.Provisioned)
                return CatalogRootChain.RingOf(PublicKeyPems); // shipped binary path
            RootChainResult r = CatalogRootChain.Resolve(
                CatalogRootKeys.PinnedRootPems, CatalogRootKeys.BundledRootChain);
            if (r.Ok) return r.CatalogRing;
            // A broken bundled root must not weaken trust: the failure is logged
            // and the empty ring means no pinned root resolved, so NO catalog
            // verifies — fail closed rather than fail open.
            Diag.Log("SoftwareCenter", "Error", "root.json khong hop le, khong nap danh muc: " + r.Error);
            return new LicenseKeyRing();
        }

        /// <summary>
        /// Consulted directly only while CatalogRootKeys.Provisioned is false. Append any new key
        /// after PUB2 so that the existing slot positions never shift.
        /// </summary>
        public static readonly string[] PublicKeyPems = new string[] {
            // PUB1 (2026) – catalog SUBORDINATE #1, frozen at slot 0.
            @"-----BEGIN PUBLIC KEY-----
MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAESkAtgtsKvOx6XsiZJUtrZoiNUkI0
BDfycgohGVNtz0JUysbZs5ZJhOr/vbnnwfuADVYva4Q6H7uBgZK7m/S6pw==
-----END PUBLIC KEY-----",
            // PUB2 (2026) – catalog SUBORDINATE #2 (rotation successor), slot 1.
            @"-----BEGIN PUBLIC KEY-----
MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE1sfmCYp2b2gxCpPpYRDZSW6tt5EZ
pTTAE1grrQVcrt3dJ3a5u9s6oD0Mmz02iDUcTdGdUV2xndwMgcOaJVZGAA==
-----END PUBLIC KEY-----"
        };
    }
}
