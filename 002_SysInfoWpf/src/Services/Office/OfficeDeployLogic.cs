using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services.Office;

/// <summary>
/// Thuật toán cài Office thuần — không WPF, không hệ thống, không mạng. Mọi quy tắc an toàn
/// đặt ở đây để kiểm tra tự động được. Lớp giữ nền <see cref="OfficeService"/> chỉ thi hành.
/// </summary>
public static class OfficeDeployLogic
{
    /// <summary>Trang Microsoft công bố chính xác đường dẫn ODT mới nhất.</summary>
    public const string OdtDetailsPageUrl =
        "https://www.microsoft.com/en-us/download/details.aspx?id=49117";

    /// <summary>CDN Office — máy không vào được là không cài được Microsoft 365 qua bộ này.</summary>
    public const string OfficeCdnProbeUrl = "https://officecdn.microsoft.com/";

    /// <summary>Tên tệp đánh dấu một lần cài đang chạy.</summary>
    public const string MarkerFileName = "evvovo-office-inprogress.marker";

    public const string CacheDirName = "OfficeCache";

    /// <summary>
    /// Binary gigabyte. For example, CacheBytes(3) = 4 GB + 2 × 1 GB = 6 GB = 6 442 450 944 bytes,
    /// and a count of 0 or less still gives 4 GB.
    /// </summary>
    private const long GB = 1024L * 1024 * 1024;

    /// <summary>Microsoft yêu cầu dành >= 4 GB cho bộ cài Office.</summary>
    public const long InstallBytes = 4L * GB;

    /// <summary>
    /// Dòng đầu tiên của chi tiết kỹ thuật khi Office từ chối chạy vì một lần khác đang chạy.
    /// Dùng để máy nhận diện; người dùng chỉ thấy câu tách riêng (<see cref="BusyText"/>).
    /// </summary>
    public const string BusyTechMarker = "EVVOVO-OFFICE-BUSY";

    /* ---------------- Nguồn ---------------- */

    /// <summary>
    /// Chuỗi lấy được là dữ liệu cần KIỂM TRA, không phải tin cậy: phải là https, host
    /// <c>microsoft.com</c> (hoặc subdomain), cổng mặc định, không có user-info giả.
    /// </summary>
    public static bool IsMicrosoftHttps(string url)
    {
        // Only absolute https URLs get past this point. Relative strings and http links are
        // refused here.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps)
            return false;
        if (!u.IsDefaultPort || !string.IsNullOrEmpty(u.UserInfo))
            return false;
        var host = u.Host.ToLowerInvariant();
        // The leading dot means only real subdomains match. A host like notmicrosoft.com fails.
        return host == "microsoft.com" || host.EndsWith(".microsoft.com", StringComparison.Ordinal);
    }

    /// <summary>
    /// Tìm liên kết ODT trên trang Microsoft, viết dưới dạng thẳng hoặc mã hóa trong script: lấy liên
    /// kết có phiên bản cao nhất. <see cref="OdtLink"/> chỉ khớp đường dẫn download.microsoft.com tới
    /// tệp officedeploymenttool_*.exe. Chuẩn hóa dữ liệu trước để tìm như nhau.
    /// </summary>
    public static string? FindOdtUrl(string? html)
    {
        if (string.IsNullOrEmpty(html)) return null;
        // Script-escaped and HTML-entity slashes become "/" first. This lets one pattern match
        // plain, JSON-escaped and entity-encoded links alike.
        var norm = html
            .Replace("\\/", "/", StringComparison.Ordinal)
            .Replace("\\u002f", "/", StringComparison.Ordinal)
            .Replace("\\u002F", "/", StringComparison.Ordinal)
            .Replace("&#x2F;", "/", StringComparison.Ordinal)
            .Replace("&#47;", "/", StringComparison.Ordinal);
        string? best = null;
        // This starts below any parsed pair, so the first valid match always wins. Pairs compare
        // by year and then by build, so 16026-20170 beats 15928-20216.
        var bestKey = (-1L, -1L);
        foreach (Match m in OdtLink.Matches(norm))
        {
            // Digit groups that overflow a long are skipped instead of throwing.
            if (!long.TryParse(m.Groups[1].Value, out var year) || !long.TryParse(m.Groups[2].Value, out var build)) continue;
            // Links with ".." segments are skipped, so the path cannot climb out of /download/.
            if (m.Value.Contains("..", StringComparison.Ordinal)) continue;
            var key = (year, build);
            if (key.CompareTo(bestKey) > 0) { bestKey = key; best = m.Value; }
        }
        // The winner is parsed again as a Uri, so host, port, query and file name meet the same
        // rules as any other ODT link.
        return best != null && IsOdtDownloadUrl(best) ? best : null;
    }

