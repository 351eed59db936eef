using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Localization;
using Microsoft.Win32;

namespace DeviceSecurity;

/// <summary>
/// Encrypted license state kept redundantly per scope in two HKLM registry values and a hidden
/// data file under the common application data folder.
/// </summary>
internal static class LicenseStore
{
    /// <summary>
    /// MachineScope and ElevatedScope share the value 2, so both resolve to the same value names
    /// and data file.
    /// </summary>
    public const int MachineScope = 2;
    public const int NoScope = 0;
    public const int UserScope = 1;
    public const int ElevatedScope = 2;
    public const int LegacyScope = 3;
    public const int FullScope = 4;
    private const string PrimaryKeyPath = "SOFTWARE\\WSvcHost";
    private const string SecondaryKeyPath = "SOFTWARE\\WindowsMgmt\\Cache";
    private const string StoreKeySeed = "<store-key-seed>";
    private const string KeyValueName = "K5";

    static readonly string StoreDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), StringTable.StringResource50());
    static readonly byte[] KeyEntropy = Encoding.UTF8.GetBytes(StringTable.StringResource51());

    static string PrimaryValueName(int scope)
    {
        switch (scope)
        {
            case FullScope: return StringTable.StringResource32();
            case LegacyScope: return StringTable.StringResource33();
            case MachineScope: return StringTable.StringResource34();
            case UserScope: return StringTable.StringResource35();
            // Any scope without its own case, including NoScope, falls through to this default
            // name.
            default: return StringTable.StringResource31();
        }
    }

    static string SecondaryValueName(int scope)
    {
        switch (scope)
        {
            case FullScope: return StringTable.StringResource37();
            case LegacyScope: return StringTable.StringResource38();
            case MachineScope: return StringTable.StringResource39();
            case UserScope: return StringTable.StringResource40();
            default: return StringTable.StringResource36();
        }
    }

    static string FilePathFor(int scope)
    {
        string name;
        switch (scope)
        {
            case FullScope: name = StringTable.StringResource42(); break;
            case LegacyScope: name = StringTable.StringResource43(); break;
            case MachineScope: name = StringTable.StringResource44(); break;
            case UserScope: name = StringTable.StringResource45(); break;
            default: name = StringTable.StringResource41(); break;
        }
        return Path.Combine(StoreDirectory, name);
    }

    static byte[] DeriveKey()
    {
        using var sha = SHA256.Create();
        // Every call hashes the same input, so all scopes share one 32-byte digest, which is the
        // AES-256 key for Encrypt and Decrypt.
        return sha.ComputeHash(Encoding.UTF8.GetBytes(StringTable.StringResource46()));
    }

    /// <summary>Decrypted values of the three sources (null where missing or unreadable).</summary>
    public static List<string> CollectSources(int scope = NoScope)
    {
        // The order is fixed as primary registry value, secondary registry value, then file. The
        // list always has three entries, and an entry is null when its source is missing,
        // unreadable or fails decryption.
        return new List<string>(3)
        {
            Decrypt(ReadRegistry(StringTable.StringResource47(), PrimaryValueName(scope))),
            Decrypt(ReadRegistry(StringTable.StringResource48(), SecondaryValueName(scope))),
            Decrypt(ReadFile(FilePathFor(scope)))
        };
    }

    /// <summary>Writes <paramref name="value"/> encrypted to all three sources; returns how many writes succeeded.</summary>
    public static int CountSources(string value, int scope = NoScope)
    {
        var sealedValue = Encrypt(value);
        // Encrypt returns null for a null or empty value and on any failure. Nothing is then
        // written, so an empty value never overwrites existing sources.
        if (sealedValue == null) return 0;
        // Ranges from 0 to 3. A partial count leaves the three sources holding different values.
        int written = 0;
        if (WriteRegistry(StringTable.StringResource47(), PrimaryValueName(scope), sealedValue)) written++;
        if (WriteRegistry(StringTable.StringResource48(), SecondaryValueName(scope), sealedValue)) written++;
        if (WriteFile(FilePathFor(scope), sealedValue)) written++;
        return written;
    }

    /// <summary>Writes <paramref name="value"/> only to sources that do not already hold it; returns how many writes succeeded.</summary>
    public static int CountChangedSources(string value, int scope = NoScope)
    {
        // Each Encrypt uses a fresh nonce, so the same value seals differently on every call. That
        // is why the checks below compare decrypted plaintext rather than stored strings.
        var sealedValue = Encrypt(value);
        if (sealedValue == null) return 0;
        int written = 0;
        // A missing, tampered or unreadable source decrypts to null, never equals value, and is
        // rewritten. Sources that already match are not counted, so 0 can mean nothing needed
        // writing.
        if (Decrypt(ReadRegistry(StringTable.StringResource47(), PrimaryValueName(scope))) != value
            && WriteRegistry(StringTable.StringResource47(), PrimaryValueName(scope), sealedValue)) written++;
        if (Decrypt(ReadRegistry(StringTable.StringResource48(), SecondaryValueName(scope))) != value
            && WriteRegistry(StringTable.StringResource48(), SecondaryValueName(scope), sealedValue)) written++;
        if (Decrypt(ReadFile(FilePathFor(scope))) != value
            && WriteFile(FilePathFor(scope), sealedValue)) written++;
        return written;
    }

    /// <summary>Deletes both registry values and the data file of the scope; true if anything was removed.</summary>
    public static bool RemoveArtifacts(int scope = NoScope)
    {
        bool removed = false;
        removed |= DeleteRegistryValue(StringTable.StringResource47(), PrimaryValueName(scope));
        removed |= DeleteRegistryValue(StringTable.StringResource48(), SecondaryValueName(scope));
        try
        {
            var path = FilePathFor(scope);
            if (File.Exists(path))
            {
                // Resetting to Normal first keeps a read-only attribute from making File.Delete
                // throw.
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
                removed = true;
            }
        }
        catch (Exception) { }
        return removed;
    }

    /// <summary>Reads the machine-protected 32-byte key; creates and stores a new one when <paramref name="create"/> is set and none is readable.</summary>
    public static byte[] GetOrCreateKey(bool create, out bool created)
    {
        created = false;
        // The key lives under the primary subkey with its own value name, shared by all scopes.
        var stored = ReadRegistry(StringTable.StringResource47(), StringTable.StringResource49());
        if (!string.IsNullOrEmpty(stored))
        {
            try
            {
                var key = ProtectedData.Unprotect(Convert.FromBase64String(stored), KeyEntropy, DataProtectionScope.LocalMachine);
                // A value that fails to unprotect or has another length counts as unreadable. With
                // create set, it is overwritten by a new key.
                if (key.Length == 32) return key;
            }
            catch (Exception) { }
        }
        if (!create) return null;
        try
        {
            var fresh = RandomNumberGenerator.GetBytes(32);
            // LocalMachine protection lets any account on this machine unprotect the value; on
            // another machine Unprotect fails.
            var protectedKey = Convert.ToBase64String(ProtectedData.Protect(fresh, KeyEntropy, DataProtectionScope.LocalMachine));
            // Returns null rather than a key that was never persisted and would differ on the next
            // call.
            if (!WriteRegistry(StringTable.StringResource47(), StringTable.StringResource49(), protectedKey)) return null;
            created = true;
            return fresh;
        }
        catch (Exception) { return null; }
    }

    /// <summary>AES-GCM: base64(nonce[12] | ciphertext | tag[16]).</summary>
    static string Encrypt(string plain)
    {
        if (string.IsNullOrEmpty(plain)) return null;
        try
        {
            var key = DeriveKey();
            var nonce = RandomNumberGenerator.GetBytes(12);
            var data = Encoding.UTF8.GetBytes(plain);
            var cipher = new byte[data.Length];
            var tag = new byte[16];
            using (var aes = new AesGcm(key, 16))
            {
                aes.Encrypt(nonce, data, cipher, tag, null);
            }
            // Example: a 5-byte UTF-8 value gives 12 + 5 + 16 = 33 bytes, which is 44 base64
            // characters.
            var output = new byte[12 + cipher.Length + 16];
            Buffer.BlockCopy(nonce, 0, output, 0, 12);
            Buffer.BlockCopy(cipher, 0, output, 12, cipher.Length);
            Buffer.BlockCopy(tag, 0, output, 12 + cipher.Length, 16);
            return Convert.ToBase64String(output);
        }
        catch (Exception) { return null; }
    }

    static string Decrypt(string sealedValue)
    {
        if (string.IsNullOrEmpty(sealedValue)) return null;
        try
        {
            var payload = Convert.FromBase64String(sealedValue);
            // 29 = 12 nonce bytes + 16 tag bytes + at least one ciphertext byte. This matches
            // Encrypt, which never seals an empty string.
            if (payload.Length < 29) return null;
            var key = DeriveKey();
            var nonce = new byte[12];
            var tag = new byte[16];
            var cipher = new byte[payload.Length - 12 - 16];
            Buffer.BlockCopy(payload, 0, nonce, 0, 12);
            Buffer.BlockCopy(payload, 12, cipher, 0, cipher.Length);
            Buffer.BlockCopy(payload, 12 + cipher.Length, tag, 0, 16);
            var plain = new byte[cipher.Length];
            using (var aes = new AesGcm(key, 16))
            {
                // A tag mismatch throws and is caught below, so wrong-key or altered data reads
                // the same as a missing source.
                aes.Decrypt(nonce, cipher, tag, plain, null);
            }
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception) { return null; }
    }

    static string ReadRegistry(string subKey, string name)
    {
        try
        {
            // The 64-bit view makes 32-bit and 64-bit processes use the same registry location.
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(subKey, false);
            // Values of a non-string kind come back as null.
            return key?.GetValue(name) as string;
        }
        catch (Exception) { return null; }
    }

    static bool WriteRegistry(string subKey, string name, string value)
    {
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            // HKLM writes usually need elevation; without it, the exception becomes false.
            using var key = baseKey.CreateSubKey(subKey, true);
            if (key == null) return false;
            key.SetValue(name, value, RegistryValueKind.String);
            return true;
        }
        catch (Exception) { return false; }
    }

    static bool DeleteRegistryValue(string subKey, string name)
    {
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(subKey, true);
            if (key == null) return false;
            // An absent value returns false, so RemoveArtifacts counts only real removals.
            if (key.GetValue(name) == null) return false;
            key.DeleteValue(name, false);
            return true;
        }
        catch (Exception) { return false; }
    }

    static string ReadFile(string path)
    {
        try
        {
            // Trim drops surrounding whitespace or newlines; the stored base64 is pure ASCII.
            return File.Exists(path) ? File.ReadAllText(path, Encoding.ASCII).Trim() : null;
        }
        catch (Exception) { return null; }
    }

    static bool WriteFile(string path, string value)
    {
        try
        {
            Directory.CreateDirectory(StoreDirectory);
            // File.WriteAllText throws on an existing hidden file, so attributes are reset first.
            // The failure when the file does not exist yet is ignored.
            try { File.SetAttributes(path, FileAttributes.Normal); } catch (Exception) { }
            File.WriteAllText(path, value, Encoding.ASCII);
            // Failing to hide the file does not fail the write.
            try { File.SetAttributes(path, FileAttributes.Hidden | FileAttributes.System); } catch (Exception) { }
            return true;
        }
        catch (Exception) { return false; }
    }
}
