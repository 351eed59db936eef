using System.Text.Json.Serialization;

namespace SysInfoWpf.Services.Profiles;

/// <summary>How a profile run behaves: restore point first, restart suggestion at the end.</summary>
public sealed class ProfileSession
{
    [JsonPropertyName("restore_point")] public bool RestorePoint { get; set; }
    [JsonPropertyName("auto_restart")] public bool AutoRestart { get; set; }
}
