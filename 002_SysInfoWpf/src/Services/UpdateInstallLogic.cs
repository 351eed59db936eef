using System;
using System.Text;

namespace SysInfoWpf.Services;

/// <summary>
/// Logic dùng chung cho UpdateInstaller: nhận diện
/// installer Inno Setup (marker "Inno Setup Setup Data") và khóa lấy
/// thư mục cài đặt từ Uninstall.
/// </summary>
public static class UpdateInstallLogic
{
    public const string UninstallKey =
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{39CA872A-B3E3-43B9-AD9A-DB3991C5D31B}_is1";

    public const string UpdateParam = "/QA98UPDATE=1";

    // Marker nhận diện installer Inno Setup trong file .exe.
    private static readonly byte[] InnoMarker = Encoding.ASCII.GetBytes("Inno Setup Setup Data");

    public static bool IsInnoInstaller(byte[] head, int length)
    {
        if (head == null || length < 2 || head[0] != (byte)'M' || head[1] != (byte)'Z')
        {
            return false;
        }
        var span = head.AsSpan(0, Math.Min(length, head.Length));
        return span.IndexOf(InnoMarker) >= 0;
    }

    /// <summary>Thử nhận diện Inno trên file đã tải về (trong byte đầu của .exe).</summary>
    public static bool IsInnoInstallerFile(string path, int maxBytes = 4 * 1024 * 1024)
    {
        try
        {
            using var fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
            int max = (int)Math.Min(maxBytes, fs.Length);
            var buf = new byte[max];
            int read = 0, r;
            // Read may return fewer bytes than asked, so keep reading until the buffer is full or
            // the file ends.
            while (read < max && (r = fs.Read(buf, read, max - read)) > 0)
            {
                read += r;
            }
            return IsInnoInstaller(buf, read);
        }
        catch
        {
            // Any I/O error counts as "not Inno", leaving the choice to the configured package
            // type.
            return false;
        }
    }

    /// <summary>
    /// Chọn loại gói. configured = giá trị cấu hình; browser_link luôn được giữ nguyên.
    /// File khớp marker Inno => installer_run; ZIP => portable_swap; còn lại theo configured
    /// (installer_run, mặc định portable_swap).
    /// </summary>
    public static string ResolvePackageType(string configured, bool isZip, bool isInno)
    {
        var configNorm = (configured ?? "").Trim().ToLowerInvariant();
        // browser_link wins over whatever the file contents suggest.
        if (configNorm == "browser_link")
        {
            return configNorm;
        }
        if (isInno)
        {
            return "installer_run";
        }
        if (isZip)
        {
            return "portable_swap";
        }
        return configNorm == "installer_run" ? "installer_run" : "portable_swap";
    }

    /// <summary>
    /// Tham số silent cho installer: EXE Inno (mặc định) hoặc MSI (msiexec).
    /// </summary>
    public static string InstallerArgs(bool msi, string msiPath = null) =>
        msi ? "/i \"" + msiPath + "\" /passive /norestart" : "/SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /SP- " + UpdateParam;

    /// <summary>Hợp lệ khi phiên bản gói == phiên bản server và mới hơn phiên bản hiện tại.</summary>
    public static bool PackageVersionOk(string packageVersion, string latest, string current)
    {
        var pkg = Ver(packageVersion);
        var srv = Ver(latest);
        var cur = Ver(current);
        // Any unparsable version fails the check. The package must match the server version
        // exactly and be strictly newer than the running one.
        return pkg != null && srv != null && cur != null && pkg == srv && pkg > cur;
    }

    private static Version Ver(string s)
    {
        var m = System.Text.RegularExpressions.Regex.Match(s ?? "", @"\d+(?:\.\d+){0,3}");
        // Takes the first run of up to four dot-separated numbers, so "v1.2-beta" reads as 1.2. A
        // lone number gets ".0" because Version.TryParse needs at least two parts.
        return m.Success && Version.TryParse(m.Value.Contains('.') ? m.Value : m.Value + ".0", out var v)
            ? new Version(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision))
            : null;
    }

    public static bool IsTrustedBrowserLink(string url)
    {
        if (!Uri.TryCreate((url ?? "").Trim(), UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
        {
            return false;
        }
        // Links carrying user info are rejected outright.
        if (!string.IsNullOrEmpty(uri.UserInfo))
        {
            return false;
        }

        const string trustedDomain = "vendor-site.example";
        // IdnHost gives the punycode form, so Unicode look-alikes cannot equal the ASCII domain. A
        // trailing root dot is dropped before comparing.
        string host = uri.IdnHost.TrimEnd('.').ToLowerInvariant();
        // The leading dot in the suffix stops look-alike hosts such as "xvendor-site.example" from
        // matching.
        return host == trustedDomain || host.EndsWith(".vendor-site.example", StringComparison.Ordinal);
    }

    /// <summary>
    /// Chỉ cần đồng bộ phiên bản khi InstallLocation khớp thư mục ứng dụng đang chạy
    /// và DisplayVersion khác phiên bản hiện tại.
    /// </summary>
    public static bool NeedsVersionSync(string installLocation, string appDir,
        string displayVersion, string current)
    {
        if (string.IsNullOrWhiteSpace(installLocation) || string.IsNullOrWhiteSpace(appDir)
            || string.IsNullOrWhiteSpace(current))
        {
            return false;
        }
        // Quotes and trailing backslashes are trimmed, so "\"C:\App\\\"" matches C:\App.
        string loc = installLocation.Trim().Trim('"').TrimEnd('\\');
        string dir = appDir.Trim().TrimEnd('\\');
        if (!string.Equals(loc, dir, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        return !string.Equals((displayVersion ?? "").Trim(), current.Trim(),
            StringComparison.OrdinalIgnoreCase);
    }
}
