using System.Text.Json;

namespace SysInfoWpf.Services.Uninstall;

/// <summary>
/// Trạng thái phiên gỡ AV lưu xuống đĩa để dùng lại sau khi máy khởi động lại.
/// </summary>
internal sealed class AvCleanState
{
    public string Slug { get; set; } = "";
    public string Name { get; set; } = "";
    public string Publisher { get; set; } = "";
    public string KeyName { get; set; } = "";
    public string KeyRoot { get; set; } = "";
    public List<string> Dirs { get; set; } = [];
    public List<string> Services { get; set; } = [];
    public AvStage Stage { get; set; }
    public DateTime BootUtc { get; set; }
    public DateTime SavedUtc { get; set; }
    public string ToolPath { get; set; } = "";
    public bool ToolOk { get; set; }

    /// <summary>
    /// The indented output is only for readability; FromJson reads it back.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });

    /// <summary>Null nếu JSON hỏng/không phải object - caller coi như không có phiên, quét lại từ đầu.</summary>
    public static AvCleanState? FromJson(string? s) {
        // Null text becomes "", which fails to parse and returns null. A JSON null literal also
        // returns null.
        try { return JsonSerializer.Deserialize<AvCleanState>(s ?? ""); }
        catch (JsonException) { return null; }
    }
}
