namespace SysInfoWpf.Services.Profiles;

/// <summary>
/// Trạng thái thực thi một hàng trong bảng xem trước.
/// </summary>
public enum ProfilePreviewState
{
    /// <summary>
    /// As value 0, WillInstall is also the state of any default-initialized row.
    /// </summary>
    WillInstall,
    Updatable,
    Present,
    NotApplicable
}

/// <summary>
/// Một hàng quyết định trước-thực-thi cho bảng xem trước.
/// </summary>
public readonly record struct ProfilePreviewRow(
    string Key, string NameVi, string NameEn,
    ProfilePreviewState State, string ReasonVi, string ReasonEn);
