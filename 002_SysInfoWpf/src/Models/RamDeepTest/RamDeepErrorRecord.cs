using System;
using System.Text.Json.Serialization;

namespace SysInfoWpf.Models.RamDeepTest;

/// <summary>
/// Một ghi nhận lỗi RAM dạng có cấu trúc (JSON Lines).
/// Ghi trung thực: không suy diễn “hỏng ô nhớ fisicals” nếu không chứng minh được.
/// </summary>
public sealed class RamDeepErrorRecord
{
    //utc thời điểm đo lỗi (ISO 8601 UTC)
    [JsonPropertyName("utc_timestamp")] public DateTime UtcTimestamp { get; set; }
    //time elapsed_ms từ start session
    [JsonPropertyName("elapsed_ms")] public long ElapsedMs { get; set; }
    [JsonPropertyName("pass")] public int Pass { get; set; }
    //seed
    [JsonPropertyName("seed")] public ulong Seed { get; set; }
    //worker
    [JsonPropertyName("worker")] public int Worker { get; set; }
    [JsonPropertyName("processor")] public int Processor { get; set; }
    [JsonPropertyName("byte_offset")] public long ByteOffset { get; set; }
    /// <summary>
    /// Nullable: null when no physical address is recorded, unlike ByteOffset, which always holds a
    /// value.
    /// </summary>
    [JsonPropertyName("physical_address")] public long? PhysicalAddress { get; set; }
    [JsonPropertyName("expected")] public ulong Expected { get; set; }
    [JsonPropertyName("actual")] public ulong Actual { get; set; }
    [JsonPropertyName("xor_mask")] public ulong XorMask { get; set; }
    [JsonPropertyName("popcount")] public int Popcount { get; set; }
    [JsonPropertyName("is_reread")] public bool IsReread { get; set; }

    // Schema luôn có, nhưng validator phải từ chối record thiếu/null.
    [JsonPropertyName("session_id")] public string SessionId { get; set; } = "";
    [JsonPropertyName("run_id")] public string RunId { get; set; } = "";
    [JsonPropertyName("engine_version")] public string EngineVersion { get; set; } = "";
    [JsonPropertyName("algorithm")] public string Algorithm { get; set; } = "";
    [JsonPropertyName("algorithm_version")] public string AlgorithmVersion { get; set; } = "";
    [JsonPropertyName("phase")] public string Phase { get; set; } = "";
    /// <summary>
    /// -1 means "not set" for NumaNode and ConfirmsRecordIndex, because 0 is a real node and a real
    /// record index.
    /// </summary>
    [JsonPropertyName("numa_node")] public int NumaNode { get; set; } = -1;
    [JsonPropertyName("allocation_id")] public string AllocationId { get; set; } = "";
    [JsonPropertyName("virtual_address")] public string VirtualAddress { get; set; } = "";
    [JsonPropertyName("word_width_bits")] public int WordWidthBits { get; set; } = 64;
    /// <summary>
    /// Starts as an empty array, so new records can be iterated without a null check.
    /// </summary>
    [JsonPropertyName("bit_indices")] public int[] BitIndices { get; set; } = System.Array.Empty<int>();
    [JsonPropertyName("cache_policy")] public string CachePolicy { get; set; } = "";
    [JsonPropertyName("confirms_record_index")] public int ConfirmsRecordIndex { get; set; } = -1;
    [JsonPropertyName("note")] public string Note { get; set; } = "";
}
