using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace SysInfoWpf.Services;

/// <summary>
/// Thư mục riêng dưới AppPaths.Common chỉ quản trị viên / SYSTEM ghi được, và khoá máy (bảo vệ
/// bằng DPAPI của máy) để ký MAC các tệp trạng thái trong đó. Mọi kiểm tra đều "fail closed":
/// đường dẫn hoặc quyền không tin được thì trả null / false.
/// </summary>
public static class SecureDirs
{
    private static readonly object _lock = new();
    private static byte[]? _machineKey;

    private static readonly SecurityIdentifier System_ = new(WellKnownSidType.LocalSystemSid, null);
    private static readonly SecurityIdentifier Admins = new(WellKnownSidType.BuiltinAdministratorsSid, null);
    private static readonly SecurityIdentifier CreatorOwner = new(WellKnownSidType.CreatorOwnerSid, null);
    /// <summary>NT SERVICE\TrustedInstaller.</summary>
    private static readonly SecurityIdentifier TrustedInstaller = new("S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464");

    private const FileSystemRights WriteRights =
        FileSystemRights.WriteData | FileSystemRights.AppendData | FileSystemRights.WriteExtendedAttributes
        | FileSystemRights.WriteAttributes | FileSystemRights.Delete | FileSystemRights.DeleteSubdirectoriesAndFiles
        | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;

    private static bool IsTrustedSid(IdentityReference? id)
    {
        if (id is not SecurityIdentifier sid) return false;
        return sid == System_ || sid == Admins || sid == TrustedInstaller;
    }

    /// <summary>Admin-only ACL: SYSTEM and Administrators full control, no inheritance from above.</summary>
    private static DirectorySecurity AdminOnly()
    {
        var ds = new DirectorySecurity();
        ds.SetOwner(Admins);
        ds.SetAccessRuleProtection(true, false);
        const InheritanceFlags inh = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        ds.AddAccessRule(new FileSystemAccessRule(System_, FileSystemRights.FullControl, inh, PropagationFlags.None, AccessControlType.Allow));
        ds.AddAccessRule(new FileSystemAccessRule(Admins, FileSystemRights.FullControl, inh, PropagationFlags.None, AccessControlType.Allow));
        return ds;
    }

