using System.Text.Json.Serialization;

namespace SysInfoWpf.Services.Profiles;

/// <summary>New PC page options a profile carries (the browser-extension "Install to" target).</summary>
public sealed class ProfileNewPcOptions
{
    [JsonPropertyName("bext_target")] public string? BextTarget { get; set; }
}
