namespace SysInfoWpf.Services.SoftwareCenter;

/// <summary>
/// Host text for SoftwareCenter installer UX: the mirror hosts and the "Nguồn:"/"Source:" label.
/// Only http(s) URLs yield a host, so a file path that merely contains a mirror host name is never
/// attributed to the mirror.
/// </summary>
public static class DownloadSourceText
{
    public const string MirrorHost = "dl.mirror.example";
    public const string MirrorHost2 = "dl2.mirror.example";
    public const string MirrorHost3 = "dl3.mirror.example";

    private static string L(bool en, string vi, string e) => en ? e : vi;

    /// <summary>http(s) parse → <see cref="System.Uri.IdnHost"/> lowered; otherwise <c>""</c>.</summary>
    public static string Host(string? usedUrl)
    {
        if (string.IsNullOrWhiteSpace(usedUrl)) return "";
        // Uri.TryCreate also accepts absolute file paths as file URIs, so the scheme check below
        // is what rejects them.
        if (!Uri.TryCreate(usedUrl.Trim(), UriKind.Absolute, out var u)) return "";
        if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps) return "";
        // IdnHost gives the ASCII (punycode) form. Lowercasing it keeps IsMirror comparisons
        // stable.
        return u.IdnHost.ToLowerInvariant();
    }

    public static bool IsMirror(string? host)
    {
        // A null host stays null and matches none of the constants.
        host = host?.Trim();
        return string.Equals(host, MirrorHost, StringComparison.OrdinalIgnoreCase)
            || string.Equals(host, MirrorHost2, StringComparison.OrdinalIgnoreCase)
            || string.Equals(host, MirrorHost3, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary><b>Nguồn:</b> vendor &lt;host&gt; / EVVOVO server (mirror) — empty host(trim)=<c>""</c>.</summary>
    public static string Text(string? host, bool en)
    {
        host = host?.Trim() ?? "";
        if (host.Length == 0) return "";
        return IsMirror(host)
            ? L(en, "Nguồn: máy chủ EVVOVO (bản sao)", "Source: EVVOVO server (mirror)")
            : L(en, "Nguồn: hãng (" + host + ")", "Source: vendor (" + host + ")");
    }

    /// <summary>
    /// Uses the current UI language. Call the two-argument overload to pick the language
    /// explicitly.
    /// </summary>
    public static string Text(string? host) => Text(host, LanguageManager.IsEnglish);
}
