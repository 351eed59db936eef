using System;
using System.Globalization;

namespace SysInfoWpf.Services;

/// <summary>
/// HTML sponsor cards shown in WebView2 on the main window. The server's fragment is wrapped in a
/// document that follows the app theme (<c>valrolioSetTheme('dark'|'light')</c>) and reports its
/// height to the host as "height:N" messages; Google ad tags are left to the native card.
/// </summary>
public static class SponsorHtml
{
    public const double MinHeight = 24;
    public const double MaxHeight = 600;

    private static readonly string[] GoogleMarkers =
    {
        "adsbygoogle", "googlesyndication.com", "doubleclick.net", "googletagservices.com", "googleadservices.com",
    };

    public static bool LooksLikeGoogleAds(string? html)
    {
        if (string.IsNullOrEmpty(html)) return false;
        foreach (var m in GoogleMarkers)
            if (html.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }

    /// <summary>The full document for the ad fragment.</summary>
    public static string BuildDocument(string html, bool dark)
    {
        var theme = dark ? "dark" : "light";
        return "<!DOCTYPE html><html class=\"" + theme + "\"><head><meta charset=\"utf-8\">"
             + "<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">"
             + "<style>html,body{margin:0;padding:0;background:transparent;overflow:hidden;"
             + "font-family:'Segoe UI',sans-serif;font-size:13px}"
             + "html.light body{color:#1b1b1b}html.dark body{color:#f3f3f3}"
             + "a{color:inherit}img{max-width:100%;height:auto}</style>"
             + "<script>function valrolioSetTheme(t){document.documentElement.className=t;postH();}"
             + "function postH(){try{var h=Math.ceil(document.body?document.body.scrollHeight:0);"
             + "window.chrome.webview.postMessage('height:'+h);}catch(e){}}"
             + "window.addEventListener('load',postH);window.addEventListener('resize',postH);"
             + "</script></head><body>"
             + (html ?? "")
             + "<script>postH();setTimeout(postH,500);</script></body></html>";
    }

    /// <summary>Height from a "height:N" message, clamped to MinHeight..MaxHeight; null for any other message.</summary>
    public static double? ParseHeight(string? message)
    {
        if (string.IsNullOrWhiteSpace(message)) return null;
        var m = message.Trim();
        if (!m.StartsWith("height:", StringComparison.OrdinalIgnoreCase)) return null;
        if (!double.TryParse(m.AsSpan(7), NumberStyles.Float, CultureInfo.InvariantCulture, out var h)
            || double.IsNaN(h) || double.IsInfinity(h) || h <= 0) return null;
        return Math.Clamp(h, MinHeight, MaxHeight);
    }
}
