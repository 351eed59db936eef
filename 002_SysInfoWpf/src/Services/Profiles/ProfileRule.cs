using System.Text.Json.Serialization;

namespace SysInfoWpf.Services.Profiles;

/// <summary>One saved if-then rule: when ("success"/"failed"/"finished") and action ("run"/"skip"/"stop"/"turn"/"require").</summary>
public sealed class ProfileRule
{
    [JsonPropertyName("after")] public string After { get; set; } = "";
    [JsonPropertyName("when")] public string When { get; set; } = "";
    [JsonPropertyName("action")] public string Action { get; set; } = "";
    [JsonPropertyName("target")] public string Target { get; set; } = "";
    /// <summary>A "turn" rule's on/off for its target; absent for other actions, so their digest is unchanged.</summary>
    [JsonPropertyName("value"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public bool? Value { get; set; }
}
