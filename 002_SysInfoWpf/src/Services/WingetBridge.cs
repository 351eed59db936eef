using System.Text.Json;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services;

/// <summary>Một dòng kết quả `winget search` (left-anchored → thứ tự cột cố định).</summary>
internal sealed class WingetRow
{
    public string Name { get; set; } = "";
    public string Id { get; set; } = "";
    public string Version { get; set; } = "";
    public string Available { get; set; } = "";
    public string Match { get; set; } = "";
    public string Source { get; set; } = "";

    /// <summary>Id bị clipped: winget ellipsizes cột theo chiều rộng dòng search. Không khớp được
    /// approved Winget id.</summary>
    public bool Truncated { get; set; }

    /// <summary>Id dùng được: không rỗng và không bị cắt (không kết thúc bằng "…").</summary>
    public bool IdUsable => Id.Length > 0 && !Id.EndsWith("…", StringComparison.Ordinal);
}

/// <summary>Dữ liệu parse được từ `winget show --id X` của package approved.</summary>
internal sealed class WingetShowInfo
{
    public string Name { get; set; } = "";
    public string Publisher { get; set; } = "";
    public string License { get; set; } = "";
    /// <summary>Link EULA của publisher.</summary>
    public string LicenseUrl { get; set; } = "";
    public string PrivacyUrl { get; set; } = "";
    /// <summary>
    /// Get-only, so entries are added to this instance and the list is never replaced. It starts
    /// empty, not null.
    /// </summary>
    public List<string> Agreements { get; } = new();

    /// <summary>
    /// Only Publisher, License or LicenseUrl count here. Output that yields just Name, PrivacyUrl
    /// or Agreements still reads as not parsed.
    /// </summary>
    public bool Parsed => Publisher.Length > 0 || License.Length > 0 || LicenseUrl.Length > 0;
}
