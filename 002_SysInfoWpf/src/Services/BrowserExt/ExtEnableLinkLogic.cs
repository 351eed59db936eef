using System;

namespace SysInfoWpf.Services.BrowserExt;

public static class ExtEnableLinkLogic
{
    // The copy loop — ONE place, so callers cannot drift on how many tries a
    // locked clipboard gets. Returns true once `set` succeeds; an
    // ExternalException is retried, waiting between tries.
    public static bool TryCopy(Action<string> set, string text, int attempts = CopyAttempts, Action wait = null)
    {
        // Returns false without calling `set` when there is no setter or nothing to copy.
        if (set is null || string.IsNullOrEmpty(text)) return false;
        // Zero or negative attempts still try once.
        for (var i = 0; i < Math.Max(1, attempts); i++)
        {
            // Only ExternalException is retried; any other exception propagates to the caller.
            try { set(text); return true; }
            catch (System.Runtime.InteropServices.ExternalException) { if (i < attempts - 1) wait?.Invoke(); }
        }
        return false;
    }

    public const int CopyAttempts = 5;

    // The browser's own extensions page for this extension's id.
    public static string PageUrl(BrowserKind b, BrowserExtension e) =>
        e == null ? "" : BrowserExtLogic.ExtensionsPageUrl(b, e.IdFor(b));

    public const string EdgeStoreDetail = "https://microsoftedge.microsoft.com/addons/detail/";

    // The store page to fall back to: the Edge Add-ons detail page for an Edge id
    // that does not come from the Chrome Web Store, otherwise the Chrome Web
    // Store page for the Chrome id.
    public static string FallbackUrl(BrowserKind b, BrowserExtension e)
    {
        if (e == null) return "";
        // The Edge Add-ons page is used only for a valid Edge id that does not come from the
        // Chrome Web Store; every other case falls through to the Chrome id.
        if (b == BrowserKind.Edge && BrowserExtensionParser.IsExtensionId(e.EdgeId)
            && !BrowserExtLogic.EdgeFromChromeStore(e, b)) return EdgeStoreDetail + e.EdgeId;
        return ExtWebSearchLogic.StoreUrl(e.ChromeId);
    }

    // The argument for "open in Edge": the quoted store URL and nothing else.
    // "" when no store URL can be built for the id.
    public static string EdgeStoreArgs(string chromeId)
    {
        var url = ExtWebSearchLogic.StoreUrl(chromeId);
        // Quoting keeps the URL a single argument. An empty URL stays "" instead of becoming a
        // pair of quotes.
        return url.Length == 0 ? "" : "\"" + url + "\"";
    }
}