    private static readonly Regex OdtLink = new(
        @"https://download\.microsoft\.com/download/[A-Za-z0-9/\-]+/officedeploymenttool_(\d+)-(\d+)\.exe",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Kiểm tra đường dẫn tải ODT: https, cổng mặc định, host download.microsoft.com, không có query.
    /// Chỉ chấp nhận đúng mẫu tệp của Microsoft.
    /// </summary>
    public static bool IsOdtDownloadUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return false;
        if (u.Scheme != Uri.UriSchemeHttps || !u.IsDefaultPort) return false;
        if (!string.Equals(u.Host, "download.microsoft.com", StringComparison.OrdinalIgnoreCase)) return false;
        if (!string.IsNullOrEmpty(u.Query)) return false;
        // This is anchored on the bare file name, so a matching name inside a longer path segment
        // is refused.
        return Regex.IsMatch(Path.GetFileName(u.AbsolutePath), @"^officedeploymenttool_\d+-\d+\.exe$", RegexOptions.IgnoreCase);
    }

    /// <summary>Microsoft 365 / Office 2024 chỉ hỗ trợ Windows 10 và sau.</summary>
    public static bool IsSupportedWindows(Version? os) => os != null && os.Major >= 10;

    /// <summary>
    /// Dung lượng bộ cài cần có sẵn trong Cache (byte) — InstallBytes cho ngôn ngữ đầu tiên,
    /// cộng thêm 1 GB mỗi ngôn ngữ bổ sung.
    /// </summary>
    public static long CacheBytes(int languageCount)
        => InstallBytes + Math.Max(0, languageCount - 1) * GB;

    /// <summary>
    /// Chuẩn hoá thư mục làm việc. Chỉ nhận đường dẫn cục bộ tuyệt đối có ký tự ổ đĩa
    /// (không UNC/DOS-device), không ký tự bất thường, và không được là gốc ổ đĩa. Không tạo thư
    /// mục, không truy cập đĩa.
    /// </summary>
    public static bool TryNormalizeWorkDir(string? dir, out string? full)
    {
        full = null;
        if (string.IsNullOrWhiteSpace(dir)) return false;
        var raw = dir.Trim();
        // UNC ("\\" or "//") and DOS-device prefixes are refused before any parsing.
        if (raw.StartsWith(@"\\", StringComparison.Ordinal)
            || raw.StartsWith("//", StringComparison.Ordinal)
            || raw.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            return false;
        // A drive letter must be followed by a separator. A drive-relative form such as "C:foo"
        // depends on the current folder and is refused.
        if (!Regex.IsMatch(raw, @"^[A-Za-z]:[\\/]"))
            return false;
        try
        {
            // GetFullPath collapses "." and ".." segments. Any exception from it counts as an
            // invalid folder, not a crash.
            full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(raw));
        }
        catch
        {
            full = null;
            return false;
        }
        // Gốc ổ đĩa giống "D:\": không cho nhận.
        if (full.Length <= 3)
        {
            full = null;
            return false;
        }
        return true;
    }

