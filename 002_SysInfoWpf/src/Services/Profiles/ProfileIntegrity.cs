using System.Text.Json.Serialization;

namespace SysInfoWpf.Services.Profiles;

/// <summary>SHA-256 of a profile's content plus one short digest per item (see ProfileFormat.Seal).</summary>
public sealed class ProfileIntegrity
{
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    [JsonPropertyName("items")] public SortedDictionary<string, string> Items { get; set; } = new(StringComparer.Ordinal);
}
