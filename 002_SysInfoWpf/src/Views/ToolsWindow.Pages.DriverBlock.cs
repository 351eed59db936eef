using System.Windows.Controls;
using SysInfoWpf.Services;

namespace SysInfoWpf.Views;

/// <summary>Tools window, page "DriverBlock": pick the devices whose drivers Windows Update must not
/// replace (DriverDevicePickerWindow writes and checks the block policy).</summary>
public sealed partial class ToolsWindow
{
    partial void BuildDriverBlockPage(StackPanel p)
    {
        var row = Section(p, L("Chặn Driver Update", "Block driver updates"),
            L("Chọn thiết bị để Windows Update không tự thay driver (card đồ họa, âm thanh...). Bỏ chọn để gỡ chặn.",
              "Pick the devices whose drivers Windows Update must not replace (graphics, audio...). Untick to unblock."));
        Opener(row, "BtnDriverPickTree", L("Chọn thiết bị (theo nhóm)…", "Pick devices (by class)…"), () => DriverDevicePickerWindow.ShowDialogOn(this, true));
        Opener(row, "BtnDriverPickList", L("Chọn thiết bị (danh sách)…", "Pick devices (list)…"), () => DriverDevicePickerWindow.ShowDialogOn(this, false));
        Opener(row, "BtnDriverDevMgmt", L("Quản lý thiết bị", "Device Manager"), () => ShellLaunch.Open("devmgmt.msc"));
    }
}