    /// <summary>Con đường có nằm trong thư mục gốc (không bằng nó) hay không — chỉ xử lý tên tệp.</summary>
    public static bool IsInside(string root, string path)
    {
        try
        {
            // The separator is appended so that C:\work does not count as containing
            // C:\workshop\x.
            var r = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
            var p = Path.GetFullPath(path);
            // The length test excludes the root itself. C:\work\ is not inside C:\work.
            return p.StartsWith(r, StringComparison.OrdinalIgnoreCase) && p.Length > r.Length;
        }
        catch
        {
            return false;
        }
    }

    /* ---------------- Phát hiện xung đột & tiền kiểm ---------------- */

    /// <summary>
    /// Tiền kiểm theo thứ tự ưu tiên. Trả lỗi dứt khoát đầu tiên; nếu đủ
    /// điều kiện trả <see cref="OfficeErrorCode.None"/>. Thông điệp tiếng Việt/Anh đi kèm.
    /// </summary>
    public static OfficeErrorCode Preflight(OfficePreflightFacts f, out string vi, out string en)
    {
        var (code, pvi, pen) = Check(f);
        vi = pvi; en = pen;
        return code;
    }

    private static (OfficeErrorCode, string, string) R(OfficeErrorCode code, string vi, string en)
        => (code, vi, en);

    private static (OfficeErrorCode, string, string) Check(OfficePreflightFacts f)
    {
        // Checks run in priority order and the first failure is returned. Reordering changes which
        // error the user sees.
        if (!IsSupportedWindows(f.OsVersion))
            return R(OfficeErrorCode.UnsupportedWindows,
                $"Windows {f.OsVersion} không còn được Microsoft 365 / Office hỗ trợ (cần Windows 10 hoặc 11).",
                $"Windows {f.OsVersion} is no longer supported by Microsoft 365 / Office (Windows 10 or 11 required).");

        // A download-only run needs no admin rights and no system-drive space, and ignores
        // existing Office.
        var configures = !f.DownloadOnly;
        if (configures && !f.IsAdmin)
            return R(OfficeErrorCode.NotAdmin,
                "Cần quyền Administrator để cài Office.",
                "Administrator rights are required to install Office.");

        // Bộ cài tải về nằm trên ổ làm việc, phần cài đặt nằm trên ổ hệ thống. Khi hai ổ là một,
        // ổ đó phải đủ cho cả hai.
        long needWork = (f.UsesCache || f.DownloadOnly) ? CacheBytes(f.LanguageCount) : 0L;
        // With two languages and a cache on one shared drive, the need is 5 GB + 4 GB = 9 GB. On
        // separate drives, 5 GB and 4 GB are checked on each drive.
        long needSys = configures ? InstallBytes : 0L;
        long needBoth = f.SameDrive ? needWork + needSys : needWork;
        // An unknown free-space value (null) skips the check instead of failing.
        if (needWork > 0 && f.FreeBytesWorkDrive is long fw && fw < needBoth)
            return R(OfficeErrorCode.LowDiskSpace,
                $"Ổ chứa bộ cài còn {Gb(fw)} GB, cần khoảng {Gb(needBoth)} GB.",
                $"The installer drive has {Gb(fw)} GB free, about {Gb(needBoth)} GB needed.");
        // On a shared drive, the work-drive figure is used when known, with the system-drive
        // figure as fallback.
        var sysFree = f.SameDrive ? f.FreeBytesWorkDrive ?? f.FreeBytesSystemDrive : f.FreeBytesSystemDrive;
        // This is skipped when the shared drive already passed the combined check above.
        if (needSys > 0 && (needWork == 0 || !f.SameDrive) && sysFree is long fs && fs < needSys)
            return R(OfficeErrorCode.LowDiskSpace,
                $"Ổ hệ thống còn {Gb(fs)} GB, Microsoft yêu cầu {Gb(InstallBytes)} GB.",
                $"The system drive has {Gb(fs)} GB free, Microsoft requires {Gb(InstallBytes)} GB.");

        if (!f.NetworkUp)
            return R(OfficeErrorCode.NoInternet,
                "Máy chưa kết nối mạng.",
                "This PC is not connected to a network.");

        if (!f.MicrosoftReachable)
            return R(OfficeErrorCode.MicrosoftUnreachable,
                "Không truy cập được máy chủ Microsoft.",
                "Microsoft servers cannot be reached.");

        // Running apps and MSI installs only block a configure run.
        var ex = configures ? f.Existing : null;
        if (ex != null && ex.RunningApps.Count > 0)
        {
            var names = string.Join(", ", ex.RunningApps);
            return R(OfficeErrorCode.OfficeAppsRunning,
                $"Đang mở: {names}. Hãy lưu và đóng trước khi cài.",
                $"Running: {names}. Save and close them before installing.");
        }

        if (ex != null && ex.Kind is OfficeInstallKind.Msi or OfficeInstallKind.Both)
            return R(OfficeErrorCode.ConflictingOffice,
                "Máy có Office bản MSI cũ. Hãy tự gỡ trong Cài đặt → Ứng dụng rồi chạy lại.",
                "An older MSI-based Office is installed. Uninstall it in Settings → Apps, then try again.");

        return (OfficeErrorCode.None, "", "");
    }

