using System.Text.Json.Serialization;

namespace SysInfoWpf.Services.Profiles;

/// <summary>One New PC setting line of a profile with its options (short tokens only).</summary>
public sealed class ProfileSetting
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("options")] public SortedDictionary<string, string> Options { get; set; } = new(StringComparer.Ordinal);
}
