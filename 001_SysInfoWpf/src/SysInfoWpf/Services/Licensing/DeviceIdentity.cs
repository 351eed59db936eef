using System.Security.Cryptography;
using Localization;

namespace SysInfoWpf.Services.Licensing;

/// <summary>
/// ECDsa P-256 device key together with its thumbprint, key kind and public key.
/// </summary>
public sealed class DeviceIdentity
{
    /// <summary>
    /// Owns the signing key; every creation path fills all four fields from the same key.
    /// </summary>
    public ECDsa? Key;
    /// <summary>Lowercase hex SHA-256 of the public key (SubjectPublicKeyInfo).</summary>
    public string Thumbprint = StringTable.StringResource1();
    /// <summary>Where the key is kept.</summary>
    public string KeyKind = StringTable.StringResource1();
    public string PublicKeyB64 = StringTable.StringResource1();
}
