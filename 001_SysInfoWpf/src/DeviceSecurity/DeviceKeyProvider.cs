/*
 * Gives the device a P-256 ECDsa signing key and wraps it in a DeviceIdentity with its
 * SubjectPublicKeyInfo, a SHA-256 thumbprint of that and a kind string naming where the key lives.
 * CreateDeviceIdentity first reopens a named persisted CNG key. Failing that, it tries to create
 * one in two CNG providers in turn, and last falls back to a key kept in a DPAPI-protected file
 * through DpapiFileStore. Every failure is swallowed and only moves on to the next step. SignData
 * and VerifySignature use the resulting key with SHA-256 and fixed-width signatures, while
 * ReadConnectedWlanNetwork separately reads the SSID and six address bytes of a connected wireless
 * interface through the native WLAN API.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Localization;
using SysInfoWpf.Services.Licensing;

namespace DeviceSecurity
{
    /// <summary>
    /// ECDsa P-256 device key in a CNG key storage provider, with a DPAPI-protected file as fallback.
    /// </summary>
    internal static class DeviceKeyProvider
    {
        /// <summary>
        /// The first step that works wins, so a key already present is reused and never replaced.
        /// Null comes back only when an exception escapes all inner steps or the file fallback
        /// itself yields null.
        /// </summary>
        public static DeviceIdentity? CreateDeviceIdentity()
        {
            try
            {
                // Existing keys are looked up in the software provider first and then in the
                // provider named by StringResource54. Creation below tries them in the reverse
                // order.
                foreach (var provider in new[] {
                    CngProvider.MicrosoftSoftwareKeyStorageProvider,
                    new CngProvider(StringTable.StringResource54()) })
                {
                    try
                    {
                        // A failure to check or open the key in one provider is caught per
                        // provider, so the other is still tried. The kind string records which
                        // provider held the key.
                        if (CngKey.Exists(StringTable.StringResource55(), provider))
                            return FromCngKey(CngKey.Open(StringTable.StringResource55(), provider),
                                provider == CngProvider.MicrosoftSoftwareKeyStorageProvider ? StringTable.StringResource57() : StringTable.StringResource56());
                    }
                    catch (Exception) { }
                }

                try
                {
                    // The key is created non-exportable and for signing only, so the private key
                    // stays inside the provider.
                    var it = new CngProvider(StringTable.StringResource54());
                    var par = new CngKeyCreationParameters { Provider = it, KeyCreationOptions = CngKeyCreationOptions.None, ExportPolicy = CngExportPolicies.None, KeyUsage = CngKeyUsages.Signing };
                    var key = CngKey.Create(CngAlgorithm.ECDsaP256, StringTable.StringResource55(), par);

                    DeviceIdentity? identity = null;
                    try
                    {
                        // A fresh key is kept only after a round trip: it signs a fixed probe
                        // string and must verify its own signature. A null or empty signature, a
                        // failed check or any exception marks it unusable.
                        identity = FromCngKey(key, StringTable.StringResource56());
                        var probe = Encoding.UTF8.GetBytes(StringTable.StringResource58());
                        var signature = identity.Key!.SignData(probe, HashAlgorithmName.SHA256);
                        if (signature == null || signature.Length == 0 || !identity.Key.VerifyData(probe, signature, HashAlgorithmName.SHA256))
                            identity = null;
                    }
                    catch (Exception) { identity = null; }
                    if (identity != null)
                        return identity;

                    // An unusable key is deleted so that a later run does not find and reopen it
                    // through the lookup above.
                    try { key.Delete(); }
                    catch (Exception) { }
                }
                catch (Exception) { }

                try
                {
                    // Second choice is the same named, non-exportable signing key in the software
                    // provider, returned without the probe round trip.
                    var ch = new CngKeyCreationParameters { Provider = CngProvider.MicrosoftSoftwareKeyStorageProvider, KeyCreationOptions = CngKeyCreationOptions.None, ExportPolicy = CngExportPolicies.None, KeyUsage = CngKeyUsages.Signing };
                    var key = CngKey.Create(CngAlgorithm.ECDsaP256, StringTable.StringResource55(), ch);
                    return FromCngKey(key, StringTable.StringResource57());
                }
                catch (Exception) { }

                // Last resort, reached when no CNG key could be opened or created.
                return LoadOrCreateFallbackIdentity();
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Wraps the CNG key in ECDsaCng and derives the public fields from its
        /// SubjectPublicKeyInfo. The wrapper is handed to the identity and not disposed here.
        /// </summary>
        private static DeviceIdentity FromCngKey(CngKey key, string kind)
        {
            var ecdsa = new ECDsaCng(key);
            var spk = ecdsa.ExportSubjectPublicKeyInfo();
            return new DeviceIdentity { Key = ecdsa, KeyKind = kind, Thumbprint = ComputeThumbprint(spk), PublicKeyB64 = Convert.ToBase64String(spk) };
        }

        /// <summary>DPAPI-protected file holding the fallback key.</summary>
        private static readonly string FallbackPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StringTable.StringResource62(), StringTable.StringResource63());

        /// <summary>
        /// Hashes the bytes with SHA-256 (32 bytes), formats them with BitConverter.ToString,
        /// replaces one table string with another and lowercases the result. Equal input always
        /// gives the same thumbprint, so a reopened key keeps its thumbprint.
        /// </summary>
        private static string ComputeThumbprint(byte[] data) { using var sha = SHA256.Create(); return BitConverter.ToString(sha.ComputeHash(data)).Replace(StringTable.StringResource59(), StringTable.StringResource1()).ToLowerInvariant(); }

        /// <summary>
        /// JSON shape of the fallback file: the key as encrypted PKCS#8 in Base64 under "k", and
        /// the password for it in Base64 under "p".
        /// </summary>
        private sealed class FallbackRec
        {
            [JsonPropertyName("k")] public string EncryptedKey { get; set; } = "";
            [JsonPropertyName("p")] public string KeySecret { get; set; } = "";
        }

        /// <summary>
        /// Reuses the stored key when the file decrypts and parses to two non-empty Base64 fields.
        /// A missing, unreadable or malformed file, or a failed import, silently leads to a new key
        /// that overwrites the file.
        /// </summary>
        private static DeviceIdentity? LoadOrCreateFallbackIdentity()
        {
            try
            {
                var stored = DpapiFileStore.ReadProtectedFile(FallbackPath);
                if (!string.IsNullOrEmpty(stored))
                {
                    // The password is the raw random bytes written below, passed as bytes to
                    // ImportEncryptedPkcs8PrivateKey. Loaded and newly made file keys both get the
                    // kind StringResource60.
                    try { var rec = JsonSerializer.Deserialize<FallbackRec>(stored); if (rec != null && !string.IsNullOrEmpty(rec.EncryptedKey) && !string.IsNullOrEmpty(rec.KeySecret)) { var encrypted = Convert.FromBase64String(rec.EncryptedKey); var secret = Convert.FromBase64String(rec.KeySecret); var ecdsa = ECDsa.Create(); ecdsa.ImportEncryptedPkcs8PrivateKey(secret, encrypted, out _); var spk = ecdsa.ExportSubjectPublicKeyInfo(); return new DeviceIdentity { Key = ecdsa, KeyKind = StringTable.StringResource60(), Thumbprint = ComputeThumbprint(spk), PublicKeyB64 = Convert.ToBase64String(spk) }; } } catch (Exception) { }
                }
                using var rng = RandomNumberGenerator.Create();
                // A random 32-byte password for the PKCS#8 encryption, stored next to the
                // encrypted key and protected together with it by DPAPI.
                var key = new byte[32]; rng.GetBytes(key);
                var ec = ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
                // Encrypts with AES-256-CBC, using a SHA-256 key derivation over 100,000
                // iterations.
                var enc = ec.ExportEncryptedPkcs8PrivateKey(key, new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 100_000));
                var newRec = new FallbackRec { EncryptedKey = Convert.ToBase64String(enc), KeySecret = Convert.ToBase64String(key) };

                // The write result is not checked. If saving fails, the new key is still returned
                // for this run, but a later call creates a different key with a different
                // thumbprint.
                DpapiFileStore.WriteProtectedFile(FallbackPath, JsonSerializer.Serialize(newRec));

                var publicKey = ec.ExportSubjectPublicKeyInfo();
                return new DeviceIdentity { Key = ec, KeyKind = StringTable.StringResource60(), Thumbprint = ComputeThumbprint(publicKey), PublicKeyB64 = Convert.ToBase64String(publicKey) };
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Signs with SHA-256 and returns Base64. For P-256 the fixed-field format is r and s of 32
        /// bytes each, 64 bytes in all, which gives an 88-character string. A null identity, key or
        /// message, or any failure, yields StringResource1.
        /// </summary>
        public static string SignData(DeviceIdentity? identity, byte[] message)
        {
            if (identity?.Key == null || message == null) return StringTable.StringResource1();
            try { return Convert.ToBase64String(identity.Key.SignData(message, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)); }
            catch (Exception) { return StringTable.StringResource1(); }
        }

        /// <summary>
        /// Accepts only signatures in the same fixed-field layout that SignData produces. Null or
        /// empty input, bad Base64 or a failed check all return false.
        /// </summary>
        public static bool VerifySignature(DeviceIdentity? identity, byte[] message, string signatureB64)
        {
            if (identity?.Key == null || message == null || string.IsNullOrEmpty(signatureB64)) return false;
            try { return identity.Key.VerifyData(message, Convert.FromBase64String(signatureB64), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation); }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Returns the first interface that passes the state test and whose query succeeds. When
        /// none qualifies, or on any error, both parts are StringResource1.
        /// </summary>
        public static (string CompName, string Mac) ReadConnectedWlanNetwork()
        {
            const uint ClientVersion = 2; IntPtr client = IntPtr.Zero, list = IntPtr.Zero;

            try
            {
                uint ver;
                // Any non-zero result from these native calls is treated as failure.
                if (WlanOpenHandle(ClientVersion, IntPtr.Zero, out ver, out client) != 0 || client == IntPtr.Zero) return (StringTable.StringResource1(), StringTable.StringResource1());
                if (WlanEnumInterfaces(client, IntPtr.Zero, out list) != 0 || list == IntPtr.Zero) return (StringTable.StringResource1(), StringTable.StringResource1());
                // The list starts with an item count. Records begin 8 bytes in and are 532 bytes
                // apiece, so record i sits at 8 + i*532; the third (i = 2) starts at byte 1072.
                var cnt = Marshal.ReadInt32(list);

                for (int i = 0; i < cnt; i++)
                {
                    var info = IntPtr.Add(list, 8 + i * 532);
                    var g = (Guid)Marshal.PtrToStructure(IntPtr.Add(info, 0), typeof(Guid))!;
                    // Only records whose int at offset 528 equals 1 are queried further.
                    if (Marshal.ReadInt32(info, 528) != 1) continue;
                    if (WlanQueryInterface(client, ref g, 7, IntPtr.Zero, out ver, out var data, out var len) != 0 || data == IntPtr.Zero) continue;
                    // The finally frees the query buffer on every path, including the skip for a
                    // bad length and the return.
                    try
                    {
                        // The length sits at offset 520 and up to 32 SSID bytes at offset 524. A
                        // length outside 0 to 32 skips the interface rather than reading past the
                        // buffer.
                        var ssidLength = Marshal.ReadInt32(data, 520);
                        if (ssidLength < 0 || ssidLength > 32) continue;
                        var bs = new byte[ssidLength]; Marshal.Copy(IntPtr.Add(data, 524), bs, 0, ssidLength);
                        // Six bytes at offset 560 become the Mac part: BitConverter.ToString, then
                        // one table string replaced by StringResource61.
                        var c = new byte[6]; Marshal.Copy(IntPtr.Add(data, 560), c, 0, 6);

                        var ssid = Encoding.UTF8.GetString(bs);
                        var mac = BitConverter.ToString(c).Replace(StringTable.StringResource59(), StringTable.StringResource61());
                        return (ssid, mac);
                    }
                    finally { WlanFreeMemory(data); }
                }
                return (StringTable.StringResource1(), StringTable.StringResource1());
            }
            catch (Exception) { return (StringTable.StringResource1(), StringTable.StringResource1()); }
            finally
            {
                // The list and handle are always released, each in its own catch so that one
                // failure does not skip the other.
                if (list != IntPtr.Zero) try { WlanFreeMemory(list); } catch (Exception) { }
                if (client != IntPtr.Zero) try { WlanCloseHandle(client, IntPtr.Zero); } catch (Exception) { }
            }
        }

        [DllImport("wlanapi.dll")] private static extern uint WlanOpenHandle(uint ver, IntPtr resv, out uint pdw, out IntPtr phClient);
        [DllImport("wlanapi.dll")] private static extern uint WlanEnumInterfaces(IntPtr h, IntPtr resv, out IntPtr interfaceList);
        [DllImport("wlanapi.dll")] private static extern uint WlanQueryInterface(IntPtr h, ref Guid g, uint opCode, IntPtr r, out uint s, out IntPtr p, out uint o);
        [DllImport("wlanapi.dll")] private static extern void WlanFreeMemory(IntPtr p);
        [DllImport("wlanapi.dll")] private static extern uint WlanCloseHandle(IntPtr h, IntPtr r);
    }
}
