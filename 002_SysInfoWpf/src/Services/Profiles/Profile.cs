using System.Text.Json.Serialization;

namespace SysInfoWpf.Services.Profiles;

/// <summary>
/// An EVVOVO profile: the pick list and settings a user carries from PC to PC, read and written
/// by <see cref="ProfileFormat"/>. Field names on disk are snake_case.
/// </summary>
public sealed class Profile
{
    /// <summary>What every Office line of a profile says about activation: EVVOVO never activates.</summary>
    public static readonly (string Vi, string En) OfficeLicense = (
        "Bản quyền Office: đăng nhập tài khoản Microsoft của bạn để kích hoạt — EVVOVO không kích hoạt Office",
        "Office licence: sign in with your Microsoft account to activate — EVVOVO does not activate Office");

    [JsonPropertyName("format_version")] public int FormatVersion { get; set; } = 1;
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("description")] public string Description { get; set; } = "";
    [JsonPropertyName("creator")] public string Creator { get; set; } = "";
    [JsonPropertyName("created_utc")] public DateTime CreatedUtc { get; set; }
    [JsonPropertyName("software")] public List<ProfileSoftware> Software { get; set; } = [];
    [JsonPropertyName("office")] public ProfileOffice? Office { get; set; }
    [JsonPropertyName("settings")] public List<ProfileSetting> Settings { get; set; } = [];
    [JsonPropertyName("session")] public ProfileSession Session { get; set; } = new();
    [JsonPropertyName("advanced")] public ProfileAdvanced? Advanced { get; set; }
    [JsonPropertyName("browser_extensions")] public List<ProfileBrowserExt>? BrowserExtensions { get; set; }
    [JsonPropertyName("newpc_options")] public ProfileNewPcOptions? NewPcOptions { get; set; }
    /// <summary>Apps found on the source PC that the catalog has no package for (names only).</summary>
    [JsonPropertyName("notes")] public List<string> Notes { get; set; } = [];
    [JsonPropertyName("integrity")] public ProfileIntegrity? Integrity { get; set; }
}
