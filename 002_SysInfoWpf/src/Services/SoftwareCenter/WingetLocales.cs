using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SysInfoWpf.Services.SoftwareCenter;

/// WinGet hỗ trợ CHỌN NGÔN NGỮ cài — nhưng manifest chỉ liệt kê các installer locale THỰC SỰ CÓ;
/// cho locale không có winget chọn bừa rồi thất bại (đã thấy với Microsoft.Office:
/// "No applicable installer found; applicable locale: vi-VN, en-US") hoặc im lặng cài tiếng khác.
/// Nên hộp Ngôn ngữ của app winget chỉ được dựng từ danh sách locale HỌC ĐƯỢC:
/// manifest installer (raw.githubusercontent.com, winget-pkgs) → khớp đúng version đang chọn
/// → đọc các dòng InstallerLocale. App không có manifest (MSI thuần…) → hộp ẩn, không bịa tùy chọn.
public static class WingetLocales
{
    /// <summary>
    /// One client is shared by all calls; the 8-second timeout bounds each manifest fetch.
    /// </summary>
    private static readonly System.Net.Http.HttpClient Http = new() { Timeout = System.TimeSpan.FromSeconds(8) };

    // Cache per phiên theo URL manifest; lưu Task để hai lần hỏi cùng lúc không tải 2 lần.
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Task<IReadOnlyList<string>>> Cache = new(
        System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Used for both id and version. Slashes, spaces and a leading dot are refused, so neither can
    /// add path segments to the URL.
    /// </summary>
    private static readonly Regex IdRx = new(@"^[A-Za-z0-9][A-Za-z0-9._+-]*$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Accepts the list-item or plain form, optionally quoted: "- InstallerLocale: 'vi-VN'" yields
    /// vi-VN.
    /// </summary>
    private static readonly Regex LocaleLine = new(@"^\s*-?\s*InstallerLocale:\s*['""]?([A-Za-z]{2,3}(?:-[A-Za-z0-9]{2,8}){0,2})['""]?\s*$",
        RegexOptions.Multiline | RegexOptions.CultureInvariant);

    /// Shape locale hợp lệ (vd vi-VN, en-US).
    private static readonly Regex LocaleRx = new(@"^[A-Za-z]{2,3}(-[A-Za-z0-9]{2,8}){0,2}$", RegexOptions.CultureInvariant);

    public static bool IsValid(string? locale) => !string.IsNullOrEmpty(locale) && LocaleRx.IsMatch(locale);

    /// URL manifest installer (.installer.yaml) trên winget-pkgs.
    /// id/version chỉ vào URL nếu đúng shape winget (nguồn: backend; nhưng URL nối chuỗi vẫn phải tự chặt).
    public static string? ManifestUrl(string id, string version)
    {
        if (string.IsNullOrEmpty(id) || !IdRx.IsMatch(id) || string.IsNullOrEmpty(version) || !IdRx.IsMatch(version)) return null;
        // Each dot-separated id part becomes a path segment: "Microsoft.Office" becomes
        // "Microsoft/Office" under the folder "m".
        var p = string.Join("/", id.Split('.').Select(Uri.EscapeDataString)); // segment id.publisher-style
        return $"https://raw.githubusercontent.com/microsoft/winget-pkgs/master/manifests/{char.ToLowerInvariant(id[0])}/{p}/{Uri.EscapeDataString(version)}/{Uri.EscapeDataString(id)}.installer.yaml";
    }

    /// Trích MỌI locale liệt kê trong manifest (các dòng InstallerLocale), bỏ trùng.
    public static IReadOnlyList<string> Parse(string? yaml)
        => LocaleLine.Matches(yaml ?? "").Select(m => m.Groups[1].Value)
                     .Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();

    /// Locale học được cho id+version; rỗng = không có manifest (bỏ qua hộp ngôn ngữ).
    /// Lỗi mạng/tải thì cũng rỗng: app chạy được mà không được chọn ngôn ngữ, không bị chặn cài.
    public static Task<IReadOnlyList<string>> GetAsync(string id, string version)
    {
        var url = ManifestUrl(id, version);
        if (url is null) return Task.FromResult<IReadOnlyList<string>>(System.Array.Empty<string>());
        // A failed fetch caches its empty list as well, so it is not retried in the same session.
        return Cache.GetOrAdd(url, async u =>
        {
            try { return Parse(await Http.GetStringAsync(u).ConfigureAwait(false)); }
            catch (System.Exception ex) { Diag.Silent("winget.locales", ex); return System.Array.Empty<string>(); }
        });
    }

    /// "vi-VN" → ("Tiếng Việt (vi-VN)", "Vietnamese (vi-VN)"); locale lạ → chính nó.
    public static (string Vi, string En) Name(string locale)
    {
        // Only the part before the first dash picks the name; the full locale is kept in the
        // label.
        var lang = (locale ?? "").Split('-')[0].ToLowerInvariant();
        var (vi, en) = lang switch
        {
            "en" => ("Tiếng Anh", "English"), "vi" => ("Tiếng Việt", "Vietnamese"),
            "fr" => ("Tiếng Pháp", "French"), "de" => ("Tiếng Đức", "German"),
            "es" => ("Tiếng Tây Ban Nha", "Spanish"), "it" => ("Tiếng Ý", "Italian"),
            "pt" => ("Tiếng Bồ Đào Nha", "Portuguese"), "ru" => ("Tiếng Nga", "Russian"),
            "ja" => ("Tiếng Nhật", "Japanese"), "ko" => ("Tiếng Hàn", "Korean"),
            "zh" => ("Tiếng Trung", "Chinese"), "th" => ("Tiếng Thái", "Thai"),
            "pl" => ("Tiếng Ba Lan", "Polish"), "nl" => ("Tiếng Hà Lan", "Dutch"),
            "tr" => ("Tiếng Thổ Nhĩ Kỳ", "Turkish"), _ => ("", ""),
        };
        // Unknown languages show the locale text unchanged in both languages.
        return vi.Length == 0 ? (locale, locale) : ($"{vi} ({locale})", $"{en} ({locale})");
    }
}
