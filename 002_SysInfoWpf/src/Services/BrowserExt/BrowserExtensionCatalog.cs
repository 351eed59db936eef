using System;
using System.Collections.Generic;

namespace SysInfoWpf.Services.BrowserExt;

/// <summary>
/// Nhóm tiện ích mở rộng: <c>id</c> slug trong payload, tên song ngữ hiển thị header nhóm.
/// </summary>
public sealed class BrowserExtensionGroup
{
    public string Id = "";
    public string NameVi = "";
    public string NameEn = "";
}

/// <summary>
/// Tiện ích mở rộng, phân phát theo 2 chi tách biệt —
/// <b>Chrome</b> qua update URL của Chrome Web Store (<c>clients2.google.com</c>) và
/// <b>Edge</b> qua update URL của Microsoft Edge Add-ons (<c>edge.microsoft.com</c>). Id
/// <b>32 ký tự [a-p]</b> cố định theo cửa hàng; update URL và store URL chỉ nhận host của cửa hàng tương ứng.
/// Ngoài ra có thể kèm một gói zip tự host.
/// </summary>
public sealed class BrowserExtension
{
    /// <summary>Slug payload thuần chữ thường, ≤64 ký tự: khoá mục và nhãn UI, <b>không phải id tiện ích</b>.</summary>
    public string Id = "";
    public string Name = "";
    public string Publisher = "";
    /// <summary>Mặc định được chọn trong bước máy mới.</summary>
    public bool NewPcDefault;
    /// <summary>Slug nhóm (khớp <c>browser_extension_groups.id</c>), rỗng = chưa phân nhóm.</summary>
    public string Group = "";

    /// <summary>Tên tiếng Anh hiển thị khi UI là tiếng Anh; rỗng thì dùng <see cref="Name"/>.</summary>
    public string NameEn = "";

    /// <summary>
    /// Falls back to Name when NameEn is empty or the UI is not English.
    /// </summary>
    public string NameFor(bool english)
        => english && NameEn.Length > 0 ? NameEn : Name;

    /// <summary>Tên hiển thị theo ngôn ngữ UI hiện tại.</summary>
    public string DisplayName => NameFor(Services.LanguageManager.IsEnglish);

    public string DescriptionVi = "";
    public string DescriptionEn = "";

    // Một mục có thể gắn cả hai chi; chi trống id là chi không áp dụng.
    public string ChromeId = "";
    /// <summary>
    /// The parser fills an empty update URL with the store default, so an id with a non-empty
    /// update URL is always a usable branch.
    /// </summary>
    public string ChromeUpdateUrl = ""; // https://clients2.google.com/service/update2/crx
    public string ChromeStoreUrl = "";

    public string EdgeId = "";
    public string EdgeUpdateUrl = "";   // https://edge.microsoft.com/extensionwebstorebase/v1/crx
    public string EdgeStoreUrl = "";

    /// <summary>
    /// The parser clears id, update URL and store URL together, so an empty id means the whole
    /// branch is absent.
    /// </summary>
    public bool Supports(BrowserKind b)
        => IdFor(b).Length > 0;

    /// <summary>
    /// Every value other than Chrome maps to the Edge fields.
    /// </summary>
    public string IdFor(BrowserKind b)
        => b == BrowserKind.Chrome ? ChromeId : EdgeId;

    public string UpdateUrlFor(BrowserKind b)
        => b == BrowserKind.Chrome ? ChromeUpdateUrl : EdgeUpdateUrl;

    public string StoreUrlFor(BrowserKind b)
        => b == BrowserKind.Chrome ? ChromeStoreUrl : EdgeStoreUrl;

    public string IconUrl = "";

    /// <summary>
    /// Direct zip download URL.
    /// Empty when the payload has no zip block OR any zip component fails validation —
    /// store-only entry.
    /// </summary>
    public string ZipUrl = "";
    public string ZipSha256 = "";  // 64-char lowercase hex
    public long ZipSize;       // 0 < size ≤ 100 MB
    public string ZipVersion = ""; // dotted numeric

    /// <summary>
    /// The parser sets ZipUrl only when the whole zip block validates, so a non-empty URL implies
    /// valid hash, size and version.
    /// </summary>
    public bool HasZip => ZipUrl.Length > 0;

    /// <summary>
    /// True when the entry has a valid zip block AND is NOT a store entry
    /// (no ChromeId, no EdgeId).
    /// </summary>
    public bool UsesZip => HasZip && ChromeId.Length == 0 && EdgeId.Length == 0;
}

/// <summary>
/// Lọc kết quả tìm kiếm cửa hàng theo cấu hình vận hành: chế độ tìm, số điểm đánh giá/người dùng tối
/// thiểu và danh sách chặn (id chính xác lẫn từ khoá). Mặc định chế độ Off.
/// </summary>
public sealed class BrowserExtSearchConfig
{
    public ExtSearchMode Mode;

    /// <summary>Tối thiểu <c>rating_value × 10</c> (0–50).</summary>
    public int MinRatingX10;

    /// <summary>Tối thiểu số người dùng.</summary>
    public long MinUsers;

    /// <summary>Id tiện ích chặn (so sánh chính xác), tối đa 10 000.</summary>
    public HashSet<string> BlockIds = new(StringComparer.Ordinal);

    /// <summary>Từ khoá chặn (<b>chữ thường</b>, rỗng bị bỏ).</summary>
    public List<string> BlockWords = new();

    /// <summary>Mẫu <c>{q}</c> tìm kiếm phía trình khách.</summary>
    public string StoreSearchUrl = "";

    /// <summary>Mẫu <c>{q}</c> tìm phía máy chủ.</summary>
    public string ServerUrl = "";

    /// <summary>
    /// Returns a new instance on each access, so changing one result does not affect others.
    /// </summary>
    public static BrowserExtSearchConfig Off => new();
}
