using System;
using System.Linq;

namespace SysInfoWpf.Services;

/// <summary>Rules for app icons fetched from the web: which hosts are shared (their favicon is the
/// host's, not the app's) and the cache seed of a catalog icon.</summary>
public static class AppIconHostLogic
{
    /// <summary>Download portals, code and file hosts, stores and link shorteners.</summary>
    private static readonly string[] SharedHosts =
    {
        "github.com", "githubusercontent.com", "gitlab.com", "sourceforge.net", "bitbucket.org",
        "microsoft.com", "apps.microsoft.com", "google.com", "drive.google.com", "dropbox.com",
        "mediafire.com", "mega.nz", "onedrive.live.com", "1drv.ms", "softonic.com", "filehippo.com",
        "download.com", "cnet.com", "uptodown.com", "majorgeeks.com", "softpedia.com", "techspot.com",
        "fosshub.com", "chocolatey.org", "bit.ly", "tinyurl.com", "amazonaws.com", "cloudfront.net",
        "blogspot.com", "wordpress.com",
    };

    /// <summary>True when the URL's host is, or is under, a shared host.</summary>
    public static bool IsSharedHost(Uri? uri)
    {
        var h = uri?.IdnHost?.TrimEnd('.').ToLowerInvariant() ?? "";
        if (h.Length == 0) return true;
        return SharedHosts.Any(s => h == s || h.EndsWith("." + s, StringComparison.Ordinal));
    }

    /// <summary>Cache key seed of a catalog icon: the same URL under a new content revision is
    /// fetched again.</summary>
    public static string CatalogCacheSeed(string iconUrl, long revision) =>
        revision.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n" + (iconUrl ?? "");
}
