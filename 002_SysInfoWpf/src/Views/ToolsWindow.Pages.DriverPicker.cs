using System.Windows.Controls;

namespace SysInfoWpf.Views;

/// <summary>Tools window, page "DriverBlock": pick devices to block or unblock
/// (DriverDevicePickerWindow, by class or as a list).</summary>
public sealed partial class ToolsWindow
{
    partial void AddDriverPickerButtons(WrapPanel row)
    {
        Opener(row, "BtnDriverPickTree", L("Chọn thiết bị (theo nhóm)…", "Pick devices (by class)…"), () => DriverDevicePickerWindow.ShowDialogOn(this, true));
        Opener(row, "BtnDriverPickList", L("Chọn thiết bị (danh sách)…", "Pick devices (list)…"), () => DriverDevicePickerWindow.ShowDialogOn(this, false));
    }
}
