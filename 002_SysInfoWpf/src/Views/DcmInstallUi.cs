using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SysInfoWpf.Services;

namespace SysInfoWpf.Views;

/// <summary>
/// The "Install" button flow for Dell Command | Monitor (fan speed on Dell laptops): ask to
/// confirm, run DellCommandMonitorService.InstallAsync with progress on the status line, and
/// re-detect afterwards. Used by the sensors page and the stress test window.
/// </summary>
public static class DcmInstallUi
{
    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    public static async Task RunAsync(Window? owner, Button button, TextBlock status)
    {
        if (DellCommandMonitorService.Installing) return;
        if (!AppDialog.Confirm(owner, DellCommandMonitorService.ConfirmText, DellCommandMonitorService.ConfirmTitle,
                L("Cài đặt", "Install"), L("Huỷ", "Cancel"))) return;
        button.IsEnabled = false;
        status.Visibility = Visibility.Visible;
        try
        {
            var progress = new Progress<string>(s => status.Text = s);
            var res = await DellCommandMonitorService.InstallAsync(progress);
            status.Text = res.Message;
            DellCommandMonitorService.Invalidate();
            await Task.Run(DellCommandMonitorService.EnsureDetected);
        }
        catch (Exception ex)
        {
            Diag.Log("DellCommandMonitor", "Warn", "Cài Dell Command | Monitor lỗi: " + Diag.Reason(ex), ex);
            status.Text = L("⚠ Lỗi: ", "⚠ Error: ") + Diag.UserReason(ex);
        }
        finally { button.IsEnabled = !DellCommandMonitorService.Installing; }
    }
}
