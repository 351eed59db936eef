using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;

namespace SysInfoWpf.Services;

// Logic thuần của đồng bộ tấm nền (lịch thử lại, lọc gợi ý theo đồng ý, thân yêu cầu kiểm tra) - không phụ thuộc mạng/UI.
public static class PanelSyncLogic
{
    // Lịch lùi (giây) theo lần thử, tối đa 10 phút; Retry-After lớn hơn thì dùng nó, trần 1 giờ.
    public static readonly int[] RetrySchedule = { 30, 60, 120, 300, 600 };
    public const int CheckMax = 20;

    public static TimeSpan RetryDelay(int attempt, int retryAfterSec = 0)
    {
        // The attempt is clamped, so a negative attempt gets 30 s and attempt 4 or later gets 600
        // s. At attempt 1, a Retry-After of 90 gives 90, 7200 gives 3600, and 20 is ignored.
        int i = System.Math.Max(0, System.Math.Min(RetrySchedule.Length - 1, attempt));
        int sec = RetrySchedule[i];
        if (retryAfterSec > sec) sec = System.Math.Min(3600, retryAfterSec);
        return TimeSpan.FromSeconds(sec);
    }

    // Khi không đồng ý: gợi ý (các trường ngăn bởi '|') chỉ giữ 3 trường đầu; nếu trường thứ 5 có giá trị
    // thì giữ cả trường đó, trường thứ 4 để trống.
    public static string HintForConsent(string? hint, bool consent)
    {
        // With consent, or with an empty hint, the hint is returned unchanged.
        if (consent || string.IsNullOrEmpty(hint)) return hint ?? "";
        string[] pa = hint!.Split('|');
        if (pa.Length <= 3) return hint;
        // "a|b|c|d|e" becomes "a|b|c||e", and "a|b|c|d" becomes "a|b|c".
        if (pa.Length >= 5 && pa[4].Length > 0)
            return string.Join('|', new[] { pa[0], pa[1], pa[2], "", pa[4] });
        return string.Join('|', pa, 0, 3);
    }

    // Thân yêu cầu kiểm tra: {"items":[{"id":..., "f":{...}}]} gồm tối đa CheckMax mục chưa tra được, bỏ trùng id;
    // "f" chỉ kèm khi FieldsJson là object JSON hợp lệ. Không có mục nào thì trả chuỗi rỗng.
    public static string BuildCheckBody(IEnumerable<PanelCacheEntry>? unknown)
    {
        var seen = new HashSet<string>(System.StringComparer.Ordinal);
        var sb = new StringBuilder("{\"items\":[");
        int n = 0;
        if (unknown != null)
            foreach (var one in unknown)
            {
                // Null entries, found entries, blank ids and repeated ids are skipped before
                // counting.
                if (one == null || one.Found || string.IsNullOrWhiteSpace(one.CompositeId) || !seen.Add(one.CompositeId)) continue;
                if (n > 0) sb.Append(',');
                sb.Append("{\"id\":").Append(JsonSerializer.Serialize(one.CompositeId));
                // FieldsJson is inserted raw only after it parses as a JSON object of at most 1500
                // characters.
                if (IsJsonObject(one.FieldsJson)) sb.Append(",\"f\":").Append(one.FieldsJson);
                sb.Append('}');
                if (++n >= CheckMax) break;
            }
        sb.Append("]}");
        // With no items, this returns "" instead of an empty items array.
        return n == 0 ? "" : sb.ToString();
    }

    public static bool IsJsonObject(string? s)
    {
        if (string.IsNullOrWhiteSpace(s) || s!.Length > 1500) return false;
        try { using var doc = JsonDocument.Parse(s!); return doc.RootElement.ValueKind == JsonValueKind.Object; }
        catch (JsonException) { return false; }
    }
}
