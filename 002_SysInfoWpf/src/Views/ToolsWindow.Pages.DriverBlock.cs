using System.Threading.Tasks;
using System.Windows.Controls;
using SysInfoWpf.Services;

namespace SysInfoWpf.Views;

/// <summary>Tools window, page "DriverBlock": pick the devices whose drivers Windows Update must not
/// replace (DriverDevicePickerWindow writes and checks the block policy), or block every driver
/// (DriverBlockService).</summary>
public sealed partial class ToolsWindow
{
    /// <summary>
    /// The device picker buttons go first; the block-everything section follows, with its own log
    /// added last.
    /// </summary>
    partial void BuildDriverBlockPage(StackPanel p)
    {
        var row = Section(p, L("Chặn Driver Update", "Block driver updates"),
            L("Chọn thiết bị để Windows Update không tự thay driver (card đồ họa, âm thanh...). Bỏ chọn để gỡ chặn.",
              "Pick the devices whose drivers Windows Update must not replace (graphics, audio...). Untick to unblock."));
        AddDriverPickerButtons(row);
        var log = Log(null);
        var all = Section(p, L("Chặn mọi driver từ Windows Update", "Block every driver from Windows Update"),
            L("Windows Update vẫn cập nhật bảo mật nhưng không cài driver nào nữa.", "Windows Update still installs security updates, but no drivers."));
        Act(all, log, "BtnDriverBlockState", L("Trạng thái", "Status"), async () =>
        {
            var s = await Task.Run(DriverBlockService.ReadSnapshot);
            // Either the global setting or the MDM setting counts as "every driver blocked". The
            // per-device count is shown in both cases.
            return (s.GlobalExcludeWUDrivers || s.MdmExcludeWUDrivers ? L("Đang chặn mọi driver", "Every driver is blocked") : L("Không chặn toàn bộ", "Not blocking every driver"))
                + L("  ·  thiết bị chặn riêng: ", "  ·  devices blocked one by one: ") + s.TotalBlockedDevices;
        }, main: true);
        Act(all, log, "BtnDriverBlockAll", L("Chặn mọi driver", "Block every driver"), async () =>
        {
            // Checked before any write, so a non-elevated run changes nothing and only returns the
            // message.
            if (!ElevationService.IsElevated) return L("Cần chạy EVVOVO với quyền Administrator.", "Run EVVOVO as Administrator.");
            await Task.Run(() => DriverBlockService.SetGlobalDriverBlock(true));
            // Runs only after the write has finished, so the refresh sees the new value. The
            // unblock path keeps the same order.
            await DriverBlockService.RefreshGpUpdateAsync();
            return L("✔ Đã chặn Windows Update cài driver.", "✔ Windows Update no longer installs drivers.");
        });
        Act(all, log, "BtnDriverUnblockAll", L("Bỏ chặn", "Unblock"), async () =>
        {
            if (!ElevationService.IsElevated) return L("Cần chạy EVVOVO với quyền Administrator.", "Run EVVOVO as Administrator.");
            await Task.Run(() => DriverBlockService.SetGlobalDriverBlock(false));
            await DriverBlockService.RefreshGpUpdateAsync();
            return L("✔ Windows Update lại được cài driver.", "✔ Windows Update installs drivers again.");
        });
        Opener(row, "BtnDriverDevMgmt", L("Quản lý thiết bị", "Device Manager"), () => ShellLaunch.Open("devmgmt.msc"));
        p.Children.Add(log);
    }
}
