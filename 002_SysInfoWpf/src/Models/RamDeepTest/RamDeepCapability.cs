/*
 * Capability record for the deep RAM test, serialized with snake_case JSON names. Its string
 * members default to empty rather than null, and Level defaults to NotValidated.
 */
using System.Text.Json.Serialization;

namespace SysInfoWpf.Models.RamDeepTest
{
    /// <summary>
    /// Capability phải tồn tại trước khi test engine được gọi.
    /// </summary>
    public sealed class RamDeepCapability
    {
        [JsonPropertyName("key")]       public string Key { get; set; } = "";
        [JsonPropertyName("name_vi")]   public string NameVi { get; set; } = "";
        [JsonPropertyName("level")]     public RamDeepCapabilityLevel Level { get; set; } = RamDeepCapabilityLevel.NotValidated;
        [JsonPropertyName("reason")]    public string Reason { get; set; } = "";
        [JsonPropertyName("source")]    public string Source { get; set; } = "";

        /// <summary>
        /// Builds a capability whose Level is always NotValidated, carrying the given key, name,
        /// reason and source.
        /// </summary>
        public static RamDeepCapability NotValidated(string key, string nameVi, string reason, string source) => new()
        {
            Key = key, NameVi = nameVi, Level = RamDeepCapabilityLevel.NotValidated, Reason = reason, Source = source
        };
    }
}
