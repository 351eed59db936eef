using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services.BrowserExt;

// One catalog category. The slug joins to the `/category/extensions/<slug>`
// segment of the store URL; "" means the plain featured page.
// NameVi / NameEn exist so the labels are data, not generated from the slug.
public sealed record ExtStoreCategory(string Slug, string NameVi, string NameEn)
{
    public string Name(bool english) => english ? NameEn : NameVi;
}

public static class ExtBrowseLogic
{
    // ---- store URLs ------------------------------------------
    public const string StoreHost = "chromewebstore.google.com";

    public const string CategoryBase = "https://chromewebstore.google.com/category/extensions";

    /// <summary>
    /// Merge stops adding once the shown list holds this many, so extra pages add nothing past the
    /// cap.
    /// </summary>
    public const int MaxShown = 400;

    /// <summary>
    /// The featured page's slug. The slug regex cannot match it, so IsSlug lets it through on its
    /// own, and ViewCount gives it one view.
    /// </summary>
    public const string Featured = "";

    public static readonly IReadOnlyList<ExtStoreCategory> Categories = new ExtStoreCategory[]
    {
        new("", "Nổi bật", "Featured"),
        new("productivity/tools", "Công cụ", "Tools"),
        new("productivity/workflow", "Quy trình và lập kế hoạch", "Workflow & Planning"),
        new("productivity/communication", "Giao tiếp", "Communication"),
        new("productivity/education", "Giáo dục", "Education"),
        new("productivity/developer", "Công cụ cho nhà phát triển", "Developer Tools"),
        new("lifestyle/shopping", "Mua sắm", "Shopping"),
        new("lifestyle/social", "Mạng xã hội", "Social"),
        new("lifestyle/entertainment", "Giải trí", "Entertainment"),
        new("lifestyle/news", "Tin tức và thời tiết", "News & Weather"),
        new("lifestyle/games", "Trò chơi", "Games"),
        new("lifestyle/art", "Nghệ thuật và thiết kế", "Art & Design"),
        new("lifestyle/well_being", "Sức khỏe", "Well-being"),
        new("lifestyle/travel", "Du lịch", "Travel"),
        new("lifestyle/household", "Gia đình", "Household"),
        new("lifestyle/fun", "Vui nhộn", "Fun"),
        new("make_chrome_yours/accessibility", "Hỗ trợ tiếp cận", "Accessibility"),
        new("make_chrome_yours/functionality", "Chức năng và giao diện", "Functionality & UI"),
        new("make_chrome_yours/privacy", "Quyền riêng tư và bảo mật", "Privacy & Security"),
    };

    // A slug reads as exactly two lowercase segments, nothing else, so no other
    // text can become part of a store URL path.
    private static readonly Regex SlugRx = new(@"^[a-z_]{2,40}/[a-z_]{2,40}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// The Featured check comes before the regex because "" has no segments; null is rejected
    /// rather than passed to IsMatch.
    /// </summary>
    public static bool IsSlug(string slug) => slug == Featured || (slug != null && SlugRx.IsMatch(slug));

    /// <summary>
    /// Compares ordinally and returns null for a slug that is not in Categories.
    /// </summary>
    public static ExtStoreCategory Find(string slug) => Categories.FirstOrDefault(c => c.Slug == slug);

    // ---- views: orderings and filters of ONE category ---------
    public static readonly IReadOnlyList<string> Views = new[]
    {
        "", // landing page
        "sortBy=highestRated",
        "filterBy=establishedPublishers",
        "filterBy=featured",
        "filterBy=establishedPublishers&sortBy=highestRated",
        "filterBy=featured&sortBy=highestRated",
    };

    // A store URL: the host compared exactly (case-insensitive), the default
    // port only, no userinfo, https only, at most 300 characters.
    public static bool IsStoreUrl(string url) =>
        url != null && url.Length <= 300 && Uri.TryCreate(url, UriKind.Absolute, out var u)
        && u.Scheme == Uri.UriSchemeHttps && string.Equals(u.Host, StoreHost, StringComparison.OrdinalIgnoreCase)
        && u.IsDefaultPort && string.IsNullOrEmpty(u.UserInfo);

    // Browsing is offered only when the search setting uses the client mode.
    public static bool Available(BrowserExtSearchConfig cfg) => cfg != null && cfg.Mode == ExtSearchMode.Client;

    // What the list merge keys on: a prefix that cannot already be an id.
    public static string CacheKey(string slug, int view) => "\u0001cat:" + slug + "#" + view;

    // Append a page's NEW, valid ids to the shown list, up to the cap. "New" is
    // an id not already shown. Returns how many were added.
    public static int Merge(List<ExtWebItem> into, IEnumerable<ExtWebItem> page)
    {
        if (into == null) return 0;
        // Seeded with the ids already shown, so a page that repeats a shown id adds nothing.
        var seen = new HashSet<string>((from x in @into select x.Id), StringComparer.Ordinal);
        var n = 0;
        foreach (var i in page ?? Enumerable.Empty<ExtWebItem>())
        {
            // Checked before each item, so the list never grows past MaxShown; a full list returns
            // 0.
            if (into.Count >= MaxShown) break;
            // seen.Add also drops an id that appears twice within the same page. Invalid ids are
            // skipped before they reach the set.
            if (i != null && BrowserExtensionParser.IsExtensionId(i.Id) && seen.Add(i.Id)) { into.Add(i); n++; }
        }
        return n;
    }

    // What the category picker prints while nothing is loaded.
    public static string Intro(int curated, bool english) => english
        ? $"EVVOVO's reviewed catalog has {curated} extensions. The Chrome Web Store has tens of thousands — browse by category or type to search."
        : $"Danh mục EVVOVO đã duyệt có {curated} tiện ích. Chrome Web Store có hàng chục nghìn tiện ích — duyệt theo danh mục hoặc gõ để tìm.";

    // The count + category line shown above the list.
    public static string CountLine(int shown, string categoryName, bool english) => english
        ? (shown == 1 ? "Showing 1 extension · " + categoryName : $"Showing {shown} extensions · {categoryName}")
        : $"Đang hiện {shown} tiện ích · {categoryName}";

    // The category page URL for a catalogue slug plus a view. "" when the slug
    // is not valid or the view index is out of range. `hl=` picks the UI language.
    public static string CategoryUrl(string slug, int view, bool english)
    {
        // The featured page allows only view 0, so ("", 3) returns "". The range check also guards
        // the Views index below.
        if (!IsSlug(slug) || view < 0 || view >= ViewCount(slug)) return "";
        // Example: ("lifestyle/games", 1, true) gives
        // .../extensions/lifestyle/games?hl=en&sortBy=highestRated. The featured page gives
        // .../extensions?hl=vi.
        var u = CategoryBase + (slug.Length > 0 ? "/" + slug : "") + "?hl=" + (english ? "en" : "vi");
        if (Views[view].Length > 0) u += "&" + Views[view];
        // The built URL must pass the same host, scheme and length rules as any other store URL,
        // or the result is "".
        return IsStoreUrl(u) ? u : "";
    }

    // How many views a page has: the featured page only its landing view, a
    // category every view.
    public static int ViewCount(string slug) =>
        slug == Featured ? 1 : Views.Count;
}
