namespace SysInfoWpf.Services.Office;

/// <summary>Bilingual status texts of the Office Tools cards (Vietnamese, English).</summary>
internal static class OfficeResources
{
    public static readonly (string Vi, string En) UpdBusy = ("Đang đổi kênh cập nhật…", "Changing the update channel…");
    public static readonly (string Vi, string En) UpdBusyRollback = ("Đang đưa Office về bản đã chọn…", "Taking Office back to the chosen build…");
    public static readonly (string Vi, string En) UpdCheckingFor = ("Đang tìm và tải bản cập nhật Office…", "Checking for and downloading Office updates…");
    public static readonly (string Vi, string En) LangInstalled = ("Đã thêm ngôn ngữ cho Office.", "The language was added to Office.");
    public static readonly (string Vi, string En) LangRemoved = ("Đã gỡ ngôn ngữ khỏi Office.", "The language was removed from Office.");
    public static readonly (string Vi, string En) ResetDone = ("Đã đặt lại về mặc định; thiết lập cũ được sao lưu.", "Reset to default; the old settings were backed up.");
}
