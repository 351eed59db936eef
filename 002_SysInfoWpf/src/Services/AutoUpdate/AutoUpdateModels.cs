namespace SysInfoWpf.Services.AutoUpdate;

using System.Text.Json;
using System.Text.Json.Serialization;

public sealed class AutoUpdateSettings
{
    public bool Enabled { get; set; }                 // opt-in, mặc định TẮT
    public bool AllowOnBattery { get; set; }          // chiều ngược lại của kiểm tra pin
    public DateTime? ConsentUtc { get; set; }         // giờ người dùng đồng ý bật
    /// <summary>
    /// Minutes since midnight: 1200 = 20 × 60. Loading clamps the value to 0–1439, so 1440 becomes
    /// 23:59 and a negative value becomes 00:00.
    /// </summary>
    public int DailyMinutes { get; set; } = 1200;     // phút trong ngày, mặc định 20:00
    public RestorePointMode RestoreMode { get; set; } = RestorePointMode.AlwaysWhen3Plus;
}

/// <summary>Một bản mới phát hiện nhưng chưa cài — chờ người dùng duyệt.</summary>
public sealed class PendingUpdate
{
    /// <summary>
    /// Not stored. It is worked out on each read from the current UI language, so a language switch
    /// shows without rewriting the file.
    /// </summary>
    [JsonIgnore] public string DisplayName => AutoUpdateNames.Pick(LanguageManager.IsEnglish, NameVi, NameEn, Name);
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public string NameVi { get; set; } = "";
    public string NameEn { get; set; } = "";
    public string FromVersion { get; set; } = "";
    public string ToVersion { get; set; } = "";
    /// <summary>
    /// Deserializing replaces this default with the stored value when the file has one.
    /// </summary>
    public DateTime FoundUtc { get; set; } = DateTime.UtcNow;
}

/// Chọn tên hiển thị theo NGÔN NGỮ LÚC ĐỌC, rơi về ngôn ngữ kia rồi tới tên cũ.
public static class AutoUpdateNames
{
    /// <summary>
    /// Order is preferred language, then the other language, then legacy, then "". English with an
    /// empty en and a set vi returns the vi name.
    /// </summary>
    public static string Pick(bool english, string vi, string en, string legacy)
    {
        string preferred = english ? en : vi;
        string fallback = english ? vi : en;
        return string.IsNullOrEmpty(preferred) ? (string.IsNullOrEmpty(fallback) ? legacy ?? "" : fallback) : preferred;
    }
}

public sealed class SessionItem
{
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public string NameVi { get; set; } = "";
    public string NameEn { get; set; } = "";
    [JsonIgnore] public string DisplayName => AutoUpdateNames.Pick(LanguageManager.IsEnglish, NameVi, NameEn, Name);
    public ItemOutcome Outcome { get; set; }
    public string ToVersion { get; set; } = "";
    public string MessageVi { get; set; } = "";
    public string MessageEn { get; set; } = "";
}

public sealed class SessionSummary
{
    public DateTime StartedUtc { get; set; }
    public DateTime FinishedUtc { get; set; }
    public GateMode Gate { get; set; }
    public string GateVi { get; set; } = "";
    public string GateEn { get; set; } = "";
    public RestoreOutcome Restore { get; set; }
    public string RestoreVi { get; set; } = "";
    public string RestoreEn { get; set; } = "";
    public string ErrorVi { get; set; } = "";
    public string ErrorEn { get; set; } = "";
    public List<SessionItem> Items { get; set; } = new();

    /// <summary>
    /// Counts a single outcome; Toast builds its totals by summing several calls.
    /// </summary>
    public int Count(ItemOutcome o) => Items.Count(i => i.Outcome == o);
}
