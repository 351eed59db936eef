using System.Text.Json.Serialization;

namespace SysInfoWpf.Services.Profiles;

/// <summary>The Office deployment a profile asks for (catalog product key, apps, languages...).</summary>
public sealed class ProfileOffice
{
    [JsonPropertyName("product")] public string Product { get; set; } = "";
    [JsonPropertyName("apps")] public List<string> Apps { get; set; } = [];
    [JsonPropertyName("languages")] public List<string> Languages { get; set; } = [];
    /// <summary>
    /// Arch defaults to "Auto". The nullable members stay null when the JSON omits them, so "unset"
    /// can be told apart from false or empty.
    /// </summary>
    [JsonPropertyName("arch")] public string Arch { get; set; } = "Auto";
    [JsonPropertyName("channel")] public string? Channel { get; set; }
    [JsonPropertyName("add_ons")] public List<string>? AddOns { get; set; }
    [JsonPropertyName("keep_cache")] public bool? KeepCache { get; set; }
    [JsonPropertyName("desktop_shortcuts")] public bool? DesktopShortcuts { get; set; }
}
