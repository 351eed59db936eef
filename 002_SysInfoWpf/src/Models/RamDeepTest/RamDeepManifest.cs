using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SysInfoWpf.Models.RamDeepTest;

/// <summary>
/// Run Manifest bền vững + schema versioned với kiểm tra tương thích cứng.
///
/// Khác <see cref="RamDeepCheckpoint"/>: manifest mô tả CHÍNH CÁCH chạy (Intent), tách khỏi
/// trạng thái runtime (checkpoint nội bộ của engine). Một manifest có <c>checksum_sha256</c>
/// để phát hiện hỏng; khi checksum sai → caller phải coi manifest là hỏng và không chạy.
///
/// Schema version: <c>current = 1</c>. Manifest thiếu version hoặc version khác
/// → <see cref="Validate"/> trả (false, lý do). Không có bản fallback âm
/// thầm: người dùng phải xóa manifest cũ.
/// </summary>
public sealed class RamDeepManifest
{
    public const int CurrentSchemaVersion = 1;
    public const int MaxAlgorithmEntries = 64;   //trần paranoid: manifest không object graph vô hạn
    /// <summary>
    /// 1 &lt;&lt; 20 = 1,048,576 bytes (1 MiB).
    /// </summary>
    public const long MaxManifestBytes = 1 << 20;

    [JsonPropertyName("schema_version")] public int SchemaVersion { get; set; } = CurrentSchemaVersion;
    [JsonPropertyName("session_uuid")] public string SessionUuid { get; set; } = "";
    [JsonPropertyName("engine_version")] public string EngineVersion { get; set; } = "";
    [JsonPropertyName("preset")] public string Preset { get; set; } = "";
    [JsonPropertyName("algorithms")] public List<RamDeepAlgorithmRef> Algorithms { get; set; } = new();
    [JsonPropertyName("pass_budget")] public int PassBudget { get; set; } = 1;
    [JsonPropertyName("time_budget_minutes")] public int? TimeBudgetMinutes { get; set; }
    [JsonPropertyName("worker_policy")] public string WorkerPolicy { get; set; } = "";    //"auto" | "explicit:N"
    [JsonPropertyName("cache_policy")] public string CachePolicy { get; set; } = "";
    [JsonPropertyName("stop_policy")] public string StopPolicy { get; set; } = "";      //"manual" | "errors>=N" | "hours<=N"
    [JsonPropertyName("seed")] public ulong Seed { get; set; }
    [JsonPropertyName("created_utc")] public DateTime CreatedUtc { get; set; }
    [JsonPropertyName("report_location")] public string ReportLocation { get; set; } = "";
    [JsonPropertyName("boot_target_identity")] public string BootTargetIdentity { get; set; } = "";
    [JsonPropertyName("checksum_sha256")] public string ChecksumSha256 { get; set; } = "";

    /// <summary>
    /// A new options object is built on every access. Seal and Validate must hash the same indented
    /// layout, so changing WriteIndented here breaks every stored checksum.
    /// </summary>
    public static JsonSerializerOptions JsonOptions => new() { WriteIndented = true };

    /// <summary>Tính SHA-256 trên JSON đã tuần tự hóa mà KHÔNG gồm checksum_sha256 (field tự-tham
    /// chiếu). Caller dùng để điền field <see cref="ChecksumSha256"/>.</summary>
    public string ComputeChecksum()
    {
        // This is a shallow copy. Clearing the checksum on the copy leaves this instance
        // unchanged, and Algorithms is the same list, so its current entries are hashed.
        var copy = (RamDeepManifest)this.MemberwiseClone();
        copy.ChecksumSha256 = "";
        string json = JsonSerializer.Serialize(copy, JsonOptions);
        using var sha = SHA256.Create();
        byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(json));
        var sb = new StringBuilder(hash.Length * 2);
        // The 32 hash bytes become 64 lowercase hex characters.
        foreach (byte b in hash) sb.Append(b.ToString("x2"));
        return sb.ToString();
    }

    /// <summary>Seal đồng nhất: CreatedUtc ← UtcNow, ChecksumSha256 ← ComputeChecksum().</summary>
    public void Seal()
    {
        // CreatedUtc is part of the hashed JSON, so it must be set before the checksum. Changing
        // any field after Seal makes Validate fail.
        CreatedUtc = DateTime.UtcNow;
        ChecksumSha256 = ComputeChecksum();
    }

    /// <summary>Kiểm tra manifest có chạy được trên engine này không.
    /// Trả (true, "") nếu tương thích; (false, lý do) nếu mismatch/invalid.</summary>
    public (bool ok, string reason) Validate()
    {
        // The schema is checked first, so no other rule runs against an unknown layout.
        if (SchemaVersion != CurrentSchemaVersion)
            return (false, "schema_version không hỗ trợ: " + SchemaVersion);
        if (!Guid.TryParse(SessionUuid, out _)) return (false, "session_uuid không phải Guid hợp lệ.");
        if (string.IsNullOrWhiteSpace(EngineVersion)) return (false, "engine_version trống.");
        if (Algorithms == null || Algorithms.Count == 0) return (false, "algorithms trống.");
        if (Algorithms.Count > MaxAlgorithmEntries)
            return (false, "algorithms vượt giới hạn " + MaxAlgorithmEntries + " entry.");
        if (PassBudget < 1 || PassBudget > 100) return (false, "pass_budget ngoài range 1..100.");
        // A null value skips this check. 1440 minutes is 24 hours.
        if (TimeBudgetMinutes.HasValue && (TimeBudgetMinutes < 1 || TimeBudgetMinutes > 1440))
            return (false, "time_budget_minutes ngoài range 1..1440.");
        if (string.IsNullOrWhiteSpace(ReportLocation)) return (false, "report_location trống.");
        if (string.IsNullOrWhiteSpace(BootTargetIdentity)) return (false, "boot_target_identity trống.");
        // This check runs last, so a failing field rule is reported by name before a checksum
        // mismatch. Hex case is ignored.
        if (!string.Equals(ChecksumSha256, ComputeChecksum(), StringComparison.OrdinalIgnoreCase))
            return (false, "checksum không khớp — manifest đã hỏng hoặc bị sửa.");
        return (true, "");
    }
}

/// <summary>Một entry thuật toán trong manifest (address-derived, walking, stride, ...).</summary>
public sealed class RamDeepAlgorithmRef
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("version")] public string Version { get; set; } = "";
}
