using System.Text.Json.Serialization;

namespace SysInfoWpf.Services.Profiles;

/// <summary>A Chrome Web Store extension picked into a profile.</summary>
public sealed class ProfileBrowserExt
{
    [JsonPropertyName("chrome_id")] public string ChromeId { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    /// <summary>Display only; a non-Store value is dropped on load.</summary>
    [JsonPropertyName("icon")] public string Icon { get; set; } = "";
    [JsonPropertyName("unreviewed")] public bool Unreviewed { get; set; }
}
