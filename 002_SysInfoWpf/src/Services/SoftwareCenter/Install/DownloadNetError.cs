using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services.SoftwareCenter.Install;

/// <summary>
/// Tells a DNS / network-name failure apart from an ordinary download error, so the hub can
/// show an actionable "change DNS" message instead of a generic one.
///
/// Two independent signals, covering both download paths the flow uses:
/// <list type="bullet">
/// <item>
///   <description>
///   Direct downloads — detect <see cref="HttpRequestException.HttpRequestError"/>
///   <see cref="HttpRequestError.NameResolutionError"/> anywhere in the exception chain, with
///   <c>SocketException</c> / <c>WebException</c> fallbacks.
///   </description>
/// </item>
/// <item>
///   <description>
///   Winget downloads — winget reports an exit code plus its own output, never a typed network
///   exception, so <see cref="WingetDnsHost"/> checks the code, scrapes the output for a DNS hint
///   and takes the failing host from the URLs it names.
///   </description>
/// </item>
/// </list>
/// </summary>
public static class DownloadNetError
{
    /// <summary><c>ERROR_INTERNET_NAME_NOT_RESOLVED</c> (0x80072EE7) as a signed exit code.</summary>
    public const int WinInetNameNotResolved = unchecked((int)0x80072EE7);

    /// <summary>Winget's download-failed exit code.</summary>
    public const int WingetDownloadFailed = -1978335224;

    /// <summary>
    /// True when the exception chain carries a DNS / host-name miss: the portable
    /// <see cref="HttpRequestException.HttpRequestError"/> taxonomy, a raw
    /// <c>SocketException</c> (host not found, try again, no data),
    /// or a <c>WebException</c> name-resolution failure.
    /// </summary>
    public static bool IsDnsFailure(Exception? ex)
    {
        // Only the InnerException link is followed, so for an AggregateException only its first
        // inner exception is examined.
        for (var cur = ex; cur is not null; cur = cur.InnerException)
        {
            if (cur is HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError })
                return true;
            // TryAgain and NoData are resolver outcomes too: a temporary lookup failure, and a
            // name with no address record.
            if (cur is SocketException { SocketErrorCode:
                    SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData })
                return true;
            if (cur is System.Net.WebException { Status: System.Net.WebExceptionStatus.NameResolutionFailure })
                return true;
        }
        return false;
    }

    private static readonly Regex DnsHint = new(
        "0x80072ee7|name not resolved|could not be resolved|no such host" +
        "|name or service not known|NAME_NOT_RESOLVED|HostNotFound",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Hosts may contain only ASCII letters, digits, dots and hyphens. The path stops at
    /// whitespace, quotes or angle brackets.
    /// </summary>
    private static readonly Regex UrlRx = new(
        @"https?://[A-Za-z0-9.\-]+(?::\d+)?(?:/[^\s""'<>]*)?",
        RegexOptions.CultureInvariant);

    /// <summary>Host of an absolute URL, or "" when it is not an http(s) URL.</summary>
    public static string HostOf(string? url)
    {
        if (!Uri.TryCreate(url ?? "", UriKind.Absolute, out var u)
            || (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp))
            return "";
        return u.Host;
    }

    /// <summary>
    /// The failing host when a winget result is a DNS/network download failure (the last host
    /// named in <paramref name="output"/>, or "" when none is named), else null (not a network
    /// result at all). <paramref name="output"/> is the raw winget transcript.
    /// </summary>
    public static string? WingetDnsHost(int exitCode, string? output)
    {
        var text = output ?? "";
        // The WinInet code is decisive on its own. Winget's download-failed code also covers
        // non-DNS failures, so it counts only when the transcript carries a DNS hint.
        bool net = exitCode == WinInetNameNotResolved
                   || (exitCode == WingetDownloadFailed && DnsHint.IsMatch(text));
        if (!net) return null;
        var host = "";
        // The last http(s) URL in the transcript wins. A transcript naming two URLs yields the
        // second one's host.
        foreach (Match m in UrlRx.Matches(text))
        {
            var h = HostOf(m.Value);
            if (h.Length > 0) host = h;
        }
        // "" still means a network failure, just with the host unknown. Message("") then falls
        // back to the generic publisher-server text.
        return host;
    }

    /// <summary>
    /// The row/banner message for a DNS/network failure reaching <paramref name="host"/> (or,
    /// when unknown, any vendor host) — vi/en pair for the app header's language switch.
    /// </summary>
    public static (string Vi, string En) Message(string? host)
    {
        // Both null and empty fall through to the generic wording.
        if (!string.IsNullOrEmpty(host))
            return ("Mạng/DNS đang chặn " + host + " — thử đổi DNS (VD 8.8.8.8) hoặc mạng khác",
                    "Your network/DNS is blocking " + host + " — try another DNS (e.g. 8.8.8.8) or another network");
        return ("Mạng/DNS đang chặn máy chủ tải của hãng — thử đổi DNS (VD 8.8.8.8) hoặc mạng khác",
                "Your network/DNS is blocking the publisher's download server — try another DNS (e.g. 8.8.8.8) or another network");
    }
}
