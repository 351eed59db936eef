namespace SysInfoWpf.Services.Office;

/// <summary>Bilingual status texts of the Office Tools cards (Vietnamese, English).</summary>
internal static class OfficeResources
{
    public static readonly (string Vi, string En) UpdCheckingFor = ("Đang tìm và tải bản cập nhật Office…", "Checking for and downloading Office updates…");
}
