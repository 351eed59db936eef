using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SysInfoWpf.Models.RamDeepTest;

/// <summary>
/// Catalog entry mô tả một run (manifest path + report path).
/// Catalog giữ thông tin để mở lại session và xác thực manifest/report liên kết nhau.
/// </summary>
public sealed class RamDeepRun
{
    [JsonPropertyName("session_uuid")] public string SessionUuid { get; set; } = "";
    [JsonPropertyName("preset")] public string Preset { get; set; } = "";
    [JsonPropertyName("state")] public RamDeepSessionState State { get; set; }
    /// <summary>
    /// Nullable, unlike the report's Result. Null means no result has been recorded, which is
    /// separate from State.
    /// </summary>
    [JsonPropertyName("result")] public RamDeepResultState? Result { get; set; }
    [JsonPropertyName("seed")] public ulong Seed { get; set; }
    [JsonPropertyName("created_utc")] public DateTime CreatedUtc { get; set; }
    [JsonPropertyName("updated_utc")] public DateTime UpdatedUtc { get; set; }
    /// <summary>
    /// This is a stored count, not computed from Errors, so it can exceed Errors.Count when that
    /// list is bounded.
    /// </summary>
    [JsonPropertyName("error_count")] public long ErrorCount { get; set; }
    [JsonPropertyName("dropped_error_count")] public long DroppedErrorCount { get; set; }
    [JsonPropertyName("is_truncated")] public bool IsTruncated { get; set; }
    [JsonPropertyName("is_partial")] public bool IsPartial { get; set; }
    /// <summary>
    /// These paths link the run to its manifest and report. "" means the path is not set.
    /// </summary>
    [JsonPropertyName("manifest_path")] public string ManifestPath { get; set; } = "";
    [JsonPropertyName("report_path")] public string ReportPath { get; set; } = "";
    [JsonPropertyName("coverage")] public RamDeepCoverage Coverage { get; set; } = new();
    [JsonPropertyName("notes")] public List<string> Notes { get; set; } = new();
    //Catalog giữ danh sách lỗi bounded để qa-readback có thể xử lý ngay.
    [JsonPropertyName("errors")] public List<RamDeepErrorRecord> Errors { get; set; } = new();
}
