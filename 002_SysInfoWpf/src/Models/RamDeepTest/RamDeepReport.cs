/*
 * Holds the machine-readable final report of one RAM deep-test session as a plain data class with
 * no logic of its own. Every property carries a snake_case JSON name through System.Text.Json
 * attributes, so renaming a C# property leaves the serialized field unchanged.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SysInfoWpf.Models.RamDeepTest;

/// <summary>
/// Báo cáo / kết quả cuối của một session RAM deep (machine-readable part).
/// Wording khách quan, không kết luận "bộ nhớ hỏng" nếu chưa chứng minh được.
/// </summary>
public sealed class RamDeepReport
{
    /// <summary>
    /// Defaults to the literal 1 here, separate from RamDeepManifest.CurrentSchemaVersion, so
    /// changing one does not change the other.
    /// </summary>
    [JsonPropertyName("schema_version")] public int SchemaVersion { get; set; } = 1;
    [JsonPropertyName("session_uuid")] public string SessionUuid { get; set; } = "";
    [JsonPropertyName("engine_version")] public string EngineVersion { get; set; } = "";
    [JsonPropertyName("preset")] public string Preset { get; set; } = "";
    [JsonPropertyName("seed")] public ulong Seed { get; set; }
    [JsonPropertyName("started_utc")] public DateTime StartedUtc { get; set; }
    /// <summary>
    /// Nullable, so it serializes as null until set, whereas StartedUtc falls back to DateTime's
    /// default value.
    /// </summary>
    [JsonPropertyName("finished_utc")] public DateTime? FinishedUtc { get; set; }
    [JsonPropertyName("elapsed_seconds")] public double ElapsedSeconds { get; set; }
    /// <summary>
    /// Starts as Incomplete, so a report serialized before a result is assigned never reads as a
    /// finished outcome.
    /// </summary>
    [JsonPropertyName("result")] public RamDeepResultState Result { get; set; } = RamDeepResultState.Incomplete;
    /// <summary>
    /// The collections start empty, so a fresh report serializes them as empty JSON objects or
    /// arrays rather than null.
    /// </summary>
    [JsonPropertyName("hardware")] public Dictionary<string, string> Hardware { get; set; } = new();
    [JsonPropertyName("capabilities")] public List<RamDeepCapability> Capabilities { get; set; } = new();
    [JsonPropertyName("coverage")] public RamDeepCoverage Coverage { get; set; } = new();
    [JsonPropertyName("timeline")] public List<string> Timeline { get; set; } = new();
    [JsonPropertyName("errors")] public List<RamDeepErrorRecord> Errors { get; set; } = new();
    [JsonPropertyName("dropped_error_count")] public long DroppedErrorCount { get; set; }
    [JsonPropertyName("is_truncated")] public bool IsTruncated { get; set; }
    [JsonPropertyName("is_partial")] public bool IsPartial { get; set; }
    [JsonPropertyName("limitations")] public List<string> Limitations { get; set; } = new();
    [JsonPropertyName("verification_steps")] public List<string> VerificationSteps { get; set; } = new();
    /// <summary>True nếu backend là giả lập logic (SimulatedBackend).</summary>
    [JsonPropertyName("is_simulated")] public bool IsSimulated { get; set; }
}
