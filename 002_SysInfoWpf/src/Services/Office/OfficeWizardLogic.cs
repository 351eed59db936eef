namespace SysInfoWpf.Services.Office;

/// <summary>
/// Các QUY TẮC của cửa sổ cài theo bước (không đụng giao diện, không đụng ODT).
/// </summary>
public static class OfficeWizardLogic
{
    public const int StepCount = 3; // 1 Bộ Office · 2 Ứng dụng · 3 Xác nhận
    /// <summary>Vị trí dấu chấm trên thanh, 0..StepCount-1. Từ bước cuối trở đi đều
    /// giữ ở dấu cuối.</summary>
    public static int Index(OfficeWizardStep s) => (int)s < StepCount - 1 ? (int)s : StepCount - 1;

    /// <summary>
    /// Qua được bước 2 khi đã chọn bộ cài bằng ODT và ít nhất một ứng dụng.
    /// </summary>
    public static bool CanContinue(OfficeProduct? p, int selectedApps)
        => p is not null && p.Method == OfficeInstallMethod.Odt && selectedApps > 0;

    /// <summary>Bản cấp theo tổ chức (VL) cần xác nhận đã có bản quyền riêng.</summary>
    public static bool VolumeOk(OfficeProduct? p, bool volumeConfirmed) => p is not null && (!p.IsVolume || volumeConfirmed);

    /// <summary>
    /// Điều kiện bật nút Cài đặt: qua được bước, xác nhận bản quyền tổ chức nếu cần và đã đồng ý.
    /// </summary>
    public static bool CanStart(OfficeProduct? p, int selectedApps, bool volumeConfirmed, bool agreed)
        => CanContinue(p, selectedApps) && VolumeOk(p, volumeConfirmed) && agreed;

    public enum QuickInstall { Disabled, Review, AskTerms, Install, None = Disabled }

    /// <summary>
    /// Cài nhanh: bản tổ chức phải xem lại; chưa đồng ý điều khoản thì hỏi trước.
    /// </summary>
    public static QuickInstall QuickPath(OfficeProduct? p, int selectedApps, bool termsAccepted)
    {
        if (!CanContinue(p, selectedApps)) return QuickInstall.Disabled;
        // The null-forgiving operator is sound here because CanContinue returns false for a null
        // product.
        if (p!.IsVolume) return QuickInstall.Review;
        return termsAccepted ? QuickInstall.Install : QuickInstall.AskTerms;
    }

    /// <summary>
    /// Chỉ lùi được từ bước Xác nhận.
    /// </summary>
    public static bool CanBack(OfficeWizardStep s) => s == OfficeWizardStep.Review;

    /// <summary>Ước tính dung lượng tải về (byte): 3 GB gốc, thêm 0,7 GB cho mỗi ngôn ngữ phụ
    /// và mỗi gói thêm.</summary>
    public static long DownloadEstimateBytes(int languages, int addOns)
        => (long)((3.0 + 0.7 * Math.Max(0, languages - 1) + 0.7 * Math.Max(0, addOns)) * 1024 * 1024 * 1024);

    /// <summary>Gom mọi mục chọn trên 3 bước thành một yêu cầu cài. Không chạm tới đĩa
    /// hay tiến trình nào.</summary>
    public static OfficeInstallRequest BuildRequest(OfficeProduct p, IReadOnlyList<OfficeApp> apps,
                                                    string language, OfficeArch arch, string? workDir,
                                                    bool keepCache, bool volumeConfirmed, string? channel,
                                                    IReadOnlyList<string>? addOns, bool downloadOnly)
        => new()
        {
            Product = p,
            Apps = apps ?? Array.Empty<OfficeApp>(),
            Languages = new[] { language },
            Arch = arch,
            WorkDir = (workDir ?? "").Trim(),
            KeepCache = keepCache,
            VolumeLicenseConfirmed = p is not null && p.IsVolume && volumeConfirmed,
            Channel = OfficeConfigXml.CanPickChannel(p) ? channel ?? "" : "",
            AddOns = addOns ?? Array.Empty<string>(),
            DownloadOnly = downloadOnly,
        };

    // ---- Ghi nhớ lựa chọn --------------------------------------------------------

    /// <summary>
    /// Chọn Bộ Office để mở cửa sổ: mục đã lưu nếu còn trong danh mục, không thì mục đầu
    /// tiên cài bằng ODT, không nữa thì mục đầu; danh mục trống trả về rỗng.
    /// Không chạm tới mạng hay đĩa.
    /// </summary>
    public static OfficeProduct DefaultProduct(IEnumerable<OfficeProduct> all, string? savedKey)
    {
        // A null savedKey skips the first match. An empty catalog yields null even though the
        // return type is not nullable.
        var list = (all ?? Enumerable.Empty<OfficeProduct>()).ToList();
        return list.FirstOrDefault(p => savedKey != null && p.Key == savedKey)
            ?? list.FirstOrDefault(p => p.Method == OfficeInstallMethod.Odt)
            ?? list.FirstOrDefault();
    }

    /// <summary>
    /// Khôi phục các ứng dụng đã lưu còn có trong bộ; không còn mục nào thì lấy đủ bộ.
    /// Bộ không cài bằng ODT  rỗng.
    /// </summary>
    public static IReadOnlyList<OfficeApp> RestoreApps(OfficeProduct? p, IEnumerable<string> saved)
    {
        if (p is null || p.Method != OfficeInstallMethod.Odt) return Array.Empty<OfficeApp>();
        // Saved names that do not parse or are not in this product are dropped. Duplicates are
        // removed, and saved order is kept.
        var restored = (saved ?? Enumerable.Empty<string>())
            .Select(s => Enum.TryParse<OfficeApp>(s, out var a) ? (OfficeApp?)a : null)
            .Where(a => a.HasValue && p.Apps.Contains(a.Value))
            .Select(a => a!.Value).Distinct().ToList();
        return restored.Count > 0 ? restored : p.Apps.ToList();
    }

    /// <summary>Đổi Bộ Office: giữ các ứng dụng của bộ mới trừ mục đã bỏ tích; bỏ hết
    /// thì lấy đủ bộ.</summary>
    public static IReadOnlyList<OfficeApp> AppsAfterSwitch(OfficeProduct? p, IEnumerable<OfficeApp> off)
    {
        if (p is null || p.Method != OfficeInstallMethod.Odt) return Array.Empty<OfficeApp>();
        var skip = new HashSet<OfficeApp>(off ?? Enumerable.Empty<OfficeApp>());
        var kept = p.Apps.Where(a => !skip.Contains(a)).ToList();
        // If every app was unticked, the full set comes back, so the step never starts with zero
        // apps.
        return kept.Count > 0 ? kept : p.Apps.ToList();
    }

    /// <summary>Kênh đã lưu, chỉ khi bộ cho chọn kênh và kênh còn trong danh sách.</summary>
    public static string RestoreChannel(OfficeProduct? p, string? saved)
        => OfficeConfigXml.CanPickChannel(p) && saved is not null && OfficeConfigXml.DeployChannels.Contains(saved)
            ? saved : "";

    /// <summary>Gói thêm đã lưu còn trong danh mục và có mã sản phẩm cho bộ này, bỏ
    /// khoá trùng.</summary>
    public static IReadOnlyList<string> RestoreAddOns(OfficeProduct? p, IEnumerable<string> saved)
        => (saved ?? Enumerable.Empty<string>()).Where(k =>
            OfficeCatalog.AddOns.Contains(k) && OfficeCatalog.AddOnProductId(k, p) != null)
            .Distinct().ToList();
}