    /// <summary>Owner is SYSTEM / Administrators / TrustedInstaller and nobody else may write.</summary>
    private static bool IsTrustedDir(DirectoryInfo di)
    {
        if ((di.Attributes & FileAttributes.ReparsePoint) != 0) return false;
        var acl = di.GetAccessControl(AccessControlSections.Owner | AccessControlSections.Access);
        if (!IsTrustedSid(acl.GetOwner(typeof(SecurityIdentifier)))) return false;
        foreach (FileSystemAccessRule r in acl.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            if (r.AccessControlType != AccessControlType.Allow) continue;
            if ((r.FileSystemRights & WriteRights) == 0) continue;
            if (IsTrustedSid(r.IdentityReference)) continue;
            // CREATOR OWNER applies to children only; their owner is then whoever created them,
            // which in a folder nobody else can write to is an administrator.
            if (r.IdentityReference is SecurityIdentifier s && s == CreatorOwner && (r.PropagationFlags & PropagationFlags.InheritOnly) != 0) continue;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Tạo (khi có quyền quản trị) và kiểm thư mục riêng AppPaths.Common\subFolder. Trả đường dẫn
    /// khi thư mục tin được; null khi tên không hợp lệ, là liên kết (reparse point) hoặc người
    /// thường ghi được.
    /// </summary>
    public static string? Ensure(string subFolder)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(subFolder) || subFolder.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                || subFolder.Contains("..", StringComparison.Ordinal) || subFolder.Trim() != subFolder)
                return null;
            var common = Path.GetFullPath(AppPaths.Common);
            var full = Path.GetFullPath(Path.Combine(common, subFolder));
            if (!string.Equals(Path.GetDirectoryName(full), common.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)) return null;

            bool admin = ElevationService.IsElevated;
            var root = new DirectoryInfo(common);
            if (!root.Exists)
            {
                if (!admin) return null;
                root.Create();
                root.Refresh();
            }
            if ((root.Attributes & FileAttributes.ReparsePoint) != 0) return null;

            var di = new DirectoryInfo(full);
            if (!di.Exists)
            {
                if (!admin) return null;
                di.Create(AdminOnly());
                di.Refresh();
            }
            if (IsTrustedDir(di)) return full;
            if (!admin || (di.Attributes & FileAttributes.ReparsePoint) != 0) return null;
            // Elevated: take the folder back to the admin-only ACL, then check again.
            di.SetAccessControl(AdminOnly());
            di.Refresh();
            return IsTrustedDir(di) ? full : null;
        }
        catch (Exception ex)
        {
            Diag.Silent("SecureDirs.Ensure." + subFolder, ex);
            return null;
        }
    }

    /// <summary>
    /// Random 32-byte machine key in the private "keys" folder, protected with machine-scope DPAPI.
    /// Created on first use when elevated; null when unavailable.
    /// </summary>
    private static byte[]? MachineKey()
    {
        lock (_lock)
        {
            if (_machineKey != null) return _machineKey;
            try
            {
                var dir = Ensure("keys");
                if (dir == null) return null;
                var path = Path.Combine(dir, "machine.key");
                if (File.Exists(path))
                {
                    var k = ProtectedData.Unprotect(File.ReadAllBytes(path), Encoding.ASCII.GetBytes("SecureDirs"), DataProtectionScope.LocalMachine);
                    if (k.Length == 32) return _machineKey = k;
                    Diag.Log("SecureDirs", "Warn", "Khoá máy không hợp lệ");
                    return null;
                }
                if (!ElevationService.IsElevated) return null;
                var key = RandomNumberGenerator.GetBytes(32);
                var tmp = path + ".tmp";
                File.WriteAllBytes(tmp, ProtectedData.Protect(key, Encoding.ASCII.GetBytes("SecureDirs"), DataProtectionScope.LocalMachine));
                // Never replaces an existing key: a key written meanwhile wins and this one is dropped.
                try { File.Move(tmp, path, false); }
                catch (IOException) { File.Delete(tmp); _machineKey = null; return MachineKeyReload(path); }
                return _machineKey = key;
            }
            catch (Exception ex)
            {
                Diag.Silent("SecureDirs.MachineKey", ex);
                return null;
            }
        }
    }

    private static byte[]? MachineKeyReload(string path)
    {
        var k = ProtectedData.Unprotect(File.ReadAllBytes(path), Encoding.ASCII.GetBytes("SecureDirs"), DataProtectionScope.LocalMachine);
        return k.Length == 32 ? _machineKey = k : null;
    }

    /// <summary>Khoá con cho một mục đích (HMAC-SHA256 của khoá máy với nhãn); null khi chưa có khoá máy.</summary>
    public static byte[]? DerivedKey(string label)
    {
        var mk = MachineKey();
        if (mk == null) return null;
        return HMACSHA256.HashData(mk, Encoding.UTF8.GetBytes(label ?? ""));
    }

    private static string MacPath(string boundPath) => boundPath + ".mac";

    private static string Bound(string boundPath) => Path.GetFullPath(boundPath).ToUpperInvariant();

    private static byte[] Mac(byte[] key, byte[] contentHash, string boundPath)
    {
        var bound = Encoding.UTF8.GetBytes(Bound(boundPath));
        var msg = new byte[contentHash.Length + 1 + bound.Length];
        Buffer.BlockCopy(contentHash, 0, msg, 0, contentHash.Length);
        msg[contentHash.Length] = 0;
        Buffer.BlockCopy(bound, 0, msg, contentHash.Length + 1, bound.Length);
        return HMACSHA256.HashData(key, msg);
    }

    private static byte[] RequireKey() =>
        DerivedKey("SecureDirs-MAC") ?? throw new UnauthorizedAccessException("Machine key unavailable; the file cannot be signed.");

    /// <summary>Ghi MAC của nội dung tệp contentFile, gắn với đường dẫn boundPath (tệp .mac cạnh boundPath).</summary>
    public static void WriteMac(string contentFile, string boundPath)
    {
        using var fs = new FileStream(contentFile, FileMode.Open, FileAccess.Read, FileShare.Read);
        WriteMac(fs, boundPath);
    }

    /// <summary>Ghi MAC của nội dung luồng content, gắn với đường dẫn boundPath.</summary>
    public static void WriteMac(Stream content, string boundPath)
    {
        var key = RequireKey();
        var hash = SHA256.HashData(content);
        var mac = Mac(key, hash, boundPath);
        var mp = MacPath(boundPath);
        var tmp = mp + ".tmp";
        File.WriteAllText(tmp, Convert.ToHexString(mac));
        File.Move(tmp, mp, true);
    }

    /// <summary>true khi tệp có MAC hợp lệ của máy này gắn với đúng đường dẫn của nó; mọi lỗi → false.</summary>
    public static bool VerifyMac(string path)
    {
        try
        {
            var key = DerivedKey("SecureDirs-MAC");
            var mp = MacPath(path);
            if (key == null || !File.Exists(path) || !File.Exists(mp)) return false;
            byte[] want;
            try { want = Convert.FromHexString(File.ReadAllText(mp).Trim()); }
            catch (FormatException) { return false; }
            byte[] hash;
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                hash = SHA256.HashData(fs);
            return CryptographicOperations.FixedTimeEquals(Mac(key, hash, path), want);
        }
        catch (Exception ex)
        {
            Diag.Silent("SecureDirs.VerifyMac", ex);
            return false;
        }
    }
}