    /// <summary>
    /// Máy đã có Office Click-to-Run nhưng khác kiến trúc (32-bit so với 64-bit)? Chỉ báo khi cả
    /// hai bên xác định rõ; nếu một bên không xác định thì bỏ qua.
    /// </summary>
    public static bool ArchConflict(InstalledOffice? existing, string resolvedArch)
    {
        if (existing is not { Kind: OfficeInstallKind.ClickToRun or OfficeInstallKind.Both }) return false;
        // Any platform string other than x64 or x86 becomes "", which means unknown.
        var cur = string.Equals(existing.Platform, "x64", StringComparison.OrdinalIgnoreCase) ? "64"
            : string.Equals(existing.Platform, "x86", StringComparison.OrdinalIgnoreCase) ? "32"
            : "";
        // Any resolved value other than "64" or "32" never reports a conflict.
        if (cur.Length > 0 && (resolvedArch == "64" || resolvedArch == "32"))
            return cur != resolvedArch;
        return false;
    }

    /// <summary>
    /// Thư mục làm việc của một lần cài bị bỏ dở lâu mà không còn ai dùng. Chỉ dọn tuổi đó trở lên,
    /// chỉ chấp nhận thư mục có tên bắt đầu bằng <c>odt-</c>. Tham số thuần để kiểm tra được.
    /// </summary>
    public static bool IsStaleOdtDir(string dir, DateTime lastWriteUtc, DateTime nowUtc, IEnumerable<string> inUse)
    {
        if (string.IsNullOrWhiteSpace(dir)) return false;
        // The name is checked before touching the full path. Trimming makes "odt-1\" give "odt-1".
        if (!Path.GetFileName(Path.TrimEndingDirectorySeparator(dir)).StartsWith("odt-", StringComparison.OrdinalIgnoreCase))
            return false;
        string full;
        try { full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir)); }
        catch { return false; }
        // Both sides are compared as normalised full paths. A null list counts as nothing in use.
        if (inUse != null && inUse.Any(u => !string.IsNullOrEmpty(u) && string.Equals(SafeFull(u), full, StringComparison.OrdinalIgnoreCase)))
            return false;
        // A last-write time in the future gives a negative age, so the folder is never stale.
        return nowUtc - lastWriteUtc >= StaleOdtAge;
    }

    public static readonly TimeSpan StaleOdtAge = TimeSpan.FromHours(6);

    /// <summary>
    /// Lần chạy có bị từ chối vì một lần cài Office khác đang chạy không: dòng đầu chi tiết kỹ thuật
    /// khi đó bắt đầu bằng <see cref="BusyTechMarker"/>.
    /// </summary>
    public static bool IsBusyRefusal(OfficeRunResult? r)
        => (r?.TechLog ?? "").StartsWith(BusyTechMarker, StringComparison.Ordinal);

    private static string SafeFull(string p)
    {
        // If a path cannot be normalised, the raw string is compared instead.
        try { return Path.TrimEndingDirectorySeparator(Path.GetFullPath(p)); }
        catch { return p; }
    }

    public static (string vi, string en) BusyText => (
        "Đang có một lần cài Office hoặc thao tác Office khác chạy trong EVVOVO. Chờ xong rồi thử lại.",
        "Another Office installation or Office operation is running in EVVOVO. Wait until it finishes, then try again.");

    /// <summary>
    /// One decimal in invariant culture. 5 368 709 120 bytes gives "5", and 1.5 GB gives "1.5" with
    /// a "." separator.
    /// </summary>
    private static string Gb(long bytes) => (bytes / 1024.0 / 1024 / 1024).ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>
    /// Ánh xạ mã thoát của setup.exe → mã lỗi EVVOVO.
    /// <paramref name="configurePhase"/>: đang ở bước cấu hình (setup.exe configure) → nhắc đúng pha.
    /// </summary>
    public static OfficeErrorCode MapExitCode(int code, bool configurePhase, out bool reboot)
    {
        // The reboot flag is set from the raw code. 3010 and 1641 still map to success.
        reboot = code == 3010 || code == 1641;
        // 0x80070005 wraps Win32 code 5 and 0x80070070 wraps 112 (0x70), so both forms map alike.
        // Any other code is blamed on the current phase.
        return code switch
        {
            0 => OfficeErrorCode.None,
            3010 => OfficeErrorCode.None,
            1641 => OfficeErrorCode.None,
            1223 => OfficeErrorCode.Cancelled,
            5 or unchecked((int)0x80070005) => OfficeErrorCode.BlockedBySecuritySoftware,
            unchecked((int)0x80070070) or 112 => OfficeErrorCode.LowDiskSpace,
            _ => configurePhase ? OfficeErrorCode.InstallFailedAfterDownload : OfficeErrorCode.DownloadInterrupted,
        };
    }

    /// <summary>
    /// Lỗi cấu hình trực tiếp (<see cref="OfficeErrorCode.InstallFailedAfterDownload"/>): nếu máy không
    /// có mạng hoặc không vào được Microsoft thì là tải thiếu; ngược lại là lỗi của ODT. Mã khác giữ nguyên.
    /// </summary>
    public static OfficeErrorCode DirectConfigureError(OfficeErrorCode mapped, bool networkUp, bool microsoftReachable)
        => mapped != OfficeErrorCode.InstallFailedAfterDownload
            ? mapped
            : !(networkUp && microsoftReachable)
                ? OfficeErrorCode.DownloadInterrupted
                : OfficeErrorCode.OdtFailed;

    /* ---------------- Ứng dụng & kiểm tra ---------------- */

    /// <summary>Tên tệp chính (EXE) của từng ứng dụng — null cho ứng dụng không có EXE.</summary>
    public static string? AppExe(OfficeApp app) => app switch
    {
        OfficeApp.Word => "WINWORD.EXE",
        OfficeApp.Excel => "EXCEL.EXE",
        OfficeApp.PowerPoint => "POWERPNT.EXE",
        OfficeApp.Outlook => "OUTLOOK.EXE",
        OfficeApp.OneNote => "ONENOTE.EXE",
        OfficeApp.Access => "MSACCESS.EXE",
        OfficeApp.Publisher => "MSPUB.EXE",
        _ => null,
    };

    /// <summary>
    /// Các ứng dụng đã chọn mà không thấy tệp EXE trên đĩa. Hàm kiểm tra tệp truyền vào
    /// (<c>exePresent</c>) để tách khỏi <see cref="System.IO.File"/> khi đo kiểm.
    /// </summary>
    public static IReadOnlyList<OfficeApp> MissingApps(
        IReadOnlyList<OfficeApp> wanted, Func<string, bool> exePresent)
    {
        // A null list gives an empty result, and duplicates are checked once. Apps without an EXE
        // are never reported missing.
        return wanted is null ? Array.Empty<OfficeApp>()
            : wanted.Distinct().Where(a => AppExe(a) is string e && !exePresent(e)).ToList();
    }

    /// <summary>
    /// Kiểm tra sau cài: phải là Office họ Click-to-Run, ProductReleaseId phải là sản phẩm vừa
    /// cài, và mọi ứng dụng đã chọn đều có tệp trên đĩa. Thực thi khi gọi (xem <see cref="OfficeService"/>),
    /// nhưng đặt ở đây để đo kiểm được chắc chắn.
    /// </summary>
    public static bool AppsVerified(InstalledOffice? after, string productId, IReadOnlyList<OfficeApp> missing)
        => after is { Kind: OfficeInstallKind.ClickToRun or OfficeInstallKind.Both }
           && after.ProductReleaseIds.Any(p => OfficeDetectLogic.SameProduct(p, productId))
           && missing.Count == 0;

    /* ---------------- Tách lỗi Microsoft và lỗi hàng rào bảo mật ---------------- */

    private static readonly Regex PidKey = new(
        @"PIDKEY\s*=\s*""[^""]*""",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Ẩn khoá sản phẩm trong PIDKEY và các dữ liệu nhạy cảm khác trước khi ghi vào chi tiết kỹ thuật.</summary>
    public static string ScrubLog(string?
 line)
    {
        var s = line ?? "";
        // The PIDKEY value is replaced before the general redactor runs. Any quoted value, even an
        // empty one, becomes "(hidden)".
        s = PidKey.Replace(s, @"PIDKEY=""(hidden)""");
        return SecretRedactor.Scrub(s);
    }

    /* ---------------- Tốc độ tải ---------------- */

    /// <summary>
    /// Tốc độ giữa hai mẫu (byte/giây); không xác định nếu khoảng thời gian quá nhỏ hoặc bộ đếm bị lùi.
    /// </summary>
    public static double? Speed(long prevBytes, long nowBytes, double seconds)
    {
        // The negated test also rejects NaN. For example, 10 MB over 2 s gives 5 MB/s, while 0.1 s
        // gives null.
        if (!(seconds > 0.2) || nowBytes < prevBytes) return null;
        return (nowBytes - prevBytes) / seconds;
    }

    /* ---------------- Mạng ---------------- */

    // Từ khoá (chữ thường) trong tên/mô tả của card mạng ảo, VPN hoặc không phải đường mạng chính.
    private static readonly string[] VirtualNicWords =
    {
        "virtual", "hyper-v", "vethernet", "vmware", "virtualbox", "vbox", "tap-", "tap adapter",
        "wireguard", "vpn", "npcap", "loopback", "miniport", "teredo", "isatap", "6to4", "docker",
        "wsl", "zerotier", "tailscale", "openvpn", "fortinet", "cisco anyconnect", "bluetooth",
    };

    /// <summary>
    /// Giao diện có được tính cho lượng tải không: phải đang lên, thuộc loại Ethernet, Wi-Fi hoặc WWAN,
    /// và tên/mô tả không chứa từ khoá của card ảo, VPN hay Bluetooth.
    /// </summary>
    public static bool CountsForDownload(bool up, System.Net.NetworkInformation.NetworkInterfaceType type,
                                        string name, string description)
    {
        // An interface that is down never counts, whatever its type.
        if (!up) return false;
        var t = type is
            System.Net.NetworkInformation.NetworkInterfaceType.Ethernet or
            System.Net.NetworkInformation.NetworkInterfaceType.Ethernet3Megabit or
            System.Net.NetworkInformation.NetworkInterfaceType.FastEthernetT or
            System.Net.NetworkInformation.NetworkInterfaceType.FastEthernetFx or
            System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211 or
            System.Net.NetworkInformation.NetworkInterfaceType.GigabitEthernet or
            System.Net.NetworkInformation.NetworkInterfaceType.Wwanpp or
            System.Net.NetworkInformation.NetworkInterfaceType.Wwanpp2;
        if (!t) return false;
        // Words are lowercase and matched as substrings of name plus description. For example,
        // "Bluetooth Network Connection" is excluded.
        var s = (name + " " + description).ToLowerInvariant();
        return !VirtualNicWords.Any(w => s.Contains(w));
    }
}
