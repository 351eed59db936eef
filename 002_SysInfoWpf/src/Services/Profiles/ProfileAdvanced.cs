using System.Text.Json.Serialization;

namespace SysInfoWpf.Services.Profiles;

/// <summary>The advanced section of a profile: a custom run order and if-then rules.</summary>
public sealed class ProfileAdvanced
{
    [JsonPropertyName("custom_order")] public bool CustomOrder { get; set; }
    [JsonPropertyName("order")] public List<string> Order { get; set; } = [];
    [JsonPropertyName("rules")] public List<ProfileRule> Rules { get; set; } = [];
}
