using System;

namespace SysInfoWpf.Services;

/// <summary>Navigation choices of the install hub's side menu: which page opens first and whether
/// the folding "apps" branch (its sub-pages "*popular" and "cat:…") shows open.</summary>
public static class HubNavLogic
{
    /// <summary>A sub-page that hangs off the apps branch.</summary>
    public static bool IsAppsSubPage(string? key) =>
        key == "*popular" || (key ?? "").StartsWith("cat:", StringComparison.Ordinal);

    /// <summary>The page to open at start: the saved chip when it still has something to show,
    /// else the popular apps when there are any, else "All" ("").</summary>
    public static string StartKey(bool appsOpen, string? savedChip, bool chipLive, bool hasPopular)
    {
        if (chipLive && savedChip != null) return savedChip;
        return hasPopular ? "*popular" : "";
    }

    /// <summary>The branch shows open when the user left it open or one of its sub-pages is the
    /// page shown.</summary>
    public static bool AppsOpen(bool appsOpen, string? key) => appsOpen || IsAppsSubPage(key);
}
