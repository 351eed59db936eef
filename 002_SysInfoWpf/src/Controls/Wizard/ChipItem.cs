using System.Windows;
using SysInfoWpf.Services;

namespace SysInfoWpf.Controls.Wizard;

/// <summary>Một chip lựa chọn: khóa, nhãn Việt/Anh và số đếm tùy chọn.</summary>
public sealed class ChipItem
{
    public string Key = "";
    /// <summary>Nhãn tiếng Việt.</summary>
    public string Vi = "";
    /// <summary>Nhãn tiếng Anh (mặc định lấy nhãn tiếng Việt).</summary>
    public string En = "";
    /// <summary>
    /// -1 shows no count. Zero and above are appended as " · n".
    /// </summary>
    public int Count = -1;
    public ChipItem() { }
    public ChipItem(string key, string vi, string en, int count = -1) {
        Key = key ?? "";
        // A null English label falls back to the Vietnamese one, and no field ends up null.
        Vi = vi ?? ""; En = en ?? vi ?? ""; Count = count;
    }

    /// <summary>Nhãn theo ngôn ngữ hiện tại, kèm số đếm nếu có.</summary>
    public string Text => WizardText.L(Vi, En) + (Count >= 0 ? $" · {Count}" : "");
}
