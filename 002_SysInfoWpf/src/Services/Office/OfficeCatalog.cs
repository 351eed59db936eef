/*
 * A fixed, in-memory catalog of office-suite products, built once when the class is first touched,
 * with no network or disk access. Each entry records a stable key, names and notes in Vietnamese
 * and English, an audience, an install method (account portal, ODT or locked), an app set and, for
 * ODT entries, a ProductId and channel. Callers read All to list products, resolve a saved key
 * back to its entry with Find, and ask AddOnProductId for the Visio, Project or proofing ProductID
 * that goes with a chosen main product. Static initializers run in textual order, so the app-set
 * arrays must stay declared above All and HomeApps above HomeBusinessApps, or they would still be
 * null when read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SysInfoWpf.Services.Office;

/// <summary>
/// The vetted office-suite catalog. Fixed, deterministic - none of it comes from
/// the network, so the page enumerates in under a second at any network state.
/// </summary>
public static class OfficeCatalog
{
    /// <summary>
    /// Portal for the consumer entries: both personal Microsoft 365 plans and the two one-time
    /// retail 2024 builds point here, so their sign-in step leads to the same account page.
    /// </summary>
    private const string ConsumerPortal = "https://account.microsoft.com/services";
    /// <summary>
    /// Portal for the two business-plan entries, which need a work or school account rather than a
    /// personal one.
    /// </summary>
    private const string BusinessPortal = "https://portal.office.com/account";

    /// <summary>Word, Excel and PowerPoint plus OneNote.</summary>
    private static readonly OfficeApp[] HomeApps =
        { OfficeApp.Word, OfficeApp.Excel, OfficeApp.PowerPoint, OfficeApp.OneNote };

    /// <summary>Home & Business adds Outlook; still no OneDrive sync client, no Access.</summary>
    private static readonly OfficeApp[] HomeBusinessApps = HomeApps.Append(OfficeApp.Outlook).ToArray();

    /// <summary>The full app set of the Microsoft 365 plans.</summary>
    private static readonly OfficeApp[] M365Apps =
        { OfficeApp.Word, OfficeApp.Excel, OfficeApp.PowerPoint, OfficeApp.Outlook, OfficeApp.OneNote, OfficeApp.Access, OfficeApp.OneDrive };

    /// <summary>
    /// Each entry sets only the fields its method needs. AccountPortal and Locked entries leave
    /// ProductId unset, and only the LTSC entries set IsVolume. The comment on the office-2021
    /// group reads as a sentence of the catalog itself, since nothing here checks a date: Locked
    /// comes from Method alone, and SupportEnds is plain data.
    /// </summary>
    public static IReadOnlyList<OfficeProduct> All { get; } = new[]
    {
        // Microsoft 365 consumer plans: installed from the Microsoft account portal only.
        new OfficeProduct
        {
            // Keys are matched by Find with an ordinal, case-sensitive comparison and the first
            // match wins, so every key must be unique and written exactly as callers store it. A
            // second entry reusing "m365-personal" could never be found.
            Key = "m365-personal", NameVi = "Microsoft 365 Personal", NameEn = "Microsoft 365 Personal",
            Audience = OfficeAudience.Personal, Method = OfficeInstallMethod.AccountPortal,
            PortalUrl = ConsumerPortal,
            Apps = M365Apps,
            NoteVi = "Cài từ trang tài khoản Microsoft của bạn (đăng nhập bằng tài khoản đã mua gói). "
                   + "Microsoft chưa công bố mã sản phẩm ODT cho gói này.",
            NoteEn = "Install from your Microsoft account page (sign in with the account that owns "
                   + "the plan). Microsoft has not published an ODT product ID for this plan.",
        },
        new OfficeProduct
        {
            Key = "m365-family", NameVi = "Microsoft 365 Family", NameEn = "Microsoft 365 Family",
            Audience = OfficeAudience.Personal, Method = OfficeInstallMethod.AccountPortal,
            PortalUrl = ConsumerPortal,
            Apps = M365Apps,
            NoteVi = "Cài từ trang tài khoản Microsoft của bạn (người được chia sẻ gói cũng đăng "
                   + "nhập tài khoản của mình). Microsoft chưa công bố mã sản phẩm ODT cho gói này.",
            NoteEn = "Install from your Microsoft account page (people sharing the plan sign in "
                   + "with their own account). Microsoft has not published an ODT product ID for "
                   + "this plan.",
        },

        // One-time Office builds, installed with ODT.
        new OfficeProduct
        {
            Key = "home-2024", NameVi = "Office Home 2024", NameEn = "Office Home 2024",
            ProductId = "Home2024Retail", Channel = "Current",
            Audience = OfficeAudience.Personal, Method = OfficeInstallMethod.Odt,
            SupportEnds = new DateTime(2029, 10, 9),
            Apps = HomeApps, PortalUrl = ConsumerPortal,
            NoteVi = "Mua một lần, dùng cho 1 máy, chỉ dùng cá nhân (không thương mại). Không có "
                   + "Outlook, Access. Sau khi cài, mở Word và đăng nhập tài khoản Microsoft đã nhận "
                   + "mã sản phẩm.",
            NoteEn = "One-time purchase for 1 PC, personal (non-commercial) use only. No Outlook or "
                   + "Access. After installing, open Word and sign in with the Microsoft account the "
                   + "product key was redeemed to.",
        },
        new OfficeProduct
        {
            Key = "home-business-2024", NameVi = "Office Home & Business 2024", NameEn = "Office Home & Business 2024",
            ProductId = "HomeBusiness2024Retail", Channel = "Current",
            Audience = OfficeAudience.Personal, Method = OfficeInstallMethod.Odt,
            SupportEnds = new DateTime(2029, 10, 9),
            Apps = HomeBusinessApps, PortalUrl = ConsumerPortal,
            NoteVi = "Mua một lần, dùng cho 1 máy, được dùng cho công việc kinh doanh. Không có "
                   + "Access. Sau khi cài, mở Word và đăng nhập tài khoản Microsoft đã nhận mã sản phẩm.",
            NoteEn = "One-time purchase for 1 PC, commercial use allowed. No Access. After installing, "
                   + "open Word and sign in with the Microsoft account the product key was redeemed to.",
        },

        // Business plans: need a work or school account with the matching license.
        new OfficeProduct
        {
            Key = "m365-apps-business", NameVi = "Microsoft 365 Apps for business", NameEn = "Microsoft 365 Apps for business",
            ProductId = "O365BusinessEEANoTeamsRetail", Channel = "Current",
            Audience = OfficeAudience.Business, Method = OfficeInstallMethod.Odt,
            Apps = M365Apps, PortalUrl = BusinessPortal,
            NoteVi = "Cần tài khoản công việc hoặc trường học có giấy phép Microsoft 365 Apps for "
                   + "business. Sau khi cài, đăng nhập tài khoản đó. Không kèm Teams (tải riêng).",
            NoteEn = "Requires a work or school account with a Microsoft 365 Apps for business "
                   + "license. Sign in with that account after installing. Teams is not included "
                   + "(separate download).",
        },
        new OfficeProduct
        {
            Key = "m365-apps-enterprise", NameVi = "Microsoft 365 Apps for enterprise", NameEn = "Microsoft 365 Apps for enterprise",
            ProductId = "O365ProPlusEEANoTeamsRetail", Channel = "Current",
            Audience = OfficeAudience.Business, Method = OfficeInstallMethod.Odt,
            Apps = M365Apps, PortalUrl = BusinessPortal,
            NoteVi = "Cần tài khoản công việc hoặc trường học có giấy phép Microsoft 365 Apps for "
                   + "enterprise. Sau khi cài, đăng nhập tài khoản đó. Không kèm Teams (tải riêng). "
                   + "Máy do tổ chức quản lý nên để bộ phận IT cài.",
            NoteEn = "Requires a work or school account with a Microsoft 365 Apps for enterprise "
                   + "license. Sign in with that account after installing. Teams is not included "
                   + "(separate download). On organization-managed PCs, let your IT department "
                   + "install it.",
        },

        // Volume (LTSC): activation is the organization's own KMS/MAK.
        new OfficeProduct
        {
            Key = "ltsc-standard-2024", NameVi = "Office LTSC Standard 2024", NameEn = "Office LTSC Standard 2024",
            ProductId = "Standard2024Volume", Channel = "PerpetualVL2024",
            Audience = OfficeAudience.VolumeOrganization, Method = OfficeInstallMethod.Odt,
            IsVolume = true,
            SupportEnds = new DateTime(2029, 10, 9),
            Apps = new[] { OfficeApp.Word, OfficeApp.Excel, OfficeApp.PowerPoint, OfficeApp.Outlook, OfficeApp.OneNote },
            PortalUrl = "https://learn.microsoft.com/en-us/office/ltsc/2024/overview",
            NoteVi = "Chỉ dành cho tổ chức có hợp đồng giấy phép Volume. Kích hoạt do bộ phận IT "
                   + "của tổ chức thực hiện (KMS / MAK của tổ chức), EVVOVO không kích hoạt.",
            NoteEn = "Only for organizations with a Volume License agreement. Activation is done by "
                   + "the organization's IT department (its own KMS / MAK); EVVOVO does not activate.",
        },
        new OfficeProduct
        {
            Key = "ltsc-proplus-2024", NameVi = "Office LTSC Professional Plus 2024", NameEn = "Office LTSC Professional Plus 2024",
            ProductId = "ProPlus2024Volume", Channel = "PerpetualVL2024",
            Audience = OfficeAudience.VolumeOrganization, Method = OfficeInstallMethod.Odt,
            IsVolume = true,
            SupportEnds = new DateTime(2029, 10, 9),
            Apps = new[] { OfficeApp.Word, OfficeApp.Excel, OfficeApp.PowerPoint, OfficeApp.Outlook, OfficeApp.OneNote, OfficeApp.Access },
            PortalUrl = "https://learn.microsoft.com/en-us/office/ltsc/2024/overview",
            NoteVi = "Chỉ dành cho tổ chức có hợp đồng giấy phép Volume. Kích hoạt do bộ phận IT "
                   + "của tổ chức thực hiện (KMS / MAK của tổ chức), EVVOVO không kích hoạt.",
            NoteEn = "Only for organizations with a Volume License agreement. Activation is done by "
                   + "the organization's IT department (its own KMS / MAK); EVVOVO does not activate.",
        },

        // End of support (13/10/2026): listed for recognition only, installs are locked.
        new OfficeProduct
        {
            Key = "office-2021", NameVi = "Office 2021", NameEn = "Office 2021",
            Audience = OfficeAudience.Personal, Method = OfficeInstallMethod.Locked,
            SupportEnds = new DateTime(2026, 10, 13),
            Apps = HomeBusinessApps,
            PortalUrl = "https://learn.microsoft.com/en-us/lifecycle/products/office-2021",
            NoteVi = "Đã hết hỗ trợ ngày 13/10/2026: không còn bản vá bảo mật. Không cài mới. Hãy "
                   + "chọn Office 2024 hoặc Microsoft 365.",
            NoteEn = "Support ended on October 13, 2026: no more security updates. New installs are "
                   + "blocked. Choose Office 2024 or Microsoft 365 instead.",
        },
        new OfficeProduct
        {
            Key = "ltsc-2021", NameVi = "Office LTSC 2021", NameEn = "Office LTSC 2021",
            Audience = OfficeAudience.VolumeOrganization, Method = OfficeInstallMethod.Locked,
            IsVolume = true,
            SupportEnds = new DateTime(2026, 10, 13),
            Apps = new[] { OfficeApp.Word, OfficeApp.Excel, OfficeApp.PowerPoint, OfficeApp.Outlook, OfficeApp.OneNote, OfficeApp.Access },
            PortalUrl = "https://learn.microsoft.com/en-us/lifecycle/products/office-ltsc-2021",
            NoteVi = "Đã hết hỗ trợ ngày 13/10/2026: không còn bản vá bảo mật. Không cài mới. Tổ "
                   + "chức nên chuyển sang Office LTSC 2024.",
            NoteEn = "Support ended on October 13, 2026: no more security updates. New installs are "
                   + "blocked. Organizations should move to Office LTSC 2024.",
        },
    };

    /// <summary>
    /// Lookup by the product's stable <see cref="OfficeProduct.Key"/>. Case-sensitive on
    /// purpose - keys are authored lowercase-with-dashes. Null when the key is unknown.
    /// </summary>
    public static OfficeProduct Find(string key)
        => string.IsNullOrEmpty(key) ? null : All.FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.Ordinal));

    /// <summary>
    /// Optional add-on keys offered alongside a suite.
    /// </summary>
    public static IReadOnlyList<string> AddOns { get; } = new[] { "visio", "project", "proofing" };

    /// <summary>
    /// Composes a <c>VisioPro&lt;SUFFIX&gt;</c>/<c>ProjectPro&lt;SUFFIX&gt;</c> ProductID for an
    /// optional add-on card, derived from the main product's volume flag and audience. Returns null
    /// when the add-on key is unknown or the main product is not an ODT product with a ProductID.
    /// </summary>
    public static string AddOnProductId(string addOnKey, OfficeProduct main)
    {
        // Add-ons only make sense next to a suite that ODT installs by ProductID, so any entry
        // without a ProductId or with a non-ODT method yields null before the add-on key is even
        // checked. For example, "m365-personal" has no ProductId and returns null. "office-2021"
        // is Locked and has no ProductId, so it also returns null.
        if (main is null || string.IsNullOrEmpty(main.ProductId) || main.Method != OfficeInstallMethod.Odt) return null;

        // Suffix follows the main product's licensing: volume, business retail or consumer retail.
        var suffix = main.IsVolume
            ? "2024Volume"
            : main.Audience == OfficeAudience.Business ? "Retail" : "2024Retail";
        // The add-on key is matched exactly and case-sensitively, and a null or unrecognised key
        // falls through to the discard arm and gives null. The three arms mirror the AddOns list,
        // so a key added there without an arm here would always resolve to null. The suffix is
        // chosen in a fixed order: the volume flag first, then the business audience. For example,
        // "ltsc-proplus-2024" has IsVolume set, so "visio" gives "VisioPro2024Volume".
        // "m365-apps-business" is a Business entry that is not volume, so "project" gives
        // "ProjectProRetail". "home-2024" is Personal, so "visio" gives "VisioPro2024Retail". The
        // "proofing" arm ignores the suffix and always returns "ProofingTools", whatever the main
        // product is.
        return addOnKey switch
        {
            "visio"     => "VisioPro"  + suffix,
            "project"   => "ProjectPro" + suffix,
            "proofing"  => "ProofingTools",
            _ => null,
        };
    }
}
