using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SysInfoWpf.Services;

/// <summary>
/// Kiểm chữ ký số Authenticode (WinVerifyTrust) của tệp chạy được. Bộ cài / gói cập nhật chỉ được
/// nhận khi chữ ký hợp lệ và cùng nhà phát hành với chính bản app đang chạy. Mọi lỗi → không tin.
/// </summary>
public static class UpdateSignature
{
    /// <summary>Tệp có chữ ký Authenticode hợp lệ (chuỗi chứng chỉ tin cậy, nội dung không bị sửa).</summary>
    public static bool IsTrustedFile(string path)
    {
        try { return !string.IsNullOrEmpty(path) && File.Exists(path) && WindowsInstallHost.WinVerifyTrustCode(path) == 0; }
        catch (Exception ex) { Diag.Silent("UpdateSignature.Trust", ex); return false; }
    }

    /// <summary>Subject DN của chứng chỉ ký tệp, hoặc null.</summary>
    private static string? SignerSubject(string path)
    {
        try
        {
            using var c = X509Certificate.CreateFromSignedFile(path);
            return c.Subject;
        }
        catch (Exception) { return null; }
    }

    /// <summary>Giá trị thành phần (VD "O", "CN") của một DN.</summary>
    private static string DnPart(string dn, string key)
    {
        foreach (var part in X500Parts(dn))
        {
            int eq = part.IndexOf('=');
            if (eq > 0 && part[..eq].Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                return part[(eq + 1)..].Trim().Trim('"');
        }
        return "";
    }

    private static IEnumerable<string> X500Parts(string dn)
    {
        var cur = new System.Text.StringBuilder();
        bool q = false;
        foreach (var ch in dn ?? "")
        {
            if (ch == '"') q = !q;
            if (ch == ',' && !q) { yield return cur.ToString(); cur.Clear(); continue; }
            cur.Append(ch);
        }
        if (cur.Length > 0) yield return cur.ToString();
    }

    /// <summary>Chữ ký hợp lệ và do Microsoft Corporation ký.</summary>
    public static bool IsMicrosoftSigned(string path)
    {
        if (!IsTrustedFile(path)) return false;
        var s = SignerSubject(path);
        return s != null && DnPart(s, "O").Equals("Microsoft Corporation", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Tệp mang chữ ký của tệp cài đặt Windows Installer (OLE compound file).</summary>
    public static bool IsMsiFile(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var h = new byte[8];
            if (fs.Read(h, 0, 8) != 8) return false;
            return h.SequenceEqual(new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 });
        }
        catch (Exception) { return false; }
    }

    private static string? _ownSubject;
    private static bool _ownRead;

    /// <summary>Signer of the running program; null when it is unsigned or its signature fails.</summary>
    private static string? OwnPublisher()
    {
        if (_ownRead) return _ownSubject;
        var exe = Environment.ProcessPath ?? "";
        _ownSubject = IsTrustedFile(exe) ? SignerSubject(exe) : null;
        _ownRead = true;
        return _ownSubject;
    }

    /// <summary>
    /// Bộ cài / tệp chương trình được phép chạy: chữ ký hợp lệ và cùng nhà phát hành với bản app
    /// đang chạy. why: lý do từ chối.
    /// </summary>
    public static bool IsAllowed(string path, out string why)
    {
        why = "";
        var name = Path.GetFileName(path ?? "");
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) { why = "không thấy tệp " + name; return false; }
        if (!IsTrustedFile(path)) { why = name + " không có chữ ký số hợp lệ"; return false; }
        var own = OwnPublisher();
        if (own == null) { why = "bản EVVOVO đang chạy không có chữ ký số để đối chiếu nhà phát hành"; return false; }
        var s = SignerSubject(path);
        if (s == null || !string.Equals(s, own, StringComparison.OrdinalIgnoreCase))
        {
            why = name + " do nhà phát hành khác ký (" + (s ?? "?") + ")";
            return false;
        }
        return true;
    }

    /// <summary>Mọi tệp đều được phép (danh sách rỗng bị từ chối).</summary>
    public static bool AreAllowed(IEnumerable<string> files, out string why)
    {
        why = "";
        var list = files?.ToList() ?? new List<string>();
        if (list.Count == 0) { why = "gói không có tệp chương trình"; return false; }
        foreach (var f in list)
            if (!IsAllowed(f, out why)) return false;
        return true;
    }

    private static readonly HashSet<string> CodeExt = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".dll", ".sys", ".ocx", ".cpl", ".scr", ".msi", ".msp", ".com", ".ps1", ".psm1",
        ".bat", ".cmd", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".hta", ".lnk",
    };

    private static string Sha256(string path)
    {
        using var s = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(s));
    }

    /// <summary>
    /// Các tệp còn lại của gói (ngoài tệp chương trình chính): tệp mã chạy được phải có chữ ký của
    /// cùng nhà phát hành hoặc Microsoft, hoặc giống hệt bản đang có trong thư mục app. Tệp dữ
    /// liệu được nhận.
    /// </summary>
    public static bool AreOtherPackageFilesAllowed(string srcDir, string appDir, ISet<string> ownNames, out string why)
    {
        why = "";
        try
        {
            var root = Path.GetFullPath(srcDir);
            foreach (var f in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            {
                var name = Path.GetFileName(f);
                if (ownNames != null && ownNames.Contains(name)) continue;
                if (!CodeExt.Contains(Path.GetExtension(f))) continue;
                if (IsAllowed(f, out _) || IsMicrosoftSigned(f)) continue;
                var rel = Path.GetRelativePath(root, f);
                var existing = Path.Combine(appDir ?? "", rel);
                if (!string.IsNullOrEmpty(appDir) && File.Exists(existing)
                    && string.Equals(Sha256(existing), Sha256(f), StringComparison.Ordinal))
                    continue;
                why = rel + " là tệp chạy được nhưng không có chữ ký tin cậy";
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            Diag.Silent("UpdateSignature.OtherFiles", ex);
            why = "không kiểm được các tệp trong gói: " + Diag.Reason(ex);
            return false;
        }
    }
}
