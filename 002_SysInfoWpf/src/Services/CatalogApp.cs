using SysInfoWpf.Services.SoftwareCenter;
using SysInfoWpf.Services.SoftwareCenter.Install;

namespace SysInfoWpf.Services;

/// <summary>Một app trong catalog đã map sang DTO tầng app. Field sạch hơn pair gắn với
/// nhau mà không bắt buộc: Approved*, Detection, Direct*, ApprovedWinget*.</summary>
internal sealed record CatalogApp
{
    /// <summary>
    /// These four have no default, so they stay null unless the object initializer sets them.
    /// </summary>
    public string Id { get; init; }
    public string Name { get; init; }
    public string CategoryVi { get; init; }
    public string CategoryEn { get; init; }
    public string Site { get; init; } = "";
    public string NameVi { get; init; } = "";      // "" nếu registry thiếu
    public string CategoryKey { get; init; } = ""; // '' nếu registry thiếu
    public string IconUrl { get; init; } = "";     // '' nếu registry thiếu
    public long Revision { get; init; }
    public long ExpiresAt { get; init; }
    public string ApprovedVersion { get; init; } = ""; // "" nếu catalog/package chưa approve bản nào
    public string ApprovedArchitecture { get; init; } = ""; // "" nếu không approve; arch của dòng Winget pin
    public string ApprovedScope { get; init; } = "";        // "" nếu không approve; scope pin (user/machine)
    public bool Interactive { get; init; }                      // approved setup chạy trên desktop — ẩn buộc Nâng cao chạy hộp thoại
    public SoftwareVersion? Detection { get; init; }              // dữ liệu phát hiện cài — null = uninstall_only
    public SoftwarePackage? DirectPackage { get; init; }          // gói cài của bản approve DIRECT
    public SoftwareVersion? DirectVersion { get; init; }          // null nếu không phải bản approve DIRECT
    public SoftwareVersion? ApprovedWinget { get; init; }         // null nếu không có dòng Winget WinGetRepository
    /// <summary>
    /// False when ApprovedWinget is null.
    /// </summary>
    public bool Store => ApprovedWinget?.Type == InstallerType.MsStore;
    /// <summary>
    /// Order matters. A DIRECT approval wins over Store, and Store wins over Winget. Store needs no
    /// ApprovedVersion, but Winget does.
    /// </summary>
    public InstallSourceKind Source =>
        DirectVersion != null ? InstallSourceKind.Direct :
        Store ? InstallSourceKind.Store :
        ApprovedVersion.Length > 0 ? InstallSourceKind.Winget :
        InstallSourceKind.None;                                     // chỉ manifest/uninstall_only ingest — ẩn nút Cài
    public SoftwarePackage? ApprovedWingetPackage { get; init; }  // installer (factory) + MSIX DependencyRows
    public InstallBlocker Blocker { get; init; }                  // computed by CatalogService, never parsed
    public bool Featured { get; init; }                           // catalog "featured"
    /// <summary>
    /// Record equality compares this list by reference. Two apps with equal vendor lists in
    /// separate instances are therefore unequal.
    /// </summary>
    public IReadOnlyList<string> HwVendor { get; init; } = Array.Empty<string>(); // gợi ý OEM app
    public PostInstallSpec? PostInstall { get; init; }            // hook sau khi cài
    public int MinOsBuild { get; init; }                          // gate OS build (0 = không gate)
    public string Arches { get; init; } = "";                     // kiến trúc máy hỗ trợ
    /// <summary>
    /// Record equality and ToString follow this link too, so a chain of versions is compared and
    /// printed in full.
    /// </summary>
    public CatalogApp? NextVersion { get; init; }                 // bản khác trong cụm phiên bản
}
