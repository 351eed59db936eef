using System;
using System.Threading.Tasks;
using System.Windows.Controls;
using SysInfoWpf.Services;

namespace SysInfoWpf.Views;

/// <summary>Tools window, page "Saver": battery saver and protection (BatterySaverWindow, in
/// ToolsWindow.Pages.BatterySaver.cs), the battery modes (ToolsWindow.Pages.SaverModes.cs), the
/// current power settings (BatteryPowerService) and S3 sleep (SleepS3Service).</summary>
public sealed partial class ToolsWindow
{
    partial void BuildSaverPage(StackPanel p)
    {
        var log = Log(null);
        var main = Section(p, L("Tiết kiệm pin & Bảo vệ pin", "Battery saver & protection"),
            L("Tắt Turbo khi dùng pin, Tiết kiệm pin luôn bật, báo pin yếu sớm — từng mục hoặc 1 chạm.", "Turbo off on battery, Energy Saver always on, early low-battery alerts — one by one or in one click."));
        AddBatterySaverButton(main);
        Act(main, log, "BtnSaverState", L("Thiết lập nguồn hiện tại", "Current power settings"), async () =>
            BatteryPowerService.FormatSummaryText(await Task.Run(BatteryPowerService.GetState), LanguageManager.IsEnglish));

        AddSaverModes(p, log);
        var power = Section(p, L("Nguồn điện Windows", "Windows power"));
        Opener(power, "BtnPowerOptions", L("Power Options của Windows", "Windows Power Options"), BatteryPowerService.OpenWindowsPowerOptionsDialog);

        var sleep = Section(p, L("Ngủ S3 (Sleep cổ điển)", "S3 sleep (classic Sleep)"),
            L("Máy dùng Modern Standby hay hao pin khi gập máy; bật lại S3 nếu phần cứng hỗ trợ (cần khởi động lại).", "Modern Standby often drains the battery with the lid closed; turn S3 back on when the hardware supports it (restart needed)."));
        Act(sleep, log, "BtnS3State", L("Kiểm tra S3", "Check S3"), async () =>
        {
            var (ready, fixable, pending) = await Task.Run(() => (SleepS3Service.Ready(), SleepS3Service.Fixable(), SleepS3Service.RestartPending()));
            return ready ? L("S3 đang dùng được.", "S3 is available.")
                : pending ? L("Đã bật S3 — cần khởi động lại máy.", "S3 is on — restart the PC.")
                : fixable ? L("S3 đang tắt, có thể bật lại.", "S3 is off and can be turned back on.")
                : L("Máy này không hỗ trợ S3.", "This PC does not support S3.");
        });
        Act(sleep, log, "BtnS3Enable", L("Bật S3", "Turn S3 on"), async () =>
        {
            if (!await Task.Run(SleepS3Service.Fixable)) return L("Không bật được S3 trên máy này.", "S3 cannot be turned on on this PC.");
            if (!Ask(L("Bật S3", "Turn S3 on"), L("Tắt Modern Standby để dùng Sleep S3. Cần khởi động lại máy.", "Turns Modern Standby off to use S3 Sleep. A restart is needed."))) return null;
            await Task.Run(SleepS3Service.Enable);
            return L("✔ Đã bật S3 — khởi động lại máy để áp dụng.", "✔ S3 is on — restart the PC to apply.");
        });
        p.Children.Add(log);
    }
}
